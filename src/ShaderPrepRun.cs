using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;

namespace VelleTia;

internal enum PrepareKind { Manual, AfterBuild, BeforePlay }

/// <summary>Whether a start needs shader work (the reason, or null) and how long telling took.</summary>
internal sealed record PrepareCheck(string? Reason, long Milliseconds);

/// <summary>How far the shader pass is: its step, and how many of how many (a total of 0: no count).</summary>
internal sealed record ShaderPrepProgress(string Step, long Done, long Total)
{
    public double? Percent => Total > 0 ? 100d * Done / Total : null;

    public string Describe() => Total > 0 ? $"{Step}: {Done:N0} of {Total:N0}" : Step;
}

/// <summary>
/// The shader pass: a run of the game itself with the launcher's arguments plus <c>--prepare_shaders</c>
/// (and <c>--retry_shader_pack</c> when the player asked for it, which adds a pack the game had given up on). The
/// game adds the shader pack to its storage, compiles the pipelines, writes the stamp <see cref="ShaderStamp"/>
/// reads, and says how it goes in lines of its output:
/// <c>prep progress DONE TOTAL STEP</c>, <c>prep pipelines N</c>, <c>prep import-disabled</c>, <c>prep error TEXT</c>.
/// It exits with <see cref="Prepared"/>, <see cref="Failed"/> (for good: the same pack fails again) or
/// <see cref="Unfinished"/> (the next start may get through). Its whole output goes to its own log in the logs folder.
/// </summary>
internal sealed class ShaderPrepRun
{
    public const int Prepared = 0, Failed = 1, Unfinished = 2;
    private const string Prep = "prep ";

    private readonly LoggedProcess run;
    private readonly Action<ShaderPrepProgress> progress;

    /// <summary>Starts the pass; throws Win32Exception or IOException when the game can't start.</summary>
    public ShaderPrepRun(string gameExe, string arguments, Action<ShaderPrepProgress> progress, string logsDir, string? reason, bool manual)
    {
        this.progress = progress;
        Reason = reason;
        var info = new ProcessStartInfo(gameExe, (arguments + " --prepare_shaders" + (manual ? " --retry_shader_pack" : "")).Trim())
        {
            WorkingDirectory = Path.GetDirectoryName(gameExe),
        };
        run = new LoggedProcess(info, Path.Combine(logsDir, $"shaders-{DateTime.Now:yyyyMMdd-HHmmss}.log"),
            ["> " + gameExe + " " + info.Arguments, "why: " + (reason ?? (manual ? "asked for" : "after the build"))], Said);
    }

    /// <summary>The shader pack the game adds unless a setting names another one.</summary>
    public static string PackFile(string repo) => Path.Combine(repo, "shaderpack", "545407F8.shaderpack");

    /// <summary>What came of a pass, as a phrase: Describe(0, null) is the headline of one that prepared them.</summary>
    public static string Describe(int code, string? errorMessage) => code switch
    {
        Prepared => "Shaders are prepared",
        _ when errorMessage is not null => errorMessage,
        Failed => "the game couldn't prepare them with this shader pack",
        Unfinished => "the game couldn't finish preparing them this time",
        _ => "the game stopped with code " + (code < 0 ? "0x" + code.ToString("X8", CultureInfo.InvariantCulture) : code.ToString(CultureInfo.InvariantCulture)),
    };

    /// <summary>A result the next start may not get again, so the same pack is tried again.</summary>
    public static bool IsTransient(int code) => code == Unfinished;

    /// <summary>The game's exit code, once it and its output have ended.</summary>
    public Task<int> Completion => run.Completion;

    public bool StopRequested => run.StopRequested;

    /// <summary>Why the pass runs (ShaderStamp.Check's reason), or null after a build and when asked for.</summary>
    public string? Reason { get; }

    /// <summary>The last error the game gave.</summary>
    public string? ErrorMessage { get; private set; }

    public long PipelinesCreated { get; private set; }

    /// <summary>The game left the shader pack out: adding it stopped the game's start twice.</summary>
    public bool ImportDisabled { get; private set; }

    /// <summary>Ends the game; an import it was in the middle of is done again at the next start.</summary>
    public void Stop() => run.Stop();

    private void Said(string line)
    {
        if (!line.StartsWith(Prep, StringComparison.Ordinal)) return;
        var words = line[Prep.Length..].Split(' ', 4);
        switch (words[0])
        {
            case "progress" when words.Length == 4 && long.TryParse(words[1], CultureInfo.InvariantCulture, out var done)
                && long.TryParse(words[2], CultureInfo.InvariantCulture, out var total):
                progress(new ShaderPrepProgress(words[3], done, total));
                break;
            case "pipelines" when words.Length > 1 && long.TryParse(words[1], CultureInfo.InvariantCulture, out var count):
                PipelinesCreated = count;
                break;
            case "import-disabled":
                ImportDisabled = true;
                break;
            case "error" when words.Length > 1:
                ErrorMessage = line[(Prep.Length + "error ".Length)..].Trim();
                break;
        }
    }
}

internal static partial class ShaderStamp
{
    /// <summary>The pack's SHA-256 in lowercase hex, as the game records it in the stamp's "pack"; null when it can't be read.</summary>
    public static string? PackHash(string packFile)
    {
        try
        {
            using var stream = new FileStream(packFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return Convert.ToHexStringLower(SHA256.HashData(stream));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
