// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms): its CoreWebView2 is a page
// of a headless Chromium, so the control itself shows nothing.
using Microsoft.Web.WebView2.Core;
namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    Task? _initialization;

    public CoreWebView2? CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        => EnsureCoreWebView2Async(environment, null);

    /// <summary>Events of the CoreWebView2 arrive through the synchronization context of the caller.</summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment, CoreWebView2ControllerOptions? controllerOptions)
    {
        if (_initialization is null or { IsFaulted: true })
            _initialization = InitializeAsync(environment, controllerOptions, SynchronizationContext.Current);
        return _initialization;
    }

    async Task InitializeAsync(CoreWebView2Environment? environment, CoreWebView2ControllerOptions? options,
        SynchronizationContext? ui)
    {
        environment ??= await CoreWebView2Environment.CreateAsync();
        var core = await environment.CreatePageAsync(options, ui);
        if (IsDisposed)
        {
            core.Close();
            throw new ObjectDisposedException(nameof(WebView2));
        }
        CoreWebView2 = core;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CoreWebView2?.Close();
            CoreWebView2 = null;
        }
        base.Dispose(disposing);
    }
}
