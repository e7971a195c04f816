/*
 * Exercises the cloud layer: an activation lease timed on Stopwatch ticks, the update feed check
 * and recheck, download and staging of a hash-checked package, and the first-run report. Each
 * client is built on an in-process handler, so no request leaves the test. FakeHandler answers
 * from a lambda and records what was sent. BytesHandler returns one fixed byte body. Feed builds a
 * feed answer in which only the version and hash vary.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using DarenAssist.Core.Cloud;
using Xunit;

namespace ElnoTix.Tests;

public class CloudTests
{
    /// <summary>
    /// Fixed reference instant. The lease timing below comes from the Stopwatch timestamp passed to
    /// Set, not from the wall clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 18, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The url and the size of 3 are fixed, so the SoftwareRelease expected in the first check test
    /// must carry these same values.
    /// </summary>
    private static string Feed(string version, string sha = "") =>
        $"{{\"ok\":true,\"version\":\"{version}\",\"notes\":\"n\",\"url\":\"http://127.0.0.1/p.zip\",\"sha256\":\"{sha}\",\"size\":3}}";

    [Fact]
    public void LeaseHoldsUntilItsLengthRunsOutOnTheMonotonicClock()
    {
        var lease = new ActivationLease();
        // The lease length is the expiry minus the reported instant, one hour, counted from the
        // given start ticks. Checked straight away, the remainder therefore lies between 59
        // minutes and one hour.
        lease.Set(new ActivationResult(true, null, Now.AddHours(1), Now, 0), Stopwatch.GetTimestamp());
        Assert.True(lease.IsValid);
        Assert.InRange(lease.RemainingSubscription, TimeSpan.FromMinutes(59), TimeSpan.FromHours(1));
        lease.Clear();
        Assert.False(lease.IsValid);

        // The start is moved back by 2 * 3600 * Frequency ticks, which is two hours. That is
        // longer than the one-hour lease, so the lease is already invalid.
        lease.Set(new ActivationResult(true, null, Now.AddHours(1), Now, 0), Stopwatch.GetTimestamp() - 2 * 3600 * Stopwatch.Frequency);
        Assert.False(lease.IsValid);
        // A result whose first flag is false gives no remaining time, even with a fresh start
        // timestamp.
        lease.Set(new ActivationResult(false, null, Now.AddHours(1), Now, 0), Stopwatch.GetTimestamp());
        Assert.Equal(TimeSpan.Zero, lease.RemainingSubscription);
    }

    [Fact]
    public async Task CheckFindsNewerReleaseOnlyAndRefusesAnswerWithoutOk()
    {
        // 64 characters is the length of a SHA-256 digest written as hex.
        var sha = new string('a', 64);
        using var newer = new SoftwareUpdate(new FakeHandler((_, _) => (HttpStatusCode.OK, Feed("1.3.0", sha))));
        var release = await newer.CheckAsync("1.2.0", default);
        Assert.Equal(new SoftwareRelease("1.3.0", "n", "http://127.0.0.1/p.zip", 3, sha), release);

        // A feed naming the running version yields null rather than a release.
        using var same = new SoftwareUpdate(new FakeHandler((_, _) =>
            (HttpStatusCode.OK, "{\"ok\":true,\"version\":\"1.2.0\",\"notes\":\"\",\"url\":\"\",\"sha256\":\"\",\"size\":0}")));
        Assert.Null(await same.CheckAsync("1.2.0", default));

        // An answer without "ok" is refused with InvalidDataException, even though it names a
        // newer version.
        using var noOk = new SoftwareUpdate(new FakeHandler((_, _) => (HttpStatusCode.OK, "{\"version\":\"1.3.0\"}")));
        await Assert.ThrowsAsync<InvalidDataException>(() => noOk.CheckAsync("1.2.0", default));
    }

    [Fact]
    public async Task RecheckThrowsWhenTheFeedNamesAnotherVersion()
    {
        var calls = 0;
        // The counter makes the first answer name 1.3.0 and every later one 1.4.0. RecheckAsync
        // therefore sees a version other than the release it was handed, and throws.
        using var update = new SoftwareUpdate(new FakeHandler((_, _) => (HttpStatusCode.OK, Feed(++calls == 1 ? "1.3.0" : "1.4.0", new string('b', 64)))));
        var release = await update.CheckAsync("1.2.0", default);
        await Assert.ThrowsAsync<InvalidOperationException>(() => update.RecheckAsync("1.2.0", release!, default));
    }

    [Fact]
    public async Task DownloadRefusesAnotherHashAndStagesAGoodPackage()
    {
        byte[] package;
        using (var memory = new MemoryStream())
        {
            // leaveOpen keeps the MemoryStream usable after the archive closes. The archive must
            // be disposed before ToArray so that its central directory is written.
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(zip.CreateEntry("ElnoTixAssistant.exe").Open())) writer.Write("program");
            package = memory.ToArray();
        }
        string hash;
        // BitConverter gives uppercase hex pairs joined by dashes, and the dashes are stripped.
        // DownloadAsync accepts this form at the second call.
        using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(package)).Replace("-", "");
        using var folder = new TempFolder();
        using var update = new SoftwareUpdate(new BytesHandler(package));

        // The declared hash differs from the package's real digest, so the download is refused
        // with InvalidDataException.
        var bad = new SoftwareRelease("1.3.0", "", "http://127.0.0.1/p.zip", package.Length, new string('0', 64));
        await Assert.ThrowsAsync<InvalidDataException>(() => update.DownloadAsync(bad, folder.File("bad"), default));

        // With the matching hash, the package is unpacked into a stage folder under the given
        // destination path.
        var stage = await update.DownloadAsync(bad with { Sha256 = hash }, folder.File("good"), default);
        Assert.Equal("program", File.ReadAllText(Path.Combine(stage, "ElnoTixAssistant.exe")));
        Assert.StartsWith(folder.File("good"), stage);
    }

    [Fact]
    public async Task FirstRunReportSendsTheHashWithTheSessionAndReadsTheConfirmation()
    {
        var accepted = true;
        // The lambda reads the captured flag on each call, so setting it false further down
        // changes the next answer.
        var handler = new FakeHandler((_, _) => (HttpStatusCode.OK, $"{{\"ok\":true,\"accepted\":{(accepted ? "true" : "false")}}}"));
        using var client = new SoftwareAccountClient(handler);
        var session = new SoftwareAccountSession(7, "token-0123456789abcdef");
        Assert.True(await client.ReportFirstRunAsync(session, "1.2.0", new string('c', 64), default));
        // Sent keeps each request together with its body text, in the order they were sent.
        var (request, body) = handler.Sent[0];
        Assert.EndsWith("api/v1/software/elnotix/first-run", request.RequestUri!.AbsoluteUri);
        Assert.Equal(session.Token, request.Headers.GetValues("X-Session").Single());
        Assert.Contains("\"machineHash\":\"" + new string('c', 64) + "\"", body);

        accepted = false;
        Assert.False(await client.ReportFirstRunAsync(session, "1.2.0", new string('c', 64), default));
    }

    /// <summary>
    /// Answers every request with status 200 and the same bytes.
    /// </summary>
    private sealed class BytesHandler(byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }
}
