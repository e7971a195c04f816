/*
 * FakeHandler stands in for the network behind an HttpClient, recording each request with its body
 * text and answering with JSON from a given function. TempFolder gives each test its own folder
 * under the temp directory and deletes it on dispose.
 */
using System.Net;
using System.Text;

namespace ElnoTix.Tests;

/// <summary>Answers each request through a function and keeps what was sent.</summary>
internal sealed class FakeHandler(Func<HttpRequestMessage, string, (HttpStatusCode Status, string Body)> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Sent { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // A request without content is recorded and answered with an empty body string.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync();
        Sent.Add((request, body));
        var (status, text) = answer(request, body);
        // Every answer is labelled application/json, whatever the status.
        return new HttpResponseMessage(status) { Content = new StringContent(text, Encoding.UTF8, "application/json") };
    }
}

/// <summary>A database file in a fresh temporary folder, removed after the test.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "elnotix-tests", Guid.NewGuid().ToString("N"));
    public TempFolder() => Directory.CreateDirectory(Path);
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose()
    {
        // Pooled SQLite connections can keep database files open, which would block the folder
        // deletion below; an IOException still leaves the folder behind.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
