namespace DarenAssist.Core.Collection;

public static class ArkBuyerParser
{
    /// <summary>An absolute https URL without user info, whitespace or control characters, else null.</summary>
    public static string? SafeAvatar(string? url) =>
        url is { Length: > 0 and <= 2048 } && !url.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)) &&
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
        string.IsNullOrEmpty(uri.UserInfo) ? url : null;
}
