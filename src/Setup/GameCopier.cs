using System.Security.Cryptography;
using System.Text.Json;

namespace VelleTia.Setup;

/// <summary>A game file that is missing, unreadable, the wrong size, or not the original.</summary>
internal sealed class GameFileException : SetupException
{
    public GameFileException(string message, string? detail = null) : base(message, detail) { }
}

internal sealed record CopyProgress(long Done, long Total, string File);

internal static class GameCopier
{
    /// <summary>
    /// The files already copied (path → sha256) are remembered here, so a second try takes what is
    /// already there instead of copying it again. The ledger is written after every finished file.
    /// </summary>
    private const string LedgerName = ".welmelix-copied.json";

    /// <summary>
    /// Copies the whole game, every file checked against the dump it names: a file that has the right
    /// name and size but not the right content is rejected, and its partial copy deleted. A file that
    /// does not exist is an error; an optional file that is not there is skipped.
    /// </summary>
    public static async Task CopyAsync(GameSource source, GameFingerprint expected, string destination, IProgress<CopyProgress> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(destination);
        var ledger = ReadLedger(destination);

        // Optional files that are skipped still count toward done, so progress ends at the total.
        var total = expected.TotalSize;
        var done = 0L;
        var buffer = new byte[4 << 20];
        var bySource = source.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);

