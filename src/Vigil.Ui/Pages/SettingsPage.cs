/*
 * Settings page for choosing a theme, switching start-at-sign-in through the per-user Run registry
 * key, editing the two own-connection probe hosts, exporting and importing monitor lists and
 * history, and reading facts about the installation. The constructor builds every control once.
 * Shown reloads stored settings into those controls each time the page appears, and it lowers
 * _loaded while doing so, so PickTheme saves nothing during the fill. Update redraws the About
 * table at most once per five-unit step of d.Now, and Shown resets that step so the next Update
 * redraws.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using Microsoft.Win32;
using Vigil.Core;

namespace Vigil.Ui;

public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";
    /// <summary>
    /// Windows runs the command in each value under this per-user key when that user signs in.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private readonly StackPanel _themes;
    private readonly CheckBox _autostart;
    private readonly TextBox _probe1, _probe2;
    private readonly TextBlock _probeNote;
    private readonly TextBlock _fileNote;
    private readonly Table _about;
    /// <summary>
    /// False while Shown fills the controls. PickTheme returns early until it is true.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Holds the last d.Now / 5 that was drawn. The value -1 makes the next Update redraw, since
    /// non-negative Now never divides to -1.
    /// </summary>
    private long _seen = -1;

    public SettingsPage()
    {
        _autostart = Kit.Check("Start Vigil in the notification area when I sign in");
        _probe1 = Kit.Input(220, "");
        _probe2 = Kit.Input(220, "");
        _probeNote = Kit.T("", 12.5, Kit.Good, wrap: true);
        _fileNote = Kit.T("", 12.5, Kit.Good, wrap: true);
        _about = new Table(("", 1, false), ("", 3, false));

        // The pill values 0, 1 and 2 index ThemeNames, and the page starts on "Match Windows".
        _themes = Kit.Pills(new[] { ("Match Windows", 0), ("Light", 1), ("Dark", 2) }, 0, PickTheme);
        // IsChecked is nullable, and == true treats an indeterminate box as off.
        _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);

        var save = Kit.Btn("Save", SaveProbes);
        var export = Kit.Btn("Export monitor list", () => Kit.Save(_fileNote, "vigil-monitors", "json", "Vigil monitor list",
            f => $"Saved {Export.Monitors(App.Data, f)} monitors. The file holds no passwords, credential headers, request bodies or alert settings."), true);
        var import = Kit.Btn("Import monitor list", Import, true);
        var checksCsv = Kit.Btn("Save all results as CSV", () => Kit.Save(_fileNote, "vigil-checks", "csv", "CSV file",
            f => $"Saved {Export.ChecksCsv(App.Data, 0, f):N0} checks."), true);
        var incCsv = Kit.Btn("Save all incidents as CSV", () => Kit.Save(_fileNote, "vigil-incidents", "csv", "CSV file",
            f => $"Saved {Export.IncidentsCsv(App.Data, f):N0} incidents."), true);

        Content = Kit.Stack(14,
            Kit.Titled("Appearance", _themes),
            Kit.Titled("Start-up", Kit.Stack(8,
                _autostart,
                Kit.T("Checking, email and webhooks are done by the Vigil service, which starts with Windows whether or not anyone signs in. This window's icon in the notification area is what shows notifications and plays the alarm, so it is worth starting at sign-in.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Is it the site, or this PC?", Kit.Stack(12,
                Kit.T("When a check fails, Vigil first makes sure this PC's own connection works by opening a connection to two independent, well-known hosts. If neither answers, the trouble is here: internet monitors are marked \"not checked: this PC was offline\" until the connection returns. That time is not downtime and sends no alerts. Monitors on this PC or this network are checked regardless.", 12.5, Kit.Dim, wrap: true),
                Kit.Line2(Kit.Field("First host (address:port)", _probe1), Kit.Field("Second host (address:port)", _probe2)),
                Kit.Line2(save, _probeNote))),
            Kit.Titled("Monitor list and history", Kit.Stack(12,
                Kit.T($"Every check is kept for {Db.KeepDays} days and then folded into hourly figures, which are kept for good along with every incident. Exports never contain passwords, webhook addresses, credential headers or request bodies.", 12.5, Kit.Dim, wrap: true),
                Kit.Line2(export, import, checksCsv, incCsv),
                _fileNote)),
            Kit.Titled("About this installation", _about));
    }

    /// <summary>
    /// Loads the whole settings object and changes only Theme before saving, so the other stored
    /// fields are kept.
    /// </summary>
    private void PickTheme(int choice)
    {
        if (!_loaded) return;
        var s = App.Data.LoadSettings();
        s.Theme = ThemeNames[choice];
        App.Data.SaveSettings(s);
        Kit.ApplyTheme(s.Theme);
    }

    public override void Shown()
    {
        _loaded = false;
        var s = App.Data.LoadSettings();
        // IndexOf gives -1 for a stored theme that is missing or unknown, and Math.Max turns that
        // into choice 0, "Match Windows".
        Kit.SetPill(_themes, Math.Max(0, Array.IndexOf(ThemeNames, s.Theme)));
        _autostart.IsChecked = AutostartOn();
        _probe1.Text = s.Probe1;
        _probe2.Text = s.Probe2;
        // Clears status messages left over from an earlier visit to the page.
        _probeNote.Text = _fileNote.Text = "";
        _loaded = true;
        _seen = -1;
    }

    /// <summary>
    /// Both fields must pass before either is saved. The first bad field shows the message, takes
    /// focus and stops, so a port of 0 or 70000 in the second field also leaves the first one
    /// unsaved.
    /// </summary>
    private void SaveProbes()
    {
        foreach (var p in new[] { _probe1, _probe2 })
        {
            var (host, port) = Net.HostPort(p.Text);
            if (host == "" || port is < 1 or > 65535)
            {
                Kit.Say(_probeNote, "\"" + p.Text + "\" is not an address and a port, like 1.1.1.1:443.", bad: true);
                p.Focus();
                return;
            }
        }
        var s = App.Data.LoadSettings();
        // The text is trimmed only when stored, and validation parses the raw text.
        s.Probe1 = _probe1.Text.Trim();
        s.Probe2 = _probe2.Text.Trim();
        App.Data.SaveSettings(s);
        Kit.Say(_probeNote, "Saved.", false);
    }

    private void Import()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Vigil monitor list (*.json)|*.json", DefaultExt = ".json" };
        if (dlg.ShowDialog() != true) return;
        // Any exception from the import becomes a message in _fileNote, and App.Refresh is then
        // not called.
        try
        {
            var r = Export.Import(App.Data, dlg.FileName);
            // For example, Added 1 with nothing skipped reads "Added 1 monitor.", while Added 3
            // with Skipped 2 reads "Added 3 monitors, skipped 2 that were already here or not
            // valid."
            Kit.Say(_fileNote, $"Added {r.Added} monitor{(r.Added == 1 ? "" : "s")}" +
                (r.Skipped > 0 ? $", skipped {r.Skipped} that were already here or not valid" : "") +
                (r.NeedSecrets > 0 ? $". {r.NeedSecrets} of them used credentials that are never exported: open each one and enter them again." : "."), false);
            App.Refresh();
        }
        catch (Exception ex) { Kit.Say(_fileNote, "Could not import: " + ex.Message, bad: true); }
    }

    public override void Update(LiveData d)
    {
        // Throttles the redraw. Now 12 and 14 both give 2, so the second call returns early, and
        // Now 15 gives 3 and redraws.
        if (d.Now / 5 == _seen) return;
        _seen = d.Now / 5;
        // The checks run in order: a missing full licence comes first, then a missing snapshot or
        // one more than 20 older than Now, and only after those the snapshot's mode.
        string checker = !Licensing.Full ? "Stopped: no licence"
            : d.Snap == null || d.Now - d.Snap.Ts > 20 ? "Not running"
            : d.Snap.Mode == "service" ? "The Vigil service, running since " + Fmt.When(d.Snap.Started)
            : "Inside this window (the service is not installed or not running), so only while Vigil is open";
        // The connection row shows a dash when d.Checking is false. It reads d.Snap.OfflineSince
        // only when checking is on and the PC is not online.
        _about.SetRows(new[]
        {
            new[] { "Version", Licensing.Version },
            new[] { "Licence", Licensing.ShortLabel(Licensing.Status) },
            new[] { "Checker", checker },
            new[] { "This PC's connection", !d.Checking ? "–" : d.Online ? "Working, as far as the last check that needed to ask" : "Down since " + Fmt.When(d.Snap!.OfflineSince) },
            new[] { "Monitors", $"{d.Monitors.Count}, of which {d.Monitors.Count(m => m.Paused)} paused" },
            new[] { "Checks stored", $"{App.Data.TotalChecks():N0} from the last {Db.KeepDays} days" },
            new[] { "History file", Paths.DbFile + "  (" + Fmt.Size(Db.FileSize()) + ")" },
            new[] { "Network use", $"Only the checks and alerts you set up, the two own-connection hosts above, and the Mintmark store for the licence and updates." },
        },
            (_, c) => c == 0 ? Kit.Dim : Kit.Fg, "Nothing to show yet.", null);
    }

    /// <summary>
    /// The order must match the pill values 0 to 2 given in the constructor.
    /// </summary>
    private static readonly string[] ThemeNames = { "system", "light", "dark" };

    // --- Start at sign-in ---------------------------------------------------

    // The notification area lives in the window, so the window is what starts.
    private static string RunCommand => "\"" + Environment.ProcessPath + "\" --tray";

    /// <summary>
    /// Returns true only when a string value named "Vigil" exists. Any registry error reads as off.
    /// </summary>
    private static bool AutostartOn()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey);
            return k?.GetValue("Vigil") is string;
        }
        catch { return false; }
    }

    /// <summary>
    /// CreateSubKey opens the key or creates it. Turning autostart off ignores a value that is
    /// already gone. Errors are only logged, and the checkbox keeps whatever state the user
    /// clicked.
    /// </summary>
    private static void SetAutostart(bool on)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey)!;
            if (on) k.SetValue("Vigil", RunCommand);
            else k.DeleteValue("Vigil", throwOnMissingValue: false);
        }
        catch (Exception ex) { Core.Log.Write("Autostart: " + ex.Message); }
    }

    // First time the window opens, turn on start-at-sign-in. After that the
    // user's choice is left alone, because the checkbox is where it is changed.
    public static void AutostartFirstRun()
    {
        try
        {
            // When Paths.Scratch is set, the method leaves the registry untouched.
            if (Paths.Scratch) return;
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Vigil")!;
            // The AutostartSet value under Software\Vigil records that the first-run step has
            // already happened.
            if (k.GetValue("AutostartSet") != null)
            {
                if (AutostartOn()) SetAutostart(true);   // rewrite an existing entry with the current path
                return;
            }
            // The marker is written before SetAutostart runs, and SetAutostart catches its own
            // errors. A failed first attempt is therefore not retried on later runs, because
            // AutostartOn then reports off.
            k.SetValue("AutostartSet", 1, RegistryValueKind.DWord);
            SetAutostart(true);
        }
        catch (Exception ex) { Core.Log.Write("Autostart: " + ex.Message); }
    }
}
