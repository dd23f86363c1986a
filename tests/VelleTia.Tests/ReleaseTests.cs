/*
 * Tests how the release description is fetched, how failed lookups are reported, how a downloads
 * folder is listed for offline use, and how release.json is parsed. FakeHttp sits under the real
 * client: it answers every request from the test's function and records each address asked,
 * repeats included, so a test can count retries and check which routes were tried. Fast builds the
 * fetch timing from that client with a one-millisecond pause between tries, so retries cost no
 * real time. All fetch tests share Endpoints and compare request addresses with its DirectUrl and
 * ApiUrl.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using VelleTia.Setup;

namespace VelleTia.Tests;

/// <summary>Answers every request from a function, as the web would; the addresses asked are kept.</summary>
internal sealed class FakeHttp(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Kept in request order with duplicates, so a retry shows up as a second copy of the same
    /// address.
    /// </summary>
    public List<string> Asked { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The lock is taken here, where each request adds its address.
        lock (Asked) Asked.Add(request.RequestUri!.AbsoluteUri);
        return Task.FromResult(answer(request));
    }

    /// <summary>
    /// A 200 response whose body is the given text, encoded as UTF-8.
    /// </summary>
    public static HttpResponseMessage Text(string text) => new(HttpStatusCode.OK) { Content = new StringContent(text, Encoding.UTF8) };
}

public class ReleaseTests
{
    /// <summary>
    /// Sizes 3 and 5 are what the offline test writes against. The file has no shaderPack or
    /// launcher entry, so those parse to null.
    /// </summary>
    private const string ReleaseJson = """
        {"tag":"v1.2","commit":"0123456789abcdef0123456789abcdef01234567",
         "game":{"title":"The Game","titleId":"545407F8","xexVersion":"1.0","files":[{"path":"default.xex","size":10,"sha256":"aa"}]},
         "tools":{"mingit":{"version":"2.0","url":"https://example.invalid/dl/MinGit-2.0.zip","sha256":"bb","size":3}},
         "sdkBundle":{"asset":"rexglue-sdk.zip","sha256":"cc","size":5,"sdkCommit":"dd","toolchain":"clang","llvmMingw":"20240101","patchesDigest":"ee"},
         "installer":{"asset":"setup.exe","sha256":"ff","size":7}}
        """;

    /// <summary>
    /// With a one-millisecond pause, the retry after a failed direct request adds no noticeable
    /// time to a test.
    /// </summary>
    private static ReleaseFetch.Timing Fast(FakeHttp http) => new() { Client = NetClient.Create(http), RetryPause = TimeSpan.FromMilliseconds(1) };

    private static readonly ReleaseEndpoints Endpoints = new("https://example.invalid", "https://api.example.invalid", "owner/repo");

    [Fact]
    public async Task ApiRoadIsTakenAfterTheDirectOneFails()
    {
        var download = Endpoints.Web + "/owner/repo/releases/download/v1.2/release.json";
        // The direct address answers 503, the API lists release.json with a download address, and
        // that address returns the JSON. Anything else gets a 404, so a request to an unexpected
        // address would fail the fetch.
        var http = new FakeHttp(request => request.RequestUri!.AbsoluteUri switch
        {
            var u when u == Endpoints.DirectUrl => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable),
            var u when u == Endpoints.ApiUrl => FakeHttp.Text($$"""{"assets":[{"name":"release.json","browser_download_url":"{{download}}"}]}"""),
            var u when u == download => FakeHttp.Text(ReleaseJson),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        List<string> steps = [];
        var op = new NetOperation("test");

        // Trace: direct gets 503, one more direct try gets 503, then the API listing, then the
        // download. Each stage reports one step line, and the route reported is Api.
        var (text, route) = await ReleaseFetch.FetchAsync(Endpoints, op, steps.Add, CancellationToken.None, Fast(http));

        Assert.Equal(ReleaseJson, text);
        Assert.Equal(ReleaseRoute.Api, route);
        Assert.Equal(["Looking up the latest release…", "Trying again…", "Asking GitHub's API instead…"], steps);
        // Exactly two direct requests: the 503 is retried once before the API is tried.
        Assert.Equal(2, http.Asked.Count(u => u == Endpoints.DirectUrl));
        Assert.Contains(op.Events, e => e.Contains("the API names release.json at " + download));

        // A 404 on the direct road is final: no second try, no API.
        var missing = new FakeHttp(_ => new HttpResponseMessage(HttpStatusCode.NotFound));
        // Every address answers 404 here, so the single recorded request shows that neither a
        // retry nor the API followed.
        var failure = await Assert.ThrowsAsync<NetworkFailure>(() => ReleaseFetch.FetchAsync(Endpoints, new NetOperation("test"), null, CancellationToken.None, Fast(missing)));
        Assert.Contains("404", failure.Plain);
        Assert.Single(missing.Asked);
    }

    [Fact]
    public async Task BothRoadsFailingNamesBoth()
    {
        // The reset lies half an hour ahead, so the message must show it as a local HH:mm clock
        // time.
        var reset = DateTimeOffset.UtcNow.AddMinutes(30);
        var http = new FakeHttp(request =>
        {
            // Only the direct address gets the 503. Every other request gets a 403 whose headers
            // say no requests remain until the reset.
            if (request.RequestUri!.AbsoluteUri == Endpoints.DirectUrl) return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            var limited = new HttpResponseMessage(HttpStatusCode.Forbidden);
            limited.Headers.Add("X-RateLimit-Remaining", "0");
            limited.Headers.Add("X-RateLimit-Reset", reset.ToUnixTimeSeconds().ToString());
            return limited;
        });

        var failure = await Assert.ThrowsAsync<NetworkFailure>(() => ReleaseFetch.FetchAsync(Endpoints, new NetOperation("test"), null, CancellationToken.None, Fast(http)));

        // The thrown failure is the direct one (503) and is not retriable. The API's rate-limited
        // failure travels as its single Also entry, and Report lists the GET for both addresses.
        Assert.False(failure.Retriable);
        Assert.Contains("503", failure.Plain);
        Assert.Contains($"its limit of requests for this address is used up until {reset.ToLocalTime():HH:mm}", failure.Plain);
        Assert.True(Assert.IsType<NetworkFailure>(Assert.Single(failure.Also)).RateLimited);
        var report = failure.Report();
        Assert.Contains("GET " + Endpoints.DirectUrl, report);
        Assert.Contains("GET " + Endpoints.ApiUrl, report);
        Assert.Contains("also failed:", report);
    }

    [Fact]
    public async Task RedirectToHttpIsRefused()
    {
        // Every request is answered with a 302 to an http address.
        var http = new FakeHttp(_ =>
        {
            var moved = new HttpResponseMessage(HttpStatusCode.Found);
            moved.Headers.Location = new Uri("http://downloads.example.invalid/release.json");
            return moved;
        });

        var failure = await Assert.ThrowsAsync<NetworkFailure>(() =>
            ReleaseFetch.FetchAsync(Endpoints, new NetOperation("test"), null, CancellationToken.None, Fast(http)));

        Assert.Equal(NetStage.Redirect, failure.Stage);
        Assert.False(failure.Retriable);
        Assert.Contains("isn't https", failure.Plain);
        // Only one request was made: the http redirect was neither followed nor retried, and the
        // API was not tried.
        Assert.Equal([Endpoints.DirectUrl], http.Asked);
    }

    [Fact]
    public async Task OfflineListShowsAMissingOrWrongSizedFile()
    {
        using var temp = new TempFolder();
        File.WriteAllText(Path.Combine(temp.Path, "release.json"), ReleaseJson);
        File.WriteAllBytes(Path.Combine(temp.Sub("tools"), "MinGit-2.0.zip"), new byte[2]);
        // The folder path is passed wrapped in quotes, as pasted, and must still be found.
        var source = ReleaseSource.FromDownloads("\"" + temp.Path + "\"");

        var release = await source.LoadAsync(CancellationToken.None, null);

        Assert.Equal("v1.2", release.Tag);
        Assert.Equal("https://github.com/" + ReleaseSource.Repository + ".git", source.GitUrl);
        // No route is set because nothing came over the network.
        Assert.Null(source.Route);
        var files = source.OfflineFiles();
        // The SDK asset is missing, and the MinGit zip holds 2 bytes where release.json says 3, so
        // both rows are not present. Rows list the SDK asset first, then tools.
        Assert.Equal(
            [new OfflineFile("rexglue-sdk.zip", source.AssetUrl("rexglue-sdk.zip"), 5, false),
             new OfflineFile("MinGit-2.0.zip", "https://example.invalid/dl/MinGit-2.0.zip", 3, false)],
            files);

        // Zero-filled files of the listed sizes make every row present, so presence rests on name
        // and size, not on content.
        File.WriteAllBytes(Path.Combine(temp.Path, "rexglue-sdk.zip"), new byte[5]);
        File.WriteAllBytes(Path.Combine(temp.Path, "tools", "MinGit-2.0.zip"), new byte[3]);
        Assert.All(source.OfflineFiles(), f => Assert.True(f.Present));
    }

    [Fact]
    public async Task ReleaseJsonIsParsedOrRefusedPlainly()
    {
        var release = ReleaseInfo.Parse(ReleaseJson);
        Assert.Equal("0123456789abcdef0123456789abcdef01234567", release.Commit);
        Assert.Equal("545407F8", release.Game.TitleId);
        Assert.Equal(new GameFileInfo("default.xex", 10, "aa"), Assert.Single(release.Game.Files));
        Assert.Equal("https://example.invalid/dl/MinGit-2.0.zip", release.Tools["mingit"].Url);
        Assert.Equal("20240101", release.SdkBundle.LlvmMingw);
        Assert.Equal(new ReleaseAsset("setup.exe", "ff", 7), release.Installer);
        Assert.Null(release.ShaderPack);
        Assert.Null(release.Launcher);

        // Renaming the required commit property, or nulling titleId, makes parsing throw instead
        // of yielding a partial release.
        Assert.Throws<JsonException>(() => ReleaseInfo.Parse(ReleaseJson.Replace("\"commit\"", "\"commitment\"")));
        Assert.Throws<JsonException>(() => ReleaseInfo.Parse(ReleaseJson.Replace("\"titleId\":\"545407F8\"", "\"titleId\":null")));

        using var temp = new TempFolder();
        var source = ReleaseSource.FromDownloads(temp.Path);
        // An empty folder fails with a plain sentence naming it.
        var missing = await Assert.ThrowsAsync<SetupException>(() => source.LoadAsync(CancellationToken.None, null));
        Assert.Equal("There is no release.json in " + temp.Path + ".", missing.Plain);

        // A page that isn't JSON fails as unreadable, and the JsonException is kept as the inner
        // exception.
        File.WriteAllText(Path.Combine(temp.Path, "release.json"), "<html>Sign in to the network</html>");
        var unreadable = await Assert.ThrowsAsync<SetupException>(() => source.LoadAsync(CancellationToken.None, null));
        Assert.Equal("The release.json in " + temp.Path + " isn't one the setup can read.", unreadable.Plain);
        Assert.IsType<JsonException>(unreadable.InnerException);
    }
}
