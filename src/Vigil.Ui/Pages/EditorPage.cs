/*
 * Edits one monitor through a single shared Mon object, `_m`, and the selected kind index,
 * `_kind`. Load copies a stored monitor, or a fresh one, into the controls, and it must run before
 * the page is shown. Picking a kind pill updates `_kind`, and ShowKind then hides the sections
 * that do not apply. Save checks the inputs and writes them back into the same `_m`. It then
 * stores the monitor, refreshes the app and opens the saved monitor.
 */
using System.Windows;
using System.Windows.Controls;
using Vigil.Core;

namespace Vigil.Ui;

/// Adds a monitor or edits one: every field the checker, the engine and the alerts read, with those
/// that only matter to one kind of check shown for that kind.
public sealed class EditorPage : PageBase
{
    /// <summary>
    /// The order matches the pill values 0 to 3 given in the constructor, and `_kind` indexes this
    /// array, so the two must change together.
    /// </summary>
    static readonly string[] Kinds = ["http", "ping", "tcp", "dns"];
    /// <summary>
    /// The method picker's values are indexes into this array, and Save reads the method back as
    /// `Methods[_method.Value]`.
    /// </summary>
    static readonly string[] Methods = ["GET", "HEAD", "POST", "PUT", "PATCH", "DELETE"];
    /// <summary>
    /// These are preset intervals in seconds; Load adds the monitor's own interval when it is not
    /// among them.
    /// </summary>
    static readonly int[] Intervals = [30, 60, 120, 300, 600, 900, 1800, 3600];

    public Action? Back;
    /// <summary>
    /// Save writes into this same object, so its Id survives the edit, and an Id of 0 makes the
    /// title read "Add monitor".
    /// </summary>
    Mon _m = new();
    int _kind;

