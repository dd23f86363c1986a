using System.IO.Compression;
using System.Text.Json;

namespace VelleTia.Setup;

/// <summary>
/// The release's tools (zips) unpacked in the install's tools folder. Each tool is unpacked into a staged folder
/// (<c>.u-new-{name}-{version}</c>), which activating renames to <c>{name}-{version}</c> and records as the one in use
/// (<c>tools/in-use.json</c>: tool name → folder). A folder of that name already there is first set aside
/// (<c>.u-aside-…</c>), to be put back when the switch didn't finish. Every unpacked folder holds the archive's
/// SHA-256 in <c>.welmelix-sha256</c>, written once it is complete. Tool folders no tool uses, and what was set aside
/// or left by a removal (<c>.u-…</c>), are superseded.
/// </summary>
internal static class ToolInstaller
{
    private const string Staged = ".u-new-";
    private const string Aside = ".u-aside-";
    private const string InUseFile = "in-use.json";
    private const string HashFile = ".welmelix-sha256";

    /// <summary>The folder of the tool in use, or null when none is.</summary>
    public static string? FolderOf(string toolsDir, string name)
        => ReadInUse(toolsDir).TryGetValue(name, out var folder) && IsPlainName(folder) && Directory.Exists(Path.Combine(toolsDir, folder))
            ? Path.Combine(toolsDir, folder)
            : null;

    /// <summary>Whether the tool in use is the one unpacked from the archive with this SHA-256.</summary>
    public static bool IsInstalled(string toolsDir, string name, string sha256)
        => FolderOf(toolsDir, name) is { } folder && Holds(folder, sha256);

    /// <summary>
    /// Unpacks <paramref name="archivePath"/> into a staged folder and, when <paramref name="activate"/> is set, makes
    /// it the one in use. Returns the folder: the one in use, or the staged one.
    /// </summary>
    public static async Task<string> InstallAsync(string toolsDir, string name, string version, string archivePath, string sha256,
        Action<string> log, IProgress<(int Done, int Total)> progress, CancellationToken ct, bool activate = true)
    {
        var staged = Path.Combine(toolsDir, Staged + name + "-" + version);
        await Task.Run(() =>
        {
            SafeFolder.Delete(staged);
            Directory.CreateDirectory(staged);
            var root = Path.GetFullPath(staged) + Path.DirectorySeparatorChar;
            using var zip = ZipFile.OpenRead(archivePath);
            var done = 0;
            foreach (var entry in zip.Entries)
            {
                ct.ThrowIfCancellationRequested();
                var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                if (!target.StartsWith(root, StringComparison.Ordinal))
                    throw new SetupException($"{Path.GetFileName(archivePath)} isn't a tool this setup can unpack.", "entry outside the folder: " + entry.FullName);
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                {
                    Directory.CreateDirectory(target);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Keeps the entry's Unix mode where there is one (MinGit's stand-in git.exe is a script).
                    entry.ExtractToFile(target, true);
                }

                progress.Report((++done, zip.Entries.Count));
            }

            File.WriteAllText(Path.Combine(staged, HashFile), sha256.ToLowerInvariant());
        }, ct);
        log($"{name} {version} unpacked");

        if (!activate) return staged;
        Activate(toolsDir, name, Path.GetFileName(staged), sha256);
        log($"{name} {version} is the one in use");
        return FolderOf(toolsDir, name)!;
    }

    /// <summary>Removes the staged folders.</summary>
    public static void RemoveStaged(string toolsDir)
    {
        foreach (var folder in Folders(toolsDir).Where(f => Path.GetFileName(f).StartsWith(Staged, StringComparison.Ordinal)))
            SafeFolder.Delete(folder);
    }

    /// <summary>A plain file name: not empty, no separators, not "." or "..".</summary>
    public static bool IsPlainName(string name)
        => name.Length > 0 && name is not ("." or "..")
            && name.IndexOfAny(['/', '\\']) < 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    /// <summary>Whether <paramref name="folder"/> is a staged folder, completely unpacked from this archive.</summary>
    public static bool IsStaged(string toolsDir, string folder, string sha256)
        => folder.StartsWith(Staged, StringComparison.Ordinal) && Holds(Path.Combine(toolsDir, folder), sha256);

    /// <summary>Whether the folder a staged one becomes is there, unpacked from this archive (the move was made).</summary>
    public static bool IsUnpacked(string toolsDir, string folder, string sha256)
        => Holds(Path.Combine(toolsDir, FinalName(folder)), sha256);

    /// <summary>
    /// Makes the staged <paramref name="folder"/> (or the folder it has already become) the one in use for
    /// <paramref name="name"/>. A folder already under its final name is set aside first.
    /// </summary>
    public static void Activate(string toolsDir, string name, string folder, string sha256)
    {
        var final = FinalName(folder);
        var target = Path.Combine(toolsDir, final);
        if (!IsUnpacked(toolsDir, folder, sha256))
        {
            if (Directory.Exists(target))
            {
                var aside = Path.Combine(toolsDir, Aside + final);
                SafeFolder.Delete(aside);
                Retry.Io(() => Directory.Move(target, aside));
            }

            Retry.Io(() => Directory.Move(Path.Combine(toolsDir, folder), target));
        }

        var inUse = ReadInUse(toolsDir);
        inUse[name] = final;
        var file = Path.Combine(toolsDir, InUseFile);
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(inUse));
        Retry.Io(() => File.Move(file + ".tmp", file, overwrite: true));
    }

    /// <summary>Puts back each folder set aside by a switch that didn't finish: one whose place is still empty.</summary>
    public static void RestoreAside(string toolsDir)
    {
        foreach (var folder in Folders(toolsDir).Where(f => Path.GetFileName(f).StartsWith(Aside, StringComparison.Ordinal)))
        {
            var back = Path.Combine(toolsDir, Path.GetFileName(folder)[Aside.Length..]);
            if (!Directory.Exists(back)) Retry.Io(() => Directory.Move(folder, back));
        }
    }

    /// <summary>
    /// The folders to remove: tool folders no tool uses, and everything set aside or left by a removal, but not the
    /// staged ones.
    /// </summary>
    public static List<string> Superseded(string toolsDir)
    {
        var inUse = ReadInUse(toolsDir).Values.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Folders(toolsDir).Where(f =>
        {
            var name = Path.GetFileName(f);
            return name.StartsWith(".u-", StringComparison.Ordinal)
                ? !name.StartsWith(Staged, StringComparison.Ordinal)
                : !inUse.Contains(name) && File.Exists(Path.Combine(f, HashFile));
        }).ToList();
    }

    private static string FinalName(string folder)
        => folder.StartsWith(Staged, StringComparison.Ordinal) ? folder[Staged.Length..] : folder;

    private static bool Holds(string folder, string sha256)
    {
        var file = Path.Combine(folder, HashFile);
        return File.Exists(file) && string.Equals(File.ReadAllText(file).Trim(), sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<string> Folders(string toolsDir)
        => Directory.Exists(toolsDir) ? Directory.GetDirectories(toolsDir) : [];

    private static Dictionary<string, string> ReadInUse(string toolsDir)
    {
        try
        {
            var file = Path.Combine(toolsDir, InUseFile);
            return File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? [] : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }
}
