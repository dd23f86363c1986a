#if WINDOWS
using System.Collections.Immutable;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;

namespace VelleTia.Setup;

/// <summary>
/// Turns a <see cref="SetupContext"/> into a set of files: the game, the build tools,
/// and the game's own source code, built and with its shaders prepared.
/// </summary>
sealed partial class SetupEngine
{
    static readonly (StepId Id, string Title)[] Titles =
    [
        (StepId.Game, "Copying your game"),
        (StepId.Tools, "Downloading the build tools"),
        (StepId.Source, "Getting the source"),
        (StepId.Translate, "Translating the game's code"),
        (StepId.Build, "Building the game"),
        (StepId.Shaders, "Preparing shaders"),
    ];

    readonly SetupContext ctx;
    readonly object gate = new();
    readonly object saveGate = new();
    readonly Dictionary<StepId, StepStatus> steps;
    readonly Dictionary<StepId, List<string>> logs = Titles.ToDictionary(t => t.Id, _ => new List<string>());
    readonly Dictionary<StepId, System.Diagnostics.Stopwatch> stepClocks = [];
    StreamWriter? logFile;
    BuildRun? build;
    ShaderPrepRun? shaders;
    InstallRecord record;
    string? bundleZip;
    string? failure;
    string? failureDetail;
    bool failureIsNetwork;
    DateTime lastNotify = DateTime.MinValue;

    public SetupEngine(SetupContext context)
    {
        ctx = context;
        steps = Titles.ToDictionary(t => t.Id, t => new StepStatus(t.Id, t.Title, StepState.Waiting, null, "", null));

        if (ctx.Choices.UseInPlace)
        {
            steps[StepId.Game] = steps[StepId.Game] with { Title = "Checking your game" };
        }

        // Carry on only in a record of this folder.
        var old = InstallRecord.Load(ctx.Layout.RecordFile);
        record = old is not null && SamePath(old.InstallRoot, ctx.Layout.Root)
            ? old with { InstallRoot = ctx.Layout.Root }
            : new InstallRecord { InstallRoot = ctx.Layout.Root };
    }

