// Stand-in for the WebView2 runtime: the Chrome DevTools Protocol connection to the Chromium it hands on to.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// Speaks the Chrome DevTools Protocol over one WebSocket. Each call takes the next id and waits
/// for the reply with that id, and a semaphore lets only one send run at a time. A background loop
/// joins frames into messages, completing calls or raising Event. When the socket closes or fails,
/// pending calls fail and Closed is raised.
/// </summary>
sealed class DevTools
{
    readonly ClientWebSocket _socket = new();
    readonly SemaphoreSlim _sending = new(1, 1);
    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode?>> _calls = new();
    int _lastId;
    bool _closed;
    public bool IsClosed => _closed;
    public Process? Process { get; set; }
    /// <summary>Raised on the reading thread with the session id (null for the browser), method and params.</summary>
    public event Action<string?, string, JsonNode>? Event;
    public event Action? Closed;

    public static async Task<DevTools> ConnectAsync(string url)
    {
        var devTools = new DevTools();
        await devTools._socket.ConnectAsync(new Uri(url), CancellationToken.None);
        _ = Task.Run(devTools.ReadAsync);
        return devTools;
    }

    public async Task<JsonNode?> CallAsync(string method, JsonObject? args = null, string? session = null)
    {
        var id = Interlocked.Increment(ref _lastId);
        var call = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _calls[id] = call;
        var message = new JsonObject { ["id"] = id, ["method"] = method, ["params"] = args ?? new JsonObject() };
        if (session is not null) message["sessionId"] = session;
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        await _sending.WaitAsync();
        try
        {
            if (_closed) throw new InvalidOperationException("The browser process has ended.");
            await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _calls.TryRemove(id, out _);
            throw ex as InvalidOperationException ?? new InvalidOperationException(ex.Message, ex);
        }
        finally { _sending.Release(); }
        return await call.Task;
    }

    async Task ReadAsync()
    {
        var buffer = new byte[1 << 16];
        var message = new MemoryStream();
        try
        {
            while (true)
            {
                var part = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (part.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage) continue;
                var node = JsonNode.Parse(new ReadOnlySpan<byte>(message.GetBuffer(), 0, (int)message.Length),
                    documentOptions: new JsonDocumentOptions { MaxDepth = 1000 })!;
                message.SetLength(0);
                if (node["id"] is { } id)
                {
                    if (!_calls.TryRemove((int)id, out var call)) continue;
                    if (node["error"] is { } error) call.TrySetException(new InvalidOperationException((string?)error["message"]));
                    else call.TrySetResult(node["result"]);
                }
                else Event?.Invoke((string?)node["sessionId"], (string)node["method"]!, node["params"] ?? new JsonObject());
            }
        }
        catch { }
        await _sending.WaitAsync();
        _closed = true;
        _sending.Release();
        foreach (var call in _calls.Values) call.TrySetException(new InvalidOperationException("The browser process has ended."));
        Closed?.Invoke();
    }
}
