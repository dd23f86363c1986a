using System.ComponentModel;
using System.Diagnostics;

namespace VelleTia.Setup;

internal sealed record ProcResult(int ExitCode, string Output, string Error);

/// <summary>Runs a program to its end and keeps what it printed.</summary>
internal static class Proc
{
    /// <summary>Throws TimeoutException, after ending it, when the program takes longer than <paramref name="timeout"/>.</summary>
    public static async Task<ProcResult> RunAsync(string exe, string[] args, TimeSpan timeout)
    {
        var info = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info) ?? throw new Win32Exception(exe + " didn't start");
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        using var limit = new CancellationTokenSource(timeout);
        try
        {
            await process.WaitForExitAsync(limit.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw new TimeoutException($"{Path.GetFileName(exe)} {string.Join(' ', args)} took longer than {timeout.TotalSeconds:0} s");
        }
        return new ProcResult(process.ExitCode, await output, await error);
    }
}
