/*
 * Shows the licence state, lets the user activate, check or deactivate a key, and offers app
 * updates, all through the shared Licensing object and its Client. The constructor builds the
 * controls once, wires each button to an action, and subscribes Render to Licensing.Changed, so
 * the status card redraws whenever Licensing raises that event. Each network action goes through
 * Busy, which allows one at a time, shows the outcome in the note line through Say, and passes any
 * new status to Licensing.Set. The update offer lives in Licensing.PendingUpdate, which
 * CheckUpdate fills, ShowPendingUpdate displays and Install uses.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Vigil.Core;

namespace Vigil.Ui;

using Mint.Client;   // LicenceStatus, ActivationResult, UpdateInfo… come from the mint-client library

/// <summary>
/// Where the licence is managed: the status, the key box, the buttons, and the updates panel. The text on
/// screen changes with the licence state.
/// </summary>
public sealed class LicencePage : PageBase
{
    /// <summary>
    /// Render rewrites these three on every pass, while _note is written only by Say and cleared by
    /// Shown, so a result message survives a later Render.
    /// </summary>
    private readonly TextBlock _state = Kit.T("", 24, bold: true);
    private readonly TextBlock _message = Kit.T("", 13.5, wrap: true);
    private readonly TextBlock _detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly TextBox _key;
    private readonly Button _activate, _buy, _check, _deactivate, _manage;
    private readonly StackPanel _keyPanel, _ownerPanel;
    private readonly TextBlock _updateText;
    private readonly Button _updateCheck, _install;
    /// <summary>
    /// True only while a Busy action is running; the handlers and their continuations run on the UI
    /// thread, so a plain bool is enough to turn away a second click.
    /// </summary>
    private bool _busy;

    public override string Title => "Licence";

    public LicencePage()
    {
        // Letters typed into the key box are turned to upper case as they are entered.
        _key = new TextBox { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
        _activate = Btn("Activate");
        _buy = Btn("Buy a licence");
        _check = Btn("Check licence now");
        _deactivate = Btn("Deactivate this PC");
        _manage = Btn("Manage licence online");
        _updateText = Kit.T("", 13, wrap: true);
        _updateCheck = Btn("Check for updates");
        _install = Btn("Download and install");

        _key.Margin = new Thickness(0, 0, 10, 0);

        // Only one of these two panels is visible at a time: Render shows the key entry before a
        // licence exists and the owner buttons after.
        _keyPanel = Kit.Stack(12,
            Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, Kit.Dim, wrap: true),
            Line(_key, _activate, _buy));

        _ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

        _activate.Click += async (_, _) => await Activate();
        // Pressing Enter in the key box runs the same activation as the button, and Busy drops it
        // if one is already running.
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        // A one-column table filled once with fixed rows; nothing changes it after construction.
        var trialIncludes = new Table(("", 1.0, false));
        trialIncludes.SetRows(new[]
        {
            new[] { "Vigil keeps running after the 14-day trial: checks, alerts, incidents, reports and export" },
            new[] { "One PC, one payment, no subscription" },
            new[] { "Every version released in the following 12 months; the version you have keeps working after that" },
            new[] { "The monitors and history from the trial, carried straight on" },
        }, (_, _) => Kit.Fg, empty: "Nothing to show yet.");

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail), 16),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note), 16),
            Kit.Titled("What a licence includes", Kit.Stack(12,
                trialIncludes,
                Kit.T("Vigil is free to try for 14 days with every feature. After that it needs a licence: without one it stops "
                    + "checking and alerting and shows only a trial-ended screen. Monitors and history stay on this PC, checking resumes "
                    + "once a key is entered, and the time in between shows as a gap, not as downtime.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

        _updateText.Text = $"You have version {Licensing.Version}.";
        // The install button stays hidden until an update is pending; ShowPendingUpdate reveals it
        // and CheckUpdate hides it again.
        _install.Visibility = Visibility.Collapsed;

        // Render is also called directly here, so the page is filled in before Licensing first
        // raises Changed.
        Licensing.Changed += Render;
        Render();
    }

    public override void Shown()
    {
        // Clearing the note on each visit stops a result from an earlier visit from reappearing.
        _note.Text = "";
        Render();
        // Puts back any update already held in Licensing.PendingUpdate, so an earlier offer is
        // shown again.
        ShowPendingUpdate();
    }

    /// <summary>What the licence is, what it allows, and which panel to show.</summary>
    private void Render()
    {
        // The status is read once so the label, colour, message and panels all describe the same
        // state.
        LicenceStatus s = Licensing.Status;

        _state.Text = Licensing.ShortLabel(s);
        // A valid licence is shown in Kit.Good, any other state that can still run (such as a
        // trial) in Kit.Accent, and a stopped state in Kit.Watch.
        _state.Foreground = s.State == LicenceState.Valid ? Kit.Good : s.CanRun ? Kit.Accent : Kit.Watch;

        _message.Text = s.State switch
        {
            LicenceState.Trial => "Everything works during the trial. When it ends, Vigil stops until a licence key is entered.",
            LicenceState.TrialEnded => "The trial has ended, so Vigil has stopped: it is not checking anything or sending alerts. " +
                "Enter a licence key to start it again. Monitors and history are kept.",
            LicenceState.Valid => s.Message,
            _ => $"{s.Message} Vigil has stopped until this is sorted out; everything recorded so far is kept.",
        };

        var lines = new List<string>();
        // Coverage lines appear only when a licence exists; a missing OfflineUntil means no
        // offline limit.
        if (s.Licence is { } licence)
        {
            lines.Add($"Covers versions released until {licence.UpdatesUntil:d MMM yyyy}.");
            lines.Add(licence.OfflineUntil is { } offlineUntil
                ? $"Works without reaching the licence server until {offlineUntil.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        if (s.LicenceFileRejected) lines.Add("A licence file on this PC was not genuine and was ignored.");

        _detail.Text = string.Join(" ", lines);
        // The detail line is hidden when there is no licence and no rejected file, because the
        // list is then empty.
        _detail.Visibility = lines.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // You enter the key before you have one; once you have one you are shown what it covers, and the
        // button to move it to another PC.
        bool hasKey = s.Licence is not null;
        _keyPanel.Visibility = hasKey ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = hasKey ? Visibility.Visible : Visibility.Collapsed;
        // The note keeps whatever Say last set and is shown only when that text is not empty.
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Say(string text, bool problem = false)
    {
        _note.Text = text;
        // Results are coloured Kit.Good and problems Kit.Bad; an empty text hides the line
        // entirely.
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    private static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

    private static StackPanel Line(params UIElement[] kids)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var k in kids)
        {
            // Elements that are not FrameworkElements are added without vertical centring.
            if (k is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(k);
        }
        return row;
    }

    private static void Open(string url)
    {
        try
        {
            // With shell execute the URL opens in the default browser; the returned process may be
            // null and is disposed at once, since it is not needed.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            // A failure is only logged, and the user sees no message.
            Log.Write("Open link: " + ex.Message);
        }
    }

    // ---- actions ----------------------------------------------------------

    /// <summary>
    /// Runs an action, keeping the window from starting a second one while the first is still waiting
    /// on the network.
    /// </summary>
    private async Task Busy(Func<Task> action)
    {
        // A second request while one is running is dropped, not queued.
        if (_busy) return;
        _busy = true;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while the user sees only its message.
            Log.Write("Licence action: " + ex);
            Say("Something went wrong: " + ex.Message, problem: true);
        }
        finally
        {
            // Resetting in finally means a failed action never leaves the page unable to run
            // another.
            _busy = false;
        }
    }

    private Task Activate() => Busy(async () =>
    {
        // Surrounding spaces are trimmed, so a key of only spaces counts as empty.
        var key = _key.Text.Trim();
        if (key == "")
        {
            Say("Enter your licence key first.", problem: true);
            return;
        }

        // The old note is cleared before the network call, so a stale result is not shown while
        // waiting.
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);
        // On failure the key stays in the box, so the user can correct it and try again.
        if (result.Success) _key.Clear();
        // The returned status is applied whether activation succeeded or not.
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, problem: !result.Success);
    });

    /// <summary>Confirms the licence with the server now, rather than on its usual schedule.</summary>
    private Task Check() => Busy(async () =>
    {
        var result = await Licensing.Client.RefreshAsync(force: true);
        Licensing.Set(result.Status);
        // Any other outcome leaves the note as it was.
        switch (result.Outcome)
        {
            case CheckOutcome.Fresh: Say("Confirmed with the licence server just now."); break;
            case CheckOutcome.Unreachable: Say("The licence server could not be reached, so nothing changed.", problem: true); break;
            case CheckOutcome.Rejected: Say(result.Status.Message, problem: true); break;
        }
    });

    /// <summary>Asks the server to free this PC's seat, so the licence can be used somewhere else.</summary>
    private Task Deactivate() => Busy(async () =>
    {
        // The dialog is shown inside Busy, so other actions are turned away while it is open.
        var confirmed = MessageBox.Show(Window.GetWindow(this),
            "Deactivate this PC so the licence can be used on another one?",
            "Vigil", MessageBoxButton.OKCancel);
        if (confirmed != MessageBoxResult.OK) return;

        var done = await Licensing.Client.DeactivateAsync();
        // Licensing is reloaded and its status reapplied whether or not the server call succeeded.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(done ? "This PC is deactivated. The licence can now be used on another PC."
                 : "The licence server could not be reached, so this PC is still activated.", problem: !done);
    });

    private void ShowPendingUpdate()
    {
        if (Licensing.PendingUpdate is { } u)
        {
            // Size is in bytes, so 5242880 shows as 5.0 MB; TrimEnd drops the trailing newline
            // when Notes is empty.
            _updateText.Text = $"Version {u.Version} is available ({u.Size / (1024.0 * 1024.0):0.0} MB). You have {Licensing.Version}.\n{u.Notes}".TrimEnd();
            _install.Visibility = Visibility.Visible;
        }
    }

    private Task CheckUpdate() => Busy(async () =>
    {
        // The old offer is withdrawn before checking, so a failed check never leaves a stale
        // update available for install.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;

        try
        {
            UpdateCheck check = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = check.Update;

            if (check.Update is not null)
            {
                ShowPendingUpdate();
                return;
            }

            // When not entitled, the message names the latest version and the renewal URL and says
            // the installed version keeps working.
            _updateText.Text = check.Entitled
                ? "You have the latest version (" + Licensing.Version + ")."
                : $"Version {check.LatestVersion} is out, but your licence's update period has ended. " +
                  $"Renew at {check.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
        }
        catch (UpdateVerificationException ex)
        {
            // The file was not what was signed: never offer it for install.
            _updateText.Text = ex.Message;
        }
        catch (MintUnreachableException)
        {
            // The offer was already cleared above, so the install button stays hidden after this
            // failure.
            _updateText.Text = "The update server could not be reached.";
        }
    });

    private Task Install() => Busy(async () =>
    {
        var update = Licensing.PendingUpdate;
        // Nothing happens unless a checked update is pending.
        if (update is null) return;

        try
        {
            // Progress posts to the UI thread that created it, so the text can be set directly; a
            // report of 0.375 shows as 38%.
            var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
            var path = await Licensing.Client.DownloadUpdateAsync(update, progress);

            _updateText.Text = "Verified. Windows will ask for permission to install it.";
            // The installer runs elevated with silent, no-message-box, no-restart switches.
            Licensing.Client.LaunchInstaller(path, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART", elevated: true);

            // Stop the background monitor too, otherwise it keeps the files the installer is about to replace.
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException ex)
        {
            // A download that fails verification is reported with the library's own message and is
            // not launched.
            _updateText.Text = ex.Message;
        }
        catch (MintUnreachableException)
        {
            _updateText.Text = "The update could not be downloaded. Nothing was installed.";
        }
        catch (Win32Exception)
        {
            // Starting the installer failed, for example when the elevation prompt is declined, so
            // the app stays running.
            _updateText.Text = "The installer was not allowed to start. Nothing was installed.";
        }
    });
}
