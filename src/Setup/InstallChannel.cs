namespace VelleTia.Setup;

/// <summary>
/// What an install follows, "release" or "main", kept in its record (install.json in the install) and in the pointer
/// beside the program (the same record, <see cref="InstallRecord.PointerFile"/>).
/// </summary>
internal static class InstallChannel
{
    /// <summary>Writes <paramref name="record"/> beside the program, where the next start looks for its install.</summary>
    public static void SavePointer(InstallRecord record, string exeDirectory)
        => record.Save(InstallRecord.PointerFile(exeDirectory));

    /// <summary>The channel the install's record keeps; "release" when there is none.</summary>
    public static string Read(string? installRoot)
        => installRoot is not null && InstallRecord.Load(new InstallLayout(installRoot).RecordFile)?.Channel == "main" ? "main" : "release";

    /// <summary>Keeps <paramref name="channel"/> in the install's record and in the pointer; throws SetupException when it can't.</summary>
    public static void Write(string? installRoot, string exeDirectory, string channel)
    {
        if (installRoot is null)
            throw new SetupException("This launcher doesn't belong to an install, so what it follows can't be changed.");
        var file = new InstallLayout(installRoot).RecordFile;
        var record = InstallRecord.Load(file)
            ?? throw new SetupException($"The install's record ({file}) can't be read, so what the launcher follows can't be changed. Run the setup again on that folder.");

        var updated = record with { Channel = channel };
        try
        {
            // The pointer first: when it can't be written the install's record, which Read gives, is left as it was.
            SavePointer(updated, exeDirectory);
            updated.Save(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new SetupException($"What the launcher follows couldn't be saved: {e.Message} Check that you can write to {exeDirectory} and {installRoot}.", e.ToString(), e);
        }
    }
}
