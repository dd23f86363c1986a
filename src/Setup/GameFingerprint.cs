/*
 * Describes one known game build: its title, IDs, XEX version and files, with their summed size
 * and executable entry.
 */
namespace VelleTia.Setup;

internal sealed record GameFingerprint(string Title, string TitleId, string XexVersion, IReadOnlyList<GameFileInfo> Files)
{
    public const string XexName = "default.xex";
    public long TotalSize => Files.Sum(f => f.Size);
    /// <summary>
    /// First throws InvalidOperationException if no file matches default.xex in any letter case.
    /// </summary>
    public GameFileInfo Xex => Files.First(f => string.Equals(f.Path, XexName, StringComparison.OrdinalIgnoreCase));
}
