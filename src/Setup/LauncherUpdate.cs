namespace VelleTia.Setup;

// Until "The launcher updates itself": the declarations its callers need.
internal static class LauncherUpdate
{
    public enum Way { InPlace, Move, OtherInstalled, ReleasePage }
    public static string SetupFolder => throw new NotImplementedException();
    public static Way WayFor(ReleaseInfo release) => throw new NotImplementedException();
    public static string ReleasePage(ReleaseInfo release) => throw new NotImplementedException();
    public static Task<string> FetchInstallerAsync(ReleaseInfo release, ReleaseSource source, Action<long, long> progress, CancellationToken ct) => throw new NotImplementedException();
    public static void Start(Way way, string installer, string readyFile) => throw new NotImplementedException();
    public static string NewReadyFile() => throw new NotImplementedException();
}
