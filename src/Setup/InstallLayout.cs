using System;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace VelleTia.Setup;

[JsonSerializable(typeof(InstallRecord))]
[JsonSerializable(typeof(PendingUpdate))]
[JsonSerializable(typeof(PendingTool))]
internal partial class InstallJson : JsonSerializerContext;

/// <summary>
/// Every path is derived from Root on each read, so changing Root through a with-expression moves
/// all of them together.
/// </summary>
internal sealed record InstallLayout(string Root)
{
    /// <summary>The subfolder the repo lives in.</summary>
    public const string RepoFolder = "welmelix-recomp";

    /// <summary>The record's file name.</summary>
    public const string RecordName = "install.json";

    /// <summary>
    /// Kept and removed as a unit like the other owned folders.
    /// </summary>
    public const string KeptFolder = "kept";

    /// <summary>
    /// Everything the uninstaller is allowed to delete. Named entries rather
    /// than a blind recursive delete: the install folder may contain things
    /// we did not create.
    /// </summary>
    public static readonly string[] OwnedNames =
        [
            RepoFolder, "tools", "downloads", "game-incoming", KeptFolder,
            "logs", "install.lock", RecordName,
        ];

    /// <summary>
    /// Re-declared so the positional Root gets an init accessor; its value is the constructor
    /// argument unchanged.
    /// </summary>
    public string Root { get; init; } = Root;

    // Folders directly under the root.
    public string Repo => Path.Combine(Root, RepoFolder);
    public string Tools => Path.Combine(Root, "tools");
    public string Downloads => Path.Combine(Root, "downloads");
    public string Staging => Path.Combine(Root, "game-incoming");
    public string Kept => Path.Combine(Root, KeptFolder);
    public string LogsDir => Path.Combine(Root, "logs");
    public string RecordFile => Path.Combine(Root, RecordName);

    // Paths inside the repo.
    public string GameDir => Path.Combine(Repo, "game");
    public string LauncherDir => Path.Combine(Repo, "launcher");
    public string BuildScript => Path.Combine(LauncherDir, "build-game.ps1");
    /// <summary>
    /// The build output folder is fixed to the win-amd64-release preset; GameExe depends on it.
    /// </summary>
    public string BuildDir => Path.Combine(Repo, "out", "build", "win-amd64-release");
    public string GameExe => Path.Combine(BuildDir, "welmelix.exe");

    /// <summary>
    /// Git from the cached toolchain, or null when it isn't there.
    /// </summary>
    public string? GitDir
    {
        get
        {
            // No tools folder means no cached Git at all, and EnumerateDirectories below would
            // throw on a missing folder.
            if (!Directory.Exists(Tools)) return null;
            // The folder ToolInstaller reports as current is preferred, but only if it actually
            // contains cmd\git.exe.
            var current = ToolInstaller.FolderOf(Tools, "mingit");
            if (current is not null && File.Exists(Path.Combine(current, "cmd", "git.exe")))
                return Path.Combine(current, "cmd");

            // Fallback over any mingit* folder, highest name first by case-insensitive ordinal
            // order, so "mingit-2.9" sorts above "mingit-2.10".
            foreach (var dir in new DirectoryInfo(Tools).EnumerateDirectories("mingit*")
                                        .OrderByDescending(d => d.Name, StringComparer.OrdinalIgnoreCase))
                if (File.Exists(Path.Combine(dir.FullName, "cmd", "git.exe")))
                    return Path.Combine(dir.FullName, "cmd");
            return null;
        }
    }
}
