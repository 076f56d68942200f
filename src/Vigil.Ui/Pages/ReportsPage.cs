/*
 * Builds a month report with MonthReport.Build for every monitor, one group or one monitor, and
 * shows it as tiles, a per-monitor table and an incident list. The last report built is kept so
 * the PDF button saves what is on screen. Shown reloads monitors and groups and then rebuilds.
 * Each change in either picker rebuilds again. The subject picker encodes its choice in one
 * number: 0 for all monitors, a monitor's id, or -(i+1) for the group at index i in _groups.
 */
using System.Linq;
using System.Windows.Controls;
using Vigil.Core;

namespace Vigil.Ui;

/// <summary>End of month reports: uptime, incidents and a chart for one monitor, a group or everything, saved as a PDF.</summary>
public sealed class ReportsPage : PageBase
{
    readonly Picker _who = new(300), _month = new(180);
    readonly Stat _uptime = new("Uptime"), _count = new("Incidents"), _downtime = new("Total downtime"),
        _avg = new("Average response"), _max = new("Slowest response");
    readonly Table _rows = new(("Monitor", 2, false), ("Uptime", .8, true), ("Incidents", .8, true),
        ("Downtime", .9, true), ("Average", .8, true), ("Slowest", .8, true), ("Checks", .8, true));
    readonly Table _incidents = new(("Monitor", 1.4, false), ("Started", 1.3, false), ("Duration", .8, false),
        ("Reason", 2.6, false), ("Note", 1.6, false));
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Good), _reading = Kit.T("", 12, Kit.Faint, wrap: true);

    List<Mon> _monitors = [];
    List<string> _groups = [];
    string _options = "";
    MonthReport? _report;

    public override string Title => "Reports";

    public ReportsPage()
    {
        // Last 24 months, newest first.
        var months = new List<(string, long)>();
        // Each month option carries the Ticks of that month's first day, and Build turns it back
        // into a DateTime.
        var at = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        for (int i = 0; i < 24; i++) months.Add((at.AddMonths(-i).ToString("MMMM yyyy"), at.AddMonths(-i).Ticks));
        _month.SetOptions(months, at.Ticks);

        _who.Picked += _ => Build();
        _month.Picked += _ => Build();

        var pdf = Kit.Btn("Save as PDF", SavePdf);
        Content = Kit.Stack(14,
            Kit.Bar(Kit.Line2(Kit.T("Report for", 13, Kit.Dim), _who, Kit.T("in", 13, Kit.Dim), _month), _note, pdf),
            Kit.Tiles(_uptime, _count, _downtime, _avg, _max),
            Kit.Titled("By monitor", _rows),
            Kit.Titled("Incidents in the month", _incidents),
            _reading);
    }

    public override void Shown()
    {
        _note.Text = "";
        _monitors = App.Data.Monitors(false);
        // Empty group names are dropped and case is ignored, both when removing duplicates and
        // when sorting. This order fixes the negative picker values. For example, "db" and "Web"
        // become -1 and -2.
        _groups = _monitors.Select(m => m.Group).Where(g => g != "").Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(g => g, StringComparer.CurrentCultureIgnoreCase).ToList();
        var opts = new List<(string, long)> { ("All monitors", 0) };
        opts.AddRange(_groups.Select((g, i) => ("Group: " + g, (long)(-(i + 1)))));
        opts.AddRange(_monitors.Select(m => (m.Name, m.Id)));
        // Joins every label with its value. The options are reset only when this text changes, so
        // an unchanged list keeps the user's current pick.
        string key = string.Join("|", opts.Select(o => o.Item1 + o.Item2));
        if (key != _options) { _options = key; _who.SetOptions(opts); }
        Build();
    }

    void Build()
    {
        long who = _who.Value;
        List<Mon> list;
        string title;
        // A positive value is a monitor id. The title is empty if that monitor is gone.
        if (who > 0) { list = _monitors.Where(m => m.Id == who).ToList(); title = _monitors.FirstOrDefault(m => m.Id == who)?.Name ?? ""; }
        else if (who < 0) { list = _monitors.Where(m => m.Group.Equals(_groups[(int)(-who - 1)], StringComparison.CurrentCultureIgnoreCase)).ToList(); title = _groups[(int)(-who - 1)]; }
        else { list = _monitors; title = "All monitors"; }

        // Stored in _report so SavePdf uses this exact report.
        var r = _report = MonthReport.Build(App.Data, list, title, new DateTime(_month.Value));
        long now = Fmt.Now;

        // The tile is coloured only when the percentage is a number and Kit.UptimeColor gives
        // something other than Kit.Good.
        _uptime.Set(Fmt.Pct(r.Total.Pct), $"{r.Total.Counted:N0} checks", double.IsNaN(r.Total.Pct) || Kit.UptimeColor(r.Total.Pct) == Kit.Good ? null : Kit.UptimeColor(r.Total.Pct));
        _count.Set(r.IncidentCount.ToString());
        _downtime.Set(r.Downtime == 0 ? "None" : Fmt.Span(r.Downtime));
        _avg.Set(Fmt.Ms(r.Total.AvgMs));
        _max.Set(Fmt.Ms(r.Total.MsMax));

        // The Uptime column follows the same colour rule as the tile. Names use Kit.Fg and
        // everything else uses Kit.Dim.
        _rows.SetRows(r.Rows.Select(x => new[]
        {
            x.M.Name, Fmt.Pct(x.U.Pct), x.Incidents.ToString(),
            x.Downtime == 0 ? "–" : Fmt.Span(x.Downtime),
            Fmt.Ms(x.U.AvgMs), Fmt.Ms(x.U.MsMax), x.U.Counted.ToString("N0")
        }).ToList(), (row, c) => c == 1 && !double.IsNaN(r.Rows[row].U.Pct)
            && Kit.UptimeColor(r.Rows[row].U.Pct) != Kit.Good ? Kit.UptimeColor(r.Rows[row].U.Pct) : c == 0 ? Kit.Fg : Kit.Dim,
            "There are no monitors to report on.");

        // Clicking a row hands that incident's id to Kit.OpenIncident, if one is set.
        _incidents.SetRows(r.Incidents.Select(x => new[]
        {
            x.Name, Fmt.When(x.Inc.Start),
            Fmt.Span(x.Inc.Duration(now)) + (x.Inc.End == null ? " so far" : ""),
            x.Inc.Reason + (x.Inc.Maint ? " (maintenance, not counted)" : ""),
            x.Inc.Note.ReplaceLineEndings(" ")
        }).ToList(), null, "No incidents this month.",
        row => Kit.OpenIncident?.Invoke(r.Incidents[row].Inc.Id));

        // The sentence about time not watched appears only when NotWatched is above zero.
        _reading.Text = "Vigil checks from this PC and only while it is on. " +
            (r.NotWatched > 0 ? "For " + Fmt.Span(r.NotWatched) + " of this month it was not watching (PC off, asleep or offline, or no licence); that time is a gap, counted neither as uptime nor as downtime. " : "") +
            "Uptime is the share of checks that got a good answer; downtime is the length of the incidents.";
    }

    void SavePdf()
    {
        var r = _report;
        // Nothing is saved when no report exists or it has no monitor rows.
        if (r == null || r.Rows.Count == 0) { Kit.Say(_note, "There is nothing to report on yet.", true); return; }
        // Every character that is not a letter or digit becomes '-'. For example, "Web Shop" gives
        // "vigil-report-web-shop-" followed by the year and month, which are formatted with the
        // invariant culture.
        string name = "vigil-report-" + new string(r.Title.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray()) + "-" + r.Month.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = name + ".pdf",
            Filter = "PDF file (*.pdf)|*.pdf",
            DefaultExt = ".pdf"
        };
        if (dlg.ShowDialog() != true) return;
        // Any failure while writing is shown in the note instead of being thrown.
        try { r.SavePdf(dlg.FileName, Licensing.Version); Kit.Say(_note, "Saved the report."); }
        catch (Exception ex) { Kit.Say(_note, "Could not save: " + ex.Message, true); }
    }
}
