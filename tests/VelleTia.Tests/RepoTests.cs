using VelleTia.Setup;

namespace VelleTia.Tests;

/// <summary>Git repositories made for a test: a bare origin, a checkout cloned from it, and commits pushed from another clone.</summary>
internal static class TestRepos
{
    public static string Git(string dir, params string[] args)
    {
        var result = Proc.RunAsync("git", ["-c", "user.name=Test", "-c", "user.email=test@localhost", "-c", "init.defaultBranch=main",
            "-C", dir, .. args], TimeSpan.FromSeconds(60)).GetAwaiter().GetResult();
        Assert.True(result.ExitCode == 0, $"git {string.Join(' ', args)}: {result.Error}");
        return result.Output.Trim();
    }

    public static void Commit(string repo, string file, string subject)
    {
        var path = Path.Combine(repo, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, subject);
        Git(repo, "add", "--", file);
        Git(repo, "commit", "--quiet", "-m", subject);
    }

    /// <summary>temp/checkout, cloned from the bare temp/origin.git, with launcher/build-game.ps1 and patches/sdk.patch.</summary>
    public static string Checkout(TempFolder temp)
    {
        Git(temp.Path, "init", "--quiet", "--bare", "origin.git");
        Git(temp.Path, "clone", "--quiet", "origin.git", "checkout");
        var checkout = Path.Combine(temp.Path, "checkout");
        Commit(checkout, "launcher/build-game.ps1", "Add the build script");
        Commit(checkout, "patches/sdk.patch", "Patch the SDK");
        Git(checkout, "push", "--quiet", "-u", "origin", "main");
        return checkout;
    }

    /// <summary>Commits pushed to origin from another clone, oldest first: the checkout doesn't have them yet.</summary>
    public static void Push(TempFolder temp, params (string File, string Subject)[] commits)
    {
        var other = Path.Combine(temp.Path, "other");
        if (!Directory.Exists(other)) Git(temp.Path, "clone", "--quiet", "origin.git", "other");
        Git(other, "pull", "--quiet");
        foreach (var (file, subject) in commits) Commit(other, file, subject);
        Git(other, "push", "--quiet");
    }
}

public class RepoTests
{
    private static RepoStatus Read(string repo, bool fetch = true, DateTime? launcherBuilt = null) =>
        Repo.ReadCheckoutAsync(repo, fetch, launcherBuilt ?? DateTime.UtcNow.AddHours(1)).GetAwaiter().GetResult();

