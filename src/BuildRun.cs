using System.ComponentModel;
using System.Diagnostics;
using VelleTia.Setup;

namespace VelleTia;

internal enum BuildKind { Build, ResetSdk, Update }

/// <summary>What an install's build runs with: its folders, the build script's arguments, its MinGit, and whether it is an update.</summary>
internal sealed record BuildRunOptions(string LauncherDir, string LogsDir, string[] Arguments, string? GitDir, bool IsUpdate);

/// <summary>
/// One run of the repository's launcher/build-game.ps1 in Windows PowerShell, in the launcher folder with MinGit first
/// on its PATH. Each line it prints goes to the caller and to its own log file in the logs folder.
/// </summary>
internal sealed class BuildRun
{
    private readonly LoggedProcess run;

    /// <summary>Starts the script; throws IOException, UnauthorizedAccessException or Win32Exception when it can't.</summary>
    public BuildRun(BuildKind kind, Action<string> onLine, BuildRunOptions? options)
    {
        IsUpdate = kind == BuildKind.Update || options?.IsUpdate == true;
        var launcherDir = options?.LauncherDir ?? Paths.LauncherDir;
        var info = new ProcessStartInfo(WindowsPowerShell.Locate(out var note)) { WorkingDirectory = launcherDir };
        foreach (var arg in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", Path.Combine(launcherDir, "build-game.ps1") })
            info.ArgumentList.Add(arg);
        foreach (var arg in options?.Arguments ?? [])
            info.ArgumentList.Add(arg);
        if (kind == BuildKind.ResetSdk) info.ArgumentList.Add("-ResetSdk");
        if (kind == BuildKind.Update) info.ArgumentList.Add("-Update");
        if (options is null) Paths.AddGitDir(info);
        else ChildProcess.PutFirstOnPath(info, options.GitDir);

        LogFile = Path.Combine(options?.LogsDir ?? Paths.LogsDir, $"build-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        StartedUtc = DateTime.UtcNow;
        run = new LoggedProcess(info, LogFile, ["> " + info.FileName + " " + string.Join(' ', info.ArgumentList)], onLine);
        if (note is not null) run.Line(note);
    }

    public DateTime StartedUtc { get; }

    /// <summary>The script's exit code, once it and its output have ended.</summary>
    public Task<int> Completion => run.Completion;

    public bool StopRequested => run.StopRequested;

    /// <summary>An update's build: the kind asked for one, or the options come from an update.</summary>
    public bool IsUpdate { get; }

    public string LogFile { get; }

    /// <summary>Ends the script and everything it started.</summary>
    public void Stop() => run.Stop();
}

/// <summary>Windows' application control (Smart App Control, or an App Control for Business policy) refusing to start a program.</summary>
internal static class AppControl
{
    // ERROR_INVALID_IMAGE_HASH, ERROR_ACCESS_DISABLED_BY_POLICY, ERROR_SYSTEM_INTEGRITY_POLICY_VIOLATION, and the
    // ERROR_SYSTEM_INTEGRITY_REPUTATION_* codes Smart App Control answers with (malicious to explicit deny).
    private static readonly int[] BlockCodes = [577, 1260, 4551, 4580, 4581, 4582, 4583, 4584, 4585, 4586];

    public static bool IsBlock(Exception e) => e is Win32Exception w && BlockCodes.Contains(w.NativeErrorCode);

    /// <summary>What the player reads when the game was refused, ending with the button to press once it's allowed.</summary>
    public static string Message(string action) =>
        "Windows' application control (Smart App Control, or a policy on this PC) didn't let the game start. The game is built on " +
        "this PC, so it has no signature Windows knows. Turn Smart App Control off under Windows Security > App & browser " +
        "control > Smart App Control settings (it can't be turned on again without resetting Windows), or ask whoever manages " +
        "this PC to allow the game's folder. Then press " + action + ".";
}
