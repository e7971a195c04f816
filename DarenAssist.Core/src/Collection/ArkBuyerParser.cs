/*
 * Turns the buyer-list JSON answer into a BuyerPage of BuyerItems. It keeps only rows with a
 * usable id and reduces ids, avatars and numbers to checked values. Malformed input gives false
 * with an error code instead of an exception. ArkContactProtocol reuses CleanId and Text.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace DarenAssist.Core.Collection;

public static class ArkBuyerParser
{
    /// <summary>Handed the keys and JSON kinds of each page's first row, never its values.</summary>
    public static Action<object>? ItemShapeObserver { get; set; }

    /// <summary>Reads a buyer-list answer: success absent or true, rows in data.distributor_info_list.</summary>
    public static bool TryParse(string? body, [NotNullWhen(true)] out BuyerPage? page, out string? error)
    {
        // The defaults are no page and parse-failed, which every early false return except the
        // success check keeps.
        page = null;
        error = "parse-failed";
        JsonDocument document;
        try { document = JsonDocument.Parse(body ?? ""); }
        catch (JsonException) { return false; }
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            // A missing success counts as success; any other value, false included, is a platform
            // failure.
            if (root.TryGetProperty("success", out var success) && success.ValueKind != JsonValueKind.True)
            {
                error = "platform-failure";
                return false;
            }
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object ||
                !data.TryGetProperty("distributor_info_list", out var list) || list.ValueKind != JsonValueKind.Array)
                return false;
            var items = new List<BuyerItem>();
            // The observer is read once and cleared after the first object row, so it sees one
            // shape per call.
            var observer = ItemShapeObserver;
            foreach (var row in list.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                observer?.Invoke(Shape(row));
                observer = null;
                // Fields come from the nested distributor_data_info object when present, else from
                // the row itself.
                var source = row.TryGetProperty("distributor_data_info", out var nested) &&
                             nested.ValueKind == JsonValueKind.Object ? nested : row;
                // distributor_id comes first, with host_id as the fallback; a row with neither
                // usable id is skipped.
                var id = CleanId(Text(source, "distributor_id")) ?? CleanId(Text(source, "host_id"));
                if (id is null) continue;
                items.Add(new BuyerItem(id, Text(source, "distributor_name")?.Trim() ?? "")
                {
                    Followers = Number(source, "fans_num"),
                    SaleAmountTier = Text(source, "sale_amount_tier"),
                    SaleAmountAvg = Number(source, "sale_amount_avg"),
                    Avatar = SafeAvatar(Text(source, "avatar"))
                });
            }
            // An explicit boolean has_more decides. Otherwise any rows mean more pages, even rows
            // skipped for lacking an id, and an empty list means none.
            var hasMore = data.TryGetProperty("has_more", out var more) && more.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? more.ValueKind == JsonValueKind.True : list.GetArrayLength() > 0;
            page = new BuyerPage(items, hasMore);
            error = null;
            return true;
        }
    }

    /// <summary>The trimmed id when non-empty, at most 128 characters and free of control characters.</summary>
    internal static string? CleanId(string? raw) =>
        raw?.Trim() is { Length: > 0 and <= 128 } id && !id.Any(char.IsControl) ? id : null;

    internal static string? Text(JsonElement source, string name) =>
        source.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Integers are read exactly and fractions are rounded with Math.Round (2.5 gives 2). Numeric
    /// strings are parsed, so "12" gives 12 and "1.5" gives null.
    /// </summary>
    static long? Number(JsonElement source, string name) =>
        !source.TryGetProperty(name, out var value) ? null
        : value.ValueKind == JsonValueKind.Number ? value.TryGetInt64(out var whole) ? whole : (long)Math.Round(value.GetDouble())
        : value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out var parsed) ? parsed : null;

    /// <summary>
    /// Nested objects recurse, and every other value is replaced by its kind name, such as String
    /// or Array, so no value leaves.
    /// </summary>
    static object Shape(JsonElement element)
    {
        var shape = new Dictionary<string, object>();
        foreach (var p in element.EnumerateObject())
            shape[p.Name] = p.Value.ValueKind == JsonValueKind.Object ? Shape(p.Value) : p.Value.ValueKind.ToString();
        return shape;
    }

    /// <summary>An absolute https URL without user info, whitespace or control characters, else null.</summary>
    public static string? SafeAvatar(string? url) =>
        url is { Length: > 0 and <= 2048 } && !url.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)) &&
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
        string.IsNullOrEmpty(uri.UserInfo) ? url : null;
}
