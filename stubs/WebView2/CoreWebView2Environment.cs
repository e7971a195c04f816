// Stand-in for the WebView2 runtime environment (Microsoft.Web.WebView2.Core), handing on to a headless
// Chromium process per environment through the DevTools protocol.
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// Creates environments that find a chromium executable. The first page of an environment starts
/// one headless Chromium, which is reached over the DevTools protocol. Each page gets its own
/// target and a flattened session, and each protocol event goes to the first page whose session,
/// target, opener or frame matches. When the last page is released, the browser is closed. Until
/// then, private-mode pages with the same profile name share one browser context.
/// </summary>
public class WebView2RuntimeNotFoundException(string message) : Exception(message);

public class CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null)
{
    internal string? AdditionalBrowserArguments { get; } = additionalBrowserArguments;
}

public class CoreWebView2ControllerOptions
{
    internal CoreWebView2ControllerOptions() { }
    public string ProfileName { get; set; } = "";
    public bool IsInPrivateModeEnabled { get; set; }
}

public class CoreWebView2Profile
{
    internal CoreWebView2Profile(string name, bool inPrivate) => (ProfileName, IsInPrivateModeEnabled) = (name, inPrivate);
    public string ProfileName { get; }
    public bool IsInPrivateModeEnabled { get; }
}

public class CoreWebView2Environment
{
    readonly string _executable, _userDataFolder;
    readonly List<string> _arguments;
    readonly List<CoreWebView2> _pages = [];
    readonly Dictionary<string, Task<JsonNode?>> _privateProfiles = [];
    Task<DevTools>? _browser;
    Task _closing = Task.CompletedTask;

    CoreWebView2Environment(string executable, string userDataFolder, List<string> arguments)
        => (_executable, _userDataFolder, _arguments) = (executable, userDataFolder, arguments);

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
        string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
    {
        var folders = browserExecutableFolder is null
            ? (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            : [browserExecutableFolder];
        // The real CreateAsync uses an installed WebView2 Runtime. This stub instead takes the
        // first file named chromium in the given folder or on PATH, and throws only when there is
        // none.
        var executable = folders.Where(f => f.Length > 0).Select(f => Path.Combine(f, "chromium")).FirstOrDefault(File.Exists)
            ?? throw new WebView2RuntimeNotFoundException("Chromium was not found.");
        userDataFolder = Path.GetFullPath(userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "app") + ".WebView2"));
        var arguments = SplitArguments(options?.AdditionalBrowserArguments + " " +
            Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS"));
        return Task.FromResult(new CoreWebView2Environment(executable, userDataFolder, arguments));
    }

    /// <summary>
    /// Splits on spaces outside double quotes, dropping the quotes; a word that is not a switch
    /// continues the switch before it, so an unquoted "--rules=MAP a b" stays one argument.
    /// </summary>
    static List<string> SplitArguments(string text)
    {
        var arguments = new List<string>();
        var word = new StringBuilder();
        var quoted = false;
        foreach (var c in text + " ")
        {
            if (c == '"') quoted = !quoted;
            else if (c != ' ' || quoted) word.Append(c);
            else if (word.Length > 0)
            {
                if (word[0] == '-' || arguments.Count == 0) arguments.Add(word.ToString());
                else arguments[^1] += " " + word;
                word.Clear();
            }
        }
        return arguments;
    }

