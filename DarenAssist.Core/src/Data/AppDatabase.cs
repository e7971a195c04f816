/*
 * Opens the per-account SQLite file, creates its tables, and gives the repositories shared
 * helpers: a fresh connection per call, parameterized commands and UTC time text. SettingsStore
 * keeps key/value pairs, including the daily collection claim. OperationLogRepository appends and
 * reads log rows. Each of their methods opens and disposes its own connection, so none holds state
 * between calls.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace DarenAssist.Core.Data;

/// <summary>The account's SQLite file: talents, settings and the operation log (the outbox keeps its own tables).</summary>
public sealed class AppDatabase(string path)
{
    private readonly string connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running this on each start leaves an existing file
    /// and its rows untouched.
    /// </summary>
    public void InitializeSchema()
    {
        using var connection = Open();
        Execute(connection, null,
            "CREATE TABLE IF NOT EXISTS talents(id INTEGER PRIMARY KEY AUTOINCREMENT, platform TEXT NOT NULL, daren_id TEXT, " +
            "name TEXT NOT NULL, wechat_id TEXT, phone TEXT, sales_volume TEXT, followers INTEGER, followers_text TEXT, " +
            "status INTEGER NOT NULL, status_at TEXT, note TEXT, collected_at TEXT, avatar TEXT, detail TEXT, " +
            "phone_allowed INTEGER, wechat_allowed INTEGER, qianfan_at TEXT);" +
            "CREATE INDEX IF NOT EXISTS talents_daren ON talents(platform, daren_id);" +
            "CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY, value TEXT);" +
            "CREATE TABLE IF NOT EXISTS operation_log(id INTEGER PRIMARY KEY AUTOINCREMENT, created_at TEXT NOT NULL, " +
            "category TEXT NOT NULL, target TEXT, ok INTEGER NOT NULL, detail TEXT)");
    }

    /// <summary>
    /// Returns an opened connection that the caller must dispose.
    /// </summary>
    internal SqliteConnection Open()
    {
        var connection = new SqliteConnection(connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Local times are converted, and any other kind is taken as already UTC. The round-trip "O"
    /// text of a UTC time has a fixed width and ends in Z, so stored times compare and sort
    /// correctly as plain text in SQL.
    /// </summary>
    internal static string Utc(DateTime time) =>
        DateTime.SpecifyKind(time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time, DateTimeKind.Utc).ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads that text back as a DateTime of kind Utc. Text without an offset is assumed to be UTC.
    /// </summary>
    internal static DateTime ParseUtc(string text) =>
        DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    internal static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        // A null value is bound as DBNull, so SQL sees NULL.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    internal static int Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        params (string Name, object? Value)[] parameters)
    {
        using var command = Command(connection, transaction, sql, parameters);
        // Returns the number of rows changed.
        return command.ExecuteNonQuery();
    }
}

public sealed class SettingsStore(AppDatabase db)
{
    /// <summary>
    /// Holds the last claimed date in the same yyyy-MM-dd form that DailyCollectionSchedule.Decide
    /// compares against.
    /// </summary>
    private const string DailyCollectionKey = "xhs.dailyCollection.lastDate";

    public string? Get(string key)
    {
        using var connection = db.Open();
        using var command = AppDatabase.Command(connection, null, "SELECT value FROM settings WHERE key = $key", ("$key", key));
        // Null when the key is absent or its value is not text.
        return command.ExecuteScalar() as string;
    }

    public void Set(string key, string value)
    {
        using var connection = db.Open();
        // INSERT OR REPLACE overwrites the value of an existing key.
        AppDatabase.Execute(connection, null, "INSERT OR REPLACE INTO settings(key, value) VALUES ($key, $value)",
            ("$key", key), ("$value", value));
    }

    /// <summary>True only for the first claim of now's date.</summary>
    public bool TryClaimDailyCollection(DateTime now)
    {
        using var connection = db.Open();
        // The upsert's WHERE skips the update when the stored date already equals this one. The
        // statement then changes no row and the claim returns false. A first claim, or a claim on
        // a new day, changes one row.
        return AppDatabase.Execute(connection, null,
            "INSERT INTO settings(key, value) VALUES ($key, $date) ON CONFLICT(key) DO UPDATE SET value = excluded.value " +
            "WHERE value IS NOT excluded.value", ("$key", DailyCollectionKey),
            ("$date", now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))) > 0;
    }
}

public sealed record OperationLogEntry(DateTime CreatedAt, string Category, string? Target, bool Ok, string? Detail);

public sealed class OperationLogRepository(AppDatabase db)
{
    public void Append(string category, string? target, bool ok, string? detail)
    {
        using var connection = db.Open();
        AppDatabase.Execute(connection, null,
            "INSERT INTO operation_log(created_at, category, target, ok, detail) VALUES ($at, $category, $target, $ok, $detail)",
            ("$at", AppDatabase.Utc(DateTime.UtcNow)), ("$category", category), ("$target", target), ("$ok", ok), ("$detail", detail));
    }

    /// <summary>The latest entries, newest first.</summary>
    public List<OperationLogEntry> Recent(int count)
    {
        using var connection = db.Open();
        using var command = AppDatabase.Command(connection, null,
            "SELECT created_at, category, target, ok, detail FROM operation_log ORDER BY id DESC LIMIT $count", ("$count", count));
        using var reader = command.ExecuteReader();
        var entries = new List<OperationLogEntry>();
        while (reader.Read())
            entries.Add(new(AppDatabase.ParseUtc(reader.GetString(0)), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2),
                reader.GetInt64(3) != 0, reader.IsDBNull(4) ? null : reader.GetString(4)));
        return entries;
    }
}
