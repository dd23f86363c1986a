/*
 * Tests BuildRun by writing a small PowerShell script into a temporary launcher folder and running
 * it through the stub powershell.exe, which is put first on PATH. The script prints its switches,
 * working folder and PATH. In fail mode it then writes to stderr and exits with 3; otherwise it
 * starts a long-sleeping child and sleeps itself. Each test collects the run's output lines in a
 * concurrent queue, because the line callback may be called off the test thread. It then checks
 * the exit code, the flags the run reports and the log file.
 */
using System.Collections.Concurrent;

namespace VelleTia.Tests;

/// <summary>BuildRun running a small build-game.ps1 of the test's own through stubs/bin/powershell.exe.</summary>
public class BuildRunTests
{
    /// <summary>
    /// Fail mode exits before any child is started. Otherwise the script prints the child's process
    /// id so the stop test can find that process, and sleeps 300 seconds so that only a stop ends
    /// it.
    /// </summary>
    private const string Script = """
        param([switch]$ResetSdk, [switch]$Update, [string]$Mode)
        Write-Output "==> Checking"
        Write-Output "ResetSdk=$ResetSdk Update=$Update in $(Split-Path -Leaf (Get-Location))"
        Write-Output "PATH $env:PATH"
        if ($Mode -eq 'fail') { [Console]::Error.WriteLine('compiler said no'); exit 3 }
        $child = Start-Process -FilePath sleep -ArgumentList 300 -PassThru
        Write-Output "child $($child.Id)"
        Start-Sleep 300
        """;

    /// <summary>
    /// The script goes in as build-game.ps1 under a launcher subfolder. The failing test expects
    /// the leaf name "launcher" as the script's working folder, so the run starts the script inside
    /// this folder.
    /// </summary>
    private static string Launcher(TempFolder temp)
    {
        var launcher = temp.Sub("launcher");
        File.WriteAllText(Path.Combine(launcher, "build-game.ps1"), Script);
        return launcher;
    }

    private static readonly string PowerShellFolder = Path.Combine(ProgramRun.Root, "stubs", "bin");

    private static void PowerShellFirstOnPath()
    {
        var bin = PowerShellFolder;
        // The lock and the StartsWith check keep repeated or concurrent calls from prepending the
        // stub folder more than once. The change to PATH lasts for the rest of the test process.
        lock (typeof(BuildRunTests))
            if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(bin))
                Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    [Fact]
    public async Task A_failing_build_reaches_the_caller_and_its_log_file()
    {
        PowerShellFirstOnPath();
        using var temp = new TempFolder();
        var logs = Path.Combine(temp.Path, "logs");
        var git = temp.Sub("mingit", "cmd");
        var lines = new ConcurrentQueue<string>();

        // The -Mode fail arguments are passed through to the script, and the git folder is
        // expected to end up in front of the PATH the script sees.
        var run = new BuildRun(BuildKind.ResetSdk, lines.Enqueue, new(Launcher(temp), logs, ["-Mode", "fail"], git, false));

        Assert.Equal(3, await run.Completion.WaitAsync(TimeSpan.FromMinutes(2)));
        Assert.False(run.StopRequested);
        Assert.False(run.IsUpdate);
        Assert.Contains("==> Checking", lines);
        Assert.Contains("ResetSdk=True Update=False in launcher", lines);
        // MinGit comes before the PATH the program has (whatever pwsh puts first of its own).
        Assert.Contains(lines, line => line.StartsWith("PATH ") && line.Contains(git + Path.PathSeparator + PowerShellFolder));
        Assert.Contains("compiler said no", lines);
        // The log goes into the logs folder handed to the run, and every line given to the
        // callback must also appear in it.
        Assert.Equal(logs, Path.GetDirectoryName(run.LogFile));
        var logged = File.ReadAllText(run.LogFile);
        Assert.All(lines, line => Assert.Contains(line, logged));
    }

    [Fact]
    public async Task Stop_ends_the_script_and_what_it_started()
    {
        PowerShellFirstOnPath();
        using var temp = new TempFolder();
        var lines = new ConcurrentQueue<string>();
        var child = new TaskCompletionSource<int>();

        var run = new BuildRun(BuildKind.Update, line =>
        {
            lines.Enqueue(line);
            // line[6..] skips the six characters of "child " and leaves the process id.
            if (line.StartsWith("child ")) child.TrySetResult(int.Parse(line[6..]));
        }, new(Launcher(temp), Path.Combine(temp.Path, "logs"), [], null, false));
        var pid = await child.Task.WaitAsync(TimeSpan.FromMinutes(2));
        run.Stop();

        // The child holds the script's output open: the run ends only once it has been ended too.
        await run.Completion.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(run.StopRequested);
        Assert.True(run.IsUpdate);
        Assert.Contains(lines, line => line.StartsWith("ResetSdk=False Update=True"));
        // On Linux a process whose /proc entry is gone, or whose state is Z (zombie), has ended;
        // any other state means the child outlived the stop.
        Assert.True(!File.Exists($"/proc/{pid}/stat") || File.ReadAllText($"/proc/{pid}/stat").Contains(") Z "), "the script's child still runs");
    }
}
