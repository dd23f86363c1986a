/*
 * Runs the program as a child process through ProgramRun. One test checks the setup's welcome page
 * when no install lies beside it, including how the install folder field judges a path with a
 * space and a folder holding an earlier install record. The other checks when the readiness marker
 * file named by WELMELIX_READY_FILE appears.
 */
using VelleTia.Setup;

namespace VelleTia.Tests;

public class StartTests
{
    [Fact]
    public void WithNoInstallBesideItTheProgramOpensTheSetupsWelcomePage()
    {
        using var temp = new TempFolder();
        var earlier = temp.Sub("earlier");
        // The record is saved inside the folder itself, so typing that folder later makes the page
        // report an earlier setup.
        new InstallRecord { InstallRoot = earlier }.Save(Path.Combine(earlier, "install.json"));
        using var run = new ProgramRun(temp.Path);

        Assert.Contains("Setting up your PC", run.Screen);
        Assert.Contains("Install folder: «", run.Screen);
        Assert.Contains("[Browse…]", run.Screen);
        Assert.Contains("[Next] (disabled)", run.Screen);

        // The last part of the path, "my games", holds a space, which the page refuses.
        var screen = run.Send("type Install folder " + Path.Combine(temp.Path, "my games"));
        Assert.Contains("This folder won't do: Its path has a character the build tools can't take (a space)", screen);

        screen = run.Send("type Install folder " + earlier);
        Assert.Contains("An earlier setup is in this folder", screen);
        Assert.DoesNotContain("This folder won't do", screen);

        run.Type("quit");
        Assert.Equal(0, run.ExitCode(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public void TheReadinessMarkerIsWrittenAboutFiveSecondsAfterTheWindowOpened()
    {
        using var temp = new TempFolder();
        var marker = Path.Combine(temp.Path, "ready.txt");
        var opened = DateTime.UtcNow;
        using var run = new ProgramRun(temp.Path, new Dictionary<string, string> { ["WELMELIX_READY_FILE"] = marker });

        // After 3 s the marker must still be missing. The loop then polls every 100 ms for up to
        // 10 s more. opened is taken before the program starts, so the final check means at least
        // 5 s passed.
        Thread.Sleep(3000);
        Assert.False(File.Exists(marker));
        for (var i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(100);
        Assert.Equal("started", File.ReadAllText(marker));
        Assert.True(DateTime.UtcNow - opened >= TimeSpan.FromSeconds(5));
    }
}
