/*
 * Drives the launcher as a separate process over a checkout made by GitHubRun, sending screen
 * commands to a ProgramRun and matching the text screens it answers with. Start runs the launcher
 * from the checkout's launcher/app folder with GitHubRun's environment plus per-test variables
 * that set how long a build takes, whether it fails, and how the shader pass behaves. Built runs
 * the build script directly for tests that need a game already built. CommandLines, Game and
 * Playing look at running processes to tell whether the build or the game runs, and Within polls
 * those checks until a deadline.
 */
using System.Diagnostics;
using StandInGitHub;

namespace VelleTia.Tests;

/// <summary>
/// The launcher on a checkout of the stand-in repository (GitHubRun.Checkout): the game built, stopped, failed and
/// updated from its screen, Play with its shader pass, and the launcher's own update.
/// </summary>
public class LauncherBuildTests
{
    /// <summary>
    /// Each extra pair is written into github.Environment, adding the variable or replacing one of
    /// the same name, before that environment goes to the ProgramRun; the launcher runs from the
    /// checkout's launcher/app folder.
    /// </summary>
    private static ProgramRun Start(TempFolder temp, GitHubRun github, string checkout, params (string Name, string Value)[] more)
    {
        var environment = github.Environment;
        foreach (var (name, value) in more) environment[name] = value;
        return new(temp.Path, environment, Path.Combine(checkout, "launcher", "app"));
    }

    /// <summary>A checkout built as "Run the build in a terminal" builds it: its script in PowerShell, without the launcher.</summary>
    private static string Built(TempFolder temp, GitHubRun github)
    {
        var checkout = github.Checkout(Path.Combine(temp.Path, "checkout"));
        // The script runs under the powershell.exe in stubs/bin under ProgramRun.Root with
        // STANDIN_BUILD_SECONDS at 0; tests that must catch a build midway pass 6 or 60 through
        // Start instead.
        var info = new ProcessStartInfo(Path.Combine(ProgramRun.Root, "stubs", "bin", "powershell.exe"),
            ["-NoProfile", "-File", Path.Combine(checkout, "launcher", "build-game.ps1")])
        { RedirectStandardOutput = true, Environment = { ["STANDIN_BUILD_SECONDS"] = "0" } };
        using var build = Process.Start(info)!;
        // Output is read to its end before WaitForExit: a redirected pipe that nobody drains can
        // fill and stall the child, so waiting first could hang.
        var output = build.StandardOutput.ReadToEnd();
        build.WaitForExit();
        // The build's output is the assertion message, so a failing script shows its own log in
        // the test result.
        Assert.True(build.ExitCode == 0, output);
        return checkout;
    }

    /// <summary>The launcher's settings.json in the checkout, as the Advanced options write it.</summary>
    private static void Settings(string checkout, string json) =>
        File.WriteAllText(Path.Combine(checkout, "launcher", "settings.json"), json);

    /// <summary>
    /// Every process's command line from ProgramRun.Processes; the build and game checks search
    /// these for paths in the checkout.
    /// </summary>
    private static IEnumerable<string> CommandLines() => ProgramRun.Processes().Select(p => p.Line);

    /// <summary>The command line of the game played from this checkout (not its shader pass); null when it doesn't run.</summary>
    private static string? Game(string checkout) =>
        CommandLines().FirstOrDefault(line => line.Contains(Path.Combine(checkout, "out")) && !line.Contains("--prepare_shaders"));

    /// <summary>
    /// The command line of the game played from this checkout, once it shows as welmelix (on Windows it does from its
    /// start; the stand-in names itself a moment after).
    /// </summary>
    private static string Playing(string checkout)
    {
        string? line = null;
        // The lambda stores what Game finds in line, so after success line holds the value from
        // the last check; the command line and a process named welmelix must both show up in that
        // same check.
        Assert.True(Within(TimeSpan.FromSeconds(10), () => (line = Game(checkout)) is not null && Process.GetProcessesByName("welmelix").Length > 0),
            "the game doesn't run");
        // Within returned true only after line was set to a non-null value, which the
        // null-forgiving operator relies on.
        return line!;
    }

    private static bool Within(TimeSpan time, Func<bool> condition)
    {
        // The condition is tested before any sleep, so one already true returns at once; the
        // deadline is checked only after a false result, then 100 ms pass before the next try, so
        // 10 seconds allow about 100 checks.
        for (var until = DateTime.UtcNow + time; !condition(); Thread.Sleep(100))
            if (DateTime.UtcNow > until) return false;
        return true;
    }

