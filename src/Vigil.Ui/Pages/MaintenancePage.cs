/*
 * Schedules maintenance windows for one monitor or for every monitor, and lists the existing
 * windows. Update is fed LiveData repeatedly: it rebuilds the monitor picker only when the names
 * or ids change, and rebuilds the table only when the data revision or a 30-unit clock bucket
 * changes. Shown refills the From and Until boxes and resets _seen so the next Update redraws. Add
 * parses and checks the typed times, stores the window as Unix times and calls App.Refresh.
 * Removing from a row deletes the window and refreshes in the same way.
 */
using System.Windows;
using System.Windows.Controls;
using Vigil.Core;

namespace Vigil.Ui;

// "From" and "Until" are dates and times a person writes in: "2025-11-07 03:00".
public sealed class MaintenancePage : PageBase
{
    public override string Title => "Maintenance";

    /// <summary>
    /// The first format Read accepts, and the one used to prefill and describe the boxes.
    /// </summary>
    const string Format = "yyyy-MM-dd HH:mm";

    /// <summary>
    /// Option values are monitor ids, with 0 standing for every monitor.
    /// </summary>
    readonly Picker _who = new(280);
    readonly TextBox _start = Kit.Input(170), _end = Kit.Input(170), _why = Kit.Input(360);
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Good);
    readonly Table _table = new(("For", 1.5, false), ("From", 1.3, false), ("Until", 1.3, false), ("State", 0.8, false), ("Note", 2.2, false), ("", 0.6, true));

    /// <summary>
    /// The snapshot the table rows were built from. The colour and click callbacks index it by row,
    /// so it must stay in step with the rows.
    /// </summary>
    List<Maint> _list = [];
    /// <summary>
    /// Joined key of the last picker options, used to avoid resetting the picker's choice on every
    /// update.
    /// </summary>
    string _options = "";
    /// <summary>
    /// -1 forces the next Update to rebuild the table.
    /// </summary>
    long _seen = -1;

    public MaintenancePage()
    {
        var add = Kit.Btn("Add window", Add);

        Content = Kit.Stack(14,
            Kit.Titled("Schedule a maintenance window", Kit.Stack(14,
                Kit.T("While a window is running, Vigil keeps checking and keeps the results, but a failure is not alerted and is not counted against uptime. If the monitor is still down when the window ends, it becomes a normal incident at that moment and alerts as usual.", 12.5, Kit.Dim),
                Kit.Line2(Kit.Field("For", _who), Kit.Field("From", _start), Kit.Field("Until", _end), Kit.Field("Note (optional)", _why)),
                Kit.T($"Dates and times are this PC's local time, written like {DateTime.Now.ToString(Format)}.", 11.5, Kit.Faint),
                Kit.Line2(add, _note))),
            Kit.Titled("Windows", _table));
    }

    public override void Shown()
    {
        _note.Text = "";

        // Start it now, rounded down to a five-minute mark, so there is something to change.
        var now = DateTime.Now;
        // For example, 14:37 becomes 14:35, and Until then defaults to 15:35.
        var start = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute / 5 * 5, 0);

        _start.Text = start.ToString(Format);
        _end.Text   = start.AddHours(1).ToString(Format);

        _seen = -1;                              // and the windows can have changed while away
    }

    public override void Update(LiveData d)
    {
        List<(string, long)> who = [("Every monitor", 0), .. d.Monitors.Select(m => (m.Name, m.Id))];
        // Concatenates each name with its id, for example "Every monitor0|Web1", so renaming a
        // monitor also rebuilds the picker.
        var key = string.Join("|", who.Select(o => o.Item1 + o.Item2));
        if (key != _options)
        {
            _options = key;
            _who.SetOptions(who);
        }

        // "Running now" changes with the clock, so a minute ticking past is a change too.
        var seen = d.Rev * 100 + d.Now / 30;

        if (seen == _seen)
            return;

        _seen = seen;
        _list = d.Maint;

        // Windows for monitors missing from this lookup show "(deleted)".
        Dictionary<long, string> names = d.Monitors.ToDictionary(m => m.Id, m => m.Name);

        // State is Planned before Start, Running now from Start up to End, and Finished from End
        // on. The running state cell is blue and the Remove column uses the accent colour.
        _table.SetRows(
            _list.Select(w => new[]
            {
                w.MonitorId == 0 ? "Every monitor" : names.GetValueOrDefault(w.MonitorId, "(deleted)"),
                Fmt.When(w.Start), Fmt.When(w.End),
                d.Now < w.Start ? "Planned" : d.Now < w.End ? "Running now" : "Finished",
                w.Note, "Remove"
            }).ToList(),
            (r, c) => c == 3 && d.Now >= _list[r].Start && d.Now < _list[r].End ? Kit.Blue : c == 5 ? Kit.Accent : c == 0 ? Kit.Fg : Kit.Dim,
            "No maintenance windows.",
            r =>
            {
                // The row index refers to _list, the same snapshot the rows came from.
                var w = _list[r];

                if (MessageBox.Show(Window.GetWindow(this), $"Remove the maintenance window from {Fmt.When(w.Start)} to {Fmt.When(w.End)}?", "Vigil", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                    return;

                App.Data.DeleteMaintenance(w.Id);
                // The table is not edited here; it is redrawn from the next LiveData.
                App.Refresh();
            });
    }

    /// <summary>
    /// Tries the three exact layouts in the invariant culture first, then falls back to
    /// DateTime.TryParse in the current culture. "yyyy-MM-dd H:mm" accepts a one-digit hour such as
    /// 3:00, and a date alone means midnight.
    /// </summary>
    static bool Read(string text, out DateTime when) =>
        DateTime.TryParseExact(text.Trim(), [Format, "yyyy-MM-dd H:mm", "yyyy-MM-dd"],
                               System.Globalization.CultureInfo.InvariantCulture,
                               System.Globalization.DateTimeStyles.AssumeLocal, out when) ||
        DateTime.TryParse(text.Trim(), out when);

    void Add()
    {
        if (!Read(_start.Text, out var start))
        {
            Kit.Say(_note, $"\"{_start.Text}\" is not a date and time. Write it like {DateTime.Now.ToString(Format)}.", true);
            _start.Focus();
            return;
        }

        if (!Read(_end.Text, out var end))
        {
            Kit.Say(_note, $"\"{_end.Text}\" is not a date and time. Write it like {DateTime.Now.ToString(Format)}.", true);
            _end.Focus();
            return;
        }

        if (end <= start)
        {
            Kit.Say(_note, "The window has to end after it starts.", true);
            _end.Focus();
            return;
        }

        // Only a window that is already over is refused. One that started earlier but is still
        // running is allowed.
        if (end < DateTime.Now)
        {
            Kit.Say(_note, "That window is already over. Maintenance windows only affect checks made while they run.", true);
            return;
        }

        // Both times are stored as Unix times through Fmt.Unix.
        App.Data.AddMaintenance(new Maint { MonitorId = _who.Value, Start = Fmt.Unix(start), End = Fmt.Unix(end), Note = _why.Text.Trim() });

        _why.Clear();
        // For example, 14:35 to 15:35 reports "Added: 60 minutes from" the start day and time.
        Kit.Say(_note, $"Added: {(end - start).TotalMinutes:0} minutes from {start:ddd d MMM, HH:mm}.", false);
        App.Refresh();
    }
}
