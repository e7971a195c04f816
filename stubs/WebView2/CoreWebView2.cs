// Stand-in for the WebView2 runtime's CoreWebView2 (Microsoft.Web.WebView2.Core): one Chromium page target,
// driven and observed through the DevTools protocol.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    const string Binding = "__webview2PostMessage";
    /// <summary>Runs first in every document: window.chrome.webview.postMessage sends the sender's URL and message.</summary>
    const string BridgeScript = "(function(){var post=window." + Binding + ";delete window." + Binding + ";" +
        "if(typeof post!=='function')return;(window.chrome=window.chrome||{}).webview={postMessage:function(m){" +
        "post(JSON.stringify([location.href,m]));}};})();";
    static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    readonly SynchronizationContext? _ui;
    readonly List<(string Uri, CoreWebView2WebResourceContext Context)> _filters = [];
    Task _events = Task.CompletedTask;
    Navigation? _navigation;
    ulong _lastNavigationId;
    int[] _history = [];
    int _historyIndex;

    internal CoreWebView2(CoreWebView2Environment environment, DevTools devTools, string targetId, string sessionId,
        CoreWebView2Profile profile, SynchronizationContext? ui)
        => (Environment, DevTools, TargetId, SessionId, Profile, _ui) = (environment, devTools, targetId, sessionId, profile, ui);

    internal DevTools DevTools { get; }
    internal string TargetId { get; }
    internal string SessionId { get; }
    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Profile Profile { get; }
    public CoreWebView2Settings Settings { get; } = new();
    public string Source { get; private set; } = "about:blank";
    public bool CanGoBack => _historyIndex > 0;
    public bool CanGoForward => _historyIndex < _history.Length - 1;

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
    public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs>? WebResourceResponseReceived;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
    /// <summary>Never raised: headless Chromium launches no external scheme handlers.</summary>
    public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs>? LaunchingExternalUriScheme { add { } remove { } }

    public void Navigate(string uri) => Send("Page.navigate", new() { ["url"] = uri });
    public void Reload() => Send("Page.reload");
    public void Stop() => Send("Page.stopLoading");
    public void GoBack() => Go(_historyIndex - 1);
    public void GoForward() => Go(_historyIndex + 1);
    void Go(int index)
    {
        if (index >= 0 && index < _history.Length) Send("Page.navigateToHistoryEntry", new() { ["entryId"] = _history[index] });
    }

    /// <summary>The result as JSON; "null" for undefined, unserialisable values and thrown exceptions.</summary>
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        JsonNode? result;
        try
        {
            result = await Call("Runtime.evaluate", new()
                { ["expression"] = javaScript, ["returnByValue"] = true, ["awaitPromise"] = false });
        }
        catch (InvalidOperationException) when (!DevTools.IsClosed) { return "null"; }
        return result?["exceptionDetails"] is null && result?["result"]?["value"] is { } value ? value.ToJsonString(Json) : "null";
    }

    public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        => (string)(await Call("Page.addScriptToEvaluateOnNewDocument", new() { ["source"] = javaScript }))!["identifier"]!;

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
    {
        _filters.Add((uri, resourceContext));
        _ = InterceptAsync();
    }

    internal async Task SetUpAsync()
    {
        foreach (var domain in new[] { "Page", "Runtime", "Network" }) await Call(domain + ".enable");
        await Call("Runtime.addBinding", new() { ["name"] = Binding });
        await Call("Page.addScriptToEvaluateOnNewDocument", new() { ["source"] = BridgeScript });
        await InterceptAsync();
    }

    /// <summary>Pauses top-level documents (for NavigationStarting) and the filtered resources.</summary>
    Task InterceptAsync() => Call("Fetch.enable", new()
    {
        ["patterns"] = new JsonArray([new JsonObject { ["resourceType"] = "Document" },
            .. _filters.Select(f => new JsonObject { ["urlPattern"] = f.Uri, ["resourceType"] = f.Context.ToString() })])
    });

    internal void Close()
    {
        _ = DevTools.CallAsync("Target.closeTarget", new() { ["targetId"] = TargetId }).ContinueWith(_ => { });
        Environment.Release(this);
    }

    Task<JsonNode?> Call(string method, JsonObject? args = null) => DevTools.CallAsync(method, args, SessionId);
    void Send(string method, JsonObject? args = null) => _ = Call(method, args).ContinueWith(_ => { });

    /// <summary>Queues a DevTools event of this page; events are handled one at a time, in order.</summary>
    internal void OnEvent(string method, JsonNode args)
    {
        lock (_filters) _events = _events.ContinueWith(_ => HandleAsync(method, args), TaskScheduler.Default).Unwrap();
    }

    /// <summary>Runs a handler on the thread that created the control and completes after it.</summary>
    Task Raise(Action raise)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Run(object? _) { try { raise(); } finally { done.SetResult(true); } }
        if (_ui is null) Run(null);
        else _ui.Post(Run, null);
        return done.Task;
    }

    async Task HandleAsync(string method, JsonNode args)
    {
        try
        {
            switch (method)
            {
                case "Fetch.requestPaused":
                    await PausedAsync(args);
                    break;
                case "Network.responseReceived":
                    var response = args["response"]!;
                    var status = (int)response["status"]!;
                    if (_navigation is { } navigation && (string?)args["requestId"] == navigation.NetworkId) navigation.Status = status;
                    var received = new CoreWebView2WebResourceResponseReceivedEventArgs(new((string)response["url"]!), new(status));
                    await Raise(() => WebResourceResponseReceived?.Invoke(this, received));
                    break;
                case "Network.loadingFailed" when (string?)args["requestId"] == _navigation?.NetworkId:
                    await CompleteAsync(false);
                    break;
                case "Page.frameNavigated" when (args["frame"]?["parentId"]) is null:
                    var frame = args["frame"]!;
                    if (_navigation is { } committed && (string?)frame["loaderId"] == committed.NetworkId) committed.Committed = true;
                    await SourceAsync((string?)frame["unreachableUrl"] ?? (string)frame["url"]! + (string?)frame["urlFragment"]);
                    break;
                case "Page.navigatedWithinDocument" when (string?)args["frameId"] == TargetId:
                    await SourceAsync((string)args["url"]!);
                    break;
                case "Page.loadEventFired" when _navigation?.Committed == true:
                    await CompleteAsync(true);
                    break;
                case "Page.javascriptDialogOpening":
                    // AreDefaultScriptDialogsEnabled is not consulted: beforeunload is accepted
                    // and every other dialog is dismissed without being shown. WebView2 shows its
                    // default dialogs while that setting is true.
                    await Call("Page.handleJavaScriptDialog", new() { ["accept"] = (string?)args["type"] == "beforeunload" });
                    break;
                case "Runtime.bindingCalled" when (string?)args["name"] == Binding && Settings.IsWebMessageEnabled:
                    var message = JsonNode.Parse((string)args["payload"]!)!.AsArray();
                    var web = new CoreWebView2WebMessageReceivedEventArgs((string)message[0]!, message[1]);
                    await Raise(() => WebMessageReceived?.Invoke(this, web));
                    break;
                case "Target.targetCrashed":
                    await Raise(() => ProcessFailed?.Invoke(this, new()));
                    break;
                case "Target.targetCreated" when (string?)args["targetInfo"]!["type"] == "page":
                    var window = new CoreWebView2NewWindowRequestedEventArgs();
                    await Raise(() => NewWindowRequested?.Invoke(this, window));
                    // Here the new page target already exists when the event is raised, and
                    // Handled closes it afterwards. WebView2 raises the event before any window
                    // opens, and Handled keeps it from opening.
                    if (window.Handled)
                        await DevTools.CallAsync("Target.closeTarget", new() { ["targetId"] = (string?)args["targetInfo"]!["targetId"] });
                    break;
                case "Browser.downloadWillBegin":
                    var download = new CoreWebView2DownloadStartingEventArgs();
                    await Raise(() => DownloadStarting?.Invoke(this, download));
                    if (download.Cancel) await DevTools.CallAsync("Browser.cancelDownload", new() { ["guid"] = (string?)args["guid"] });
                    break;
            }
        }
        catch { }
    }

    async Task PausedAsync(JsonNode args)
    {
        var id = (string)args["requestId"]!;
        Task Continue() => Call("Fetch.continueRequest", new() { ["requestId"] = id });
        if ((string?)args["resourceType"] == "Document")
        {
            if ((string?)args["frameId"] != TargetId)
            {
                await Continue();
                return;
            }
            // A redirect keeps its network id and so its navigation.
            var network = (string?)args["networkId"];
            if (network is null || network != _navigation?.NetworkId || _navigation.Done)
                _navigation = new(++_lastNavigationId, network);
            var request = args["request"]!;
            var starting = new CoreWebView2NavigationStartingEventArgs(
                (string)request["url"]! + (string?)request["urlFragment"], _navigation.Id);
            await Raise(() => NavigationStarting?.Invoke(this, starting));
            if (!starting.Cancel)
            {
                await Continue();
                return;
            }
            await Call("Fetch.failRequest", new() { ["requestId"] = id, ["errorReason"] = "Aborted" });
            await CompleteAsync(false);
            return;
        }
        if (!Enum.TryParse<CoreWebView2WebResourceContext>((string?)args["resourceType"], out var context))
        {
            await Continue();
            return;
        }
        var requested = new CoreWebView2WebResourceRequestedEventArgs(context);
        await Raise(() => WebResourceRequested?.Invoke(this, requested));
        if (requested.Response is not { } response)
        {
            await Continue();
            return;
        }
        var body = new MemoryStream();
        response.Content?.CopyTo(body);
        var headers = response.Headers.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split([':'], 2)).Where(pair => pair.Length == 2)
            .Select(pair => new JsonObject { ["name"] = pair[0].Trim(), ["value"] = pair[1].Trim() });
        await Call("Fetch.fulfillRequest", new()
        {
            ["requestId"] = id, ["responseCode"] = response.StatusCode, ["responsePhrase"] = response.ReasonPhrase,
            ["responseHeaders"] = new JsonArray([.. headers]), ["body"] = Convert.ToBase64String(body.ToArray())
        });
    }

    async Task CompleteAsync(bool loaded)
    {
        if (_navigation is not { Done: false } navigation) return;
        navigation.Done = true;
        var completed = new CoreWebView2NavigationCompletedEventArgs(navigation.Id,
            loaded && navigation.Status < 400, navigation.Status);
        await Raise(() => NavigationCompleted?.Invoke(this, completed));
    }

    /// <summary>
    /// Updates Source and the history; the page's own about:blank start is not a history entry.
    /// Right after a commit the page may briefly refuse the history request, so it is retried.
    /// </summary>
    async Task SourceAsync(string url)
    {
        JsonNode? history = null;
        for (var attempt = 0; history is null && attempt < 20; attempt++)
            try { history = await Call("Page.getNavigationHistory"); }
            catch (InvalidOperationException) { await Task.Delay(50); }
        var entries = history?["entries"]!.AsArray() ?? [];
        var start = entries.Count > 1 && (string?)entries[0]!["url"] == "about:blank" ? 1 : 0;
        await Raise(() =>
        {
            if (history is not null)
                (_history, _historyIndex) = ([.. entries.Skip(start).Select(e => (int)e!["id"]!)], (int)history["currentIndex"]! - start);
            if (url == Source) return;
            Source = url;
            SourceChanged?.Invoke(this, new());
        });
    }

    sealed class Navigation(ulong id, string? networkId)
    {
        public ulong Id { get; } = id;
        public string? NetworkId { get; } = networkId;
        public int Status { get; set; }
        public bool Committed { get; set; }
        public bool Done { get; set; }
    }
}

/// <summary>
/// Of these settings, only IsWebMessageEnabled is read in this stub; the other four are stored and
/// have no effect. In WebView2 each one changes what the page shows or may call, and its settings
/// class has more properties than these.
/// </summary>
public class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
}
