/* ShaderStamp
   Whether the emulator's GPU shaders for this title are already prepared. It compares the
   stamp the last preparing pass wrote under shaders/local with what this start would use:
     • the shader pack to install (welmelix_shader_pack, or the canonical one)
     • an import that was interrupted
     • the storage files the stamp lists, which must still exist at least at their recorded size
     • the graphics api (welmelix_gpu_backend) and the resolution scale
     • the graphics card and its driver
   Everything here reads the same inputs the emulator reads: the command line, the REX_*
   environment variables and the TOML. */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace VelleTia;

internal static partial class ShaderStamp
{
    private const string Title = "545407F8";

    // The storage files under shaders/shareable whose recorded sizes the stamp lists.
    private static readonly string[] StorageFiles =
    [
        "xsh",
        "rtv.d3d12.xpso",
        "rov.d3d12.xpso",
        "fbo.vk.xpso",
        "fsi.vk.xpso",
    ];

    /// <summary>
    /// Holds the stamp's path, write time and size together with the vendor read from it.
    /// </summary>
    private static ((string Path, DateTime Date, long Size), uint)? cachedVendor;

    /// <summary>
    /// A setting by precedence: the command line, then the REX_* environment variable,
    /// then the TOML value.
    /// </summary>
    public static string? Setting(string name, string arguments,
        IReadOnlyDictionary<string, string> toml)
    {
        string? a = GameOptions.Value(arguments, name);
        if (a is not null) return a;
        string? e = Environment.GetEnvironmentVariable($"REX_{name.ToUpperInvariant()}");
        // An empty environment variable is treated as unset. An empty command-line value, though,
        // is returned as is, because only null falls through.
        if (!string.IsNullOrEmpty(e)) return e;
        // The TOML text goes through SettingValues.Parse and is then formatted invariantly, so it
        // compares like the other two sources.
        return toml.TryGetValue(name, out string? v) ? Convert.ToString(SettingValues.Parse(v), CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// Adapter selection from the same settings, with the executable resolved in the
    /// working directory.
    /// </summary>
    public static DisplayDrivers.GpuOptions GpuOptionsFor(string arguments,
        IReadOnlyDictionary<string, string> toml, string workingDirectory)
    {
        string? raw = Setting("d3d12_adapter", arguments, toml);
        int? adapter = int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture,
            out int parsed) ? parsed : null;
        string? prefer = Setting("welmelix_prefer_dedicated_gpu", arguments, toml);
        // An unset or unparseable value counts as true, so only an explicit "false" turns the
        // preference off. For example, "yes" still prefers the dedicated card.
        bool preferDedicated = !bool.TryParse(prefer, out bool choose) || choose;
        string? executable = null;
        try
        {
            executable = Path.GetFullPath(Path.Combine(workingDirectory, "welmelix.exe"));
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException
            or PathTooLongException)
        {
            // not a path: the executable stays unset
        }
        return new(adapter, preferDedicated, executable);
    }

    // A path setting from the command line or the REX_* variable: the empty string means
    // unset, and a relative one is resolved against the working directory.
    private static string? PathSetting(string name, string arguments, string workingDirectory)
    {
        string? v = GameOptions.Value(arguments, name);
        if (string.IsNullOrEmpty(v))
            v = Environment.GetEnvironmentVariable($"REX_{name.ToUpperInvariant()}");
        // An absolute value is kept as it is. Only a relative one takes the working directory as
        // its base.
        return string.IsNullOrEmpty(v) ? null : Path.GetFullPath(v, workingDirectory);
    }

    /// <summary>The storage root, resolved against the working directory.</summary>
    public static string CacheRoot(string arguments, string workingDirectory)
    {
        // cache_root wins over user_data_root. Without either, the root is the "welmelix" folder under
        // Documents, plus "cache".
        string? v = PathSetting("cache_root", arguments, workingDirectory);
        if (v is not null) return v;
        string u = PathSetting("user_data_root", arguments, workingDirectory)
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "welmelix");
        return Path.Combine(u, "cache");
    }

    /// <summary>
    /// The pack to install for this start: the welmelix_shader_pack setting, or the canonical
    /// pack when that is unset.
    /// </summary>
    public static string PackFile(string repo, string arguments, IReadOnlyDictionary<string, string> toml,
        string workingDirectory)
    {
        string? v = Setting("welmelix_shader_pack", arguments, toml);
        // An empty setting counts as unset, and a relative path is resolved against the working
        // directory.
        return string.IsNullOrEmpty(v)
            ? ShaderPrepRun.PackFile(repo)
            : Path.GetFullPath(v, workingDirectory);
    }

