/*
 * Chooses which buyers still need collecting: IDs are deduplicated, optionally checked against the
 * server, and any complete locally or known remotely are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DarenAssist.Core.Collection;

public static class CollectionDedup
{
    public static async Task<CollectionDedupResult> ResolveAsync(
        IEnumerable<BuyerItem> buyers,
        bool checkServer,
        Func<string, bool> locallyComplete,
        Func<IEnumerable<string>, CancellationToken, Task<HashSet<string>>> serverLookup,
        CancellationToken cancellationToken = default)
    {
        // Ordinal DistinctBy keeps the first buyer per ID, so all later counts refer to unique
        // IDs.
        var snapshot = buyers.DistinctBy(x => x.DarenId, StringComparer.Ordinal).ToArray();
        cancellationToken.ThrowIfCancellationRequested();
        var known = checkServer
            ? await serverLookup(snapshot.Select(x => x.DarenId), cancellationToken)
            : new HashSet<string>(StringComparer.Ordinal);
        cancellationToken.ThrowIfCancellationRequested();
        // A server ID outside this batch fails the whole call instead of being ignored.
        if (known.Any(id => snapshot.All(x => x.DarenId != id)))
            throw new InvalidDataException("服务器去重返回了本批之外的达人。");
        var targets = snapshot.Where(x => !locallyComplete(x.DarenId) && !known.Contains(x.DarenId)).ToArray();
        // With 5 unique buyers, 2 known to the server and 1 other complete locally, this gives 2
        // targets, known count 2 and 3 skipped.
        return new(targets, known.Count, snapshot.Length - targets.Length);
    }
}
