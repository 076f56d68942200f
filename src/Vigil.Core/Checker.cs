/*
 * Runs one check of a monitor (web request, ping, TCP connect or DNS query) and fills a
 * CheckResult with a status, a plain-language reason and per-phase timings. RunAsync picks the
 * check by the monitor's Kind and bounds it with the monitor's timeout, then turns exceptions into
 * a Down result through Explain. Each check writes its current stage into r.Phase as it goes, so
 * Explain can say where a failure or timeout happened. After the check, RunAsync clears timings
 * for failures and marks a successful result Slow when it exceeds the monitor's threshold.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DnsClient;
using DnsClient.Protocol;

namespace Vigil.Core;

// How each kind of monitor decides it went well, and how failures are phrased.
public static class Checker
{
    // Sent with every web request so site owners can tell where the traffic comes from.
    public static readonly string UserAgent = "Vigil/" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) + " (uptime monitor; +https://uptime-apps.example/p/vigil)";

    // Echo requests sent per ping check. One can be lost in transit for no lasting reason on a perfectly healthy link, so a single probe isn't a truthful verdict on its own.
    const int Echoes = 3;

    /// <summary>
    /// Each name is also a DnsClient QueryType member, so DnsLookup's case-insensitive
    /// Enum.TryParse accepts it, and these six are the record types DnsLookup turns into text.
    /// </summary>
    public static readonly string[] RecordTypes = ["A", "AAAA", "CNAME", "MX", "TXT", "NS"];

    /// <summary>
    /// Only a timeout or a failure becomes a Down result; cancellation of the caller's token
    /// escapes the catch filter and reaches the caller as an exception.
    /// </summary>
    public static async Task<CheckResult> RunAsync(Mon m, CancellationToken ct)
    {
        var r = new CheckResult { Ts = Fmt.Now };
        var total = System.Diagnostics.Stopwatch.StartNew();
        // The linked source lets the monitor's own timeout cancel the check without touching the
        // caller's token, which is how Explain tells a timeout apart from a shutdown.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // This sits inside the try so that a negative TimeoutMs other than -1, which makes
            // CancelAfter throw, ends as a Down result instead of escaping.
            cts.CancelAfter(m.TimeoutMs);
            switch (m.Kind)
            {
                case "http": await Http(m, r, total, cts.Token); break;
                case "ping": await PingHost(m, r, total, cts.Token); break;
                case "tcp": await Tcp(m, r, total, cts.Token); break;
                case "dns": await DnsLookup(m, r, total, cts.Token); break;
                default: r.Status = Status.Down; r.Reason = "Unknown kind of monitor"; break;
            }
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            r.Status = Status.Down;
            // cts.IsCancellationRequested is true here only if the check's time ran out, since the
            // filter has already excluded cancellation from outside.
            r.Reason = Explain(e, m, r, cts.IsCancellationRequested);
        }

        if (r.Status == Status.Down)
        {
            // Something went wrong, and we don't know for how long it went on. Reporting the time
            // it took to fail, or to time out, as how long the site took to respond would be wrong.
            r.Ms = double.NaN;
            // Phases that finished before the failure keep their measured times; ones still at
            // zero are marked as not measured.
            if (r.Conn == 0) r.Conn = double.NaN;
            if (r.Ttfb == 0) r.Ttfb = double.NaN;
        }
        else
        {
            // Falls back to the whole elapsed time when the check left Ms as NaN.
            if (double.IsNaN(r.Ms)) r.Ms = total.Elapsed.TotalMilliseconds;
            // For example, SlowMs 500 and Ms 812 gives Slow; a SlowMs of 0 turns the check off.
            // The Slow reason replaces any reason the check set, such as lost pings.
            if (m.SlowMs > 0 && r.Ms > m.SlowMs)
            {
                r.Status = Status.Slow;
                r.Reason = $"Slow: {Fmt.Ms(r.Ms)}, over the {m.SlowMs} ms threshold";
            }
        }
        return r;
    }

    /// <summary>
    /// Follows redirects by hand, one request per hop, each over a fresh connection opened by
    /// Connect so DNS, connect, TLS and first-byte times can be measured and added up across hops.
    /// </summary>
    static async Task Http(Mon m, CheckResult r, System.Diagnostics.Stopwatch total, CancellationToken ct)
    {
        if (!Uri.TryCreate(Net.Url(m.Target), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            r.Status = Status.Down; r.Reason = "Not a valid web address"; return;
        }
        var method = string.IsNullOrWhiteSpace(m.Method) ? "GET" : m.Method.Trim().ToUpperInvariant();
        // A body is sent only with methods other than GET and HEAD.
        var body = m.Body.Length > 0 && method is not ("GET" or "HEAD") ? m.Body : null;
        // Headers and credentials belong to the address's own server, so they are withheld if a redirect sends the request elsewhere.
        var firstHost = uri.Host;

        // Zeroed so the += in Connect and below add up over every hop.
        r.Conn = r.Ttfb = r.Dns = 0;
        // Hops 0 to 4 may follow a redirect; a redirect received on hop 5 fails, so at most five
        // redirects are followed.
        for (var hop = 0; ; hop++)
        {
            // Copied per hop because the callback closes over it while uri is reassigned for the
            // next hop.
            var target = uri;
            var ready = 0d;
            // A new handler per hop means every hop gets its own connection through
            // ConnectCallback, and turning off automatic redirects lets this loop see each 3xx
            // response.
            using var handler = new SocketsHttpHandler {
                AllowAutoRedirect = false, UseProxy = false, UseCookies = false,
                AutomaticDecompression = DecompressionMethods.All,
                ConnectCallback = async (_, c) => { var s = await Connect(target, r, total, c); ready = total.Elapsed.TotalMilliseconds; return s; }
            };
            // No HttpClient timeout; the linked token from RunAsync is the only time limit.
            using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };

            // Any TLS handshake already happens inside Connect, so the request itself is sent as plain HTTP over that stream.
            var sent = new UriBuilder(uri) { Scheme = "http", Port = uri.Port, UserName = "", Password = "" }.Uri;
            // HTTP/1.1 exactly, matching the only protocol Connect offers during the TLS
            // handshake.
            using var req = new HttpRequestMessage(new HttpMethod(method), sent)
            {
                Version = System.Net.HttpVersion.Version11,
                VersionPolicy = HttpVersionPolicy.RequestVersionExact
            };
            req.Headers.Host = uri.IsDefaultPort ? uri.IdnHost : uri.IdnHost + ":" + uri.Port;
            req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            req.Headers.TryAddWithoutValidation("Accept", "*/*");
            if (body is not null)
            {
                req.Content = new StringContent(body, Encoding.UTF8);
                // A body whose first non-space character is { or [ is sent as JSON, anything else
                // as plain text.
                req.Content.Headers.ContentType = new(body.TrimStart().StartsWith('{') || body.TrimStart().StartsWith('[')
                    ? "application/json" : "text/plain") { CharSet = "utf-8" };
            }
            if (uri.Host.Equals(firstHost, StringComparison.OrdinalIgnoreCase))
            {
                if (uri.UserInfo.Length > 0)
                    req.Headers.TryAddWithoutValidation("Authorization",
                        "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Uri.UnescapeDataString(uri.UserInfo))));
                foreach (var h in m.Headers.Where(h => h.Name.Trim().Length > 0))
                {
                    var name = h.Name.Trim();
                    // Content- headers go on the content and are dropped when there is no body;
                    // removing first lets the monitor's own value replace a default such as
                    // User-Agent or Accept.
                    if (name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                    { if (req.Content is not null) { req.Content.Headers.Remove(name); req.Content.Headers.TryAddWithoutValidation(name, h.Value); } }
                    else { req.Headers.Remove(name); req.Headers.TryAddWithoutValidation(name, h.Value); }
                }
            }

            // Returns once headers arrive, so the body is only read if text matching needs it.
            using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            // Time to first byte counts from when the connection was ready, not from the start of
            // the check.
            r.Ttfb += total.Elapsed.TotalMilliseconds - ready;
            r.Code = (int)resp.StatusCode;

            // A 3xx without a Location header is not followed and falls through to the status
            // check.
            if (m.FollowRedirects && r.Code is 301 or 302 or 303 or 307 or 308 && resp.Headers.Location is { } next)
            {
                if (hop >= 5) { r.Status = Status.Down; r.Reason = "Too many redirects"; break; }
                // A relative Location such as /login is resolved against the current address.
                uri = next.IsAbsoluteUri ? next : new Uri(uri, next);
                if (uri.Scheme is not ("http" or "https")) { r.Status = Status.Down; r.Reason = "Redirected to something that is not a web address"; break; }
                // A 303 always becomes a bodiless GET, as does a 301 or 302 answering a POST; 307
                // and 308 keep the method and body.
                if (r.Code == 303 || (r.Code is 301 or 302 && method == "POST")) { method = "GET"; body = null; }
                continue;
            }

            if (!InRange(m.Expect, r.Code))
            {
                r.Status = Status.Down;
                r.Reason = "Status " + r.Code + (string.IsNullOrEmpty(resp.ReasonPhrase) ? "" : " " + resp.ReasonPhrase);
                break;
            }

            // Skipped when there is nothing to match, so the body never has to be held in memory.
            if (m.Contains.Length > 0 || m.NotContains.Length > 0)
            {
                r.Phase = "reading the page";
                var text = await ReadText(resp, ct);
                if (m.Contains.Length > 0 && !text.Contains(m.Contains, StringComparison.OrdinalIgnoreCase))
                { r.Status = Status.Down; r.Reason = "Text missing: \"" + Short(m.Contains) + "\""; break; }
                if (m.NotContains.Length > 0 && text.Contains(m.NotContains, StringComparison.OrdinalIgnoreCase))
                { r.Status = Status.Down; r.Reason = "Unwanted text found: \"" + Short(m.NotContains) + "\""; break; }
            }
            // Set only after the status and any text checks have passed.
            r.Ms = total.Elapsed.TotalMilliseconds;
            break;
        }
    }

    /// <summary>
    /// Keeps failure reasons readable by cutting text to 60 characters plus an ellipsis.
    /// </summary>
    static string Short(string s) => s.Length > 60 ? s[..60] + "…" : s;

    // Opens the connection HttpClient will ride, and times each part of getting one.
    static async ValueTask<Stream> Connect(Uri uri, CheckResult r, System.Diagnostics.Stopwatch total, CancellationToken ct)
    {
        // The Phase strings set here are matched word for word in Explain.
        var t0 = total.Elapsed.TotalMilliseconds;
        r.Phase = "looking up the name";
        var ip = await Net.Resolve(uri.IdnHost, ct);
        var t1 = total.Elapsed.TotalMilliseconds;
        // Added, not assigned, because Connect runs once per redirect hop.
        r.Dns += t1 - t0;

        r.Phase = "connecting";
        var socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        // Until NetworkStream owns the socket, a failed connect has to dispose it here.
        try { await socket.ConnectAsync(new IPEndPoint(ip, uri.Port), ct); }
        catch { socket.Dispose(); throw; }
        var t2 = total.Elapsed.TotalMilliseconds;
        r.Conn += t2 - t1;

        // The stream owns the socket, so disposing it closes the connection.
        Stream stream = new NetworkStream(socket, true);
        if (uri.Scheme == "https")
        {
            r.Phase = "securing the connection";
            // Not leaving the inner stream open, so disposing the SslStream also closes the
            // socket.
            var ssl = new SslStream(stream, false);
            try
            {
                // The callback records certificate details on the result and accepts only an
                // error-free certificate; a rejection surfaces as an AuthenticationException,
                // which Explain reports with CertError.
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = uri.IdnHost,
                    ApplicationProtocols = [SslApplicationProtocol.Http11],
                    RemoteCertificateValidationCallback = (_, cert, chain, errors) => { Judge(r, cert, chain, errors); return errors == SslPolicyErrors.None; }
                }, ct);
            }
            catch { ssl.Dispose(); throw; }
            // A NaN Tls counts as zero, so the times of several HTTPS hops add up.
            r.Tls = (double.IsNaN(r.Tls) ? 0 : r.Tls) + total.Elapsed.TotalMilliseconds - t2;
            stream = ssl;
        }
        // Set before the stream is handed over, so a failure while sending or waiting is described
        // as such.
        r.Phase = "waiting for a response";
        return stream;
    }

    // The handshake is done before any HTTP flows, so the answer is worked out from the handshake itself rather than afterwards.
    static void Judge(CheckResult r, X509Certificate? cert, X509Chain? chain, SslPolicyErrors errors)
    {
        var leaf = cert as X509Certificate2 ?? (cert is null ? null : new X509Certificate2(cert));
        // Rounded down, so 10.5 days left gives 10 and half a day past expiry gives -1.
        if (leaf is not null) r.CertDays = (int)Math.Floor((leaf.NotAfter - DateTime.Now).TotalDays);
        if (errors == SslPolicyErrors.None) return;

        var why = new List<string>();
        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable)) why.Add("the server sent no certificate");
        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
        {
            // Merges the status flags of every chain element into one value.
            var status = chain is null ? X509ChainStatusFlags.NoError : chain.ChainStatus.Aggregate(X509ChainStatusFlags.NoError, (a, s) => a | s.Status);
            // The leaf's own dates are checked first; only if they are fine is an expired
            // certificate blamed on the rest of the chain.
            if (leaf is not null && leaf.NotAfter < DateTime.Now) why.Add($"it expired on {leaf.NotAfter:d MMM yyyy}");
            else if (leaf is not null && leaf.NotBefore > DateTime.Now) why.Add($"it is not valid until {leaf.NotBefore:d MMM yyyy}");
            else if (status.HasFlag(X509ChainStatusFlags.NotTimeValid)) why.Add("a certificate in its chain has expired");
            if (status.HasFlag(X509ChainStatusFlags.Revoked)) why.Add("it has been revoked");
            if (status.HasFlag(X509ChainStatusFlags.UntrustedRoot) || status.HasFlag(X509ChainStatusFlags.PartialChain)) why.Add("it is self-signed or from an issuer Windows does not trust");
            // Falls back to a general reason when the chain failed for no flag handled above.
            if (why.Count == 0) why.Add("its chain of trust could not be verified");
        }
        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch)) why.Add("it was issued for a different name");
        // E.g. "it has been revoked, and it was issued for a different name".
        r.CertError = string.Join(", and ", why);
    }

    /// <summary>
    /// Reads at most about 2 MB of the body and decodes it with the charset from the response
    /// headers.
    /// </summary>
    static async Task<string> ReadText(HttpResponseMessage resp, CancellationToken ct)
    {
        const int cap = 2_000_000;
        await using var s = await resp.Content.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream();
        var buf = new byte[16 * 1024]; int n;
        while (ms.Length < cap && (n = await s.ReadAsync(buf, ct)) > 0) ms.Write(buf, 0, n);
        Encoding enc;
        // Quotes around the charset are stripped; a name GetEncoding rejects with
        // ArgumentException falls back to UTF-8.
        try { enc = Encoding.GetEncoding(resp.Content.Headers.ContentType?.CharSet?.Trim('"') ?? "utf-8"); }
        catch (ArgumentException) { enc = Encoding.UTF8; }
        // GetBuffer avoids a copy, and the length limits decoding to the bytes actually written.
        return enc.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }

    // "200-399": codes allowed as a success.
    public static bool InRange(string? expect, int code)
    {
        // Parts that don't parse are skipped: "200, 301-302" accepts 302, while "abc" or "200-"
        // accepts nothing.
        if (string.IsNullOrWhiteSpace(expect)) expect = "200-399";
        foreach (var part in expect.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var p = part.Split('-', StringSplitOptions.TrimEntries);
            if (p.Length == 1 && int.TryParse(p[0], out var one) && code == one) return true;
            if (p.Length == 2 && int.TryParse(p[0], out var a) && int.TryParse(p[1], out var b) && code >= a && code <= b) return true;
        }
        return false;
    }

    /// <summary>
    /// Requires at least one part, each a single code or a pair, with every number from 100 to 599;
    /// "200-299, 404" passes, "2xx" and "200-300-400" fail.
    /// </summary>
    public static bool ValidRange(string expect) =>
        expect.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) is { Length: > 0 } parts
        && parts.All(p => p.Split('-', StringSplitOptions.TrimEntries) is { Length: 1 or 2 } w
            && w.All(x => int.TryParse(x, out var n) && n is >= 100 and <= 599));

    static async Task PingHost(Mon m, CheckResult r, System.Diagnostics.Stopwatch total, CancellationToken ct)
    {
        r.Phase = "looking up the name";
        var ip = await Net.Resolve(m.Target, ct);
        // The stopwatch started in RunAsync, so elapsed time so far is the lookup time.
        r.Dns = total.Elapsed.TotalMilliseconds;
        r.Phase = "waiting for a reply";
        // Integer maths: a 10000 ms timeout gives 3083 ms per echo, 1000 ms clamps up to 500 and
        // 30000 ms clamps down to 4000.
        var each = Math.Clamp(m.TimeoutMs / Echoes - 250, 500, 4000);
        var answered = 0; double sum = 0;
        using var ping = new System.Net.NetworkInformation.Ping();
        for (var i = 0; i < Echoes; i++)
        {
            if (i > 0) await Task.Delay(200, ct);
            try
            {
                // SendPingAsync isn't given the token, so each echo is bounded by its own timeout.
                var reply = await ping.SendPingAsync(ip, each);
                // A reply other than success counts as lost, as does a PingException.
                if (reply.Status != System.Net.NetworkInformation.IPStatus.Success) continue;
                answered++; sum += reply.RoundtripTime;
            }
            catch (System.Net.NetworkInformation.PingException) { }
        }
        // One lost echo out of three gives a loss of about 33.3 percent.
        r.Loss = (Echoes - answered) * 100.0 / Echoes;
        if (answered == 0) { r.Status = Status.Down; r.Reason = $"No reply to ping ({Echoes} of {Echoes} lost)"; return; }
        // Average round trip over the replies that came back.
        r.Ms = sum / answered;
        // Partial loss leaves the check up but notes the loss in the reason.
        if (answered < Echoes) r.Reason = $"{Echoes - answered} of {Echoes} pings lost";
    }

    static async Task Tcp(Mon m, CheckResult r, System.Diagnostics.Stopwatch total, CancellationToken ct)
    {
        if (m.Port is < 1 or > 65535) { r.Status = Status.Down; r.Reason = "Not a valid port number"; return; }
        r.Phase = "looking up the name";
        var ip = await Net.Resolve(m.Target, ct);
        r.Dns = total.Elapsed.TotalMilliseconds;
        r.Phase = "connecting";
        using var s = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        await s.ConnectAsync(new IPEndPoint(ip, m.Port), ct);
        // Connect time is elapsed time less the lookup time measured just before.
        r.Conn = total.Elapsed.TotalMilliseconds - r.Dns;
        r.Ms = total.Elapsed.TotalMilliseconds;
    }

    static async Task DnsLookup(Mon m, CheckResult r, System.Diagnostics.Stopwatch total, CancellationToken ct)
    {
        r.Phase = "waiting for the name server";
        // A specific server is reached by address, so its name service never has to resolve itself first.
        var opts = m.DnsServer.Trim() is { Length: > 0 } ds
            ? new LookupClientOptions(await Server(ds, ct)) : new LookupClientOptions();
        // No cache and no retries, so each check asks the server afresh and one missed answer
        // decides it.
        opts.UseCache = false; opts.Retries = 0;
        opts.Timeout = TimeSpan.FromMilliseconds(m.TimeoutMs);
        // Server errors come back in the response for the HasError check instead of being thrown.
        opts.ThrowDnsErrors = false;
        // An unknown record type is queried as A, while the missing-record reason below still uses
        // the monitor's own text.
        var type = Enum.TryParse(m.RecordType, true, out QueryType t) ? t : QueryType.A;
        var res = await new LookupClient(opts).QueryAsync(m.Target.Trim(), type, QueryClass.IN, ct);
        r.Dns = total.Elapsed.TotalMilliseconds;
        if (res.HasError)
        { r.Status = Status.Down; r.Reason = res.Header.ResponseCode == DnsHeaderResponseCode.NotExistentDomain ? "The name does not exist (NXDOMAIN)" : "Name server error: " + res.ErrorMessage; return; }
        // Answers of any other type, such as a CNAME on an A query, become empty strings and are
        // filtered out.
        var values = res.Answers.Select(rec => rec switch
        {
            ARecord a => a.Address.ToString(), AaaaRecord a => a.Address.ToString(),
            CNameRecord c => c.CanonicalName.Value.TrimEnd('.'), MxRecord mx => mx.Exchange.Value.TrimEnd('.'),
            NsRecord ns => ns.NSDName.Value.TrimEnd('.'), TxtRecord txt => string.Concat(txt.Text), _ => ""
        }).Where(v => v != "").ToList();
        if (values.Count == 0) { r.Status = Status.Down; r.Reason = "No " + m.RecordType.ToUpperInvariant() + " record"; return; }
        // A trailing dot is dropped so "host.example." matches the trimmed answers.
        var want = m.ExpectValue.Trim().TrimEnd('.');
        // One matching answer is enough: TXT values may merely contain the expected text, other
        // types must equal it, ignoring case.
        if (want.Length > 0 && !values.Any(v => v.Equals(want, StringComparison.OrdinalIgnoreCase) || (type == QueryType.TXT && v.Contains(want, StringComparison.OrdinalIgnoreCase))))
        { r.Status = Status.Down; r.Reason = "Resolved to " + Short(string.Join(", ", values)) + ", expected " + Short(want); return; }
        r.Ms = total.Elapsed.TotalMilliseconds;
    }

    static async Task<IPEndPoint> Server(string text, CancellationToken ct)
    {
        // Port 53 unless the text names another.
        var (host, port) = Net.HostPort(text, 53);
        return new IPEndPoint(await Net.Resolve(host, ct), port);
    }

    static string Explain(Exception e, Mon m, CheckResult r, bool timedOut)
    {
        var chain = new List<Exception>();
        // Walks up to eight levels of inner exceptions so the checks below can find the cause at
        // any depth.
        for (Exception? x = e; x is not null && chain.Count < 8; x = x.InnerException) chain.Add(x);

        // Certificate failures are tested first, so they are not reported as a dropped connection.
        if (chain.OfType<System.Security.Authentication.AuthenticationException>().Any())
            return r.CertError != "" ? "Certificate error: " + r.CertError : "The secure connection could not be set up";
        // Only when the check's own time ran out; DnsResponseException is included because a DNS
        // query cut off by the timeout shows up as one.
        if (timedOut && chain.Any(x => x is OperationCanceledException or TimeoutException or DnsResponseException))
            return $"Timed out after {m.TimeoutMs / 1000.0:0.#} s" + (r.Phase != "" ? ", " + r.Phase : "");

        if (chain.OfType<SocketException>().FirstOrDefault() is { } se)
            return se.SocketErrorCode switch
            {
                SocketError.ConnectionRefused => "Connection refused",
                SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoRecovery or SocketError.NoData => "The name could not be found (DNS)",
                SocketError.TimedOut => "Timed out, " + (r.Phase != "" ? r.Phase : "connecting"),
                SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.HostUnreachable => "No route to the host",
                SocketError.ConnectionAborted or SocketError.ConnectionReset => "Connection dropped",
                _ => "Network error: " + se.SocketErrorCode
            };

        if (chain.OfType<DnsResponseException>().FirstOrDefault() is { } de)
            return de.InnerException is OperationCanceledException or TimeoutException
                ? "The name server did not answer" : "Name server error: " + de.Message;

        // The reason depends on the phase reached, matching the Phase strings set in Connect and
        // Http.
        if (chain.Any(x => x is HttpRequestException or IOException))
            return r.Phase == "waiting for a response" ? "Connection dropped before a response"
                : r.Phase == "reading the page" ? "Connection dropped while reading the page" : "Connection dropped";
        if (chain.Any(x => x is OperationCanceledException))
            return $"Timed out after {m.TimeoutMs / 1000.0:0.#} s";
        // Any other error is reported by its message, cut to 140 characters.
        return e.Message.Length <= 140 ? e.Message : e.Message[..140];
    }
}
