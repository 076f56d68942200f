/*
 * Shows one monitor's live state, statistics and history, and lets the user check, pause, edit or
 * delete it. Load picks the monitor and resets paging; after that, each live refresh goes to
 * Update, which fills the header and tiles straight from LiveData. Update calls Reload only when a
 * combined revision value changes. Reload queries App.Data for the chart, the phase averages, one
 * page of checks and the incidents. The pills and pager links change _period, _page or _problems
 * and call Reload directly, while the buttons write through App.Data and then call App.Refresh.
 */
namespace Vigil.Ui;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Vigil.Core;
using Brush = System.Windows.Media.Brush;

/// <summary>One monitor: state, every attribute, tweakable per monitor, and its history.</summary>
public sealed class MonitorPage : PageBase
{
    /// <summary>
    /// Invoked by the back link and after a confirmed delete, so the host decides where to go.
    /// </summary>
    public System.Action? Back;
    private long _id;
    /// <summary>
    /// Stays null until Load succeeds, and while it is null Reload does nothing.
    /// </summary>
    private Mon? _m;
    /// <summary>
    /// The revision key last reloaded; -1 never matches a computed key, so the next Update always
    /// reloads.
    /// </summary>
    private long _seen = -1;
    /// <summary>
    /// Chart period in days: 1, 7 or 30, as set by the period pills.
    /// </summary>
    private int _period = 1;
    /// <summary>
    /// Zero-based page of the checks table, always within the last 24 hours whatever the chart
    /// period.
    /// </summary>
    private int _page;
    private bool _problems;

