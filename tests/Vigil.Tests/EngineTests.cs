using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Vigil.Core;
using Xunit;

namespace Vigil.Tests;

/// The engine, the alerts and the history as the service joins them.
public class EngineTests
{
    [Fact]
    public async Task Service_starts_writes_the_gate_and_checks_the_stored_monitors()
    {
        using var s = new Scratch();
        using var web = new Web();
        var id = s.Db.SaveMonitor(new Mon { Name = "Site", Target = web.Url });
        var bin = AppContext.BaseDirectory.TrimEnd('/');
        var service = Path.GetFullPath(Path.Combine(bin, "../../../../../src/Vigil.Service/bin", Path.GetFileName(Path.GetDirectoryName(bin))!, "net10.0/Vigil.Service.dll"));
        var start = new ProcessStartInfo("dotnet", [service]) { RedirectStandardOutput = true };
        start.Environment["VIGIL_DATA_DIR"] = s.Dir;
        using var p = Process.Start(start)!;
        try
        {
            await Scratch.Until(() => s.Db.CountChecks(id, 0, Fmt.Now + 60, false) > 0, 30, "the service's first check");
            Assert.Equal(Status.Up, s.Db.MStates()[id].Status);
            var gate = s.Db.GetState<LicenceGate>("licence_gate")!;
            Assert.Equal("Trial", gate.State);
            Assert.True(gate.ValidUntil > Fmt.Now + 13 * 86400);
            Assert.Equal("service", s.Db.GetState<Snapshot>("live")!.Mode);
        }
        finally { p.Kill(); }
    }

    [Fact]
    public async Task A_monitor_saved_with_headers_and_a_body_is_checked_with_them()
    {
        using var s = new Scratch();
        using var web = new Web();
        var id = s.Db.SaveMonitor(new Mon { Name = "Api", Target = web.Url + "api", Method = "PUT", Body = "{\"on\":true}", Headers = [new() { Name = "Authorization", Value = "Bearer t0k" }] });
        Assert.Empty(s.Db.Monitor(id)!.Headers);                                                  // only the editable copy carries them
        using var engine = new Running(s.Db);
        await Scratch.Until(() => !web.Seen.IsEmpty, 10, "the check");
        var sent = web.Seen.Single();
        Assert.Equal(("PUT", "{\"on\":true}", "Bearer t0k"), (sent.Method, sent.Body, sent.Headers["Authorization"]));
    }

    [Fact]
    public async Task Incidents_open_after_retries_close_on_recovery_and_skip_maintenance()
    {
        using var s = new Scratch();
        using var web = new Web { Code = 500 };
        using var other = new Web { Code = 503 };
        var a = s.Db.SaveMonitor(new Mon { Name = "A", Target = web.Url });
        var b = s.Db.SaveMonitor(new Mon { Name = "B", Target = other.Url });
        s.Db.AddMaintenance(new Maint { MonitorId = b, Start = Fmt.Now - 60, End = Fmt.Now + 3600 });
        using var engine = new Running(s.Db);

        await Scratch.Until(() => s.Db.Incidents(0, 0, Fmt.Now).Count == 2, 30, "two incidents");
        var down = s.Db.Incidents(a, 0, Fmt.Now).Single();
        Assert.Equal(("Status 500 Internal Server Error", false, null), (down.Reason, down.Maint, down.End));
        Assert.Equal(3, s.Db.Checks(a, 0, Fmt.Now, true, 10).Single().Tries);
        Assert.True(s.Db.Incidents(b, 0, Fmt.Now).Single().Maint);
        Assert.Equal(1, s.Db.OpenIncidentCount());
        Assert.Equal(["down"], s.Db.TakeUnshownAlerts().Select(x => $"{x.Kind}").ToArray());   // B is not alerted
        var ub = s.Db.Uptime(b, 0, Fmt.Now);
        Assert.Equal((0L, 1L, double.NaN), (ub.Counted, ub.MaintDown, ub.Pct));                 // nor counted

        web.Code = 200;
        await Running.CheckNow(s.Db, a);
        await Scratch.Until(() => s.Db.Incident(down.Id)!.End != null, 15, "the recovery");
        Assert.False(s.Db.Incident(down.Id)!.OpenEnded);
        Assert.Equal("A is up again", s.Db.TakeUnshownAlerts().Single().Title);

        var paused = s.Db.Monitor(b, editable: true)!;
        paused.Paused = true;
        s.Db.SaveMonitor(paused);
        await Scratch.Until(() => s.Db.Incidents(b, 0, Fmt.Now).Single().End != null, 10, "the paused monitor's incident to close");
        Assert.True(s.Db.Incidents(b, 0, Fmt.Now).Single().OpenEnded);                          // its end was not seen
    }

