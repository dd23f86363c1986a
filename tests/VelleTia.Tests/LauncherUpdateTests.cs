/*
 * Checks the launcher's self-update piece by piece and then as a whole. LauncherUpdate.WayFor
 * picks how to update, FolderSwap and SelfUpdate judge and clean the launcher's folder and its
 * neighbours, and SelfUpdate.DownloadAsync checks what it fetched against a local HTTP server.
 * SetupLauncher builds the folder most tests use: three program files, a manifest listing them,
 * and install.json pointing at an install root. The last test runs a setup through SetupInstall
 * and GitHubRun, then follows the installer's log after the launcher hands over to it.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using StandInGitHub;
using VelleTia.Setup;
using Welmelix.Updating;

namespace VelleTia.Tests;

public class LauncherUpdateTests
{
    /// <summary>
    /// An installer asset of size 10 whose hash is 64 copies of 'a'.
    /// </summary>
    private static readonly ReleaseAsset Installer = new("welmelix-setup.exe", new string('a', 64), 10);

    /// <summary>
    /// Only the installer varies between the releases this makes; null gives a release without one.
    /// </summary>
    private static ReleaseInfo Release(ReleaseAsset? installer) =>
        new("v2", "c0ffee", new ReleaseGame("The Game", "545407F8", "1.0", []), new Dictionary<string, ReleaseTool>(),
            new ReleaseBundle("sdk.zip", "aa", 1, "", "", "", ""), Launcher: new ReleaseAsset("launcher.zip", "bb", 1), Installer: installer);

    /// <summary>A launcher folder as the setup leaves it: the program, installed.txt, its manifest, a pointer to the install.</summary>
    private static string SetupLauncher(string folder, string installRoot)
    {
        Directory.CreateDirectory(Path.Combine(folder, "runtimes"));
        // Each file holds a single x; the manifest below lists the nested one with a backslash
        // separator.
        foreach (var file in new[] { "VelleTia", "installed.txt", "runtimes/native.dll" })
            File.WriteAllText(Path.Combine(folder, file), "x");
        File.WriteAllLines(Path.Combine(folder, FolderSwap.ManifestFile), ["VelleTia", "installed.txt", "runtimes\\native.dll"]);
        // With $$, single braces are literal JSON; backslashes in the install root are doubled so
        // the JSON string stays valid.
        File.WriteAllText(Path.Combine(folder, "install.json"), $$"""{"InstallRoot":"{{installRoot.Replace("\\", "\\\\")}}"}""");
        return folder;
    }

    [Fact]
    public void WayForGivesEachOfTheFourWays()
    {
        using var temp = new TempFolder();
        string app = SetupLauncher(temp.Sub("app"), temp.Sub("install")), setup = temp.Sub("setup");
        var release = Release(Installer);

        // Without an installer in the release, the only way is the release page.
        Assert.Equal(LauncherUpdate.Way.ReleasePage, LauncherUpdate.WayFor(Release(null), app, setup));
        // A folder that matches its manifest, with an installer available, updates in place.
        Assert.Equal(LauncherUpdate.Way.InPlace, LauncherUpdate.WayFor(release, app, setup));
        // settings.json is allowed; a file of the player's is not: the setup would delete it, so the launcher moves.
        File.WriteAllText(Path.Combine(app, "settings.json"), "{}");
        Assert.Equal(LauncherUpdate.Way.InPlace, LauncherUpdate.WayFor(release, app, setup));
        File.WriteAllText(Path.Combine(app, "notes.txt"), "mine");
        Assert.Equal(LauncherUpdate.Way.Move, LauncherUpdate.WayFor(release, app, setup));

        // Not put there by the setup: moves, unless the setup's folder has a launcher on another install.
        File.Delete(Path.Combine(app, "notes.txt"));
        File.Delete(Path.Combine(app, "installed.txt"));
        // Without installed.txt the folder isn't the setup's, and the setup folder has no launcher
        // yet, so it moves.
        Assert.Equal(LauncherUpdate.Way.Move, LauncherUpdate.WayFor(release, app, setup));
        SetupLauncher(setup, temp.Sub("install") + "/");
        // The setup folder's launcher points at the same install, given with a trailing slash; it
        // still counts as the same install, so the way stays Move.
        Assert.Equal(LauncherUpdate.Way.Move, LauncherUpdate.WayFor(release, app, setup));
        SetupLauncher(setup, temp.Sub("other install"));
        // Only a launcher on a different install root gives OtherInstalled.
        Assert.Equal(LauncherUpdate.Way.OtherInstalled, LauncherUpdate.WayFor(release, app, setup));
    }

    [Fact]
    public void ForeignFilesAreNamedAndLeftoversCleaned()
    {
        using var temp = new TempFolder();
        string app = SetupLauncher(temp.Sub("app"), temp.Sub("install"));
        var manifest = FolderSwap.ReadManifest(app)!;
        // install.json is passed as allowed, so a folder exactly as SetupLauncher left it has no
        // foreign files.
        Assert.Empty(FolderSwap.ForeignFiles(app, manifest, ["install.json"], 200));
        File.WriteAllText(Path.Combine(temp.Sub("app", "saves"), "slot1"), "x");
        // Where RUNTIMES and runtimes name one folder, extra.dll still isn't in the manifest, so
        // it is foreign either way.
        File.WriteAllText(Path.Combine(temp.Sub("app", "RUNTIMES"), "extra.dll"), "x");
        File.WriteAllText(Path.Combine(app, "Installed.TXT"), "x");  // the same file as installed.txt on Windows
        // Installed.TXT isn't listed, so names are matched to the manifest regardless of case;
        // results are turned to forward slashes and sorted before comparing.
        Assert.Equal(["RUNTIMES/extra.dll", "saves/slot1"], FolderSwap.ForeignFiles(app, manifest, ["install.json"], 200).Select(f => f.Replace('\\', '/')).Order());
        // The last argument caps the list: with 1, only one of the two foreign files comes back.
        Assert.Single(FolderSwap.ForeignFiles(app, manifest, ["install.json"], 1));
        // The reason WhyNotUpdatable gives names the foreign folder.
        Assert.Contains("saves", SelfUpdate.WhyNotUpdatable(app));
        // A folder without a manifest gives null.
        Assert.Null(FolderSwap.ReadManifest(temp.Path));

        // An install inside the launcher's folder would go with it.
        Assert.Null(FolderSwap.InstallRootInside(app));
        string inside = SetupLauncher(temp.Sub("app2"), Path.Combine(temp.Path, "app2", "game"));
        Assert.Equal(Path.Combine(temp.Path, "app2", "game"), FolderSwap.InstallRootInside(inside));
        Assert.Contains("is inside the launcher's folder", SelfUpdate.WhyNotUpdatable(inside));
        SetupLauncher(temp.Sub("app3"), Path.Combine(temp.Path, "app3-other"));
        // app3-other starts with app3's name but is a sibling, not inside.
        Assert.Null(FolderSwap.InstallRootInside(Path.Combine(temp.Path, "app3")));

        // The old folders an update left, and the download folder with its marker, go; look-alikes stay.
        foreach (var old in new[] { "app.old", "app.old-2", "app.older", "app.old-mine" })
            File.WriteAllText(Path.Combine(temp.Sub(old), old == "app.old-mine" ? "mine.txt" : "installed.txt"), "x");
        // The download folder has a nested file and its marker at the top; app2.download has no
        // marker.
        File.WriteAllText(Path.Combine(temp.Sub("app.download", "sub"), "welmelix-setup.exe"), "x");
        File.WriteAllText(Path.Combine(temp.Path, "app.download", ".welmelix-download"), "x");
        File.WriteAllText(Path.Combine(temp.Sub("app2.download"), "theirs"), "x");
        // A trailing slash on the path is accepted, and CleanUp returns true here.
        Assert.True(SelfUpdate.CleanUp(app + "/"));
        // Cleaning for app2 as well still leaves app2.download, which has no marker.
        SelfUpdate.CleanUp(inside);
        Assert.False(Directory.Exists(Path.Combine(temp.Path, "app.old")));
        Assert.False(Directory.Exists(Path.Combine(temp.Path, "app.old-2")));
        Assert.False(Directory.Exists(Path.Combine(temp.Path, "app.download")));
        foreach (var kept in new[] { "app", "app.older", "app.old-mine", "app2.download" })
            Assert.True(Directory.Exists(Path.Combine(temp.Path, kept)), kept);
    }

    [Fact]
    public async Task DownloadIsRefusedWhenItsSizeOrHashIsWrong()
    {
        using var temp = new TempFolder();
        byte[] body = "the installer's bytes"u8.ToArray();
        // The hex SHA-256 of the body, the hash an asset must carry to be accepted.
        string hash = Convert.ToHexString(SHA256.HashData(body));
        int port;
        // Port 0 lets the system pick a free port; the probe is disposed at once so the
        // HttpListener can bind that port.
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // Every request gets the same body with its exact Content-Length, whatever path it asks
        // for.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        string url = $"http://127.0.0.1:{port}/welmelix-setup.exe", folder = Path.Combine(temp.Path, "app.download");
        List<long> progress = [];

        // The callback records the bytes done so far; true lets this plain http address be used.
        string file = await SelfUpdate.DownloadAsync(new UpdateAsset("welmelix-setup.exe", url, hash, body.Length), folder, (done, _) => progress.Add(done), true, CancellationToken.None);
        Assert.Equal(body, File.ReadAllBytes(file));
        // The last progress report is the full length.
        Assert.Equal(body.Length, progress[^1]);
        // The marker written here is what the cleanup test relies on to remove a download folder.
        Assert.True(File.Exists(Path.Combine(folder, ".welmelix-download")));
        File.Delete(file);

        // A hash that doesn't match the body is refused.
        var wrongHash = await Assert.ThrowsAsync<UpdateException>(() => SelfUpdate.DownloadAsync(new UpdateAsset("welmelix-setup.exe", url, new string('0', 64), body.Length), folder, null, true, CancellationToken.None));
        Assert.StartsWith("The download is damaged", wrongHash.Message);
        // Expecting one byte more than the server sends is refused with the same message.
        var wrongSize = await Assert.ThrowsAsync<UpdateException>(() => SelfUpdate.DownloadAsync(new UpdateAsset("welmelix-setup.exe", url, hash, body.Length + 1), folder, null, true, CancellationToken.None));
        Assert.StartsWith("The download is damaged", wrongSize.Message);
        // Neither refused download left a file behind; only the marker remains.
        Assert.Equal([".welmelix-download"], Directory.GetFiles(folder).Select(Path.GetFileName));
        // Plain http only where the release's addresses allow it.
        await Assert.ThrowsAsync<UpdateException>(() => SelfUpdate.DownloadAsync(new UpdateAsset("welmelix-setup.exe", url, hash, body.Length), folder, null, false, CancellationToken.None));
        server.Stop();
    }

    [Fact]
    public void TheLauncherTheSetupPutThereUpdatesItself()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        SetupInstall.Make(temp, github);
        // The setup's installer's marks beside the launcher: the first release's, with every file it put there.
        var app = SetupInstall.App(temp);
        // Every file the setup put in app except install.json and settings.json goes into the
        // manifest.
        var files = Directory.GetFiles(app).Select(Path.GetFileName).Where(name => name is not ("install.json" or "settings.json")).ToList();
        // installed.txt marks the folder as holding the first release, v1.0.0.
        File.WriteAllText(Path.Combine(app, "installed.txt"), "version=1.0.0\ntag=v1.0.0\n");
        File.WriteAllLines(Path.Combine(app, FolderSwap.ManifestFile), [.. files!, "installed.txt"]);
        StandIn.Publish(github.Dir);
        using var run = SetupInstall.Launcher(temp, github);

        Assert.Contains("[Update the launcher]", run.Wait("A newer launcher is in v1.1.0"));
        run.Send("click Update the launcher");
        run.Wait("Updating: Downloading the new launcher");
        // The old launcher must exit with 0 within a minute of starting the download.
        Assert.Equal(0, run.ExitCode(TimeSpan.FromMinutes(1)));

        // The stand-in installer puts the launcher back in place and starts it on this input; it waits up to a
        // minute for the new launcher's ready marker and logs what it saw.
        var log = Path.Combine(run.Home, "welmelix-setup.log");
        var text = "";
        // Polls every half second for up to 90 seconds until the log has a ready: line; text keeps
        // the last read, empty while the log is missing.
        for (var until = DateTime.UtcNow.AddSeconds(90); DateTime.UtcNow < until && !text.Contains("ready:"); Thread.Sleep(500))
            text = File.Exists(log) ? File.ReadAllText(log) : "";
        // Regex.Escape keeps characters in the path, such as backslashes, from being read as
        // pattern syntax.
        Assert.Matches($@"asked: --update --wait-pid \d+ --dir {Regex.Escape(app)} --ready-file ", text);
        Assert.Contains("ready: the marker appeared", text);
        // installed.txt now names the newer tag.
        Assert.Contains("tag=v1.1.0", File.ReadAllText(Path.Combine(app, "installed.txt")));
        // The new launcher removed the old folder and the download at its start.
        Assert.False(Directory.Exists(app + ".old") || Directory.Exists(app + ".download"));
    }
}