    [Fact]
    public void ACheckoutsFactsComeFromGit()
    {
        using var temp = new TempFolder();
        var checkout = TestRepos.Checkout(temp);
        var head = TestRepos.Git(checkout, "rev-parse", "HEAD");

        // Not built, nothing pushed.
        var status = Read(checkout);
        Assert.Equal(head, status.Head);
        Assert.Equal(["Patch the SDK", "Add the build script"], status.Recent.Select(c => c.Subject));
        Assert.Equal(TestRepos.Git(checkout, "log", "-1", "--format=%h %cs"), status.Recent[0].Hash + " " + status.Recent[0].Date);
        Assert.Matches(@"^\d{4}-\d\d-\d\d$", status.Recent[0].Date);
        Assert.False(status.GameBuilt || status.BuildCurrent || status.UpdateAvailable || status.PatchesChanged || status.LauncherOutdated);
        Assert.Null(status.ReleaseTag);
        Assert.Null(status.UpstreamAhead);
        Assert.Null(status.FetchError);

        // Behind: what was pushed is seen only once fetched, newest first; one of them changes the SDK's patches.
        TestRepos.Push(temp, ("patches/sdk.patch", "Change the SDK patch"), ("readme.md", "Add a readme"));
        Assert.False(Read(checkout, fetch: false).UpdateAvailable);
        status = Read(checkout);
        Assert.True(status.UpdateAvailable);
        Assert.True(status.PatchesChanged);
        Assert.Equal(["Add a readme", "Change the SDK patch"], status.Incoming.Select(c => c.Subject));
        Assert.Equal(TestRepos.Git(checkout, "rev-parse", "--short", "origin/main"), status.Incoming[0].Hash);

        // Current and built: after the pull, the game and a stamp naming HEAD; a tag at HEAD is the release.
        TestRepos.Git(checkout, "pull", "--quiet");
        TestRepos.Git(checkout, "tag", "v1.2");
        Directory.CreateDirectory(Path.Combine(checkout, "out", "build", "win-amd64-release"));
        File.WriteAllText(Path.Combine(checkout, "out", "build", "win-amd64-release", "welmelix.exe"), "");
        File.WriteAllText(Path.Combine(checkout, "launcher", "built-commit.txt"), TestRepos.Git(checkout, "rev-parse", "HEAD") + "\n");
        status = Read(checkout);
        Assert.True(status.GameBuilt && status.BuildCurrent);
        Assert.False(status.UpdateAvailable || status.PatchesChanged);
        Assert.Empty(status.Incoming);
        Assert.Equal("v1.2", status.ReleaseTag);

        // A stamp naming another commit: the last build didn't finish.
        File.WriteAllText(Path.Combine(checkout, "launcher", "built-commit.txt"), head);
        Assert.False(Read(checkout).BuildCurrent);

        // The launcher's own sources changed after the running launcher was built.
        TestRepos.Commit(checkout, "launcher/src/App.cs", "Change the launcher");
        Assert.True(Read(checkout, launcherBuilt: DateTime.UtcNow.AddHours(-1)).LauncherOutdated);
        Assert.False(Read(checkout).LauncherOutdated);

        // An upstream remote with one commit HEAD doesn't have.
        TestRepos.Git(temp.Path, "clone", "--quiet", "--bare", "origin.git", "upstream.git");
        TestRepos.Git(checkout, "remote", "add", "upstream", Path.Combine(temp.Path, "upstream.git"));
        TestRepos.Git(checkout, "fetch", "--quiet", "upstream");
        Assert.Equal(0, Read(checkout).UpstreamAhead);
        var upstreamClone = Path.Combine(temp.Path, "upstream-work");
        TestRepos.Git(temp.Path, "clone", "--quiet", "upstream.git", upstreamClone);
        TestRepos.Commit(upstreamClone, "game.txt", "Upstream's own change");
        TestRepos.Commit(upstreamClone, "game.txt", "Upstream's next change");
        TestRepos.Git(upstreamClone, "push", "--quiet");
        TestRepos.Git(checkout, "fetch", "--quiet", "upstream");
        Assert.Equal(2, Read(checkout).UpstreamAhead);

        // Fetch failing: said plainly, git's words kept, the rest still read.
        TestRepos.Git(checkout, "remote", "set-url", "origin", Path.Combine(temp.Path, "gone.git"));
        status = Read(checkout);
        Assert.NotNull(status.FetchError);
        Assert.Contains("gone.git", status.FetchDetail);
        Assert.Equal("Change the launcher", status.Recent[0].Subject);
        Assert.True(status.GameBuilt);

        // A folder that isn't a checkout can't be read, and says why.
        var error = Assert.Throws<InvalidOperationException>(() => Read(temp.Sub("empty")));
        Assert.Contains("not a git repository", error.Message);
    }

    [Fact]
    public void AnInstallIsReadAgainstItsChannelsTarget()
    {
        using var temp = new TempFolder();
        var checkout = TestRepos.Checkout(temp);
        var layout = new InstallLayout(temp.Sub("install"));
        Directory.Move(checkout, layout.Repo);
        TestRepos.Push(temp, ("patches/sdk.patch", "Change the SDK patch"));
        RepoStatus Read(bool fetch) => Repo.ReadInstallAsync(layout, "main", fetch, temp.Path).GetAwaiter().GetResult();

        // Without a fetch there is no target and nothing to move to.
        var status = Read(false);
        Assert.Null(status.Target);
        Assert.False(status.UpdateAvailable);

        status = Read(true);
        Assert.True(status.Target is { IsMain: true });
        Assert.Equal(TestRepos.Git(layout.Repo, "rev-parse", "origin/main"), status.Target.Commit);
        Assert.True(status.UpdateAvailable && status.PatchesChanged);
        Assert.Equal(["Change the SDK patch"], status.Incoming.Select(c => c.Subject));
        Assert.False(status.LauncherOutdated);

        // A failed lookup becomes FetchError.
        TestRepos.Git(layout.Repo, "remote", "set-url", "origin", Path.Combine(temp.Path, "gone.git"));
        status = Read(true);
        Assert.StartsWith("Couldn't get the latest changes", status.FetchError);
        Assert.Null(status.Target);
    }
}
