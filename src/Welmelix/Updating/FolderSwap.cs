using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VelleTia.Setup;

namespace Welmelix.Updating;

/// <summary>
/// What the setup put in a launcher folder: the paths in its manifest, relative to the folder, compared
/// without case (as Windows does).
/// </summary>
public sealed record FolderManifest(IReadOnlySet<string> Files);

/// <summary>
/// The launcher's side of the setup's folder swap: what in the launcher's folder is the setup's, and the old
/// folders an update leaves beside it.
/// </summary>
public static class FolderSwap
{
    /// <summary>
    /// The manifest the setup writes into a launcher folder: one path a line, relative to the folder, every file
    /// the setup put there. The manifest itself counts as one of them.
    /// </summary>
    public const string ManifestFile = "installed-files.txt";

    /// <summary>
    /// The install the folder's install.json pointer names, when it is the folder itself or inside it; null
    /// otherwise, and without a pointer.
    /// </summary>
    public static string? InstallRootInside(string folder)
    {
        return InstallRecord.Load(InstallRecord.PointerFile(folder))?.InstallRoot is { } root && PathBudget.IsInside(root, folder) ? root : null;
    }

    /// <summary>The folder's manifest; null when the setup left none (or it can't be read).</summary>
    public static FolderManifest? ReadManifest(string folder)
    {
        string file = Path.Combine(folder, ManifestFile);
        if (!File.Exists(file)) return null;
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ManifestFile };
        foreach (string line in File.ReadAllLines(file))
            if (line.Trim() is { Length: > 0 } path) files.Add(Normal(path));
        return new FolderManifest(files);
    }

    /// <summary>
    /// The files in the folder (and its subfolders) that are neither in the manifest nor among
    /// <paramref name="allowed"/>, as paths relative to the folder; at most <paramref name="max"/> of them.
    /// </summary>
    public static IReadOnlyList<string> ForeignFiles(string folder, FolderManifest manifest, string[] allowed, int max) =>
        Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(folder, file))
            .Where(path => !manifest.Files.Contains(Normal(path)) && !allowed.Contains(Normal(path), StringComparer.OrdinalIgnoreCase))
            .Take(max)
            .ToList();

    /// <summary>
    /// Removes the old launcher folders an earlier update left beside <paramref name="folder"/>: its name with
    /// ".old" (or ".old-" and more) after it, holding the setup's installed.txt.
    /// </summary>
    public static void CleanLeftovers(string folder)
    {
        folder = folder.TrimEnd('\\', '/');
        string name = Path.GetFileName(folder);
        foreach (string old in Directory.EnumerateDirectories(Path.GetDirectoryName(folder)!, name + ".old*"))
        {
            string suffix = Path.GetFileName(old)[name.Length..];
            if ((suffix == ".old" || suffix.StartsWith(".old-", StringComparison.Ordinal)) && File.Exists(Path.Combine(old, "installed.txt")))
                DeleteFolder(old, TimeSpan.Zero);
        }
    }

    /// <summary>
    /// Deletes a folder and everything in it, trying again while something holds one of its files, until the
    /// patience runs out. A folder that is already gone is fine.
    /// </summary>
    public static void DeleteFolder(string folder, TimeSpan patience) =>
        Retry.Io(() => { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }, patience);

    private static string Normal(string path) => path.Replace('\\', '/');
}
