namespace VelleTia.Setup;

/// <summary>
/// What an install folder must be for the build tools to work in it, and the room a setup needs. The tools take
/// only plain characters in a path, and Windows' programs stop at 259 characters, so the folder's own path is kept
/// short.
/// </summary>
internal static class PathBudget
{
    /// <summary>The longest install folder path: the deepest build output needs the rest of the 259 characters.</summary>
    public const int MaxRootLength = 60;

    /// <summary>The build tools and the SDK, unpacked.</summary>
    private const long ToolsBytes = 1L << 30;

    /// <summary>The source and everything the build writes.</summary>
    private const long BuildBytes = 1L << 30;

    private const string Unsafe = " ;%!^&#'`$()[]{}=,+~@";

    /// <summary>The first character of <paramref name="path"/> the build tools can't take, or null.</summary>
    public static char? UnsafeCharacter(string path)
    {
        foreach (var c in path)
            if (c < 32 || c > 126 || Unsafe.Contains(c))
                return c;
        return null;
    }

    /// <summary>The room a whole setup needs: the game when it is copied, the tools and the build.</summary>
    public static long RequiredBytes(long gameBytes, bool copyGame) => (copyGame ? gameBytes : 0) + ToolsBytes + BuildBytes;

    /// <summary>The room still needed for what an earlier run of the setup in this folder has not done.</summary>
    public static long RemainingBytes(InstallLayout layout, InstallRecord record, long gameBytes, bool copyGame, bool toolsThere, bool builtThere)
    {
        var gameThere = record.StepsDone.Contains(StepId.Game.ToString()) && SetupEngine.SamePath(record.InstallRoot, layout.Root);
        return (copyGame && !gameThere ? gameBytes : 0) + (toolsThere ? 0 : ToolsBytes) + (builtThere ? 0 : BuildBytes);
    }

    /// <summary>
    /// Why the folder won't do, or null. <paramref name="resumes"/> says whether an earlier setup of this folder is
    /// in it.
    /// </summary>
    public static string? Problem(string installDir, out bool resumes)
    {
        resumes = false;
        var dir = installDir.Trim();
        if (dir.Length == 0) return "Type or choose the folder to put it in.";
        if (!Path.IsPathFullyQualified(dir)) return "Give the folder's whole path, starting with the drive, for example C:\\WELMELIX.";
        if (UnsafeCharacter(dir) is { } c)
            return $"Its path has a character the build tools can't take ({(c == ' ' ? "a space" : "'" + c + "'")}). Choose a folder whose path has only letters without accents, digits, - and _.";
        var full = Path.GetFullPath(dir);
        if (full.TrimEnd('\\', '/').Length > MaxRootLength)
            return $"Its path is {full.Length} characters long; the build needs one of at most {MaxRootLength}, such as C:\\WELMELIX.";
        if (Path.GetPathRoot(full) is { } root && SetupEngine.SamePath(root, full))
            return "That is a whole drive. Choose a folder on it, such as " + Path.Combine(root, "WELMELIX") + ".";
        if (File.Exists(full)) return "That is a file, not a folder.";
        resumes = InstallRecord.Load(Path.Combine(full, InstallLayout.RecordName)) is { } record && SetupEngine.SamePath(record.InstallRoot, full);
        return null;
    }

    /// <summary>A reason to prefer another folder, or null: a folder that a cloud service copies as it is written.</summary>
    public static string? Warning(string installDir)
    {
        var synced = installDir.Split('\\', '/').FirstOrDefault(part =>
            part.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase) || part.Equals("Dropbox", StringComparison.OrdinalIgnoreCase));
        return synced is null ? null
            : $"That folder is in {synced}, which uploads every file the build writes (many thousands); the build is slow there and can fail. A folder outside it is better.";
    }

    /// <summary>The free room on the drive that holds <paramref name="path"/>, or 0 when it can't be told.</summary>
    public static long FreeBytes(string path)
    {
        try
        {
            var dir = new DirectoryInfo(Path.GetFullPath(path.Trim()));
            while (dir is { Exists: false }) dir = dir.Parent;
            return dir is null ? 0 : new DriveInfo(dir.FullName).AvailableFreeSpace;
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return 0;
        }
    }

    /// <summary>Whether <paramref name="path"/> is <paramref name="folder"/> or inside it.</summary>
    public static bool IsInside(string path, string folder)
    {
        var p = Path.GetFullPath(path).TrimEnd('\\', '/');
        var f = Path.GetFullPath(folder).TrimEnd('\\', '/');
        return p.Equals(f, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(f + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
