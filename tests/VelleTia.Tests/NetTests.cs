/*
 * Tests the launcher's network helpers: HappyEyeballs putting addresses in the order to try them
 * and racing connection attempts, and NetClient turning HTTP status answers into NetworkFailure
 * values. The race uses a local connect function with a fixed behaviour for each address, and the
 * status answers come from a FakeHttp handler that builds each response from the status and
 * headers given.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace VelleTia.Tests;

public class NetTests
{
    /// <summary>
    /// Addresses from the ranges reserved for documentation.
    /// </summary>
    private static readonly IPAddress V6a = IPAddress.Parse("2001:db8::1"), V6b = IPAddress.Parse("2001:db8::2"),
        V4a = IPAddress.Parse("192.0.2.1"), V4b = IPAddress.Parse("192.0.2.2");

    [Fact]
    public void OrderAlternatesFamiliesAndDropsWhatCantBeUsed()
    {
        // V4a in IPv4-mapped IPv6 form.
        IPAddress mapped = V4a.MapToIPv6();
        // The first family leads and the families alternate; the mapped address reads as V4a and
        // is dropped as a duplicate.
        Assert.Equal([V6a, V4a, V6b, V4b], HappyEyeballs.Order([V6a, V6b, V4a, mapped, V4b], allowIPv6: true));
        // IPv4 leads because the list starts with it; once IPv4 runs out, the rest keep their
        // order.
        Assert.Equal([V4a, V6a, V6b], HappyEyeballs.Order([V4a, V6a, V6b], allowIPv6: true));
        // With IPv6 off, V6a is dropped and the mapped address survives as plain V4a.
        Assert.Equal([V4a], HappyEyeballs.Order([V6a, mapped], allowIPv6: false));
        Assert.Empty(HappyEyeballs.Order([V6a], allowIPv6: false));
    }

    [Fact]
    public async Task ConnectRaceStartsTheNextAddressAndKeepsTheFirstToConnect()
    {
        // V6 addresses never answer, V4a refuses at once, V4b connects.
        static async Task<Socket> Connect(IPAddress address, int port, CancellationToken ct)
        {
            // IPv6 attempts wait until cancelled, so those addresses never answer.
            if (address.AddressFamily == AddressFamily.InterNetworkV6) await Task.Delay(Timeout.Infinite, ct);
            if (address.Equals(V4a)) throw new SocketException((int)SocketError.ConnectionRefused);
            // Any other address gets a new, unconnected socket, which counts as a success.
            return new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }

        // delayMs is the wait before the next address starts; budgetMs bounds the whole race.
        Task<ConnectedSocket> Race(IPAddress[] addresses, int delayMs, int budgetMs = 5000) => HappyEyeballs.ConnectAsync("example.invalid",
            addresses, 443, CancellationToken.None, new NetOperation("test"), TimeSpan.FromMilliseconds(delayMs), TimeSpan.FromMilliseconds(budgetMs), Connect, allowIPv6: true);

        // A silent first address gets company after the delay, and the second one wins.
        var first = await Race([V6a, V4b], 50);
        first.Socket.Dispose();
        Assert.Equal(V4b, first.Address);

        // A refusal starts the next address at once, without waiting out the delay.
        var clock = Stopwatch.StartNew();
        // With a 10-second delay, only V4a's immediate refusal can bring V4b in under 5 seconds.
        var second = await Race([V4a, V4b], 10_000);
        second.Socket.Dispose();
        Assert.Equal(V4b, second.Address);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5));

        // When none connects within the budget, the failure names each address with its reason.
        var failure = await Assert.ThrowsAsync<ConnectFailure>(() => Race([V4a, V6a], 10, 200));
        Assert.Equal(NetStage.Connect, failure.Stage);
        Assert.Contains("192.0.2.1 (IPv4): refused", failure.Reason);
        Assert.Contains("2001:db8::1 (IPv6): no answer in 0.2 s", failure.Reason);
    }

    /// <summary>
    /// Returns the failure StatusFailure builds from a canned answer with this status and these
    /// headers.
    /// </summary>
    private static async Task<NetworkFailure> Refusal(HttpStatusCode status, params (string Name, string Value)[] headers)
    {
        using var client = NetClient.Create(new FakeHttp(_ =>
        {
            var response = new HttpResponseMessage(status);
            foreach (var (name, value) in headers) response.Headers.Add(name, value);
            return response;
        }));
        var op = new NetOperation("test");
        using var answer = await NetClient.GetAsync("https://example.invalid/f", op, new NetRequest { Client = client }, CancellationToken.None);
        return NetClient.StatusFailure(answer, op);
    }

    [Fact]
    public async Task StatusFailuresSayWhatTheAnswerMeans()
    {
        var missing = await Refusal(HttpStatusCode.NotFound);
        Assert.False(missing.Retriable);
        Assert.Equal(NetStage.Status, missing.Stage);
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        // A missing file isn't worth retrying, so the text doesn't suggest it.
        Assert.DoesNotContain("Try again", missing.Plain);

        var reset = DateTimeOffset.UtcNow.AddMinutes(20);
        // A 403 with no requests left and a reset time in Unix seconds reads as a rate limit.
        var limited = await Refusal(HttpStatusCode.Forbidden, ("X-RateLimit-Remaining", "0"), ("X-RateLimit-Reset", reset.ToUnixTimeSeconds().ToString()));
        Assert.True(limited.RateLimited);
        Assert.Equal(reset.ToUnixTimeSeconds(), limited.RetryAt!.Value.ToUnixTimeSeconds());
        // The reset time is shown as local hours and minutes.
        Assert.Contains($"ask again at {reset.ToLocalTime():HH:mm}", limited.Plain);

        var tooMany = await Refusal(HttpStatusCode.TooManyRequests, ("Retry-After", "120"));
        Assert.True(tooMany.RateLimited);
        // Retry-After 120 gives a time about two minutes ahead; the range leaves room for the
        // test's own running time.
        Assert.InRange(tooMany.RetryAt!.Value, DateTimeOffset.Now.AddSeconds(100), DateTimeOffset.Now.AddSeconds(121));

        // A 403 without rate-limit headers is a plain refusal that may be retried and is named by
        // its code.
        var forbidden = await Refusal(HttpStatusCode.Forbidden);
        Assert.False(forbidden.RateLimited);
        Assert.True(forbidden.Retriable);
        Assert.Contains("403", forbidden.Plain);

        var proxy = await Refusal(HttpStatusCode.ProxyAuthenticationRequired);
        // A 407 is explained as the proxy asking for a sign-in.
        Assert.Contains("proxy this PC uses asks for a sign-in", proxy.Plain);
    }
}
