using VelleTia.Setup;

namespace VelleTia;

internal sealed record Commit(string Hash, string Date, string Subject);

/// <summary>What the launcher knows of its repository: where it is, what would come in, and whether the game is built from it.</summary>
internal sealed record RepoStatus
{
    /// <summary>The game's program is there.</summary>
    public bool GameBuilt { get; init; }
    /// <summary>launcher/built-commit.txt names HEAD: the last build finished on this commit.</summary>
    public bool BuildCurrent { get; init; }
    /// <summary>Commits would come in, or an install's target isn't HEAD.</summary>
    public bool UpdateAvailable { get; init; }
    /// <summary>A checkout's launcher/src changed after the running launcher was built; an install's target names a newer launcher.</summary>
    public bool LauncherOutdated { get; init; }
    /// <summary>The incoming changes touch patches/*.patch, so the SDK is rebuilt.</summary>
    public bool PatchesChanged { get; init; }
    /// <summary>The latest commits at HEAD, HEAD first.</summary>
    public IReadOnlyList<Commit> Recent { get; init; } = [];
    /// <summary>The commits an update brings, newest first.</summary>
    public IReadOnlyList<Commit> Incoming { get; init; } = [];
    /// <summary>A tag at HEAD; null without one.</summary>
    public string? ReleaseTag { get; init; }
    /// <summary>HEAD's full hash.</summary>
    public string Head { get; init; } = "";
    /// <summary>Why the check for updates failed, in plain words; null when it didn't.</summary>
    public string? FetchError { get; init; }
    /// <summary>What git or the release source said when the check failed.</summary>
    public string? FetchDetail { get; init; }
    /// <summary>How many commits the `upstream` remote has that HEAD hasn't; null without that remote.</summary>
    public int? UpstreamAhead { get; init; }
    /// <summary>The version an install would move to; null in a checkout and when nothing was fetched.</summary>
    public UpdateTarget? Target { get; init; }
}

/// <summary>Reads the game's repository with git: the launcher's checkout, or an install's copy of it.</summary>
internal static class Repo
{
    private const string CantFetch = "The launcher couldn't reach the game's repository to look for new changes. More > Check for updates tries again.";

    /// <summary>The status of the repository the launcher runs from; <paramref name="fetch"/> looks for new commits first.</summary>
    public static Task<RepoStatus> GetStatusAsync(bool fetch) => Paths.Mode == LaunchMode.Installed
        ? ReadInstallAsync(new InstallLayout(Paths.InstallRoot!), InstallChannel.Read(Paths.InstallRoot), fetch, AppContext.BaseDirectory)
        : ReadCheckoutAsync(Paths.Repo, fetch, File.GetLastWriteTimeUtc(Environment.ProcessPath!));

    /// <summary>A checkout against the upstream of its branch; <paramref name="launcherBuiltUtc"/> is when the running launcher was built.</summary>
    internal static async Task<RepoStatus> ReadCheckoutAsync(string repo, bool fetch, DateTime launcherBuiltUtc)
    {
        var head = await HeadAsync(repo);
        string? fetchError = null, fetchDetail = null;
        if (fetch)
        {
            try
            {
                var fetched = await Git(repo, "fetch", "--quiet", "origin");
                if (fetched.ExitCode != 0) (fetchError, fetchDetail) = (CantFetch, (fetched.Error + fetched.Output).Trim());
            }
            catch (TimeoutException ex) { (fetchError, fetchDetail) = (CantFetch, ex.Message); }
        }
        var upstream = await Git(repo, "rev-parse", "--verify", "--quiet", "@{u}");
        // Without an upstream branch nothing comes in.
        var to = upstream.ExitCode == 0 ? upstream.Output.Trim() : head;
        var sources = await Git(repo, "ls-files", "-z", "--", "launcher/src");
        return await FactsAsync(repo, head, to, "HEAD..." + to) with
        {
            FetchError = fetchError,
            FetchDetail = fetchDetail,
            LauncherOutdated = sources.Output.Split('\0', StringSplitOptions.RemoveEmptyEntries)
                .Any(file => File.GetLastWriteTimeUtc(Path.Combine(repo, file)) > launcherBuiltUtc),
        };
    }

