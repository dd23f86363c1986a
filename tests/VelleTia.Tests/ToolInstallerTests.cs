using System.IO.Compression;
using System.Security.Cryptography;
using VelleTia.Setup;

namespace VelleTia.Tests;

public class ToolInstallerTests
{
    /// <summary>A MinGit-like zip: cmd/git.exe, a script stored with Unix mode 0755 that prints <paramref name="build"/>.</summary>
    private static (string Zip, string Sha) MakeTool(string folder, string build)
    {
        Directory.CreateDirectory(folder);
        var zip = Path.Combine(folder, $"mingit-{build}.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            var entry = archive.CreateEntry("cmd/git.exe");
            entry.ExternalAttributes = (0x8000 | 0b111_101_101) << 16;
            using var writer = new StreamWriter(entry.Open());
            writer.Write($"#!/bin/sh\necho {build}\n");
        }

        // Upper case, as a release may write it.
        return (zip, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))));
    }

    private static Task<string> Stage(InstallLayout layout, string version, string zip, string sha, bool activate = false)
        => ToolInstaller.InstallAsync(layout.Tools, "mingit", version, zip, sha, _ => { }, new Progress<(int, int)>(), default, activate);

    /// <summary>The build of the git the install uses, by running it as the setup does.</summary>
    private static async Task<string> GitInUse(InstallLayout layout)
    {
        var lines = new List<string>();
        Assert.Equal(0, await ChildProcess.RunAsync(Path.Combine(layout.GitDir!, "git.exe"), [], null, null, lines.Add, default));
        return string.Join("|", lines);
    }

    private static string[] Folders(InstallLayout layout)
        => [.. Directory.GetDirectories(layout.Tools).Select(Path.GetFileName).Order()!];

    [Fact]
    public async Task SetupUnpacksAndAnUpdateStagesThenSwitchesAndRemovesTheOldFolder()
    {
        using var temp = new TempFolder();
        var layout = new InstallLayout(temp.Path);
        var (zipA, shaA) = MakeTool(layout.Downloads, "a");
        var first = await Stage(layout, "2.47", zipA, shaA, activate: true);
        Assert.True(ToolInstaller.IsInstalled(layout.Tools, "mingit", shaA));
        Assert.Equal(Path.Combine(first, "cmd"), layout.GitDir);
        Assert.Equal("a", await GitInUse(layout));

        var (zipB, shaB) = MakeTool(layout.Downloads, "b");
        var staged = await Stage(layout, "2.48", zipB, shaB);
        Assert.False(ToolInstaller.IsInstalled(layout.Tools, "mingit", shaB));
        Assert.Equal("a", await GitInUse(layout));

        var tool = new PendingTool("mingit", Path.GetFileName(staged), shaB, Path.GetFileName(zipB));
        UpdateEngine.ActivateTools(layout, [tool], _ => { }, default);
        Assert.True(ToolInstaller.IsInstalled(layout.Tools, "mingit", shaB));
        Assert.Equal("b", await GitInUse(layout));
        Assert.Equal(["mingit-2.48"], Folders(layout));
        Assert.False(File.Exists(zipB));

        // A second run (a later start repairing the same update) changes nothing.
        UpdateEngine.ActivateTools(layout, [tool], _ => { }, default);
        Assert.Equal("b", await GitInUse(layout));
        Assert.Equal(["mingit-2.48"], Folders(layout));
    }

    [Fact]
    public async Task InterruptedSwitchesArePutBackOrFinished()
    {
        using var temp = new TempFolder();
        var layout = new InstallLayout(temp.Path);
        var (zipA, shaA) = MakeTool(layout.Downloads, "a");
        await Stage(layout, "2.47", zipA, shaA, activate: true);

        // A switch to another build of the same version stopped once the folder in use was set aside: a start that
        // clears the update puts it back and drops the staged one.
        var (zipB, shaB) = MakeTool(layout.Downloads, "b");
        var staged = await Stage(layout, "2.47", zipB, shaB);
        Directory.Move(Path.Combine(layout.Tools, "mingit-2.47"), Path.Combine(layout.Tools, ".u-aside-mingit-2.47"));
        UpdateEngine.ActivateTools(layout, [], _ => { }, default);
        Assert.True(ToolInstaller.IsInstalled(layout.Tools, "mingit", shaA));
        Assert.Equal(["mingit-2.47"], Folders(layout));

        // Made again, it sets the old build aside and removes it.
        staged = await Stage(layout, "2.47", zipB, shaB);
        UpdateEngine.ActivateTools(layout, [new PendingTool("mingit", Path.GetFileName(staged), shaB, Path.GetFileName(zipB))], _ => { }, default);
        Assert.Equal("b", await GitInUse(layout));
        Assert.Equal(["mingit-2.47"], Folders(layout));

        // A switch stopped after the staged folder was moved into its place is finished.
        var (zipC, shaC) = MakeTool(layout.Downloads, "c");
        staged = await Stage(layout, "2.50", zipC, shaC);
        Directory.Move(staged, Path.Combine(layout.Tools, "mingit-2.50"));
        var log = new List<string>();
        UpdateEngine.ActivateTools(layout,
            [new PendingTool("mingit", "../mingit-2.50", shaC, "x.zip"), new PendingTool("mingit", Path.GetFileName(staged), shaC, "x.zip")],
            log.Add, default);
        Assert.Contains(log, line => line.Contains("skipped"));
        Assert.Equal("c", await GitInUse(layout));
        Assert.Equal(["mingit-2.50"], Folders(layout));
    }
}
