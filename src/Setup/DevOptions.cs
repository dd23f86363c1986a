using System.Globalization;

namespace VelleTia.Setup;

/// <summary>
/// The development options, read once from WELMELIX_* environment variables: where the release comes from, the
/// install folder, the game, and an unattended run with its quit timer and screenshots.
/// </summary>
internal sealed class DevOptions
{
    public static DevOptions Current { get; } = new();

    private readonly List<string> used = [];

    private DevOptions()
    {
        ReleaseSource = Read(Setup.ReleaseSource.EnvironmentVariable);
        GitHubWeb = Read("WELMELIX_GITHUB_WEB");
        GitHubApi = Read("WELMELIX_GITHUB_API");
        InstallDir = Read("WELMELIX_INSTALL_DIR");
        GamePath = Read("WELMELIX_GAME");
        InPlace = Yes(Read("WELMELIX_IN_PLACE"));
        Downloads = Read("WELMELIX_DOWNLOADS");
        GameArguments = Read("WELMELIX_GAME_ARGUMENTS") ?? "";
        Auto = Yes(Read("WELMELIX_AUTO"));
        QuitAfterSeconds = int.TryParse(Read("WELMELIX_QUIT_AFTER"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) ? seconds : 0;
        ShotsDir = Read("WELMELIX_SHOTS");
    }

    public string? ReleaseSource { get; }
    public string? GitHubWeb { get; }
    public string? GitHubApi { get; }
    public string? InstallDir { get; }
    public string? GamePath { get; }
    public bool InPlace { get; }
    public string? Downloads { get; }
    public string GameArguments { get; }
    public bool Auto { get; }
    public int QuitAfterSeconds { get; }
    public string? ShotsDir { get; }

    /// <summary>Whether any option is set.</summary>
    public bool Any => used.Count > 0;

    /// <summary>The options that are set, with their values.</summary>
    public string Banner() => string.Join("; ", used);

    private string? Read(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        if (string.IsNullOrWhiteSpace(value)) return null;
        used.Add(name + "=" + value);
        return value;
    }

    private static bool Yes(string? value) => value is "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
}
