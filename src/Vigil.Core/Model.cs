/*
 * Defines the shared data shapes: status codes and their labels, monitors and their live state,
 * check results and stored rows, uptime tallies, incidents, gaps, maintenance windows, settings,
 * alerts, and the records the checker and dashboard exchange. Most logic here is small derived
 * properties: display strings, percentages, durations and alert text. Monitor states reuse the
 * check status numbers, so one set of values flows from a check to a monitor's state and its
 * label.
 */
using System.Text.Json.Serialization;

namespace Vigil.Core;

/// The status of a check and of a monitor: the one set of numbers every part reads.
public static class Status
{
    /// <summary>
    /// These values are stored and compared as plain ints, so changing one changes the meaning of
    /// saved statuses.
    /// </summary>
    public const int Up = 0, Slow = 1, Down = 2, Unknown = 3;   // 3: not checked

    /// <summary>
    /// Any value outside 0 to 2, not only Unknown, reads as "Not checked".
    /// </summary>
    public static string Name(int status) => status switch { Up => "Up", Slow => "Slow", Down => "Down", _ => "Not checked" };
}

public static class Kind
{
    /// <summary>
    /// An unrecognised kind is shown as its raw string, not hidden.
    /// </summary>
    public static string Name(string kind) => kind switch { "http" => "Website", "ping" => "Ping", "tcp" => "Port", "dns" => "DNS", _ => kind };
}

public sealed class Header
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
}

/// One thing Vigil checks. Headers and Body can carry credentials, so they stay out of its JSON and
/// are kept encrypted with the secrets.
public sealed class Mon
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Group { get; set; } = "";
    public string Kind { get; set; } = "http";
    public string Target { get; set; } = "";
    public int Port { get; set; }
    public int IntervalSec { get; set; } = 60;
    public int TimeoutMs { get; set; } = 10000;
    public int SlowMs { get; set; }
    public string Method { get; set; } = "GET";
    public string Expect { get; set; } = "";
    public string Contains { get; set; } = "";
    public string NotContains { get; set; } = "";
    public bool FollowRedirects { get; set; } = true;
    public string RecordType { get; set; } = "A";
    public string ExpectValue { get; set; } = "";
    public string DnsServer { get; set; } = "";
    public bool Paused { get; set; }
    public bool Toast { get; set; } = true;
    public bool Sound { get; set; }
    public bool Email { get; set; }
    public bool Webhook { get; set; }
    public int ReminderMin { get; set; }
    [JsonIgnore] public List<Header> Headers { get; set; } = [];
    [JsonIgnore] public string Body { get; set; } = "";

    /// The target as a person reads it.
    [JsonIgnore]
    public string Where => Kind switch
    {
        "tcp" => Target.Contains(':') && !Target.StartsWith('[') ? $"[{Target}]:{Port}" : $"{Target}:{Port}",
        "dns" => $"{Target} ({RecordType.ToUpperInvariant()})",
        _ => Target,
    };
}

/// Where a monitor stands now, kept between runs.
public sealed class MState
{
    /// <summary>
    /// Aliases of the Status numbers, so a monitor's Unhealthy is the same value as a check's Slow.
    /// </summary>
    public const int Up = Core.Status.Up, Unhealthy = Core.Status.Slow, Down = Core.Status.Down, Unknown = Core.Status.Unknown;

    public long MonitorId { get; set; }
    /// <summary>
    /// Starts as Unknown until a first check sets it.
    /// </summary>
    public int Status { get; set; } = Unknown;
    public long Since { get; set; }
    public long LastTs { get; set; }
    /// <summary>
    /// NaN, and CertDays of -1, mean no value yet rather than zero.
    /// </summary>
    public double LastMs { get; set; } = double.NaN;
    public string Reason { get; set; } = "";
    public int Code { get; set; }
    public int CertDays { get; set; } = -1;
    public long IncidentId { get; set; }
    public bool IncidentMaint { get; set; }
}

public sealed class CheckResult
{
    public long Ts;
    public int Status;
    public string Reason = "", Phase = "", CertError = "";
    /// <summary>
    /// NaN marks a timing the check did not measure; Export writes such a value as an empty field.
    /// </summary>
    public double Ms = double.NaN, Dns = double.NaN, Conn = double.NaN, Tls = double.NaN, Ttfb = double.NaN, Loss;
    /// <summary>
    /// Tries starts at 1, so a check with no retries still counts its one attempt.
    /// </summary>
    public int Code, CertDays = -1, Tries = 1;
    public bool OwnOffline;
}

/// One check as the history keeps it.
public sealed class CheckRow
{
    public long MonitorId, Ts;
    public int Status, Code, Tries;
    public double Ms, Dns, Conn, Tls, Ttfb;
    public string Reason = "";
    public bool Maint;
}

public sealed class SeriesPoint
{
    public long Ts;
    public double Ms, Max, Dns = double.NaN, Conn = double.NaN, Tls = double.NaN, Ttfb = double.NaN;
    public int Down;
}

