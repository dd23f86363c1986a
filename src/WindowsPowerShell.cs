using System;
using System.IO;

namespace VelleTia;

/// <summary>
/// Finds the <b>Windows</b> PowerShell host that runs the scripted account actions – the one that lives at
/// <c>System32\WindowsPowerShell\v1.0\powershell.exe</c> under <see cref="Environment.SystemDirectory"/>.
/// <para>
/// When it is not there, the bare name is returned instead. CreateProcess then walks the PATH to find it.
/// </para>
/// <c>Locate(out note)</c> hands back a note in that case, so a caller can tell the user that we improvised.
/// </summary>
internal static class WindowsPowerShell
{
    public const string UsualPlace = @"WindowsPowerShell\v1.0\powershell.exe";
    public const string BareName = "powershell.exe";

    public static string Locate(out string note) => Resolve(Environment.SystemDirectory, out note);

    internal static string Resolve(string systemDirectory, out string note)
    {
        // A blank directory is skipped: Path.Combine throws on null, and an empty one would yield
        // a relative path checked against the working folder.
        var path = string.IsNullOrWhiteSpace(systemDirectory) ? null : Path.Combine(systemDirectory, UsualPlace);
        // The note is null only when an existing full path is returned.
        if (path is not null && File.Exists(path)) { note = null; return path; }

        note = $"Windows PowerShell was not found at its usual place ({path ?? "<the Windows system folder>\\" + UsualPlace}); " +
               $"trying \"{BareName}\" through the PATH instead.";
        return BareName;
    }
}
