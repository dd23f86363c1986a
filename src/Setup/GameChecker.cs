/*
 * Decides whether a chosen path holds the expected game dump, and builds a verdict with headline
 * and detail text for the user. The path overload opens a GameSource and turns unreadable or
 * non-disc input into a NotAGame result. It then hands the source to the second overload, which
 * matches the source's files to the fingerprint's list by case-insensitive path and streams
 * default.xex once to get both its SHA-256 and its first 16 KB. The checks run in order: xex
 * present, XEX header readable, title id, version, hash, then missing and wrong-sized files, and
 * the first one that fails decides the verdict.
 */
using System.Security.Cryptography;

namespace VelleTia.Setup;

internal enum GameVerdict { Ok, NotAGame, AnotherGame, AnotherRelease, DamagedDump }

internal sealed record GameCheckResult(
    GameVerdict Verdict,
    string Headline,
    string Detail,
    IReadOnlyList<FileCheck> Files,
    string? TitleId = null,
    string? XexVersion = null)
{
    public bool Ok => Verdict == GameVerdict.Ok;
}

internal static class GameChecker
{
    /// <summary>
    /// On an Ok result the source stays open and the caller owns it. On any other result it is
    /// disposed and set to null, so a live source only ever comes back with an Ok verdict.
    /// Exceptions from GameSource.Open other than the three caught kinds propagate.
    /// </summary>
    public static GameCheckResult Inspect(string path, GameFingerprint expected, out GameSource? source)
    {
        source = null;
        try
        {
            source = GameSource.Open(path);
        }
        catch (NotAnXboxDiscException ex)
        {
            return NotAGame(
                Path.GetFileName(path) + " doesn't look like an Xbox 360 disc image. " + ex.Message
                + " Choose the .iso of your Midnight Club: Los Angeles disc, or the folder it was extracted into.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return NotAGame("That can't be read: " + ex.Message);
        }

        var result = Inspect(source, expected);
        if (!result.Ok)
        {
            source.Dispose();
            source = null;
        }
        return result;
    }

    public static GameCheckResult Inspect(GameSource source, GameFingerprint expected)
    {
        // Paths that differ only in case collapse to the first entry, so ToDictionary never sees a
        // duplicate key.
        var byName = source.Files
            .GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var files = expected.Files
            .Select(f => new FileCheck(f.Path, f.Size, byName.TryGetValue(f.Path, out var have) ? have.Size : null, f.Optional))
            .ToList();

        if (!byName.TryGetValue(GameFingerprint.XexName, out var xex))
        {
            return NotAGame(
                source.IsFolder
                    ? "There is no default.xex in that folder, so it isn't an extracted Midnight Club: Los Angeles. Choose the folder that holds default.xex itself, or the .iso."
                    : "That disc image has no default.xex, so it isn't a game disc. Choose the .iso of your Midnight Club: Los Angeles disc.",
                files);
        }

        // Only the first 16 KB are kept: the title id and version are read from the head.
        byte[] head;
        string hash;
        try
        {
            using var input = source.Open(xex);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // One pass both hashes the whole file and fills the head. For example, a first read of
            // 1,048,576 bytes copies only 16,384 of them into headBuffer, and later reads copy
            // nothing.
            var buffer = new byte[1 << 20];
            var headBuffer = new byte[16 * 1024];
            var headLength = 0;
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                sha.AppendData(buffer, 0, read);
                if (headLength < headBuffer.Length)
                {
                    var take = Math.Min(read, headBuffer.Length - headLength);
                    Array.Copy(buffer, 0, headBuffer, headLength, take);
                    headLength += take;
                }
            }
            // A default.xex shorter than 16 KB yields a shorter head, and XexInfo.Read gets
            // exactly the bytes that were read.
            head = headBuffer[..headLength];
            hash = Convert.ToHexStringLower(sha.GetHashAndReset());
        }
        catch (Exception ex) when (ex is IOException or NotAnXboxDiscException or UnauthorizedAccessException)
        {
            return NotAGame("default.xex can't be read: " + ex.Message, files);
        }

        var headInfo = XexInfo.Read(head);
        if (headInfo is null)
        {
            return NotAGame("default.xex isn't an Xbox 360 program (it doesn't start with the XEX2 mark), so this isn't a game dump.", files);
        }
        // The title id is checked before the version. This way a different game is reported as
        // AnotherGame even when its version also differs. The version comparison below is exact,
        // not case-insensitive.
        if (!string.Equals(headInfo.TitleIdText, expected.TitleId, StringComparison.OrdinalIgnoreCase))
        {
            return new GameCheckResult(GameVerdict.AnotherGame,
                "This is another game",
                $"Its title id is {headInfo.TitleIdText}; Midnight Club: Los Angeles is {expected.TitleId}. This installer only builds Midnight Club: Los Angeles.",
                files, headInfo.TitleIdText, headInfo.VersionText);
        }
        if (headInfo.VersionText != expected.XexVersion)
        {
            return new GameCheckResult(GameVerdict.AnotherRelease,
                "This is another release of Midnight Club: Los Angeles",
                $"Its program is version {headInfo.VersionText}; this installer supports the {expected.Title}, version {expected.XexVersion}. " +
                "A different region's disc or a title update has a different program, and the recompiled game would not match it.",
                files, headInfo.TitleIdText, headInfo.VersionText);
        }
        // The hash is checked only after the title id and version match. A right-version program
        // with altered bytes is therefore reported as DamagedDump rather than as another release.
        if (!string.Equals(hash, expected.Xex.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return new GameCheckResult(GameVerdict.DamagedDump,
                "A damaged or modified default.xex",
                $"Its program says it is the right version ({headInfo.VersionText}), but it is not the original: its contents differ from the {expected.Title}'s. " +
                "Dump the disc again, or extract default.xex again.",
                files, headInfo.TitleIdText, headInfo.VersionText);
        }

        // An absent optional file does not fail the check, but a present optional file of the
        // wrong size still counts as resized.
        var missing = files.Where(c => !c.Present && !c.Optional).Select(c => c.Path).ToList();
        var resized = files.Where(c => c.Present && !c.Ok).Select(c => c.Path).ToList();
        if (missing.Count > 0 || resized.Count > 0)
        {
            var reasons = new List<string>();
            if (missing.Count > 0) reasons.Add("missing: " + string.Join(", ", missing));
            if (resized.Count > 0) reasons.Add("the wrong size: " + string.Join(", ", resized));
            return new GameCheckResult(GameVerdict.DamagedDump,
                "A damaged or incomplete dump",
                "The program is the right one, but " + string.Join("; ", reasons) + ". Dump the disc again, or extract all of it.",
                files, headInfo.TitleIdText, headInfo.VersionText);
        }

        return new GameCheckResult(GameVerdict.Ok,
            expected.Title,
            $"All {files.Count(c => c.Present)} files are there ({FormatSize(files.Where(c => c.Present).Sum(c => c.Expected))}). Each one is checked again while it is copied.",
            files, headInfo.TitleIdText, headInfo.VersionText);
    }

    /// <summary>
    /// With no files argument, as when the source can't be opened, the result carries an empty file
    /// list.
    /// </summary>
    private static GameCheckResult NotAGame(string detail, IReadOnlyList<FileCheck>? files = null)
        => new(GameVerdict.NotAGame, "This isn't a Midnight Club: Los Angeles disc or folder", detail, files ?? Array.Empty<FileCheck>());

    /// <summary>
    /// Below 1 GiB the size is shown in whole megabytes, otherwise in gigabytes with one decimal.
    /// For example, 524,288,000 bytes gives 500 MB and 7,516,192,768 bytes gives 7.0 GB.
    /// </summary>
    public static string FormatSize(long bytes)
        => bytes < 1024L * 1024 * 1024
            ? $"{bytes / 1048576.0:0} MB"
            : $"{bytes / 1073741824.0:0.0} GB";
}
