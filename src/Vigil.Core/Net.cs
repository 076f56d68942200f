using System.Net;
using System.Net.Sockets;

namespace Vigil.Core;

public static class Net
{
    /// <summary>
    /// This lets one probe run at a time. _probe holds the last answer and the tick it was made at,
    /// and an `at` of 0 means no probe yet.
    /// </summary>
    private static readonly SemaphoreSlim ProbeGate = new(1, 1);
    private static (long at, bool ok) _probe;

    /// <summary>
    /// An address for a host: a literal as is, localhost as loopback, otherwise the first IPv4
    /// address DNS gives, or the first of any kind.
    /// </summary>
    public static async Task<IPAddress?> Resolve(string host, CancellationToken ct)
    {
        // Brackets are stripped so that "[::1]" parses as a literal.
        host = host.Trim('[', ']');
        if (IPAddress.TryParse(host, out var literal)) return literal;
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
            return IPAddress.Loopback;
        var all = await Dns.GetHostAddressesAsync(host, ct);
        if (all.Length == 0) throw new SocketException((int)SocketError.HostNotFound);
        // IPv4 is preferred when DNS returns both kinds.
        return all.FirstOrDefault(a => a.AddressFamily is AddressFamily.InterNetwork) ?? all[0];
    }

    /// <summary>Host for a connection and a certificate, whichever this goes to.</summary>
    public static string HostOf(Mon m)
    {
        var t = m.Target.Trim();
        if (m.Kind is "http")
        {
            if (!Uri.TryCreate(Url(t), UriKind.Absolute, out var u)) return t;
            return u.Host;
        }
        return t;
    }

    /// <summary>A scheme-less URL means https.</summary>
    public static string Url(string target) => target.Contains("://") ? target : $"https://{target}";

    /// <summary>Loopback, a private or a link-local address.</summary>
    private static bool Private(IPAddress ip)
    {
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (ip.AddressFamily is AddressFamily.InterNetworkV6)
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal; // fc00::/7, RFC 4193
        // Only IPv4 reaches this point, so there are four bytes.
        var b = ip.GetAddressBytes();
        return b[0] is 10                                                             // 10/8
            || (b[0] is 172 && b[1] is >=16 and <=31)                                 // 172.16/12
            || (b[0] is 192 && b[1] is 168)                                           // 192.168/16
            || (b[0] is 169 && b[1] is 254);                                          // 169.254/16
    }

    /// <summary>
    /// A name that only exists on the local network: localhost, a plain name without a dot, a
    /// local suffix, or a private address.
    /// </summary>
    private static bool LocalName(string host)
    {
        host = host.Trim('[', ']');
        if (IPAddress.TryParse(host, out var ip)) return Private(ip);
        var n = host.ToLowerInvariant();
        return n is "localhost"
            || !n.Contains('.')                              // a host you named yourself
            || new[] { ".localhost", ".local", ".lan", ".test", ".internal", ".home.arpa" }
                .Any(n.EndsWith);
    }

    /// <summary>Whether this monitor is watching something on our own link rather than the internet.</summary>
    public static bool IsLocal(Mon m) => m.Kind switch
    {
        "dns"  => m.DnsServer.Trim() is var s && s.Length > 0
                  && LocalName(HostPort(s, 53).host),
        _      => LocalName(HostOf(m)),
    };

    /// <summary>
    /// <c>host</c>, <c>host:port</c>, <c>[v6]</c> or <c>[v6]:port</c>. Default the port if none given.
    /// </summary>
    public static (string host, int port) HostPort(string text, int fallback = 0)
    {
        text = text.Trim();
        // ":" inside brackets is part of an IPv6 address, outside it's a port
        var c = text.LastIndexOf(':');
        // "example.com:8080" gives ("example.com", 8080), and "[::1]:53" gives ("::1", 53). A bare
        // "::1" has more than one ':', so it gets the fallback, and so does "host:abc".
        if (c > 0 && (text.StartsWith('[') ? text[c - 1] == ']' : text.IndexOf(':') == c)
            && int.TryParse(text[(c + 1)..], out var p)) return (text[..c].Trim('[', ']'), p);
        return (text.Trim('[', ']'), fallback);
    }

    /// <summary>Is there a network at all? The answer is kept for a few seconds unless a fresh one is asked for.</summary>
    public static async Task<bool> Online(Settings cfg, CancellationToken ct, bool fresh = false)
    {
        // One probe at a time; the rest wait for that answer.
        await ProbeGate.WaitAsync(ct);
        try
        {
            var now = Environment.TickCount64;
            // TickCount64 is not moved by changes to the clock. The answer is reused for 8 seconds
            // unless fresh is set.
            if (!fresh && _probe.at != 0 && now - _probe.at < 8000) return _probe.ok;
            var places = new[] { cfg.Probe1, cfg.Probe2 }.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => Reach(p, ct)).ToArray();
            // With no probe places set, the network counts as online. Reaching any one place is
            // enough.
            var ok = places.Length == 0 || (await Task.WhenAll(places)).Any(x => x);
            // The time is taken after the probes finish, so the 8 seconds count from the answer.
            _probe = (Environment.TickCount64, ok);
            return ok;
        }
        finally { ProbeGate.Release(); }
    }

    private static async Task<bool> Reach(string hostPort, CancellationToken ct)
    {
        try
        {
            var (host, port) = HostPort(hostPort, 443);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 4 seconds cover the DNS lookup and the connect together.
            cts.CancelAfter(4000);
            var ip = await Resolve(host, cts.Token);
            using var s = new Socket(ip!.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            await s.ConnectAsync(new IPEndPoint(ip, port), cts.Token);
            return true;
        }
        catch when (!ct.IsCancellationRequested) { return false; }
    }
}
