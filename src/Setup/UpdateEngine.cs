using System.Threading;

namespace VelleTia.Setup;

/// <summary>What the running process still needs once PrepareAsync has returned.</summary>
internal sealed class UpdateSession : IDisposable
{
    private readonly InstallLock folderLock;
    public BuildRunOptions Options { get; }
    public UpdateTarget Target { get; }
    public bool GameChanged { get; }
    /// <summary>
    /// The tools named in the record were prepared but could not be switched
    /// to yet. Finish tries the switch again; until it succeeds the record
    /// still names them, so a later start runs them.
    /// </summary>
    public bool ToolSwitchPending { get; }

    internal UpdateSession(InstallLock folderLock, BuildRunOptions options, UpdateTarget target,
        bool gameChanged, bool toolSwitchPending = false)
    {
        this.folderLock = folderLock;
        Options = options;
        Target = target;
        GameChanged = gameChanged;
        ToolSwitchPending = toolSwitchPending;
    }

    public void Dispose() => folderLock.Dispose();
}

/// <summary>Moves an existing install to a release or to the latest main.</summary>
internal static class UpdateEngine
{
    #region Preparing

    public static async Task<UpdateSession> PrepareAsync(InstallLayout layout, UpdateTarget target,
        Action<string> log, IProgress<string> progress, CancellationToken ct)
    {
        // Held for the whole session and released by UpdateSession.Dispose, or at once here when
        // preparing fails.
        var folderLock = InstallLock.Acquire(layout.Root);
        PendingUpdate? previous = null;
        var recorded = false;
        try
        {
            if (target.IsMain)
            {
                // Main may only be followed while it leaves the SDK's patches
                // alone: an install made by the setup can't build another SDK.
                var patches = await Proc.RunAsync("git",
                    ["-C", layout.Repo, "diff", "--name-only", "HEAD", target.Commit, "--", "patches/*.patch"],
                    TimeSpan.FromSeconds(60));
                if (patches.Output.Trim().Length > 0)
                    throw new SetupException("The latest changes (main) change the ReXGlue SDK, and an " +
                        "install made by the setup has the SDK that came with its release (it can't build " +
                        "one). Stay on the release, or wait for the next one.", patches.Output, null);
                log("main does not change the SDK's patches");

                // The diff is taken before the move, while HEAD is still the
                // old checkout.
                var mainChanged = await FilesChangedAsync(layout, target);
                // The record is written before the move so a stop mid-move leaves something for
                // RepairPendingAsync to finish or clear.
                previous = SetPending(layout, target, []);
                recorded = true;
                await MoveToAsync(layout, target, log);

                var mainOptions = new BuildRunOptions(layout.LauncherDir, layout.LogsDir, [],
                    layout.GitDir, true);
                return new UpdateSession(folderLock, mainOptions, target, mainChanged);
            }

            var release = target.Release!;
            var source = target.Source!;
            var bundle = release.SdkBundle;
            var zip = Path.Combine(layout.Downloads, bundle.Asset);

            var toInstall = ReleaseInfo.RequiredTools.Where(name =>
                !ToolInstaller.IsInstalled(layout.Tools, name, release.Tools[name].Sha256)).ToList();
            // Room for the bundle five times over, each tool six times over, and one GiB on top. A
            // 200 MB bundle and one 50 MB tool need 1000 + 300 + 1024 MB, about 2.3 GB.
            var need = bundle.Size * 5 + toInstall.Sum(name => release.Tools[name].Size * 6) + 1073741824L;
            var free = PathBudget.FreeBytes(layout.Root);
            if (free < need)
                throw new SetupException($"There is not enough room on that drive for the update: it needs " +
                    $"about {GameChecker.FormatSize(need)} and {GameChecker.FormatSize(free)} is free. " +
                    "Free some space and try again.", $"needed {need}, free {free}", null);

            progress.Report("Checking the tools");
            foreach (var name in ReleaseInfo.RequiredTools.Except(toInstall))
                log($"{name}: already unpacked");

            // Every download is verified before anything is unpacked, so a failed download leaves
            // the installed tools untouched.
            foreach (var name in toInstall)
            {
                var tool = release.Tools[name];
                progress.Report($"Downloading {name}");
                var archive = Path.Combine(layout.Downloads, Path.GetFileName(new Uri(tool.Url).AbsolutePath));
                await Verified.FetchAsync(name, archive, tool.Size, tool.Sha256,
                    (dest, p, token) => FetchToolAsync(source, tool, dest, p, token),
                    new Progress<long>(_ => { }), log, ct);
            }

            progress.Report("Downloading the SDK");
            await Verified.FetchAsync("the SDK bundle", zip, bundle.Size, bundle.Sha256,
                (dest, p, token) => source.FetchAssetAsync(bundle.Asset, dest, p, token),
                new Progress<long>(_ => { }), log, ct);

            var staged = new List<PendingTool>();
            foreach (var name in toInstall)
            {
                var tool = release.Tools[name];
                progress.Report($"Unpacking {name}");
                var archiveName = Path.GetFileName(new Uri(tool.Url).AbsolutePath);
                var staging = await ToolInstaller.InstallAsync(layout.Tools, name, tool.Version,
                    Path.Combine(layout.Downloads, archiveName), tool.Sha256, log, new Progress<(int, int)>(),
                    ct, false);
                // Only the staging folder's name is kept, so the record holds plain names that
                // ActivateTools can check.
                staged.Add(new PendingTool(name, Path.GetFileName(staging), tool.Sha256, archiveName));
            }

            // Both of these are read from the install as it is still built, so
            // they are taken before the move.
            var gameChanged = toInstall.Count > 0 || BundleInUse(layout) != bundle.Sha256.ToLowerInvariant();
            if (!gameChanged) gameChanged = await FilesChangedAsync(layout, target);

            previous = SetPending(layout, target, staged);
            recorded = true;
            progress.Report("Moving to the release");
            await MoveToAsync(layout, target, log);

            // The switch can fail (a locked folder); the record still names the
            // tools then, so Finish or the next start tries it again.
            var toolSwitchPending = false;
            try
            {
                // The options are written before the tools switch, so a failed switch still leaves
                // the build pointed at the new bundle.
                WriteOptions(layout, bundle.Asset, bundle.Sha256);
                progress.Report("Switching to the new tools");
                ActivateTools(layout, staged, log, ct);
            }
            catch (OperationCanceledException)
            {
                throw new SetupException("The update was stopped after the new version had been put in " +
                    "place. It is recorded: the next start finishes it, and Rebuild builds it.", null, null);
            }
            catch (Exception ex)
            {
                log("the switch to the new tools is not finished (" + ex.Message + "); it is tried again " +
                    "when the build is over, or at the next start");
                toolSwitchPending = true;
            }

            var options = new BuildRunOptions(layout.LauncherDir, layout.LogsDir,
                ["-Toolchain", "mingw", "-ToolsDir", layout.Tools, "-SdkBundle", zip,
                 "-SdkBundleSha256", bundle.Sha256], layout.GitDir, true);
            return new UpdateSession(folderLock, options, target, gameChanged, toolSwitchPending);
        }
        catch
        {
            // A record that no working tree matches is what a "stuck update"
            // is: roll it back so the next start does not wait on it.
            try
            {
                // A checkout that did reach the target keeps its record: a later start finishes
                // it.
                if (recorded && HeadOf(layout) != target.Commit)
                    RestorePending(layout, target.Commit, previous);
            }
            catch (Exception) { }
            folderLock.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Saves the record with its pending update and says what was there
    /// before, so PrepareAsync can put it back when it fails rather than have
    /// the next start finish a move that did not happen.
    /// </summary>
    private static PendingUpdate? SetPending(InstallLayout layout, UpdateTarget target,
        IReadOnlyList<PendingTool> tools)
    {
        var record = InstallRecord.Load(layout.RecordFile);
        if (record == null) return null;

        var bundle = target.Release?.SdkBundle;
        var pending = new PendingUpdate(target.Ref, target.Commit,
            target.IsMain ? "main" : target.Release!.Tag, bundle?.Asset, bundle?.Sha256, [.. tools]);
        (record with { Pending = pending }).Save(layout.RecordFile);
        // The pending entry from before, which may be null; a missing record returns null too and
        // nothing is saved.
        return record.Pending;
    }

    private static void RestorePending(InstallLayout layout, string commit, PendingUpdate? previous)
    {
        // Only if the pending update for this commit is the one there:
        // someone else might have changed the record since.
        var record = InstallRecord.Load(layout.RecordFile);
        // Matched on the commit only: a record without a pending entry, or with another one, is
        // left alone.
        if (record?.Pending is { Commit: var c } && c == commit)
            (record with { Pending = previous }).Save(layout.RecordFile);
    }

    private static string HeadOf(InstallLayout layout)
    {
        var r = Proc.RunAsync("git", ["-C", layout.Repo, "rev-parse", "HEAD"],
            TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
        return r.Output.Trim();
    }

    #endregion

    #region Finishing and repairing

    /// <summary>
    /// Settles the update once the build is over: retries a tool switch that
    /// was left pending, then records the new version and drops old bundles.
    /// </summary>
    public static void Finish(InstallLayout layout, string exeDirectory, UpdateSession session)
    {
        var target = session.Target;
        // The pending tools are read from the record on disk, which is what a later start would
        // also use.
        if (session.ToolSwitchPending && InstallRecord.Load(layout.RecordFile)?.Pending is { } pending)
        {
            try
            {
                // The options may be what failed: they are written again when they don't name the bundle.
                if (pending.BundleAsset is { } asset && pending.BundleSha256 is { } sha && BundleInUse(layout) != sha.ToLowerInvariant())
                    WriteOptions(layout, asset, sha);
                ActivateTools(layout, pending.Tools ?? [], _ => { }, CancellationToken.None);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Returning here skips settling the record, so Pending stays set and the next
                // start repairs it.
                return;
            }
        }

        var record = InstallRecord.Load(layout.RecordFile);
        if (record != null)
        {
            var updated = record with
            {
                ReleaseTag = target.IsMain ? "main" : target.Release!.Tag, ReleaseCommit = target.Commit,
                FinishedUtc = DateTime.UtcNow, Pending = null
            };
            updated.Save(layout.RecordFile);
            InstallChannel.SavePointer(updated, exeDirectory);
        }

        // A main install keeps its bundles: main never brings a bundle of its own.
        if (!target.IsMain && target.Release?.SdkBundle is { } bundle)
            RemoveOtherBundles(layout, bundle.Asset);
    }

    /// <summary>
    /// Completes an update whose run was stopped: puts back the bundle's
    /// options and the tools the record names, and settles the record when
    /// the built game already matches the checkout.
    /// </summary>
    public static async Task RepairPendingAsync(InstallLayout layout, string exeDirectory)
    {
        var record = InstallRecord.Load(layout.RecordFile);
        if (record?.Pending == null) return;

        // Another process holding the lock is left to settle the record itself.
        InstallLock folderLock;
        try { folderLock = InstallLock.Acquire(layout.Root); }
        catch (SetupException) { return; } // someone else is working it out: theirs

        using (folderLock)
        {
            // Read again under the lock: the run that held it may have
            // finished by itself.
            record = InstallRecord.Load(layout.RecordFile);
            if (record?.Pending is not { } pending) return;

            var head = (await Proc.RunAsync("git", ["-C", layout.Repo, "rev-parse", "HEAD"],
                TimeSpan.FromSeconds(30))).Output.Trim();

            // The checkout is not at the recorded commit, so the move never finished or was undone
            // by hand.
            if (head != pending.Commit)
            {
                // Not one of ours to finish: clear the record, or every launch
                // tries again.
                (record with { Pending = null }).Save(layout.RecordFile);
                ToolInstaller.RemoveStaged(layout.Tools);
                RemoveSupersededTools(layout, _ => { }, CancellationToken.None);
                return;
            }

            // The bundle's saved options, when the bundle is there and the
            // options don't already name it.
            if (pending.BundleAsset is { } asset && pending.BundleSha256 is { } sha &&
                BundleInUse(layout) != sha.ToLowerInvariant() &&
                File.Exists(Path.Combine(layout.Downloads, asset)))
            {
                WriteOptions(layout, asset, sha);
            }

            // A tool switch that an earlier attempt did not finish.
            ActivateTools(layout, pending.Tools ?? [], _ => { }, CancellationToken.None);

            // Without a build that matches, the record stays pending so a later run builds before
            // settling.
            if (await BuiltIsCurrentAsync(layout, head))
                CompletePending(layout, exeDirectory);
        }
    }

    /// <summary>
    /// Whether the last build stamp names this checkout, or a commit whose
    /// difference to it touches nothing but the launcher and markdown files.
    /// </summary>
    private static async Task<bool> BuiltIsCurrentAsync(InstallLayout layout, string head)
    {
        var stampFile = Path.Combine(layout.LauncherDir, "built-commit.txt");
        if (!File.Exists(stampFile) || !File.Exists(layout.GameExe)) return false;

        var stamped = File.ReadAllText(stampFile).Trim();
        // An empty stamp can't be diffed against, so it never counts as current.
        if (stamped == head) return true;
        if (stamped.Length == 0) return false;

        var changed = await Proc.RunAsync("git", ["-C", layout.Repo, "diff", "--name-only", stamped, head,
                "--", ".", ":(exclude)launcher", ":(exclude)*.md"],
            TimeSpan.FromSeconds(60));
        // A failed diff, such as an unknown stamped commit, counts as not current.
        return changed.ExitCode == 0 && changed.Output.Trim().Length == 0;
    }

    /// <summary>Forgets the pending update and drops the bundles it left behind.</summary>
    public static void CompletePending(InstallLayout layout, string exeDirectory)
    {
        var record = InstallRecord.Load(layout.RecordFile);
        if (record?.Pending is not { } pending) return;

        // The channel is written only after the record: it is the pointer that
        // says which record the chooser should trust.
        var updated = record with
        {
            ReleaseTag = pending.Tag, ReleaseCommit = pending.Commit,
            FinishedUtc = DateTime.UtcNow, Pending = null
        };
        updated.Save(layout.RecordFile);
        InstallChannel.SavePointer(updated, exeDirectory);

        if (pending.BundleAsset != null)
            RemoveOtherBundles(layout, pending.BundleAsset);
    }

    /// <summary>
    /// Switches each tool the record names to its staged or unpacked folder,
    /// deletes its downloaded archive once it is installed, and removes the
    /// folders the switch replaced.
    /// </summary>
    internal static void ActivateTools(InstallLayout layout, IReadOnlyList<PendingTool> tools,
        Action<string> log, CancellationToken ct)
    {
        foreach (var tool in tools)
        {
            // A record comes from disk: what it names must be one of this
            // program's tools and a plain file name before anything is moved
            // or deleted on its account.
            if (!ReleaseInfo.RequiredTools.Contains(tool.Name) ||
                !ToolInstaller.IsPlainName(tool.Folder) || !ToolInstaller.IsPlainName(tool.Archive))
            {
                log("the record of the update names something that is not a tool of this program (" +
                    tool.Name + "); it was skipped");
                continue;
            }

            // A tool already installed with this hash is not switched again, so running this twice
            // is harmless.
            if (!ToolInstaller.IsInstalled(layout.Tools, tool.Name, tool.Sha256) &&
                (ToolInstaller.IsStaged(layout.Tools, tool.Folder, tool.Sha256) ||
                 ToolInstaller.IsUnpacked(layout.Tools, tool.Folder, tool.Sha256)))
            {
                ToolInstaller.Activate(layout.Tools, tool.Name, tool.Folder, tool.Sha256);
                log($"{tool.Name}: {tool.Folder} is the one in use now");
            }
            // Checked again after the switch: the archive goes only once the tool is in use.
            if (ToolInstaller.IsInstalled(layout.Tools, tool.Name, tool.Sha256) &&
                tool.Archive.Length > 0 && Path.GetFileName(tool.Archive) == tool.Archive) // only a plain name may delete
            {
                var archive = Path.Combine(layout.Downloads, tool.Archive);
                if (File.Exists(archive))
                    Retry.Io(() => File.Delete(archive), ct: ct);
            }
        }
        // Staged folders not used by now are cleared either way.
        ToolInstaller.RemoveStaged(layout.Tools);
        RemoveSupersededTools(layout, log, ct);
    }

    /// <summary>
    /// Removes the tool folders the update replaced. When the build folder
    /// still refers to one of them, its CMake cache and ninja file are deleted
    /// so the next build configures again.
    /// </summary>
    private static void RemoveSupersededTools(InstallLayout layout, Action<string> log,
        CancellationToken ct)
    {
        // Folders left aside by an interrupted switch are put back before the superseded ones are
        // listed.
        ToolInstaller.RestoreAside(layout.Tools);
        var folders = ToolInstaller.Superseded(layout.Tools);
        if (folders.Count == 0) return;

        if (BuildFolderUses(layout, folders))
        {
            // The cache names the tools that were in use and would stop the
            // build from picking up the new ones.
            foreach (var name in new[] { "CMakeCache.txt", "build.ninja" })
            {
                var cache = Path.Combine(layout.BuildDir, name);
                if (File.Exists(cache))
                    Retry.Io(() => File.Delete(cache), ct: ct);
            }
            log("the build folder will be configured again (a build tool changed)");
        }

        foreach (var folder in folders)
            DeleteToolFolder(layout, folder, log);
    }

    /// <summary>
    /// Whether the build folder's cache names one of the superseded folders.
    /// An unreadable cache answers yes; no cache answers whether a ninja file
    /// is there.
    /// </summary>
    private static bool BuildFolderUses(InstallLayout layout, List<string> folders)
    {
        var cache = Path.Combine(layout.BuildDir, "CMakeCache.txt");
        try
        {
            // With no cache, a leftover ninja file could still name old tools, so it counts as in
            // use.
            if (!File.Exists(cache))
                return File.Exists(Path.Combine(layout.BuildDir, "build.ninja"));
            var text = File.ReadAllText(cache).Replace('\\', '/');
            // Matched as a whole path part between slashes, case-insensitively, after backslashes
            // become slashes.
            return folders.Any(f => text.Contains("/" + Path.GetFileName(f) + "/",
                StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true; // the next build has to say what is wrong with it
        }
    }

    /// <summary>
    /// Writes the build options that name the tools folder and the SDK
    /// bundle, through a temporary file.
    /// </summary>
    private static void WriteOptions(InstallLayout layout, string bundleAsset, string bundleSha256)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(
            new System.Collections.Generic.Dictionary<string, string>
            {
                ["toolchain"] = "mingw",
                ["toolsDir"] = layout.Tools,
                ["sdkBundle"] = Path.Combine(layout.Downloads, bundleAsset),
                ["sdkBundleSha256"] = bundleSha256,
                ["sdkDir"] = Path.Combine(layout.Repo, "third_party", "rexglue-sdk-bin")
            },
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

        var path = Path.Combine(layout.LauncherDir, "build-options.json");
        var temp = path + ".tmp";
        // Writing to a temporary file and moving it over means a reader never sees half a file.
        Retry.Io(() =>
        {
            // Written with a UTF-8 byte order mark and a CRLF at the end.
            File.WriteAllText(temp, json + "\r\n", new System.Text.UTF8Encoding(true));
            File.Move(temp, path, true);
        });
    }

    /// <summary>
    /// Deletes one superseded tool folder, and only if it is a direct child of
    /// the tools folder: a name that came off disk must never be able to send
    /// a delete outside it. The folder is moved aside first.
    /// </summary>
    private static void DeleteToolFolder(InstallLayout layout, string folder, Action<string> log)
    {
        // Both sides are made full and lose a trailing backslash before they are compared.
        var parent = Directory.GetParent(Path.GetFullPath(folder))?.FullName.TrimEnd('\\');
        if (parent == null || !string.Equals(parent,
                Path.GetFullPath(layout.Tools).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return;

        var name = Path.GetFileName(folder);
        // A folder already named .u-… is deleted where it is; any other is renamed to .u-old-…
        // first, so a half-finished delete leaves no folder under the tool's own name.
        var aside = Path.Combine(layout.Tools, name.StartsWith(".u-", StringComparison.Ordinal)
            ? name
            : ".u-old-" + name);
        if (!string.Equals(aside, folder, StringComparison.OrdinalIgnoreCase))
        {
            // Clears a leftover with that name so the move can go ahead.
            SafeFolder.Delete(aside); // left by a removal that did not finish
            Retry.Io(() => Directory.Move(folder, aside));
        }
        SafeFolder.Delete(aside);
        log($"{name} is replaced and removed");
    }

    /// <summary>
    /// Deletes every downloaded SDK bundle except the one that is kept.
    /// </summary>
    private static void RemoveOtherBundles(InstallLayout layout, string keep)
    {
        if (!Directory.Exists(layout.Downloads)) return;
        // Only files matching the bundle name pattern are touched; other downloads stay.
        foreach (var zipFile in Directory.EnumerateFiles(layout.Downloads, "rexglue-sdk-*.zip"))
            if (!string.Equals(Path.GetFileName(zipFile), keep, StringComparison.OrdinalIgnoreCase))
                Retry.Io(() => File.Delete(zipFile));
    }

    #endregion

    #region The move

    /// <summary>
    /// Puts the source at the version: a fast-forward when it is ahead of the
    /// checkout, otherwise a forced checkout of the commit.
    /// </summary>
    private static async Task MoveToAsync(InstallLayout layout, UpdateTarget target, Action<string> log)
    {
        var headResult = await Proc.RunAsync("git", ["-C", layout.Repo, "rev-parse", "HEAD"],
            TimeSpan.FromSeconds(30));
        var head = headResult.Output.Trim();
        if (head == target.Commit)
        {
            log("already at " + target.Label);
            return;
        }

        // A failed merge-base also gives a non-zero exit, which sends the move to the forced
        // checkout.
        var ancestorResult = await Proc.RunAsync("git",
            ["-C", layout.Repo, "merge-base", "--is-ancestor", head, target.Commit], TimeSpan.FromSeconds(30));
        var ancestor = ancestorResult.ExitCode == 0;

        // Done before either branch: both the merge and the checkout stop on modified tracked
        // files.
        await RestoreCodegenFilesAsync(layout, log);
        ProcResult result;
        if (ancestor)
        {
            // A name and email are passed because --autostash commits a stash, and git refuses
            // that without an identity.
            result = await Proc.RunAsync("git",
                ["-c", "user.name=welmelix", "-c", "user.email=welmelix@localhost",
                 "-C", layout.Repo, "merge", "--ff-only", "--autostash", target.Commit],
                TimeSpan.FromSeconds(120));
        }
        else
        {
            // The branch's history was rewritten (a force-push), or the install
            // was on some other branch: make the install match the target.
            log(head[..7] + " is not an ancestor of " + target.Commit[..7] + ": checking it out");
            // --force throws away local edits to tracked files; untracked files stay.
            result = await Proc.RunAsync("git",
                ["-c", "advice.detachedHead=false", "-C", layout.Repo, "checkout", "--quiet", "--force",
                 "--detach", target.Commit],
                TimeSpan.FromSeconds(120));
        }
        if (result.ExitCode != 0)
            throw new SetupException("Couldn't move the install to the new version: " +
                (result.Error + result.Output).Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0),
                result.Error + result.Output, null);

        // An autostash that does not apply cleanly can leave conflicts even though the merge
        // exited 0.
        var conflicts = await Proc.RunAsync("git",
            ["-C", layout.Repo, "ls-files", "--unmerged"], TimeSpan.FromSeconds(30));
        if (conflicts.Output.Trim().Length > 0)
            throw new SetupException("The install has changes of its own that clash with the new version, " +
                "so it was not updated cleanly. Run the setup again on this folder to rebuild it.",
                conflicts.Output, null);

        log("moved to " + target.Commit[..7]);
    }

    /// <summary>
    /// Puts the tracked generated files (welmelix_manifest.toml and
    /// generated/rexglue.cmake) back to their committed contents, or the merge
    /// stops on them. A file with changes is copied aside first.
    /// </summary>
    private static async Task RestoreCodegenFilesAsync(InstallLayout layout, Action<string> log)
    {
        foreach (var file in new[] { "welmelix_manifest.toml", "generated/rexglue.cmake" })
        {
            var tracked = await Proc.RunAsync("git",
                ["-C", layout.Repo, "ls-files", "--error-unmatch", "--", file], TimeSpan.FromSeconds(30));
            if (tracked.ExitCode != 0) continue; // not in this branch's history: nothing to touch

            // CRLF checkout conversion is not a change.
            var differs = await Proc.RunAsync("git",
                ["-C", layout.Repo, "diff", "--ignore-cr-at-eol", "--quiet", "HEAD", "--", file],
                TimeSpan.FromSeconds(30));
            // Exit 1 means a difference; any other failure does not copy but still restores.
            if (differs.ExitCode == 1)
            {
                var copy = Path.Combine(layout.Kept, "codegen-edits",
                    $"{file.Replace('/', '_')}.{DateTime.Now:yyyyMMdd-HHmmss}");
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                Retry.Io(() =>
                    File.Copy(Path.Combine(layout.Repo, file.Replace('/', Path.DirectorySeparatorChar)), copy, true));
                log($"{file} had changes: a copy is in {copy}");
            }
            await Proc.RunAsync("git",
                ["-C", layout.Repo, "checkout", "--quiet", "--", file], TimeSpan.FromSeconds(30));
        }
    }

    /// <summary>
    /// Whether the move changes anything outside the launcher, markdown files,
    /// .github and scripts/ci; a failed diff counts as a change.
    /// </summary>
    private static async Task<bool> FilesChangedAsync(InstallLayout layout, UpdateTarget target)
    {
        var diff = await Proc.RunAsync("git",
            ["-C", layout.Repo, "diff", "--name-only", "HEAD", target.Commit, "--",
             ".", ":(exclude)launcher", ":(exclude)*.md", ":(exclude).github", ":(exclude)scripts/ci"],
            TimeSpan.FromSeconds(60));
        // Anything but a clean empty diff means a rebuild.
        return diff.ExitCode != 0 || diff.Output.Trim().Length > 0;
    }

    /// <summary>The SDK bundle hash the build options name, or empty if there is none.</summary>
    private static string BundleInUse(InstallLayout layout)
    {
        try
        {
            var optionsFile = Path.Combine(layout.LauncherDir, "build-options.json");
            if (!File.Exists(optionsFile)) return "";
            using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(optionsFile));
            // Lower-cased so callers compare with the release's hash lower-cased too.
            return json.RootElement.TryGetProperty("sdkBundleSha256", out var e)
                ? (e.GetString() ?? "").ToLowerInvariant() : "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or System.Text.Json.JsonException)
        {
            return "";
        }
    }

    #endregion

    #region Downloads

    private static Task FetchToolAsync(ReleaseSource source, ReleaseTool tool, string destination,
        IProgress<long> progress, CancellationToken ct)
    {
        // A local release folder is tried first, at its top and in tools/.
        if (source.LocalFolder is { } localOverride)
        {
            var assetName = Path.GetFileName(new Uri(tool.Url).AbsolutePath);
            foreach (var candidate in new[]
                {
                    Path.Combine(localOverride, assetName),
                    Path.Combine(localOverride, "tools", assetName)
                })
                if (File.Exists(candidate))
                    return ReleaseSource.DownloadAsync(candidate, destination, progress, ct,
                        allowLocalFile: true, allowPlainHttp: false);
        }

        // Only a local release folder may skip this check; a remote download must be https.
        if (!tool.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new SetupException("The release names a download that isn't https; it was not used.",
                tool.Url, null);
        return ReleaseSource.DownloadAsync(tool.Url, destination, progress, ct,
            allowLocalFile: false, allowPlainHttp: false);
    }

    #endregion
}
