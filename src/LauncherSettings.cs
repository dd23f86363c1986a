/*
 * Holds the launcher's saved preferences and moves them to and from the settings file as JSON,
 * using the SettingsJson type info. Load reads the file and passes the record to SettingsMigration
 * together with the build directory and GameSettings.GameIsRunning. Save writes the current record
 * to a temporary file and then moves it over the settings file.
 */
namespace VelleTia;

using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed record LauncherSettings
{
    // These keys are written only while they hold a value.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? Display         { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? Resolution      { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? Fps             { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? FpsList         { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? Intro           { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? Prompts         { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? AntiAliasing    { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? GraphicsApi     { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? HudRate         { get; init; }

    /// <summary>
    /// These properties are written even at their default values; when a key is missing from the
    /// file, the initializer value stays.
    /// </summary>
    public bool   SettingsInGameFile { get; init; }
    public string ExtraArguments     { get; set; } = "";
    public bool   CheckForUpdates    { get; set; } = true;
    public bool   CloseOnLaunch      { get; set; } = true;
    public bool   AutoPlay           { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ShaderPrepSkipPack { get; init; }

    public static LauncherSettings Load()
    {
        LauncherSettings persisted;

        // Only I/O, access and JSON errors are caught here; any other exception reaches the
        // caller.
        try
        {
            // A missing file and a file that holds JSON null both give a default record.
            persisted = File.Exists(Paths.SettingsFile)
                ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(Paths.SettingsFile), SettingsJson.Default.LauncherSettings) ?? new()
                : new();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // The unreadable file is set aside, replacing any earlier copy; if the copy fails,
            // loading still goes on.
            try { File.Copy(Paths.SettingsFile, Paths.SettingsFile + ".unreadable", overwrite: true); } catch (Exception inner) when (inner is IOException or UnauthorizedAccessException) { }

            // This path skips SettingsMigration.Run and passes a new default record to Retire
            // instead.
            return SettingsMigration.Retire(new());
        }

        return SettingsMigration.Run(persisted, Paths.BuildDir, GameSettings.GameIsRunning);
    }

    public void Save()
    {
        // The process id keeps the temporary name apart from other launcher instances.
        var temporary = $"{Paths.SettingsFile}.{Environment.ProcessId}.tmp";

        try
        {
            // FileShare.None stops other processes from opening the temporary file while it is
            // being written.
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this, SettingsJson.Default.LauncherSettings)));
                // The data is flushed to disk before the move, so the file that takes the settings
                // name holds all of its content.
                stream.Flush(flushToDisk: true);
            }

            // The settings file is replaced only after the new content is complete.
            File.Move(temporary, Paths.SettingsFile, overwrite: true);
        }
        catch
        {
            // On failure the temporary file is removed and the original exception is rethrown; an
            // I/O error while deleting is ignored.
            try { File.Delete(temporary); } catch (IOException) { }
            throw;
        }
    }
}
