using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace VelleTia.Setup;

/// <summary>Runs a program and hands on what it prints, line by line, as it prints it.</summary>
internal static class ChildProcess
{
    /// <summary>
    /// Runs <paramref name="exe"/> with <paramref name="pathDirectory"/> (when given) first on its PATH, and returns
    /// its exit code. Each line of its output and its errors goes to <paramref name="onLine"/>, a line ending at a
    /// carriage return as well as at a line feed (git's progress lines). Cancelling ends it and everything it started,
    /// then throws OperationCanceledException.
    /// </summary>
    public static async Task<int> RunAsync(string exe, string[] args, string? workingDirectory, string? pathDirectory, Action<string> onLine, CancellationToken ct)
    {
        var info = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true,
        };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        if (workingDirectory is not null) info.WorkingDirectory = workingDirectory;
        PutFirstOnPath(info, pathDirectory);

        using var process = Process.Start(info) ?? throw new Win32Exception(exe + " didn't start");
        var output = ReadLinesAsync(process.StandardOutput, onLine);
        var errors = ReadLinesAsync(process.StandardError, onLine);
        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }

        // Every line is handed on before the exit code is.
        await Task.WhenAll(output, errors);
        return process.ExitCode;
    }

    /// <summary>Puts <paramref name="folder"/>, when given, first on the PATH of the program <paramref name="info"/> starts.</summary>
    public static void PutFirstOnPath(ProcessStartInfo info, string? folder)
    {
        if (folder is not null) info.Environment["PATH"] = folder + Path.PathSeparator + info.Environment["PATH"];
    }

    private static async Task ReadLinesAsync(StreamReader reader, Action<string> onLine)
    {
        var buffer = new char[4096];
        var line = new StringBuilder();
        int read;
        while ((read = await reader.ReadAsync(buffer)) > 0)
        {
            foreach (var c in buffer.AsSpan(0, read))
            {
                if (c is not ('\r' or '\n'))
                {
                    line.Append(c);
                }
                else if (line.Length > 0)
                {
                    onLine(line.ToString());
                    line.Clear();
                }
            }
        }

        if (line.Length > 0) onLine(line.ToString());
    }
}
