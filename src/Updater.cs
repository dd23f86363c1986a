using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace VelleTia
{
// The configuration of one sequence of requests: the connections, how
// long an answer may take, how many redirects are followed before
// giving up, which addresses may be used besides secure ones, and
// anything to add to an individual request.

// A request that hasn't answered within AnswerTimeout fails instead of
// holding the sequence.

// Redirects are followed by NetClient rather than by the connection
// itself, and every address is checked: a redirect to an unsecured
// address, an unreadable one, or too many redirects fails the request.
// With AllowPlainHttp, plain addresses count as secure.
internal sealed record NetRequest
{
    public HttpClient? Client {get;init;}
    public TimeSpan AnswerTimeout {get;init;} = TimeSpan.FromSeconds(30);
    public int MaxRedirects {get;init;} = 5;
    public bool AllowPlainHttp {get;init;}
    public Action<HttpRequestMessage>? Configure {get;init;}
}

// A failure, in the form shown around the launcher. Plain is displayed
// as such and contains nothing that only a network technician would
// recognise. Stage, Host, Hop and Retriable exist so the progress and
// the log can build their own reading from the same event without
// reparsing the text.
internal class NetworkFailure : HttpRequestException
{
    // Every failure seen while reaching this one, oldest first.
    public List<Exception> Also {get;init;} = [];

    public NetworkFailure(string plain, NetStage stage, NetOperation operation,
            Exception? inner = null, HttpStatusCode? status = null, bool retriable = true)
            :base(plain, inner, status)
        {
            Stage = stage;
            Operation = operation;
            Host = operation.Host;
            Hop = operation.DownloadHop;
            Retriable = retriable;
        }

        // The message shown and logged. Nothing else is shown.
        public string Plain => this.Message;

        // The stage of the request that failed.
        public NetStage Stage {get;}

        // The address being worked with.
        public string Host {get;init;}

        // 0 for the first request, and the number of redirects followed
        // after that.
        public int Hop {get;init;}

        public NetOperation Operation {get;}

        // Whether asking again, a few seconds later, has any chance.
        public bool Retriable {get;}

        // GitHub refuses for a good while rather than briefly when this
        // address has used up its hourly allowance, and answering that
        // the same way as a moment's hiccup turns working once into
        // trying for minutes. RetryAt is when it says asking again is
        // worth trying, when it says.
        public bool RateLimited {get;init;}
        public DateTimeOffset? RetryAt {get;init;}

        public string Report() => Operation.Report(this);
}

internal static class NetText
{
    /// <summary>
    /// Every stage not listed, Redirect included, reads as following a redirect.
    /// </summary>
    public static string StageName(NetStage stage) => stage switch
    {
        NetStage.Lookup => "looking up the name (DNS)",
        NetStage.Connect => "connecting",
        NetStage.Secure => "the secure handshake",
        NetStage.Answer => "waiting for the answer",
        NetStage.Status => "the server's answer",
        NetStage.Read => "reading the file",
        _ => "following a redirect",
    };

    // Download hosts aren't GitHub's own names, and the error should
    // say which kind of name failed.
    public static string Where(string host, int hop, bool proxy = false)
        => proxy ? "the proxy " + host
        : hop != 0 ? "the download host " + host
        : host;

    public static string Failed(NetStage stage, string host, int hop, string reason, bool proxy = false)
    {
        string where = Where(host, hop, proxy);

        // The note that GitHub sent the request on is added only for a download host reached by
        // redirect, never for the first host or a proxy.
        string reached = hop == 0 || proxy
            ? ""
            : " (GitHub itself answered and sent the request there)";

        return stage switch
        {
            NetStage.Lookup =>
                $"The DNS lookup for {where} failed ({reason}): Windows couldn't turn that name into an address{reached}. Check the internet connection, and any VPN, DNS filter or firewall.",

            NetStage.Connect =>
                $"Couldn't connect to {where}{reached}: {reason}. Something between this PC and it (a firewall, a VPN or proxy, the network or the provider) isn't letting the connection through.",

            NetStage.Secure =>
                $"The secure connection to {where} couldn't be set up ({reason}){reached}. A VPN, proxy, antivirus or firewall that inspects secure traffic, or a wrong date or time on this PC, is the usual cause.",

            NetStage.Answer =>
                $"{Capital(where)} {reason}{reached}. A firewall, a proxy or a network sign-in page can hold the request back.",

            NetStage.Read =>
                $"The connection to {where} {reason}{reached}.",

            NetStage.Redirect =>
                "GitHub's answer sent the request on in a way the program doesn't follow (" + reason + ").",

            _ => Capital(where) + " answered " + reason + ".",
        };
    }

    internal static string Capital(string text)
        => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}

// The HttpClient everything gets its files through.
internal static class NetClient
{
    // Carries an operation on a request.
    public static readonly HttpRequestOptionsKey<NetOperation> OperationKey = new ("welmelix.net.operation");
    /// <summary>
    /// The shared client is built on first use and then reused, so its connection pool lasts for
    /// the life of the process.
    /// </summary>
    private static readonly Lazy<HttpClient> shared = new (() => Create());
    public static HttpClient Shared => shared.Value;

    // The handler every client is built on. Redirects are followed by
    // GetAsync rather than by the handler.
    public static SocketsHttpHandler CreateHandler(IWebProxy? proxy = null)
    {
        SocketsHttpHandler handler = new ()
        {
            AllowAutoRedirect = false,
            ConnectCallback = HappyEyeballs.ConnectCallback,
            // Room for the name lookup and the connection attempts, plus
            // a margin.
            ConnectTimeout = HappyEyeballs.DnsBudget + HappyEyeballs.ConnectBudget + TimeSpan.FromSeconds(5),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),

            // A chance to be identified: a proxy may require
            // authentication.
            DefaultProxyCredentials = CredentialCache.DefaultCredentials,
        };

        if (proxy is not null)
        {
            handler.UseProxy = true;
            handler.Proxy = proxy;
        }
        return handler;
    }

    // Building a client proxies through Windows' system proxy by default.
    public static HttpClient Create(HttpMessageHandler? handler = null)
    {
        // The client disposes only a handler it built itself. A handler passed in stays owned by
        // the caller.
        HttpClient client = new (handler ?? CreateHandler(), disposeHandler: handler is null)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        // GitHub answers a request without one badly.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("VelleTia/1.0");
        return client;
    }

    // Follows redirects here rather than letting the handler do it, so
    // every address can be checked.
    public static async Task<HttpResponseMessage> GetAsync
        (string url, NetOperation op, NetRequest? options, CancellationToken ct)
    {
        options ??= new ();
        HttpClient client = options.Client ?? Shared;

        Uri? current = Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ? uri : null;
        if (current is null)
            throw new NetworkFailure("The address " + url + " isn't usable.", NetStage.Redirect, op, retriable: false);

        int hop = 0;
        while (true)
        {
            // hop counts the redirects already followed. With MaxRedirects = 5, hops 0 to 5 are
            // sent, and a sixth redirect fails here once hop reaches 6.
            if (hop > options.MaxRedirects)
                throw new NetworkFailure(
                    NetText.Failed(NetStage.Redirect, current.Host, hop, $"more than {options.MaxRedirects} redirects"),
                    NetStage.Redirect, op, retriable: false);

            // This check runs for the first address too, so a plain http address passed in by the
            // caller is refused unless AllowPlainHttp is set.
            if (current.Scheme != Uri.UriSchemeHttps
                && !(options.AllowPlainHttp && current.Scheme == Uri.UriSchemeHttp))
            {
                op.BeginHop(hop, current);
                op.Log("refused: " + ForLog(current) + " is not https");
                throw new NetworkFailure(
                    NetText.Failed(NetStage.Redirect, current.Host, hop, "it leads to an address that isn't https"),
                    NetStage.Redirect, op, retriable: false);
            }

            op.BeginHop(hop, current);
            op.Log("GET " + ForLog(current) + (hop > 0 ? $" (redirect {hop})" : ""));

            using HttpRequestMessage request = new (HttpMethod.Get, current);
            // Only the first request carries the caller's headers: they
            // might name something the next host shouldn't see.
            if (hop is 0)
                options.Configure?.Invoke(request);

            request.Options.Set(OperationKey, op);

            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The limit covers only the wait for the headers, because SendAsync returns at
            // ResponseHeadersRead. Reading the body has its own stall limit in ReadTextAsync.
            timeout.CancelAfter(options.AnswerTimeout);

            // ResponseHeadersRead: the status and Location are in the
            // headers, and reading the body here could run away with the
            // connection before it can be classified.
            HttpResponseMessage response;
            // The filter lets a cancellation through untouched only when the caller's own token
            // asked for it. Everything else is classified, including a cancel caused by the answer
            // timer. timedOut is true only when the linked source fired while the caller's token
            // didn't, so the two causes of the same exception are told apart.
            try
            {
                response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                throw Classify(ex, op, timedOut: timeout.IsCancellationRequested && !ct.IsCancellationRequested,
                    options.AnswerTimeout);
            }

            op.Log($"answer {(int)response.StatusCode} {response.ReasonPhrase} from {current.Host}");

            // Every non-redirect status is returned to the caller, errors included. The caller
            // decides whether to turn it into StatusFailure.
            if (!IsRedirect(response.StatusCode))
                return response;

            // The body isn't used: a redirect's own body is usually a page
            // of its own.
            Uri? target = response.Headers.Location;
            // The redirect answer is disposed before the next request, so its connection can go
            // back to the pool. Location has already been copied into target.
            response.Dispose();
            if (target is null)
                throw new NetworkFailure(
                    NetText.Failed(NetStage.Redirect, current.Host, hop, "it names no address to go to"),
                    NetStage.Redirect, op, retriable: false);

            // A relative Location is resolved against the address that sent it. The resolved
            // address then goes round the loop again, so it is checked for https and counted
            // against MaxRedirects like any other.
            current = target.IsAbsoluteUri ? target : new Uri(current, target);
            op.Log("redirected to " + current.Host);
            hop++;
        }
    }

    private static bool IsRedirect(HttpStatusCode code)
        => code is HttpStatusCode.MovedPermanently
            or HttpStatusCode.Redirect
            or HttpStatusCode.RedirectMethod
            or HttpStatusCode.TemporaryRedirect
            or HttpStatusCode.PermanentRedirect;

    // Host and path only: several of the addresses here carry signed query
    // strings, and those are credentials.
    private static string ForLog(Uri uri)
        => $"{uri.Scheme}://{uri.Authority}{uri.AbsolutePath}{(uri.Query.Length > 0 ? "?..." : "")}";

    // The exception and its inner exceptions, outermost first.
    private static IEnumerable<Exception> Chain(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
            yield return e;
    }

    private static NetworkFailure Classify(Exception ex, NetOperation op, bool timedOut, TimeSpan limit)
    {
        string host = op.Host;
        int hop = op.DownloadHop;

        op.Log("failed: " + string.Join(" <- ", Chain(ex).Select(e => e.GetType().Name + ": " + e.Message)));

        List<Exception> chain = Chain(ex).ToList();

        // Only the first ConnectFailure found, outermost first, is used.
        List<ConnectFailure> connectFailures = [.. chain.OfType<ConnectFailure>()];

        // A ConnectFailure anywhere in the chain takes priority over every other test. It carries
        // its own stage and host, and a host other than the operation's is reported as the proxy.
        if (connectFailures.FirstOrDefault() is ConnectFailure failure)
            return new NetworkFailure(
                NetText.Failed(failure.Stage, failure.Host, hop, failure.Reason,
                    proxy: !string.Equals(failure.Host, host, StringComparison.OrdinalIgnoreCase)),
                failure.Stage, op, ex, retriable: true);

        // A timeout is handled first: a server that connects and then
        // sends nothing reads as "didn't answer in N s".
        bool timeoutOccurred = timedOut || ex is OperationCanceledException or TimeoutException;
        if (timeoutOccurred)
        {
            // op.Stage records how far the request got. At Connect or earlier, the server was
            // never reached, so the wording doesn't claim it connected. {limit.TotalSeconds:0.#}
            // shows 30 s as "30" and 2.5 s as "2.5".
            string waited = op.Stage <= NetStage.Connect
                ? $"didn't answer within {limit.TotalSeconds:0.#} s"
                : $"connected but didn't answer within {limit.TotalSeconds:0.#} s";

            return new NetworkFailure(
                NetText.Failed(NetStage.Answer, host, hop, waited),
                NetStage.Answer, op, ex, retriable: true);
        }

        // The authentication error's own inner message is added only when it says something
        // different, so the same sentence isn't printed twice.
        if (chain.OfType<AuthenticationException>().FirstOrDefault() is {} authenticationException)
        {
            string detail = authenticationException.InnerException is null
                || authenticationException.InnerException.Message == authenticationException.Message
                    ? authenticationException.Message
                    : authenticationException.Message + " " + authenticationException.InnerException.Message;

            return new NetworkFailure(
                NetText.Failed(NetStage.Secure, host, hop, detail.TrimEnd('.')),
                NetStage.Secure, op, ex, retriable: true);
        }

        // These HttpRequestError checks look only at the outermost exception, unlike the chain
        // searches around them.
        if (ex is HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError })
            return new NetworkFailure(
                NetText.Failed(NetStage.Secure, host, hop, "the handshake failed"),
                NetStage.Secure, op, ex, retriable: true);

        if (ex is HttpRequestException { HttpRequestError: HttpRequestError.ProxyTunnelError })
            return new NetworkFailure(
                NetText.Failed(NetStage.Connect, host, hop, "the proxy didn't open the connection (it may need a sign-in)"),
                NetStage.Connect, op, ex, retriable: true);

        // A refused connection or a reset is usually the network, a filter,
        // or the server in a bad moment.

        if (chain.OfType<SocketException>().FirstOrDefault() is {} socket)
            return new NetworkFailure(
                NetText.Failed(
                    op.Stage <= NetStage.Connect ? NetStage.Connect : NetStage.Answer,
                    host, hop, op.Stage <= NetStage.Connect
                        ? socket.SocketErrorCode.ToString()
                        : $"closed the connection ({socket.SocketErrorCode})"),
                op.Stage <= NetStage.Connect ? NetStage.Connect : NetStage.Answer,
                op, ex);

        // This is the fallback. The innermost message is used after connecting because it usually
        // names the concrete cause, while the outer ones are generic.
        NetStage stage = op.Stage <= NetStage.Connect ? NetStage.Connect : NetStage.Answer;
        string reason = stage == NetStage.Connect
            ? ex.Message
            : "closed the connection without a proper answer (" + chain.Last().Message.TrimEnd('.') + ")";
        return new NetworkFailure(NetText.Failed(stage, host, hop, reason), stage, op, ex);
    }

    // An answer with a status at all is an answer, and a network problem
    // is the wrong thing to say for a 404 (the repository or the tag
    // isn't there) or a 403 (GitHub's hourly limit ran out).
    public static NetworkFailure StatusFailure(HttpResponseMessage response, NetOperation op)
    {
        HttpStatusCode status = response.StatusCode;
        string host = op.Host;
        int hop = op.DownloadHop;

        // A 403 or 429 carrying a spent X-RateLimit-Remaining or a
        // Retry-After is the limit being used up, and says when it lets
        // this address ask again. Other 403's are something else, and
        // keep the other wording.
        static string? Header(string name, HttpResponseMessage response)
            => response.Headers.TryGetValues(name, out IEnumerable<string>? values) ? values.FirstOrDefault() : null;

        // A 403 without either header isn't treated as the rate limit and falls through to the
        // general wording.
        if (status is HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests
            && (Header("X-RateLimit-Remaining", response) == "0" || Header("Retry-After", response) is not null))
        {
            // The reset time given by X-RateLimit-Reset, in Unix seconds, is preferred.
            // Retry-After is used only when that is missing or unreadable. For example,
            // "Retry-After: 120" gives now plus 2 minutes. A Retry-After that isn't a whole number
            // leaves when null, and the message then names no time.
            DateTimeOffset? when = long.TryParse(Header("X-RateLimit-Reset", response), out long epoch)
                ? DateTimeOffset.FromUnixTimeSeconds(epoch)
                : null;
            if (when is null && int.TryParse(Header("Retry-After", response), out int after))
                when = DateTimeOffset.Now.AddSeconds(after);

            string wait = when.HasValue ? $" It lets this address ask again at {when.Value.ToLocalTime():HH:mm}." : "";
            op.Log($"{(int)status}: GitHub's rate limit for this address is used up"
                + (when.HasValue ? $" until {when.Value.ToLocalTime():HH:mm:ss}" : ""));
            return new NetworkFailure(
                NetText.Capital(host) + " refused the request because this internet address has used up its limit of requests (GitHub allows 60 an hour without signing in)."
                + wait,
                NetStage.Status, op, status: status) { RateLimited = true, RetryAt = when };
        }

        // ReasonPhrase can be empty (HTTP/2, some proxies); don't leave a
        // trailing space.
        string answer = $"{(int)status} {response.ReasonPhrase}".Trim();
        op.Log("status " + answer + " from " + host);

        // A proxy demanding a sign-in is answered with 407.
        if (status is HttpStatusCode.ProxyAuthenticationRequired)
            return new NetworkFailure(
                "The proxy this PC uses asks for a sign-in (407 Proxy Authentication Required), and the Windows login wasn't accepted. Ask whoever runs the proxy, or try without it.",
                NetStage.Status, op, status: status);

        // A 404 is marked not retriable and isn't told to try again, since asking later finds the
        // same missing repository or tag. Every other status may pass.
        return new NetworkFailure(
            NetText.Failed(NetStage.Status, host, hop, answer)
                + (status is HttpStatusCode.NotFound ? "" : " Try again in a while."),
            NetStage.Status, op, status: status, retriable: status is not HttpStatusCode.NotFound);
    }

    // A read that stalls or breaks off part-way through.
    public static NetworkFailure ReadFailure(Exception ex, NetOperation op, bool stalled, TimeSpan stall)
    {
        // The stage is set here so the failure and anything reading op afterwards see the read
        // stage, whatever stage op was at before.
        op.Stage = NetStage.Read;
        string reason = stalled
            ? $"stopped sending data for {stall.TotalSeconds:0.#} s"
            : "was lost while the file was being read (" + Chain(ex).Last().Message.TrimEnd('.') + ")";

        op.Log("read failed: " + (stalled
            ? "no data for " + stall.TotalSeconds.ToString("0.#") + " s"
            : string.Join(" <- ", Chain(ex).Select(e => e.Message))));

        return new NetworkFailure(
            NetText.Failed(NetStage.Read, op.Host, op.DownloadHop, reason),
            NetStage.Read, op, ex);
    }

    // Reads a small text answer. The stall limit is about the server
    // going quiet, not about how long the whole answer takes, and the
    // size limit keeps a wrong address from being read whole.
    public static async Task<string> ReadTextAsync
        (HttpResponseMessage response, NetOperation op, TimeSpan stall, int limit, CancellationToken ct)
    {
        // A declared length over the limit fails before any byte is read. A missing or false
        // length is still caught by the running total below.
        if (response.Content.Headers.ContentLength is long declared && declared > limit)
            throw new NetworkFailure(
                NetText.Failed(NetStage.Read, op.Host, op.DownloadHop,
                    $"the answer is {declared:N0} bytes, which is more than is expected here"),
                NetStage.Read, op, retriable: false);

        using MemoryStream buffer = new ();
        using CancellationTokenSource stalled = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // NetworkFailure is let through so the size errors thrown inside keep their wording. A
        // cancel that came from the caller's token is also let through.
        // stalled.IsCancellationRequested then tells a stall apart from a broken connection.
        try
        {
            stalled.CancelAfter(stall);
            await using Stream input = await response.Content.ReadAsStreamAsync(stalled.Token).ConfigureAwait(false);

            byte[] chunk = new byte[16 * 1024];
            while (true)
            {
                // The timer is restarted before each read, so stall bounds the silence between
                // chunks, not the whole transfer. A slow but steady answer may take any length of
                // time.
                stalled.CancelAfter(stall);
                int n = await input.ReadAsync(chunk, stalled.Token).ConfigureAwait(false);
                if (n <= 0)
                    break;

                // The check comes before writing, so the buffer never holds more than limit bytes.
                // With limit 65,536 and 16 KiB chunks, four full chunks fill it exactly, and any
                // further byte fails.
                if (buffer.Length + n > limit)
                    throw new NetworkFailure(
                        NetText.Failed(NetStage.Read, op.Host, op.DownloadHop,
                            "the answer is longer than is expected here"),
                        NetStage.Read, op, retriable: false);

                buffer.Write(chunk, 0, n);
            }
        }
        catch (Exception ex) when (ex is not NetworkFailure
            && (ex is not OperationCanceledException || !ct.IsCancellationRequested))
        {
            throw ReadFailure(ex, op, stalled: stalled.IsCancellationRequested, stall);
        }

        op.Log($"read {buffer.Length:N0} bytes");

        // UTF-8 decoding turns a BOM into U+FEFF rather than skipping it,
        // so it's removed before decoding.
        ReadOnlySpan<byte> raw = buffer.GetBuffer().AsSpan(0, (int)buffer.Length);
        if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
            raw = raw[3..];

        return Encoding.UTF8.GetString(raw);
    }
}

// What a download sequence needs to know about GitHub: the addresses,
// and nothing else. Taken as a parameter so everything beyond it can be
// checked against a throwaway origin with the same outcomes the real one
// produces.
internal sealed record ReleaseEndpoints(string Web, string Api, string Repository, bool AllowPlainHttp = false)
{
    /// <summary>
    /// Plain http is never allowed for the real origin. Only a throwaway origin given by the caller
    /// can set it.
    /// </summary>
    public static ReleaseEndpoints GitHub(string repository) => new
        (
            Web: "https://github.com", Api: "https://api.github.com",
            Repository: repository, AllowPlainHttp: false
        );

    // The release.json of the latest release, and the API's description
    // of the latest release.
    public string DirectUrl => Web + "/" + Repository + "/releases/latest/download/release.json";
    public string ApiUrl => Api + "/repos/" + Repository + "/releases/latest";
}
}