    public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() => new();

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode,
        string reasonPhrase, string headers) => new(content, statusCode, reasonPhrase, headers);

    internal async Task<CoreWebView2> CreatePageAsync(CoreWebView2ControllerOptions? options, SynchronizationContext? ui)
    {
        Task<DevTools> browser;
        lock (_pages) browser = _browser ??= StartAsync();
        var profile = new CoreWebView2Profile(options?.ProfileName is { Length: > 0 } name ? name : "Default",
            options?.IsInPrivateModeEnabled == true);
        CoreWebView2? page = null;
        try
        {
            var devTools = await browser;
            var target = new JsonObject { ["url"] = "" };
            if (profile.IsInPrivateModeEnabled)
            {
                Task<JsonNode?> context;
                lock (_pages)
                    if (!_privateProfiles.TryGetValue(profile.ProfileName, out context!))
                        _privateProfiles[profile.ProfileName] = context = devTools.CallAsync("Target.createBrowserContext");
                target["browserContextId"] = (string?)(await context)!["browserContextId"];
            }
            var targetId = (string)(await devTools.CallAsync("Target.createTarget", target))!["targetId"]!;
            var session = (string)(await devTools.CallAsync("Target.attachToTarget",
                new() { ["targetId"] = targetId, ["flatten"] = true }))!["sessionId"]!;
            page = new CoreWebView2(this, devTools, targetId, session, profile, ui);
            lock (_pages) _pages.Add(page);
            await page.SetUpAsync();
            return page;
        }
        catch
        {
            if (page is not null) page.Close();
            else lock (_pages) if (_pages.Count == 0) EndBrowser();
            throw;
        }
    }

    internal void Release(CoreWebView2 page)
    {
        lock (_pages)
            if (_pages.Remove(page) && _pages.Count == 0) EndBrowser();
    }

    /// <summary>Ends the browser once no page uses it; the next page starts a new one.</summary>
    void EndBrowser()
    {
        if (_browser is not { } browser) return;
        _browser = null;
        _privateProfiles.Clear();
        _closing = browser.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) Close(t.Result); },
            TaskScheduler.Default);
    }

    static void Close(DevTools devTools)
    {
        try { devTools.CallAsync("Browser.close").Wait(3000); } catch { }
        End(devTools.Process!);
    }

    static void End(Process process)
    {
        try { if (!process.WaitForExit(3000)) process.Kill(); } catch { }
    }

    async Task<DevTools> StartAsync()
    {
        await _closing;
        Directory.CreateDirectory(_userDataFolder);
        var start = new ProcessStartInfo(_executable) { UseShellExecute = false, RedirectStandardError = true };
        foreach (var argument in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic",
            "--no-first-run", "--disable-back-forward-cache", "--disable-popup-blocking",
            "--disable-background-networking", "--disable-component-update", "--disable-sync",
            "--remote-debugging-port=0", "--user-data-dir=" + _userDataFolder }.Concat(_arguments))
            start.ArgumentList.Add(argument);
        var address = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var process = new Process { StartInfo = start };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) address.TrySetException(new InvalidOperationException("Chromium ended while starting."));
            else if (e.Data.StartsWith("DevTools listening on ", StringComparison.Ordinal))
                address.TrySetResult(e.Data.Substring("DevTools listening on ".Length).Trim());
        };
        process.Start();
        process.BeginErrorReadLine();
        try
        {
            var devTools = await DevTools.ConnectAsync(await address.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            devTools.Process = process;
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Close(devTools);
            devTools.Event += Dispatch;
            devTools.Closed += () =>
            {
                End(process);
                CoreWebView2[] pages;
                lock (_pages) pages = [.. _pages.Where(p => p.DevTools == devTools)];
                foreach (var page in pages) page.OnEvent("Target.targetCrashed", new JsonObject());
            };
            await devTools.CallAsync("Target.setDiscoverTargets", new() { ["discover"] = true });
            await devTools.CallAsync("Browser.setDownloadBehavior", new() { ["behavior"] = "default", ["eventsEnabled"] = true });
            return devTools;
        }
        catch
        {
            End(process);
            throw;
        }
    }

    /// <summary>Hands a DevTools event to the page of its session, target, opener or frame.</summary>
    void Dispatch(string? session, string method, JsonNode args)
    {
        var key = session ?? (string?)args["targetId"] ?? (string?)args["targetInfo"]?["openerId"] ?? (string?)args["frameId"];
        CoreWebView2? page;
        lock (_pages) page = _pages.Find(p => p.SessionId == key || p.TargetId == key);
        page?.OnEvent(method, args);
    }
}
