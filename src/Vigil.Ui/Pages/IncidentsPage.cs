/*
 * Lists the incidents stored in App.Data for a chosen period, with a summary line, and opens a
 * detail panel for one incident where its note can be edited and saved. Update reloads only when a
 * key built from the live data changes. Load refills the table and rebuilds an open detail panel
 * unless the user is typing a note. Focus widens the period when needed so that the incident it is
 * given appears in the list, then opens it. _list holds the rows in table order, and the colour
 * and click callbacks index into it by row number.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Vigil.Core;

namespace Vigil.Ui;

/// <summary>Every incident, with its impact on uptime and a note to say what happened.</summary>
public sealed class IncidentsPage : PageBase
{
    readonly Table _table = new(("Monitor", 1.5, false), ("Started", 1.3, false), ("Ended", 1.3, false),
        ("Duration", 0.8, false), ("Reason", 2.4, false), ("Note", 1.5, false));
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Good), _summary = Kit.T("", 12.5, Kit.Dim, wrap: true);
    readonly Border _detail = new() { Visibility = Visibility.Collapsed };
    readonly StackPanel _periods;

    /// <summary>
    /// Same order as the table rows, so a row index from the table picks the matching incident
    /// here.
    /// </summary>
    List<Incident> _list = [];
    Dictionary<long, Mon> _names = [];
    /// <summary>
    /// Zero means "All": Load then passes 0 as the lower time bound.
    /// </summary>
    int _days = 30;
    /// <summary>
    /// _seen at -1 makes the next Update reload. _open at 0 means no incident is shown in the
    /// detail panel.
    /// </summary>
    long _seen = -1, _open;
    /// <summary>
    /// Set when the note box is typed in. While it is true, Load leaves the detail panel alone so
    /// unsaved text is not replaced.
    /// </summary>
    bool _editing;

    public override string Title => "Incidents";

    public IncidentsPage()
    {
        _periods = Kit.Pills([("7 days", 7), ("30 days", 30), ("90 days", 90), ("All", 0)],
            _days, v => { _days = v; Load(); });
        var csv = Kit.Btn("Save as CSV", () => Kit.Save(_note, "vigil-incidents", "csv", "CSV file",
            f => $"Saved {Export.IncidentsCsv(App.Data, f):N0} incidents."), secondary: true);
        Content = Kit.Stack(14,
            Kit.Bar(_periods, _note, csv),
            _detail,
            Kit.Card(Kit.Stack(12, _summary, _table), 16)
        );
    }

    /// <summary>
    /// Resetting _seen forces the first Update after the page is shown to reload, even if the live
    /// data has not changed.
    /// </summary>
    public override void Shown() { _note.Text = ""; _seen = -1; }

    public override void Update(LiveData d)
    {
        // Folds three live values into one number. For example, Pulse 5, Rev 2 and 1 open incident
        // give 5 + 62 + 7 = 74.
        long key = d.Pulse + d.Rev * 31 + d.OpenIncidents * 7;
        if (key == _seen) return;
        _seen = key;
        _names = d.Monitors.ToDictionary(m => m.Id);
        Load();
    }

    public void Focus(long id)
    {
        var inc = App.Data.Incident(id);
        if (inc == null) return;
        // An incident older than the current window would be missing from the table. For example,
        // with 7 days selected and a start 10 days ago, the page switches to All and moves the
        // pill to match.
        if (_days != 0 && inc.Start < Fmt.Now - _days * Fmt.Day) { _days = 0; Kit.SetPill(_periods, 0); }
        _names = App.Data.Monitors(false).ToDictionary(m => m.Id);
        Load();
        Open(id);
    }

    void Load()
    {
        long now = Fmt.Now;
        _list = App.Data.Incidents(0, _days == 0 ? 0 : now - _days * Fmt.Day, now);

        // Maintenance incidents are left out of both the count and the downtime total. Incidents
        // that are still open are measured up to now.
        long down = _list.Where(i => !i.Maint).Sum(i => i.Duration(now));
        int counted = _list.Count(i => !i.Maint);
        _summary.Text = _list.Count == 0 ? ""
            : $"{counted} incident{(counted == 1 ? "" : "s")}, {Fmt.Span(down)} of downtime in all" +
              (_list.Count > counted ? $", and {_list.Count - counted} inside maintenance windows (not counted)" : "") +
              ". Click one to see it and add a note.";
        _summary.Visibility = _list.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Colours the Ended cell with Kit.Bad for incidents still open, and the monitor column
        // with Kit.Fg. All other cells use Kit.Dim.
        _table.SetRows(_list.Select(i => new[]
        {
            _names.GetValueOrDefault(i.MonitorId)?.Name ?? "(deleted)",
            Fmt.When(i.Start),
            i.End.HasValue ? Fmt.When(i.End.Value) + (i.OpenEnded ? " (end not seen)" : "") : "Still down",
            Fmt.Span(i.Duration(now)),
            i.Reason + (i.Maint ? " (maintenance)" : ""),
            i.Note.ReplaceLineEndings(" ")
        }).ToList(), (r, c) => c == 2 && _list[r].End == null ? Kit.Bad : c == 0 ? Kit.Fg : Kit.Dim,
            "No incidents in this period. An incident opens only after a check has failed three times in a row, a few seconds apart.",
            r => Open(_list[r].Id));

        // Refreshes the open panel in place, without scrolling, so its duration and facts follow
        // the reload.
        if (_open != 0 && _detail.Visibility == Visibility.Visible && !_editing) Open(_open, scroll: false);
    }

    void Open(long id, bool scroll = true)
    {
        var inc = App.Data.Incident(id);
        if (inc == null) return;
        _open = id; _editing = false;
        long now = Fmt.Now;
        var mon = _names.GetValueOrDefault(inc.MonitorId);

        var note = Kit.Multi(86);
        note.FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); note.FontSize = 13;
        note.TextWrapping = TextWrapping.Wrap;
        note.Text = inc.Note;
        // Any edit marks the panel as editing, which protects it from the rebuild in Load.
        note.TextChanged += (_, _) => _editing = true;
        var saved = Kit.T("", 12.5, Kit.Good);
        // Load runs while _editing is still true, so the panel and its "Saved." label survive the
        // reload. The flag is cleared only afterwards.
        var save = Kit.Btn("Save note", () => { App.Data.SetIncidentNote(id, note.Text.Trim()); Load();
            _editing = false; Kit.Say(saved, "Saved."); });

        var facts = Kit.Facts(
            new[] { "Monitor", mon == null ? "(deleted)" : $"{mon.Name}  ·  {Kind.Name(mon.Kind)}  ·  {Notifier.SafeTarget(mon)}" },
            new[] { "Started", Fmt.Local(inc.Start).ToString("ddd d MMM yyyy, HH:mm:ss") },
            new[] { "Ended", inc.End == null ? "Still down" : Fmt.Local(inc.End.Value).ToString("ddd d MMM yyyy, HH:mm:ss") },
            new[] { "Duration", Fmt.Span(inc.Duration(now)) + (inc.End == null ? " so far" : "") },
            new[] { "Reason", inc.Reason },
            new[] { "Counted", inc.Maint ? "No: it began inside a maintenance window, so it was not alerted and does not count against uptime." : "" },
            new[] { "End", inc.OpenEnded ? "Not seen. Vigil stopped watching (the PC went off or offline, the monitor was paused, or the licence lapsed) before this monitor recovered, so the incident is closed at the last moment Vigil was watching." : "" }
        );

        // The link is offered only when the monitor is still in _names.
        var open = mon == null ? null : Kit.Link("Open " + mon.Name, () => Kit.OpenMonitor?.Invoke(mon.Id));
        var body = new List<UIElement> { facts };
        if (open != null) body.Add(open);
        body.Add(Kit.Field("Note", note, "What happened, what fixed it, a ticket number: anything worth remembering. It is included in reports and CSV exports."));
        // Save and the "Saved." confirmation sit together: they belong to the note above, and
        // a Save floating at the end of the panel, far from what it saves, is easy to miss.
        body.Add(Kit.Line2(save, saved));

        _detail.Child = Kit.Detail(mon == null ? "Incident" : mon.Name + ": " + inc.Reason, Close, body.ToArray());
        _detail.Visibility = Visibility.Visible;
        if (scroll) Kit.Reveal(_detail);
    }

    /// <summary>
    /// Clearing _open stops Load from reopening the panel.
    /// </summary>
    void Close() { _open = 0; _editing = false; _detail.Visibility = Visibility.Collapsed; _detail.Child = null; }
}
