using System;
using System.Net;
using System.Net.Mail;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Vigil.Core
{
    // Outbound alerting: email to the configured recipients, and a webhook for each enabled Hook (JSON POST).
    // Dispatched on a background task, and one that fails is logged, never raised.
    public static class Notifier
    {
        // Its own client: no proxy, no redirect followed, and the name resolved through Net.Resolve at connect time.
        private static readonly HttpClient Http = new HttpClient(new SocketsHttpHandler()
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ConnectCallback = async (ctx, ct) =>
            {
                // The socket connects to the address Net.Resolve returns, never to one the handler
                // looks up by itself.
                var ip = await Net.Resolve(ctx.DnsEndPoint.Host, ct);
                var socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try { await socket.ConnectAsync(new IPEndPoint(ip, ctx.DnsEndPoint.Port), ct); }
                catch { socket.Dispose(); throw; }
                return new NetworkStream(socket, ownsSocket: true);
            },
        })
        { Timeout = TimeSpan.FromSeconds(12) };

        private static readonly JsonSerializerOptions Plain = new JsonSerializerOptions
        {
            // Unescaped & < > and non-ASCII text would otherwise become escape sequences in alert bodies, so Slack, Discord and the chat receive the text Vigil wrote.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        // A monitor's address with any username and password taken out, because the Webhook payload is a message other people read.
        public static string SafeTarget(Mon m)
        {
            // Credentials are stripped only for http monitors whose address parses and has user
            // info. Everything else falls back to m.Where.
            if (m.Kind == "http" && Uri.TryCreate(Net.Url(m.Target), UriKind.Absolute, out var u) && u.UserInfo.Length > 0)
                return new UriBuilder(u) { UserName = "", Password = "" }.Uri.ToString();
            return m.Where;
        }

        /// <summary>
        /// All three must be non-blank, and whitespace alone counts as blank.
        /// </summary>
        public static bool EmailReady(Settings s) =>
            s.SmtpHost.Trim() != "" && s.MailTo.Trim() != "" && s.MailFrom.Trim() != "";

        // Returns null on success, else a one-line reason, so the Test button can give an answer instead of a guess.
        public static async Task<string> Email(Db db, AlertEvent e)
        {
            var s = db.LoadSettings();
            if (!EmailReady(s)) return "Email is not set up: enter the server, the From address and the To address first.";
            try
            {
                using var m = new MailMessage();
                m.From = new MailAddress(s.MailFrom.Trim(), "Vigil");
                // Recipients may be separated by commas or semicolons, and empty entries are
                // skipped. A malformed one throws FormatException, which is caught below.
                foreach (var to in s.MailTo.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    m.To.Add(to);
                m.Subject = "[Vigil] " + e.Title;
                m.Body = e.Body;
                m.BodyEncoding = Encoding.UTF8;
                m.SubjectEncoding = Encoding.UTF8;
                // The send is cancelled after 25 seconds, so a slow server cannot hold the task for long.
                using var client = new SmtpClient(s.SmtpHost.Trim(), s.SmtpPort)
                {
                    EnableSsl = s.SmtpTls,
                    DeliveryMethod = SmtpDeliveryMethod.Network,
                    Timeout = 20000,
                };
                // Credentials are sent only when a user name is set. The password comes from the
                // secret store.
                if (s.SmtpUser.Trim() != "")
                    client.Credentials = new NetworkCredential(s.SmtpUser.Trim(), db.GetSecret("smtp_password"));
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                await client.SendMailAsync(m, cts.Token);
                return null;
            }
            catch (FormatException) { return "The From or To address is not a valid email address."; }
            catch (SmtpException ex)
            {
                // GeneralFailure is what a refused or unreachable connection reports. Other codes
                // are passed through by name.
                return ex.StatusCode == SmtpStatusCode.GeneralFailure
                    ? "The mail server could not be reached, or refused the connection."
                    : $"The mail server said no: {ex.StatusCode}.";
            }
            catch (OperationCanceledException) { return "The mail server did not answer in time."; }
            catch (Exception ex) { return "The email could not be sent (" + ex.GetType().Name + ")."; }
        }

        // The body per destination. Generic carries everything; Slack, Discord and Telegram get the shape their service expects.
        public static string Payload(Hook h, AlertEvent e)
        {
            // A test event names no monitor, so the monitor line is left off.
            var line = e.Title + "\n" + e.Line + (e.Kind == "test" ? "" : "\n" + Kind.Name(e.M.Kind) + ": " + SafeTarget(e.M));
            // An unrecognised Format falls back to the generic body. Its duration is End-Start for
            // "up", Now-Start for "reminder", and null otherwise.
            object body = h.Format switch
            {
                "slack"    => new { text = line },
                "discord"  => new { content = line },
                "telegram" => new { chat_id = h.ChatId.Trim(), text = line },
                _ => new
                {
                    source   = "Vigil",
                    kind     = e.Kind,
                    title    = e.Title,
                    message  = e.Line,
                    monitor  = e.Kind == "test" ? "" : e.M.Name,
                    group    = e.M.Group,
                    type     = e.Kind == "test" ? "" : e.M.Kind,
                    target   = e.Kind == "test" ? "" : SafeTarget(e.M),
                    reason   = e.Reason,
                    started  = e.Start > 0 ? DateTimeOffset.FromUnixTimeSeconds(e.Start).ToString("o") : null,
                    resolved = e.End   > 0 ? DateTimeOffset.FromUnixTimeSeconds(e.End).ToString("o") : null,
                    durationSeconds = e.Kind == "up" ? (e.End - e.Start) : (e.Kind == "reminder" ? (long?)(e.Now - e.Start) : null),
                    machine  = Environment.MachineName,
                },
            };
            return JsonSerializer.Serialize(body, Plain);
        }

        public static async Task<string> Webhook(Db db, Hook h, AlertEvent e)
        {
            // The address is kept as a secret under "hook:" plus the hook id, not in the settings.
            var url = db.GetSecret("hook:" + h.Id).Trim();
            if (url == "") return "No address has been saved for this webhook.";
            // Telegram may be given just the bot token: Vigil builds the bot's address from it. An address pasted in whole is taken as it is.
            if (h.Format == "telegram" && !url.Contains("://")) url = "https://api.telegram.org/bot" + url + "/sendMessage";
            // Checked after the address is built, so a bare token with no chat id is refused
            // before any request.
            if (h.Format == "telegram" && h.ChatId.Trim() == "") return "Telegram needs a chat id as well as the bot's address.";
            // Re-checked at send time: only http and https addresses are posted to.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
                return "The saved address is not a web address.";
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, uri);
                // A webhook is always sent as JSON.
                req.Content = new StringContent(Payload(h, e), Encoding.UTF8, "application/json");
                req.Headers.TryAddWithoutValidation("User-Agent", Checker.UserAgent);
                // Redirects are not followed, so a 3xx answer is reported as a failing status.
                using var resp = await Http.SendAsync(req);
                return resp.IsSuccessStatusCode ? null : $"The webhook answered with status {(int)resp.StatusCode}.";
            }
            catch (OperationCanceledException) { return "The webhook did not answer in time."; }
            catch (Exception)
            {
                // The exception is not reported: its message could carry the address, which is a secret.
                return "The webhook address could not be reached.";
            }
        }

        public static void Dispatch(Db db, AlertEvent e)
        {
            // Fire and forget: a slow mail server or a dead destination address must not hold up the task that is checking every monitor. Where it failed is logged, never raised.
            if (e.M.Email)
                Task.Run(async () => { var err = await Email(db, e); Log.Write("Email alert (" + e.Kind + ", " + e.M.Name + "): " + (err ?? "sent")); });

            if (e.M.Webhook)
                // Every enabled hook in the settings gets the alert.
                foreach (var h in db.LoadSettings().Hooks.Where(x => x.Enabled))
                {
                    // The foreach variable is fresh on each pass, so each task posts to its own
                    // hook.
                    Task.Run(async () =>
                    {
                        var err = await Webhook(db, h, e);
                        Log.Write("Webhook alert (" + e.Kind + ", " + e.M.Name + ") to \"" + h.Name + "\": " + (err ?? "sent"));
                    });
                }
        }
    }
}
