/*
 * Tests the account client against FakeHandler, whose answer function sees each request with its
 * body and whose Sent list keeps them for inspection. The tests cover sign-in, status reading,
 * trial claims, registration checks, the captcha SVG whitelist, batched outbox flushing and the
 * known-contact lookup in chunks. Each test builds its client through Client. The flush tests
 * first fill a SQLite outbox in a temporary folder through OutboxWith.
 */
using System.Net;
using System.Text.Json;
using DarenAssist.Core.Cloud;
using ElnoTix.UploadContracts;
using Xunit;

namespace ElnoTix.Tests;

public class AccountClientTests
{
    /// <summary>
    /// User 7 matches the userId that Status writes by default, so status answers for this session
    /// are accepted; userId 8 is refused.
    /// </summary>
    private static readonly SoftwareAccountSession Session = new(7, "token-0123456789abcdef");

    /// <summary>
    /// Builds a status body with one elnotix item. The defaults, an inactive item with a trial of 7
    /// days and no expiry, are what make CanClaimTrial true.
    /// </summary>
    private static string Status(long userId = 7, bool active = false, bool trial = true, int trialDays = 7, string? expires = null) =>
        JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["ok"] = true, ["userId"] = userId, ["points"] = 0, ["serverTime"] = "2026-12-18T00:00:00Z",
            ["items"] = new[] { new Dictionary<string, object?> { ["product"] = "elnotix", ["active"] = active, ["trialAvailable"] = trial,
                ["monthlyPoints"] = 100, ["trialDays"] = trialDays, ["expiresAt"] = expires } }
        });

    /// <summary>
    /// The out parameter hands back the handler so a test can read the requests and bodies that
    /// were sent.
    /// </summary>
    private static SoftwareAccountClient Client(Func<HttpRequestMessage, string, (HttpStatusCode, string)> answer, out FakeHandler handler) =>
        new(handler = new FakeHandler(answer));

    [Fact]
    public async Task SignInAcceptsTokenAndMapsUnauthorized()
    {
        // The server sends userId as the string "7", and the client still yields a session for
        // user 7 with the returned token.
        using var client = Client((_, _) => (HttpStatusCode.OK, "{\"ok\":true,\"userId\":\"7\",\"token\":\"abcdefghijklmnopq\"}"), out _);
        Assert.Equal(new SoftwareAccountSession(7, "abcdefghijklmnopq"), await client.SignInAsync("a@b.cn", "abc123", default));

        // A 401 answer becomes a SoftwareAccountException carrying the fixed wrong-credentials
        // message.
        using var refused = Client((_, _) => (HttpStatusCode.Unauthorized, "{}"), out _);
        var error = await Assert.ThrowsAsync<SoftwareAccountException>(() => refused.SignInAsync("a@b.cn", "bad", default));
        Assert.Equal("手机号/邮箱或密码错误。", error.Message);
    }

    [Fact]
    public async Task StatusIsReadAndAnotherUsersStatusRefused()
    {
        using var client = Client((r, _) => (HttpStatusCode.OK, Status()), out var handler);
        var status = await client.GetStatusAsync(Session, default);
        Assert.True(status.CanClaimTrial);
        // The session token travels in the X-Session header of the status request.
        Assert.Equal(Session.Token, handler.Sent[0].Request.Headers.GetValues("X-Session").Single());

        using var other = Client((_, _) => (HttpStatusCode.OK, Status(userId: 8)), out _);
        // A status for user 8 asked for by user 7's session is rejected as a CloudUploadException
        // rather than being read.
        await Assert.ThrowsAsync<CloudUploadException>(() => other.GetStatusAsync(Session, default));
    }

    [Fact]
    public async Task TrialIsClaimedAndChangedDaysGiveConflict()
    {
        // POST answers with an active item that has an expiry; every GET answers with the default
        // status, which offers 7 trial days.
        using var client = Client((r, _) => (HttpStatusCode.OK, r.Method == HttpMethod.Post
            ? Status(active: true, trial: false, expires: "2026-12-26T00:00:00Z") : Status()), out var handler);
        // Claiming 7 days matches the 7 trialDays the status offers, so the claim succeeds; the
        // last request went to the product's trial path.
        await client.ClaimTrialAsync(Session, 7, default);
        Assert.EndsWith("api/v1/me/software/elnotix/trial", handler.Sent.Last().Request.RequestUri!.AbsoluteUri);

        // Asking for 3 days while the server still offers 7 gives a SoftwareAccountException whose
        // StatusCode is Conflict.
        var error = await Assert.ThrowsAsync<SoftwareAccountException>(() => client.ClaimTrialAsync(Session, 3, default));
        Assert.Equal(HttpStatusCode.Conflict, error.StatusCode);
    }

    [Fact]
    public async Task RegistrationChecksLocallyAndMapsServerErrors()
    {
        // Every request gets a 400 whose error text the client must turn into a registration code.
        using var client = Client((_, _) => (HttpStatusCode.BadRequest, "{\"error\":\"该邮箱已注册\"}"), out var handler);
        // The phone number "12345" is refused locally with INVALID_PHONE; the empty Sent list
        // shows that no request reached the server.
        var local = await Assert.ThrowsAsync<SoftwareRegistrationException>(() =>
            client.RegisterAsync("12345", "a@b.cn", "abc123", new string('a', 32), "1234", true, default));
        Assert.Equal("INVALID_PHONE", local.Code);
        Assert.Empty(handler.Sent);
        // An 11-digit phone passes the local check, so the server's 400 is mapped to
        // EMAIL_ALREADY_REGISTERED.
        var server = await Assert.ThrowsAsync<SoftwareRegistrationException>(() =>
            client.RegisterAsync("13800138000", "a@b.cn", "abc123", new string('a', 32), "1234", true, default));
        Assert.Equal("EMAIL_ALREADY_REGISTERED", server.Code);
    }

    [Fact]
    public async Task CaptchaSvgMustPassTheWhitelist()
    {
        const string good = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"120\" height=\"40\"><text x=\"10\" y=\"30\">1234</text></svg>";
        using var client = Client((_, _) => (HttpStatusCode.OK, JsonSerializer.Serialize(new { ok = true, token = new string('b', 32), svg = good })), out _);
        Assert.Equal(good, (await client.GetCaptchaAsync(default)).Svg);

        // Inserting a script element before the text makes the otherwise valid SVG fail the
        // whitelist.
        var bad = good.Replace("<text", "<script>alert(1)</script><text");
        using var hostile = Client((_, _) => (HttpStatusCode.OK, JsonSerializer.Serialize(new { ok = true, token = new string('b', 32), svg = bad })), out _);
        await Assert.ThrowsAsync<CloudUploadException>(() => hostile.GetCaptchaAsync(default));
    }

    /// <summary>
    /// Enqueues the given number of items in one transaction under the account owner of user 7,
    /// with client version "1.0.0". Keys run L0, L1 and so on, and each item is stamped 08:00 at
    /// +08:00.
    /// </summary>
    private static UploadOutbox OutboxWith(TempFolder folder, int items)
    {
        var path = folder.File("elnotix.db");
        var outbox = new UploadOutbox(path);
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + path);
        connection.Open();
        using var transaction = connection.BeginTransaction();
        for (var i = 0; i < items; i++)
            UploadOutbox.Enqueue(connection, transaction, UploadOutbox.SoftwareAccountOwner(Session.UserId),
                new UploadItem($"L{i}", $"id{i}", "n", "wx", "", "", 10, "千帆", "2026-12-18T08:00:00+08:00"), "1.0.0");
        transaction.Commit();
        return outbox;
    }

    /// <summary>
    /// Reports every item in the request body as accepted and inserted. A nonzero skipped count
    /// makes the receipt fall short of the batch.
    /// </summary>
    private static string Receipt(string body, int skipped = 0)
    {
        var count = JsonDocument.Parse(body).RootElement.GetProperty("items").GetArrayLength();
        return JsonSerializer.Serialize(new { ok = true, accepted = count, skipped, inserted = count, updated = 0, duplicate = false });
    }

    [Fact]
    public async Task FlushAcknowledgesOnlyFullReceipts()
    {
        using var folder = new TempFolder();
        // 150 items go out as 2 batches (for example 100 and 50), and all 150 end up counted as
        // sent.
        var outbox = OutboxWith(folder, 150);
        var owner = UploadOutbox.SoftwareAccountOwner(Session.UserId);
        using var client = Client((_, body) => (HttpStatusCode.OK, Receipt(body)), out var handler);
        var result = await client.FlushAsync(Session, outbox, () => true, default);
        Assert.Equal((2, 150, 0), (result.Batches, result.SentItems, result.PendingBatches));
        Assert.Equal(150, outbox.SentItemCount(owner));
        var first = JsonDocument.Parse(handler.Sent[0].Body).RootElement;
        // The 08:00+08:00 timestamp arrives as UTC midnight with seven fractional digits.
        Assert.Equal("2026-12-18T00:00:00.0000000Z", first.GetProperty("items")[0].GetProperty("srcAt").GetString());
        Assert.Equal("1.0.0", first.GetProperty("clientVersion").GetString());

        // Skipping 1 of the 3 items leaves the receipt short, so the flush throws and the outbox
        // still reports 1 pending.
        var shortOutbox = OutboxWith(new TempFolder(), 3);
        using var shortClient = Client((_, body) => (HttpStatusCode.OK, Receipt(body, skipped: 1)), out _);
        await Assert.ThrowsAsync<CloudUploadException>(() => shortClient.FlushAsync(Session, shortOutbox, () => true, default));
        Assert.Equal(1, shortOutbox.PendingCount(owner));
    }

    [Fact]
    public async Task FlushStopsBetweenBatchesWhenAccessIsLost()
    {
        using var folder = new TempFolder();
        var outbox = OutboxWith(folder, 250);
        var checks = 0;
        using var client = Client((_, body) => (HttpStatusCode.OK, Receipt(body)), out var handler);
        // The access check returns true only on its first call (1 < 2, then 2 < 2 is false). So
        // one batch of 100 is sent, and 150 items remain in 2 batches.
        var result = await client.FlushAsync(Session, outbox, () => ++checks < 2, default);
        Assert.Single(handler.Sent);
        Assert.Equal((1, 100, 2), (result.Batches, result.SentItems, result.PendingBatches));
    }

    [Fact]
    public async Task KnownContactsAreLookedUpInHundreds()
    {
        // 250 ids must go out as lookups of 100, 100 and 50.
        var ids = Enumerable.Range(0, 250).Select(i => $"id{i}").ToArray();
        // The fake answers for exactly the ids it received, and only id5 has a contact.
        using var client = Client((_, body) =>
        {
            var sent = JsonDocument.Parse(body).RootElement.GetProperty("ids").EnumerateArray().Select(x => x.GetString()).ToArray();
            return (HttpStatusCode.OK, JsonSerializer.Serialize(new { ok = true, platform = "xiaohongshu",
                items = sent.Select(id => new { appid = id, hasContact = id == "id5" }) }));
        }, out var handler);
        Assert.Equal(["id5"], await client.CheckKnownAsync(Session, ids, default));
        Assert.Equal([100, 100, 50], handler.Sent.Select(s => JsonDocument.Parse(s.Body).RootElement.GetProperty("ids").GetArrayLength()));

        // An answer naming an appid that was never asked for makes the lookup fail.
        using var wrong = Client((_, _) => (HttpStatusCode.OK,
            "{\"ok\":true,\"platform\":\"xiaohongshu\",\"items\":[{\"appid\":\"other\",\"hasContact\":true}]}"), out _);
        await Assert.ThrowsAsync<CloudUploadException>(() => wrong.CheckKnownAsync(Session, ["id1"], default));
    }
}
