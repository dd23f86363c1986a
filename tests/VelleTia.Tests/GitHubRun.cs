using StandInGitHub;

// The tests run one at a time: a launcher locks its settings while any process named welmelix runs, and the
// programs the tests start are many.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelleTia.Tests;

/// <summary>
/// The stand-in GitHub with its release, written into the test's folder and served on 127.0.0.1, and the settings
/// that point the program at it, as the start script sets them.
/// </summary>
internal sealed class GitHubRun : IDisposable
{
    private readonly Served served;

    public GitHubRun(string folder, int? failDirect = null)
    {
        Dir = Path.Combine(folder, "github");
        StandIn.Write(Dir, Path.Combine(ProgramRun.Root, "stubs", "game", "bin", ProgramRun.Configuration, "net10.0"),
            Path.Combine(ProgramRun.Root, "stubs", "installer", "welmelix-setup.exe"));
        served = StandIn.Serve(Dir, failDirect);
    }

    public string Dir { get; }

    public Dictionary<string, string> Environment => new()
    {
        ["WELMELIX_GITHUB_WEB"] = served.Web,
        ["WELMELIX_GITHUB_API"] = served.Web,
        ["SSL_CERT_FILE"] = served.CaFile,
    };

    /// <summary>
    /// A clone of the served repository at <paramref name="folder"/> (origin is the stand-in), with the program's build
    /// output in launcher/app, built after the clone as a checkout's launcher is: the launcher runs on that checkout.
    /// </summary>
    public string Checkout(string folder)
    {
        TestRepos.Git(Path.GetDirectoryName(folder)!, "clone", "--quiet", served.Web + "/" + StandIn.Repository + ".git", folder);
        var app = ProgramRun.CopyProgram(Path.Combine(folder, "launcher", "app"));
        File.SetLastWriteTimeUtc(Path.Combine(app, "VelleTia"), DateTime.UtcNow);
        return folder;
    }

    public void Dispose() => served.Dispose();
}
