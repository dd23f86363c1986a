/*
 * Checks PathBudget's rules for an install folder. Problem returns a message for a folder that
 * can't be used, or null together with whether an earlier setup there resumes; Warning returns a
 * note for some paths and null for others; IsInside tells whether a path is the folder itself or
 * below it. Two install.json records, one naming its own folder and one naming another folder,
 * test the resume rule.
 */
using VelleTia.Setup;

namespace VelleTia.Tests;

public class PathBudgetTests
{
    [Fact]
    public void AnInstallFolderIsRefusedWarnedAboutOrResumedByItsRules()
    {
        using var temp = new TempFolder();
        var file = Path.Combine(temp.Path, "a-file");
        File.WriteAllText(file, "");
        var earlier = temp.Sub("earlier");
        var moved = temp.Sub("moved");
        new InstallRecord { InstallRoot = earlier }.Save(Path.Combine(earlier, "install.json"));
        new InstallRecord { InstallRoot = earlier }.Save(Path.Combine(moved, "install.json"));

        Assert.Contains("Type or choose", PathBudget.Problem("  ", out _));
        // A relative path is refused.
        Assert.Contains("whole path", PathBudget.Problem("games/WELMELIX", out _));
        Assert.Contains("a space", PathBudget.Problem(Path.Combine(temp.Path, "my games"), out _));
        // The message quotes the character it refuses.
        Assert.Contains("'é'", PathBudget.Problem(Path.Combine(temp.Path, "jeux-vidéo"), out _));
        // The folder name alone is MaxRootLength long, so the whole path is over the limit.
        Assert.Contains("characters long", PathBudget.Problem(Path.Combine(temp.Path, new string('x', PathBudget.MaxRootLength)), out _));
        Assert.Contains("whole drive", PathBudget.Problem(Path.GetPathRoot(temp.Path)!, out _));
        Assert.Contains("a file", PathBudget.Problem(file, out _));
        // A new folder with no record passes and has nothing to resume.
        Assert.Null(PathBudget.Problem(Path.Combine(temp.Path, "WELMELIX"), out var resumes));
        Assert.False(resumes);

        // An earlier setup of this very folder resumes; a record of another folder doesn't.
        Assert.Null(PathBudget.Problem(earlier, out resumes));
        Assert.True(resumes);
        Assert.Null(PathBudget.Problem(moved, out resumes));
        Assert.False(resumes);

        // The warning quotes the path segment it is about.
        Assert.Contains("OneDrive - Work", PathBudget.Warning("/home/u/OneDrive - Work/WELMELIX"));
        Assert.Null(PathBudget.Warning("/home/u/WELMELIX"));

        // Inside is the folder itself or below it, not a name that starts the same.
        Assert.True(PathBudget.IsInside("/g/install", "/g/install/"));
        Assert.True(PathBudget.IsInside("/g/install/game/x.iso", "/g/install"));
        Assert.False(PathBudget.IsInside("/g/install-2/x.iso", "/g/install"));
        Assert.False(PathBudget.IsInside("/g", "/g/install"));
    }
}
