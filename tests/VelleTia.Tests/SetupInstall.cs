namespace VelleTia.Tests;

/// <summary>
/// An install made by the setup: its automatic run from the program's start on the stand-in release, from the app
/// folder temp/app into temp/install. The program started again from that folder (install.json beside it) is the
/// launcher on the install.
/// </summary>
internal static class SetupInstall
{
    /// <summary>The install's folder.</summary>
    public static string Install(TempFolder temp) => Path.Combine(temp.Path, "install");

    /// <summary>The development options of the automatic run: the stand-in's .iso into the install's folder.</summary>
    public static Dictionary<string, string> Automatic(TempFolder temp, GitHubRun github) => new(github.Environment)
    {
        ["WELMELIX_AUTO"] = "1",
        ["WELMELIX_GAME"] = Path.Combine(github.Dir, "game.iso"),
        ["WELMELIX_INSTALL_DIR"] = Install(temp),
    };

    /// <summary>Runs the setup until the game is ready; the return is the install's folder.</summary>
    public static string Make(TempFolder temp, GitHubRun github)
    {
        using (var setup = new ProgramRun(temp.Path, Automatic(temp, github))) setup.Wait("Your game is ready");
        return Install(temp);
    }

    /// <summary>The app folder the setup ran from.</summary>
    public static string App(TempFolder temp) => Path.Combine(temp.Path, "app");

    /// <summary>The launcher on the install, started as the player starts it (no development options but GitHub's address).</summary>
    public static ProgramRun Launcher(TempFolder temp, GitHubRun github) => new(temp.Path, github.Environment, App(temp));
}
