using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace VelleTia.Setup;

/// <summary>The real final path a handle points at, through every symlink and every drive substitution on the way. Official documentation:
/// <see href="https://learn.microsoft.com/windows/win32/api/fileapi/nf-fileapi-getfinalpathnamebyhandlew"/>.</summary>
internal static class FinalPath
{
    private const uint ShareAll = 0x7, OpenExisting = 3, BackupSemantics = 0x02000000;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder buffer, uint size, uint flags);

    /// <summary>The final path of a path that exists (<c>\\?\</c> stripped), or <c>null</c> if it does not exist.</summary>
    public static string? OfExisting(string path)
    {
        try
        {
            // Access 0 reads attributes only; the backup-semantics flag is what lets CreateFileW
            // open a directory, so without it every folder would come back invalid.
            using var handle = CreateFileW(path, 0, ShareAll, 0, OpenExisting, BackupSemantics, 0);
            if (handle.IsInvalid) return null;
            var buffer = new StringBuilder(512);
            var length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
            // When the buffer is too small, the call returns the size it needs, terminator
            // included, instead of the length, so one larger buffer is tried.
            if (length > buffer.Capacity)
            {
                buffer = new StringBuilder((int)length + 1);
                length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
            }
            // Zero means the call failed, and a size still too large cannot be read in full.
            if (length == 0 || length > buffer.Capacity) return null;
            var result = buffer.ToString();
            // \\?\C:\Games, \\?\UNC\server\share
            if (result.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)) return @"\\" + result[8..];
            if (result.StartsWith(@"\\?\", StringComparison.Ordinal)) return result[4..];
            return result;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or ArgumentException) { return null; }
    }

    /// <summary>The final path of <paramref name="path"/> where it names something and of its deepest existing ancestor where it does not, so the destination folder can be
    /// created under a symlink. <paramref name="path"/> unchanged if nothing on the way exists.</summary>
    public static string Resolve(string path)
    {
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return path; }

        // Missing names are pushed deepest first and a stack enumerates last-pushed first, so they
        // are re-added from the top down. For example, with only `C:\Link` existing, `C:\Link\a\b`
        // gives the final path of `C:\Link` plus `\a\b`.
        var missing = new Stack<string>();
        var probe = full;
        string? resolved = null;
        while (probe is { Length: > 0 })
        {
            resolved = OfExisting(probe);
            if (resolved is not null) break;
            var name = Path.GetFileName(probe.TrimEnd('\\'));
            if (name.Length == 0) return full;                  // `C:\` and drive-root noise; nothing sane to resolve
            missing.Push(name);
            probe = Path.GetDirectoryName(probe.TrimEnd('\\')) ?? "";
        }
        if (resolved is null) return full;
        foreach (var part in missing) resolved = Path.Combine(resolved, part);
        return resolved;
    }
}
