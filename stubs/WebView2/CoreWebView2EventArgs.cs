// Stand-in for the WebView2 runtime's event arguments, resource types and context enum
// (Microsoft.Web.WebView2.Core), filled from what Chromium reports through the DevTools protocol.
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// Holds event argument, request and response types whose values are fixed at construction, except
/// the settable Cancel, Handled and Response. The enum keeps only Image, Media and Font, numbered
/// as in WebView2, which defines more members.
/// </summary>
public enum CoreWebView2WebResourceContext { Image = 3, Media = 4, Font = 5 }

public class CoreWebView2WebResourceResponse
{
    internal CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
        => (Content, StatusCode, ReasonPhrase, Headers) = (content, statusCode, reasonPhrase, headers);
    internal Stream? Content { get; }
    internal int StatusCode { get; }
    internal string ReasonPhrase { get; }
    internal string Headers { get; }
}

public class CoreWebView2WebResourceRequest
{
    internal CoreWebView2WebResourceRequest(string uri) => Uri = uri;
    public string Uri { get; }
}

public class CoreWebView2WebResourceResponseView
{
    internal CoreWebView2WebResourceResponseView(int statusCode) => StatusCode = statusCode;
    public int StatusCode { get; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    readonly JsonNode? _message;
    internal CoreWebView2WebMessageReceivedEventArgs(string source, JsonNode? message) => (Source, _message) = (source, message);
    public string Source { get; }
    public string TryGetWebMessageAsString() => _message?.GetValueKind() == JsonValueKind.String
        ? (string)_message! : throw new ArgumentException("The web message is not a string.");
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId) => (Uri, NavigationId) = (uri, navigationId);
    public string Uri { get; }
    public ulong NavigationId { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(ulong navigationId, bool isSuccess, int httpStatusCode)
        => (NavigationId, IsSuccess, HttpStatusCode) = (navigationId, isSuccess, httpStatusCode);
    public ulong NavigationId { get; }
    public bool IsSuccess { get; }
    public int HttpStatusCode { get; }
}

public class CoreWebView2SourceChangedEventArgs : EventArgs;

/// <summary>
/// Unlike WebView2, whose process-failure arguments report the kind of failure, this class carries
/// no members.
/// </summary>
public class CoreWebView2ProcessFailedEventArgs : EventArgs;

public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebResourceResponseReceivedEventArgs(CoreWebView2WebResourceRequest request,
        CoreWebView2WebResourceResponseView response) => (Request, Response) = (request, response);
    public CoreWebView2WebResourceRequest Request { get; }
    public CoreWebView2WebResourceResponseView Response { get; }
}

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceContext context) => ResourceContext = context;
    public CoreWebView2WebResourceContext ResourceContext { get; }
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public bool Handled { get; set; }
}

public class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    public bool Cancel { get; set; }
}

public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs
{
    public bool Cancel { get; set; }
}
