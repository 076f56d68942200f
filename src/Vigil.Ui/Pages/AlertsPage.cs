/*
 * Edits the alert channels: the SMTP email fields, test buttons for the desktop notification and
 * alarm, and a list of webhook cards. Shown reloads every field from App.Data each time the page
 * appears, so unsaved edits are dropped. Plain settings go through LoadSettings and SaveSettings,
 * while the SMTP password and each webhook address are kept apart as secrets under "smtp_password"
 * and "hook:" plus the hook id. The test actions save first and then send on a worker thread, with
 * a busy flag that ignores clicks while a send is running. HookEditor cards report their removal
 * back to the page, which shows a placeholder line once the list is empty.
 */
using System.Windows;
using System.Windows.Controls;
using Vigil.Core;

namespace Vigil.Ui;

public sealed class AlertsPage : PageBase
{
    public override string Title => "Alerts";

    readonly TextBox _host = Kit.Input(260);
    readonly TextBox _port = Kit.Input(70);
    readonly TextBox _user = Kit.Input(260);
    readonly TextBox _from = Kit.Input(260);
    readonly TextBox _to = Kit.Input(360);
    /// <summary>
    /// Made by Secret rather than Kit.Input, because a password needs a PasswordBox.
    /// </summary>
    readonly PasswordBox _password = Secret(260);
    readonly CheckBox _tls = Kit.Check("Encrypt the connection (STARTTLS)");
    readonly TextBlock _mailNote = Kit.T("", 12.5, Kit.Good);
    readonly TextBlock _passwordHint = Kit.T("", 11.5, Kit.Faint);
    readonly TextBlock _toastNote = Kit.T("", 12.5, Kit.Good);

    /// <summary>
    /// Builds a left-aligned password box of the given width with its own padding and font size. It
    /// is static so the field initialiser above can call it.
    /// </summary>
    internal static PasswordBox Secret(double width)
    {
        var box = new PasswordBox
        {
            Width = width,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Padding = new System.Windows.Thickness(6, 5, 6, 5),
            FontSize = 13,
            BorderThickness = new System.Windows.Thickness(1)
        };

        // Bound to theme colours, so it recolours with the rest when switched.
        box.SetResourceReference(Control.BackgroundProperty, "Input");
        box.SetResourceReference(Control.ForegroundProperty, "Fg");
        box.SetResourceReference(Control.BorderBrushProperty, "Line");
        box.SetResourceReference(PasswordBox.CaretBrushProperty, "Fg");

        return box;
    }
    /// <summary>
    /// Holds either the HookEditor cards or a single "No webhooks yet." TextBlock. AddHook and
    /// NoHooks both depend on that shape.
    /// </summary>
    readonly StackPanel _hooks = new();

    /// <summary>
    /// True while a test email is being sent, so a second click returns at once instead of starting
    /// another send.
    /// </summary>
    bool _busy;

