using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text.Json;

namespace VelleTia;

/// <summary>
/// Reads release.json off the release's addresses. A direct download comes first, tried twice; if that
/// fails transiently, GitHub's API is asked which asset of the release is release.json, and that URL is
/// only used when it lies under this repository's release downloads. When both roads fail, one
/// NetworkFailure names both.
/// </summary>
internal static class ReleaseFetch
{
    /// <summary>
    /// Timing values only bound waits and size; a null Client leaves the choice of client to
    /// NetClient.
    /// </summary>
    public sealed record Timing
    {
        /// <summary>Longest wait for the first answer of the direct road's first try.</summary>
        public TimeSpan FirstAnswer { get; init; } = TimeSpan.FromSeconds(30);

        /// <summary>Longest wait for an answer on the direct road's second try and on the API's road.</summary>
        public TimeSpan LaterAnswer { get; init; } = TimeSpan.FromSeconds(20);

        /// <summary>Pause between the two tries of the direct road.</summary>
        public TimeSpan RetryPause { get; init; } = TimeSpan.FromSeconds(2);

        /// <summary>Longest stretch without the transfer going forward.</summary>
        public TimeSpan Stall { get; init; } = TimeSpan.FromSeconds(30);

        /// <summary>Largest release.json accepted.</summary>
        public int MaxBytes { get; init; } = 2 * 1024 * 1024;

        /// <summary>A client to share, or null.</summary>
        public HttpClient? Client { get; init; }
    }

    /// <summary>
    /// The text of release.json and which road it came off. Throws NetworkFailure when both roads fail,
    /// with <see cref="NetworkFailure.Also"/> holding the API road's failure, so the detail reads both.
    /// A direct failure that is not worth retrying is thrown at once.
    /// </summary>
    public static async Task<(string Text, ReleaseRoute Route)> FetchAsync(ReleaseEndpoints endpoints,
        NetOperation op, Action<string>? status, CancellationToken ct, Timing? timing = null)
    {
        // A null timing means the defaults below: 30 s first answer, 20 s later answers, 2 s
        // pause, 30 s stall, 2 MiB.
        timing ??= new Timing();

        // Holds the last retriable direct failure; it becomes the main failure when the API road
        // also fails.
        NetworkFailure? direct = null;
        // Exactly two direct tries. The first waits FirstAnswer, the second LaterAnswer, and the
        // route returned tells which try worked.
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            status?.Invoke(attempt == 1 ? "Looking up the latest release…" : "Trying again…");
            op.Log(attempt == 1 ? "route 1: release.json at its address" : "route 1 again, after a pause");
            try
            {
                string text = await GetTextAsync(endpoints.DirectUrl, op, endpoints,
                    attempt == 1 ? timing.FirstAnswer : timing.LaterAnswer, timing, configure: null, ct).ConfigureAwait(false);
                return (text, attempt == 1 ? ReleaseRoute.Direct : ReleaseRoute.DirectRetry);
            }
            catch (NetworkFailure failure)
            {
                op.Log($"route 1, try {attempt}, failed: {failure.Plain}");
                // A failure that is not retriable skips the second try and the API road and
                // reaches the caller unchanged.
                if (!failure.Retriable) throw;
                direct = failure;
            }
            // The pause follows only the first try; after the second the API road starts at once.
            // Cancelling ct during the pause throws OperationCanceledException.
            if (attempt == 1) await Task.Delay(timing.RetryPause, ct).ConfigureAwait(false);
        }