    readonly TextBox _name = Kit.Input(300), _group = Kit.Input(200), _target = Kit.Input(420), _port = Kit.Input(90),
        _timeout = Kit.Input(90), _slow = Kit.Input(90), _expect = Kit.Input(170), _contains = Kit.Input(260), _notContains = Kit.Input(260),
        _expectValue = Kit.Input(260), _dnsServer = Kit.Input(200), _reminder = Kit.Input(90), _headers = Kit.Multi(70), _body = Kit.Multi(90);
    readonly Picker _every = new(160), _method = new(120), _record = new(120);
    readonly CheckBox _redirects = Kit.Check("Follow redirects"), _toast = Kit.Check("Windows notification"),
        _sound = Kit.Check("Alarm sound, until it is acknowledged"), _email = Kit.Check("Email"), _webhook = Kit.Check("Webhooks");
    readonly StackPanel _kinds, _targetField, _portField;
    readonly Border _web, _dns;
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Good, wrap: true);

    public override string Title => _m.Id == 0 ? "Add monitor" : "Edit " + _m.Name;

    public EditorPage()
    {
        // Each pick stores the pill value in `_kind` and re-runs ShowKind, so the visible sections
        // always follow the selection.
        _kinds = Kit.Pills([("Website or API", 0), ("Ping", 1), ("Port", 2), ("DNS", 3)], 0, v => { _kind = v; ShowKind(); });
        _method.SetOptions(Methods.Select((x, i) => (x, (long)i)));
        // The record picker's values are indexes into `Checker.RecordTypes`, which is how Save
        // reads the record type back.
        _record.SetOptions(Checker.RecordTypes.Select((x, i) => (x, (long)i)));
        _targetField = Kit.Field("Address", _target);
        _portField = Kit.Field("Port", _port);

        _web = Kit.Titled("Request and answer", Kit.Stack(14,
            Kit.Line2(Kit.Field("Method", _method), Kit.Field("Expected status codes", _expect, "Empty: 200-399")),
            Kit.Line2(Kit.Field("Text that must appear", _contains), Kit.Field("Text that must not appear", _notContains)),
            _redirects,
            Kit.Field("Headers", _headers, "One a line, written Name: value. Kept encrypted on this PC and never exported."),
            Kit.Field("Request body", _body, "Sent with POST, PUT and PATCH. Kept encrypted on this PC and never exported.")));
        _dns = Kit.Titled("Name lookup", Kit.Line2(Kit.Field("Record type", _record), Kit.Field("Expected value (optional)", _expectValue),
            Kit.Field("Name server (optional, address:port)", _dnsServer)));

        Content = Kit.Stack(14,
            Kit.Titled("What to check", Kit.Stack(14, _kinds, Kit.Line2(Kit.Field("Name", _name), Kit.Field("Group (optional)", _group)), Kit.Line2(_targetField, _portField))),
            Kit.Titled("Schedule", Kit.Line2(Kit.Field("Check every", _every), Kit.Field("Timeout (seconds)", _timeout), Kit.Field("Slow above (ms, 0 for never)", _slow))),
            _web,
            _dns,
            Kit.Titled("Alerts", Kit.Stack(10, _toast, _sound, _email, _webhook, Kit.Field("Remind every (minutes, 0 for never) while it stays down", _reminder))),
            Kit.Bar(Kit.Btn("Save", Save), _note, Kit.Btn("Cancel", () => Back?.Invoke(), true)));
    }

    /// The monitor to edit, or a new one for 0.
    public void Load(long id)
    {
        // When the id is 0, or the lookup returns null, a new Mon is edited instead.
        _m = (id == 0 ? null : App.Data.Monitor(id, editable: true)) ?? new Mon();
        // A kind that is not in Kinds gives -1, and clamping turns that into 0, which is "http".
        _kind = Math.Max(0, Array.IndexOf(Kinds, _m.Kind));
        Kit.SetPill(_kinds, _kind);
        _name.Text = _m.Name; _group.Text = _m.Group; _target.Text = _m.Target;
        _port.Text = _m.Port > 0 ? _m.Port.ToString() : "";
        // A monitor checked every 45 seconds gets the list 30, 45, 60, and so on, so its own
        // interval is both offered and selected.
        _every.SetOptions(Intervals.Append(_m.IntervalSec).Distinct().Order().Select(s => (Fmt.Every(s), (long)s)), _m.IntervalSec);
        // Milliseconds become seconds, so 2500 shows as "2.5" and 10000 as "10".
        _timeout.Text = (_m.TimeoutMs / 1000.0).ToString("0.#");
        _slow.Text = _m.SlowMs.ToString();
        // Unknown methods fall back to index 0, GET; the record type on the next lines does the
        // same with index 0.
        _method.Select(Math.Max(0, Array.IndexOf(Methods, _m.Method.Trim().ToUpperInvariant())));
        _expect.Text = _m.Expect; _contains.Text = _m.Contains; _notContains.Text = _m.NotContains;
        _redirects.IsChecked = _m.FollowRedirects;
        // Each header is written in the same "Name: value" form that Save parses back.
        _headers.Text = string.Join("\n", _m.Headers.Select(h => h.Name + ": " + h.Value));
        _body.Text = _m.Body;
        _record.Select(Math.Max(0, Array.IndexOf(Checker.RecordTypes, _m.RecordType.ToUpperInvariant())));
        _expectValue.Text = _m.ExpectValue; _dnsServer.Text = _m.DnsServer;
        _toast.IsChecked = _m.Toast; _sound.IsChecked = _m.Sound; _email.IsChecked = _m.Email; _webhook.IsChecked = _m.Webhook;
        _reminder.Text = _m.ReminderMin.ToString();
        _note.Text = "";
        ShowKind();
    }

    void ShowKind()
    {
        var kind = Kinds[_kind];
        ((TextBlock)_targetField.Children[0]).Text = kind switch { "http" => "Address, like https://example.com/health", "dns" => "Name to look up", _ => "Host name or address" };
        // Hidden sections keep their values, and Save still stores most of them, such as the
        // method and the expected codes.
        _portField.SetHidden(kind != "tcp");
        _web.SetHidden(kind != "http");
        _dns.SetHidden(kind != "dns");
    }

    /// Says what the checker would refuse instead of saving it; otherwise saves and shows the monitor.
    void Save()
    {
        var kind = Kinds[_kind];
        int port = 0, slow = 0, reminder = 0;
        double timeout = 0;
        var headers = new List<Header>();
        string? problem = null;
        // Headers are parsed only for http, so saving any other kind stores an empty list. Blank
        // lines are dropped, and trimming removes stray carriage returns.
        foreach (var line in (kind == "http" ? _headers.Text : "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // `c > 0` requires a non-empty name, and the split is at the first colon, so
            // "Authorization: a:b" keeps "a:b" as its value.
            var c = line.IndexOf(':');
            if (c > 0) headers.Add(new Header { Name = line[..c].Trim(), Value = line[(c + 1)..].Trim() });
            else problem ??= $"\"{line}\" is not a header. Write each one as Name: value, on its own line.";
        }
        if (_name.Text.Trim() == "") problem = "Give the monitor a name.";
        else if (_target.Text.Trim() == "") problem = "Enter what to check.";
        else if (kind == "tcp" && (!int.TryParse(_port.Text.Trim(), out port) || port is < 1 or > 65535)) problem = "The port is a number from 1 to 65535.";
        else if (kind == "http" && _expect.Text.Trim() != "" && !Checker.ValidRange(_expect.Text)) problem = "Expected status codes are written like 200-299, 301, with codes from 100 to 599.";
        else if (!double.TryParse(_timeout.Text.Trim(), out timeout) || timeout is < 1 or > 120) problem = "The timeout is a number of seconds from 1 to 120.";
        else if (!int.TryParse(_slow.Text.Trim(), out slow) || slow < 0) problem = "Slow above is a number of milliseconds, or 0.";
        else if (!int.TryParse(_reminder.Text.Trim(), out reminder) || reminder < 0) problem = "The reminder is a number of minutes, or 0.";
        // When there is a problem, nothing has been written to `_m` yet, so the loaded monitor
        // stays unchanged.
        if (problem != null) { Kit.Say(_note, problem, true); return; }

        _m.Kind = kind;
        _m.Name = _name.Text.Trim(); _m.Group = _group.Text.Trim(); _m.Target = _target.Text.Trim(); _m.Port = port;
        // The cast truncates, so a timeout of 2.5 seconds becomes 2500 ms and 1.0005 seconds
        // becomes 1000 ms.
        _m.IntervalSec = (int)_every.Value; _m.TimeoutMs = (int)(timeout * 1000); _m.SlowMs = slow;
        _m.Method = Methods[_method.Value]; _m.Expect = _expect.Text.Trim(); _m.Contains = _contains.Text.Trim(); _m.NotContains = _notContains.Text.Trim();
        _m.FollowRedirects = _redirects.IsChecked == true;
        _m.Headers = headers;
        _m.Body = kind == "http" ? _body.Text.Trim() : "";
        _m.RecordType = Checker.RecordTypes[_record.Value]; _m.ExpectValue = _expectValue.Text.Trim(); _m.DnsServer = _dnsServer.Text.Trim();
        _m.Toast = _toast.IsChecked == true; _m.Sound = _sound.IsChecked == true; _m.Email = _email.IsChecked == true; _m.Webhook = _webhook.IsChecked == true;
        _m.ReminderMin = reminder;
        // The returned id is what gets opened, which for a new monitor is the id just assigned.
        var id = App.Data.SaveMonitor(_m);
        App.Refresh();
        Kit.OpenMonitor?.Invoke(id);
    }
}
