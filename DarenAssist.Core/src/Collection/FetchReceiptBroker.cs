using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace DarenAssist.Core.Collection;

public sealed class FetchReceiptBroker
{
    public const string Prefix = "FETCH:";
    public const string ErrorMarker = "__ERR__";

    private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _pending = new();
    public int PendingCount => _pending.Count;

    public (string Id, Task<string> Task) Register()
    {
        string id;
        TaskCompletionSource<string> tcs;
        do
        {
            id = Guid.NewGuid().ToString("N");
            tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        } while (!_pending.TryAdd(id, tcs));
        return (id, tcs.Task);
    }

    public bool TryConsume(string? message)
    {
        if (message is null || !message.StartsWith(Prefix, StringComparison.Ordinal))
            return false;
        var idEnd = message.IndexOf(':', Prefix.Length);
        if (idEnd < 0)
            return true;
        var id = message[Prefix.Length..idEnd];
        if (!IsReceiptId(id))
            return true;
        var payload = message[(idEnd + 1)..];
        if (_pending.TryRemove(id, out var tcs))
            tcs.TrySetResult(payload);
        // The explicit Run button owns this pending request. The collection loop's
        // periodic harvest can arrive moments later; without a loop awaiting this
        // ID that answer is harmless and must not fall through as an unknown
        // network request, which would navigate the WebView away from collection.
        return true;
    }

    public bool TryRemove(string id)
    {
        if (!_pending.TryRemove(id, out var tcs))
            return false;
        tcs.TrySetCanceled();
        return true;
    }

    private static bool IsReceiptId(string value) =>
        value.Length == 32 && value.All(Uri.IsHexDigit);
}
