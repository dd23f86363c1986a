namespace VelleTia.Setup;

// Until "Wizard: run the setup": the declarations their callers need.
internal sealed class InstallLock : IDisposable
{
    public static InstallLock Acquire(string installRoot) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}

internal static class ChildJob
{
    public static bool Enabled { get; set; }
}

internal static class ChildProcess
{
    public static Task<int> RunAsync(string exe, string[] args, string? workingDirectory, string? pathDirectory, Action<string> onLine, CancellationToken ct) => throw new NotImplementedException();
}

internal static class Verified
{
    public static Task FetchAsync(string what, string file, long size, string sha256, Func<string, IProgress<long>, CancellationToken, Task> fetch, IProgress<long> progress, Action<string> log, CancellationToken ct) => throw new NotImplementedException();
    public static bool Is(string path, long size, string sha256) => throw new NotImplementedException();
    public static Task<bool> IsAsync(string path, long size, string sha256, CancellationToken ct) => throw new NotImplementedException();
}

internal static class ToolInstaller
{
    public static string? FolderOf(string toolsDir, string name) => throw new NotImplementedException();
    public static bool IsInstalled(string toolsDir, string name, string sha256) => throw new NotImplementedException();
    public static Task<string> InstallAsync(string toolsDir, string name, string version, string archivePath, string sha256, Action<string> log, IProgress<(int Done, int Total)> progress, CancellationToken ct, bool activate = true) => throw new NotImplementedException();
    public static void RemoveStaged(string toolsDir) => throw new NotImplementedException();
    public static bool IsPlainName(string name) => throw new NotImplementedException();
    public static bool IsStaged(string toolsDir, string folder, string sha256) => throw new NotImplementedException();
    public static bool IsUnpacked(string toolsDir, string folder, string sha256) => throw new NotImplementedException();
    public static void Activate(string toolsDir, string name, string folder, string sha256) => throw new NotImplementedException();
    public static void RestoreAside(string toolsDir) => throw new NotImplementedException();
    public static List<string> Superseded(string toolsDir) => throw new NotImplementedException();
}

internal static class InstallChannel
{
    public static void SavePointer(InstallRecord record, string exeDirectory) => throw new NotImplementedException();
    public static string Read(string? installRoot) => throw new NotImplementedException();
    public static void Write(string? installRoot, string exeDirectory, string channel) => throw new NotImplementedException();
}

sealed partial class SetupEngine
{
    void Save() => throw new NotImplementedException();
    void UnmarkDone(params string[] steps) => throw new NotImplementedException();
}
