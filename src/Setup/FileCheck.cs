namespace VelleTia.Setup;

/// <summary>A file's expected size against the size found, if any.</summary>
internal sealed record FileCheck(string Path, long Expected, long? Found, bool Optional = false)
{
    public bool Present => Found is not null;
    /// <summary>
    /// A missing optional file passes; a present one must still match the expected size.
    /// </summary>
    public bool Ok => Found == Expected || (Found is null && Optional);
}
