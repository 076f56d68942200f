using Mint.Client;

namespace Vigil.Core;

/// The licence this PC holds, read through the store's client library, and the gate the checker obeys.
public static class Licensing
{
    public static readonly LicenceClient Client = new(Paths.LicenceDir);
    public static readonly string Version = typeof(Licensing).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    public const string StoreUrl = "https://uptime-apps.example/p/vigil";
    public const string ManageUrl = "https://uptime-apps.example/account";

    static LicenceStatus _status = new(LicenceState.Unlicensed, "The licence has not been read yet.");
    static SynchronizationContext? _owner;

    /// A trial reads as ended once its end has passed, and Changed says so on the thread that last
    /// loaded or set the licence (the dashboard's), without waiting for the next Reload.
    public static LicenceStatus Status
    {
        get
        {
            if (_status is { State: LicenceState.Trial, TrialEnds: { } ends } && ends <= DateTimeOffset.UtcNow)
            {
                _status = new(LicenceState.TrialExpired, "The 14-day trial has ended.", ends);
                if (_owner != null) _owner.Post(_ => Changed?.Invoke(), null);
                else Changed?.Invoke();
            }
            return _status;
        }
        private set { _status = value; _owner = SynchronizationContext.Current; }
    }
    public static bool Full => Status.CanRun;
    public static UpdateInfo? PendingUpdate { get; set; }
    public static event Action? Changed;

    /// What this PC holds now. VIGIL_DEV_EXPIRED=1 reads as an ended trial.
    public static void Reload() => Status = Read(Client.Load());

    public static void Set(LicenceStatus status)
    {
        Status = Read(status);
        Changed?.Invoke();
    }

    static LicenceStatus Read(LicenceStatus status) =>
        Paths.DevExpired ? new(LicenceState.TrialExpired, "The 14-day trial has ended.", status.TrialEnds) : status;

    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Trial when s.TrialEnds is { } ends => $"Trial, {Math.Max(1, (int)Math.Ceiling((ends - DateTimeOffset.UtcNow).TotalDays))} days left",
        LicenceState.Trial => "Trial",
        LicenceState.TrialExpired => "Trial ended",
        LicenceState.Valid => "Licensed",
        _ => "Licence needed",
    };

    /// The state's name and the Unix time until which checking is allowed: 0 when it may not run.
    public static void WriteGate(Db db)
    {
        var s = Status;
        var until = !s.CanRun ? 0
            : s.State == LicenceState.Trial ? s.TrialEnds?.ToUnixTimeSeconds() ?? 0
            : s.Licence?.OfflineUntil?.ToUnixTimeSeconds() ?? long.MaxValue;
        db.SetState("licence_gate", new LicenceGate { State = s.State.ToString(), ValidUntil = until });
    }
}
