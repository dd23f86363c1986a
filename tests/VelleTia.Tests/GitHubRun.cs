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

    public void Dispose() => served.Dispose();
}
