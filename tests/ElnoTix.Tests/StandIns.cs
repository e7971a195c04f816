/*
 * Starts a built stub web app as a child dotnet process on a loopback port and lets tests wait for
 * lines it prints to standard output; the constructor blocks until a line containing "listening
 * on" appears. UiThread keeps one background STA thread running a Windows Forms message loop,
 * posts each test body to it and blocks the caller until that body's task ends.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace ElnoTix.Tests;

/// <summary>Runs a built stand-in of stubs/ on a free loopback port and keeps what it prints.</summary>
internal sealed class StandIn : IDisposable
{
    private readonly Process process;
    private readonly List<string> lines = [];
    public int Port { get; }

    public StandIn(string name, string scheme, string arguments = "")
    {
        // Binding to port 0 makes the system pick a free port, and the listener is stopped so the
        // child process can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The path expects a Debug build for net10.0 under the stub's own folder.
        var dll = Path.Combine(Root, "stubs", name, "bin", "Debug", "net10.0", name + ".dll");
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {scheme}://127.0.0.1:{Port} {arguments}")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // PulseAll under the same lock wakes any WaitForLine caller sleeping in Monitor.Wait so it
        // can check the new line.
        process.OutputDataReceived += (_, e) => { if (e.Data is { } line) lock (lines) { lines.Add(line); Monitor.PulseAll(lines); } };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        WaitForLine(line => line.Contains("listening on"));
    }

    public string Url => $"http://127.0.0.1:{Port}/";

    public static string Root
    {
        get
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "ElnoTix.sln"))) folder = folder.Parent!;
            return folder.FullName;
        }
    }

    public string WaitForLine(Func<string, bool> match)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        lock (lines)
            while (true)
            {
                // Searches every line kept so far, so a line printed before this call still
                // matches; the first match wins.
                if (lines.FirstOrDefault(match) is { } found) return found;
                if (process.HasExited || DateTime.UtcNow > deadline) throw new TimeoutException(string.Join("\n", lines));
                // Wait releases the lock while sleeping, and the 500 ms limit rechecks exit and
                // deadline even when nothing is printed.
                Monitor.Wait(lines, 500);
            }
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited, which is
        // ignored here.
        try { process.Kill(); } catch (InvalidOperationException) { }
        process.Dispose();
    }
}

/// <summary>
/// The one Windows Forms thread of the test run: Mono's Windows Forms serves a single UI thread well, so
/// every test that shows a window runs its body here, as the program runs on its own main thread.
/// </summary>
internal static class UiThread
{
    private static readonly Lazy<SynchronizationContext> Context = new(() =>
    {
        SynchronizationContext? context = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // The context is stored from inside the new thread before ready is set, so the waiting
            // caller sees it filled in.
            SynchronizationContext.SetSynchronizationContext(context = new WindowsFormsSynchronizationContext());
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    });

    public static void Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        // Because the UI thread's context is set, awaits inside body resume on that same thread.
        Context.Value.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        // WaitAny returns -1 when the three minutes pass without completion.
        if (Task.WaitAny([done.Task], TimeSpan.FromMinutes(3)) < 0) throw new TimeoutException("the UI thread did not finish");
        // GetResult rethrows the body's own exception rather than an AggregateException.
        done.Task.GetAwaiter().GetResult();
    }
}
