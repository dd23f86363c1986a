namespace VelleTia.Setup;

/// <summary>One file of a game that might be opened: its path inside the game, its size, and what is needed to read it.</summary>
internal sealed record SourceFile(string Path, long Size, object? Handle = null);

/// <summary>Where the game's files can be read from: a folder of loose files, or the same files read out of a disc image.</summary>
internal abstract class GameSource : IDisposable
{
    public abstract IReadOnlyList<SourceFile> Files { get; }

    /// <summary>The full path for a folder, the file name for a disc image.</summary>
    public abstract string Describe { get; }

    public bool IsFolder => this is FolderSource;

    /// <remarks>The caller disposes it.</remarks>
    public abstract Stream Open(SourceFile file);

    /// <summary>
    /// Folder sources hold nothing open, so only the disc source overrides this.
    /// </summary>
    public virtual void Dispose() { }

    /// <summary>Whichever of the two the path names.</summary>
    public static GameSource Open(string path) => Directory.Exists(path) ? new FolderSource(path)
        : File.Exists(path) ? new DiscSource(path)
        : throw new FileNotFoundException("That file or folder isn't there.");
}

internal sealed class DiscSource : GameSource
{
    private readonly XboxDiscImage image;
    private readonly List<SourceFile> files;

    public DiscSource(string path)
    {
        image = XboxDiscImage.Open(path);
        // Leading slashes are trimmed so disc paths match folder paths; the entry is kept as the
        // handle Open casts back.
        files = [.. image.Entries.Select(e => new SourceFile(e.Path.TrimStart('/'), e.Size, e))];
        Describe = Path.GetFileName(path);
    }

    public override IReadOnlyList<SourceFile> Files => files;
    public override string Describe { get; }
    /// <summary>
    /// Only files listed by this source carry a DiscEntry handle; any other handle fails the cast.
    /// </summary>
    public override Stream Open(SourceFile file) => image.OpenFile((DiscEntry)file.Handle!);
    public override void Dispose() => image.Dispose();
}

internal sealed class FolderSource : GameSource
{
    private readonly string root;
    private readonly List<SourceFile> files = [];

    public FolderSource(string path)
    {
        root = Path.GetFullPath(path);
        Describe = root;
        // Files in subfolders are listed too. Skipping no attributes keeps hidden and system files,
        // and unreadable entries are passed over.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
        foreach (var info in new DirectoryInfo(root).EnumerateFiles("*", options))
        {
            // Backslashes become slashes so folder paths read like disc paths.
            var rel = Path.GetRelativePath(root, info.FullName).Replace('\\', '/');
            files.Add(new SourceFile(rel, info.Length, info.FullName));
        }
        // An ordinal sort keeps the order independent of culture and of enumeration order.
        files.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));
    }

    public override IReadOnlyList<SourceFile> Files => files;
    public override string Describe { get; }
    /// <summary>
    /// A 64 KiB buffer with the sequential hint suits reading each file start to end.
    /// </summary>
    public override Stream Open(SourceFile file) => new FileStream((string)file.Handle!, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan);
}
