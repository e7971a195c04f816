/*
 * Reads and writes the talents table for the talent list, file imports and 千帆 buyer collection.
 * GetAll and the Exists-based checks read rows. InsertImported adds imported talents in one
 * transaction and skips those already stored. SaveQianfanCollection upserts a collected buyer and
 * queues its upload through UploadOutbox in the same transaction, so the row and its upload item
 * commit or roll back together. Times pass through AppDatabase.Utc, whose text form lets SQL
 * compare them directly.
 */
using System.Globalization;
using System.Text.Json;
using DarenAssist.Core.Cloud;
using DarenAssist.Core.Collection;
using DarenAssist.Core.Domain;
using ElnoTix.UploadContracts;

namespace DarenAssist.Core.Data;

public sealed record ImportCounts(int Added, int Skipped);

/// <summary>
/// The talents table. Besides Talent it keeps what a 千帆 collection adds: the avatar, the detail snapshot,
/// the channels the contact permission allowed (null until a query answered) and the collection time (qianfan_at).
/// </summary>
public sealed class TalentRepository(AppDatabase db)
{
    private const string Xiaohongshu = "小红书";

    /// <summary>Newest collection first; talents without a collection time last.</summary>
    public List<Talent> GetAll(string platform)
    {
        using var connection = db.Open();
        // SQLite sorts NULL lowest, so DESC puts talents with no collected_at last. id DESC breaks
        // ties with the newest row first.
        using var command = AppDatabase.Command(connection, null,
            "SELECT id, platform, daren_id, name, wechat_id, phone, sales_volume, followers, followers_text, status, note, collected_at " +
            "FROM talents WHERE platform = $platform ORDER BY collected_at DESC, id DESC", ("$platform", platform));
        using var reader = command.ExecuteReader();
        string? Text(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
        var talents = new List<Talent>();
        while (reader.Read())
            talents.Add(new Talent
            {
                Id = reader.GetInt64(0), Platform = reader.GetString(1), DarenId = Text(2), Name = reader.GetString(3),
                WechatId = Text(4), Phone = Text(5), SalesVolume = Text(6), Followers = reader.IsDBNull(7) ? null : reader.GetInt64(7),
                FollowersText = Text(8), Status = (TalentStatus)reader.GetInt32(9), Note = Text(10),
                CollectedAt = Text(11) is { } at ? AppDatabase.ParseUtc(at) : null,
            });
        return talents;
    }

    /// <summary>
    /// Skips a talent already stored on its platform (same DarenId, or without one the same WeChat id or phone);
    /// the stored one keeps its data and status.
    /// </summary>
    public ImportCounts InsertImported(IEnumerable<Talent> talents)
    {
        using var connection = db.Open();
        using var transaction = connection.BeginTransaction();
        int added = 0, skipped = 0;
        foreach (var t in talents)
        {
            // Blank turns empty or whitespace ids and contacts into NULL, so the duplicate check
            // below falls back from DarenId to WeChat id or phone.
            var values = new (string, object?)[] { ("$platform", t.Platform), ("$daren", Blank(t.DarenId)), ("$name", t.Name),
                ("$wechat", Blank(t.WechatId)), ("$phone", Blank(t.Phone)), ("$sales", t.SalesVolume), ("$followers", t.Followers),
                ("$followersText", t.FollowersText), ("$status", (int)t.Status), ("$note", t.Note),
                ("$at", t.CollectedAt is { } at ? AppDatabase.Utc(at) : null) };
            // The check runs in the same transaction, so a repeat within the same input is skipped
            // too. A comparison with NULL never matches, so a talent with no DarenId, WeChat id or
            // phone is always added.
            using (var exists = AppDatabase.Command(connection, transaction, "SELECT 1 FROM talents WHERE platform = $platform AND " +
                "CASE WHEN $daren IS NULL THEN wechat_id = $wechat OR phone = $phone ELSE daren_id = $daren END LIMIT 1", values))
                if (exists.ExecuteScalar() is not null) { skipped++; continue; }
            AppDatabase.Execute(connection, transaction,
                "INSERT INTO talents(platform, daren_id, name, wechat_id, phone, sales_volume, followers, followers_text, status, note, collected_at) " +
                "VALUES ($platform, $daren, $name, $wechat, $phone, $sales, $followers, $followersText, $status, $note, $at)", values);
            added++;
        }
        transaction.Commit();
        return new(added, skipped);
    }

    public void UpdateNote(long id, string text) => Update("note = $value", id, text);

    /// <summary>
    /// status_at records when the status was last set by hand.
    /// </summary>
    public void UpdateStatusManual(long id, TalentStatus status, DateTime nowUtc) =>
        Update("status = $value, status_at = $at", id, (int)status, AppDatabase.Utc(nowUtc));

    /// <summary>Collected from the platform with its contact query finished: a contact saved, or both channels denied.</summary>
    public bool IsQianfanCollectionComplete(string darenId) => Exists(darenId,
        "qianfan_at IS NOT NULL AND (wechat_id IS NOT NULL OR phone IS NOT NULL OR (phone_allowed = 0 AND wechat_allowed = 0))");

    /// <summary>Collected from the platform at or after sinceUtc, whatever the outcome.</summary>
    public bool IsQianfanHandledSince(string darenId, DateTime sinceUtc) =>
        Exists(darenId, "qianfan_at >= $since", ("$since", AppDatabase.Utc(sinceUtc)));

    /// <summary>
    /// Upserts the 小红书 talent and queues its upload item in one transaction; contacts the result lacks keep
    /// their stored values. True when a talent was added.
    /// </summary>
    public bool SaveQianfanCollection(BuyerItem buyer, ArkContactResult contact, DateTime nowUtc, CancellationToken cancellationToken,
        long ownerUserId, string? clientVersion, QianfanBuyerDetail? detail)
    {
        using var connection = db.Open();
        using var transaction = connection.BeginTransaction();
        long? id = null;
        string? wechat = contact.Wechat, phone = contact.Phone;
        // Looks up the oldest row for this DarenId. A null contact in the result falls back to the
        // stored one, so a later query that finds nothing never erases a saved phone or WeChat id.
        using (var find = AppDatabase.Command(connection, transaction,
            "SELECT id, wechat_id, phone FROM talents WHERE platform = $platform AND daren_id = $daren ORDER BY id LIMIT 1",
            ("$platform", Xiaohongshu), ("$daren", buyer.DarenId)))
        using (var reader = find.ExecuteReader())
            if (reader.Read())
            {
                id = reader.GetInt64(0);
                wechat ??= reader.IsDBNull(1) ? null : reader.GetString(1);
                phone ??= reader.IsDBNull(2) ? null : reader.GetString(2);
            }
        // Permission flags change only when the result carries an answer of the permission step.
        var answered = contact.TelephoneAllowed || contact.WechatAllowed || contact.PermissionSkipped;
        var sales = BuyerSaleText.For(buyer);
        var at = AppDatabase.Utc(nowUtc);
        // A new row starts Untouched; the UPDATE leaves status and note alone, so a manual status
        // survives recollection. followers_text is cleared to NULL when a follower count arrives
        // and is kept otherwise. The COALESCE columns keep stored values when the buyer or detail
        // lacks them. Unanswered permission flags bind as NULL, leaving a new row's flags NULL.
        AppDatabase.Execute(connection, transaction, id is null
            ? "INSERT INTO talents(platform, daren_id, name, wechat_id, phone, sales_volume, followers, status, collected_at, avatar, detail, " +
              "phone_allowed, wechat_allowed, qianfan_at) VALUES ($platform, $daren, $name, $wechat, $phone, $sales, $followers, $status, $at, " +
              "$avatar, $detail, $phoneAllowed, $wechatAllowed, $at)"
            : "UPDATE talents SET name = $name, wechat_id = $wechat, phone = $phone, sales_volume = COALESCE($sales, sales_volume), " +
              "followers_text = CASE WHEN $followers IS NULL THEN followers_text END, followers = COALESCE($followers, followers), " +
              "avatar = COALESCE($avatar, avatar), detail = COALESCE($detail, detail), phone_allowed = COALESCE($phoneAllowed, phone_allowed), " +
              "wechat_allowed = COALESCE($wechatAllowed, wechat_allowed), collected_at = $at, qianfan_at = $at WHERE id = $id",
            ("$platform", Xiaohongshu), ("$daren", buyer.DarenId), ("$name", buyer.Name), ("$wechat", wechat), ("$phone", phone),
            ("$sales", sales), ("$followers", buyer.Followers), ("$status", (int)TalentStatus.Untouched), ("$at", at),
            ("$avatar", buyer.Avatar), ("$detail", detail is null ? null : JsonSerializer.Serialize(detail)),
            ("$phoneAllowed", answered ? contact.TelephoneAllowed : null), ("$wechatAllowed", answered ? contact.WechatAllowed : null), ("$id", id));
        var added = id is null;
        // last_insert_rowid is used only for a new row. An existing row keeps the id found above.
        using (var last = AppDatabase.Command(connection, transaction, "SELECT last_insert_rowid()"))
            id ??= (long)last.ExecuteScalar()!;
        // The outbox item is keyed by the local row id and gets empty strings for missing contacts
        // and sales. Queuing it inside the transaction ties it to the row.
        UploadOutbox.Enqueue(connection, transaction, UploadOutbox.SoftwareAccountOwner(ownerUserId),
            new UploadItem(id.Value.ToString(CultureInfo.InvariantCulture), buyer.DarenId, buyer.Name, wechat ?? "", phone ?? "",
                sales ?? "", buyer.Followers, "千帆买手广场", at) { BuyerDetail = detail, Avatar = buyer.Avatar }, clientVersion);
        // This check comes after all the writes. A cancelled token throws before Commit, and
        // disposing the uncommitted transaction rolls back both the row and the upload item.
        cancellationToken.ThrowIfCancellationRequested();
        transaction.Commit();
        return added;
    }

    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;

    /// <summary>
    /// condition is pasted into the SQL. Callers in this class pass fixed text and bind any values
    /// as parameters.
    /// </summary>
    private bool Exists(string darenId, string condition, params (string, object?)[] values)
    {
        using var connection = db.Open();
        using var command = AppDatabase.Command(connection, null,
            "SELECT 1 FROM talents WHERE platform = $platform AND daren_id = $daren AND " + condition + " LIMIT 1",
            [("$platform", Xiaohongshu), ("$daren", darenId), .. values]);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Binds both $value and $at whether or not assignments uses them; UpdateNote leaves $at null.
    /// </summary>
    private void Update(string assignments, long id, object value, string? at = null)
    {
        using var connection = db.Open();
        AppDatabase.Execute(connection, null, $"UPDATE talents SET {assignments} WHERE id = $id",
            ("$id", id), ("$value", value), ("$at", at));
    }
}