    /// <summary>
    /// The game an earlier setup put into <paramref name="layout"/>, and how it does it,
    /// if the record says the game step finished for this folder and the files still match.
    /// </summary>
    public static AdoptedGame? FindInstalledGame(InstallLayout layout, GameFingerprint fingerprint)
    {
        var record = InstallRecord.Load(layout.RecordFile);
        if (record is null || !record.StepsDone.Contains(StepId.Game.ToString())
            || !SamePath(record.InstallRoot, layout.Root))
        {
            return null;
        }

        var inPlace = record.GameMode == "in-place";

        // The files in the checkout have to be complete, and default.xex has to
        // still be the release's.
        var wanted = inPlace ? new GameFingerprint(fingerprint.Title, fingerprint.TitleId, fingerprint.XexVersion, [fingerprint.Xex]) : fingerprint;
        if (!GameCopier.IsComplete(layout.GameDir, wanted))
        {
            return null;
        }

        try
        {
            if (!Verified.Is(Path.Combine(layout.GameDir, GameFingerprint.XexName), fingerprint.Xex.Size, fingerprint.Xex.Sha256))
            {
                return null;
            }

            // In place the game's own folder has to still be there and still pass the check.
            if (inPlace)
            {
                if (string.IsNullOrEmpty(record.GameDataRoot) || !Directory.Exists(record.GameDataRoot))
                {
                    return null;
                }

                var found = GameChecker.Inspect(record.GameDataRoot, fingerprint, out var inPlaceSource);
                inPlaceSource?.Dispose();
                return found.Ok ? new AdoptedGame(record.GameDataRoot, true) : null;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        return new AdoptedGame(record.GameSource ?? layout.GameDir, false);
    }

    public bool PointerSaved { get; private set; } = true;

    public event Action? Changed;

    public IReadOnlyList<StepStatus> Steps
    {
        get
        {
            lock (gate)
            {
                return Titles.Select(t => steps[t.Id]).ToList();
            }
        }
    }

    public ImmutableList<string> LogOf(StepId id)
    {
        lock (gate)
        {
            return ImmutableList.Create(logs[id].ToArray());
        }
    }

    public string? LogFilePath { get; private set; }

    public string? Failure
    {
        get
        {
            lock (gate)
            {
                return failure;
            }
        }
    }

    public string? FailureDetail
    {
        get
        {
            lock (gate)
            {
                return failureDetail;
            }
        }
    }

    public bool FailureIsNetwork
    {
        get
        {
            lock (gate)
            {
                return failureIsNetwork;
            }
        }
    }

    public InstallRecord Record => record;

    void Set(StepId id, Func<StepStatus, StepStatus> change, bool force = false)
    {
        bool notify;
        lock (gate)
        {
            var before = steps[id];
            var after = change(before);
            steps[id] = after;
            if (before.State != StepState.Running && after.State == StepState.Running)
            {
                stepClocks[id] = System.Diagnostics.Stopwatch.StartNew();
            }

            var now = DateTime.UtcNow;
            notify = force || before.State != after.State || (now - lastNotify).TotalMilliseconds > 200;
            if (notify)
            {
                lastNotify = now;
            }
        }

        if (notify)
        {
            Changed?.Invoke();
        }
    }

    void Log(StepId id, string line)
    {
        lock (gate)
        {
            var lines = logs[id];
            if (lines.Count >= 3000)
            {
                lines.RemoveRange(0, 1000);
            }

            lines.Add(line);
            try
            {
                logFile?.WriteLine($"[{id}] {line}");
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    void Progress(StepId id, double? fraction, string text)
        => Set(id, s => s with { Fraction = fraction, Text = text, Remaining = RemainingFor(id, fraction) });

    string? RemainingFor(StepId id, double? fraction)
        => fraction is { } f && f > 0.02 && f < 1
            && stepClocks.TryGetValue(id, out var watch) && watch.Elapsed.TotalSeconds > 8
                ? Eta(watch.Elapsed, f)
                : null;

    StepState StateOf(StepId id)
    {
        lock (gate)
        {
            return steps[id].State;
        }
    }

    public static string Eta(TimeSpan elapsed, double fraction)
    {
        var left = TimeSpan.FromSeconds(elapsed.TotalSeconds * (1 - fraction) / fraction);
        if (left.TotalSeconds < 15)
        {
            return "a few seconds left";
        }

        if (left.TotalSeconds < 90)
        {
            return $"about {Math.Round(left.TotalSeconds / 10) * 10:0} seconds left";
        }

        if (left.TotalMinutes < 90)
        {
            return $"about {Math.Round(left.TotalMinutes):0} minutes left";
        }

        return $"about {left.TotalHours:0.#} hours left";
    }

    public async Task RunAsync(CancellationToken ct)
    {
        lock (gate)
        {
            failure = null;
            failureDetail = null;
            failureIsNetwork = false;
        }

        ChildJob.Enabled = true;
        try
        {
            using (InstallLock.Acquire(ctx.Layout.Root))
            {
                await RunLockedAsync(ct);
            }
        }
        catch (Exception e) when (e is not OperationCanceledException && Failure is null)
        {
            var error = e as SetupException ?? new SetupException(
                $"The setup couldn't start in {ctx.Layout.Root}: {e.Message} Try a folder you can write to, such as one in your user folder or on another drive.",
                e.ToString(), e);
            lock (gate)
            {
                failure = error.Plain;
                failureDetail = error.Detail;
            }

            foreach (var (id, _) in Titles)
            {
                Set(id, s => s with { State = StepState.Cancelled, Text = "Not started", Remaining = null }, true);
            }

            Changed?.Invoke();
            throw error;
        }
    }

    async Task RunLockedAsync(CancellationToken ct)
    {
        var layout = ctx.Layout;
        Directory.CreateDirectory(layout.LogsDir);
        LogFilePath = Path.Combine(layout.LogsDir, $"setup-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        logFile = new StreamWriter(LogFilePath, false, new UTF8Encoding(false)) { AutoFlush = true };
        foreach (var oldLog in new DirectoryInfo(layout.LogsDir).GetFiles("setup-*.log").OrderByDescending(f => f.Name).Skip(10))
        {
            oldLog.Delete();
        }

        lock (gate)
        {
            failure = null;
            failureDetail = null;
        }

        foreach (var (id, _) in Titles)
        {
            Set(id, s => s with { State = StepState.Waiting, Fraction = null, Text = "", Remaining = null }, true);
        }

        Log(StepId.Game, $"setup of {ctx.Release.Tag} ({ctx.Release.Commit[..8]}) into {layout.Root}; release from {ctx.Source.Describe}");

        try
        {
            Prepare();
            var fingerprint = ctx.Release.Game.ToFingerprint();
            using var group = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var token = group.Token;

            // A failing branch stops the other one.
            async Task Guarded(Func<Task> body)
            {
                try
                {
                    await body();
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    group.Cancel();
                    throw;
                }
            }

            var game = Guarded(() => RunStep(StepId.Game, () => GameStepAsync(fingerprint, token), token));
            var toolsAndSource = Guarded(async () =>
            {
                await RunStep(StepId.Tools, () => ToolsStepAsync(token), token);
                await RunStep(StepId.Source, () => SourceStepAsync(token), token);
            });
            await AllAsync(game, toolsAndSource);

            FinishGame(fingerprint);
            await RunStep(StepId.Translate, () => BuildStepsAsync(ct), ct, [StepId.Build]);
            await RunStep(StepId.Shaders, () => ShadersStepAsync(ct), ct);
            Finish();
        }
        catch (OperationCanceledException)
        {
            foreach (var (id, _) in Titles)
            {
                Set(id, s => s.State is StepState.Waiting or StepState.Running
                    ? s with { State = StepState.Cancelled, Text = "Cancelled" }
                    : s, true);
            }

            Log(StepId.Game, "cancelled");
            throw;
        }
        catch (Exception e)
        {
            var plain = e is SetupException setupError ? setupError.Plain : "The setup stopped: " + e.Message;
            lock (gate)
            {
                failure = plain;
                failureDetail = (e as SetupException)?.Detail ?? e.ToString();
                failureIsNetwork = e is SetupException && e.InnerException is NetworkFailure;
            }

            foreach (var (id, _) in Titles)
            {
                Set(id, s => s.State is StepState.Waiting or StepState.Running
                    ? s with { State = StepState.Cancelled, Text = "Stopped", Remaining = null }
                    : s, true);
            }

            Log(StepId.Game, "FAILED: " + plain);
            if (failureDetail is not null)
            {
                Log(StepId.Game, failureDetail);
            }

            Changed?.Invoke();
            if (e is SetupException)
            {
                throw;
            }

            throw new SetupException(plain, e.ToString(), e);
        }
        finally
        {
            lock (gate)
            {
                logFile?.Dispose();
                logFile = null;
            }
        }
    }

    /// <summary>Waits for all; a real failure wins over the cancellations it caused.</summary>
    static async Task AllAsync(params Task[] tasks)
    {
        try
        {
            await Task.WhenAll(tasks);
        }
        catch
        {
            var first = tasks.Where(t => t.IsFaulted)
                .Select(t => t.Exception!.InnerExceptions[0])
                .FirstOrDefault(e => e is not OperationCanceledException);
            if (first is not null)
            {
                ExceptionDispatchInfo.Capture(first).Throw();
            }

            throw;
        }
    }

    async Task RunStep(StepId id, Func<Task> body, CancellationToken ct, StepId[]? alsoFinishes = null)
    {
        Set(id, s => s with { State = StepState.Running, Text = "Starting…" }, true);
        try
        {
            await body();
            if (StateOf(id) == StepState.Running)
            {
                Set(id, s => s with { State = StepState.Done, Fraction = 1, Remaining = null }, true);
            }

            foreach (var other in alsoFinishes ?? Array.Empty<StepId>())
            {
                if (StateOf(other) is StepState.Waiting or StepState.Running)
                {
                    Set(other, s => s with { State = StepState.Done, Fraction = 1, Remaining = null }, true);
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // A step that finished hands the failure on to the one it also finishes (the translation to the build).
            var failed = StateOf(id) == StepState.Done && alsoFinishes is [var next, ..] ? next : id;
            Set(failed, s => s with { State = StepState.Failed, Remaining = null }, true);
            throw;
        }
    }

    /// <summary>
    /// The folder can be written to and has room for what is still to come, and the
    /// record says what this run sets up.
    /// </summary>
    void Prepare()
    {
        var layout = ctx.Layout;
        Directory.CreateDirectory(layout.Root);
        var probe = Path.Combine(layout.Root, ".welmelix-write-test");
        try
        {
            File.WriteAllText(probe, "x");
            File.Delete(probe);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new SetupException($"Can't write into {layout.Root}: {e.Message} Choose another folder.", e.ToString());
        }

        var release = ctx.Release;
        var toolsThere = ReleaseInfo.RequiredTools.All(name => ToolInstaller.IsInstalled(layout.Tools, name, release.Tools[name].Sha256));
        var builtThere = BuiltAlready();

        var gameChanged = record.GameSource is not null
            && ((record.GameMode == "in-place") != ctx.Choices.UseInPlace || !SamePath(record.GameSource, ctx.Choices.GamePath));
        var planned = gameChanged
            ? record with { StepsDone = record.StepsDone.Where(s => s != StepId.Game.ToString()).ToList() }
            : record;

        var needed = PathBudget.RemainingBytes(layout, planned, release.Game.Files.Sum(f => f.Size),
            !ctx.Choices.UseInPlace, toolsThere, builtThere);
        var free = PathBudget.FreeBytes(layout.Root);
        if (free < needed)
        {
            throw new SetupException(
                $"There is not enough room on that drive: the setup needs about {GameChecker.FormatSize(needed)} more and {GameChecker.FormatSize(free)} is free. Free some space or choose another drive.",
                $"needed {needed}, free {free}");
        }

        var mode = ctx.Choices.UseInPlace ? "in-place" : "copy";
        var done = record.StepsDone.ToList();
        if (record.ReleaseCommit is not null && record.ReleaseCommit != release.Commit)
        {
            Log(StepId.Game, $"this folder was set up from {record.ReleaseTag}; it is replaced by {release.Tag} (settings are kept)");
            done.RemoveAll(s => s is "Source" or "Build" or "Shaders");
        }

        if (record.GameSource is not null
            && (record.GameMode != mode || !SamePath(record.GameSource, ctx.Choices.GamePath)))
        {
            done.Remove(StepId.Game.ToString());
        }

        lock (gate)
        {
            record = record with
            {
                ReleaseTag = release.Tag,
                ReleaseCommit = release.Commit,
                GameMode = mode,
                GameSource = ctx.Choices.GamePath,
                GameDataRoot = ctx.Choices.UseInPlace ? ctx.Choices.GamePath : null,
                State = "setting-up",
                StepsDone = done,
                FinishedUtc = null,
            };
        }

        Save();
    }

    /// <summary>The same place, whatever spelling of it was stored.</summary>
    internal static bool SamePath(string? a, string? b)
    {
        if (a is null || b is null)
        {
            return false;
        }

        try
        {
            return string.Equals(
                Path.GetFullPath(a.Trim()).TrimEnd('\\'),
                Path.GetFullPath(b.Trim()).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return string.Equals(a.Trim().TrimEnd('\\', '/'), b.Trim().TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>A step made it: it is recorded, so an interruption does not make it again.</summary>
    void MarkDone(string step)
    {
        lock (gate)
        {
            if (!record.StepsDone.Contains(step))
            {
                record = record with { StepsDone = [.. record.StepsDone, step] };
            }
        }

        Save();
    }

    /// <summary>
    /// Get the game where it will be used from: copied into the folder, or used where
    /// it is when <see cref="SetupChoices.UseInPlace"/> is set. Either way the files
    /// are checked against the release before the launcher will treat the game as there.
    /// </summary>
    async Task GameStepAsync(GameFingerprint fingerprint, CancellationToken ct)
    {
        var layout = ctx.Layout;

        if (GameCopier.IsComplete(layout.GameDir, Wanted(fingerprint)) && record.StepsDone.Contains(StepId.Game.ToString()))
        {
            Log(StepId.Game, "the game is in place already");
            Set(StepId.Game, s => s with { State = StepState.Skipped, Text = "Already done", Fraction = 1 }, true);
            return;
        }

        var found = GameChecker.Inspect(ctx.Choices.GamePath, fingerprint, out var source);
        if (!found.Ok || source is null)
        {
            throw new SetupException(found.Headline + ". " + found.Detail, $"verdict {found.Verdict}");
        }

        var copied = false;
        using (source)
        {
            // Progress<T> reports on the thread pool: one that comes after the step's last line is dropped.
            var progress = new Progress<CopyProgress>(p => { lock (gate) { if (!copied) Progress(StepId.Game,
                p.Total == 0 ? null : (double)p.Done / p.Total,
                $"{GameChecker.FormatSize(p.Done)} of {GameChecker.FormatSize(p.Total)}  ·  {p.File}"); } });

            if (ctx.Choices.UseInPlace)
            {
                Log(StepId.Game, "using the game where it is (" + ctx.Choices.GamePath + "); checking its files");
                // All of the game is checked where it is; only default.xex goes into the checkout.
                await GameCopier.VerifyAsync(source, fingerprint, progress, ct);
                await GameCopier.CopyAsync(source, Wanted(fingerprint), layout.Staging, progress, ct);
            }
            else
            {
                Log(StepId.Game, "copying the game from " + source.Describe);
                await GameCopier.CopyAsync(source, fingerprint, layout.Staging, progress, ct);
            }
        }

        copied = true;
        Progress(StepId.Game, 1, ctx.Choices.UseInPlace ? "Checked" : "Copied and checked");
        Log(StepId.Game, "the game's files are checked");
    }

    /// <summary>
    /// What the game's directory in the checkout must hold: in place only default.xex,
    /// otherwise all of the game's files.
    /// </summary>
    GameFingerprint Wanted(GameFingerprint fingerprint)
        => ctx.Choices.UseInPlace
            ? new GameFingerprint(fingerprint.Title, fingerprint.TitleId, fingerprint.XexVersion, [fingerprint.Xex])
            : fingerprint;

    /// <summary>
    /// Moves the checked files from the staging folder into the checkout, unless they
    /// are there already, and records the step.
    /// </summary>
    void FinishGame(GameFingerprint fingerprint)
    {
        var layout = ctx.Layout;
        var wanted = Wanted(fingerprint);

        if (!GameCopier.IsComplete(layout.GameDir, wanted))
        {
            if (!Directory.Exists(layout.Staging))
            {
                throw new SetupException("The game's files are not where the setup left them.", layout.Staging);
            }

            GameCopier.MoveIntoPlace(layout.Staging, layout.GameDir, wanted);
            Log(StepId.Source, "the game is in place in the checkout");
        }

        MarkDone(StepId.Game.ToString());
    }

    async Task ToolsStepAsync(CancellationToken ct)
    {
        var layout = ctx.Layout;
        var release = ctx.Release;

        var all = ReleaseInfo.RequiredTools.Select(name => (name, tool: release.Tools[name])).ToList();
        var bundle = release.SdkBundle;
        bundleZip = Path.Combine(layout.Downloads, bundle.Asset);

        var total = all.Sum(t => t.tool.Size) + bundle.Size;
        var received = new long[all.Count + 1];
        void Show()
        {
            var sum = received.Sum();
            Progress(StepId.Tools, total == 0 ? null : Math.Min(1, (double)sum / total),
                $"{GameChecker.FormatSize(sum)} of {GameChecker.FormatSize(total)}");
        }

        var unpackedAlready = all.Select(t => ToolInstaller.IsInstalled(layout.Tools, t.name, t.tool.Sha256)).ToArray();
        for (var i = 0; i < all.Count; i++)
        {
            if (unpackedAlready[i])
            {
                received[i] = all[i].tool.Size;
                Log(StepId.Tools, all[i].name + ": already unpacked");
            }
        }

        Progress(StepId.Tools, 0, "Downloading…");
        var fetches = new List<Task>();
        for (var i = 0; i < all.Count; i++)
        {
            if (unpackedAlready[i]) continue;
            var index = i;
            var (name, tool) = all[i];
            var file = Path.Combine(layout.Downloads, Path.GetFileName(new Uri(tool.Url).AbsolutePath));
            fetches.Add(Task.Run(() => Verified.FetchAsync(name, file, tool.Size, tool.Sha256,
                (dest, progress, token) => FetchTool(tool, dest, progress, token),
                new Progress<long>(n => { received[index] = n; Show(); }),
                line => Log(StepId.Tools, line), ct), ct));
        }

        fetches.Add(Task.Run(() => Verified.FetchAsync("the SDK bundle", bundleZip, bundle.Size, bundle.Sha256,
            (dest, progress, token) => ctx.Source.FetchAssetAsync(bundle.Asset, dest, progress, token),
            new Progress<long>(n => { received[^1] = n; Show(); }),
            line => Log(StepId.Tools, line), ct), ct));
        await Task.WhenAll(fetches);

        Progress(StepId.Tools, 1, "Unpacking…");
        for (var i = 0; i < all.Count; i++)
        {
            var (name, tool) = all[i];
            if (unpackedAlready[i]) continue;

            var file = Path.Combine(layout.Downloads, Path.GetFileName(new Uri(tool.Url).AbsolutePath));
            CheckDepth(file, layout.Tools);
            await ToolInstaller.InstallAsync(layout.Tools, name, tool.Version, file, tool.Sha256,
                line => Log(StepId.Tools, line),
                new Progress<(int Done, int Total)>(p => Progress(StepId.Tools, null, $"Unpacking {name}…")), ct);
        }

        // A zip whose longest entry cannot fit where it is going is reported up front.
        CheckDepth(bundleZip, Path.Combine(layout.Repo, "third_party", "rexglue-sdk-bin"));

        foreach (var (_, tool) in all)
        {
            try { File.Delete(Path.Combine(layout.Downloads, Path.GetFileName(new Uri(tool.Url).AbsolutePath))); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        Progress(StepId.Tools, 1, "Done");
        MarkDone(StepId.Tools.ToString());
    }

    /// <summary>Throws when an archive's longest entry would not fit under Windows' path limit once unpacked into <paramref name="where"/>.</summary>
    void CheckDepth(string zipFile, string where)
    {
        int deepest;
        using (var zip = ZipFile.OpenRead(zipFile))
        {
            deepest = zip.Entries.Max(e => e.FullName.Length);
        }

        var inside = Path.GetRelativePath(ctx.Layout.Root, where).Length + 1 + deepest;
        var needed = ctx.Layout.Root.TrimEnd('\\').Length + 1 + inside;
        if (needed > 259)
        {
            throw new SetupException(
                $"The folder {ctx.Layout.Root} is too deep for the files in {Path.GetFileName(zipFile)} ({needed} characters needed, Windows' programs stop at 259). Choose a shorter folder, for example C:\\WELMELIX.",
                $"{zipFile}: longest entry {deepest}");
        }
    }

    /// <summary>
    /// A tool comes from the release source's local folder when it has one there,
    /// otherwise from its https address.
    /// </summary>
    Task FetchTool(ReleaseTool tool, string destination, IProgress<long> progress, CancellationToken ct)
    {
        var local = ctx.Source.LocalFolder;
        if (local is not null)
        {
            var name = Path.GetFileName(new Uri(tool.Url).AbsolutePath);
            var candidates = new[] { Path.Combine(local, name), Path.Combine(local, "tools", name) };
            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    return ReleaseSource.DownloadAsync(candidate, destination, progress, ct, true, false);
                }
            }
        }

        // Only https downloads are used.
        if (!tool.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            throw new SetupException("The release names a download that isn't https; it was not used.", tool.Url);
        }

        return ReleaseSource.DownloadAsync(tool.Url, destination, progress, ct);
    }

    // ---- the source of the game --------------------------------------------

    async Task SourceStepAsync(CancellationToken ct)
    {
        var layout = ctx.Layout;
        var release = ctx.Release;
        var git = layout.GitDir ?? throw new SetupException("MinGit isn't unpacked; the tools step did not finish.");
        var gitExe = Path.Combine(git, "git.exe");

        if (record.StepsDone.Contains(StepId.Source.ToString())
            && Directory.Exists(Path.Combine(layout.Repo, ".git"))
            && await CurrentCommitAsync(gitExe, git, ct) == release.Commit
            && File.Exists(layout.BuildScript)
            && await NothingMissingAsync(gitExe, git, ct))
        {
            Log(StepId.Source, "the checkout is there already");
            Set(StepId.Source, s => s with { State = StepState.Skipped, Text = "Already done", Fraction = 1 }, true);
            await VerifyCheckout(gitExe, git, ct);
            return;
        }

        // A checkout that isn't complete is made again, and so is everything built from it.
        UnmarkDone(StepId.Source.ToString(), StepId.Build.ToString(), StepId.Shaders.ToString());

        if (Directory.Exists(layout.Repo))
        {
            // The settings and the game already in the checkout are set aside before it is removed.
            KeepSettings();

            if (Directory.Exists(layout.GameDir) && !Directory.Exists(layout.Staging))
            {
                Retry.Io(() => Directory.Move(layout.GameDir, layout.Staging));
                Log(StepId.Source, "the game is put aside while the checkout is made again");
            }

            Log(StepId.Source, $"removing {layout.Repo} (not a complete checkout of {release.Tag})");
            SafeFolder.Delete(layout.Repo);
        }

        Progress(StepId.Source, 0, "Cloning the fork…");
        Log(StepId.Source, "git clone --branch " + release.Tag + " " + ctx.Source.GitUrl);

        // --progress makes git report its progress; without it the bar never moves.
        var clone = await ChildProcess.RunAsync(gitExe,
            ["-c", "core.longpaths=true", "-c", "advice.detachedHead=false", "clone", "--progress",
             "--branch", release.Tag, ctx.Source.GitUrl, layout.Repo],
            layout.Root, git, line =>
            {
                Log(StepId.Source, line);
                var m = Regex.Match(line, @"(Receiving objects|Resolving deltas|Updating files):\s+(\d+)%");
                if (m.Success)
                {
                    var begin = m.Groups[1].Value == "Receiving objects" ? 0 : m.Groups[1].Value == "Resolving deltas" ? 0.6 : 0.8;
                    var weight = m.Groups[1].Value == "Receiving objects" ? 0.6 : 0.2;
                    Progress(StepId.Source, begin + weight * int.Parse(m.Groups[2].Value) / 100d, "Cloning the fork…");
                }
            }, ct);

        if (clone != 0)
        {
            throw new SetupException($"Couldn't get the source for {release.Tag} from {ctx.Source.GitUrl}. Check the internet connection and try again.",
                $"git clone exited with {clone}");
        }

        // Long paths stay on for the later git commands in the checkout.
        await ChildProcess.RunAsync(gitExe, ["-C", layout.Repo, "config", "core.longpaths", "true"], null, git, _ => { }, ct);

        await VerifyCheckout(gitExe, git, ct);
        if (!await NothingMissingAsync(gitExe, git, ct))
        {
            throw new SetupException("The checkout is not complete after the clone. Try again.", "git ls-files --deleted lists files");
        }

        MarkDone(StepId.Source.ToString());
    }

    /// <summary>Copies the install's settings aside before the checkout is replaced.</summary>
    void KeepSettings()
    {
        var layout = ctx.Layout;
        foreach (var f in SettingsFiles())
        {
            var to = Path.Combine(layout.Kept, f.Rel);
            if (File.Exists(f.Path) && !File.Exists(to))
            {
                Directory.CreateDirectory(layout.Kept);
                Retry.Io(() => File.Copy(f.Path, to));
                Log(StepId.Source, f.Rel + " is kept while the checkout is replaced");
            }
        }
    }

    void RestoreSettings() => RestoreKept(ctx.Layout, SettingsFiles(),
        name => Log(StepId.Shaders, name + " is back"));

    /// <summary>Put the kept copies back over the checkout's files.</summary>
    internal static void RestoreKept(InstallLayout layout, IEnumerable<(string Path, string Rel)> files,
        Action<string> restored)
    {
        if (!Directory.Exists(layout.Kept))
        {
            return;
        }

        foreach (var (target, rel) in files)
        {
            var from = Path.Combine(layout.Kept, rel);
            if (File.Exists(from))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                Retry.Io(() => File.Copy(from, target, true));
                Retry.Io(() => File.Delete(from));
                restored(rel);
            }
        }

        if (!Directory.GetFileSystemEntries(layout.Kept).Any())
        {
            SafeFolder.Delete(layout.Kept);
        }
    }

    IEnumerable<(string Path, string Rel)> SettingsFiles()
    {
        yield return (GameSettingsFile.PathIn(ctx.Layout.BuildDir), "welmelix.toml");
        yield return (Path.Combine(ctx.Layout.LauncherDir, "settings.json"), "settings.json");
    }

    bool BuiltAlready()
    {
        var layout = ctx.Layout;
        var marker = Path.Combine(layout.LauncherDir, "built-commit.txt");
        try
        {
            return File.Exists(layout.GameExe)
                && File.Exists(marker)
                && File.ReadAllText(marker).Trim() == ctx.Release.Commit;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>`git -C &lt;checkout&gt; &lt;args&gt;` and its output lines; a failure is logged.</summary>
    async Task<(int ExitCode, List<string> Lines)> GitAsync(string gitExe, string git, string[] args, CancellationToken ct)
    {
        var lines = new List<string>();
        var code = await ChildProcess.RunAsync(gitExe, ["-C", ctx.Layout.Repo, .. args], null, git, line =>
        {
            lock (lines)
            {
                lines.Add(line);
            }
        }, ct);
        if (code != 0)
        {
            Log(StepId.Source, $"git {string.Join(' ', args)} exited with {code}: {string.Join(" | ", lines)}");
        }

        return (code, lines);
    }

    async Task<string?> CurrentCommitAsync(string gitExe, string git, CancellationToken ct)
    {
        var (code, lines) = await GitAsync(gitExe, git, ["rev-parse", "HEAD"], ct);
        return code == 0 ? lines.FirstOrDefault()?.Trim() : null;
    }

    async Task<bool> NothingMissingAsync(string gitExe, string git, CancellationToken ct)
    {
        var (code, lines) = await GitAsync(gitExe, git, ["ls-files", "--deleted"], ct);
        return code == 0 && lines.Count == 0;
    }

    /// <summary>
    /// The checkout's tag and HEAD are the release's commit, and its shader pack is
    /// the one the release names.
    /// </summary>
    async Task VerifyCheckout(string gitExe, string git, CancellationToken ct)
    {
        var layout = ctx.Layout;
        var release = ctx.Release;

        // ^{commit} peels an annotated tag to the commit it names.
        string said = "";
        async Task<string> Rev(string rev)
        {
            var (code, lines) = await GitAsync(gitExe, git, ["rev-parse", "--verify", rev], ct);
            said = code == 0 ? "" : $"; git exited with {code}: {string.Join(" | ", lines)}";
            return code == 0 ? lines.FirstOrDefault()?.Trim() ?? "" : "";
        }

        var peeled = await Rev(release.Tag + "^{commit}");
        if (peeled != release.Commit)
        {
            throw new SetupException(
                $"The source's tag {release.Tag} points at {(peeled.Length >= 8 ? peeled[..8] : "nothing")}, not at the commit {release.Commit[..8]} the release names. It was not built: the repository doesn't match the release.",
                $"git rev-parse {release.Tag}^{{commit}} = '{peeled}', release.json commit = {release.Commit}{said}");
        }

        var head = await Rev("HEAD");
        if (head != release.Commit)
        {
            throw new SetupException($"The checkout is at {(head.Length >= 8 ? head[..8] : "nothing")}, not at the release's commit {release.Commit[..8]}.",
                "HEAD = '" + head + "'" + said);
        }

        Log(StepId.Source, release.Tag + " is " + release.Commit[..8] + ", as the release says");

        if (release.ShaderPack is { } pack)
        {
            var file = Path.Combine(layout.Repo, pack.Path.Replace('/', Path.DirectorySeparatorChar));
            if (!await Verified.IsAsync(file, pack.Size, pack.Sha256, ct))
            {
                throw new SetupException("The shader pack in the source isn't the one the release names; it was not used.", file);
            }

            Log(StepId.Source, "the shader pack matches the release");
        }

        Progress(StepId.Source, 1, release.Tag + " (" + release.Commit[..8] + ")");
    }

    // ---- building ------------------------------------------------------------

    async Task BuildStepsAsync(CancellationToken ct)
    {
        var layout = ctx.Layout;

        if (BuiltAlready())
        {
            Log(StepId.Translate, "the game is built already");
            Set(StepId.Translate, s => s with { State = StepState.Skipped, Text = "Already done", Fraction = 1 }, true);
            Set(StepId.Build, s => s with { State = StepState.Skipped, Text = "Already done", Fraction = 1 }, true);
            return;
        }

        bundleZip ??= Path.Combine(layout.Downloads, ctx.Release.SdkBundle.Asset);
        var arguments = new[] { "-Toolchain", "mingw", "-ToolsDir", layout.Tools, "-SdkBundle", bundleZip, "-SdkBundleSha256", ctx.Release.SdkBundle.Sha256 };
        var options = new BuildRunOptions(layout.LauncherDir, layout.LogsDir, arguments, layout.GitDir, false);
        Log(StepId.Translate, "build-game.ps1 " + string.Join(' ', arguments));

        build = new BuildRun(BuildKind.Build, line => Log(StepId.Build, line), options);
        using var stopRegistration = ct.Register(build.Stop);

        Set(StepId.Build, s => s with { State = StepState.Waiting, Text = "Waiting for the translation" }, true);
        Progress(StepId.Translate, null, "Starting…");

        var started = build.StartedUtc;
        var completion = build.Completion;

        while (!completion.IsCompleted)
        {
            var activity = Activity.Read(started, Path.Combine(layout.Repo, "out"));
            if (activity is not null)
            {
                if (activity.Step.StartsWith("Recompiling", StringComparison.Ordinal))
                {
                    if (StateOf(StepId.Translate) != StepState.Running)
                    {
                        Set(StepId.Translate, s => s with { State = StepState.Running }, true);
                    }

                    Progress(StepId.Translate, null, "Translating…");
                }
                else if (activity.Step.StartsWith("Configuring", StringComparison.Ordinal)
                    || activity.Step.StartsWith("Compiling", StringComparison.Ordinal))
                {
                    if (StateOf(StepId.Translate) == StepState.Running)
                    {
                        Set(StepId.Translate, s => s with { State = StepState.Done, Fraction = 1, Remaining = null, Text = "Translated" }, true);
                    }

                    if (StateOf(StepId.Build) != StepState.Running)
                    {
                        Set(StepId.Build, s => s with { State = StepState.Running }, true);
                    }

                    Progress(StepId.Build, activity.Percent / 100d, activity.Detail.Length > 0 ? activity.Detail : activity.Step);
                }
            }

            try { await Task.WhenAny(completion, Task.Delay(1000, ct)); }
            catch (OperationCanceledException) { }
            ct.ThrowIfCancellationRequested();
        }

        var code = await completion;
        ct.ThrowIfCancellationRequested();

        if (code != 0 || !File.Exists(layout.GameExe))
        {
            throw new SetupException("Building the game failed. The details show where; Copy the log, and send it with a report.",
                $"build-game.ps1 exited with {code}; log {build.LogFile}");
        }

        Set(StepId.Translate, s => s.State == StepState.Done ? s : s with { State = StepState.Done, Fraction = 1, Remaining = null, Text = "Translated" }, true);
        Progress(StepId.Build, 1, "Built");
        MarkDone(StepId.Build.ToString());
    }

    // ---- shaders -------------------------------------------------------------

    async Task ShadersStepAsync(CancellationToken ct)
    {
        var layout = ctx.Layout;
        RestoreSettings();
        WriteInitialSettings();
        if (ctx.Choices.UseInPlace)
        {
            WriteGameDataRoot();
        }
        else
        {
            RemoveGameDataRoot();
        }

        if (!File.Exists(ShaderPrepRun.PackFile(layout.Repo)) || !File.Exists(layout.GameExe))
        {
            Set(StepId.Shaders, s => s with { State = StepState.Skipped, Text = "This version has no shader pack" }, true);
            return;
        }

        Progress(StepId.Shaders, null, "Starting…");
        ShaderPrepRun run;
        try
        {
            run = new ShaderPrepRun(layout.GameExe, ctx.Choices.GameArguments, p =>
            {
                Progress(StepId.Shaders, p.Percent / 100d, p.Describe());
                Log(StepId.Shaders, p.Describe());
            }, layout.LogsDir, null, false);
        }
        catch (System.ComponentModel.Win32Exception e) when (AppControl.IsBlock(e))
        {
            throw new SetupException(AppControl.Message("Try again"), e.ToString(), e);
        }

        shaders = run;
        using var stopRegistration = ct.Register(run.Stop);

        var code = await run.Completion;
        ct.ThrowIfCancellationRequested();

        if (code == 0)
        {
            Progress(StepId.Shaders, 1, run.PipelinesCreated > 0 ? $"{run.PipelinesCreated:N0} pipelines compiled" : "Done");
        }
        else
        {
            var why = ShaderPrepRun.Describe(code, run.ErrorMessage);
            Log(StepId.Shaders, "shaders were not prepared: " + why);
            Set(StepId.Shaders, s => s with
            {
                State = StepState.Skipped,
                Fraction = 1,
                Text = "Skipped: " + why + ". The game still plays; More > Prepare shaders tries again.",
            }, true);
        }

        MarkDone(StepId.Shaders.ToString());
    }

    /// <summary>A launcher option that at least takes effect on the first run; after that, the file decides.</summary>
    void WriteInitialSettings()
    {
        if (string.IsNullOrWhiteSpace(ctx.Choices.GameArguments))
        {
            return;
        }

        var file = Path.Combine(ctx.Layout.LauncherDir, "settings.json");
        if (File.Exists(file))
        {
            return;
        }

        var json = System.Text.Json.JsonSerializer.Serialize(
            new Dictionary<string, object?> { ["ExtraArguments"] = ctx.Choices.GameArguments, ["SettingsInGameFile"] = true },
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(file, json, new UTF8Encoding(false));
        Log(StepId.Shaders, "development: the game's extra options are set in settings.json (" + ctx.Choices.GameArguments + ")");
    }

    /// <summary>Point the build at the game where it is: <c>game_data_root</c> in <c>welmelix.toml</c>.</summary>
    void WriteGameDataRoot()
    {
        var toml = GameSettingsFile.PathIn(ctx.Layout.BuildDir);
        Directory.CreateDirectory(ctx.Layout.BuildDir);
        var root = ctx.Choices.GamePath.TrimEnd('\\');
        if (root.Length == 2 && root[1] == ':')
        {
            root += "\\";
        }

        GameSettingsFile.Set(toml, new Dictionary<string, object> { ["game_data_root"] = root });
        Log(StepId.Shaders, "game_data_root = " + ctx.Choices.GamePath + " in " + toml);
    }

    void RemoveGameDataRoot()
    {
        var toml = GameSettingsFile.PathIn(ctx.Layout.BuildDir);
        if (!File.Exists(toml))
        {
            return;
        }

        try
        {
            GameSettingsFile.Remove(toml, "game_data_root");
        }
        catch (IOException e)
        {
            throw new SetupException("welmelix.toml can't be changed: " + e.Message);
        }
    }

    void Finish()
    {
        lock (gate) { record = record with { State = "ready", FinishedUtc = DateTime.UtcNow }; }
        Save();
        Log(StepId.Shaders, "setup finished");
        Changed?.Invoke();
    }

    public void Cancel()
    {
        build?.Stop();
        shaders?.Stop();
    }
}
#endif