    [Fact]
    public void TheGameIsBuiltFromTheLaunchersScreen()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        var checkout = github.Checkout(Path.Combine(temp.Path, "checkout"));
        // Six seconds of build leave time to see the configure step and a progress line before it
        // ends.
        using var run = Start(temp, github, checkout, ("STANDIN_BUILD_SECONDS", "6"));

        Assert.Contains("[Build the game]", run.Wait("The game hasn't been built yet"));
        run.Send("click Build the game");
        var screen = run.Wait("Building: Step Configuring the game build");
        Assert.Contains("Build output", screen);
        // The log must show the recompile header, then exactly five [n/5] unit lines, then the
        // configure header, each on its own line.
        Assert.Matches(@"==> Recompiling the game's code\n(\s+\[\d/5\] compiling codegen/unit\d\.cpp\n){5}\s+==> Configuring the game build\n", screen);
        Assert.Contains("[Stop build]", screen);
        // The bar follows the newest log's [n/m] line.
        screen = run.Wait("of 5: compiling");
        // The percentage line must come directly before a line ending in "n of 5: compiling", the
        // step the bar takes from the newest log.
        Assert.Matches(@"\n\s+progress (\d+)%\n\s+.+  ·  \d of 5: compiling ", screen);

        // Shaders are prepared after the build; that result is the banner at the end.
        screen = run.Wait("Shaders are prepared");
        // A build of the tagged first commit is shown by its tag, v1.0.0; after an update the
        // short hash is shown instead, as UpdateAndRebuildBringsInOriginsCommits checks.
        Assert.Contains("version v1.0.0 from", screen);
        // Only whitespace may follow Play, so it must be the last thing on the screen, with no
        // build buttons after it.
        Assert.Matches(@"\n\s+\[Play\]\s*$", screen);
        // built-commit.txt must hold the commit the build came from, compared with HEAD as git
        // reports it.
        Assert.Equal(TestRepos.Git(checkout, "rev-parse", "HEAD"), File.ReadAllText(Path.Combine(checkout, "launcher", "built-commit.txt")).Trim());
    }

    [Fact]
    public void PlayPreparesTheShadersThenTheGameRuns()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        var checkout = Built(temp, github);
        // The slow shader mode keeps the pass running long enough for the screen to show it.
        using var run = Start(temp, github, checkout, ("WELMELIX_STANDIN_SHADERS", "slow"));
        run.Wait("up to date");
        run.Send("expand Advanced");
        run.Send("type More welmelix.exe options --standin_quit_after=6");
        run.Send("check Close the launcher when the game starts");

        var screen = run.Send("click Play");
        Assert.Contains("Preparing shaders: shaders haven't been prepared yet", screen);
        // While the pass runs, Stop and Play now are the last two buttons.
        Assert.Matches(@"\[Stop\]\n\s+\[Play now\]\s*$", screen);
        screen = run.Wait("[Running]");
        Assert.Contains("Shaders are prepared: 128 pipelines", screen);
        // The text typed into More welmelix.exe options must reach the game's command line.
        Assert.Contains("--standin_quit_after=6", Playing(checkout));
        Assert.Contains("The game is running: change these in its pause menu", screen);
        // Rows stay visible but disabled while the game runs; the later check without "(disabled)"
        // shows them enabled again.
        Assert.Contains("Resolution: ‹Native (720p)› (3 choices) (disabled)", screen);
        // A rebuild is refused while the game holds welmelix.exe.
        Assert.Contains("Close the game first: the build can't replace welmelix.exe", run.Send("click Rebuild the game"));

        // The game writes its settings as it quits; the launcher reads them once it has seen the game end.
        File.WriteAllText(Path.Combine(checkout, "out", "build", "win-amd64-release", "welmelix.toml"), "resolution_scale = 2\n");
        // Nothing here stops the game, so this waits up to 30 seconds for it to end by itself, as
        // the --standin_quit_after option typed above asks.
        Assert.True(Within(TimeSpan.FromSeconds(30), () => Game(checkout) is null));
        var ended = DateTime.UtcNow;
        screen = run.Wait("Resolution: ‹2× (1440p)›");
        // The launcher must show the file's value within 5 seconds of the test seeing the game
        // gone, so a launcher that notices the game's end slowly fails here.
        Assert.True(DateTime.UtcNow - ended < TimeSpan.FromSeconds(5), "the launcher saw the game end late");
        // resolution_scale = 2 is shown as 2× (1440p), and the row no longer carries its
        // (disabled) mark.
        Assert.Contains("Resolution: ‹2× (1440p)› (3 choices)\n", screen);
        Assert.Matches(@"\n\s+\[Play\]\s*$", screen);
    }

    [Fact]
    public void ABuildStopsFromTheScreenOrWithTheLauncher()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        var checkout = github.Checkout(Path.Combine(temp.Path, "checkout"));
        var script = Path.Combine(checkout, "launcher", "build-game.ps1");
        // Sixty seconds keeps the build running through both ways of stopping it.
        using var run = Start(temp, github, checkout, ("STANDIN_BUILD_SECONDS", "60"));
        run.Wait("The game hasn't been built yet");

        run.Send("click Build the game");
        run.Wait("Building: Step");
        // Closing the window during a build asks for confirmation instead of quitting.
        Assert.Contains("dialog: Stop the build?", run.Send("close"));
        var screen = run.Send("click Keep building");
        Assert.DoesNotContain("dialog:", screen);
        Assert.Contains("Building: Step", screen);
        run.Send("click Stop build");
        Assert.Contains("[Build the game]", run.Wait("Build stopped"));
        // No command line still names the build script, so Stop build ended the script's process,
        // not only the screen's state.
        Assert.False(CommandLines().Any(line => line.Contains(script)));

        run.Send("click Build the game");
        run.Wait("Building: Step");
        run.Send("close");
        // Type is used here and in the launcher update test for the input after which the launcher
        // exits; Send is used everywhere else.
        run.Type("click Stop and quit");
        Assert.Equal(0, run.ExitCode(TimeSpan.FromSeconds(30)));
        // The launcher's exit isn't enough: the script it started must also be gone within 10
        // seconds.
        Assert.True(Within(TimeSpan.FromSeconds(10), () => !CommandLines().Any(line => line.Contains(script))), "the build still runs");
    }

    [Fact]
    public void AFailedRebuildOffersRebuildAndKeepsPlay()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        // Built first, so a good earlier build exists when the rebuild fails.
        var checkout = Built(temp, github);
        using var run = Start(temp, github, checkout, ("STANDIN_BUILD_FAIL", "1"), ("STANDIN_BUILD_SECONDS", "1"));
        run.Wait("up to date");

        run.Send("click Rebuild the game");
        var screen = run.Wait("The build failed");
        Assert.Contains("(taskbar: error 100%)", screen);
        Assert.Contains("error: compiling unit3.cpp failed", screen);
        // Rebuild and Play both stay at the end: the failed rebuild leaves the earlier build
        // playable.
        Assert.Matches(@"\n\s+\[Rebuild\]\n\s+\[Play\]\s*$", screen);
    }

    [Fact]
    public void UpdateAndRebuildBringsInOriginsCommits()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        var checkout = Built(temp, github);
        // StandIn.Push adds commits to the repository at github.Dir, leaving the checkout behind
        // its origin.
        StandIn.Push(github.Dir);
        using var run = Start(temp, github, checkout, ("STANDIN_BUILD_SECONDS", "1"));
        run.Wait("An update is available");

        run.Send("click Update and rebuild");
        run.Wait("Updating and rebuilding: Step Updating the source");
        var screen = run.Wait("Shaders are prepared");
        var head = TestRepos.Git(checkout, "rev-parse", "HEAD");
        Assert.Equal(TestRepos.Git(checkout, "rev-parse", "origin/main"), head);
        // Off the tag, the version shown is the first 7 characters of HEAD's hash.
        Assert.Contains("version " + head[..7] + " from", screen);
        Assert.DoesNotContain("An update is available", screen);
        Assert.DoesNotContain("[Update and rebuild]", screen);
        Assert.Matches(@"\n\s+\[Play\]\s*$", screen);
    }

    [Fact]
    public void StopPlayNowAndAPassThatFailsForGood()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        var checkout = Built(temp, github);
        // CloseOnLaunch false keeps the launcher open across several runs of the game; each run
        // must end by itself for the waits on [Play] to pass.
        Settings(checkout, """{ "ExtraArguments": "--standin_quit_after=5", "CloseOnLaunch": false }""");
        using (var run = Start(temp, github, checkout, ("WELMELIX_STANDIN_SHADERS", "slow")))
        {
            run.Wait("up to date");
            // Stop ends the pass and starts nothing; the next Play doesn't prepare again.
            run.Send("click Play");
            run.Send("click Stop");
            Assert.Contains("[Play]", run.Wait("Shader preparation stopped"));
            // Stopping the pass starts no game.
            Assert.Null(Game(checkout));
            Assert.DoesNotContain("Preparing shaders", run.Send("click Play"));
            run.Wait("[Running]");
            Playing(checkout);
            // Preparing shaders is refused while the game runs.
            Assert.Contains("Close the game first: shaders are prepared while it isn't running.", run.Send("click Prepare shaders"));
            // Waits for the game to quit and Play to return before the next pass.
            run.Wait("[Play]");
            // Play now ends a pass and starts the game.
            Assert.Contains("Preparing shaders", run.Send("click Prepare shaders"));
            run.Send("click Play now");
            run.Wait("[Running]");
            run.Wait("[Play]");
        }

        // A second launcher on the same checkout, with the shader pass set to fail.
        using (var run = Start(temp, github, checkout, ("WELMELIX_STANDIN_SHADERS", "fail")))
        {
            run.Send("click Play");
            Assert.Contains("the shader pack doesn't fit this version of the game", run.Wait("Shaders weren't prepared"));
            run.Wait("[Play]");
            // The count of shaders-*.log files stands for the passes so far; a Play that started
            // another pass would add one.
            var passes = Directory.GetFiles(Path.Combine(checkout, "launcher", "logs"), "shaders-*.log").Length;
            Assert.Contains("[Running]", run.Send("click Play"));
            // Same count: after a failed pass, Play goes straight to the game without a new pass.
            Assert.Equal(passes, Directory.GetFiles(Path.Combine(checkout, "launcher", "logs"), "shaders-*.log").Length);
            run.Wait("[Play]");
        }
    }

    [Fact]
    public void AutoPlayCountsDownAndTheLauncherClosesWithTheGame()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        var checkout = Built(temp, github);
        // CloseOnLaunch isn't named, so it keeps its default, which LauncherTests shows as
        // checked.
        Settings(checkout, """{ "ExtraArguments": "--standin_quit_after=2", "AutoPlay": true }""");
        using (var run = Start(temp, github, checkout))
        {
            run.Wait("Starting the game in 3…");
            Assert.DoesNotContain("Starting the game", run.Send("click Cancel"));
            // Four seconds outlast the 3-second countdown, so a timer left running would have
            // started the game by now.
            Thread.Sleep(4000);
            Assert.Contains("[Play]", run.Send("show"));
            Assert.Null(Game(checkout));
        }

        using (var run = Start(temp, github, checkout))
        {
            // This launcher gets no Cancel: it counts down to 1 and starts the game.
            run.Wait("Starting the game in 1…");
            // The launcher must exit with 0 within a minute while the game it started is still
            // running.
            Assert.Equal(0, run.ExitCode(TimeSpan.FromMinutes(1)));
            Assert.NotNull(Game(checkout));
        }
        // The game must end by itself after its launcher is gone.
        Assert.True(Within(TimeSpan.FromSeconds(30), () => Game(checkout) is null));
    }

    [Fact]
    public void RestartingForALauncherUpdateHandsOverToItsScript()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        var checkout = github.Checkout(Path.Combine(temp.Path, "checkout"));
        // The launcher's sources changed after this launcher was built, as a pull that brings new ones leaves them.
        File.SetLastWriteTimeUtc(Path.Combine(checkout, "launcher", "src", "Launcher.cs"), DateTime.UtcNow.AddHours(1));
        using var run = Start(temp, github, checkout);

        // Only the newer source file's timestamp differs from a normal start, and the launcher
        // reports itself updated.
        run.Wait("The launcher itself was updated");
        run.Type("click Restart to update the launcher");
        Assert.Equal(0, run.ExitCode(TimeSpan.FromSeconds(30)));
        var log = Path.Combine(checkout, "launcher", "logs", "update-launcher.log");
        // The script's log must name this launcher's process id, so the script waited for this
        // process to end.
        Assert.True(Within(TimeSpan.FromMinutes(1), () => File.Exists(log) && File.ReadAllText(log).Contains($"after process {run.Id} ended")),
            "update-launcher.ps1 didn't run after this launcher");
    }
}
