using System.Security.Cryptography;

namespace VelleTia.Setup;

/// <summary>Files the release names by size and SHA-256: fetched once, and used only when they are those.</summary>
internal static class Verified
{
    /// <summary>
    /// Puts the file the release names at <paramref name="file"/>: one already there that matches is reused, one
    /// that doesn't is fetched again. A fetched file that doesn't match is removed and refused with a
    /// SetupException that names <paramref name="what"/> and why.
    /// </summary>
    public static async Task FetchAsync(string what, string file, long size, string sha256,
        Func<string, IProgress<long>, CancellationToken, Task> fetch, IProgress<long> progress, Action<string> log, CancellationToken ct)
    {
        var name = Path.GetFileName(file);
        if (File.Exists(file))
        {
            if (await IsAsync(file, size, sha256, ct))
            {
                log($"{what}: {name} is here already and matches the release; it is used as it is");
                progress.Report(size);
                return;
            }

            log($"{what}: {name} is here but doesn't match the release; it is fetched again");
            Retry.Io(() => File.Delete(file), ct: ct);
        }

        // Fetched beside its name, so an interrupted download never looks like the file.
        var part = file + ".part";
        await fetch(part, progress, ct);
        var got = new FileInfo(part).Length;
        var hash = got == size ? await HashAsync(part, ct) : "";
        var why = got != size ? $"it is {got:N0} bytes, not the {size:N0} the release names"
            : !string.Equals(hash, sha256, StringComparison.OrdinalIgnoreCase) ? "its SHA-256 isn't the one the release names"
            : null;
        if (why is not null)
        {
            Retry.Io(() => File.Delete(part), ct: ct);
            throw new SetupException($"The download of {what} ({name}) is not the release's file: {why}. It was removed; try again.",
                $"{part}: {got} bytes, sha256 {hash}; release.json: {size} bytes, sha256 {sha256}");
        }

        Retry.Io(() => File.Move(part, file, overwrite: true), ct: ct);
        log($"{what}: {name} fetched and checked");
    }

    /// <summary>Whether the file is there with this size and SHA-256 (hex, in any case).</summary>
    public static bool Is(string path, long size, string sha256)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != size) return false;
        using var stream = File.OpenRead(path);
        return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc cref="Is"/>
    public static async Task<bool> IsAsync(string path, long size, string sha256, CancellationToken ct)
    {
        return File.Exists(path) && new FileInfo(path).Length == size
            && string.Equals(await HashAsync(path, ct), sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
    }
}
