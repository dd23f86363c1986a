// Stand-in for GitHub (see StandIn.cs): it writes and serves the game's releases, repository and disc images.
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace StandInGitHub;

/// <summary>
/// The stand-in's folder served on 127.0.0.1 as GitHub lays it out, over http (<see cref="Web"/>) and https
/// (<see cref="Https"/>, with the certificate in <see cref="CaFile"/>), until disposed.
/// </summary>
public sealed class Served : IDisposable
{
    private const string Repo = "/" + StandIn.Repository;
    private readonly WebApplication app;
    private readonly string dir;
    private readonly int? failDirect;

    internal Served(string dir, int? failDirect)
    {
        this.dir = dir;
        this.failDirect = failDirect;
        var state = StandIn.State.Load(dir);
        Web = state.Web;
        Https = state.Https;
        CaFile = Path.Combine(dir, "ca.pem");
        var certificate = X509Certificate2.CreateFromPemFile(CaFile, Path.Combine(dir, "key.pem"));

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // No console lifetime: it would take over the signals of a test process that serves in-process.
        builder.Services.AddSingleton<IHostLifetime, QuietLifetime>();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, state.WebPort);
            kestrel.Listen(IPAddress.Loopback, state.HttpsPort, listen => listen.UseHttps(certificate));
        });
        app = builder.Build();
        app.Run(AnswerAsync);
        app.StartAsync().GetAwaiter().GetResult();
    }

    /// <summary>http://127.0.0.1:P: the web address (releases, downloads, the repository).</summary>
    public string Web { get; }

    /// <summary>https://127.0.0.1:Q: the same, over https, where release.json's tool archives are.</summary>
    public string Https { get; }

    /// <summary>DIR/ca.pem: the server's self-signed certificate, for SSL_CERT_FILE.</summary>
    public string CaFile { get; }

    public void Dispose()
    {
        app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)app).Dispose();
    }

    private async Task AnswerAsync(HttpContext context)
    {
        var path = context.Request.Path.Value ?? "";
        // Read on each request, so a release published by another process is the latest at once.
        var state = StandIn.State.Load(dir);
        var latest = Repo + "/releases/latest/download/";
        var download = Repo + "/releases/download/";
        if (path.StartsWith(latest, StringComparison.Ordinal))
        {
            var asset = path[latest.Length..];
            if (failDirect is { } code && asset == "release.json")
            {
                context.Response.StatusCode = code;
                return;
            }
            context.Response.Redirect(download + state.Latest + "/" + asset);
        }
        else if (path.StartsWith(download, StringComparison.Ordinal))
        {
            await SendAsync(context, Path.Combine(dir, "releases"), path[download.Length..]);
        }
        else if (path == "/repos" + Repo + "/releases/latest")
        {
            var folder = Path.Combine(dir, "releases", state.Latest);
            await context.Response.WriteAsJsonAsync(new Dictionary<string, object>
            {
                ["tag_name"] = state.Latest,
                ["html_url"] = $"{state.Web}{Repo}/releases/tag/{state.Latest}",
                ["assets"] = Directory.GetFiles(folder).Order(StringComparer.Ordinal).Select(f => new Dictionary<string, object>
                {
                    ["name"] = Path.GetFileName(f),
                    ["size"] = new FileInfo(f).Length,
                    ["browser_download_url"] = $"{state.Web}{download}{state.Latest}/{Path.GetFileName(f)}",
                }).ToList(),
            });
        }
        else if (path.StartsWith(Repo + ".git/", StringComparison.Ordinal))
        {
            // The bare repository's files as they are: git clones over this "dumb" http.
            await SendAsync(context, Path.Combine(dir, StandIn.BareName), path[(Repo.Length + 5)..]);
        }
        else
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
        }
    }

    private static async Task SendAsync(HttpContext context, string root, string relative)
    {
        var file = Path.GetFullPath(Path.Combine(root, relative));
        if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        context.Response.ContentType = "application/octet-stream";
        context.Response.ContentLength = new FileInfo(file).Length;
        if (Path.GetFileName(file) == StandIn.InstallerName)
        {
            // The installer comes in pieces a quarter of a second apart, as over a slow link, so that the
            // launcher's progress while it downloads it can be seen.
            var bytes = await File.ReadAllBytesAsync(file);
            for (var at = 0; at < bytes.Length; at += 1024)
            {
                await context.Response.Body.WriteAsync(bytes.AsMemory(at, Math.Min(1024, bytes.Length - at)));
                await context.Response.Body.FlushAsync();
                await Task.Delay(250);
            }
            return;
        }
        await context.Response.SendFileAsync(file);
    }

    private sealed class QuietLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
