using System.Collections.Concurrent;
using System.Text.Json;

namespace Vigil.Core;

/// The checking engine. It runs either as the Vigil service, which checks while nobody is logged in,
/// or inside the dashboard, driven by the same tests and the same database; the dashboard's checker
/// steps aside as soon as the service is alive.
///
/// PAUSES trust only the laptop's own clock, and only ever stretch time. If the wall clock jumps
/// FORWARD past what this loop expected, the PC slept or was switched off or Vigil was not running:
/// the next checks are staggered from the moment it came back and the time is recorded as a gap,
/// not as downtime. A jump BACK is not treated as a pause. The highest the clock has been is
/// remembered, though: when the licence runs on trial time the engine uses it rather than what the
/// clock reads now, so winding the clock back cannot buy checking and alerts back after the trial
/// has expired.
///
/// MONITORING stops without a valid licence or trial, and resumes when one is entered, so years
/// of downtime can never become alerts inherited after years without a licence.
///
/// INTERNET monitors stop while this PCs own connection is down, because they would all fail and
/// alert about a fault that is on this machine. The gap is recorded instead, and they are checked
/// again the moment the connection is back.
public sealed class Engine(string mode)
{
    /// <summary>
    /// A new failure is tried up to three times in all, at least 4 s apart, before it counts.
    /// </summary>
    public const int RetryDelayMs = 4000;
    public const int Retries = 2;
    /// <summary>
    /// Times are in seconds except TickMs: a 500 ms loop, at most eight checks in flight, and a
    /// silence over 120 s treated as time away.
    /// </summary>
    const int MaxRunning = 8, TickMs = 500, AwayAfter = 120;
    const int Down = Status.Down, Unknown = Status.Unknown;

    Db _db = null!;
    readonly string _mode = mode;
    readonly Dictionary<long, Slot> _slots = [];
    /// <summary>
    /// Worker tasks only enqueue; results are applied on the loop thread, which alone touches slot
    /// state.
    /// </summary>
    readonly ConcurrentQueue<(Slot s, int gen, CheckResult r)> _done = [];
    Settings _cfg = new();
    List<Maint> _maint = [];
    CancellationToken _ct;
    long _rev = -1, _lastTick, _lastBeat, _minute, _hour, _started, _lastRequest, _serviceSeenAt;
    int _running, _ticks;
    bool _serviceAlive;
    bool _offline;
    long _offlineGap, _offlineSince, _nextProbe;
    Task<bool>? _probe;
    LicenceGate? _gate;
    int _gateChecks;
    bool _stopped;
    long _licenceGap;
    long _clockHigh;

    public void Run(CancellationToken ct)
    {
        _ct = ct;
        try
        {
            _db = new Db();
            // A dashboard checker does not start at all while the service is alive.
            if (_mode != "service" && ServiceAlive(Fmt.Now)) return;
            Start();
            while (!ct.IsCancellationRequested)
            {
                // One failing tick is logged and the loop carries on; only false ends it.
                try { if (!Tick()) break; }
                catch (Exception ex) { Log.Write("Tick: " + ex); }
                // WaitOne returns true when the token is cancelled, so stopping does not wait out
                // the tick.
                if (ct.WaitHandle.WaitOne(TickMs)) break;
            }
        }
        catch (Exception ex) { Log.Write("Checker stopped: " + ex); }
        finally { _db?.Dispose(); }
    }

    void Start()
    {
        var now = Fmt.Now;
        var was = _db.GetState<Snapshot>("live")?.Ts ?? 0;
        // A checker that was killed without stopping leaves open gaps, which would stretch for
        // days and hide every incident inside them from the history. Close them where the
        // previous checker last said it was alive.
        _db.CloseStaleGaps(was > 0 ? Math.Min(was, now) : now);
        Reload(now);
        if (was > 0 && now - was > AwayAfter) Away(was, now);
        _started = _lastTick = _lastRequest = now;
        // Taken from now, so the first tick does not roll up or purge.
        _minute = now / Fmt.Min;
        _hour = now / Fmt.Hour;
        Log.Write($"Checker started ({_mode}), {_slots.Count} monitor{(_slots.Count == 1 ? "" : "s")}.");
    }