        foreach (var file in expected.Files)
        {
            ct.ThrowIfCancellationRequested();
            var target = Path.Combine(destination, file.Path);

            // A remembered file is taken only if the ledger holds the same hash the fingerprint
            // expects and the file on disk still has the expected size; its contents are not
            // hashed again.
            if (ledger.TryGetValue(file.Path, out var copied) && copied == file.Sha256
                && File.Exists(target) && new FileInfo(target).Length == file.Size)
            {
                done += file.Size;
                progress.Report(new CopyProgress(done, total, file.Path));
                continue;
            }
            if (!bySource.TryGetValue(file.Path, out var from))
            {
                if (file.Optional) { done += file.Size; continue; }
                throw new GameFileException($"{file.Path} is missing from your game.", "The game isn't complete.");
            }

            // Data goes to a .part file and reaches its real name only after the size and hash
            // both match, so an interrupted copy never looks finished.
            var partial = target + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(partial)!);
            using (var input = source.Open(from))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var fileDone = 0L;
                try
                {
                    await using var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 64 << 10, FileOptions.SequentialScan);
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct)) > 0)
                    {
                        sha.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), ct);
                        fileDone += read;
                        progress.Report(new CopyProgress(done + fileDone, total, file.Path));
                    }
                }
                catch (IOException ex) when (ex is not FileNotFoundException)
                {
                    // Those two HRESULTs are the Windows disk-full errors, which get a message the
                    // player can act on.
                    throw new GameFileException(ex.HResult is unchecked((int)0x8007_0070) or unchecked((int)0x8007_0027)
                        ? "The disk is full. Free some space and try again."
                        : $"Couldn't copy {file.Path}: {ex.Message}", ex.ToString());
                }
                // A read that ends early or runs long is caught here before the hash is taken.
                if (fileDone != file.Size)
                {
                    TryDelete(partial);
                    throw new GameFileException($"{file.Path} has the wrong size: your game is damaged or incomplete.",
                        $"expected {file.Size} bytes, read {fileDone}");
                }
                var got = Convert.ToHexStringLower(sha.GetHashAndReset());
                if (got != file.Sha256)
                {
                    TryDelete(partial);
                    throw new GameFileException($"{file.Path} is damaged: its contents are not the ones on the original disc. Dump the disc again, or check where the copy came from.",
                        "expected sha256 " + file.Sha256 + ", got " + got);
                }
            }
            // The ledger is only written after the move, so it names just files that sit at their
            // final path.
            Retry.Io(() => File.Move(partial, target, overwrite: true), null, ct);
            ledger[file.Path] = file.Sha256;
            // Saved after each file, so a failure or cancel partway keeps everything finished
            // before it.
            WriteLedger(destination, ledger);
            done += file.Size;
            progress.Report(new CopyProgress(done, total, file.Path));
        }
    }

    /// <summary>
    /// Reads every file of the game through (nothing written), so a second try can tell the game is
    /// here and right before it copies anything.
    /// </summary>
    public static async Task VerifyAsync(GameSource source, GameFingerprint expected, IProgress<CopyProgress> progress, CancellationToken ct)
    {
        var total = expected.TotalSize;
        var done = 0L;
        var buffer = new byte[4 << 20];
        // Same walk as CopyAsync but nothing is written: each file is fully hashed and any size or
        // content mismatch stops the run.
        var bySource = source.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);

        foreach (var file in expected.Files)
        {
            ct.ThrowIfCancellationRequested();
            if (!bySource.TryGetValue(file.Path, out var from))
            {
                if (file.Optional) { done += file.Size; continue; }
                throw new GameFileException($"{file.Path} is missing from your game.");
            }
            using var input = source.Open(from);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var fileDone = 0L;
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                sha.AppendData(buffer, 0, read);
                fileDone += read;
                progress.Report(new CopyProgress(done + fileDone, total, file.Path));
            }
            var got = Convert.ToHexStringLower(sha.GetHashAndReset());
            if (fileDone != file.Size || got != file.Sha256)
            {
                throw new GameFileException($"{file.Path} is damaged: its contents are not the ones on the original disc. Dump the disc again, or check where the copy came from.",
                    $"expected {file.Size} bytes sha256 {file.Sha256}; got {fileDone} bytes sha256 {got}");
            }
            done += file.Size;
        }
    }

    /// <summary>
    /// Moves an already-checked copy into its place, and deletes what is left of the staging folder.
    /// A wrong-sized file already in the game folder is replaced, as a fresh install replaces it.
    /// </summary>
    public static void MoveIntoPlace(string staging, string gameDir, GameFingerprint expected)
    {
        Directory.CreateDirectory(gameDir);
        foreach (var file in expected.Files)
        {
            var from = Path.Combine(staging, file.Path);
            var to = Path.Combine(gameDir, file.Path);
            // An existing file of the right size is kept and only its staged copy is dropped; its
            // content is not compared.
            if (File.Exists(to) && new FileInfo(to).Length == file.Size)
            {
                Retry.Io(() => File.Delete(from));
                continue;
            }
            // A missing optional file is skipped; a missing required one makes File.Move throw.
            if (!File.Exists(from) && file.Optional) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            Retry.Io(() => File.Move(from, to, overwrite: true));
        }
        TryDeleteTree(staging);
    }

    /// <summary>True when the game folder holds every file of the dump at its right size.</summary>
    public static bool IsComplete(string gameDir, GameFingerprint expected)
        => expected.Files.All(f =>
        {
            var p = Path.Combine(gameDir, f.Path);
            // An absent file is fine only when optional; a present one must match its size even if
            // optional.
            return File.Exists(p) ? new FileInfo(p).Length == f.Size : f.Optional;
        });

    private static Dictionary<string, string> ReadLedger(string destination)
    {
        try
        {
            var file = Path.Combine(destination, LedgerName);
            // A missing, unreadable or malformed ledger starts empty, so everything is simply
            // copied again.
            return File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException) { return new(); }
    }

    private static void WriteLedger(string destination, Dictionary<string, string> ledger)
    {
        var file = Path.Combine(destination, LedgerName);
        // Writing to .tmp and then moving it over the ledger means a crash mid-write leaves the
        // old ledger whole.
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(ledger));
        Retry.Io(() => File.Move(file + ".tmp", file, overwrite: true));
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public static void TryDeleteTree(string folder)
    {
        // Failures are swallowed: leftover staging files must not fail a finished install.
        try { SafeFolder.Delete(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Deletes a folder tree, retrying while something briefly holds a file in it.
/// </summary>
internal static class SafeFolder
{
    /// <summary>
    /// Each retry restarts the whole walk; entries already deleted are just not found again.
    /// </summary>
    public static void Delete(string folder) => Retry.Io(() => DeleteOnce(folder));

    private static void DeleteOnce(string folder)
    {
        var dir = new DirectoryInfo(folder);
        if (!dir.Exists) return;
        // A root that is itself a link is removed as a link, leaving its target untouched.
        if (dir.Attributes.HasFlag(FileAttributes.ReparsePoint)) { dir.Delete(); return; }
        foreach (var entry in dir.EnumerateFileSystemInfos())
        {
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                // A link inside never has its target followed; only the link goes.
                entry.Delete();
                continue;
            }
            if (entry is DirectoryInfo child)
            {
                DeleteOnce(child.FullName);
                continue;
            }
            // A read-only file would refuse deletion, so its attributes are reset first.
            if (entry.Attributes.HasFlag(FileAttributes.ReadOnly)) entry.Attributes = FileAttributes.Normal;
            entry.Delete();
        }
        // Runs last, after every entry is gone, since Delete without recursion needs an empty
        // folder.
        dir.Delete();
    }
}
