namespace VelleTia.Setup;

/// <summary>
/// The install folder held by one setup, update or build at a time: install.lock in the root, open with no sharing
/// for as long as this lives. A second holder, in another process or in this one, is refused.
/// </summary>
internal sealed class InstallLock : IDisposable
{
    private readonly FileStream file;

    private InstallLock(FileStream file) => this.file = file;

    /// <summary>Holds <paramref name="installRoot"/>; throws SetupException when something else holds it.</summary>
    public static InstallLock Acquire(string installRoot)
    {
        Directory.CreateDirectory(installRoot);
        var path = Path.Combine(installRoot, "install.lock");
        try
        {
            // The file stays when it is let go: deleting it would let a third holder lock a new file while a
            // second one still waits on the old.
            return new InstallLock(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (IOException e) when (e is not (DirectoryNotFoundException or PathTooLongException))
        {
            throw new SetupException(
                $"Another setup, update or build is working in {installRoot} right now. Wait until it has finished (or close it), then try again.",
                path + ": " + e.Message, e);
        }
    }

    public void Dispose() => file.Dispose();
}
