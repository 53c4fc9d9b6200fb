/*
 * Keeps the app's local state in one SQLite file under the user's application data folder. It
 * holds a single JSON settings row, cached time entries, a map from work item ids to types, and
 * name/value secrets. The constructor creates the folder, opens one connection held for the
 * object's lifetime, and creates any missing tables. Every statement goes through Command, which
 * binds named parameters and maps null to DBNull, with Execute and Scalar wrapped around it. Entry
 * times are stored as UTC tick counts, so range queries compare plain integers.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using ClockifyTimer.Platform;

namespace ClockifyTimer.Data;

/// <summary>The app's local SQLite store: settings, cached entries, work-item types, secrets.</summary>
public sealed class AppDatabase : ISecretStore, IDisposable
{
    private readonly SqliteConnection _conn;

    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClockifyTimer");

    public AppDatabase()
    {
        // Creating an existing directory is harmless, so this runs on every start.
        Directory.CreateDirectory(DefaultDirectory);
        _conn = new SqliteConnection("Data Source=" + Path.Combine(DefaultDirectory, "clockifytimer.db"));
        _conn.Open();
        // IF NOT EXISTS makes this safe to repeat on every start; the index on start serves the
        // range query in GetEntries.
        Execute("""
            CREATE TABLE IF NOT EXISTS settings (id INTEGER PRIMARY KEY, json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS entries (id TEXT PRIMARY KEY, description TEXT NOT NULL,
                project_id TEXT, project_name TEXT, start INTEGER NOT NULL, end INTEGER, billable INTEGER NOT NULL);
            CREATE INDEX IF NOT EXISTS entries_start ON entries (start);
            CREATE TABLE IF NOT EXISTS work_item_types (id INTEGER PRIMARY KEY, type TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS secrets (name TEXT PRIMARY KEY, value TEXT NOT NULL);
            """);
    }

    public AppSettings LoadSettings()
    {
        // Scalar returns null when row 1 does not exist yet, so the first run gets defaults.
        var json = Scalar("SELECT json FROM settings WHERE id = 1") as string;
        if (json is null) return new AppSettings();
        // Replace, so list defaults are not doubled by what is stored.
        return JsonConvert.DeserializeObject<AppSettings>(json,
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace }) ?? new AppSettings();
    }

    public void SaveSettings(AppSettings settings) =>
        Execute("INSERT OR REPLACE INTO settings (id, json) VALUES (1, $json)", ("$json", JsonConvert.SerializeObject(settings)));

    public void UpsertEntry(CachedEntry e) => UpsertEntries([e]);

    public void UpsertEntries(IEnumerable<CachedEntry> entries)
    {
        // The whole batch runs in one transaction; if a row throws before Commit, disposing the
        // transaction rolls back the rows written so far.
        using var tx = _conn.BeginTransaction();
        foreach (var e in entries)
        {
            Execute("""
                INSERT OR REPLACE INTO entries (id, description, project_id, project_name, start, end, billable)
                VALUES ($id, $d, $pid, $pname, $s, $e, $b)
                """,
                ("$id", e.Id), ("$d", e.Description), ("$pid", e.ProjectId), ("$pname", e.ProjectName),
                ("$s", ToUtc(e.Start).Ticks), ("$e", e.End is { } end ? ToUtc(end).Ticks : null), ("$b", e.Billable ? 1 : 0));
        }
        tx.Commit();
    }

    /// <summary>Entries whose start, in local time, falls on the days from..to, by start.</summary>
    public List<CachedEntry> GetEntries(DateOnly from, DateOnly to)
    {
        // The bounds are local midnights converted to UTC. At UTC+2 a single day runs from 22:00
        // UTC the evening before to 22:00 UTC on that day.
        var lo = from.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime().Ticks;
        // The upper bound is the local midnight after "to" and is exclusive in the query, so the
        // whole last day is included.
        var hi = to.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime().Ticks;
        using var cmd = Command("""
            SELECT id, description, project_id, project_name, start, end, billable FROM entries
            WHERE start >= $lo AND start < $hi ORDER BY start
            """, ("$lo", lo), ("$hi", hi));
        using var r = cmd.ExecuteReader();
        var list = new List<CachedEntry>();
        while (r.Read())
        {
            list.Add(new CachedEntry
            {
                Id = r.GetString(0),
                Description = r.GetString(1),
                ProjectId = r.IsDBNull(2) ? null : r.GetString(2),
                ProjectName = r.IsDBNull(3) ? null : r.GetString(3),
                Start = new DateTime(r.GetInt64(4), DateTimeKind.Utc),
                End = r.IsDBNull(5) ? null : new DateTime(r.GetInt64(5), DateTimeKind.Utc),
                Billable = r.GetInt64(6) != 0,
            });
        }
        return list;
    }

    public void DeleteEntry(string id) => Execute("DELETE FROM entries WHERE id = $id", ("$id", id));

    public void RememberWorkItemTypes(IEnumerable<(int Id, string Type)> items)
    {
        using var tx = _conn.BeginTransaction();
        foreach (var (id, type) in items)
        {
            // An id that is seen again has its stored type replaced.
            Execute("INSERT OR REPLACE INTO work_item_types (id, type) VALUES ($id, $t)", ("$id", id), ("$t", type));
        }
        tx.Commit();
    }

    public Dictionary<int, string> LoadWorkItemTypes()
    {
        using var cmd = Command("SELECT id, type FROM work_item_types");
        using var r = cmd.ExecuteReader();
        var map = new Dictionary<int, string>();
        while (r.Read()) map[r.GetInt32(0)] = r.GetString(1);
        return map;
    }

    public void SetSecret(string name, string value) =>
        Execute("INSERT OR REPLACE INTO secrets (name, value) VALUES ($n, $v)", ("$n", name), ("$v", value));

    public string? GetSecret(string name) => Scalar("SELECT value FROM secrets WHERE name = $n", ("$n", name)) as string;

    public void DeleteSecret(string name) => Execute("DELETE FROM secrets WHERE name = $n", ("$n", name));

    public void Dispose() => _conn.Dispose();

    /// <summary>
    /// Only Local times are converted, so Unspecified times are taken to be UTC already.
    /// </summary>
    private static DateTime ToUtc(DateTime t) => t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : t;

    private SqliteCommand Command(string sql, params (string Name, object? Value)[] args)
    {
        var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        // Null becomes DBNull so nullable columns receive SQL NULL.
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private void Execute(string sql, params (string, object?)[] args)
    {
        using var cmd = Command(sql, args);
        cmd.ExecuteNonQuery();
    }

    private object? Scalar(string sql, params (string, object?)[] args)
    {
        using var cmd = Command(sql, args);
        return cmd.ExecuteScalar();
    }
}
