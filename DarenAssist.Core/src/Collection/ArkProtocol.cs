/*
 * URL rules and JSON handling for the buyer square and its two contact endpoints.
 * BuyerEndpointPolicy accepts only https URLs on one fixed host and default port with no user
 * info, then matches exact paths. ArkContactProtocol builds the request bodies and turns
 * permission and contact answers into results, with ApplyPermission dropping the values of
 * channels not allowed. Error codes carry the step as a permission- or contact- prefix.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DarenAssist.Core.Collection;

/// <summary>The same origin and path checks that CollectPanel's scripts make.</summary>
public static class BuyerEndpointPolicy
{
    const string Host = "ark.xiaohongshu.com";
    const string SquarePath = "/app-distribution/live-broadcast/kol";
    const string BuyersPath = "/app_api/edith/distribution/distributor-square/live/buyers";
    static readonly string[] ContactPaths =
    [
        "/app_api/edith/distribution/selection-center/query/buyer/contact/auth",
        "/app_api/edith/distribution/selection-center/contact/info/query"
    ];

    public static string ArkUrl(string path) => "https://" + Host + path;

    /// <summary>
    /// Query and fragment are ignored here; only the path must match, exactly and case-sensitively.
    /// </summary>
    public static bool IsBuyerSquarePage(string? url) => Ark(url)?.AbsolutePath == SquarePath;

    /// <summary>
    /// A query is allowed here, but a fragment is not.
    /// </summary>
    public static bool IsBuyerEndpoint(string? url) => Ark(url) is { Fragment: "" } u && u.AbsolutePath == BuyersPath;

    /// <summary>
    /// Both query and fragment must be empty, and the path must be one of the two contact paths.
    /// </summary>
    public static bool IsContactEndpoint(string? url) =>
        Ark(url) is { Query: "", Fragment: "" } u && ContactPaths.Contains(u.AbsolutePath);

    /// <summary>True when the decoded path names an invitation or sending action, or the URL does not parse.</summary>
    public static bool IsOutboundPath(string? url) =>
        !Uri.TryCreate(url, UriKind.Absolute, out var u) ||
        Regex.IsMatch(Uri.UnescapeDataString(u.AbsolutePath), "invite|invitation|outbound|send", RegexOptions.IgnoreCase);

    /// <summary>
    /// Any path on the host counts.
    /// </summary>
    public static bool IsTrustedCollectionPageSource(string? url) => Ark(url) is not null;

    /// <summary>
    /// The host compares without case. IsDefaultPort rejects an explicit :8443 but accepts :443.
    /// </summary>
    static Uri? Ark(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps &&
        string.Equals(u.Host, Host, StringComparison.OrdinalIgnoreCase) && u.IsDefaultPort && u.UserInfo.Length == 0 ? u : null;
}

public sealed record ArkContactPermission(bool Success, string? Error, bool TelephoneAllowed, bool WechatAllowed);

/// <summary>Bodies and answers of the two contact endpoints; both take {"distributor_id":id}.</summary>
public static class ArkContactProtocol
{
    /// <summary>
    /// The id must already be in clean form: " ab" fails because CleanId returns "ab".
    /// </summary>
    public static bool IsValidBuyerId(string? id) => id is not null && ArkBuyerParser.CleanId(id) == id;

    public static string BuildPermissionBody(string id) => BuildQueryBody(id);

    public static string BuildQueryBody(string id) => JsonSerializer.Serialize(new Dictionary<string, string> { ["distributor_id"] = id });

    /// <summary>
    /// Missing or non-object data still gives success, with both channels denied, since Flag
    /// accepts only a literal true.
    /// </summary>
    public static ArkContactPermission ParsePermission(string? body)
    {
        var (data, error) = Data(body, "permission-");
        return error is not null ? new(false, error, false, false)
            : new(true, null, Flag(data, "telephone_auth"), Flag(data, "wechat_auth"));
    }

    /// <summary>
    /// Missing contact fields give null, and Ok turns blank values into null.
    /// </summary>
    public static ArkContactResult ParseContact(string? body)
    {
        var (data, error) = Data(body, "contact-");
        return error is not null ? ArkContactResult.Fail(error)
            : ArkContactResult.Ok(ArkBuyerParser.Text(data, "telephone"), ArkBuyerParser.Text(data, "wechat"), null);
    }

    /// <summary>Carries the two flags into the result and keeps only the values of allowed channels.</summary>
    public static ArkContactResult ApplyPermission(ArkContactResult result, ArkContactPermission permission) => result with
    {
        TelephoneAllowed = permission.TelephoneAllowed,
        WechatAllowed = permission.WechatAllowed,
        Phone = permission.TelephoneAllowed ? result.Phone : null,
        Wechat = permission.WechatAllowed ? result.Wechat : null,
        PermissionSkipped = !permission.TelephoneAllowed && !permission.WechatAllowed
    };

    /// <summary>
    /// The fallback data object, so callers can call TryGetProperty on an answer without data.
    /// </summary>
    static readonly JsonElement Empty = JsonDocument.Parse("{}").RootElement;

    static bool Flag(JsonElement data, string name) =>
        data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>The answer's data object (empty when absent), or an error code with the step's prefix.</summary>
    static (JsonElement Data, string? Error) Data(string? body, string step)
    {
        try
        {
            // A null body parses as empty text, which throws JsonException and gives parse-failed.
            using var document = JsonDocument.Parse(body ?? "");
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return (default, step + "parse-failed");
            if (root.TryGetProperty("success", out var success) && success.ValueKind != JsonValueKind.True)
                return (default, step + "platform-failure");
            // Clone copies the element out of the document, which is disposed when this method
            // returns. On error the element is default, so callers must check the error first,
            // because TryGetProperty on a default element throws.
            return (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
                ? data.Clone() : Empty, null);
        }
        catch (JsonException) { return (default, step + "parse-failed"); }
    }
}