    /// <summary>
    /// An install against the version its channel leads to, after finishing or clearing an update a stopped run left;
    /// a failed lookup becomes FetchError.
    /// </summary>
    internal static async Task<RepoStatus> ReadInstallAsync(InstallLayout layout, string channel, bool fetch, string exeDirectory)
    {
        await UpdateEngine.RepairPendingAsync(layout, exeDirectory);
        var head = await HeadAsync(layout.Repo);
        UpdateTarget? target = null;
        string? fetchError = null, fetchDetail = null;
        try { target = await UpdateResolver.ResolveAsync(layout.Repo, channel, fetch, CancellationToken.None); }
        catch (SetupException ex) { (fetchError, fetchDetail) = (ex.Plain, ex.Detail); }
        var to = target?.Commit ?? head;
        return await FactsAsync(layout.Repo, head, to, "HEAD", to) with
        {
            Target = target,
            UpdateAvailable = to != head,
            FetchError = fetchError,
            FetchDetail = fetchDetail,
            LauncherOutdated = target?.Release is { Launcher: not null } release && release.Tag != SelfUpdate.InstalledTag,
        };
    }

    /// <summary>What both kinds share: the build, HEAD's commits and tag, the `upstream` remote, and what moving to <paramref name="to"/> brings.</summary>
    private static async Task<RepoStatus> FactsAsync(string repo, string head, string to, params string[] diff)
    {
        var incoming = await LogAsync(repo, "HEAD.." + to);
        var patches = await Git(repo, ["diff", "--name-only", .. diff, "--", "patches/*.patch"]);
        var stamp = Path.Combine(repo, "launcher", "built-commit.txt");
        var tag = (await Git(repo, "tag", "--points-at", "HEAD")).Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var branch = (await Git(repo, "rev-parse", "--abbrev-ref", "HEAD")).Output.Trim();
        // Without an `upstream` remote, or without its copy of this branch, there is nothing to count.
        var ahead = await Git(repo, "rev-list", "--count", "HEAD..refs/remotes/upstream/" + branch);
        return new RepoStatus
        {
            GameBuilt = File.Exists(Path.Combine(repo, "out", "build", "win-amd64-release", "welmelix.exe")),
            BuildCurrent = File.Exists(stamp) && File.ReadAllText(stamp).Trim() == head,
            UpdateAvailable = incoming.Count > 0,
            PatchesChanged = patches.Output.Trim().Length > 0,
            Recent = await LogAsync(repo, "-n", "10", "HEAD"),
            Incoming = incoming,
            ReleaseTag = tag.FirstOrDefault(),
            Head = head,
            UpstreamAhead = ahead.ExitCode == 0 ? int.Parse(ahead.Output) : null,
        };
    }

    /// <summary>HEAD's hash; a folder git can't read as a checkout throws InvalidOperationException saying why.</summary>
    private static async Task<string> HeadAsync(string repo)
    {
        var head = await Git(repo, "rev-parse", "--verify", "HEAD");
        if (head.ExitCode != 0)
            throw new InvalidOperationException($"{repo} isn't a git checkout with commits: " +
                (head.Error + head.Output).Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0));
        return head.Output.Trim();
    }

    private static async Task<List<Commit>> LogAsync(string repo, params string[] range)
    {
        var log = await Git(repo, ["log", "--format=%h%x1f%cs%x1f%s", .. range]);
        return [.. log.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('\x1f', 3)).Select(f => new Commit(f[0], f[1], f[2]))];
    }

    private static Task<ProcResult> Git(string repo, params string[] args) =>
        Proc.RunAsync("git", ["-C", repo, .. args], TimeSpan.FromSeconds(60));
}
