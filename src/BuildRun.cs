namespace VelleTia;

internal enum BuildKind { Build, ResetSdk, Update }

/// <summary>What an install's build runs with: its folders, the build script's arguments, its MinGit, and whether it is an update.</summary>
internal sealed record BuildRunOptions(string LauncherDir, string LogsDir, string[] Arguments, string? GitDir, bool IsUpdate);

// Until "Build the game": the declaration its callers need.
internal sealed class BuildRun
{
    public BuildRun(BuildKind kind, Action<string> onLine, BuildRunOptions? options) => throw new NotImplementedException();
    public DateTime StartedUtc => throw new NotImplementedException();
    public Task<int> Completion => throw new NotImplementedException();
    public bool StopRequested => throw new NotImplementedException();
    public bool IsUpdate => throw new NotImplementedException();
    public string LogFile => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
}

// Until "Build the game".
internal static class AppControl
{
    public static bool IsBlock(Exception e) => throw new NotImplementedException();
    public static string Message(string action) => throw new NotImplementedException();
}
