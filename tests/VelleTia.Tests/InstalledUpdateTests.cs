using StandInGitHub;
using VelleTia.Setup;

namespace VelleTia.Tests;

/// <summary>The launcher on an install made by the setup: updates to a new release, to main and back.</summary>
public class InstalledUpdateTests
{
    /// <summary>
    /// The ^{commit} suffix peels an annotated tag to its commit, so tags and branches both yield a
    /// commit hash.
    /// </summary>
    private static string Commit(GitHubRun github, string name) =>
        TestRepos.Git(Path.Combine(github.Dir, "work"), "rev-parse", name + "^{commit}");

    /// <summary>
    /// Both records must agree on tag, commit and channel, and neither may carry a pending update.
    /// </summary>
    private static void AssertAt(TempFolder temp, InstallLayout layout, string tag, string commit, string channel = "release")
    {
        foreach (var file in new[] { layout.RecordFile, InstallRecord.PointerFile(SetupInstall.App(temp)) })
        {
            var record = InstallRecord.Load(file)!;
            Assert.Equal((tag, commit, channel), (record.ReleaseTag, record.ReleaseCommit, record.Channel));
            Assert.Null(record.Pending);
        }
    }

    [Fact]
    public void TheLauncherUpdatesTheInstallToTheNextRelease()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        var layout = new InstallLayout(SetupInstall.Make(temp, github));
        StandIn.Publish(github.Dir);

        using (var run = SetupInstall.Launcher(temp, github))
        {
            Assert.Contains("[Update and rebuild]", run.Wait("An update is available: release v1.1.0"));
            var screen = run.Send("click Update and rebuild");
            Assert.Contains("(Informational) Updating: ", screen);
            Assert.Contains("[Stop build]", screen);
            run.Wait("Updating and rebuilding: Step ");
            // The status read again once the build is over (shaders may still be prepared after it).
            run.Wait("version v1.1.0 from");
        }

        AssertAt(temp, layout, "v1.1.0", Commit(github, "v1.1.0"));
        // The new MinGit replaced the old one, and the new SDK bundle the old.
        Assert.Equal(["mingit-2.48.1"], Directory.GetDirectories(layout.Tools).Select(Path.GetFileName));
        Assert.Equal(["rexglue-sdk-8d41e07c-llvm-mingw-20250305.zip"], Directory.GetFiles(layout.Downloads).Select(Path.GetFileName));
        // A second start reads the updated install from disk and no longer offers an update.
        using var again = SetupInstall.Launcher(temp, github);
        var status = again.Wait("up to date");
        Assert.Contains("version v1.1.0 from", status);
        Assert.DoesNotContain("[Update and rebuild]", status);
    }

    [Fact]
    public void TheLauncherFollowsMainAndGoesBackToTheRelease()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        var layout = new InstallLayout(SetupInstall.Make(temp, github));
        StandIn.Push(github.Dir);
        using var run = SetupInstall.Launcher(temp, github);
        run.Wait("up to date");

        run.Send("click Latest changes (main, untested)");
        var screen = run.Wait("The latest changes (main, untested) have 1 new change");
        Assert.Contains("You follow the latest changes (main) now.", screen);
        Assert.Contains("- Follow the releases again", screen);
        // The pointer already names main before any update has been run.
        Assert.Equal("main", InstallRecord.Load(InstallRecord.PointerFile(SetupInstall.App(temp)))!.Channel);
        run.Send("click Update and rebuild");
        run.Wait("Build finished");
        // Following main records "main" as both the tag and the channel.
        AssertAt(temp, layout, "main", Commit(github, "main"), "main");

        // Main changes the SDK's patches: it can't be installed, and the way out is the release, which is behind.
        StandIn.Push(github.Dir, patches: true);
        run.Send("click Check for updates");
        Assert.Contains("[Follow the releases again]", run.Wait("The latest changes can't be installed"));
        run.Send("click Follow the releases again");
        // Going back is a move to older code, because main is ahead of v1.0.0.
        Assert.Contains("[Go back to the release]", run.Wait("You're on newer code than release v1.0.0"));
        run.Send("click Go back to the release");
        run.Wait("version v1.0.0 from");
        AssertAt(temp, layout, "v1.0.0", Commit(github, "v1.0.0"));
    }

    [Fact]
    public async Task AStoppedUpdateIsFinishedOrClearedAtTheNextStart()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        var layout = new InstallLayout(SetupInstall.Make(temp, github));
        var app = SetupInstall.App(temp);
        StandIn.Push(github.Dir, patches: true);
        string main = Commit(github, "main"), release = Commit(github, "v1.0.0");
        var record = InstallRecord.Load(layout.RecordFile)!;
        // The pending entry names origin/main at main's commit; the record's own tag and commit
        // are still those of v1.0.0.
        var pending = record with { Pending = new PendingUpdate("origin/main", main, "main", null!, null!, []) };

        // Stopped before the checkout moved: the update is forgotten.
        pending.Save(layout.RecordFile);
        // The checkout is still at the release commit, and the repair leaves the record at v1.0.0.
        await UpdateEngine.RepairPendingAsync(layout, app);
        AssertAt(temp, layout, "v1.0.0", release);

        // Stopped after the move: kept until a build of the checkout is there, then finished.
        TestRepos.Git(layout.Repo, "fetch", "--quiet", "origin", "main");
        TestRepos.Git(layout.Repo, "checkout", "--quiet", "--detach", main);
        pending.Save(layout.RecordFile);
        await UpdateEngine.RepairPendingAsync(layout, app);
        // Even with the checkout moved, the pending entry is kept as long as built-commit.txt does
        // not name main.
        Assert.Equal(main, InstallRecord.Load(layout.RecordFile)!.Pending?.Commit);
        // Writing main's commit with a newline into built-commit.txt in the launcher folder marks
        // the checkout as built, so the next repair can finish the update.
        File.WriteAllText(Path.Combine(layout.LauncherDir, "built-commit.txt"), main + "\n");
        await UpdateEngine.RepairPendingAsync(layout, app);
        // The records now take the tag "main" and main's commit, while the channel stays at its
        // default of "release".
        AssertAt(temp, layout, "main", main);
    }

    [Fact]
    public void AReleaseWhoseTagMovedIsNotOffered()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        SetupInstall.Make(temp, github);
        var release = Commit(github, "v1.0.0");
        // The release's tag is moved to a later commit in the served repository; release.json still names the first.
        StandIn.Push(github.Dir);
        var work = Path.Combine(github.Dir, "work");
        // The annotated tag is recreated at the work clone's current commit, the one just pushed,
        // and then force-pushed.
        TestRepos.Git(work, "tag", "--force", "--annotate", "v1.0.0", "--message", "Moved");
        TestRepos.Git(work, "push", "--quiet", "--force", "origin", "v1.0.0");
        // update-server-info refreshes the bare repository's info files, so a client fetching over
        // plain HTTP sees the moved tag.
        TestRepos.Git(work, "--git-dir", Path.Combine(github.Dir, "welmelix-recomp.git"), "update-server-info");
        using var run = SetupInstall.Launcher(temp, github);

        var screen = run.Wait("Couldn't check for updates:");
        // [..8] shortens both hashes to eight characters, as the message shows them.
        Assert.Contains($"Release v1.0.0's tag points at {Commit(github, "v1.0.0")[..8]}, not at the commit {release[..8]} the release names, so it was not offered.", screen);
        Assert.DoesNotContain("[Update and rebuild]", screen);
    }
}
