/*
 * Tests that InstallChannel keeps the followed channel both in the install record and in a pointer
 * record under the app folder. It reads "release" when no channel is set or when there is no
 * install.
 */
using VelleTia.Setup;

namespace VelleTia.Tests;

public class InstallChannelTests
{
    [Fact]
    public void TheChannelSwitchesToMainAndBack()
    {
        using var temp = new TempFolder();
        var root = temp.Sub("install");
        var app = temp.Sub("app");
        // A fresh record that sets no channel reads as "release".
        new InstallRecord { InstallRoot = root, State = "ready" }.Save(new InstallLayout(root).RecordFile);
        Assert.Equal("release", InstallChannel.Read(root));

        InstallChannel.Write(root, app, "main");
        Assert.Equal("main", InstallChannel.Read(root));
        var pointer = InstallRecord.Load(InstallRecord.PointerFile(app))!;
        Assert.Equal((root, "main"), (pointer.InstallRoot, pointer.Channel));

        InstallChannel.Write(root, app, "release");
        Assert.Equal("release", InstallChannel.Read(root));
        Assert.Equal("release", InstallRecord.Load(InstallRecord.PointerFile(app))!.Channel);

        // Where the pointer can't be written the switch is refused and the install follows what it did.
        var notAFolder = Path.Combine(temp.Path, "file");
        File.WriteAllText(notAFolder, "");
        // A file path given as the app folder makes the pointer write fail. The record still reads
        // "release" afterwards, so a refused switch leaves no change behind.
        Assert.Throws<SetupException>(() => InstallChannel.Write(root, notAFolder, "main"));
        Assert.Equal("release", InstallChannel.Read(root));

        // Without an install there is nothing to switch.
        Assert.Equal("release", InstallChannel.Read(null));
        Assert.Throws<SetupException>(() => InstallChannel.Write(null, app, "main"));
    }
}
