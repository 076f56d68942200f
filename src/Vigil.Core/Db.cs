/*
 * Keeps monitors, their live states, raw checks, hourly figures, incidents, gaps, maintenance
 * windows, alerts, encrypted secrets and small meta values in one SQLite database. Every public
 * member goes through Exec, Scalar or Query, which open a connection per call and bind positional
 * arguments as $0, $1 and so on. Checks arrive through InsertCheck, Rollup folds finished hours
 * into the hourly table, and Purge deletes raw checks only up to the hour Rollup has reached.
 * Uptime, Days and Series read hourly rows before the purged_before mark and raw checks from it
 * on. Saving monitors, settings or maintenance bumps the meta counter "rev".
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace Vigil.Core;

/// The history and the configuration: one SQLite file at Paths.DbFile, created on first use and
/// shared by the service and the dashboard at the same time. Every call takes its own pooled
/// connection, so any thread may call it. Raw checks are kept for 30 days; the hourly figures they
/// are folded into, and every incident, are kept for good.
public sealed class Db : IDisposable
{
    /// <summary>
    /// Turned into seconds in Purge as KeepDays * 86400L, the L keeping the product in long
    /// arithmetic.
    /// </summary>
    public const int KeepDays = 30;

    /// <summary>
    /// Runs on every construction; IF NOT EXISTS makes it a no-op once the tables exist. WAL mode
    /// lets readers go on while another connection writes. meta.value has no declared type, so it
    /// holds integers for counters and text for JSON states, and Scalar hands back a long or a
    /// string accordingly.
    /// </summary>
    const string Schema = """
        PRAGMA journal_mode=WAL;
        CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value);
        CREATE TABLE IF NOT EXISTS secrets(key TEXT PRIMARY KEY, value BLOB);
        CREATE TABLE IF NOT EXISTS monitors(id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS mstates(monitor_id INTEGER PRIMARY KEY, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS checks(id INTEGER PRIMARY KEY, monitor_id INTEGER, ts INTEGER, status INTEGER, ms REAL, dns REAL,
            conn REAL, tls REAL, ttfb REAL, code INTEGER, reason TEXT, tries INTEGER, maint INTEGER);
        CREATE INDEX IF NOT EXISTS checks_by_monitor ON checks(monitor_id, ts);
        CREATE INDEX IF NOT EXISTS checks_by_time ON checks(ts);
        CREATE TABLE IF NOT EXISTS hourly(monitor_id INTEGER, hour INTEGER, counted INTEGER, down INTEGER, slow INTEGER,
            maint_down INTEGER, ms_sum REAL, ms_count INTEGER, ms_max REAL, PRIMARY KEY(monitor_id, hour));
        CREATE TABLE IF NOT EXISTS incidents(id INTEGER PRIMARY KEY, monitor_id INTEGER, start INTEGER, end INTEGER,
            reason TEXT, maint INTEGER, open_ended INTEGER, note TEXT NOT NULL DEFAULT '');
        CREATE TABLE IF NOT EXISTS gaps(id INTEGER PRIMARY KEY, start INTEGER, end INTEGER, reason TEXT);
        CREATE TABLE IF NOT EXISTS maintenance(id INTEGER PRIMARY KEY, monitor_id INTEGER, start INTEGER, end INTEGER, note TEXT);
        CREATE TABLE IF NOT EXISTS alerts(id INTEGER PRIMARY KEY, ts INTEGER, monitor_id INTEGER, incident_id INTEGER, kind TEXT,
            title TEXT, message TEXT, toast INTEGER, sound INTEGER, shown INTEGER DEFAULT 0, acked INTEGER DEFAULT 0);
        """;

    // Figures of one window: counted, down, slow, failed in maintenance, and the response times of the checks that got an answer.
    const string RawFigures = """
        SELECT count(*) - sum(status = 2 AND maint), sum(status = 2 AND NOT maint), sum(status = 1), sum(status = 2 AND maint),
            sum(CASE WHEN status <> 2 THEN ms END), count(CASE WHEN status <> 2 THEN ms END), max(CASE WHEN status <> 2 THEN ms END)
        FROM checks
        """;

    // NaN stands for "no reading" in the states too.
    static readonly JsonSerializerOptions Json = new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

    /// <summary>
    /// Built once in the constructor and reused by every Open.
    /// </summary>
    readonly string _cs;

    public Db()
    {
        Paths.EnsureDataDir();
        // DefaultTimeout is the command timeout in seconds applied to connections made from this
        // string.
        _cs = new SqliteConnectionStringBuilder { DataSource = Paths.DbFile, DefaultTimeout = 30 }.ToString();
        // The schema must exist before any other member touches a table.
        Exec(Schema);
    }

    /// <summary>
    /// Nothing to release: no connection outlives the call that opened it.
    /// </summary>
    public void Dispose() { }

    /// <summary>
    /// Static, so the size can be read without constructing a Db; a missing file counts as 0 bytes.
    /// </summary>
    public static long FileSize() =>
        new[] { Paths.DbFile, Paths.DbFile + "-wal" }.Where(File.Exists).Sum(f => new FileInfo(f).Length);

    // ---- plumbing -----------------------------------------------------------------------------

    SqliteConnection Open()
    {
        var c = new SqliteConnection(_cs);
        c.Open();
        return c;
    }

    static SqliteCommand Cmd(SqliteConnection c, string sql, object?[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // Parameters are named $0, $1, ... by position. Null and NaN both become SQL NULL, so a
        // missing reading such as a failed check's ms is stored as NULL and comes back as NaN
        // through D.
        for (var i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("$" + i, args[i] is null or double.NaN ? DBNull.Value : args[i]);
        return cmd;
    }

    /// <summary>
    /// Returns last_insert_rowid, which only means something after an INSERT; callers use it to
    /// learn the id of the row just added.
    /// </summary>
    long Exec(string sql, params object?[] args)
    {
        using var c = Open();
        using (var cmd = Cmd(c, sql, args)) cmd.ExecuteNonQuery();
        // Must run on the same connection as the statement, because last_insert_rowid is tracked
        // per connection.
        using var id = Cmd(c, "SELECT last_insert_rowid()", []);
        return (long)id.ExecuteScalar()!;
    }

    object? Scalar(string sql, params object?[] args)
    {
        using var c = Open();
        using var cmd = Cmd(c, sql, args);
        var v = cmd.ExecuteScalar();
        // DBNull becomes null so callers can pattern-match on long, string or byte[]; a query with
        // no row also gives null.
        return v is DBNull ? null : v;
    }

    /// <summary>
    /// read is called once per row while the reader is open; the finished list is returned after
    /// the connection is disposed.
    /// </summary>
    List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params object?[] args)
    {
        using var c = Open();
        using var cmd = Cmd(c, sql, args);
        using var r = cmd.ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(read(r));
        return list;
    }

    /// <summary>
    /// SQL NULL to NaN, matching how NaN was written.
    /// </summary>
    static double D(SqliteDataReader r, int i) => r.IsDBNull(i) ? double.NaN : r.GetDouble(i);
    /// <summary>
    /// NULL to 0, needed because sum() over no rows gives NULL.
    /// </summary>
    static long L(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0 : r.GetInt64(i);
    /// <summary>
    /// NULL to null, used for an end time not yet set.
    /// </summary>
    static long? N(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetInt64(i);

    // ---- state, numbers and what changed -----------------------------------------------------

    /// Changes whenever monitors, settings or maintenance windows change, from either process.
    public long Rev => GetNumber("rev");

    /// <summary>
    /// Upsert: the first call stores 1, each later call adds one, so readers compare Rev with the
    /// value they last saw.
    /// </summary>
    void Changed() => Exec("INSERT INTO meta(key, value) VALUES('rev', 1) ON CONFLICT(key) DO UPDATE SET value = value + 1");

    public T? GetState<T>(string key) where T : class
    {
        // A missing key or a non-text value gives null, and so does JSON that no longer fits T,
        // instead of an exception.
        try { return Scalar("SELECT value FROM meta WHERE key = $0", key) is string json ? JsonSerializer.Deserialize<T>(json, Json) : null; }
        catch (JsonException) { return null; }
    }

    public void SetState<T>(string key, T value) =>
        Exec("INSERT OR REPLACE INTO meta(key, value) VALUES($0, $1)", key, JsonSerializer.Serialize(value, Json));

    /// <summary>
    /// A missing or non-integer value reads as 0; rolled_until and purged_before rely on 0 meaning
    /// "not yet".
    /// </summary>
    public long GetNumber(string key) => Scalar("SELECT value FROM meta WHERE key = $0", key) is long n ? n : 0;

    public void SetNumber(string key, long value) => Exec("INSERT OR REPLACE INTO meta(key, value) VALUES($0, $1)", key, value);

    /// <summary>
    /// Falls back to defaults when nothing is stored or the stored JSON cannot be read.
    /// </summary>
    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();

    /// <summary>
    /// Bumps rev so the other process notices the new settings.
    /// </summary>
    public void SaveSettings(Settings s) { SetState("settings", s); Changed(); }

    // ---- secrets, encrypted for this PC ------------------------------------------------------

    public string GetSecret(string key) => Scalar("SELECT value FROM secrets WHERE key = $0", key) is byte[] b ? Secrets.Unprotect(b) : "";

    /// Null removes it.
    public void SetSecret(string key, string? value)
    {
        // The stored value is the byte[] from Secrets.Protect; GetSecret turns it back and returns
        // "" when the key is absent.
        if (value is null) Exec("DELETE FROM secrets WHERE key = $0", key);
        else Exec("INSERT OR REPLACE INTO secrets(key, value) VALUES($0, $1)", key, Secrets.Protect(value));
    }

    /// <summary>
    /// Tests presence without decrypting.
    /// </summary>
    public bool HasSecret(string key) => Scalar("SELECT 1 FROM secrets WHERE key = $0", key) != null;

    // ---- monitors ----------------------------------------------------------------------------

    sealed record Private(List<Header> Headers, string Body);

    Mon ReadMon(SqliteDataReader r, bool secrets)
    {
        // Column 1 is the monitor JSON; column 0 is the row id.
        var m = JsonSerializer.Deserialize<Mon>(r.GetString(1))!;
        // The row id wins over any Id inside the JSON, which SaveMonitor writes as 0 for a new
        // monitor.
        m.Id = r.GetInt64(0);
        // Headers and body live apart, as JSON under the secret key "monitor:<id>"; an empty
        // secret means the monitor has none.
        if (secrets && GetSecret("monitor:" + m.Id) is { Length: > 0 } json && JsonSerializer.Deserialize<Private>(json) is { } p)
        {
            // Null fields in that JSON are replaced with empty values so callers never see null.
            m.Headers = p.Headers ?? [];
            m.Body = p.Body ?? "";
        }
        return m;
    }

    /// With secrets, the headers and body are filled in; without, they are left empty.
    public List<Mon> Monitors(bool secrets) => Query("SELECT id, json FROM monitors ORDER BY id", r => ReadMon(r, secrets));

    /// <summary>
    /// Secrets are loaded only when editable is true; no row gives null.
    /// </summary>
    public Mon? Monitor(long id, bool editable = false) =>
        Query("SELECT id, json FROM monitors WHERE id = $0", r => ReadMon(r, editable), id).FirstOrDefault();

    /// Saves a monitor read with its secrets (a new one when Id is 0) and returns its id.
    public long SaveMonitor(Mon m)
    {
        var json = JsonSerializer.Serialize(m);
        // Id 0 marks a new monitor: the INSERT's rowid becomes its Id. The JSON was serialised
        // before that, which ReadMon compensates for.
        if (m.Id == 0) m.Id = Exec("INSERT INTO monitors(json) VALUES($0)", json);
        else Exec("UPDATE monitors SET json = $1 WHERE id = $0", m.Id, json);
        // With neither headers nor body the secret is removed, so clearing both in the editor also
        // deletes what was stored.
        SetSecret("monitor:" + m.Id, m.Headers.Count > 0 || m.Body != "" ? JsonSerializer.Serialize(new Private(m.Headers, m.Body)) : null);
        // Runs after the secret is written, so a process reacting to the new rev reads complete
        // data.
        Changed();
        return m.Id;
    }

    /// The monitor and everything recorded about it.
    public void DeleteMonitor(long id)
    {
        using var c = Open();
        // All deletes commit together or none do.
        using var t = c.BeginTransaction();
        // Table names come from this fixed list; only the id is bound as a parameter.
        foreach (var table in new[] { "mstates", "checks", "hourly", "incidents", "alerts", "maintenance" })
            Cmd(c, $"DELETE FROM {table} WHERE monitor_id = $0", [id]).ExecuteNonQuery();
        Cmd(c, "DELETE FROM monitors WHERE id = $0", [id]).ExecuteNonQuery();
        // The secret key is built the same way as in SaveMonitor and ReadMon.
        Cmd(c, "DELETE FROM secrets WHERE key = $0", ["monitor:" + id]).ExecuteNonQuery();
        t.Commit();
        // Bumped after the commit, on its own connection.
        Changed();
    }

    /// <summary>
    /// monitor_id is the table's primary key, so ToDictionary meets no duplicate keys.
    /// </summary>
    public Dictionary<long, MState> MStates() =>
        Query("SELECT json FROM mstates", r => JsonSerializer.Deserialize<MState>(r.GetString(0), Json)!).ToDictionary(s => s.MonitorId);

    /// <summary>
    /// Uses the Json options so NaN readings in the state survive the round trip.
    /// </summary>
    public void SetMState(MState s) =>
        Exec("INSERT OR REPLACE INTO mstates(monitor_id, json) VALUES($0, $1)", s.MonitorId, JsonSerializer.Serialize(s, Json));

    // ---- checks and the figures made from them ----------------------------------------------

    public void InsertCheck(long monitorId, CheckResult r, bool maint) =>
        Exec("INSERT INTO checks(monitor_id, ts, status, ms, dns, conn, tls, ttfb, code, reason, tries, maint) VALUES($0, $1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11)",
            monitorId, r.Ts, r.Status, r.Ms, r.Dns, r.Conn, r.Tls, r.Ttfb, r.Code, r.Reason, r.Tries, maint);

    /// <summary>
    /// For monitor 0 the clause "$0 = 0" is true and drops the monitor filter while keeping $0
    /// bound, so $1 and $2 keep their positions. Both time bounds are inclusive.
    /// </summary>
    static string Where(long monitorId, bool problems) =>
        (monitorId == 0 ? "$0 = 0" : "monitor_id = $0") + " AND ts >= $1 AND ts <= $2" + (problems ? " AND (status <> 0 OR tries > 1)" : "");

    /// Newest first. Monitor 0 is every monitor; problems are failed, slow or retried checks.
    public List<CheckRow> Checks(long monitorId, long from, long to, bool problems, int limit, int offset = 0) =>
        Query($"SELECT monitor_id, ts, status, ms, dns, conn, tls, ttfb, code, reason, tries, maint FROM checks WHERE {Where(monitorId, problems)} ORDER BY ts DESC, id DESC LIMIT $3 OFFSET $4",
            r => new CheckRow { MonitorId = r.GetInt64(0), Ts = r.GetInt64(1), Status = r.GetInt32(2), Ms = D(r, 3), Dns = D(r, 4), Conn = D(r, 5), Tls = D(r, 6),
                Ttfb = D(r, 7), Code = r.GetInt32(8), Reason = r.GetString(9), Tries = r.GetInt32(10), Maint = r.GetBoolean(11) },
            monitorId, from, to, limit, offset);

    /// <summary>
    /// Binds only $0 to $2, all that Where uses.
    /// </summary>
    public long CountChecks(long monitorId, long from, long to, bool problems) =>
        (long)Scalar($"SELECT count(*) FROM checks WHERE {Where(monitorId, problems)}", monitorId, from, to)!;

    public long TotalChecks() => (long)Scalar("SELECT count(*) FROM checks")!;

    /// Raw checks stand from this hour on; the hours before it are only in the hourly figures.
    long PurgedBefore => GetNumber("purged_before");

    /// <summary>
    /// Column order matches both RawFigures and the hourly sums in Uptime. Empty windows yield NULL
    /// sums, read as 0, and a NaN maximum.
    /// </summary>
    static Uptime ReadUptime(SqliteDataReader r) => new()
    {
        Counted = L(r, 0), Down = L(r, 1), Slow = L(r, 2), MaintDown = L(r, 3),
        MsSum = r.IsDBNull(4) ? 0 : r.GetDouble(4), MsCount = L(r, 5), MsMax = D(r, 6),
    };

    /// <summary>
    /// Reads purged_before once per call.
    /// </summary>
    public Uptime Uptime(long monitorId, long from, long to) => Uptime(monitorId, from, to, PurgedBefore);

    Uptime Uptime(long monitorId, long from, long to, long purged)
    {
        // An aggregate without GROUP BY always returns one row, so [0] exists even for an empty
        // window. Example: purged = 7200 and from = 3600 read raw checks from 7200 on and hourly
        // rows 3600 up to but not including 7200.
        var u = Query(RawFigures + " WHERE monitor_id = $0 AND ts >= $1 AND ts <= $2", ReadUptime, monitorId, Math.Max(from, purged), to)[0];
        // Hourly rows are matched by their hour start, so an hour that starts before from is left
        // out whole.
        if (from < purged)
            u.Add(Query("SELECT sum(counted), sum(down), sum(slow), sum(maint_down), sum(ms_sum), sum(ms_count), max(ms_max) FROM hourly WHERE monitor_id = $0 AND hour >= $1 AND hour <= $2 AND hour < $3",
                ReadUptime, monitorId, from, to, purged)[0]);
        return u;
    }

    /// One a local day, from the first day to the last.
    public List<DayStat> Days(long monitorId, DateTime first, DateTime last)
    {
        // Read once so every day in the list uses the same boundary even if Purge runs meanwhile.
        var purged = PurgedBefore;
        var days = new List<DayStat>();
        // Each day runs from its midnight to one second before the next, because the upper bound
        // in Uptime is inclusive.
        for (var d = first.Date; d <= last.Date; d = d.AddDays(1))
            days.Add(new DayStat { Day = d, U = Uptime(monitorId, Fmt.Unix(d), Fmt.Unix(d.AddDays(1)) - 1, purged) });
        return days;
    }

    /// A point a check, or an hourly average with the slowest and the failures.
    public List<SeriesPoint> Series(long monitorId, long from, long to, bool hourly)
    {
        // Raw mode: failed checks get NaN for Ms and Max and 1 for Down; other checks get 0.
        if (!hourly)
            return Query("SELECT ts, CASE WHEN status <> 2 THEN ms END, dns, conn, tls, ttfb, status = 2 FROM checks WHERE monitor_id = $0 AND ts >= $1 AND ts <= $2 ORDER BY ts",
                r => new SeriesPoint { Ts = r.GetInt64(0), Ms = D(r, 1), Max = D(r, 1), Dns = D(r, 2), Conn = D(r, 3), Tls = D(r, 4), Ttfb = D(r, 5), Down = r.GetInt32(6) },
                monitorId, from, to);
        // Hourly mode joins stored hours before purged_before with raw checks grouped by hour from
        // it on. from is rounded down so the hour containing it is included, e.g. 7250 becomes
        // 7200. ms_count = 0 makes the division NULL in SQLite, read back as NaN.
        return Query("""
            SELECT hour, ms_sum / ms_count, ms_max, down + maint_down FROM hourly WHERE monitor_id = $0 AND hour >= $1 AND hour <= $2 AND hour < $3
            UNION ALL
            SELECT ts / 3600 * 3600, avg(CASE WHEN status <> 2 THEN ms END), max(CASE WHEN status <> 2 THEN ms END), sum(status = 2)
            FROM checks WHERE monitor_id = $0 AND ts >= max($1, $3) AND ts <= $2 GROUP BY ts / 3600
            ORDER BY 1
            """, r => new SeriesPoint { Ts = r.GetInt64(0), Ms = D(r, 1), Max = D(r, 2), Down = r.GetInt32(3) },
            monitorId, from / 3600 * 3600, to, PurgedBefore);
    }

    /// Folds the finished hours into hourly figures. The last hour folded is folded again, for the
    /// checks that landed in it after it ended.
    public void Rollup(long now)
    {
        // Start of the current hour, e.g. now = 7300 gives 7200; the hour still running is not
        // folded.
        var until = now / 3600 * 3600;
        var from = GetNumber("rolled_until");
        // First run starts at the hour of the oldest check, or at until when there are none,
        // giving an empty range; later runs step one hour back from the last until.
        from = from == 0 ? (Scalar("SELECT min(ts) FROM checks") is long first ? first / 3600 * 3600 : until) : from - 3600;
        // The Replace prefixes monitor_id and the hour to RawFigures so the columns line up with
        // the insert. INSERT OR REPLACE on (monitor_id, hour) lets a refolded hour overwrite its
        // earlier figures. The range never starts before purged_before, where raw checks end.
        Exec($"""
            INSERT OR REPLACE INTO hourly(monitor_id, hour, counted, down, slow, maint_down, ms_sum, ms_count, ms_max)
            {RawFigures.Replace("SELECT ", "SELECT monitor_id, ts / 3600 * 3600, ")} WHERE ts >= $0 AND ts < $1 GROUP BY monitor_id, ts / 3600
            """, Math.Max(from, PurgedBefore), until);
        // Stored after the insert, so a failed insert leaves the old mark and the hours are folded
        // again next time.
        SetNumber("rolled_until", until);
    }

    /// Raw checks older than 30 days go, once their hours are folded; everything else stays.
    public void Purge(long now)
    {
        // Thirty days back rounded down to an hour, but never past rolled_until, so unfolded
        // checks are kept. Example: now = 2,600,000 gives 8,000, then 7,200; with rolled_until =
        // 3,600 the cutoff is 3,600.
        var cutoff = Math.Min((now - KeepDays * 86400L) / 3600 * 3600, GetNumber("rolled_until"));
        // The mark only moves forward; before any Rollup, rolled_until is 0 and nothing is
        // deleted.
        if (cutoff <= PurgedBefore) return;
        Exec("DELETE FROM checks WHERE ts < $0", cutoff);
        // From here on, Uptime and Series take hours before cutoff from the hourly table.
        SetNumber("purged_before", cutoff);
    }

    // ---- incidents ---------------------------------------------------------------------------

    const string IncidentColumns = "SELECT id, monitor_id, start, end, reason, maint, open_ended, note FROM incidents";

    /// <summary>
    /// End is null while the incident is still open.
    /// </summary>
    static Incident ReadIncident(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), MonitorId = r.GetInt64(1), Start = r.GetInt64(2), End = N(r, 3),
        Reason = r.GetString(4), Maint = r.GetBoolean(5), OpenEnded = r.GetBoolean(6), Note = r.GetString(7),
    };

    /// <summary>
    /// Opens with end NULL, which OpenIncidentCount and CloseIncident use to tell open incidents
    /// apart.
    /// </summary>
    public long OpenIncident(long monitorId, long start, string reason, bool maint) =>
        Exec("INSERT INTO incidents(monitor_id, start, reason, maint, open_ended) VALUES($0, $1, $2, $3, 0)", monitorId, start, reason, maint);

    /// Open-ended: Vigil stopped watching before the monitor recovered, so the end was not seen.
    public void CloseIncident(long id, long end, bool openEnded) =>
        Exec("UPDATE incidents SET end = max(start, $1), open_ended = $2 WHERE id = $0 AND end IS NULL", id, end, openEnded);

    /// <summary>
    /// Null when no incident has that id.
    /// </summary>
    public Incident? Incident(long id) => Query(IncidentColumns + " WHERE id = $0", ReadIncident, id).FirstOrDefault();

    /// Newest first, those overlapping the window; monitor 0 is every monitor.
    public List<Incident> Incidents(long monitorId, long from, long to) =>
        Query(IncidentColumns + " WHERE ($0 = 0 OR monitor_id = $0) AND start <= $2 AND (end IS NULL OR end >= $1) ORDER BY start DESC, id DESC",
            ReadIncident, monitorId, from, to);

    /// <summary>
    /// Open incidents during maintenance are not counted.
    /// </summary>
    public long OpenIncidentCount() => (long)Scalar("SELECT count(*) FROM incidents WHERE end IS NULL AND NOT maint")!;

    public void SetIncidentNote(long id, string note) => Exec("UPDATE incidents SET note = $1 WHERE id = $0", id, note);

    // ---- gaps: time Vigil was not watching ---------------------------------------------------

    public long OpenGap(long start, string reason) => Exec("INSERT INTO gaps(start, reason) VALUES($0, $1)", start, reason);

    /// <summary>
    /// Already-closed gaps are left alone, and end is clamped so it never falls before start.
    /// </summary>
    public void CloseGap(long id, long end) => Exec("UPDATE gaps SET end = max(start, $1) WHERE id = $0 AND end IS NULL", id, end);

    /// <summary>
    /// Records a gap whose end is already known, without the clamp CloseGap applies.
    /// </summary>
    public void AddGap(long start, long end, string reason) => Exec("INSERT INTO gaps(start, end, reason) VALUES($0, $1, $2)", start, end, reason);

    /// <summary>
    /// Closes every gap still open with the same end, each clamped to its own start.
    /// </summary>
    public void CloseStaleGaps(long end) => Exec("UPDATE gaps SET end = max(start, $0) WHERE end IS NULL", end);

    /// <summary>
    /// Overlap test: a gap starting by to and not yet ended or ending at or after from.
    /// </summary>
    public List<Gap> Gaps(long from, long to) =>
        Query("SELECT start, end, reason FROM gaps WHERE start <= $1 AND (end IS NULL OR end >= $0) ORDER BY start",
            r => new Gap { Start = r.GetInt64(0), End = N(r, 1), Reason = r.GetString(2) }, from, to);

    // ---- maintenance windows -----------------------------------------------------------------

    public List<Maint> Maintenance() =>
        Query("SELECT id, monitor_id, start, end, note FROM maintenance ORDER BY start DESC",
            r => new Maint { Id = r.GetInt64(0), MonitorId = r.GetInt64(1), Start = r.GetInt64(2), End = r.GetInt64(3), Note = r.GetString(4) });

    public void AddMaintenance(Maint w)
    {
        // The new rowid is written back into the window passed in.
        w.Id = Exec("INSERT INTO maintenance(monitor_id, start, end, note) VALUES($0, $1, $2, $3)", w.MonitorId, w.Start, w.End, w.Note);
        Changed();
    }

    /// <summary>
    /// Bumps rev like AddMaintenance so the other process picks up the change.
    /// </summary>
    public void DeleteMaintenance(long id) { Exec("DELETE FROM maintenance WHERE id = $0", id); Changed(); }

    // ---- notifications and the alarm, for the tray -------------------------------------------

    const string AlertColumns = "SELECT id, ts, monitor_id, incident_id, kind, title, message, toast, sound FROM alerts";

    /// <summary>
    /// Column order follows AlertColumns.
    /// </summary>
    static AlertRow ReadAlert(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), Ts = r.GetInt64(1), MonitorId = r.GetInt64(2), IncidentId = r.GetInt64(3), Kind = r.GetString(4),
        Title = r.GetString(5), Message = r.GetString(6), Toast = r.GetBoolean(7), Sound = r.GetBoolean(8),
    };

    /// <summary>
    /// The new rowid is written back into the alert passed in.
    /// </summary>
    public void AddAlert(AlertRow a) =>
        a.Id = Exec("INSERT INTO alerts(ts, monitor_id, incident_id, kind, title, message, toast, sound) VALUES($0, $1, $2, $3, $4, $5, $6, $7)",
            a.Ts, a.MonitorId, a.IncidentId, a.Kind, a.Title, a.Message, a.Toast, a.Sound);

    /// The alerts not shown yet, oldest first; they count as shown from now on.
    public List<AlertRow> TakeUnshownAlerts()
    {
        var list = Query(AlertColumns + " WHERE NOT shown ORDER BY id", ReadAlert);
        // Marks up to the last id read rather than all rows, so an alert inserted after the query
        // with a higher id stays unshown for the next call.
        if (list.Count > 0) Exec("UPDATE alerts SET shown = 1 WHERE id <= $0", list[^1].Id);
        return list;
    }

    /// Alarms that loop until they are acknowledged.
    public List<AlertRow> Sounding() => Query(AlertColumns + " WHERE sound AND NOT acked ORDER BY id", ReadAlert);

    /// <summary>
    /// Silences every sounding alarm at once; there is no per-alert acknowledgement.
    /// </summary>
    public void Acknowledge() => Exec("UPDATE alerts SET acked = 1 WHERE sound AND NOT acked");
}
