using System.ComponentModel;
using System.Diagnostics;

namespace VelleTia;

/// <summary>
/// A program the launcher runs in the background: each line it prints goes to its own log file and to the caller,
/// its input is closed at once (it asks nothing), and it can be ended with everything it started.
/// </summary>
internal sealed class LoggedProcess
{
    private readonly Process process;
    private readonly StreamWriter log;
    private readonly Action<string> onLine;

    /// <summary>Starts it; throws Win32Exception, IOException or UnauthorizedAccessException when it can't.</summary>
    public LoggedProcess(ProcessStartInfo info, string logFile, string[] heading, Action<string> onLine)
    {
        this.onLine = onLine;
        info.UseShellExecute = false;
        info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
        Directory.CreateDirectory(Path.GetDirectoryName(logFile)!);
        log = new StreamWriter(logFile, append: true) { AutoFlush = true };
        foreach (var line in heading) log.WriteLine(line);
        process = new Process { StartInfo = info };
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) Line(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) Line(e.Data); };
        try { process.Start(); }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException)
        {
            log.WriteLine("couldn't start: " + ex.Message);
            log.Dispose();
            throw;
        }
        process.StandardInput.Close();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        Completion = Finish();
    }

    /// <summary>The exit code, once the program and its output have ended.</summary>
    public Task<int> Completion { get; }

    public bool StopRequested { get; private set; }

    /// <summary>Ends the program and everything it started.</summary>
    public void Stop()
    {
        StopRequested = true;
        try { process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { } // it has ended already
        catch (Win32Exception) { }
    }

    /// <summary>One line into the log and to the caller.</summary>
    public void Line(string line)
    {
        lock (log)
        {
            try { log.WriteLine(line); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        }
        onLine(line);
    }

    private async Task<int> Finish()
    {
        await process.WaitForExitAsync();
        var code = process.ExitCode;
        lock (log)
        {
            log.WriteLine((StopRequested ? "stopped, exit code " : "exit code ") + code);
            log.Dispose();
        }
        return code;
    }
}
