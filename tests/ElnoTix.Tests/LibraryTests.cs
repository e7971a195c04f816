/*
 * Runs the talent repository, upload outbox, settings store and operation log against a real
 * database file created in a temporary folder. Imports skip stored duplicates. A saved collection
 * goes to the talent table and to an outbox that the account client flushes in one request.
 * Completion and handled-since rules depend on which contact outcome was saved. The daily
 * collection claim and the newest-first log are checked last.
 */
using System.Net;
using System.Text.Json;
using DarenAssist.Core.Cloud;
using DarenAssist.Core.Collection;
using DarenAssist.Core.Data;
using DarenAssist.Core.Domain;
using ElnoTix.UploadContracts;
using Xunit;

namespace ElnoTix.Tests;

public class LibraryTests
{
    /// <summary>
    /// Fixed UTC timestamp shared by the saves and the assertions.
    /// </summary>
    private static readonly DateTime Noon = new(2026, 12, 18, 4, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// A successful contact result with no phone, no WeChat and no diagnostic.
    /// </summary>
    private static readonly ArkContactResult Empty = ArkContactResult.Ok(null, null, null);

    private static AppDatabase Database(TempFolder folder)
    {
        // A fresh database file per test folder, with the schema created before any repository
        // uses it.
        var db = new AppDatabase(folder.File("elnotix.db"));
        db.InitializeSchema();
        return db;
    }

    [Fact]
    public void ImportSkipsStoredDuplicatesAndListShowsNoteAndStatus()
    {
        using var folder = new TempFolder();
        var talents = new TalentRepository(Database(folder));
        // Two added and none skipped.
        Assert.Equal(new ImportCounts(2, 0), talents.InsertImported([
            new Talent { Platform = "小红书", DarenId = "d1", Name = "A", WechatId = "wa" },
            new Talent { Platform = "小红书", Name = "B", Phone = "13800138000", CollectedAt = Noon }]));
        var b = talents.GetAll(platform: "小红书")[0];
        talents.UpdateStatusManual(b.Id, TalentStatus.Cooperating, Noon);
        talents.UpdateNote(b.Id, "回头再聊");

        // "d1" repeats a stored id, and B2 only repeats B's phone. C shares that phone too but has
        // a new id, so C is the one added.
        var (added, skipped) = talents.InsertImported([
            new Talent { Platform = "小红书", DarenId = "d1", Name = "A2" },
            new Talent { Platform = "小红书", Name = "B2", Phone = "13800138000" },
            new Talent { Platform = "小红书", DarenId = "d3", Name = "C", Phone = "13800138000" }]);
        Assert.Equal((1, 2), (added, skipped));
        var all = talents.GetAll(platform: "小红书");
        Assert.Equal(["B", "C", "A"], all.Select(t => t.Name));
        // The manual status and the note survive the second import, and A keeps its stored WeChat.
        Assert.Equal((TalentStatus.Cooperating, "回头再聊", Noon), (all[0].Status, all[0].Note, all[0].CollectedAt!.Value));
        Assert.Equal("wa", all[2].WechatId);
    }

    [Fact]
    public async Task QianfanSaveAddsThenUpdatesKeepingContactsAndQueuesUpload()
    {
        using var folder = new TempFolder();
        var talents = new TalentRepository(Database(folder));
        var buyer = new BuyerItem("b1", "买手") { Followers = 12000, SaleAmountAvg = 80000, Avatar = "https://img.example/a.png" };
        var detail = new QianfanBuyerDetail("2026-12-18T04:00:00Z", "{\"core\":1}", "", "");
        // The first save adds a row and returns true. The second returns false and updates the
        // row.
        Assert.True(talents.SaveQianfanCollection(buyer, ArkContactResult.Ok("13800138000", "wx1", null), Noon, default, 7, "1.0.0", detail));
        // An empty contact result leaves the stored phone and WeChat in place, while the name is
        // updated. The sales text is derived from the 80000 average.
        Assert.False(talents.SaveQianfanCollection(buyer with { Name = "新名" }, Empty, Noon.AddHours(1), default, 7, "1.0.0", null));
        var saved = Assert.Single(talents.GetAll(platform: "小红书"));
        Assert.Equal(("新名", "wx1", "13800138000", "7.5万-10万", (long?)12000, TalentStatus.Untouched),
            (saved.Name, saved.WechatId, saved.Phone, saved.SalesVolume, saved.Followers, saved.Status));

        var handler = new FakeHandler((_, _) => (HttpStatusCode.OK,
            "{\"ok\":true,\"accepted\":2,\"skipped\":0,\"inserted\":1,\"updated\":1,\"duplicate\":false}"));
        using var client = new SoftwareAccountClient(handler);
        // Both saves are sent as one request of two items. The second item's srcAt is the later
        // save time, Noon plus one hour.
        var result = await client.FlushAsync(new SoftwareAccountSession(7, "token-0123456789abcdef"),
            new UploadOutbox(folder.File("elnotix.db")), () => true, default);
        Assert.Equal(2, result.SentItems);
        var items = JsonDocument.Parse(handler.Sent.Single().Body).RootElement.GetProperty("items");
        Assert.Equal("{\"core\":1}", items[0].GetProperty("detailCoreJson").GetString());
        Assert.Equal("https://img.example/a.png", items[0].GetProperty("avatar").GetString());
        Assert.Equal("2026-12-18T05:00:00.0000000Z", items[1].GetProperty("srcAt").GetString());
        Assert.Equal("wx1", items[1].GetProperty("private").GetProperty("wx").GetString());
    }

    [Fact]
    public void CancelledSaveWritesNothingAndCompletionRulesHold()
    {
        using var folder = new TempFolder();
        var talents = new TalentRepository(Database(folder));
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // A cancelled token throws before anything is stored. After sealing, the outbox has
        // nothing pending and the table stays empty.
        Assert.Throws<OperationCanceledException>(() =>
            talents.SaveQianfanCollection(new BuyerItem("late", "L"), Empty, Noon, cancelled.Token, 7, null, null));
        var outbox = new UploadOutbox(folder.File("elnotix.db"));
        outbox.SealSoftwareBatches(UploadOutbox.SoftwareAccountOwner(7));
        Assert.Equal(0, outbox.PendingCount(UploadOutbox.SoftwareAccountOwner(7)));
        Assert.Empty(talents.GetAll(platform: "小红书"));

        talents.InsertImported([new Talent { Platform = "小红书", DarenId = "imported", Name = "I", WechatId = "wx" }]);
        void Save(string id, ArkContactResult r) => talents.SaveQianfanCollection(new BuyerItem(id, id), r, Noon, default, 7, null, null);
        // A save with a contact, or one marked permission-skipped, counts as complete. A later
        // empty save does not undo that. A save allowed with nothing found, a save never requested
        // and an imported row are not complete.
        Save("contact", ArkContactResult.Ok(null, "wx", null));
        Save("denied", Empty with { PermissionSkipped = true });
        Save("denied", Empty);
        Save("allowedNone", Empty with { TelephoneAllowed = true });
        Save("notRequested", Empty);
        Assert.Equal([true, true, false, false, false],
            new[] { "contact", "denied", "allowedNone", "notRequested", "imported" }.Select(talents.IsQianfanCollectionComplete));
        // Handled-since holds at the save time itself, but not one second later. An imported row
        // is never counted as handled.
        Assert.True(talents.IsQianfanHandledSince("allowedNone", Noon));
        Assert.False(talents.IsQianfanHandledSince("allowedNone", Noon.AddSeconds(1)));
        Assert.False(talents.IsQianfanHandledSince("imported", Noon.AddYears(-1)));
    }

    [Fact]
    public void DailyClaimOncePerDateAndLogNewestFirst()
    {
        using var folder = new TempFolder();
        var db = Database(folder);
        var settings = new SettingsStore(db);
        var morning = new DateTime(2026, 12, 18, 9, 0, 0);
        // One claim per calendar date. The date is stored as yyyy-MM-dd, so a later hour the same
        // day fails and the next day succeeds.
        Assert.True(settings.TryClaimDailyCollection(morning));
        Assert.False(settings.TryClaimDailyCollection(morning.AddHours(5)));
        Assert.Equal("2026-12-18", settings.Get("xhs.dailyCollection.lastDate"));
        Assert.True(settings.TryClaimDailyCollection(morning.AddDays(1)));

        var log = new OperationLogRepository(db);
        log.Append("导入名单", null, true, "first");
        log.Append("千帆采集", "b1", false, "second");
        // The entry appended last comes first, and CreatedAt is read back as UTC.
        Assert.Equal(["second", "first"], log.Recent(5).Select(e => e.Detail));
        Assert.Equal(DateTimeKind.Utc, log.Recent(1)[0].CreatedAt.Kind);
    }
}