    public AlertsPage()
    {
        var toast = Kit.Btn("Send test notification", () =>
        {
            App.TestToast();
            Kit.Say(_toastNote, "Sent. It appears beside the clock; if it does not, check that notifications are allowed for Vigil in Windows' settings and that Do not disturb is off.", false);
        }, true);

        var alarm = Kit.Btn("Play test alarm", () =>
        {
            App.TestAlarm(true);
            // The note only confirms the request. The alarm keeps playing until Stop calls
            // TestAlarm(false).
            Kit.Say(_toastNote, "Playing. It loops until you press Stop, exactly as a real alarm loops until you acknowledge it.", false);
        }, true);

        var stop = Kit.Btn("Stop", () => { App.TestAlarm(false); _toastNote.Text = ""; }, true);

        // The bool from SaveMail is discarded here, because SaveMail already reports its result in
        // _mailNote.
        var save = Kit.Btn("Save", () => SaveMail());
        var test = Kit.Btn("Send test email", async () => await TestMail(), true);
        var hook = Kit.Btn("Add webhook", AddHook, true);

        Content = Kit.Stack(14,
            Kit.Titled("How alerts work",
                Kit.T("Vigil alerts when a monitor goes down, when it recovers (with how long it was down) and, if you ask for it on the monitor, again every so many minutes while it stays down. A monitor is only called down after three failed checks in a row, a few seconds apart, and never while this PC's own connection is down. Each monitor chooses its own channels: open the monitor, choose Edit, and tick the ones it should use. This page sets the channels up.", 12.5, Kit.Dim)),

            Kit.Titled("Windows notification and alarm sound",
                Kit.Stack(12,
                    Kit.T("Notifications and the alarm are delivered by this window's icon in the notification area, so they need you to be signed in with Vigil running there. Email and webhooks are sent by the background service and work when nobody is signed in. The alarm, if a monitor has it switched on, loops until you acknowledge it here or from the icon's menu.", 12.5, Kit.Dim),
                    Kit.Line2(toast, alarm, stop),
                    _toastNote)),

            Kit.Titled("Email",
                Kit.Stack(14,
                    Kit.Line2(Kit.Field("SMTP server", _host), Kit.Field("Port", _port)),
                    _tls,
                    Kit.Line2(Kit.Field("User name (leave empty if the server needs none)", _user), Kit.Field("Password", _password)),
                    _passwordHint,
                    Kit.Line2(Kit.Field("From address", _from), Kit.Field("Send alerts to (several: separate with commas)", _to)),
                    Kit.T("Port 587 with encryption on suits most providers. Servers that only accept an encrypted connection from the first byte (port 465) are not supported. The password is stored encrypted with Windows' own data protection, readable only on this PC; it is never shown again, written to the log or included in an export.", 11.5, Kit.Faint),
                    Kit.Line2(save, test),
                    _mailNote)),

            Kit.Titled("Webhooks",
                Kit.Stack(12,
                    Kit.T("A webhook is a web address Vigil sends a small message to. Slack, Discord and Telegram each give you such an address for a channel or a bot; \"Generic\" sends plain JSON to any address of your own. Addresses are stored encrypted, like the email password, and never shown again.", 12.5, Kit.Dim),
                    _hooks,
                    hook)));
    }

    /// <summary>
    /// Runs each time the page is shown, so it overwrites anything typed but not saved.
    /// </summary>
    public override void Shown()
    {
        var s = App.Data.LoadSettings();

        _host.Text = s.SmtpHost;
        _port.Text = s.SmtpPort.ToString();
        _tls.IsChecked = s.SmtpTls;
        _user.Text = s.SmtpUser;
        _from.Text = s.MailFrom;
        _to.Text = s.MailTo;
        // The stored password is never read back into the box. The hint below only says whether
        // one exists.
        _password.Clear();
        _mailNote.Text = _toastNote.Text = "";

        ShowPasswordHint();

        // Rebuilds the cards from the stored hooks, so unsaved new cards from an earlier visit are
        // gone.
        _hooks.Children.Clear();

        foreach (var h in s.Hooks)
            _hooks.Children.Add(new HookEditor(h, this));

        NoHooks();
    }

    /// <summary>
    /// Asks only whether the secret exists, never for its value.
    /// </summary>
    void ShowPasswordHint() => _passwordHint.Text = App.Data.HasSecret("smtp_password")
        ? "A password is saved. Leave the box empty to keep it, or type a new one to replace it."
        : "No password is saved.";

    void NoHooks()
    {
        if (_hooks.Children.Count is 0)
            _hooks.Children.Add(Kit.T("No webhooks yet.", 12.5, Kit.Faint, false, false));
    }

    /// <summary>
    /// Checks the port before anything else. "587" passes, while "0", "70000" or "abc" show the
    /// note, focus the box and return false, and then nothing is saved.
    /// </summary>
    bool SaveMail()
    {
        if (!int.TryParse(_port.Text.Trim(), out var port) || port is < 1 or > 65535)
        {
            Kit.Say(_mailNote, $"\"{_port.Text}\" is not a port number. Most servers use 587.", true);
            _port.Focus();
            return false;
        }

        // Loads the whole stored settings and overwrites only the mail fields, so hooks and other
        // settings are written back unchanged.
        var s = App.Data.LoadSettings();

        s.SmtpHost = _host.Text.Trim();
        s.SmtpPort = port;
        s.SmtpTls = _tls.IsChecked == true;
        s.SmtpUser = _user.Text.Trim();
        s.MailFrom = _from.Text.Trim();
        s.MailTo = _to.Text.Trim();
        App.Data.SaveSettings(s);

        // A typed password replaces the old one; an empty box leaves it alone, so
        // changing the port or the sender does not mean retyping anything.
        if (_password.Password.Length > 0)
            App.Data.SetSecret("smtp_password", _password.Password);
        else if (s.SmtpUser is "")
            App.Data.SetSecret("smtp_password", null);

        // The typed password is cleared once stored, and the hint is refreshed to match the new
        // state.
        _password.Clear();
        ShowPasswordHint();

        Kit.Say(_mailNote, "Saved.");
        return true;
    }