    /// Cheap, and re-read at most every few seconds, so a manual window can hand over mid-run.
    bool ServiceAlive(long now)
    {
        // Re-read at most every 3 s; the service counts as alive while its heartbeat is under 20 s
        // old, about four 5 s beats.
        if (now - _serviceSeenAt < 3) return _serviceAlive;
        _serviceSeenAt = now;
        var snap = _db.GetState<Snapshot>("live");
        return _serviceAlive = snap != null && snap.Mode == "service" && snap.Pid != Environment.ProcessId && now - snap.Ts < 20;
    }

    /// False means quit: a checker inside the window handed over to the service.
    bool Tick()
    {
        var now = Fmt.Now;
        _ticks++;
        if (_mode != "service" && ServiceAlive(now))
        {
            Log.Write("The Vigil service is checking; the checker inside the dashboard stopped.");
            return false;
        }

        // Checked before results are applied, so the gap is recorded and state reset first.
        if (now - _lastTick > AwayAfter) Away(_lastTick, now);
        _lastTick = now;

        while (_done.TryDequeue(out var done)) Apply(done.s, done.gen, done.r, now);

        var allowed = Allowed(now);
        // The heartbeat goes on while unlicensed, so the dashboard can show why nothing is
        // checked.
        if (now - _lastBeat >= 5) Beat(now, allowed);
        if (!allowed) return true;

        if (_db.Rev != _rev) Reload(now);
        // Requests are read every second tick, about once a second.
        if (_ticks % 2 == 0) Requests();
        if (_offline) ProbeBack(now);
        Launch(now);

        if (now / Fmt.Min != _minute)
        {
            _minute = now / Fmt.Min;
            _db.Rollup(now);
            // Saved at most once a minute, and only ever raised.
            if (now > _clockHigh) _db.SetNumber("clock_high", _clockHigh = now);
            if (now / Fmt.Hour != _hour) { _hour = now / Fmt.Hour; _db.Purge(now); }
        }
        return true;
    }

    void Beat(long now, bool allowed)
    {
        _lastBeat = now;
        _db.SetState("live", new Snapshot { Ts = now, Mode = _mode, Pid = Environment.ProcessId, Machine = Environment.MachineName,
            Online = !_offline, OfflineSince = _offline ? _offlineSince : 0, Allowed = allowed, Started = _started });
    }

    /// Licensing decides whether monitoring defends you. When a state stops it CLOSES everything:
    /// the open incidents, the saved per-monitor state, the open gaps, so years of downtime can
    /// never become alerts the moment a licence is later entered.
    bool Allowed(long now)
    {
        // The gate is re-read every sixth call, about every 3 s; the clock high is read once, when
        // not yet known.
        if (_gateChecks++ % 6 == 0)
        {
            _gate = _db.GetState<LicenceGate>("licence_gate");
            if (_clockHigh == 0) _clockHigh = _db.GetNumber("clock_high");
        }

        if (_gate == null) return false;        // no read yet: do nothing
        // E.g. clock high 1000, clock wound back to 900, trial valid until 950: 1000 is not below
        // 950, so it stays stopped.
        var licensed = (_gate.State == "Trial" ? Math.Max(now, _clockHigh) : now) < _gate.ValidUntil;

        // Equal values mean the state just changed; repeated calls in the same state do nothing.
        if (licensed == _stopped)
        {
            _stopped = !licensed;
            if (licensed)
            {
                Log.Write("Licence in order: checking.");
                _db.CloseGap(_licenceGap, now);
                Stagger(now, _ => true);
            }
            else
            {
                Log.Write("No licence or trial: checking and alerts stopped.");
                _licenceGap = _db.OpenGap(now, "licence");
                StopWatching(now, _ => true);
                // No offline gap should run over the whole unlicensed spell either.
                if (_offline) { _db.CloseGap(_offlineGap, now); _offline = false; }
            }
        }
        return licensed;
    }