/// Checks counted over a window. Failed checks inside maintenance windows are left out of Pct.
public sealed class Uptime
{
    public long Counted, Down, Slow, MaintDown, MsCount;
    public double MsSum, MsMax = double.NaN;
    public double AvgMs => MsCount == 0 ? double.NaN : MsSum / MsCount;
    /// <summary>
    /// A failed check counts against Pct only through Down, so 200 counted with 1 down gives 99.5;
    /// with nothing counted both Pct and AvgMs are NaN.
    /// </summary>
    public double Pct => Counted == 0 ? double.NaN : (Counted - Down) * 100.0 / Counted;

    /// <summary>
    /// Merges another window's counts into this one, such as days into a longer range.
    /// </summary>
    public void Add(Uptime o)
    {
        Counted += o.Counted; Down += o.Down; Slow += o.Slow; MaintDown += o.MaintDown;
        MsSum += o.MsSum; MsCount += o.MsCount;
        // A NaN on this side takes the other's maximum; a NaN on the other side fails the
        // comparison and leaves this one unchanged.
        if (double.IsNaN(MsMax) || o.MsMax > MsMax) MsMax = o.MsMax;
    }
}

public sealed class DayStat
{
    public DateTime Day;
    public Uptime U = new();
}

public sealed class Incident
{
    public long Id, MonitorId, Start;
    public long? End;
    public string Reason = "", Note = "";
    public bool Maint, OpenEnded;

    /// <summary>
    /// An incident still open runs to now: Start 1000, no End, now 1600 gives 600; a negative span
    /// is clamped to 0.
    /// </summary>
    public long Duration(long now) => Math.Max(0, (End ?? now) - Start);
}

/// Time Vigil was not watching: never downtime.
public sealed class Gap
{
    public long Start;
    public long? End;
    public string Reason = "";

    /// <summary>
    /// Any reason other than the three known ones gets the plain "Not watching." text.
    /// </summary>
    public static string Describe(string reason) => reason switch
    {
        "off" => "Not watching: this PC was off or asleep, or Vigil was not running.",
        "offline" => "Not watching: this PC's own connection was down.",
        "licence" => "Not watching: Vigil had no licence or trial.",
        _ => "Not watching.",
    };
}

public sealed class Maint
{
    public long Id, MonitorId, Start, End;
    public string Note = "";
}

public sealed class Hook
{
    /// <summary>
    /// Each new Hook is given its own 32-digit hex id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Format { get; set; } = "generic";
    public string ChatId { get; set; } = "";
    public bool Enabled { get; set; } = true;
}

public sealed class Settings
{
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public bool SmtpTls { get; set; } = true;
    public string SmtpUser { get; set; } = "";
    public string MailFrom { get; set; } = "";
    public string MailTo { get; set; } = "";
    public List<Hook> Hooks { get; set; } = [];
    public string Theme { get; set; } = "system";
    /// <summary>
    /// Each probe is a host:port pair, kept as one string.
    /// </summary>
    public string Probe1 { get; set; } = "1.1.1.1:443";
    public string Probe2 { get; set; } = "8.8.8.8:443";
}

/// A notification or alarm for the tray, written by whichever process checks.
public sealed class AlertRow
{
    public long Id, Ts, MonitorId, IncidentId;
    public string Kind = "", Title = "", Message = "";
    public bool Toast, Sound;
}

/// What an alert says, whichever way it is sent: down, up, reminder, or test (which has no monitor).
public sealed class AlertEvent
{
    public string Kind = "";
    public Mon M = new();
    public string Reason = "";
    public long Start, End, Now;

    /// <summary>
    /// Any kind other than down, up or reminder gets the test title and line.
    /// </summary>
    public string Title => Kind switch
    {
        "down" => $"{M.Name} is down",
        "up" => $"{M.Name} is up again",
        "reminder" => $"{M.Name} is still down",
        _ => "Test alert from Vigil",
    };

    public string Line => Kind switch
    {
        "down" => Reason,
        "up" => $"Down for {Fmt.Span(End - Start)}: {Reason}",
        "reminder" => $"Down for {Fmt.Span(Now - Start)}: {Reason}",
        _ => "If you can read this, alerts from Vigil reach you.",
    };

    /// <summary>
    /// Only a kind of exactly "test" gets the short body; the Ended line appears only when End is
    /// above 0.
    /// </summary>
    public string Body => Kind == "test"
        ? $"{Line}\n\nSent by Vigil on {Environment.MachineName}."
        : $"{Title}\n{Line}\n\n{Core.Kind.Name(M.Kind)}: {Notifier.SafeTarget(M)}\nStarted: {Fmt.When(Start)}"
          + (End > 0 ? $"\nEnded: {Fmt.When(End)}" : "") + $"\n\nSent by Vigil on {Environment.MachineName}.";
}

/// The checker's heartbeat, read by the dashboard and by a second checker.
public sealed class Snapshot
{
    public long Ts { get; set; }
    public string Mode { get; set; } = "";
    public int Pid { get; set; }
    public string Machine { get; set; } = "";
    public bool Online { get; set; } = true;
    public long OfflineSince { get; set; }
    public bool Allowed { get; set; }
    public long Started { get; set; }
}

/// The licence's name and the Unix time until which checking is allowed; 0 when it may not run.
public sealed class LicenceGate
{
    public string State { get; set; } = "";
    public long ValidUntil { get; set; }
}

public sealed class CheckRequest
{
    public long MonitorId { get; set; }
    public long Ts { get; set; }
}
