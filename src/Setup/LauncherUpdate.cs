namespace VelleTia.Setup;

/// <summary>
/// Moving to the launcher a newer release names: which way this launcher can take, getting the release's
/// installer, and starting it.
/// </summary>
internal static class LauncherUpdate
{
    /// <summary>
    /// InPlace: the setup replaces this launcher in its folder. Move: the setup installs the new launcher in
    /// <see cref="SetupFolder"/> on this launcher's install. OtherInstalled: a launcher the setup installed is
    /// already there, on an install of its own. ReleasePage: nothing to download the installer from.
    /// </summary>
    public enum Way { InPlace, Move, OtherInstalled, ReleasePage }

    /// <summary>The folder the setup installs the launcher in.</summary>
    public static string SetupFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "WELMELIX");

    /// <summary>
    /// The way the launcher in <paramref name="appFolder"/> (this one when null) takes to the release's launcher;
    /// <paramref name="setupFolder"/> is the setup's folder when null.
    /// </summary>
    public static Way WayFor(ReleaseInfo release, string? appFolder = null, string? setupFolder = null)
    {
        appFolder ??= SelfUpdate.AppFolder;
        setupFolder ??= SetupFolder;
        if (release.Installer == null) return Way.ReleasePage;
        if (SelfUpdate.WhyNotUpdatable(appFolder) == null) return Way.InPlace;
        // Moving there would point the setup's launcher at this install instead of its own.
        string? theirs = RootOf(setupFolder);
        return File.Exists(Path.Combine(setupFolder, "installed.txt")) && theirs != null
            && !theirs.Equals(RootOf(appFolder), StringComparison.OrdinalIgnoreCase) ? Way.OtherInstalled : Way.Move;
    }

    /// <summary>The install the launcher folder's install.json pointer names, as a full path; null without one.</summary>
    private static string? RootOf(string folder) =>
        InstallRecord.Load(InstallRecord.PointerFile(folder))?.InstallRoot is { } root ? Path.GetFullPath(root).TrimEnd('\\', '/') : null;

    /// <summary>The release's page on GitHub.</summary>
    public static string ReleasePage(ReleaseInfo release) =>
        "https://github.com/" + ReleaseSource.Repository + "/releases/tag/" + Uri.EscapeDataString(release.Tag);

    /// <summary>
    /// Gets the release's installer into the launcher's download folder, its size and SHA-256 checked: from the
    /// source's local folder, or downloaded from the source's address with <paramref name="progress"/> told.
    /// </summary>
    public static Task<string> FetchInstallerAsync(ReleaseInfo release, ReleaseSource source, Action<long, long> progress, CancellationToken ct)
    {
        ReleaseAsset installer = release.Installer ?? throw new UpdateException("The release " + release.Tag + " has no installer.");
        var asset = new UpdateAsset(installer.Asset, source.AssetUrl(installer.Asset), installer.Sha256, installer.Size);
        return source.LocalFolder != null
            ? SelfUpdate.CopyVerifiedAsync(ReleaseSource.FindInFolder(source.LocalFolder, installer.Asset) ?? Path.Combine(source.LocalFolder, installer.Asset), asset, SelfUpdate.DownloadFolder(), ct)
            : SelfUpdate.DownloadAsync(asset, SelfUpdate.DownloadFolder(), progress, source.Endpoints.AllowPlainHttp, ct);
    }

    /// <summary>
    /// Starts the installer the way says, telling it the marker file the new launcher writes once its window has
    /// been open a while. In place, a folder that now holds files the setup didn't put there is refused.
    /// </summary>
    public static void Start(Way way, string installer, string readyFile)
    {
        // A downloaded file can't be run here until it is marked as a program (Windows has no such mark).
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(installer, File.GetUnixFileMode(installer) | UnixFileMode.UserExecute);
        if (way == Way.InPlace && SelfUpdate.WhyNotUpdatable() is { } why) throw new UpdateException(why);
        using var process = way switch
        {
            Way.InPlace => SelfUpdate.HandOver(installer, readyFile: readyFile),
            Way.Move => SelfUpdate.MigrateTo(installer, InstallRecord.PointerFile(SelfUpdate.AppFolder), readyFile),
            _ => throw new ArgumentOutOfRangeException(nameof(way), way, "the installer isn't started for this way"),
        };
    }

    /// <summary>A path for the marker the new launcher writes (Program.Main's WELMELIX_READY_FILE); nothing is there yet.</summary>
    public static string NewReadyFile() =>
        Path.Combine(Path.GetTempPath(), "welmelix-ready-" + Guid.NewGuid().ToString("N") + ".txt");
}
