/*
 * Checks how the welcome page looks up the latest release. Against a GitHubRun server it shows the
 * release and disk space. With nothing listening at either the web or API address, it reports both
 * failures and offers copyable details and a browser link.
 */
using System.Net;
using System.Net.Sockets;

namespace VelleTia.Tests;

public class WizardReleaseTests
{
    [Fact]
    public void TheWelcomePageFindsTheLatestReleaseOnGitHub()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        using var run = new ProgramRun(temp.Path, github.Environment);

        var screen = run.Wait("Release v1.0.0");
        Assert.Contains("free on this drive; the setup needs about", screen);
        Assert.Contains("[Next]\n", screen);
    }

    [Fact]
    public void WithNothingListeningTheFailureNamesBothRoadsAndItsDetailsCanBeCopied()
    {
        using var temp = new TempFolder();
        // Starting and stopping a listener on port 0 yields a free local port with nothing
        // listening afterwards, so both requests fail to connect.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var web = "http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        using var run = new ProgramRun(temp.Path, new Dictionary<string, string> { ["WELMELIX_GITHUB_WEB"] = web, ["WELMELIX_GITHUB_API"] = web });

        var screen = run.Wait("Couldn't find the latest release");
        Assert.Contains("Asking GitHub's API instead didn't work either", screen);
        Assert.Contains("[Try again]", screen);

        screen = run.Send("click Copy details");
        Assert.Contains("clipboard: Midnight Club: Los Angeles launcher - network details", screen);
        Assert.Contains("GET " + web + "/GalviRo/welmelix-recomp/releases/latest/download/release.json", screen);
        Assert.Contains("also failed:", screen);

        run.Send("click Try release.json in a browser");
        // The browser request shows up in the program's output as an xdg-open line carrying the
        // release.json address.
        Assert.Contains("xdg-open: " + web + "/GalviRo/welmelix-recomp/releases/latest/download/release.json", run.Output);
    }
}
