using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace VelleTia.Setup;

/// <summary>
/// One staged tool folder with its hash and archive.
/// </summary>
internal sealed record PendingTool(string Name, string Folder, string Sha256, string Archive);

/// <summary>
/// A bundle update sitting on disk that the next start may adopt, with the
/// bundle's recorded hash and the tools it needs.
/// </summary>
internal sealed record PendingUpdate(string Ref, string Commit, string Tag,
    string BundleAsset, string BundleSha256, PendingTool[]? Tools = null);

/// <summary>
/// Where a Launcher instance keeps everything it installed and how far that got.
///
/// One file, <c>install.json</c>, rewritten atomically. <see cref="Owned"/> names
/// what the uninstaller may remove.
/// </summary>
internal sealed record InstallRecord
{
    /// <summary>
    /// Written into every new record through the Schema default below.
    /// </summary>
    public const int CurrentSchema = 1;

    /// <summary>
    /// Files without a Schema field deserialize as CurrentSchema, since the initializer runs before
    /// JSON values are set.
    /// </summary>
    public int Schema { get; init; } = CurrentSchema;
    public string InstallRoot { get; init; } = "";

    /// <summary>Setup progress: "setting-up" until finished, then "ready".</summary>
    public string State { get; init; } = "setting-up";

    /// <summary>Which release line serves this root.</summary>
    public string Channel { get; init; } = "release";

    /// <summary>Which toolchain family is being built for.</summary>
    public string Toolchain { get; init; } = "mingw";

    /// <summary>
    /// The release this root is at, and the commit it resolved to.
    /// </summary>
    public string? ReleaseTag { get; init; }
    /// <summary>
    /// Both stay null until a release has been resolved for this root.
    /// </summary>
    public string? ReleaseCommit { get; init; }

    /// <summary>
    /// Which game the roots run: "original" (the user's copy) or "copy" (a
    /// working copy in <see cref="GameDataRoot"/>).
    /// </summary>
    public string GameMode { get; init; } = "copy";
    /// <summary>
    /// Both are null unless the matching game mode has set them.
    /// </summary>
    public string? GameSource { get; init; }
    public string? GameDataRoot { get; init; }

    /// <summary>
    /// Applies to new records; a loaded file overwrites it with its stored value.
    /// </summary>
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public DateTime? FinishedUtc { get; init; }

    /// <summary>Phase markers completed.</summary>
    public List<string> StepsDone { get; init; } = new();

    /// <summary>What the uninstaller may delete. Everything else is not ours.</summary>
    public List<string> Owned { get; init; } = InstallLayout.OwnedNames.ToList();

    /// <summary>
    /// An update that has been resolved and downloaded and that the next
    /// start may apply from local files.
    /// </summary>
    public PendingUpdate? Pending { get; init; }

    /// <summary>True when the wizard doesn't need to run at all.</summary>
    public bool Ready => State == "ready";

    /// <summary>
    /// Missing file → null (first run). Corrupt file or empty install root →
    /// null (treated as first run).
    ///
    /// Read through a share-everything handle with a short retry, so a file
    /// caught mid-rewrite does not fail the read.
    /// </summary>
    public static InstallRecord? Load(string file)
    {
        // The loop ends only through a return or an uncaught exception; after five IOException or
        // UnauthorizedAccessException retries, the second filter returns null.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Checked inside the loop, so a file removed between retries reads as a first run
                // rather than an error.
                if (!File.Exists(file)) return null;
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                var record = System.Text.Json.JsonSerializer.Deserialize(stream, InstallJson.Default.InstallRecord);
                // A record with an empty or missing InstallRoot is discarded, so a hand-edited or
                // truncated object counts as a first run.
                return record is { InstallRoot.Length: > 0 } ? record : null;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 5)
            {
                // Five waits of 40 ms, about 200 ms in all, before giving up.
                Thread.Sleep(40);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return null; }
        }
    }

    /// <summary>Atomic overwrite: sibling temp file, then <see cref="File.Move(string,string,bool)"/> replace.</summary>
    public void Save(string file)
    {
        // File is expected to have a directory part; a bare file name would give a null directory
        // here.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Per-process temp name, so concurrent writers don't collide.
        var tmp = file + "." + Environment.ProcessId + ".tmp";

        // UTF-8 without a byte-order mark is written to the temp file; the target is only replaced
        // once the full text is on disk.
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(this, InstallJson.Default.InstallRecord),
            new System.Text.UTF8Encoding(false));
        // Retry while another handle briefly holds the target.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // A same-volume rename, so readers see either the old file or the new one, never a
                // partial write.
                File.Move(tmp, file, overwrite: true);
                return;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 40)
            {
                // Up to 40 retries at 50 ms, about two seconds, then the error propagates.
                Thread.Sleep(50);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The temp file is removed before rethrowing so failed saves leave no stray .tmp
                // file; a delete failure is ignored so the original exception surfaces.
                try { File.Delete(tmp); } catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException) { }
                throw;
            }
        }
    }

    /// <summary>Where <c>install.json</c> sits next to the exe.</summary>
    public static string PointerFile(string exeDirectory) =>
        Path.Combine(exeDirectory, InstallLayout.RecordName);
}