    /// <summary>
    /// Saves first, so the test sends with what is on screen. It does nothing if a send is running
    /// or if the port is invalid.
    /// </summary>
    async Task TestMail()
    {
        if (_busy || !SaveMail())
            return;

        _busy = true;
        // Set directly instead of through Kit.Say, to show a neutral progress line.
        _mailNote.Foreground = Kit.Dim;
        _mailNote.Text = "Sending a test email…";

        try
        {
            // Notifier.Email runs on the thread pool so the window stays responsive. Its result is
            // an error message, or null on success.
            var error = await Task.Run(() => Notifier.Email(App.Data, new AlertEvent { Kind = "test" }));

            // A null error gives the success text. The third argument marks the note as an error
            // only when a message came back.
            Kit.Say(_mailNote, error ?? $"Sent to {_to.Text.Trim()}. If it does not arrive, look in the spam folder.", error != null);
        }
        finally
        {
            // Reset in finally, so a throwing send does not leave the button dead.
            _busy = false;
        }
    }

    void AddHook()
    {
        // Removes the placeholder only when it is the lone child, so existing cards are never
        // cleared.
        if (_hooks.Children.Count is 1 && _hooks.Children[0] is TextBlock)
            _hooks.Children.Clear();

        // The new card is marked IsNew so Remove can discard it without asking.
        _hooks.Children.Add(new HookEditor(new Hook { Name = "" }, this) { IsNew = true });
    }

    /// <summary>
    /// Called by a card after it has deleted its hook from settings. It restores the placeholder if
    /// this was the last card.
    /// </summary>
    internal void Removed(HookEditor editor)
    {
        _hooks.Children.Remove(editor);
        NoHooks();
    }

    // One webhook's card: name, format, address and the switch.
    internal sealed class HookEditor : Border
    {
        /// <summary>
        /// The Picker values 0 to 3 are indexes into this array, so its order must match the
        /// options given in the constructor.
        /// </summary>
        static readonly string[] Formats = ["generic", "slack", "discord", "telegram"];

        /// <summary>
        /// This same object is changed by Save and stored back into the settings list.
        /// </summary>
        readonly Hook _hook;
        readonly AlertsPage _page;
        readonly TextBox _name = Kit.Input(200), _url = Kit.Input(420), _chat = Kit.Input(160);
        readonly Picker _format = new(150);
        readonly CheckBox _on = Kit.Check("Use this webhook");
        readonly TextBlock _note = Kit.T("", 12.5, Kit.Good);
        readonly TextBlock _hint = Kit.T("", 11.5, Kit.Faint);
        readonly StackPanel _chatField;
        bool _busy;
        /// <summary>
        /// True until the card is first saved. Remove skips the confirmation while it is set.
        /// </summary>
        public bool IsNew;

        public HookEditor(Hook hook, AlertsPage page)
        {
            _hook = hook;
            _page = page;

            Background = Kit.Panel2;
            CornerRadius = new System.Windows.CornerRadius(8);
            Padding = new System.Windows.Thickness(14);
            Margin = new System.Windows.Thickness(0, 0, 0, 10);

            _name.Text = hook.Name;
            _chat.Text = hook.ChatId;
            _on.IsChecked = hook.Enabled;

            _format.SetOptions(
                new[] { ("Generic JSON", 0L), ("Slack", 1L), ("Discord", 2L), ("Telegram", 3L) },
                Array.IndexOf(Formats, hook.Format));

            // Picking another format reruns Hint, which shows or hides the chat id and changes the
            // help text.
            _format.Picked += _ => Hint();

            _chatField = Kit.Field("Telegram chat id", _chat);

            var save = Kit.Btn("Save", () => Save());
            var test = Kit.Btn("Send test", async () => await Test(), true);
            var remove = Kit.Btn("Remove", Remove, true);

            Child = Kit.Stack(12,
                Kit.Line2(Kit.Field("Name", _name), Kit.Field("Format", _format), _chatField),
                Kit.Field("Address", _url),
                _hint,
                _on,
                Kit.Line2(save, test, remove),
                _note);

            // Sets the first chat field visibility and hint for the stored format.
            Hint();
        }

