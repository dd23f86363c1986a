/*
 * Finds the commit an update should move to. On the main channel it force-fetches origin's main
 * into its remote-tracking ref and takes that commit. Otherwise it loads the release info from its
 * source, fetches only that tag, and accepts it only when the tag resolves to the commit the
 * release names. A release whose commit is already in HEAD's history is flagged as a step back.
 */
using System.Threading;

namespace VelleTia.Setup;

/// <summary>
/// Finds the version the installer should move to, on the main branch or on a
/// release, without moving anything.
/// </summary>
internal static class UpdateResolver
{
    /// <summary>
    /// Error text comes before output. The result is the first non-blank trimmed line, or "exit
    /// code N" when both are empty.
    /// </summary>
    private static string FirstLine(ProcResult r) =>
        (r.Error + "\n" + r.Output).Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ??
        $"exit code {r.ExitCode}";

    public static async Task<UpdateTarget?> ResolveAsync(string repo, string channel, bool fetch,
        CancellationToken ct)
    {
        if (!fetch) return null; // an unchanged install needs no lookup at all

        if (channel == "main")
        {
            const string mainRefspec = "refs/heads/main:refs/remotes/origin/main";
            // The leading + forces the ref update, so a main branch whose history was rewritten
            // still fetches.
            var mainFetch = await RunGit(repo, "fetch", "--quiet", "--no-tags", "origin", $"+{mainRefspec}");
            if (mainFetch.ExitCode != 0)
                throw new SetupException("Couldn't get the latest changes from GitHub: " + FirstLine(mainFetch),
                    null, null);
            var mainCommit = (await RunGit(repo, "rev-parse", "--verify", "refs/remotes/origin/main")).Output.Trim();
            return new UpdateTarget("origin/main", mainCommit, "the latest changes (main)", null, null, true, false);
        }

        var source = ReleaseSource.FromOverride(DevOptions.Current.ReleaseSource);
        var info = await source.LoadAsync(ct, null);
        var tagRef = "refs/tags/" + info.Tag;

        // Only the one tag is fetched, forced into refs/tags, so a tag moved on the remote
        // replaces the local one and is then caught by the check below.
        var fetchResult = await RunGit(repo, "fetch", "--quiet", "--no-tags", "origin", $"+{tagRef}:{tagRef}");
        if (fetchResult.ExitCode != 0)
            throw new SetupException(
                "Couldn't get release " + info.Tag + " from GitHub: " + FirstLine(fetchResult), null, null);
        var resolved = await RunGit(repo, "rev-parse", "--verify", info.Tag + "^{commit}");
        var commit = resolved.Output.Trim();
        if (commit != info.Commit) // a moved or forged tag gets no install
            throw new SetupException($"Release {info.Tag}'s tag points at " +
                (commit.Length >= 8 ? commit[..8] : "nothing") + $", not at the commit {info.Commit[..8]} " +
                "the release names, so it was not offered.",
                $"git rev-parse {info.Tag}^{{commit}} = '{commit}', release.json commit = {info.Commit}" +
                (resolved.ExitCode == 0 ? "" : $"; git exited with {resolved.ExitCode}: {(resolved.Error + "\n" + resolved.Output).Trim()}"),
                null);

        // Whether the release is behind the current checkout, i.e. a step back.
        var head = (await RunGit(repo, "rev-parse", "HEAD")).Output.Trim();
        // A release equal to HEAD is not a step back. One that is a strict ancestor of HEAD, such
        // as when HEAD is a later main commit, is.
        var backToRelease = commit != head &&
            (await RunGit(repo, "merge-base", "--is-ancestor", commit, "HEAD")).ExitCode == 0;
        return new UpdateTarget(info.Tag, commit, "release " + info.Tag, info, source, false, backToRelease);
    }

    /// <summary>
    /// Every git call runs inside the repo with a 60-second limit.
    /// </summary>
    private static Task<ProcResult> RunGit(string repo, params string[] args) =>
        Proc.RunAsync("git", ["-C", repo, .. args], TimeSpan.FromSeconds(60));
}
