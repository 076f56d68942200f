using System.Text.Json;
using Vigil.Core;
using Xunit;

namespace Vigil.Tests;

/// The core calls the dashboard's pages make that no engine test goes through.
public class DashboardTests
{
    [Fact]
    public void Deleting_a_monitor_takes_its_history_and_another_process_sees_the_change()
    {
        using var s = new Scratch();
        var keep = s.Db.SaveMonitor(new Mon { Name = "Keep", Target = "http://127.0.0.1/" });
        var gone = s.Db.SaveMonitor(new Mon { Name = "Gone", Target = "http://127.0.0.1/x", Body = "b" });
        foreach (var id in new[] { keep, gone })
        {
            s.Db.InsertCheck(id, new CheckResult { Ts = Fmt.Now, Ms = 5 }, false);
            s.Db.OpenIncident(id, Fmt.Now, "Down", false);
            s.Db.SetMState(new MState { MonitorId = id });
        }
        var other = new Db();                     // as the service would hold it
        var rev = other.Rev;

        s.Db.DeleteMonitor(gone);

        Assert.NotEqual(rev, other.Rev);
        Assert.Equal([keep], other.Monitors(true).Select(m => m.Id));
        Assert.Equal(0, other.CountChecks(gone, 0, Fmt.Now, false));
        Assert.Empty(other.Incidents(gone, 0, Fmt.Now));
        Assert.Equal([keep], other.MStates().Keys);
        Assert.False(other.HasSecret("monitor:" + gone));
        Assert.Equal(1, other.CountChecks(keep, 0, Fmt.Now, false));
    }

    [Fact]
    public async Task Test_email_and_test_webhook_are_sent_or_say_what_is_missing()
    {
        using var s = new Scratch();
        var test = new AlertEvent { Kind = "test" };
        Assert.StartsWith("Email is not set up", await Notifier.Email(s.Db, test));
        var hook = new Hook { Name = "Ops" };
        Assert.Equal("No address has been saved for this webhook.", await Notifier.Webhook(s.Db, hook, test));

        using var smtp = new Smtp();
        using var web = new Web();
        var cfg = s.Db.LoadSettings();
        (cfg.SmtpHost, cfg.SmtpPort, cfg.SmtpTls, cfg.MailFrom, cfg.MailTo) = ("127.0.0.1", smtp.Port, false, "vigil@pc.test", "me@pc.test, you@pc.test");
        s.Db.SaveSettings(cfg);
        s.Db.SetSecret("hook:" + hook.Id, web.Url + "hook");

        Assert.Null(await Notifier.Email(s.Db, test));
        Assert.Contains("Subject: [Vigil] Test alert from Vigil", smtp.Messages.Single());
        Assert.Null(await Notifier.Webhook(s.Db, hook, test));
        var body = JsonDocument.Parse(web.Seen.Single().Body).RootElement;
        Assert.Equal(("test", ""), (body.GetProperty("kind").GetString(), body.GetProperty("monitor").GetString()));

        web.Code = 404;
        Assert.Equal("The webhook answered with status 404.", await Notifier.Webhook(s.Db, hook, test));
    }
}