    private readonly Ellipse _dot = Kit.Dot(Kit.Grey, 12);
    private readonly TextBlock _status = Kit.T("", 17, null, true, false), _what = Kit.T("", 12.5, Kit.Dim, false, true), _detail = Kit.T("", 12.5, Kit.Dim, false, true);
    private readonly Button _pause, _check;
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good, false, false);

    private readonly Stat _ms = new("Response"), _u24 = new("Uptime, 24 hours"), _u7 = new("Uptime, 7 days"), _u30 = new("Uptime, 30 days"), _cert = new("Certificate");
    private readonly ResponseChart _chart = new();
    private readonly Border _phaseCard;
    private readonly PhaseBar _phases = new();
    private readonly UptimeStrip _days = new(true);
    private readonly Table _checks = new(("Time", 1.25, false), ("Result", 0.8, false), ("Response", 0.8, true), ("DNS", 0.6, true), ("Connect", 0.7, true),
                                         ("TLS", 0.6, true), ("First byte", 0.8, true), ("Detail", 3.2, false));
    private readonly TextBlock _pager = Kit.T("", 12, Kit.Dim, false, false);
    /// <summary>
    /// Rows per checks page, shared by the clamp, the query offset and the pager text.
    /// </summary>
    private const int PageSize = 100;
    private readonly TextBlock _chartCaption = Kit.Caption("Response time");
    private readonly Table _incidents = new(("Started", 1.3, false), ("Ended", 1.3, false), ("Duration", 0.8, false), ("Reason", 2.6, false), ("Note", 1.6, false));
    /// <summary>
    /// Kept as a field so the colour callback and the click handler index the same list the table
    /// shows.
    /// </summary>
    private List<Incident> _incidentList = new();

    public override string Title => _m?.Name ?? "Monitor";

    public MonitorPage()
    {
        var back = Kit.Link("‹  Back", () => Back?.Invoke(), 13);
        _check = Kit.Btn("Check now", CheckNow);
        _pause = Kit.Btn("Pause", TogglePause);
        // The lambdas read _id when clicked, so they act on whichever monitor is loaded at that
        // moment.
        var edit = Kit.Btn("Edit", () => Kit.EditMonitor?.Invoke(_id));
        var delete = Kit.Btn("Delete", Delete);
        _dot.Margin = new Thickness(0, 0, 10, 0);
        var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        head.Children.Add(_dot);
        head.Children.Add(_status);
        var top = Kit.Card(Kit.Stack(8, Kit.Bar(back, _note, _check, _pause, edit, delete), head, _what, _detail));

        // The default value 1 matches the initial _period; changing the period leaves _page alone
        // because the checks table does not depend on it.
        var periods = Kit.Pills(new[] { ("24 hours", 1), ("7 days", 7), ("30 days", 30) }, 1, v => { _period = v; Reload(); });
        // Resets to the first page because the filter changes the row count.
        var filter = Kit.Pills(new[] { ("Every check", 0), ("Problems only", 1) }, 0, v => { _problems = v == 1; _page = 0; Reload(); });
        var newer = Kit.Link("‹ Newer", () => { if (_page > 0) { _page--; Reload(); } }, 12.5);
        // No upper bound here; Reload clamps _page to the last page that exists.
        var older = Kit.Link("Older ›", () => { _page++; Reload(); }, 12.5);
        // The callback gets the chosen file path and returns the message shown in _note, with the
        // exported count.
        var csv = Kit.Btn("Save as CSV", () => Kit.Save(_note, "vigil-checks-" + Safe(_m?.Name), "csv", "CSV file",
            f => $"Saved {Export.ChecksCsv(App.Data, _id, f):N0} checks."));
        _phaseCard = Kit.Titled("Where the time goes (average of the last 24 hours)", _phases);

        Content = Kit.Stack(14,
            top,
            Kit.Tiles(_ms, _u24, _u7, _u30, _cert),
            Kit.Titled(_chartCaption, Kit.Stack(12, periods, _chart)),
            _phaseCard,
            Kit.Titled("Uptime by day, last 90 days", _days),
            Kit.Titled("Checks in the last 24 hours", Kit.Stack(12, Kit.Bar(filter, _pager, newer, older, csv), _checks)),
            Kit.Titled("Incidents", _incidents));
    }

    /// <summary>
    /// Lowercases letters and digits and turns every other character into '-', so "API Prod"
    /// becomes "api-prod"; null gives "monitor".
    /// </summary>
    private static string Safe(string? name)
        => new((name ?? "monitor").Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray());

    /// <summary>
    /// Returns false and keeps the current monitor when the id is not found.
    /// </summary>
    public bool Load(long id)
    {
        var m = App.Data.Monitor(id);
        if (m is null) return false;
        _id = id; _m = m; _page = 0; _seen = -1; _note.Text = "";
        return true;
    }

    private void CheckNow()
    {
        // Stores a request with the monitor id and a timestamp; the check itself runs elsewhere,
        // so the note only says it has started.
        App.Data.SetState("check_request", new CheckRequest { MonitorId = _id, Ts = Fmt.Now });
        Kit.Say(_note, "Checking now…");
    }

    private void TogglePause()
    {
        var m = App.Data.Monitor(_id, editable: true);
        if (m is null) return;
        m.Paused = !m.Paused;
        App.Data.SaveMonitor(m);
        Kit.Say(_note, m.Paused ? "Paused: no checks, no alerts, and the time does not count against uptime." : "Resumed.");
        // Refreshes the whole app so other views see the new paused flag.
        App.Refresh();
    }

    private void Delete()
    {
        if (_m is null) return;
        // Only OK continues; Cancel or closing the box leaves everything untouched.
        if (MessageBox.Show(Window.GetWindow(this)!, $"Delete \"{_m.Name}\" and everything recorded about it: its checks, uptime history and incidents?\n\nThis cannot be undone.",
                "Vigil", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        App.Data.DeleteMonitor(_id);
        App.Refresh();
        Back?.Invoke();
    }

    /// <summary>
    /// Returning to the page therefore always re-queries the history.
    /// </summary>
    public override void Shown() => _seen = -1;

    public override void Update(LiveData d)
    {
        var m = d.Monitors.FirstOrDefault(x => x.Id == _id);
        // If the monitor is missing from the live data, the page keeps what it last showed.
        if (m is null) return;
        _m = m;
        var state = d.States.GetValueOrDefault(_id);
        var (color, word) = Kit.Look(m, state, d);
        _dot.Fill = color;
        // Duration, reason and last-checked time appear only for a known status on an unpaused
        // monitor; live also implies state is non-null.
        var live = state is not null && state.Status != Core.Status.Unknown && !m.Paused;
        _status.Text = word + (live ? " for " + Fmt.Span(d.Now - state!.Since) : "");
        // Grey would read as faded text, so the normal foreground is used instead.
        _status.Foreground = color == Kit.Grey ? Kit.Fg : color;
        _what.Text = $"{Kind.Name(m.Kind)}  ·  {Notifier.SafeTarget(m)}  ·  checked every {Fmt.Every(m.IntervalSec)}"
                   + (m.Group != "" ? "  ·  group " + m.Group : "") + $"  ·  timeout {m.TimeoutMs / 1000.0:0.#} s"
                   + (m.SlowMs > 0 ? $"  ·  slow above {m.SlowMs} ms" : "");
        var on = new[] { (m.Toast, "notification"), (m.Sound, "alarm sound"), (m.Email, "email"), (m.Webhook, "webhook") }
            .Where(c => c.Item1).Select(c => c.Item2).ToList();
        _detail.Text = (live && state!.Reason != "" ? state.Reason + ".  " : "")
            + (live ? "Last checked " + Fmt.Span(Math.Max(0, d.Now - state!.LastTs)) + " ago.  " : "")
            + (on.Count == 0 ? "No alerts are switched on for this monitor."
                             : "Alerts: " + string.Join(", ", on) + (m.ReminderMin > 0 ? $", reminder every {m.ReminderMin} min" : "") + ".");
        _pause.Content = m.Paused ? "Resume" : "Pause";
        // Disabled while paused or when d.Checking is false.
        _check.IsEnabled = !m.Paused && d.Checking;

        // A down check shows "–" instead of a response time; Slow gets the Watch colour.
        _ms.Set(live && state!.Status != Core.Status.Down ? Fmt.Ms(state.LastMs) : "–",
            live && state!.Code > 0 ? $"status {state.Code}" : null,
            live && state!.Status == Core.Status.Slow ? Kit.Watch : null);

        d.Stats.TryGetValue(_id, out var s);
        // A tile is coloured only when its uptime colour is not Good.
        _u24.Set(Fmt.Pct(s?.Up24), null, s is null || Kit.UptimeColor(s.Up24) == Kit.Good ? null : Kit.UptimeColor(s.Up24));
        _u7.Set(Fmt.Pct(s?.Up7), null, s is null || Kit.UptimeColor(s.Up7) == Kit.Good ? null : Kit.UptimeColor(s.Up7));
        _u30.Set(Fmt.Pct(s?.Up30), null, s is null || Kit.UptimeColor(s.Up30) == Kit.Good ? null : Kit.UptimeColor(s.Up30));
        // Hides the tile's container unless the monitor is HTTP with an https URL.
        _cert.Parent!.SetHidden(m.Kind != "http" || !Net.Url(m.Target).StartsWith("https", StringComparison.OrdinalIgnoreCase));
        var days = state?.CertDays ?? -1;
        // -1 means no certificate data and shows "–" without colour; below -1 shows "Expired" in
        // Bad; 0 to 13 days uses Watch, so 5 shows "5 days left" in Watch.
        _cert.Set(days == -1 ? "–" : days < 0 ? "Expired" : days == 1 ? "1 day left" : $"{days} days left",
            days < 0 ? null : "until it expires", days < -1 ? Kit.Bad : days is >= 0 and < 14 ? Kit.Watch : null);

        _phaseCard.SetHidden(m.Kind != "http");

        if (s is not null) _days.Set(s.Days);

        // Changes when a new check lands or d.Rev moves: LastTs 1000 with Rev 2 gives 1062.
        var rev = (state?.LastTs ?? 0) + d.Rev * 31;
        if (rev != _seen) { _seen = rev; Reload(); }
    }

    private void Reload()
    {
        var m = _m;
        if (m is null) return;
        var now = Fmt.Now;
        var start = now - _period * Fmt.Day;

        // The 7 and 30 day periods chart hourly averages; the 24-hour period charts every check.
        var hourly = _period > 2;
        _chartCaption.Text = hourly ? "RESPONSE TIME, HOURLY AVERAGE" : "RESPONSE TIME, EVERY CHECK";
        _chart.Set(App.Data.Series(_id, start, now, hourly), App.Data.Gaps(start, now), start, now, m.IntervalSec, m.SlowMs, hourly);

        if (m.Kind == "http")
        {
            // Phases only exist for an HTTP(S) check.
            var ok = App.Data.Checks(_id, now - Fmt.Day, now, false, 100000).Where(c => c.Status != Core.Status.Down).ToList();
            // Skips NaN values and gives NaN when none remain: DNS values of 10, NaN and 20
            // average to 15.
            double Avg(Func<CheckRow, double> f) => ok.Where(c => !double.IsNaN(f(c))).Select(f).DefaultIfEmpty(double.NaN).Average();
            _phases.Set(Avg(c => c.Dns), Avg(c => c.Conn), Avg(c => c.Tls), Avg(c => c.Ttfb));
        }

        var total = App.Data.CountChecks(_id, now - Fmt.Day, now, _problems);
        // Keeps _page on a page that exists: 250 checks allow pages 0 to 2, and 0 checks give page
        // 0.
        _page = (int)Math.Clamp(_page, 0, Math.Max(0, (total - 1) / PageSize));
        var rows = App.Data.Checks(_id, now - Fmt.Day, now, _problems, PageSize, _page * PageSize);
        // For page 2 of 250 this reads "201 to 250 of 250".
        _pager.Text = total == 0 ? "" : $"{_page * PageSize + 1:N0} to {Math.Min(total, (_page + 1) * PageSize):N0} of {total:N0}";
        _checks.SetRows(rows.Select(c => new[]
        {
            Fmt.WhenSec(c.Ts), c.Status == Core.Status.Down && c.Maint ? "Down (maintenance)" : Core.Status.Name(c.Status),
            Fmt.Ms(c.Ms), Fmt.Ms(c.Dns), Fmt.Ms(c.Conn), Fmt.Ms(c.Tls), Fmt.Ms(c.Ttfb),
            (c.Code > 0 && c.Status != Core.Status.Down ? $"Status {c.Code}. " : "")
                + c.Reason + (c.Tries > 1 && c.Status == Core.Status.Down ? $" (after {c.Tries} attempts)" : "")
        }).ToList(), (r, c) => c == 1 ? (rows[r].Status == Core.Status.Slow ? Kit.Watch : rows[r].Status == Core.Status.Down ? rows[r].Maint ? Kit.Blue : Kit.Bad : Kit.Good) : c == 0 ? Kit.Fg : Kit.Dim,
            _problems ? "No failed, slow or retried checks in the last 24 hours." : "No checks in the last 24 hours.");

        // Covers the monitor's whole history, from time 0 up to now.
        _incidentList = App.Data.Incidents(_id, 0, now);
        // An incident with no end shows "Still down" in Bad; clicking a row opens that incident by
        // its id.
        _incidents.SetRows(_incidentList.Select(i => new[]
        {
            Fmt.When(i.Start), (i.End is { } e ? Fmt.When(e) + (i.OpenEnded ? " (end not seen)" : "") : "Still down"),
            Fmt.Span(i.Duration(now)), i.Reason + (i.Maint ? " (maintenance)" : ""), i.Note
        }).ToList(), (r, c) => c == 1 && !_incidentList[r].End.HasValue ? Kit.Bad : c == 0 ? Kit.Fg : Kit.Dim,
            "No incidents. A failed check is tried twice more before one is opened.",
            r => Kit.OpenIncident?.Invoke(_incidentList[r].Id));
    }
}