    [Fact]
    public async Task A_failure_that_answers_on_retry_opens_no_incident()
    {
        using var s = new Scratch();
        using var web = new Web { Code = 500 };
        var id = s.Db.SaveMonitor(new Mon { Name = "Blip", Target = web.Url });
        using var engine = new Running(s.Db);
        await Scratch.Until(() => web.Seen.Count == 1, 10, "the first attempt");
        web.Code = 200;
        await Scratch.Until(() => s.Db.CountChecks(id, 0, Fmt.Now, false) == 1, 15, "the check to land");
        var check = s.Db.Checks(id, 0, Fmt.Now, false, 1).Single();
        Assert.Equal((Status.Up, 2), (check.Status, check.Tries));
        Assert.StartsWith("Answered on attempt 2. First attempt: Status 500", check.Reason);
        Assert.Empty(s.Db.Incidents(id, 0, Fmt.Now));
    }

    [Fact]
    public async Task Alerts_go_by_email_and_every_webhook_on_down_reminder_and_up()
    {
        using var s = new Scratch();
        using var site = new Web { Code = 500 };
        using var hooks = new Web();
        using var smtp = new Smtp();
        var cfg = s.Db.LoadSettings();
        (cfg.SmtpHost, cfg.SmtpPort, cfg.SmtpTls, cfg.MailFrom, cfg.MailTo) = ("127.0.0.1", smtp.Port, false, "vigil@pc.test", "me@pc.test");
        foreach (var format in new[] { "generic", "slack", "discord", "telegram" })
        {
            var h = new Hook { Name = format, Format = format, ChatId = "42" };
            cfg.Hooks.Add(h);
            s.Db.SetSecret("hook:" + h.Id, hooks.Url + format);
        }
        s.Db.SaveSettings(cfg);
        var id = s.Db.SaveMonitor(new Mon { Name = "Shop", Target = site.Url, Email = true, Webhook = true, Sound = true, ReminderMin = 1 });
        using var engine = new Running(s.Db);

        await Scratch.Until(() => smtp.Messages.Count == 1 && hooks.Seen.Count == 4, 30, "the down alerts");
        Assert.Single(s.Db.Sounding());
        await Task.Delay(TimeSpan.FromSeconds(60));         // the reminder is due a minute after the incident opened
        await Running.CheckNow(s.Db, id);
        await Scratch.Until(() => smtp.Messages.Count == 2 && hooks.Seen.Count == 8, 30, "the reminders");
        site.Code = 200;
        await Running.CheckNow(s.Db, id);
        await Scratch.Until(() => smtp.Messages.Count == 3 && hooks.Seen.Count == 12, 30, "the recovery alerts");

        var subjects = smtp.Messages.Select(m => m.Split('\n').First(l => l.StartsWith("Subject:")).Trim()).ToArray();
        Assert.Equal(["Subject: [Vigil] Shop is down", "Subject: [Vigil] Shop is still down", "Subject: [Vigil] Shop is up again"], subjects);
        var sent = hooks.Seen.ToLookup(x => x.Path, x => JsonDocument.Parse(x.Body).RootElement);
        Assert.Equal(["down", "reminder", "up"], sent["/generic"].Select(j => j.GetProperty("kind").GetString()).ToArray());
        Assert.All(sent["/slack"], j => Assert.Contains("Shop", j.GetProperty("text").GetString()));
        Assert.All(sent["/discord"], j => Assert.Contains("Shop", j.GetProperty("content").GetString()));
        Assert.All(sent["/telegram"], j => Assert.Equal("42", j.GetProperty("chat_id").GetString()));

        Assert.Equal(["down", "reminder", "up"], s.Db.TakeUnshownAlerts().Select(x => x.Kind).ToArray());
        Assert.Empty(s.Db.TakeUnshownAlerts());
        s.Db.Acknowledge();
        Assert.Empty(s.Db.Sounding());
    }

    [Fact]
    public async Task Own_connection_down_pauses_internet_monitors_and_records_an_offline_gap()
    {
        using var s = new Scratch();
        var probe = Scratch.FreePort();
        var cfg = s.Db.LoadSettings();
        (cfg.Probe1, cfg.Probe2) = ($"127.0.0.1:{probe}", $"127.0.0.1:{Scratch.FreePort()}");
        s.Db.SaveSettings(cfg);
        // An address Vigil counts as the internet that still only reaches this machine.
        var id = s.Db.SaveMonitor(new Mon { Name = "Far", Kind = "tcp", Target = "0.0.0.0", Port = Scratch.FreePort() });
        Assert.False(Net.IsLocal(s.Db.Monitor(id)!));
        using var engine = new Running(s.Db);

        await Scratch.Until(() => s.Db.Gaps(0, Fmt.Now).Any(g => g.Reason == "offline"), 30, "the offline gap");
        Assert.False(s.Db.GetState<Snapshot>("live")!.Online);
        Assert.Empty(s.Db.Incidents(id, 0, Fmt.Now));
        Assert.Equal(0, s.Db.CountChecks(id, 0, Fmt.Now, false));

        var back = new TcpListener(IPAddress.Loopback, probe);
        back.Start();
        try { await Scratch.Until(() => s.Db.Gaps(0, Fmt.Now).Single().End != null, 30, "the connection to come back"); }
        finally { back.Stop(); }
    }

