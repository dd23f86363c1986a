using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text;

namespace VelleTia;

// Records everything one network operation did - what we called,
// what got in the way, what failed - so a bad proxy or a refused
// connection is reported with actual detail instead of a bare name.
// `What` says which operation this is so the details log is honest
// when more than one kind shares the file.

internal sealed class NetOperation
{
    private readonly object gate = new();
    private readonly List<string> events = [];
    private readonly List<Uri> visited = [];
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private int stage;
    private string host = "";
    private int hop;
    private string origin = "";
    private string currentAuthority = "";

    public NetOperation(string what)
    {
        What = what;
        Started = DateTime.Now;
    }

    public string What { get; }
    public DateTime Started { get; }
    public double Seconds => clock.Elapsed.TotalSeconds;

    public NetStage Stage
    {
        // Held as an int so Volatile can read and write it without taking the lock.
        get => (NetStage)Volatile.Read(ref stage);
        set => Volatile.Write(ref stage, (int)value);
    }

    public string Host
    {
        get
        {
            lock (gate)
            {
                return host;
            }
        }
    }

    public int Hop
    {
        get
        {
            lock (gate)
            {
                return hop;
            }
        }
    }

    // The redirect hop the current request rides on, or 0 while it is
    // still on the host the operation started with.
    public int DownloadHop
    {
        get
        {
            lock (gate)
            {
                // A redirect that lands back on the starting authority reports 0, so the same host
                // is never described as one a redirect led to.
                return hop > 0 &&
                       !string.Equals(origin, currentAuthority, StringComparison.OrdinalIgnoreCase)
                       ? hop : 0;
            }
        }
    }

    public void Log(string line)
    {
        lock (gate)
        {
            // Elapsed seconds padded to seven characters with three decimals, such as "  1.250",
            // keep the step lines aligned.
            events.Add($"[{clock.Elapsed.TotalSeconds,7:0.000} s] {line}");
        }
    }

    public string[] Events
    {
        get
        {
            lock (gate)
            {
                // Returns a copy, so callers can enumerate while other threads keep logging.
                return [.. events];
            }
        }
    }

    internal void BeginHop(int number, Uri uri)
    {
        lock (gate)
        {
            hop = number;
            host = uri.Host;
            currentAuthority = uri.Authority;
            // Hop 0 fixes the origin authority that DownloadHop compares later hops against.
            if (number == 0) origin = uri.Authority;
            // Only one entry per scheme, host and port, so repeated requests or hops to the same
            // server list its proxy once in the report.
            if (!visited.Any(v => v.Scheme == uri.Scheme && v.Host == uri.Host && v.Port == uri.Port))
                visited.Add(new UriBuilder(uri.Scheme, uri.Host, uri.Port).Uri);
        }
        Stage = NetStage.Lookup;
    }

    internal void AddEvents(NetOperation other)
    {
        // Takes a snapshot of the other operation first, so its lock is never held while this
        // one's is taken; the indent marks nested lines.
        foreach (var line in other.Events) Log("  " + line);
    }

    public string Report(Exception? failure = null)
    {
        Uri[] proxied;
        lock (gate)
        {
            // Copied under the lock so the slow proxy lookups below run without holding it.
            proxied = [.. visited];
        }

        var sb = new StringBuilder();
        sb.AppendLine("Midnight Club: Los Angeles launcher - network details");
        sb.AppendLine($"what: {What}");
        var zone = TimeZoneInfo.Local.GetUtcOffset(Started);
        // The offset sign is written by hand because a TimeSpan format prints no sign; an offset
        // of minus five hours comes out as "UTC-05:00".
        sb.AppendLine($"when: {Started:yyyy-MM-dd HH:mm:ss} (UTC{(zone < TimeSpan.Zero ? "-" : "+")}{zone:hh\\:mm}), {Seconds:0.0} s");
        sb.AppendLine($"program: {Assembly.GetEntryAssembly()?.GetName().Name} {Assembly.GetEntryAssembly()?.GetName().Version}; {System.Runtime.InteropServices.RuntimeInformation.OSDescription}; {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}");
        sb.AppendLine($"IPv6 on this PC: {NetEnvironment.Ipv6Summary()}");
        if (failure is NetworkFailure f)
            sb.AppendLine($"failed at: {NetText.StageName(f.Stage)} ({(f.Hop == 0 ? "" : "on the host a redirect led to, ")}host {f.Host})");
        sb.AppendLine("proxy in use:");
        if (proxied.Length == 0) sb.AppendLine("  (no request was made)");
        foreach (var uri in proxied)
            sb.AppendLine($"  {uri.Scheme}://{uri.Host}{(uri.IsDefaultPort ? "" : ":" + uri.Port)}/ : {NetEnvironment.DescribeProxy(uri)}");
        sb.AppendLine("steps:");
        foreach (var e in Events) sb.AppendLine("  " + e);
        if (failure is not null)
        {
            // the whole cause chain: proxies and TLS errors bury the
            // plain socket reason one level down
            sb.AppendLine("error:");
            for (var ex = failure; ex is not null; ex = ex.InnerException)
                sb.AppendLine($"  {ex.GetType().Name}: {ex.Message}");
            // Each extra failure gets its own heading and full inner chain.
            foreach (var also in (failure as NetworkFailure)?.Also ?? [])
            {
                sb.AppendLine("also failed:");
                for (var ex = also; ex is not null; ex = ex.InnerException)
                    sb.AppendLine($"  {ex.GetType().Name}: {ex.Message}");
            }
        }
        return sb.ToString();
    }
}

internal static partial class NetEnvironment
{
    // What the system proxy, or an environment variable such as
    // http_proxy, does with a request - whatever an HttpClient does
    // by default is exactly what every request here does.
    public static string DescribeProxy(Uri uri)
    {
        try
        {
            var proxy = HttpClient.DefaultProxy;
            // A bypassed host and a proxy that hands back the request address both mean the
            // request goes straight out.
            if (proxy == null || proxy.IsBypassed(uri)) return "none (direct connection)";
            var via = proxy.GetProxy(uri);
            return via == null || via == uri
                ? "none (direct connection)"
                : $"{via.Scheme}://{via.Host}:{via.Port} (from the system settings)";
        }
        catch (Exception ex)
        {
            return $"unknown ({ex.GetType().Name})";
        }
    }
}
