/*
 * Drives the setup wizard end to end through ProgramRun against the GitHubRun's release. The tests
 * check the screens it prints, the install folder it leaves, install.json and the pointer file
 * beside the app. StartSetup walks the wizard up to the Start click; the automatic run skips that
 * and is configured through the WELMELIX_ variables from SetupInstall. The cases covered are a
 * full successful setup, a failing build and its report, the automatic run's captures, and the
 * quit timer cancelling a build in progress.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using VelleTia.Setup;

namespace VelleTia.Tests;

public class SetupRunTests
{
    /// <summary>The wizard from its welcome page to the setup page, with the stand-in disc image chosen and started.</summary>
    private static ProgramRun StartSetup(TempFolder temp, GitHubRun github, string install, Dictionary<string, string>? more = null)
    {
        var environment = github.Environment;
        // Extra variables are laid over the GitHubRun's environment, replacing any with the same
        // name.
        foreach (var (name, value) in more ?? []) environment[name] = value;
        var run = new ProgramRun(temp.Path, environment);
        // Waiting for the release tag on the welcome page means the release lookup has finished
        // before anything is typed.
        run.Wait("Release v1.0.0");
        run.Send("type Install folder " + install);
        run.Send("click Next");
        run.Send("click Choose the disc image…");
        run.Send("pick " + Path.Combine(github.Dir, "game.iso"));
        // Start is only clicked once its button has appeared.
        run.Wait("[Start]");
        run.Send("click Start");
        return run;
    }

    /// <summary>
    /// Patterns span several screen lines: \n and \s+ match the line breaks and indentation between
    /// a step's mark, its title and its result.
    /// </summary>
    private static void Shows(string screen, string pattern) =>
        Assert.True(Regex.IsMatch(screen, pattern), $"the screen doesn't show {pattern}:\n{screen}");

    [Fact]
    public void TheSetupCopiesGetsTheToolsAndSourceBuildsPreparesShadersAndOpensTheLauncher()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        var install = Path.Combine(temp.Path, "install");
        // Read from the same release folder the setup uses, so the commit and SDK asset name match
        // what it installed.
        var release = ReleaseInfo.Parse(File.ReadAllText(Path.Combine(github.Dir, "releases", "v1.0.0", "release.json")));
        using var run = StartSetup(temp, github, install);

        // The first three steps are done once the build waits for the translation.
        var screen = run.Wait("Waiting for the translation");
        // Each finished step prints ✓, its title and a result line. The source's result gives the
        // tag and the first eight characters of the commit.
        Shows(screen, @"✓\n\s+Copying your game\n\s+Copied and checked\n\s+✓\n\s+Downloading the build tools\n\s+Done\n" +
            $@"\s+✓\n\s+Getting the source\n\s+v1\.0\.0 \({release.Commit[..8]}\)\n");
        var repo = Path.Combine(install, "welmelix-recomp");
        // Order() makes the comparison independent of the order files are listed in.
        Assert.Equal(new[] { "audio.pak", "data.pak", "default.xex", "movies.pak" },
            Directory.GetFiles(Path.Combine(repo, "game")).Select(Path.GetFileName).Order());
        // No game-incoming folder remains once the copy is done.
        Assert.False(Directory.Exists(Path.Combine(install, "game-incoming")));
        Assert.True(File.Exists(Path.Combine(install, "tools", "mingit-2.47.1", "cmd", "git.exe")));
        Assert.True(File.Exists(Path.Combine(install, "downloads", release.SdkBundle.Asset)));
        Assert.Equal(release.Commit, TestRepos.Git(repo, "rev-parse", "HEAD"));
        Assert.Equal("v1.0.0", TestRepos.Git(repo, "describe", "--tags", "--exact-match"));
        // At this point install.json lists only the three steps finished before the translation.
        Assert.Equal(new[] { "Game", "Source", "Tools" }, InstallRecord.Load(Path.Combine(install, "install.json"))!.StepsDone.Order());
        // The pointer file beside the running program names the install's root.
        Assert.Equal(install, InstallRecord.Load(InstallRecord.PointerFile(run.AppDir))!.InstallRoot);

        // The last step's line, then the Ready page at once (its ✓ shows only for a moment).
        screen = run.Wait("pipelines compiled");
        // The shader row may still show progress when this screen prints, so the pattern accepts
        // either mark.
        Shows(screen, @"✓\n\s+Translating the game's code\n\s+Translated\n\s+✓\n\s+Building the game\n\s+Built\n" +
            @"\s+(✓|progress …)\n\s+Preparing shaders\n\s+\d+ pipelines compiled\n");
        Assert.Contains("[Open the launcher]", run.Wait("Your game is ready"));
        Assert.True(File.Exists(Path.Combine(repo, "out", "build", "win-amd64-release", "welmelix.exe")));
        Assert.True(InstallRecord.Load(InstallRecord.PointerFile(run.AppDir))!.Ready);

        // The program started again opens the launcher on that install; the wizard ends.
        run.Send("click Open the launcher");
        // The wizard itself exits with 0. The launcher it opened keeps printing to the same
        // output, as the wait for [Play] shows.
        Assert.Equal(0, run.ExitCode(TimeSpan.FromSeconds(30)));
        Assert.Contains("Static recompilation for PC", run.Wait("[Play]"));
    }

    [Fact]
    public void AFailingBuildStopsTheSetupAndTheLogNamesTheBuildsLog()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        var install = Path.Combine(temp.Path, "install");
        // The extra variable makes the build step fail, and the build's own log must mention it.
        using var run = StartSetup(temp, github, install, new() { ["STANDIN_BUILD_FAIL"] = "1" });

        var screen = run.Wait("Building the game failed");
        Assert.Contains("The setup stopped.", screen);
        Shows(screen, @"✓\n\s+Translating the game's code\n\s+Translated\n\s+✕\n\s+Building the game\n");
        // The error line carries the build script's exit code and its log path, which must lie
        // under the install's logs folder with a build- prefix.
        var buildLog = Regex.Match(screen, @"build-game\.ps1 exited with 1; log (\S+)").Groups[1].Value;
        Assert.StartsWith(Path.Combine(install, "logs", "build-"), buildLog);
        Assert.Contains("STANDIN_BUILD_FAIL", File.ReadAllText(buildLog));

        // The answer screen shows what was put on the clipboard: the log's heading and the failure
        // line.
        screen = run.Send("click Copy the log");
        Assert.Contains("clipboard: Midnight Club: Los Angeles setup log", screen);
        Assert.Contains("FAILED: Building the game failed", screen);
        run.Send("click Report it on GitHub");
        // The report link is opened through xdg-open, whose call appears in the program's output.
        Assert.Contains("xdg-open: https://git.example/recomp-maintainer/welmelix-recomp/issues", run.Output);
    }

    [Fact]
    public void TheAutomaticRunGoesToTheReadyPageByItselfWithItsOptionsAndCaptures()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        var install = SetupInstall.Install(temp);
        var shots = Path.Combine(temp.Path, "shots");
        var environment = SetupInstall.Automatic(temp, github);
        // Game arguments given this way must end up as ExtraArguments in the launcher's
        // settings.json.
        environment["WELMELIX_GAME_ARGUMENTS"] = "--log_file=run.log";
        environment["WELMELIX_SHOTS"] = shots;
        using var run = new ProgramRun(temp.Path, environment);

        var screen = run.Wait("Your game is ready");
        Assert.Contains("(Warning) Development options are in use: ", screen);
        // Each development variable in use is listed on the ready screen as name=value.
        foreach (var name in new[] { "WELMELIX_AUTO", "WELMELIX_GAME", "WELMELIX_INSTALL_DIR", "WELMELIX_GAME_ARGUMENTS", "WELMELIX_SHOTS" })
            Assert.Contains($"{name}={environment[name]}", screen);
        using (var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(install, "welmelix-recomp", "launcher", "settings.json"))))
            Assert.Equal("--log_file=run.log", settings.RootElement.GetProperty("ExtraArguments").GetString());

        // A capture of each page and state it passed, numbered in order; the last one is written after the page shows.
        for (var i = 0; i < 100 && !Directory.EnumerateFiles(shots, "*-Ready-Done.txt").Any(); i++) Thread.Sleep(100);
        var files = Directory.GetFiles(shots).Select(Path.GetFileName).Order().ToList();
        // File names start 001-, 002- and so on with no gaps.
        Assert.Equal(Enumerable.Range(1, files.Count).Select(n => $"{n:000}-"), files.Select(f => f![..4]));
        // Cuts the four-character number prefix and the four-character extension, leaving
        // Page-State names; tick captures are left out.
        var names = files.Select(f => f![4..^4]).Where(n => n != "tick").ToList();
        // Distinct keeps first-seen order, so this also checks the order in which pages were
        // passed.
        Assert.Equal(new[] { "Welcome", "Checking", "Setup", "Ready" }, names.Select(n => n.Split('-')[0]).Distinct());
        Assert.Contains("Setup-Running", names);
        Assert.Equal("Ready-Done", names[^1]);
        Assert.Contains("Looking up the latest release", File.ReadAllText(Path.Combine(shots, files[0]!)));
        Assert.Contains("Your game is ready", File.ReadAllText(Path.Combine(shots, files[^1]!)));
    }

    [Fact]
    public void TheQuitTimerEndsTheProgramAndCancelsTheRunWithoutAsking()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        var install = SetupInstall.Install(temp);
        var environment = SetupInstall.Automatic(temp, github);
        // Quit after 15 seconds, while the build is set to last 600.
        environment["WELMELIX_QUIT_AFTER"] = "15";
        // A build that would still be running long after the timer.
        environment["STANDIN_BUILD_SECONDS"] = "600";
        var started = Stopwatch.StartNew();
        using var run = new ProgramRun(temp.Path, environment);

        Assert.Equal(0, run.ExitCode(TimeSpan.FromSeconds(60)));
        // Ending sooner than 15 seconds would mean the timer didn't wait; the upper bound matches
        // the exit wait.
        Assert.InRange(started.Elapsed.TotalSeconds, 15, 60);
        var log = File.ReadAllText(Directory.GetFiles(Path.Combine(install, "logs"), "setup-*.log").Single());
        Assert.Contains("[Build] ==> Recompiling the game's code", log);
        // The setup log's last line records the cancelled run, and the install is not marked
        // ready.
        Assert.EndsWith("[Game] cancelled\n", log);
        Assert.False(InstallRecord.Load(Path.Combine(install, "install.json"))!.Ready);
    }
}