    [Fact]
    public async Task An_ended_trial_stops_checking_records_a_licence_gap_and_closes_incidents()
    {
        using var s = new Scratch();
        using var web = new Web { Code = 500 };
        var id = s.Db.SaveMonitor(new Mon { Name = "A", Target = web.Url });
        using var engine = new Running(s.Db);
        Assert.Equal(Mint.Client.LicenceState.Trial, Licensing.Status.State);
        await Scratch.Until(() => s.Db.OpenIncidentCount() == 1, 30, "an incident");

        Environment.SetEnvironmentVariable("VIGIL_DEV_EXPIRED", "1");
        try
        {
            Licensing.Reload();
            Licensing.WriteGate(s.Db);
            Assert.False(Licensing.Full);
            await Scratch.Until(() => s.Db.Gaps(0, Fmt.Now).Any(g => g.Reason == "licence"), 10, "the licence gap");
            Assert.True(s.Db.Incidents(id, 0, Fmt.Now).Single().OpenEnded);
            var checks = s.Db.CountChecks(id, 0, Fmt.Now, false);
            await Running.CheckNow(s.Db, id);
            await Task.Delay(2000);
            Assert.Equal(checks, s.Db.CountChecks(id, 0, Fmt.Now, false));

            var refused = await Licensing.Client.ActivateAsync("VIGIL-0000-0000-0000");
            Assert.False(refused.Success);
            Licensing.Set(refused.Status);
            Assert.False(Licensing.Full);
        }
        finally
        {
            Environment.SetEnvironmentVariable("VIGIL_DEV_EXPIRED", null);
            Licensing.Reload();
        }
    }

    [Fact]
    public async Task A_trial_reads_as_ended_once_its_end_passes_without_a_reload()
    {
        using var s = new Scratch();
        var trial = Path.Combine(Paths.LicenceDir, "trial");
        Directory.CreateDirectory(Paths.LicenceDir);
        File.WriteAllText(trial, (Fmt.Now - 14 * 86400 + 3).ToString());   // three seconds left
        var changed = 0;
        Action count = () => Interlocked.Increment(ref changed);
        Licensing.Changed += count;
        try
        {
            Licensing.Set(new Mint.Client.LicenceClient(Paths.LicenceDir).Load());
            Assert.Equal((Mint.Client.LicenceState.Trial, true), (Licensing.Status.State, Licensing.Full));
            await Scratch.Until(() => !Licensing.Full, 10, "the trial's end");
            Assert.Equal(Mint.Client.LicenceState.TrialExpired, Licensing.Status.State);
            await Scratch.Until(() => changed == 2, 5, "Changed to be raised for the end");
        }
        finally
        {
            Licensing.Changed -= count;
            File.Delete(trial);
            Licensing.Reload();
        }
    }

    [Fact]
    public void Rollup_and_purge_keep_the_figures_of_old_checks()
    {
        using var s = new Scratch();
        var now = Fmt.Now;
        var old = (now - 40 * 86400L) / 3600 * 3600 + 600;       // well inside one hour and one day
        foreach (var (ts, status, ms) in new[] { (old, 0, 100.0), (old + 60, 0, 300.0), (old + 120, 2, double.NaN), (old + 180, 1, 900.0), (now - 100, 0, 50.0) })
            s.Db.InsertCheck(7, new CheckResult { Ts = ts, Status = status, Ms = ms }, false);
        s.Db.InsertCheck(7, new CheckResult { Ts = old + 240, Status = 2 }, true);
        var before = s.Db.Uptime(7, old - 600, now);

        s.Db.Rollup(now);
        s.Db.Purge(now);

        Assert.Equal(1, s.Db.CountChecks(7, 0, now, false));
        var after = s.Db.Uptime(7, old - 600, now);
        Assert.Equal((5L, 1L, 1L, 1L, 1350.0 / 4, 900.0), (after.Counted, after.Down, after.Slow, after.MaintDown, after.AvgMs, after.MsMax));
        Assert.Equal((before.Counted, before.Pct, before.AvgMs), (after.Counted, after.Pct, after.AvgMs));
        var day = s.Db.Days(7, Fmt.Local(old).Date, Fmt.Local(old).Date).Single();
        Assert.Equal(75, day.U.Pct);
        var hour = s.Db.Series(7, old - 3600, old + 3600, true).First();
        Assert.Equal((433.3, 900.0, 2), (Math.Round(hour.Ms, 1), hour.Max, hour.Down));
    }

    [Fact]
    public void Two_windows_that_meet_inside_a_purged_hour_count_its_checks_once()
    {
        using var s = new Scratch();
        var now = Fmt.Now;
        var hour = (now - 40 * 86400L) / 3600 * 3600;
        s.Db.InsertCheck(7, new CheckResult { Ts = hour + 600, Status = 2 }, false);
        s.Db.InsertCheck(7, new CheckResult { Ts = hour + 2400, Status = 0, Ms = 80 }, false);
        s.Db.Rollup(now);
        s.Db.Purge(now);

        var (before, after) = (s.Db.Uptime(7, hour - 1800, hour + 1799), s.Db.Uptime(7, hour + 1800, hour + 5399));   // two days at a half-hour offset
        Assert.Equal((2L, 1L), (before.Counted + after.Counted, before.Down + after.Down));
    }
}
