using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using Welmelix.Updating;

namespace VelleTia;

/// <summary>
/// Sha256 is 64 hex digits in either case, and Size is the exact byte count. ValidateAsset enforces
/// both.
/// </summary>
internal sealed record UpdateAsset(string Name, string Url, string Sha256, long Size);

internal sealed class UpdateException(string message, Exception? inner = null) : Exception(message, inner);

internal static class SelfUpdate
{
    /// <summary>Where the launcher is when it asks.</summary>
    public static string AppFolder => AppContext.BaseDirectory.TrimEnd('\\', '/');

    /// <summary>installed.txt, next to the launcher: whether what the user has is one the setup wrote.</summary>
    public static bool InstalledBySetup => File.Exists(Path.Combine(AppContext.BaseDirectory, "installed.txt"));

    /// <summary>
    /// Empty when installed.txt is missing, unreadable or has no "version=" line.
    /// </summary>
    public static string InstalledVersion => ReadInstalled("version");

    public static string InstalledTag => ReadInstalled("tag");

    /// <summary>
    /// The first line starting with "key=" wins, and the value is trimmed. The key match is
    /// ordinal, so "Version=" does not count.
    /// </summary>
    private static string ReadInstalled(string key)
    {
        try
        {
            foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "installed.txt")))
                if (line.StartsWith(key + "=", StringComparison.Ordinal)) return line[(key.Length + 1)..].Trim();
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        // An empty string stands for "unknown" to callers, never an exception.
        return "";
    }

    /// <summary>
    /// The folder an update is downloaded into — next to the launcher's folder.
    /// </summary>
    public static string DownloadFolder(string? appFolder = null) => (appFolder ?? AppFolder).TrimEnd('\\', '/') + ".download";

    /// <summary>
    /// A handler gets its own client, disposed here. Without one, NetClient chooses the client.
    /// </summary>
    private static async Task FetchAsync(UpdateAsset asset, string part, Action<long, long>? progress,
        CancellationToken cancel, HttpMessageHandler? handler, TimeSpan stall, bool allowLoopbackHttp)
    {
        using HttpClient? own = handler == null ? null : NetClient.Create(handler);
        var operation = new NetOperation("download " + asset.Name);
        using HttpResponseMessage response = await NetClient.GetAsync(asset.Url, operation,
            new NetRequest { Client = own, AnswerTimeout = TimeSpan.FromSeconds(30), AllowPlainHttp = allowLoopbackHttp },
            cancel);
        // Only 200 counts, so a 206 or other 2xx is refused too.
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
            throw new UpdateException($"the server answered {(int)response.StatusCode} {response.ReasonPhrase}");
        // A Content-Length that disagrees with the release fails before any byte is written. A
        // missing length is checked later by counting.
        if (response.Content.Headers.ContentLength is { } length && length != asset.Size)
            throw new UpdateException($"The download is damaged or not the release's file (the server's file is {length} bytes, not {asset.Size}).");
        using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long received = 0;
        await using Stream network = await response.Content.ReadAsStreamAsync(cancel);
        await using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
        {
            byte[] buffer = new byte[128 * 1024];
            while (true)
            {
                // A fresh linked source on every read makes stall a per-read limit, not a
                // whole-download limit. A 30 s stall tolerates a slow but steady transfer.
                using var read = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                read.CancelAfter(stall);
                int n;
                // A cancel caused only by the stall timer becomes a TimeoutException. The caller's
                // own cancel passes through unchanged.
                try { n = await network.ReadAsync(buffer, read.Token); }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                { throw new TimeoutException($"nothing arrived for {stall.TotalSeconds:N0} seconds"); }
                catch (Exception error) when (error is IOException or HttpRequestException)
                { throw NetClient.ReadFailure(error, operation, stalled: false, stall: stall); }
                if (n == 0) break;
                received += n;
                // Checked before hashing or writing, so an oversized answer never writes more than
                // Size bytes to the part file.
                if (received > asset.Size) throw new UpdateException($"The download is damaged or not the release's file (the server sent more than the {asset.Size} bytes of {asset.Name}).");
                sha.AppendData(buffer, 0, n);
                await file.WriteAsync(buffer.AsMemory(0, n), cancel);
                progress?.Invoke(received, asset.Size);
            }
        }
        // A short body is refused before hashing. The part file is left in place for the caller.
        if (received != asset.Size) throw new UpdateException($"the file ended after {received} of {asset.Size} bytes");
        // ToHexString gives upper case, so the comparison below ignores case.
        string hash = Convert.ToHexString(sha.GetHashAndReset());
        if (!hash.Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new UpdateException($"The download is damaged or not the release's file (SHA-256 {hash.ToLowerInvariant()}, expected {asset.Sha256.ToLowerInvariant()}).");
    }

    // A file that is only accepted when it is exactly the asset (size first, so a file of another size
    // costs no hashing).
    private static async Task<bool> IsExactlyAsync(string path, UpdateAsset asset, CancellationToken cancel)
    {
        try
        {
            // A missing file throws FileNotFoundException, an IOException, and so yields false. An
            // access error is not caught.
            if (new FileInfo(path).Length != asset.Size) return false;
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
            byte[] hash = await SHA256.HashDataAsync(stream, cancel);
            return Convert.ToHexString(hash).Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException) { return false; }
    }

    // HTTPS only (or loopback HTTP when allowed), and a plain file name.
    private static void Validate(UpdateAsset asset, bool allowLoopbackHttp)
    {
        // The name, hash and size rules are shared with CopyVerifiedAsync, which has no address to
        // check.
        ValidateAsset(asset);
        if (!Uri.TryCreate(asset.Url, UriKind.Absolute, out var uri)) throw new UpdateException("not an address: " + asset.Url);
        // Plain HTTP passes only when allowed and the host is loopback. Every other scheme is
        // refused.
        if (!(uri.Scheme == Uri.UriSchemeHttps || (allowLoopbackHttp && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            throw new UpdateException("the installer must come from an https address");
    }

    private static void ValidateAsset(UpdateAsset asset)
    {
        // Rejects names that would leave the folder or that Windows would alter, such as a
        // trailing dot or space.
        if (asset.Name.Length == 0 || asset.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || asset.Name is "." or ".." || asset.Name.EndsWith('.') || asset.Name.EndsWith(' '))
            throw new UpdateException("not a plain file name: " + asset.Name);
        // 64 hex digits is a SHA-256 in hex, and either case is accepted.
        if (asset.Sha256.Length != 64 || !asset.Sha256.All(Uri.IsHexDigit))
            throw new UpdateException("the release gives no SHA-256 for the installer");
        if (asset.Size <= 0) throw new UpdateException("the release gives no size for the installer");
    }

    /// <summary>Places an already-downloaded file into the launcher's download folder after verifying its bytes.</summary>
    /// <remarks>
    /// It copies through a .part file, then renames it only after the copied bytes match release.json.
    /// </remarks>
    public static async Task<string> CopyVerifiedAsync(string sourceFile, UpdateAsset asset, string folder, CancellationToken cancel)
    {
        ValidateAsset(asset);
        if (!File.Exists(sourceFile)) throw new UpdateException($"{Path.GetFileName(sourceFile)} is missing from the release source.");
        MakeDownloadFolder(folder);
        // Writing to ".part" first means the final name only ever appears with verified bytes.
        string final = Path.Combine(folder, asset.Name), part = final + ".part";
        try
        {
            File.Copy(sourceFile, part, overwrite: true);
            // A copy that does not match the asset is refused with the same wording as a bad
            // download.
            if (!await IsExactlyAsync(part, asset, cancel))
                throw new UpdateException("The download is damaged or not the release's file (the copy's SHA-256 or size is not what release.json says).");
            // overwrite replaces an earlier verified or stale file of the same name.
            File.Move(part, final, overwrite: true);
            return final;
        }
        catch { TryDelete(part); throw; }
    }

    /// <summary>Downloads the asset into the launcher's download folder, its size and SHA-256 checked; the return is the file.</summary>
    /// <remarks>
    /// Like <see cref="CopyVerifiedAsync"/>, the bytes go to a .part file that takes the final name only once they
    /// match release.json.
    /// </remarks>
    public static async Task<string> DownloadAsync(UpdateAsset asset, string folder, Action<long, long>? progress, bool allowLoopbackHttp, CancellationToken cancel)
    {
        Validate(asset, allowLoopbackHttp);
        MakeDownloadFolder(folder);
        string final = Path.Combine(folder, asset.Name), part = final + ".part";
        try
        {
            await FetchAsync(asset, part, progress, cancel, handler: null, stall: TimeSpan.FromSeconds(30), allowLoopbackHttp);
            File.Move(part, final, overwrite: true);
            return final;
        }
        catch { TryDelete(part); throw; }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>Hands the downloaded installer the arguments it acts on; the return is the started process.</summary>
    /// <remarks>
    /// <paramref name="readyFile"/>, when given, is passed on to the setup as its ready file.
    /// </remarks>
    public static Process HandOver(string setupExe, string? appFolder = null, string? readyFile = null)
    {
        string folder = (appFolder ?? AppFolder).TrimEnd('\\', '/');
        // --wait-pid lets the setup wait for this launcher to exit before it touches its folder.
        var arguments = new List<string>
        {
            "--update",
            "--wait-pid", Environment.ProcessId.ToString(),
            "--dir", folder,
        };
        if (readyFile != null) arguments.AddRange(["--ready-file", readyFile]);
        return StartSetup(setupExe, arguments);
    }

    /// <summary>
    /// Starts the setup with <c>--import-pointer</c> and <paramref name="installJson"/>. Unlike
    /// <see cref="HandOver"/>, the setup is not told to wait for this process.
    /// </summary>
    public static Process MigrateTo(string setupExe, string installJson, string? readyFile = null)
    {
        var arguments = new List<string>
        {
            "--import-pointer", installJson,
        };
        if (readyFile != null) arguments.AddRange(["--ready-file", readyFile]);
        return StartSetup(setupExe, arguments);
    }

    private static Process StartSetup(string setupExe, IEnumerable<string> arguments)
    {
        // The working directory is the setup's own folder. Without UseShellExecute, ArgumentList
        // quotes each argument on its own.
        var info = new ProcessStartInfo(setupExe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(setupExe)! };
        foreach (string argument in arguments) info.ArgumentList.Add(argument);
        // A null from Process.Start becomes an UpdateException, so callers always get a process or
        // an exception.
        return Process.Start(info) ?? throw new UpdateException("Windows would not start the installer");
    }

    /// <summary>The reason the launcher should not offer to update itself; null when the setup can update it.</summary>
    public static string? WhyNotUpdatable(string? appFolder = null)
    {
        string folder = (appFolder ?? AppFolder).TrimEnd('\\', '/');
        try
        {
            // Without installed.txt the setup did not place this copy, so an update is not
            // offered.
            if (!File.Exists(Path.Combine(folder, "installed.txt")))
                return "This launcher was not put in " + folder + " by the setup, so the setup will not replace it.";
            if (FolderSwap.InstallRootInside(folder) is { } install)
                return "Your install (" + install + ") is inside the launcher's folder, and an update would delete it along with the old launcher. Move the install, or the launcher's folder, first.";
            // Only the first 200 foreign entries are collected and five are named. install.json
            // and settings.json are allowed to stay.
            if (FolderSwap.ReadManifest(folder) is { } manifest
                && FolderSwap.ForeignFiles(folder, manifest, ["install.json", "settings.json"], 200) is { Count: > 0 } foreign)
                return "The launcher's folder holds things the setup did not put there (" + string.Join(", ", foreign.Take(5)) + (foreign.Count > 5 ? ", ..." : "") + "), and an update would delete them. Move them out first.";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A folder that cannot be inspected does not block the update.
            return null;
        }
        return null;
    }

    private static void MakeDownloadFolder(string folder)
    {
        Directory.CreateDirectory(folder);
        // The marker lets CleanUp tell this launcher's download folder from another folder of the
        // same name.
        string marker = Path.Combine(folder, ".welmelix-download");
        if (!File.Exists(marker))
            File.WriteAllText(marker, "Installers the launcher downloaded to update itself; the launcher removes this folder.\n");
    }

    /// <summary>
    /// Whether a setup is running right now, judged by its mutex. True when the mutex exists but
    /// cannot be opened to look.
    /// </summary>
    public static bool SetupIsRunning()
    {
        try
        {
            // "Local\\" scopes the mutex to this session, so a setup in another session is not
            // seen.
            if (!Mutex.TryOpenExisting("Local\\WELMELIX-Setup", out Mutex? existing)) return false;
            existing.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException) { return true; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Removes what an earlier update left behind — old versions, and the download folder when it
    /// carries the launcher's marker — but never while a setup is running (then it returns false).
    /// Any failure is swallowed; it cannot fail the launch.
    /// </summary>
    public static bool CleanUp(string? appFolder = null)
    {
        try
        {
            // Cleaning while a setup runs could delete files it is still placing. Returning false
            // asks the caller to try later.
            if (SetupIsRunning()) return false;
            string folder = (appFolder ?? AppFolder).TrimEnd('\\', '/');
            FolderSwap.CleanLeftovers(folder);
            string download = DownloadFolder(folder);
            // The marker is this launcher's; a folder of anyone else's (by that name) is not deleted.
            if (Directory.Exists(download) && File.Exists(Path.Combine(download, ".welmelix-download")))
                FolderSwap.DeleteFolder(download, TimeSpan.Zero);
        }
        catch (Exception)
        {
        }
        // True also when cleaning failed, so retry loops stop. Only a running setup gives false.
        return true;
    }

    /// <summary>
    /// For after an update started: tries <see cref="CleanUp"/> again and again, pausing between tries,
    /// until no setup is running or the attempts are used up.
    /// </summary>
    public static void CleanUpWhenSetupIsDone(string? appFolder = null, int attempts = 100, int seconds = 3)
    {
        // The defaults, 100 tries and 3 s, wait up to about five minutes. This blocks the calling
        // thread, so it belongs off the UI thread.
        for (int i = 0; i < attempts; i++)
        {
            if (CleanUp(appFolder)) return;
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
        }
    }
}