    void Reload(long now)
    {
        _rev = _db.Rev;
        _cfg = _db.LoadSettings();
        _maint = _db.Maintenance();
        var states = _db.MStates();
        var seen = new HashSet<long>();
        foreach (var m in _db.Monitors(true))
        {
            seen.Add(m.Id);
            // Headers and Body are left out of Mon's JSON, so they are added to the signature on
            // their own.
            var sig = JsonSerializer.Serialize(m) + JsonSerializer.Serialize(m.Headers) + m.Body;
            if (!_slots.TryGetValue(m.Id, out var s))
            {
                var had = states.TryGetValue(m.Id, out var ms);
                // A monitor with saved state waits 1 to 30 s, spread by how many slots exist; a
                // brand-new one is due at once.
                _slots[m.Id] = s = new Slot { S = ms ?? new MState { MonitorId = m.Id, Since = now }, Due = had ? now + 1 + _slots.Count % 30 : now };
            }
            else if (s.Sig != sig)
            {
                // Any check already running for the old settings is then dropped by Apply.
                s.Gen++;
                // A changed address or port is a new target, so it is checked at once.
                var moved = s.M.Kind != m.Kind || s.M.Target != m.Target || s.M.Port != m.Port;
                if (m.Paused && !s.M.Paused) StopWatching(now, x => ReferenceEquals(x, s));
                if (moved || (s.M.Paused && !m.Paused)) s.Due = now;
                else if (s.M.IntervalSec != m.IntervalSec) s.Due = Math.Min(s.Due, NextDue(m, now));
            }
            s.M = m;
            s.Sig = sig;
            s.Local = Net.IsLocal(m);
        }
        // Copied first, as the dictionary cannot change while it is enumerated; results still
        // running for a removed slot are dropped by Apply.
        foreach (var id in _slots.Keys.Where(id => !seen.Contains(id)).ToList())
            _slots.Remove(id);
    }

    /// Next time per the user's own rhythm for this monitor, aligned to the clock and spread by
    /// monitor so a host's monitors do not all land in the same second.
    static long NextDue(Mon m, long after)
    {
        // Never more often than every 30 s.
        long every = Math.Max(30, m.IntervalSec);
        // Fractional golden-ratio offset, e.g. Id 1 every 60 s gives 37.
        var offset = (long)(m.Id * 0.6180339887498949 % 1 * every);
        var n = offset + ((after - offset) / every + 1) * every;
        // E.g. every 60, offset 37, after 150: next 157 is under 30 s away, so 217; after 100 it
        // stays 157.
        return n - after < every / 2 ? n + every : n;
    }

    void Stagger(long now, Func<Slot, bool> which)
    {
        var n = 0;
        foreach (var s in _slots.Values.Where(which).OrderBy(s => s.M.Id))
            s.Due = now + 1 + Math.Min(n++ * 2, s.M.IntervalSec);
    }

    void StopWatching(long at, Func<Slot, bool> which)
    {
        foreach (var s in _slots.Values.Where(which))
        {
            if (s.S.IncidentId != 0) _db.CloseIncident(s.S.IncidentId, at, true);
            // Slots already unknown with no incident are not written again.
            if (s.S.IncidentId == 0 && s.S.Status == Unknown) continue;
            s.S.IncidentId = 0; s.S.IncidentMaint = false;
            s.S.Status = Unknown; s.S.Reason = ""; s.S.Since = at;
            // CertDays is left alone: a certificate that stops being checked does not stop expiring.
            _db.SetMState(s.S);
        }
    }

    void Away(long from, long to)
    {
        _db.AddGap(from, to, "off");
        _db.CloseStaleGaps(from);         // anything still open from an earlier crash
        // Internet monitors are restaggered below with the rest.
        _offline = false;
        // Nothing is marked down and nothing is alerted: the checks that came due while the PC
        // was off the network never ran at all.
        StopWatching(from, _ => true);
        Stagger(to, _ => true);
        Log.Write($"Not watching for {Fmt.Span(to - from)} (PC off or asleep, or Vigil not running): recorded as a gap, not as downtime.");
    }

    void Requests()
    {
        var req = _db.GetState<CheckRequest>("check_request");
        // Each request is acted on once, by its timestamp; requests older than this run are
        // ignored.
        if (req == null || req.Ts <= _lastRequest) return;
        _lastRequest = req.Ts;
        // Due 0 makes it the first pick in Launch.
        if (_slots.TryGetValue(req.MonitorId, out var s) && !s.M.Paused) s.Due = 0;      // now
    }

