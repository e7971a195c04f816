/*
 * Keeps upload items in a local SQLite queue until the service confirms them. Items enter
 * upload_queue through Enqueue inside the caller's transaction. SealSoftwareBatches moves an
 * owner's queued items into upload_batches rows with a ready JSON payload. Next hands out the
 * oldest pending batch, and Acknowledge marks it done. A batch leaves pending (0) for acknowledged
 * (1) or quarantined (2) at most once, every query is scoped to one owner string, and the count
 * methods read these states.
 */
using System.Text.Json;
using ElnoTix.UploadContracts;
using DarenAssist.Core.Data;
using Microsoft.Data.Sqlite;
using static DarenAssist.Core.Data.AppDatabase;

namespace DarenAssist.Core.Cloud;

/// <summary>
/// The upload queue in the account's own SQLite file. Queued items are sealed into batches of at most
/// 100; a batch stays until the service acknowledges it.
/// </summary>
public sealed class UploadOutbox
{
    private const int Pending = 0, Acknowledged = 1, Quarantined = 2;
    private readonly AppDatabase database;

    /// <summary>
    /// Opening also creates both tables when absent, so the other methods can assume they exist.
    /// </summary>
    public UploadOutbox(string databasePath)
    {
        database = new AppDatabase(databasePath);
        using var connection = database.Open();
        CreateTables(connection, null);
    }

    public static string SoftwareAccountOwner(long userId) => $"veltavel:{userId}";

    /// <summary>Queues one item inside the caller's transaction on the same database file.</summary>
    public static void Enqueue(SqliteConnection connection, SqliteTransaction transaction, string owner,
        UploadItem item, string? clientVersion)
    {
        // Creating the tables inside the caller's transaction makes the insert commit or roll back
        // together with the caller's own changes.
        CreateTables(connection, transaction);
        Execute(connection, transaction,
            "INSERT INTO upload_queue(owner, client_version, item) VALUES ($owner, $version, $item)",
            ("$owner", owner), ("$version", clientVersion), ("$item", JsonSerializer.Serialize(item)));
    }

    public void SealSoftwareBatches(string owner)
    {
        using var connection = database.Open();
        using var transaction = connection.BeginTransaction();
        var queued = new List<(long Seq, string? Version, string Item)>();
        using (var command = Command(connection, transaction,
            "SELECT seq, client_version, item FROM upload_queue WHERE owner = $owner ORDER BY seq", ("$owner", owner)))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                queued.Add((reader.GetInt64(0), reader.IsDBNull(1) ? null : reader.GetString(1), reader.GetString(2)));
        // Each batch carries one client version: rows are grouped by version, then cut into chunks
        // of 100. For example, 250 rows of one version make batches of 100, 100 and 50.
        foreach (var group in queued.GroupBy(x => x.Version))
        foreach (var chunk in group.Chunk(100))
        {
            // Stored item JSON is spliced in verbatim. DeviceId carries the owner string, and
            // ClientVersion may be null.
            var payload = "{\"DeviceId\":" + JsonSerializer.Serialize(owner) + ",\"Items\":[" +
                string.Join(",", chunk.Select(x => x.Item)) + "],\"ClientVersion\":" + JsonSerializer.Serialize(group.Key) + "}";
            Execute(connection, transaction,
                "INSERT INTO upload_batches(id, owner, payload, items, state) VALUES ($id, $owner, $payload, $items, 0)",
                ("$id", Guid.NewGuid().ToString("N")), ("$owner", owner), ("$payload", payload), ("$items", chunk.Length));
            // Queue rows are deleted in the same transaction, so after the commit an item is
            // either still queued or in exactly one batch.
            foreach (var item in chunk)
                Execute(connection, transaction, "DELETE FROM upload_queue WHERE seq = $seq", ("$seq", item.Seq));
        }
        transaction.Commit();
    }

    /// <summary>The oldest sealed batch not yet acknowledged; an unreadable one is set aside.</summary>
    public (string id, UploadBatch batch)? Next(string owner)
    {
        using var connection = database.Open();
        // Unreadable batches are quarantined one by one and the next oldest pending batch is
        // tried, until one parses or none are left.
        while (true)
        {
            string id, payload;
            using (var command = Command(connection, null,
                "SELECT id, payload FROM upload_batches WHERE owner = $owner AND state = 0 ORDER BY seq LIMIT 1", ("$owner", owner)))
            using (var reader = command.ExecuteReader())
            {
                if (!reader.Read()) return null;
                id = reader.GetString(0);
                payload = reader.IsDBNull(1) ? "" : reader.GetString(1);
            }
            try
            {
                // A null payload (read as empty text), JSON null, or a null or null-containing
                // Items list all count as unreadable.
                if (JsonSerializer.Deserialize<UploadBatch>(payload) is { Items: not null } batch &&
                    batch.Items.All(item => item is not null)) return (id, batch);
            }
            catch (JsonException) { }
            SetState(connection, owner, id, Quarantined);
        }
    }

    public void Acknowledge(string owner, string id)
    {
        using var connection = database.Open();
        SetState(connection, owner, id, Acknowledged);
    }

    public int PendingCount(string owner) => Scalar(owner, "COUNT(*)", Pending);
    public int QuarantinedCount(string owner) => Scalar(owner, "COUNT(*)", Quarantined);
    public int SentItemCount(string owner) => Scalar(owner, "COALESCE(SUM(items), 0)", Acknowledged);

    /// <summary>
    /// aggregate is spliced into the SQL, so only the fixed expressions above are passed in;
    /// COALESCE turns a SUM over no rows into 0.
    /// </summary>
    private int Scalar(string owner, string aggregate, int state)
    {
        using var connection = database.Open();
        using var command = Command(connection, null,
            $"SELECT {aggregate} FROM upload_batches WHERE owner = $owner AND state = $state", ("$owner", owner), ("$state", state));
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Only pending rows change, so acknowledging an unknown or already settled id does nothing. An
    /// acknowledged batch drops its payload, while a quarantined one keeps it.
    /// </summary>
    private static void SetState(SqliteConnection connection, string owner, string id, int state) =>
        Execute(connection, null, "UPDATE upload_batches SET state = $state, payload = CASE WHEN $state = 1 THEN NULL ELSE payload END " +
            "WHERE owner = $owner AND id = $id AND state = 0", ("$state", state), ("$owner", owner), ("$id", id));

    /// <summary>
    /// AUTOINCREMENT makes seq grow with insertion order, which the oldest-first reads rely on.
    /// </summary>
    private static void CreateTables(SqliteConnection connection, SqliteTransaction? transaction) =>
        Execute(connection, transaction,
            "CREATE TABLE IF NOT EXISTS upload_queue(seq INTEGER PRIMARY KEY AUTOINCREMENT, owner TEXT NOT NULL, client_version TEXT, item TEXT NOT NULL);" +
            "CREATE TABLE IF NOT EXISTS upload_batches(seq INTEGER PRIMARY KEY AUTOINCREMENT, id TEXT NOT NULL UNIQUE, owner TEXT NOT NULL, " +
            "payload TEXT, items INTEGER NOT NULL, state INTEGER NOT NULL)");
}
