/*
 * The page turns each LiveData snapshot passed to Update into four summary tiles, a status
 * sentence and cards of monitor rows, one card per group. Update first tallies the tiles. It then
 * sorts monitors into groups and builds a signature string. Group cards are torn down and rebuilt
 * only when that signature differs from the previous one, and MonitorRow objects kept in _rows by
 * monitor id are reused across rebuilds. Every call then refreshes whichever rows are attached.
 * The last snapshot is kept so that clicking a group header can toggle collapse and rerun Update
 * without new data.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Vigil.Core;

namespace Vigil.Ui;

/// <summary>
/// Every monitor on one line each, worst first, grouped into the groups given to monitors. Rows are only
/// rearranged when the order or grouping changes; otherwise only the status cells are repainted.
/// </summary>
public sealed class OverviewPage : PageBase
{
    public override string Title => "Overview";

    private readonly Stat _up = new("Up", 24);
    private readonly Stat _down = new("Down now", 24);
    private readonly Stat _slow = new("Slow", 24);
    private readonly Stat _open = new("Open incidents", 24);
    private readonly TextBlock _watch = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good);
    private readonly Border _empty;
    private readonly Grid _head;
    private readonly StackPanel _groups = new();
    /// <summary>
    /// Caches one row per monitor id across rebuilds, so re-sorting moves existing rows instead of
    /// creating new ones. Entries are dropped only when their monitor is missing from a snapshot,
    /// so rows of collapsed groups stay cached but detached.
    /// </summary>
    private readonly Dictionary<long, MonitorRow> _rows = new();
    /// <summary>
    /// Holds the names of groups whose cards show only their header. It uses the same
    /// case-insensitive comparer as the grouping in Update, so "Web" and "web" share one entry.
    /// </summary>
    private readonly HashSet<string> _collapsed = new(StringComparer.CurrentCultureIgnoreCase);
    /// <summary>
    /// The signature of the layout last built; Update compares the new signature against it to
    /// decide whether to rebuild the cards.
    /// </summary>
    private string _layout = "";
    /// <summary>
    /// Null until the first Update; a header click before then only flips the collapsed flag.
    /// </summary>
    private LiveData? _last;

    public OverviewPage()
    {
        // The null-conditional call makes the button do nothing while Kit.EditMonitor is unset.
        var add = Kit.Btn("Add monitor", () => Kit.EditMonitor?.Invoke(0));
        var
        head =
            new Grid
            {
                Margin = new Thickness(16, 0, 16, 6)
            };
        // The header uses the same column widths as every MonitorRow, so headings line up with row
        // cells; column 0 is left blank above each row's status dot.
        Columns(head);
        Heading("Monitor", 1); Heading("Status", 2); Heading("Response", 3, true); Heading("24 hours", 4, true); Heading("7 days", 5, true); Heading("30 days", 6, true); Heading("Last 90 days, a bar a day", 7);
        _head = head;
        Content = Kit.Stack(14,
                            Kit.Tiles(_up, _down, _slow, _open), Kit.Bar(_watch, _note, add),
                            _empty =
                                Kit.Card(Kit.Stack(12, Kit.T("Nothing is being watched yet", 18, bold: true),
                                                   Kit.T("A monitor is one thing Vigil checks from this PC on a schedule: a website or API address, a host that should answer ping, a port that should accept connections (a database, mail, SSH or game server), or a name that should resolve in DNS. Add one and Vigil starts checking it within a second or two.",
                                                         13, Kit.Dim, wrap: true),
                                                   Kit.Btn("Add your first monitor", () => Kit.EditMonitor?.Invoke(0))),
                                         26),
                            head, _groups);
        _groups.Margin = new Thickness(0);

        // Columns 3 to 6 are right-aligned to match the right-aligned numbers in MonitorRow, and
        // column 7 gets the same 20-pixel left margin as the uptime strip.
        void Heading(string text, int col, bool right = false)
        {
            var t = Kit.T(text, 11.5, Kit.Dim, true);
            t.HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            if (col == 7)
                t.Margin = new(20, 0, 0, 0);
            Grid.SetColumn(t, col);
            head.Children.Add(t);
        }
    }

    /// <summary>
    /// Builds eight columns: a 26-pixel dot column, then name, status and strip as star columns
    /// sharing leftover width 2.3:1.5:2.5, with fixed numeric columns between them. With 630 pixels
    /// left over, that gives 230, 150 and 250.
    /// </summary>
    internal static void Columns(Grid g)
    {
        GridLength[]
        w =
        {
            new(26),
            new(2.3, GridUnitType.Star),
            new(1.5, GridUnitType.Star),
            new(76),
            new(68),
            new(68),
            new(68),
            new(2.5, GridUnitType.Star)
        };
        foreach (var c in w)
            g.ColumnDefinitions.Add(new() { Width = c });
    }

    // Worst first: down, unhealthy, healthy, paused last.
    private static int Rank(Mon m, MState? s) =>
        m.Paused ? 4 : s?.Status switch { MState.Down => 0, MState.Unhealthy => 1, MState.Up => 2, _ => 3 };

    /// <summary>
    /// Paused monitors are left out of active, and a monitor with no state counts as active but in
    /// none of the tallies. Example: five monitors, one paused, the rest Up, Unhealthy, Down and no
    /// state give active 4, up 2, slow 1, down 1. That shows "2 of 4" and "1 paused", without the
    /// good colour because up is not equal to active.
    /// </summary>
    public override void Update(LiveData d)
    {
        int up = 0, down = 0, slow = 0, active = 0;
        foreach (var m in d.Monitors.Where(m => !m.Paused))
        {
            active++;
            switch (d.States.GetValueOrDefault(m.Id)?.Status)
            {
                case MState.Up: up++; break;
                case MState.Unhealthy: slow++; up++; break;   // reachable, just past its limit: still reachable
                case MState.Down: down++; break;
            }
        }
        // A dash rather than "0 of 0" when nothing is active.
        _up.Set(active > 0 ? $"{up} of {active}" : "–",
                d.Monitors.Count > active ? $"{d.Monitors.Count - active} paused" : null,
                active > 0 && up == active ? Kit.Good : null);
        _down.Set(down.ToString(), null, down > 0 ? Kit.Bad : null);
        _slow.Set(slow.ToString(), null, slow > 0 ? Kit.Watch : null);
        _open.Set(d.OpenIncidents.ToString(), null, d.OpenIncidents > 0 ? Kit.Bad : null);
        // The sentence about the PC being on is always appended; the prefix only appears when
        // checking is stopped or the PC is offline.
        _watch.Text = (d.Checking
                           ? (d.Online
                                  ? ""
                                  : $"This PC's own connection has been down since {Fmt.Local(d.Snap.OfflineSince):HH:mm}: internet monitors are not being checked, and none of this counts as downtime or sends alerts. ")
                           : "Vigil is not checking at the moment. ")
                    + "Vigil only watches while this PC is on. Time it was off, asleep or offline shows as a gap, never as downtime.";
        _watch.Foreground = d.Checking && d.Online ? Kit.Dim : Kit.Watch;

        bool empty = d.Monitors.Count == 0;
        _empty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        _head.Visibility = _groups.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;

        // Within a group, monitors sort by Rank, then by name. Groups containing a down, unpaused
        // monitor come first, then named groups before the "" group, then by name. Example: "Db"
        // all up, "" with one down and "Web" all up sort as "", Db, Web.
        var sorted = d.Monitors
                      .GroupBy(m => m.Group, StringComparer.CurrentCultureIgnoreCase)
                      .Select(g => (g.Key,
                                    g.OrderBy(m => Rank(m, d.States.GetValueOrDefault(m.Id))).ThenBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase).ToList()))
                      .OrderBy(g => g.Item2.Any(m => Rank(m, d.States.GetValueOrDefault(m.Id)) == 0) ? 0 : 1)
                      .ThenBy(g => g.Key == "" ? 1 : 0)
                      .ThenBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
                      .ToList();
        // The signature records each group's name, collapsed flag, member id order and down count.
        // A status change that alters none of these skips the rebuild. The down count is included
        // so that the header's "N down" text is rebuilt when it changes.
        string sig = string.Join("|", sorted.Select(g => $"{g.Key}{(_collapsed.Contains(g.Key) ? "-" : "+")}:{string.Join(",", g.Item2.Select(m => m.Id))}:{g.Item2.Count(m => Rank(m, d.States.GetValueOrDefault(m.Id)) == 0)}"));
        if (sig != _layout)
        {
            _layout = sig;
            // Rows are detached from their old boxes first, because WPF throws when an element
            // that already has a parent panel is added to another.
            foreach (var r in _rows.Values)
                if (r.Parent is System.Windows.Controls.Panel p)
                    p.Children.Remove(r);
            // ToList takes a copy of the keys because removing from a dictionary while enumerating
            // it throws.
            foreach (var id in _rows.Keys.Where(id => d.Monitors.All(m => m.Id != id)).ToList())
                _rows.Remove(id);
            _groups.Children.Clear();
            foreach (var
                     (name,
                      list) in
                     sorted)                                                                                         // one group
            {
                bool shut = _collapsed.Contains(name);
                int bad = list.Count(m => Rank(m, d.States.GetValueOrDefault(m.Id)) == 0);
                // A disclosure triangle, plainly.
                var
                chev =
                    new TextBlock
                    {
                        Text = shut ? "\uE76C" : "\uE70D",
                        FontFamily = new("Segoe MDL2 Assets"),
                        FontSize = 10,
                        Foreground = Kit.Dim,
                        VerticalAlignment = VerticalAlignment.Center,
                        Width = 20
                    };
                var
                title =
                    Kit.T(name == "" ? "Ungrouped" : name,
                          13.5,
                          bold: true);
                var
                count =
                    Kit.T($"{list.Count} monitor{(list.Count == 1 ? "" : "s")}" +
                          (bad > 0
                               ? $"  ·  {bad} down"
                               : ""),
                          12,
                          bad > 0 ? Kit.Bad : Kit.Dim);
                count.Margin = new(12, 0, 0, 0);
                count.VerticalAlignment = VerticalAlignment.Center;
                var
                head =
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Background = Brushes.Transparent,   // so the whole band is clickable, not just the words
                        Cursor = System.Windows.Input.Cursors.Hand
                    };
                head.Children.Add(chev); head.Children.Add(title); head.Children.Add(count);
                // Remove returns false when the name is absent, and the name is then added, so
                // each click flips the state. Rerunning Update changes the signature through the
                // collapsed flag, which forces a rebuild.
                head.MouseLeftButtonUp += (_, _) =>
                                          {
                                              if (!_collapsed.Remove(name))
                                                  _collapsed.Add(name);
                                              if (_last != null)
                                                  Update(_last);
                                          };
                var box = new StackPanel();
                box.Children.Add(head);
                // Collapsed groups attach no rows, so their cached rows keep a null parent and the
                // refresh loop below skips them.
                if (!shut)
                {                                                                                                               // files its monitors under it
                    foreach (var m in list)
                    {
                        // Rows are created on first use and kept for later rebuilds.
                        if (!_rows.TryGetValue(m.Id, out var row))
                            _rows[m.Id] = row = new(m.Id);
                        box.Children.Add(row);
                    }
                }

                var card = Kit.Card(box, 16);
                card.Margin = new(0, 0, 0, 12);
                _groups.Children.Add(card);
            }
        }

        // Only attached rows are repainted; detached ones in collapsed groups are skipped.
        foreach (var m in d.Monitors)
            if (_rows.TryGetValue(m.Id, out var r) && r.Parent != null)
                r.Set(m, d.States.GetValueOrDefault(m.Id), d.Stats.GetValueOrDefault(m.Id), d);
        _last = d;
    }

    public override void Shown() => _note.Text = "";
}

/// <summary>One monitor on one line. The status cells take their new values; nothing else moves.</summary>
internal sealed class MonitorRow : Grid
{
    private readonly Ellipse _dot = Kit.Dot(Kit.Grey);
    private readonly TextBlock _name = Kit.T("", 13.5, bold: true);
    private readonly TextBlock _target = Kit.T("", 11.5, Kit.Faint);
    private readonly TextBlock _status = Kit.T("", 12.5, Kit.Dim);
    private readonly TextBlock _since = Kit.T("", 11.5, Kit.Faint);
    private readonly TextBlock _ms = Kit.T("", 13),
                               _u24 = Kit.T("", 13),
                               _u7 = Kit.T("", 13),
                               _u30 = Kit.T("", 13);
    private readonly UptimeStrip _strip = new();
    /// <summary>
    /// The stats timestamp the strip was last drawn for; starting at -1 makes the first stats with
    /// any other timestamp draw it.
    /// </summary>
    private long _stripFor = -1;

    public MonitorRow(long id)
    {
        // Shares the header's columns so each cell sits under its heading.
        OverviewPage.Columns(this); Margin = new(0, 10, 0, 0);
        Background = Brushes.Transparent; Cursor = System.Windows.Input.Cursors.Hand;     // hit-test the whole row, not just the text
        // Added as the first child so it sits behind the cells. Spanning all eight columns with a
        // negative margin lets the hover tint reach 8 pixels past each side and 5 above and below.
        var
        hit =
            new Border
            {
                Background = Brushes.Transparent,          // so the hover tint covers the whole row, not just the text
                CornerRadius = new(6),
                Margin = new(-8, -5, -8, -5)
            };
        Grid.SetColumnSpan(hit, 8);
        Children.Add(hit);
        MouseEnter += (_, _) => hit.Background = Kit.Panel2;
        MouseLeave += (_, _) => hit.Background = Brushes.Transparent;
        // The id is captured once; rows are cached by id, so a row always opens the monitor it was
        // built for.
        MouseLeftButtonUp += (_, _) => Kit.OpenMonitor?.Invoke(id);
        _dot.HorizontalAlignment = HorizontalAlignment.Left; Children.Add(_dot);
        Place(Two(_name, _target), 1);
        Place(Two(_status, _since), 2);
        foreach (var p in new[] { (_ms, 3), (_u24, 4), (_u7, 5), (_u30, 6) })
        {
            p.Item1.HorizontalAlignment = HorizontalAlignment.Right; p.Item1.VerticalAlignment = VerticalAlignment.Center;
            Place(p.Item1, p.Item2);
        }

        _strip.Margin = new(20, 0, 0, 0);                                                  // a gap between "30 days" and the bars, same as the header
        _strip.VerticalAlignment = VerticalAlignment.Center;
        Place(_strip, 7);
    }

    private static StackPanel Two(TextBlock a, TextBlock b)
    {
        var s = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 10, 0) };
        s.Children.Add(a); s.Children.Add(b);
        return s;
    }

    private void Place(UIElement e, int col)
    {
        Grid.SetColumn(e, col);
        Children.Add(e);
    }

    /// <summary>
    /// The colour and status text come from Kit.Look. The timing cells are shown only when the
    /// monitor is live: it has a known status and is not paused. A down monitor shows its reason
    /// after the duration and a dash for response time. An unhealthy one shows its response time in
    /// the watch colour.
    /// </summary>
    public void Set(Mon m, MState? s, MonStats? stats, LiveData d)
    {
        var (color, status) = Kit.Look(m, s, d);
        _dot.Fill = color; _name.Text = m.Name;
        _target.Text = Kind.Name(m.Kind) + "  ·  " + Notifier.SafeTarget(m);
        _status.Text = status; _status.Foreground = color == Kit.Grey ? Kit.Dim : color;
        bool live = s != null && s.Status != MState.Unknown && !m.Paused;
        _since.Text = !live ? "" : s!.Status == MState.Down ? $"for {Fmt.Span(d.Now - s.Since)}: {s.Reason}" : $"for {Fmt.Span(d.Now - s.Since)}";
        _ms.Text = live && s!.Status != MState.Down ? Fmt.Ms(s.LastMs) : "–";
        _ms.Foreground = live && s!.Status == MState.Unhealthy ? Kit.Watch : Kit.Fg;
        // Missing stats become NaN, which ShowUptime draws in the faint colour.
        ShowUptime(_u24, stats?.Up24 ?? double.NaN); ShowUptime(_u7, stats?.Up7 ?? double.NaN); ShowUptime(_u30, stats?.Up30 ?? double.NaN);
        // The 90-day strip is redrawn only when the stats timestamp changes, not on every Update.
        if (stats != null && stats.At != _stripFor)
        {
            _stripFor = stats.At; _strip.Set(stats.Days);
        }
    }

    /// <summary>
    /// The percentage text comes from Fmt.Pct. A value that maps to the good colour is drawn in the
    /// normal foreground instead, and every other colour is kept as Kit.UptimeColor returns it.
    /// </summary>
    internal static void ShowUptime(TextBlock t, double v)
    {
        t.Text = Fmt.Pct(v);
        t.Foreground = double.IsNaN(v)
                           ? Kit.Faint
                           :
                           Kit.UptimeColor(v) == Kit.Good
                               ? Kit.Fg         // ninety-eight of ninety-nine checks is still good: not green
                               : Kit.UptimeColor(v);
    }
}