    void GoOffline(long since, long now)
    {
        // Only the first blamed failure opens a gap; later ones change nothing.
        if (_offline) return;
        _offline = true;
        _offlineSince = since;
        _offlineGap = _db.OpenGap(since, "offline");
        // Internet monitors cannot be trusted while this PC has no internet at all: everything
        // they depend on between here and there fails, and every one of them would alert at once,
        // about a fault on this PC rather than a fault in anything they watch. They do not run at
        // all while it is down, and the time from the moment the PC went offline belongs to the
        // gap recorded above, not to an incident.
        StopWatching(since, s => !s.Local);
        // The connection is probed every 15 s.
        _nextProbe = now + 15;
        // An immediate heartbeat, so the dashboard shows offline without waiting for the next
        // beat.
        Beat(now, true);
        Log.Write("This PC's own connection is down: internet monitors are not checked, and nothing is counted as downtime or alerted, until it is back.");
    }

    /// Ask the internet once in a while whether this PC's connection is back. Local checks carry
    /// on regardless.
    void ProbeBack(long now)
    {
        if (_probe == null)
        {
            if (now < _nextProbe) return;
            var cfg = _cfg;
            // The settings are captured, so a reload during the probe does not change the probe.
            _probe = Task.Run(() => Net.Online(cfg, _ct, true));
            return;
        }
        if (!_probe.IsCompleted) return;
        // A faulted or cancelled probe counts as still offline.
        var online = _probe.Status == TaskStatus.RanToCompletion && _probe.Result;
        _probe = null;
        _nextProbe = now + 15;
        if (!online) return;

        _offline = false;
        _db.CloseGap(_offlineGap, now);
        Stagger(now, s => !s.Local);
        Beat(now, true);
        Log.Write($"This PC's connection is back after {Fmt.Span(now - _offlineSince)}: checking again.");
    }

    void Launch(long now)
    {
        if (_running >= MaxRunning) return;
        // Internet targets wait their turn while this PC has no connection: they would all fail.
        var s = _slots.Values.Where(x => !x.Running && !x.M.Paused && x.Due <= now && (x.Local || !_offline)).MinBy(x => x.Due);
        if (s == null) return;

        s.Running = true;
        _running++;
        var gen = s.Gen;                      // a mutation during the check must not colour this result
        var m = s.M;                          // a snapshot: the live row can be edited mid-check
        var wasDown = s.S.Status == Down;
        var local = s.Local;
        var cfg = _cfg;
        _ = Task.Run(async () =>
        {
            CheckResult result;
            try { result = await CheckWithRetries(m, wasDown, local, cfg); }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { result = new CheckResult { Ts = Fmt.Now, Status = Down, Reason = "The check itself failed: " + ex.Message }; }
            _done.Enqueue((s, gen, result));
        });
    }

    /// A monitor that just went down is checked again a few seconds later before anything is
    /// believed or alerted, so one dropped packet cannot open an incident. Recoveries still pay
    /// for their own check: a false alarm that ends quickly is the commonest and the most ignored.
    async Task<CheckResult> CheckWithRetries(Mon m, bool wasDown, bool local, Settings cfg)
    {
        var r = await Checker.RunAsync(m, _ct);
        // Only a fresh failure is retried; a monitor already down reports each failure as it
        // comes.
        if (r.Status == Down && !wasDown)
        {
            var first = r.Ts;
            var firstReason = r.Reason;
            for (var i = 0; i < Retries && r.Status == Down; i++)
            {
                await Task.Delay(RetryDelayMs, _ct);
                r = await Checker.RunAsync(m, _ct);
                // Counts attempts: 2 for the first retry, 3 for the second.
                r.Tries = i + 2;
            }
            r.Ts = first;                     // incident start and history dot are the first failure
            if (r.Status != Down && r.Reason == "")
                r.Reason = $"Answered on attempt {r.Tries}. First attempt: {firstReason}";
        }

        // Only an internet monitor can blame this PC's own connection, and only when the
        // connection check says it is down: a local monitor does not depend on the internet.
        var blamed = r.Status == Down && !local;
        // Asked only for a failed internet check, so a healthy run costs no connectivity check.
        if (blamed) blamed = !await Net.Online(cfg, _ct, false);
        if (blamed) r.OwnOffline = true;
        return r;
    }

    bool InMaintenance(long monitorId, long ts)
        => _maint.Any(w => (w.MonitorId == 0 || w.MonitorId == monitorId) && ts >= w.Start && ts < w.End);

