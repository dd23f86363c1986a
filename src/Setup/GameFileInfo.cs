namespace VelleTia.Setup;

/// <summary>
/// Path is relative to the game root with forward slashes, as sources list it.
/// </summary>
internal sealed record GameFileInfo(string Path, long Size, string Sha256)
{
    /// <summary>The root directory padding file may be absent.</summary>
    public bool Optional => string.Equals(Path, "root_directory_padding.pad", StringComparison.OrdinalIgnoreCase);
}
