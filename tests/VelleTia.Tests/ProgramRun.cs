using System.Diagnostics;
using System.Text;

namespace VelleTia.Tests;

/// <summary>
/// The program started as the README starts it (stubs/bin first on PATH, the stand-in UI host reading commands),
/// from its own copy of the build output so that what it writes beside itself stays with the test, and with its own
/// home folder. Commands go in as a user types them; each answer is the screen the host prints.
/// </summary>
internal sealed class ProgramRun : IDisposable
{
    public static readonly string Root = FindRoot();
    private readonly Process process;
    private readonly StringBuilder output = new();
    private readonly List<string> screens = [];
    private int answered;

    public string AppDir { get; }
    public string Home { get; }

    private readonly string folder;

    public ProgramRun(string folder, IDictionary<string, string>? environment = null, string? appDir = null)
    {
        this.folder = folder;
        Home = Path.Combine(folder, "home");
        // Windows always has the local application data and Documents folders (the default install folder and the
        // game's cache).
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        AppDir = appDir ?? CopyProgram(Path.Combine(folder, "app"));
        var info = new ProcessStartInfo(Path.Combine(AppDir, "VelleTia"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            WorkingDirectory = AppDir,
        };
        foreach (var name in info.Environment.Keys.Where(k => k.StartsWith("WELMELIX_") || k.StartsWith("XDG_")).ToList())
            info.Environment.Remove(name);
        info.Environment["HOME"] = Home;
        info.Environment["PATH"] = Path.Combine(Root, "stubs", "bin") + Path.PathSeparator + info.Environment["PATH"];
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
            info.Environment[name] = value;
        process = Process.Start(info)!;
        _ = Task.Run(ReadOutput);
        Screen = NextScreen(TimeSpan.FromMinutes(1));
    }

    /// <summary>The screen printed last.</summary>
    public string Screen { get; private set; }

    /// <summary>Everything the program (and what it started) printed so far.</summary>
    public string Output { get { lock (output) return output.ToString(); } }

    /// <summary>Types one command and returns the screen that answers it.</summary>
    public string Send(string command)
    {
        Type(command);
        return Screen = NextScreen(TimeSpan.FromMinutes(6));
    }

    /// <summary>Types one command that gets no screen back, such as quit.</summary>
    public void Type(string command)
    {
        process.StandardInput.WriteLine(command);
        process.StandardInput.Flush();
    }

    /// <summary>Waits until the screen shows <paramref name="text"/>; fails when it doesn't within five minutes.</summary>
    public string Wait(string text)
    {
        var screen = Send("wait " + text);
        Assert.True(screen.Contains(text), $"the screen never showed \"{text}\":\n{screen}");
        return screen;
    }

    /// <summary>The exit code once the program has ended by itself.</summary>
    public int ExitCode(TimeSpan within)
    {
        Assert.True(process.WaitForExit(within), "the program didn't end:\n" + Output);
        return process.ExitCode;
    }

    public bool HasExited => process.HasExited;

    public int Id => process.Id;

    private string NextScreen(TimeSpan within)
    {
        var until = DateTime.UtcNow + within;
        lock (screens)
        {
            while (screens.Count <= answered)
            {
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || (ended && screens.Count <= answered))
                    throw new Xunit.Sdk.XunitException("no screen came:\n" + Output);
                Monitor.Wait(screens, left < TimeSpan.FromSeconds(1) ? left : TimeSpan.FromSeconds(1));
            }
            return screens[answered++];
        }
    }

    private volatile bool ended;

    private void ReadOutput()
    {
        var current = (StringBuilder?)null;
        for (string? line; (line = process.StandardOutput.ReadLine()) != null;)
        {
            lock (output) output.AppendLine(line);
            if (line.StartsWith("# ")) current = new StringBuilder(line).AppendLine();
            else if (line == "#" && current is not null)
            {
                lock (screens) { screens.Add(current.ToString()); Monitor.PulseAll(screens); }
                current = null;
            }
            else current?.AppendLine(line);
        }
        ended = true;
        lock (screens) Monitor.PulseAll(screens);
    }

    /// <summary>A copy of the program's build output.</summary>
    public static string CopyProgram(string to)
    {
        var from = Path.Combine(Root, "src", "bin", Configuration, "net10.0-windows");
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        return to;
    }

#if DEBUG
    public const string Configuration = "Debug";
#else
    public const string Configuration = "Release";
#endif

    private static string FindRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs")) && Directory.Exists(Path.Combine(dir.FullName, "src")))
                return dir.FullName;
        throw new DirectoryNotFoundException("the project's folder");
    }

    /// <summary>The processes running now, with their command lines.</summary>
    public static IEnumerable<(int Id, string Line)> Processes() => Directory.GetDirectories("/proc")
        .Where(dir => Path.GetFileName(dir).All(char.IsAsciiDigit))
        .Select(dir => { try { return (int.Parse(Path.GetFileName(dir)), File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' ')); } catch (IOException) { return (0, ""); } });

    public void Dispose()
    {
        try { process.StandardInput.Close(); } catch (IOException) { }
        if (!process.WaitForExit(5000)) process.Kill(entireProcessTree: true);
        process.Dispose();
        // What it started from the test's folder (a game still playing, a build) ends with the test.
        var started = Processes().Where(p => p.Line.Contains(folder)).Select(p => p.Id).ToList();
        foreach (var id in started)
            try { Process.GetProcessById(id).Kill(entireProcessTree: true); } catch (Exception e) when (e is ArgumentException or InvalidOperationException) { }
        // One whose launcher has gone stays listed under its name until the system's first process reaps it, and a
        // launcher counts any process named welmelix as the game running: the next test starts once they are gone.
        for (var until = DateTime.UtcNow.AddSeconds(30); started.Any(id => Directory.Exists("/proc/" + id)) && DateTime.UtcNow < until;)
            Thread.Sleep(100);
    }
}
