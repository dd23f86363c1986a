/*
 * Walks the wizard's game page through ProgramRun against a GitHubRun server, which supplies the
 * release and the game files under its Dir. The tests pick a disc image, drop a folder, pick a
 * game inside the install folder, and cancel a picker. They also check that an older check
 * finishing late doesn't replace a newer verdict. Screens returned by Send and Wait are matched as
 * plain text.
 */
namespace VelleTia.Tests;

public class WizardGameTests
{
    [Fact]
    public void TheStandInDiscImageIsCheckedAndTheSetupCanStart()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        using var run = new ProgramRun(temp.Path, github.Environment);
        // Waiting for the release line makes sure the welcome page has finished its lookup before
        // Next is clicked.
        run.Wait("Release v1.0.0");

        Assert.Contains("Pick your game", run.Send("click Next"));
        Assert.Contains("picker: choose a file (.iso)", run.Send("click Choose the disc image…"));
        Assert.Contains("Checking your game", run.Send("pick " + Path.Combine(github.Dir, "game.iso")));
        var screen = run.Wait("All 4 files are there");
        Assert.Contains("(Success) Complete Edition: All 4 files are there", screen);
        Assert.Contains("[Start]", screen);
        Assert.DoesNotContain("Use the game where it is", screen);

        screen = run.Send("expand The 4 files");
        // Each file line must end in a newline right after its size, which is 0 MB here for every
        // file.
        foreach (var file in new[] { "audio.pak", "data.pak", "default.xex", "movies.pak" })
            Assert.Contains($"✓  {file}   0 MB\n", screen);
    }

    [Fact]
    public void AFolderIsOfferedInPlaceAGameInsideTheInstallIsRefusedAndACancelledPickerChangesNothing()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        var install = temp.Sub("install");
        // A copy of the image inside the install folder, picked later to draw the refusal.
        File.Copy(Path.Combine(github.Dir, "game.iso"), Path.Combine(install, "game.iso"));
        using var run = new ProgramRun(temp.Path, github.Environment);
        run.Wait("Release v1.0.0");
        run.Send("type Install folder " + install);
        run.Send("click Next");

        // Dropped on the card: the dump folder, which can also be used where it is.
        run.Send("drop " + Path.Combine(github.Dir, "game"));
        var screen = run.Wait("All 4 files are there");
        Assert.Contains("[ ] Use the game where it is", screen);

        // A game inside the install folder is refused before it is read.
        run.Send("click Back");
        run.Send("click Choose the disc image…");
        run.Send("pick " + Path.Combine(install, "game.iso"));
        screen = run.Wait("(Error) The game and the install can't be in each other's folders");
        Assert.Contains("[Choose another]", screen);
        Assert.DoesNotContain("[Start]", screen);

        run.Send("click Choose another");
        run.Send("click Choose a folder…");
        // A pick with no path cancels the picker. The page stays put and still shows the earlier,
        // refused choice.
        screen = run.Send("pick");
        Assert.Contains("Pick your game", screen);
        Assert.Contains("Chosen: " + Path.Combine(install, "game.iso"), screen);
        Assert.DoesNotContain("picker:", screen);
    }

    [Fact]
    public void AGameCheckThatEndsAfterANewerOneLeavesTheNewerVerdict()
    {
        using var temp = new TempFolder();
        using var github = new GitHubRun(temp.Path);
        // A folder whose default.xex is a pipe: its check waits until something is written into it.
        var slow = temp.Sub("slow");
        var xex = Path.Combine(slow, "default.xex");
        // mkfifo makes a named pipe, so reading it blocks until the test writes to it below and
        // this folder's check stays pending.
        System.Diagnostics.Process.Start("mkfifo", [xex]).WaitForExit();
        using var run = new ProgramRun(temp.Path, github.Environment);
        run.Wait("Release v1.0.0");
        run.Send("click Next");

        Assert.Contains("Checking your game", run.Send("drop " + slow));
        run.Send("click Choose another");
        run.Send("click Choose the disc image…");
        run.Send("pick " + Path.Combine(github.Dir, "game.iso"));
        run.Wait("All 4 files are there");

        File.WriteAllText(xex, "not a program");
        // The pause lets the older check finish once the pipe is written, before the screen is
        // read.
        Thread.Sleep(2000);
        var screen = run.Send("show");
        Assert.Contains("(Success) Complete Edition: All 4 files are there", screen);
        Assert.Contains("[Start]", screen);
    }
}
