namespace Welmelix.Updating;

// Until "The launcher updates itself": the declarations its callers need.
public sealed class FolderManifest;

public static class FolderSwap
{
    public static string? InstallRootInside(string folder) => throw new NotImplementedException();
    public static FolderManifest? ReadManifest(string folder) => throw new NotImplementedException();
    public static IReadOnlyList<string> ForeignFiles(string folder, FolderManifest manifest, string[] allowed, int max) => throw new NotImplementedException();
    public static void CleanLeftovers(string folder) => throw new NotImplementedException();
    public static void DeleteFolder(string folder, TimeSpan patience) => throw new NotImplementedException();
}
