using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vigil.Core;

/// The dashboard's files: the monitor list that another PC's Vigil imports, and CSV files of the
/// checks and the incidents that a spreadsheet opens.
public static class Export
{
    public sealed record ImportResult(int Added, int Skipped, int NeedSecrets);

    // Alert settings belong to this PC; the address, headers and body can carry credentials.
    static readonly string[] LeftOut = ["Id", "Toast", "Sound", "Email", "Webhook", "ReminderMin"];

    static string Key(Mon m) => m.Kind + "|" + Notifier.SafeTarget(m).ToLowerInvariant();

    /// Writes the monitor list and returns how many it holds.
    public static int Monitors(Db db, string file)
    {
        var list = new JsonArray();
        foreach (var m in db.Monitors(true))
        {
            var o = JsonSerializer.SerializeToNode(m)!.AsObject();
            foreach (var name in LeftOut) o.Remove(name);
            o["Target"] = m.Kind == "http" ? Notifier.SafeTarget(m) : m.Target;
            o["NeedsSecrets"] = m.Headers.Count > 0 || m.Body != "" || o["Target"]!.GetValue<string>() != m.Target;
            list.Add(o);
        }
        File.WriteAllText(file, list.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return list.Count;
    }

    /// Adds the monitors of a list, skipping those already here and those that are not valid.
    public static ImportResult Import(Db db, string file)
    {
        if (JsonNode.Parse(File.ReadAllText(file)) is not JsonArray list) throw new InvalidDataException("This is not a Vigil monitor list.");
        var have = db.Monitors(false).Select(Key).ToHashSet();
        int added = 0, skipped = 0, needSecrets = 0;
        foreach (var node in list)
        {
            Mon? m;
            try { m = node?.Deserialize<Mon>(); }
            catch (Exception e) when (e is JsonException or InvalidOperationException) { m = null; }
            if (m is null || m.Name.Trim() == "" || m.Target.Trim() == "" || m.Kind is not ("http" or "ping" or "tcp" or "dns") || !have.Add(Key(m)))
            {
                skipped++;
                continue;
            }
            m.Id = 0;
            db.SaveMonitor(m);
            added++;
            if (node!["NeedsSecrets"] is JsonValue v && v.TryGetValue(out bool need) && need) needSecrets++;
        }
        return new ImportResult(added, skipped, needSecrets);
    }

    /// Every check kept of one monitor, or of all of them for 0, newest first; returns how many.
    public static int ChecksCsv(Db db, long monitorId, string file)
    {
        var names = db.Monitors(false).ToDictionary(m => m.Id, m => m.Name);
        var rows = db.Checks(monitorId, 0, long.MaxValue, false, int.MaxValue);
        Csv(file, ["Time", "Monitor", "Result", "Response ms", "DNS ms", "Connect ms", "TLS ms", "First byte ms", "Status code", "Attempts", "Maintenance", "Detail"],
            rows.Select(c => new[]
            {
                Time(c.Ts), names.GetValueOrDefault(c.MonitorId, ""), Status.Name(c.Status), Ms(c.Ms), Ms(c.Dns), Ms(c.Conn), Ms(c.Tls), Ms(c.Ttfb),
                c.Code > 0 ? c.Code.ToString(CultureInfo.InvariantCulture) : "", c.Tries.ToString(CultureInfo.InvariantCulture), c.Maint ? "yes" : "", c.Reason,
            }));
        return rows.Count;
    }

    /// Every incident, with its note, newest first; returns how many.
    public static int IncidentsCsv(Db db, string file)
    {
        var names = db.Monitors(false).ToDictionary(m => m.Id, m => m.Name);
        var now = Fmt.Now;
        var list = db.Incidents(0, 0, long.MaxValue);
        Csv(file, ["Monitor", "Started", "Ended", "Duration seconds", "Reason", "Maintenance", "End not seen", "Note"],
            list.Select(i => new[]
            {
                names.GetValueOrDefault(i.MonitorId, "(deleted)"), Time(i.Start), i.End is { } e ? Time(e) : "", i.Duration(now).ToString(CultureInfo.InvariantCulture),
                i.Reason, i.Maint ? "yes" : "", i.OpenEnded ? "yes" : "", i.Note,
            }));
        return list.Count;
    }

    static string Time(long unix) => Fmt.Local(unix).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    static string Ms(double v) => double.IsNaN(v) ? "" : v.ToString("0.#", CultureInfo.InvariantCulture);

    static void Csv(string file, string[] head, IEnumerable<string[]> rows)
    {
        var b = new StringBuilder();
        foreach (var row in rows.Prepend(head))
            b.AppendJoin(',', row.Select(f => f.IndexOfAny([',', '"', '\n', '\r']) < 0 ? f : "\"" + f.Replace("\"", "\"\"") + "\"")).Append("\r\n");
        File.WriteAllText(file, b.ToString(), new UTF8Encoding(true));   // the mark tells a spreadsheet it is UTF-8
    }
}