    /// Everything that has to happen when a check lands, including when it lands after Pause.
    void Apply(Slot s, int gen, CheckResult r, long now)
    {
        s.Running = false;
        // Freed before the checks below, so a dropped result still releases its place among the
        // eight.
        _running--;
        // The next one is counted from when this one FINISHED, so a slow target still pauses
        // between checks the way the user asked, and a very slow one cannot overlap itself.
        s.Due = NextDue(s.M, now);

        // Dropped when the slot was removed or replaced, its settings changed, it was paused, or
        // the licence stopped checking.
        if (!_slots.TryGetValue(s.M.Id, out var live) || !ReferenceEquals(live, s) || s.Gen != gen || s.M.Paused || _stopped) return;

        // The gap starts at the failed check, which is not recorded.
        if (r.OwnOffline) { GoOffline(r.Ts, now); return; }
        // A failure of an internet monitor that was already running when the connection dropped is not counted.
        if (_offline && !s.Local && r.Status == Down) return;

        var m = s.M;
        var st = s.S;
        // Maintenance is judged at the time the result lands, not the time of the first failure.
        var maint = r.Status == Down && InMaintenance(m.Id, now);
        _db.InsertCheck(m.Id, r, maint);
        // Since moves only when the status changes.
        if (st.Status != r.Status) st.Since = r.Ts;
        st.Status = r.Status; st.LastTs = now; st.LastMs = r.Ms; st.Reason = r.Reason; st.Code = r.Code;
        // A failure with no certificate reading keeps the last known days.
        if (r.CertDays >= 0 || r.Status != Down) st.CertDays = r.CertDays;   // keep the last reading

        if (r.Status == Down)
        {
            // A maintenance window that ends while the downtime goes on closes its own incident,
            // and a regular one that alerts is opened in its place.
            if (st.IncidentId != 0 && st.IncidentMaint && !maint) { _db.CloseIncident(st.IncidentId, r.Ts, false); st.IncidentId = 0; }
            if (st.IncidentId == 0)
            {
                st.IncidentId = _db.OpenIncident(m.Id, r.Ts, r.Reason, maint);
                st.IncidentMaint = maint;
                // A reminder that nobody acted on restarts from the time the downtime BEGAN, not
                // from the failure that happened to come next.
                s.RemindAt = now + m.ReminderMin * Fmt.Min;
                // Incidents inside maintenance are opened but never alerted.
                if (!maint) Raise("down", s, r.Reason, r.Ts, 0, now);
                Log.Write($"Incident opened: {m.Name}: {r.Reason}" + (maint ? " (inside a maintenance window: not alerted, not counted)" : ""));
            }
            else if (!maint && m.ReminderMin > 0 && now >= s.RemindAt)
            {
                s.RemindAt = now + m.ReminderMin * Fmt.Min;
                // The incident's start when it can still be read, otherwise when the status last
                // changed.
                Raise("reminder", s, r.Reason, _db.Incident(st.IncidentId)?.Start ?? st.Since, 0, now);
            }
        }
        else if (st.IncidentId != 0)
        {
            var inc = _db.Incident(st.IncidentId);
            _db.CloseIncident(st.IncidentId, r.Ts, false);
            // An up alert only follows an incident that alerted, and only if it can still be read.
            if (inc != null && !st.IncidentMaint) Raise("up", s, inc.Reason, inc.Start, r.Ts, now);
            st.IncidentId = 0; st.IncidentMaint = false;
            Log.Write($"Incident closed: {m.Name}, down for {Fmt.Span(r.Ts - (inc?.Start ?? r.Ts))}.");
        }
        _db.SetMState(st);
    }

    void Raise(string kind, Slot s, string reason, long start, long end, long now)
    {
        var ev = new AlertEvent { Kind = kind, M = s.M, Reason = reason, Start = start, End = end, Now = now };
        // A tray row only when toast or sound is wanted; sound only for down.
        if (s.M.Toast || s.M.Sound)
        {
            _db.AddAlert(new AlertRow { Ts = now, MonitorId = s.M.Id, IncidentId = s.S.IncidentId, Kind = kind,
                Title = ev.Title, Message = ev.Line, Toast = s.M.Toast, Sound = s.M.Sound && kind == "down" });
        }
        Notifier.Dispatch(_db, ev);
    }

    sealed class Slot
    {
        public Mon M = new();
        public MState S = new();
        public long Due, RemindAt;
        public bool Running;
        public string Sig = "";
        public bool Local;
        public int Gen;
    }
}