    // The stamps may be written while they are read, so the file is opened shared.
    private static string ReadShared(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    private static string? JsonText(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.String
            ? e.GetString()
            : null;

    /// <summary>
    /// Whether this start needs shader work, and why, judged against the stamp the last
    /// preparing pass wrote.
    /// </summary>
    /// <param name="repo">Where the packs are kept.</param>
    /// <param name="workingDirectory">The folder a relative storage root is resolved from.</param>
    /// <param name="arguments">The pass's full argument line.</param>
    /// <param name="toml">The settings read from the configuration file.</param>
    /// <param name="skipPack">A pack hash already known to match the installed storage, or null.</param>
    public static PrepareCheck Check(string repo, string workingDirectory, string arguments,
        IReadOnlyDictionary<string, string> toml, string? skipPack)
    {
        Stopwatch clock = Stopwatch.StartNew();
        string? reason;
        try
        {
            reason = Reason(repo, workingDirectory, arguments, toml, skipPack);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException)
        {
            // a storage path that can't be resolved: say nothing rather than refuse to start
            reason = null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException or FormatException or KeyNotFoundException)
        {
            // A stamp that is missing, half-written or differently shaped can't be judged.
            reason = "the shader storage's record can't be read";
        }
        // The elapsed time is reported even when a read failure was turned into a reason or into
        // null.
        return new(reason, clock.ElapsedMilliseconds);
    }

    /// <summary>
    /// The vendor of the adapter recorded in this title's storage stamp, cached while the
    /// stamp file is unchanged. 0 when nothing readable.
    /// </summary>
    public static uint LastAdapterVendor(string arguments, string workingDirectory)
    {
        try
        {
            string path = Path.Combine(CacheRoot(arguments,
                workingDirectory), "shaders", "local", $"{Title}.stamp.json");
            FileInfo stampFile = new(path);
            if (!stampFile.Exists) return 0;
            (string Path, DateTime Date, long Size) tag = (path, stampFile.LastWriteTimeUtc, stampFile.Length);
            // The cached vendor is reused only while the path, last write time and length are all
            // unchanged. Any rewrite of the stamp forces a fresh read.
            if (cachedVendor is { } hit && hit.Item1.Path == tag.Path
                && hit.Item1.Date == tag.Date && hit.Item1.Size == tag.Size)
                return hit.Item2;
            uint vendor = 0;
            using JsonDocument document = JsonDocument.Parse(ReadShared(path));
            if (document.RootElement.TryGetProperty("storage", out JsonElement storage) && storage.ValueKind == JsonValueKind.Object
                && storage.TryGetProperty("adapter", out JsonElement adapter) && adapter.ValueKind == JsonValueKind.Object
                && adapter.TryGetProperty("vendor", out JsonElement vendorElement) && vendorElement.ValueKind == JsonValueKind.Number)
                vendor = vendorElement.GetUInt32();
            // A stamp without a vendor is cached as 0 too, so it is not parsed again until the
            // file changes.
            cachedVendor = (tag, vendor);
            return vendor;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or ArgumentException
            or NotSupportedException or InvalidOperationException or FormatException)
        {
            // A half-written stamp reads back as nothing this time.
            return 0;
        }
    }

    // The checks, in order; null, or a one-line reason at the first one the installed
    // storage is not known to match.
    private static string? Reason(string repo, string workingDirectory,
        string arguments, IReadOnlyDictionary<string, string> toml, string? skipPack)
    {
        string pack = PackFile(repo, arguments, toml, workingDirectory);
        // Without a pack file there is nothing to install, so no work is reported even when the
        // stamp is missing.
        if (!File.Exists(pack)) return null;
        string? want = PackHash(pack);
        // A caller that already knows this pack matches the installed storage skips every later
        // check. When the hash can't be computed, this never matches.
        if (want is not null && want == skipPack) return null;
        string root = CacheRoot(arguments, workingDirectory);
        string local = Path.Combine(root, "shaders", "local");
        string share = Path.Combine(root, "shaders", "shareable");
        // An import marker still in a merging or rebuilding phase means the last pass ended
        // before the import finished.
        string markerFile = Path.Combine(local, Title + ".import");
        if (File.Exists(markerFile))
        {
            string marker = ReadShared(markerFile);
            // Lines are trimmed so that CRLF endings and stray spaces still match the phase names.
            // Any other phase counts as finished.
            if (marker.Split('\n').Any(l => l.Trim() is "phase merged" or "phase rebuild"))
                return "the last start ended while shaders were being added";
        }
        string stamp = Path.Combine(local, Title + ".stamp.json");
        // A missing stamp is checked only after the import marker, so an interrupted import is
        // reported first.
        if (!File.Exists(stamp)) return "shaders haven't been prepared yet";
        using JsonDocument document = JsonDocument.Parse(ReadShared(stamp));
        var stampRoot = document.RootElement;
        string? recorded = JsonText(stampRoot, "pack");
        // A changed pack counts when automatic pack handling is on, or when the stamp
        // recorded the pack import as "on".
        bool auto = !bool.TryParse(Setting("welmelix_shader_pack_auto", arguments, toml), out bool preferAuto) || preferAuto;
        // A null hash means the pack can't be compared, so the pack check is skipped and the
        // remaining checks still run.
        if (want is not null && recorded != want && (auto || JsonText(stampRoot, "pack_import") == "on"))
            return "the shader pack changed";
        if (stampRoot.TryGetProperty("files", out JsonElement files) && files.ValueKind == JsonValueKind.Object)
            foreach (var entry in files.EnumerateObject())
                if (Array.Exists(StorageFiles, (t) => t == entry.Name))
                {
                    FileInfo file = new(Path.Combine(share, $"{Title}.{entry.Name}"));
                    // A listed file without a "size" throws KeyNotFoundException here, and Check
                    // reports that as an unreadable record.
                    long recordedSize = entry.Value.GetProperty("size").GetInt64();
                    if (!file.Exists) return "the shader cache was deleted";
                    // A file that grew since the stamp is still valid. Only a shorter one counts
                    // as reset, e.g. recorded 4096 bytes and now 0 bytes.
                    if (file.Length < recordedSize) return "the shader cache was reset";
                }
        // A stamp without a storage object has nothing to compare for the api, resolution or
        // adapter, so it is treated as matching.
        if (!stampRoot.TryGetProperty("storage", out JsonElement s) || s.ValueKind != JsonValueKind.Object) return null;
        if (stampRoot.TryGetProperty("settings", out JsonElement recordedSettings) && recordedSettings.ValueKind == JsonValueKind.Object)
        {
            // An unset backend on either side counts as "any", and case and surrounding spaces are
            // ignored.
            string mode = (Setting("welmelix_gpu_backend", arguments, toml) ?? "any").Trim().ToLowerInvariant();
            string recordedMode = (JsonText(recordedSettings, "welmelix_gpu_backend") ?? "any").Trim().ToLowerInvariant();
            // A pass recorded with "any" that settled on the api now requested is no change.
            bool reverified = recordedMode == "any" && mode == JsonText(s, "api")?.ToLowerInvariant();
            if (mode != recordedMode && !reverified) return "the graphics API changed";
            // With "any" on both sides, the api the automatic choice would pick now must be
            // the one recorded.
            if (mode == "any" && recordedMode == "any" && JsonText(s, "api")?.ToLowerInvariant() is { } recordedApi)
            {
                string? automatic = DisplayDrivers.AutomaticApi(GpuOptionsFor(arguments, toml, workingDirectory));
                // When no automatic choice can be made now, the recorded api is kept rather than
                // reported as changed.
                if (automatic is not null && automatic != recordedApi)
                    return "the graphics API changed";
            }
            // An unset scale on either side counts as "1".
            string scale = (Setting("resolution_scale", arguments, toml) ?? "1").Trim();
            string recordedScale = (JsonText(recordedSettings, "resolution_scale") ?? "1").Trim();
            // Compared as integers when both parse, otherwise as text.
            bool sameScale = int.TryParse(scale, NumberStyles.Integer, CultureInfo.InvariantCulture, out int w)
                && int.TryParse(recordedScale, NumberStyles.Integer, CultureInfo.InvariantCulture, out int r)
                ? w == r : scale == recordedScale;
            if (!sameScale) return "the resolution changed";
        }
        if (s.TryGetProperty("adapter", out JsonElement adapter) && adapter.TryGetProperty("vendor", out JsonElement vendor)
            && adapter.TryGetProperty("device", out JsonElement device))
        {
            uint v = vendor.GetUInt32(), d = device.GetUInt32();
            List<DisplayDrivers.Adapter> present = DisplayDrivers.List();
            // With no adapters listed, the card and driver can't be judged, so they are not
            // reported as changed.
            if (present.Count > 0)
            {
                DisplayDrivers.Adapter? match = present.FirstOrDefault(a => a.Vendor == v && a.Device == d);
                if (match is null) return "the graphics card changed";
                if (stampRoot.TryGetProperty("display_drivers", out JsonElement drivers) && drivers.ValueKind == JsonValueKind.Array &&
                    drivers.EnumerateArray().FirstOrDefault(e => e.GetProperty("vendor").GetUInt32() == v
                        && e.GetProperty("device").GetUInt32() == d) is { ValueKind: JsonValueKind.Object } recordedDriver
                    && recordedDriver.GetProperty("driver").GetString() != match.Driver)
                    return "the graphics driver was updated";
            }
        }
        return null;
    }
}
