/*
 * Starts the launcher from a copy of a checkout's launcher/app, made by ProgramRun.CopyProgram, on
 * a repository built by TestRepos. Its screen is checked against git's own view of the repository
 * and against the game's settings file: the first test pushes commits to the origin and reads the
 * update list, and the second changes settings on screen and reads back welmelix.toml.
 */
namespace VelleTia.Tests;

/// <summary>The launcher started in a checkout of the game's repository, its program in launcher/app as a build puts it.</summary>
public class LauncherTests
{
    /// <summary>
    /// No environment is passed, unlike the build tests, and the program runs from the copy rather
    /// than from the checkout's folder.
    /// </summary>
    private static ProgramRun Start(TempFolder temp, string checkout) =>
        new(temp.Path, appDir: ProgramRun.CopyProgram(Path.Combine(checkout, "launcher", "app")));

    [Fact]
    public void TheStartShowsTheUpdateWaitingOnOrigin()
    {
        using var temp = new TempFolder();
        var checkout = TestRepos.Checkout(temp);
        // Two commits pushed in this order; the screen must list the newer one first.
        TestRepos.Push(temp, ("game.txt", "Faster loading"), ("game.txt", "Fix the rain"));
        using var run = Start(temp, checkout);

        var screen = run.Wait("2 updates are available");
        Assert.Contains("[Update and rebuild]", screen);
        screen = run.Send("expand What's new (2 changes)");
        // git log lists HEAD..origin/main newest first, so hashes[0] is the commit with "Fix the
        // rain".
        var hashes = TestRepos.Git(checkout, "log", "--format=%h", "HEAD..origin/main").Split('\n');
        // %cs is the committer date in short form; the pattern expects the tip's date on both
        // commits.
        var date = TestRepos.Git(checkout, "log", "-1", "--format=%cs", "origin/main");
        Assert.Matches($@"▾ What's new \(2 changes\)\n\s+{hashes[0]}\n\s+{date}\n\s+Fix the rain\n\s+{hashes[1]}\n\s+{date}\n\s+Faster loading\n", screen);
    }

    [Fact]
    public void ASettingsRowWritesTheGamesFile()
    {
        using var temp = new TempFolder();
        var checkout = TestRepos.Checkout(temp);
        var toml = Path.Combine(checkout, "out", "build", "win-amd64-release", "welmelix.toml");
        Directory.CreateDirectory(Path.GetDirectoryName(toml)!);
        // A comment line and a trailing comment that must survive the launcher's write unchanged.
        File.WriteAllText(toml, "# mine\nvsync = false # off\n");
        // The launcher's settings as the setup writes them: the options not named keep their defaults.
        File.WriteAllText(Path.Combine(checkout, "launcher", "settings.json"), """{ "ExtraArguments": "--log_file=run.log", "SettingsInGameFile": true }""");
        using var run = Start(temp, checkout);

        Assert.Contains("Resolution: ‹2× (1440p)›", run.Send("choose Resolution 1"));
        // The new key goes after the existing lines, which stay as they were; ReplaceLineEndings
        // lets the check pass whichever line ending is written.
        Assert.Equal("# mine\nvsync = false # off\nresolution_scale = 2\n", File.ReadAllText(toml).ReplaceLineEndings("\n"));
        // A whole number of a floating setting keeps its decimal point.
        run.Send("choose Left stick dead zone 1");
        // The dead zone follows resolution_scale in the order the settings were chosen; choice 1
        // is written as 5.0, not 5.
        Assert.EndsWith("resolution_scale = 2\nwelmelix_left_stick_deadzone = 5.0\n", File.ReadAllText(toml).ReplaceLineEndings("\n"));
        var advanced = run.Send("expand Advanced");
        Assert.Contains("More welmelix.exe options: «--log_file=run.log»", advanced);
        // These two options aren't in settings.json, so their checked boxes show that their
        // defaults are on.
        Assert.Contains("[x] Check for updates when the launcher opens", advanced);
        Assert.Contains("[x] Close the launcher when the game starts", advanced);
    }
}
