/*
 * Pages through the platform's buyer list and rewrites a captured list request for another page.
 * ReadAsync calls the supplied fetchPage once per page number. It gathers distinct buyers until a
 * limit is hit or the list ends, then reports the last page it reached. BuyerRequestRewriter takes
 * a remembered request's URL, method, body and content type and returns a copy carrying new page
 * and size values. Its failures come back as short error codes such as no-paging-key, not as
 * exceptions.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DarenAssist.Core.Collection;

public sealed record BuyerPage(IReadOnlyList<BuyerItem> BuyerItems, bool HasMore);

public sealed record BuyerFetchResult(bool Success, BuyerPage? Page, string? Error)
{
    public static BuyerFetchResult Ok(BuyerPage page) => new(true, page, null);
    public static BuyerFetchResult Fail(string error) => new(false, null, error);
}

public static class BuyerSquareReader
{
    /// <summary>
    /// Reads pages from firstPage on, at most pageLimit of them, until maximumPeople distinct buyers
    /// that pass include are gathered, a page ends the list (no more, or shorter than pageSize) or a
    /// page fails. Pages is the last page number read.
    /// </summary>
    public static async Task<BuyerSquareSlice> ReadAsync(int maximumPeople, int pageSize, int pageLimit,
        Func<int, CancellationToken, Task<BuyerFetchResult>> fetchPage, CancellationToken cancellationToken,
        int firstPage = 1, Func<BuyerItem, bool>? include = null)
    {
        var buyers = new List<BuyerItem>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // page holds the last page number fetched. It starts one below firstPage so that the
        // pre-increment asks for firstPage first. The loop condition counts pages read: with
        // firstPage 3 and pageLimit 2, it fetches pages 3 and 4 and then stops.
        var page = firstPage - 1;
        while (page - firstPage + 1 < pageLimit)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = await fetchPage(++page, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // A failed fetch ends the read at once. It keeps the buyers gathered so far and
            // reports the failed page's number; a missing error becomes fetch-failed.
            if (!result.Success || result.Page is null) return new(buyers, page, true, result.Error ?? "fetch-failed");
            var items = result.Page.BuyerItems;
            var read = 0;
            for (; read < items.Count && buyers.Count < maximumPeople; read++)
                if (seen.Add(items[read].DarenId) && include?.Invoke(items[read]) != false) buyers.Add(items[read]);
            // A page ends the list when HasMore is false or it is short, e.g. 15 items with
            // pageSize 20.
            var ended = !result.Page.HasMore || items.Count < pageSize;
            // The third value is false only when the list ended and every item on that page was
            // examined. Reaching maximumPeople partway, say after 12 of 20 items, leaves it true.
            if (ended || buyers.Count >= maximumPeople) return new(buyers, page, !ended || read < items.Count, null);
        }
        // Using up pageLimit also reports true, since later pages were never asked for.
        return new(buyers, page, true, null);
    }
}

public sealed record RememberedBuyerRequest(string Url, string Method, bool HasBody, string? ContentType,
    DateTimeOffset? CapturedAt, string? Body);

public sealed record RewrittenBuyerRequest(string Url, string Method, string? Body, string? ContentType);

public sealed record BuyerRewriteResult(bool Success, RewrittenBuyerRequest? Request, string? Error);

public static class BuyerRequestRewriter
{
    /// <summary>
    /// Both key sets match case-insensitively, so pageNo and PAGENO are both page keys.
    /// </summary>
    static readonly HashSet<string> PageKeys = new(["page_no", "pageNo", "page", "pageNum", "page_num", "current"], StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> SizeKeys = new(["page_size", "pageSize", "size", "limit"], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A copy of the captured buyer-list request with its paging values replaced: in the query for GET,
    /// in the JSON or form body (by content type) for POST. The page key must be present.
    /// </summary>
    public static BuyerRewriteResult Rewrite(string url, string method, string? body, string? contentType, int pageNo, int pageSize)
    {
        if (!BuyerEndpointPolicy.IsBuyerEndpoint(url)) return Fail("not-buyer-endpoint");
        method = method.ToUpperInvariant();
        if (method == "GET")
        {
            // For GET the paging values live in the query. A URL without '?' fails as
            // no-paging-key, and everything through the '?' is kept unchanged.
            var q = url.IndexOf('?');
            var query = q < 0 ? null : RewritePairs(url[(q + 1)..], pageNo, pageSize);
            return query is null ? Fail("no-paging-key") : Done(new(url[..(q + 1)] + query, method, null, contentType));
        }
        if (method != "POST") return Fail("unsupported-method");
        if (string.IsNullOrEmpty(body)) return Fail("missing-body");
        // A null content type makes this test false, so a POST body is read as JSON unless its
        // type names the form encoding.
        if (contentType?.IndexOf("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) >= 0)
            return RewritePairs(body!, pageNo, pageSize) is { } form ? Done(new(url, method, form, contentType)) : Fail("no-paging-key");
        JsonObject? json;
        try { json = JsonNode.Parse(body!) as JsonObject; }
        catch (JsonException) { json = null; }
        // Unparseable text and JSON that is not an object, such as an array, both fail as
        // invalid-body.
        if (json is null) return Fail("invalid-body");
        var found = false;
        // Keys are copied to a list first because the loop assigns into the object. Only top-level
        // keys are matched.
        foreach (var key in json.Select(p => p.Key).ToList())
        {
            int? value = PageKeys.Contains(key) ? pageNo : SizeKeys.Contains(key) ? pageSize : null;
            if (value is not { } v) continue;
            // Only a page key sets found, so a body with only a size key still fails.
            found |= PageKeys.Contains(key);
            // The new value keeps the field's JSON kind: "page":"1" becomes "page":"3" for page 3,
            // while a number or null becomes a number.
            json[key] = json[key]?.GetValueKind() == JsonValueKind.String ? JsonValue.Create(v.ToString()) : JsonValue.Create(v);
        }
        return found ? Done(new(url, method, json.ToJsonString(), contentType)) : Fail("no-paging-key");
    }

    /// <summary>
    /// Rewrites an &amp;-separated list of key=value pairs and returns null when no page key is
    /// found. The key is decoded, with + as a space, only for matching. The output keeps the key's
    /// original spelling and drops the old value, so both page=1 and a bare page become page=4.
    /// </summary>
    static string? RewritePairs(string pairs, int pageNo, int pageSize)
    {
        var found = false;
        var parts = pairs.Split('&').Select(part =>
        {
            var key = part.Split('=')[0];
            var name = Uri.UnescapeDataString(key.Replace('+', ' '));
            if (PageKeys.Contains(name)) { found = true; return $"{key}={pageNo}"; }
            return SizeKeys.Contains(name) ? $"{key}={pageSize}" : part;
        }).ToList();
        return found ? string.Join("&", parts) : null;
    }

    static BuyerRewriteResult Done(RewrittenBuyerRequest request) => new(true, request, null);
    static BuyerRewriteResult Fail(string error) => new(false, null, error);
}