        // Reached only after both direct tries failed retriably, so direct is set here.
        status?.Invoke("Asking GitHub's API instead…");
        op.Log("route 2: GitHub's API (the release's list of files)");
        try
        {
            return (await ViaApiAsync(endpoints, op, timing, ct).ConfigureAwait(false), ReleaseRoute.Api);
        }
        catch (NetworkFailure apiFailure)
        {
            op.Log("route 2 failed: " + apiFailure.Plain);
            // The rate-limit text names the local time the limit resets, when the API gave one,
            // otherwise just that the limit is used up.
            string apiNote = apiFailure.RateLimited
                ? " Asking GitHub's API instead didn't work either: its limit of requests for this address is used up"
                  + (apiFailure.RetryAt is { } at ? $" until {at.ToLocalTime():HH:mm}" : "") + "."
                : $" Asking GitHub's API instead didn't work either ({NetText.StageName(apiFailure.Stage)}, {apiFailure.Host}).";
            // The combined failure keeps the direct road's stage, status, host and hop and is
            // marked not retriable. The API failure rides along in Also.
            var both = new NetworkFailure(direct!.Plain + apiNote, direct.Stage, op, direct, direct.StatusCode, false)
            { Host = direct.Host, Hop = direct.Hop, Also = new List<Exception> { apiFailure } };
            throw both;
        }
    }

    private static async Task<string> GetTextAsync(string url, NetOperation op, ReleaseEndpoints endpoints,
        TimeSpan answerTimeout, Timing timing, Action<HttpRequestMessage>? configure, CancellationToken ct)
    {
        var request = new NetRequest
        {
            Client = timing.Client,
            AnswerTimeout = answerTimeout,
            AllowPlainHttp = endpoints.AllowPlainHttp,
            Configure = configure,
        };
        using HttpResponseMessage response = await NetClient.GetAsync(url, op, request, ct).ConfigureAwait(false);
        // Any non-success status becomes a NetworkFailure here, before any body is read.
        if (!response.IsSuccessStatusCode) throw NetClient.StatusFailure(response, op);
        // Reading stops at MaxBytes and when nothing arrives for Stall.
        return await NetClient.ReadTextAsync(response, op, timing.Stall, timing.MaxBytes, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Names release.json through GitHub's API and asks for that address. The URL is only followed when
    /// it belongs to the repository's own release downloads; anything else is refused.
    /// </summary>
    internal static async Task<string> ViaApiAsync(ReleaseEndpoints endpoints, NetOperation op,
        Timing timing, CancellationToken ct)
    {
        // The API road waits LaterAnswer for its answer, on both the listing and the file it
        // names.
        string listing = await GetTextAsync(endpoints.ApiUrl, op, endpoints, timing.LaterAnswer, timing,
            request =>
            {
                // These headers ask for GitHub's JSON media type and pin the REST API version the
                // listing is read in.
                request.Headers.Accept.ParseAdd("application/vnd.github+json");
                request.Headers.Add("X-GitHub-Api-Version", "2022-11-28");
            }, ct).ConfigureAwait(false);

        // Stays null when there is no "assets" array, no asset named exactly "release.json", or
        // that asset has no browser_download_url.
        string? downloadUrl = null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(listing);
            if (document.RootElement.TryGetProperty("assets", out JsonElement assets)
                && assets.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement asset in assets.EnumerateArray())
                {
                    // The name comparison is ordinal and case-sensitive, and the first match wins.
                    if (asset.TryGetProperty("name", out JsonElement name) && name.GetString() == "release.json"
                        && asset.TryGetProperty("browser_download_url", out JsonElement url))
                    { downloadUrl = url.GetString(); break; }
                }
            }
        }
        catch (JsonException error)
        {
            // Malformed JSON is reported at the Status stage so it reads like a bad answer rather
            // than a broken connection.
            throw new NetworkFailure("GitHub's API answered with something that isn't a list of the release's files.",
                NetStage.Status, op, error);
        }

        string expectedPrefix = endpoints.Web + "/" + endpoints.Repository + "/releases/download/";
        // Both a missing entry and a foreign address are given status 404, so callers treat them
        // alike.
        if (downloadUrl == null || !downloadUrl.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase))
            throw new NetworkFailure(downloadUrl == null
                    ? "The latest release has no release.json file."
                    : "GitHub's API named a download address that isn't this repository's release; it was not used.",
                NetStage.Status, op, status: HttpStatusCode.NotFound);

        op.Log("the API names release.json at " + downloadUrl);
        return await GetTextAsync(downloadUrl, op, endpoints, timing.LaterAnswer, timing,
            configure: null, ct).ConfigureAwait(false);
    }
}
