using System.Diagnostics;
using VelleTia.Setup;

namespace VelleTia;

/// <summary>How the program was started: the setup, the launcher of an install, or the launcher in a checkout.</summary>
internal enum LaunchMode { Wizard, Installed, Checkout }

/// <summary>
/// Where the launcher's files are. An install.json beside the program that names a ready install makes it that
/// install's launcher; a program inside a checkout of the game's repository is that checkout's launcher; anything else
/// is the setup.
/// </summary>
internal static class Paths
{
    /// <summary>The install the pointer beside the program names, ready or not; null without one.</summary>
    public static string? InstallRoot { get; } = InstallRecord.Load(InstallRecord.PointerFile(AppContext.BaseDirectory))?.InstallRoot;

    /// <summary>The checkout the program runs in: the first folder above it that holds launcher/build-game.ps1.</summary>
    private static readonly string? Checkout = FindCheckout(AppContext.BaseDirectory);

    public static LaunchMode Mode { get; } =
        InstallRoot is not null && InstallRecord.Load(new InstallLayout(InstallRoot).RecordFile) is { Ready: true } ? LaunchMode.Installed
        : Checkout is not null ? LaunchMode.Checkout
        : LaunchMode.Wizard;

    public static string Repo { get; } = Mode == LaunchMode.Installed ? new InstallLayout(InstallRoot!).Repo : Checkout ?? AppContext.BaseDirectory;
    public static string LauncherDir => Path.Combine(Repo, "launcher");
    public static string BuildScript => Path.Combine(LauncherDir, "build-game.ps1");
    public static string UpdateLauncherScript => Path.Combine(LauncherDir, "update-launcher.ps1");
    public static string RepoOut => Path.Combine(Repo, "out");
    public static string BuildDir => Path.Combine(RepoOut, "build", "win-amd64-release");
    public static string GameExe => Path.Combine(BuildDir, "welmelix.exe");
    public static string SettingsFile => Path.Combine(LauncherDir, "settings.json");
    public static string LogsDir => Mode == LaunchMode.Installed ? new InstallLayout(InstallRoot!).LogsDir : Path.Combine(LauncherDir, "logs");
    public static string Icon => Path.Combine(AppContext.BaseDirectory, "welmelix.ico");

    /// <summary>Puts the install's MinGit first on the PATH of a program the launcher starts.</summary>
    public static void AddGitDir(ProcessStartInfo info) =>
        ChildProcess.PutFirstOnPath(info, Mode == LaunchMode.Installed ? new InstallLayout(InstallRoot!).GitDir : null);

    private static string? FindCheckout(string folder)
    {
        for (var dir = new DirectoryInfo(folder); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "launcher", "build-game.ps1")))
                return dir.FullName;
        return null;
    }
}
