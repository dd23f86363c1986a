using System;
using System.Collections.Generic;
using System.IO;

namespace VelleTia;

// Moves the options chosen under the old launcher scheme into the game's own
// settings file, keeping a backup of that file.
internal static partial class SettingsMigration {
    // Old welmelix.toml arrays the values below index into.
    private static readonly object?[] OldDisplay = [null, true, false];
    private static readonly object?[] OldResolution = [1L, 2L, 3L];
    private static readonly object?[] OldFps =
        [null, 30L, 40L, 45L, 50L, 60L, 120L, 0L];
    private static readonly object?[] OldFpsList0 = [null, 30L, 60L, 120L, 0L];
    private static readonly object?[] OldIntro = [null, "normal", "fast", "skip"];
    private static readonly object?[] OldPrompts = [null, "auto", "xbox", "playstation"];
    private static readonly object?[] OldAntiAliasing = [null, "msaa", "off"];
    private static readonly object?[] OldGraphicsApi = [null, "d3d12", "vulkan"];
    private static readonly object?[] OldHudRate = [30L, 60L, 120L, 0L];

    private const string HudRateKey = "welmelix_ui_hud_rate";
    public const string BackupName = "welmelix.toml.before-launcher-settings";

    // key -> value for each old choice that maps to a setting.
    public static Dictionary<string, object> ForcedValues(LauncherSettings s)
    {
        var values = new Dictionary<string, object>(StringComparer.Ordinal);
        // Without any old choice the result is empty, which Run treats as nothing to move.
        if (!HasOldChoices(s)) return values;
        Add(GameSettings.Display.Key, OldDisplay, s.Display ?? 0);
        Add(GameSettings.Resolution.Key, OldResolution, s.Resolution ?? 0);
        // The old frame-rate index reads a different array depending on FpsList: with FpsList
        // unset or 0, index 2 gives 60, otherwise 40.
        Add(GameSettings.FrameRate.Key, (s.FpsList ?? 0) >= 1 ? OldFps : OldFpsList0, s.Fps ?? 0);
        // A forced frame rate turns vsync off.
        if (values.ContainsKey(GameSettings.FrameRate.Key)) values["vsync"] = false;
        Add(GameSettings.Intro.Key, OldIntro, s.Intro ?? 0);
        Add(GameSettings.Prompts.Key, OldPrompts, s.Prompts ?? 0);
        Add(GameSettings.AntiAliasing.Key, OldAntiAliasing, s.AntiAliasing ?? 0);
        Add(GameSettings.GraphicsApi.Key, OldGraphicsApi, s.GraphicsApi ?? 0);
        Add(HudRateKey, OldHudRate, s.HudRate ?? 0);
        return values;

        void Add(string key, object?[] old, int index)
        {
            // Out-of-range indexes and null entries add nothing, so index 0 usually means "not
            // chosen"; OldResolution and OldHudRate have no null, so their index 0 forces a value.
            if (index >= 0 && index < old.Length && old[index] is { } v) values[key] = v;
        }
    }

    private static bool HasOldChoices(LauncherSettings s) =>
        s.Display != null || s.Resolution != null || s.Fps != null || s.FpsList != null || s.Intro != null
        || s.Prompts != null || s.AntiAliasing != null || s.GraphicsApi != null || s.HudRate != null;

    // Old values are cleared and the settings are marked as moved.
    public static LauncherSettings Retire(LauncherSettings s) => s with
    {
        SettingsInGameFile = true,
        Display = null, Resolution = null, Fps = null, FpsList = null,
        Intro = null, Prompts = null, AntiAliasing = null, GraphicsApi = null,
        HudRate = null,
    };

    public static LauncherSettings Run(LauncherSettings s, string buildDir, Func<bool> gameRunning)
    {
        // Already moved settings pass through untouched, so calling Run repeatedly is harmless.
        if (s.SettingsInGameFile) return s;
        var values = ForcedValues(s);
        var backup = Path.Combine(buildDir, BackupName);
        // Nothing old-scheme was chosen, or the backup already exists.
        if (values.Count == 0 || File.Exists(backup)) return Retire(s);
        // Returning the input unchanged, not retired, leaves the migration pending so it runs
        // again on a later launch once the game has closed.
        if (gameRunning()) return s;
        var settings = GameSettingsFile.PathIn(buildDir);
        try
        {
            Directory.CreateDirectory(buildDir);
            // Back up the current settings file, or an empty one if there is none.
            if (File.Exists(settings)) File.Copy(settings, backup);
            else File.WriteAllBytes(backup, []);
            try
            {
                GameSettingsFile.Set(settings, values);
            }
            catch
            {
                // Removing the backup on a failed write keeps a later run from seeing it and
                // retiring the old choices unapplied.
                File.Delete(backup);
                throw;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // IO and access failures leave the old choices in place for another try; any other
            // exception propagates.
            return s;
        }
        return Retire(s);
    }
}