        void Hint()
        {
            var f = Formats[_format.Value];

            // Telegram posts into a chat the bot has been added to, and needs that id too.
            _chatField.Visibility = f == "telegram" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            // The address secret is keyed by hook id, so the hint can say whether an address is
            // already stored.
            var has = App.Data.HasSecret("hook:" + _hook.Id);

            _hint.Text = (has ? "An address is saved. Leave the box empty to keep it, or paste a new one to replace it. " : "Paste the address here. ") +
                f switch
                {
                    "slack"    => "Slack: the \"Incoming Webhook\" address of a channel, starting https://hooks.slack.com/services/…",
                    "discord"  => "Discord: Channel settings, Integrations, Webhooks, Copy Webhook URL.",
                    "telegram" => "Telegram: the bot's token from BotFather (or the whole https://api.telegram.org/bot…/sendMessage address), plus the id of the chat to post in.",
                    _          => "Vigil sends a POST with a JSON body: event, monitor, target, reason, started, ended, duration_seconds and a ready-made line of text."
                };
        }

        /// <summary>
        /// Checks run in order: name, address presence, address shape, Telegram chat id. The first
        /// failure shows a note, focuses its box and returns false before anything is stored.
        /// </summary>
        bool Save()
        {
            var name = _name.Text.Trim();
            var addr = _url.Text.Trim();
            var form = Formats[_format.Value];

            if (name is "")
            {
                Kit.Say(_note, "Give the webhook a name, so the log can say where an alert went.", true);
                _name.Focus();
                return false;
            }

            // Editing leaves the address alone until one is typed, so no address is not an error here.
            if (addr is "" && !App.Data.HasSecret("hook:" + _hook.Id))
            {
                Kit.Say(_note, "Paste the webhook's address first.", true);
                _url.Focus();
                return false;
            }

            // Telegram's token alone is a token, not a web address.
            bool tokenOnly = form is "telegram" && !addr.Contains("://");

            if (addr is not "" && !tokenOnly && (!Uri.TryCreate(addr, UriKind.Absolute, out Uri? parsed) || parsed.Scheme is not "http" and not "https"))
            {
                Kit.Say(_note, "That is not a web address. It should start with https://", true);
                _url.Focus();
                return false;
            }

            if (form is "telegram" && _chat.Text.Trim() is "")
            {
                Kit.Say(_note, "Telegram needs the chat id as well.", true);
                _chat.Focus();
                return false;
            }

            // The hook object is changed only after every check has passed.
            _hook.Name = name;
            _hook.Format = form;
            _hook.ChatId = _chat.Text.Trim();
            _hook.Enabled = _on.IsChecked == true;

            var s = App.Data.LoadSettings();
            // Removing by id and then adding replaces an existing entry or appends a new one. An
            // edited hook therefore moves to the end of the list.
            s.Hooks.RemoveAll(h => h.Id == _hook.Id);
            s.Hooks.Add(_hook);
            App.Data.SaveSettings(s);

            // An empty address box keeps the stored address.
            if (addr != "")
                App.Data.SetSecret("hook:" + _hook.Id, addr);

            // The box is cleared so the address is not shown again, and Hint then reports that an
            // address is saved.
            _url.Clear();
            IsNew = false;
            Hint();

            Kit.Say(_note, "Saved.");
            return true;
        }

        /// <summary>
        /// Works like TestMail: it saves first and is guarded by this card's own busy flag.
        /// </summary>
        async Task Test()
        {
            if (_busy || !Save())
                return;

            _busy = true;
            _note.Foreground = Kit.Dim;
            _note.Text = "Sending a test message…";

            try
            {
                var error = await Task.Run(() => Notifier.Webhook(App.Data, _hook, new AlertEvent { Kind = "test" }));

                Kit.Say(_note, error ?? "Sent, and the other end accepted it.", error != null);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Asks for confirmation only for a saved card. For an unsaved one, RemoveAll finds no
        /// matching id and the null secret is set for an id that was never stored.
        /// </summary>
        void Remove()
        {
            if (!IsNew && MessageBox.Show(Window.GetWindow(this), $"Remove the webhook \"{_hook.Name}\" and its saved address?", "Vigil", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                return;

            var s = App.Data.LoadSettings();
            s.Hooks.RemoveAll(h => h.Id == _hook.Id);
            App.Data.SaveSettings(s);
            App.Data.SetSecret("hook:" + _hook.Id, null);

            _page.Removed(this);
        }
    }
}
