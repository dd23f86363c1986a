// Stands in for welmelix.exe, the recompiled game, which can't run here. It does the two things the launcher starts
// it for:
// - play: it shows as the process "welmelix" and stays up until it is ended, or for --standin_quit_after=SECONDS.
// - the shader pass (--prepare_shaders, and --retry_shader_pack when the player asked for it): it adds the shader pack
//   to the shader storage under the cache root, compiles a pipeline for each 64-byte record of it, writes the stamp
//   the launcher's ShaderStamp reads (shaders/local/545407F8.stamp.json), says how it goes in the lines ShaderPrepRun
//   reads ("prep progress DONE TOTAL STEP", "prep pipelines N", "prep import-disabled", "prep error TEXT"), and exits
//   with 0 (prepared), 1 (failed for good) or 2 (failed this time).
// Settings come from the command line (--name=value or --name value), the REX_NAME variables, then welmelix.toml in
// the working directory, as the game reads them. For tests, WELMELIX_STANDIN_SHADERS=fail|transient|slow makes the
// pass fail for good, fail this time, or take its time (5 s adding the pack, half a second per progress line).
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using StandIn.Game;

const string Title = "545407F8";
Native.NameSelf("welmelix");
var settings = new Settings(args);

if (!args.Contains("--prepare_shaders"))
{
    if (int.TryParse(settings.Value("standin_quit_after"), out var seconds)) Thread.Sleep(TimeSpan.FromSeconds(seconds));
    else Thread.Sleep(Timeout.Infinite);
    return 0;
}

var mode = Environment.GetEnvironmentVariable("WELMELIX_STANDIN_SHADERS");
var slow = mode == "slow";
var cwd = Environment.CurrentDirectory;
var backend = settings.Value("welmelix_gpu_backend");
var scale = settings.Value("resolution_scale");

// Documents is made when it isn't there (Windows always has one; the launcher finds the storage only in one that exists).
var root = settings.Path("cache_root") ?? Path.Combine(settings.Path("user_data_root")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create), "welmelix"), "cache");
var packSetting = settings.Value("welmelix_shader_pack");
var pack = string.IsNullOrEmpty(packSetting)
    ? Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "shaderpack", Title + ".shaderpack"))
    : Path.GetFullPath(packSetting, cwd);
if (!File.Exists(pack)) return Fail(1, "there is no shader pack at " + pack);

var local = Directory.CreateDirectory(Path.Combine(root, "shaders", "local")).FullName;
var share = Directory.CreateDirectory(Path.Combine(root, "shaders", "shareable")).FullName;

// The import marker counts the starts that ended while the pack was being added; after two the pack is left out,
// unless the player asked to try again.
var marker = Path.Combine(local, Title + ".import");
var tries = 0;
if (File.Exists(marker))
{
    var lines = File.ReadAllLines(marker).Select(l => l.Trim()).ToList();
    _ = int.TryParse(lines.FirstOrDefault(l => l.StartsWith("tries "))?[6..], out tries);
    if (lines.Any(l => l is "phase merged" or "phase rebuild")) tries++;
}
var import = args.Contains("--retry_shader_pack") || tries < 2;
var xsh = Path.Combine(share, Title + ".xsh");
if (import)
{
    File.WriteAllText(marker, $"phase merged\ntries {tries}\n");
    Say("progress 0 0 Adding the shader pack");
    if (slow) Thread.Sleep(5000);
    File.Copy(pack, xsh, true);
    File.WriteAllText(marker, "phase done\n");
}
else
{
    Say("import-disabled");
    File.WriteAllText(marker, $"phase off\ntries {tries}\n");
}

if (mode == "fail") return Fail(1, "the shader pack doesn't fit this version of the game");
if (mode == "transient") return Fail(2, "the graphics device was lost");

// A pipeline for each record of the storage, compiled for the api and scale this start uses.
var api = backend?.Trim().ToLowerInvariant() == "vulkan" ? "vulkan" : "d3d12";
var pipelinesName = (api == "vulkan" ? "fbo.vk" : "rtv.d3d12") + ".xpso";
var records = File.Exists(xsh) ? File.ReadAllBytes(xsh).Chunk(64).ToList() : [];
using (var pipelines = File.Create(Path.Combine(share, Title + "." + pipelinesName)))
{
    var every = Math.Max(1, records.Count / 20);
    for (var i = 1; i <= records.Count; i++)
    {
        pipelines.Write(SHA256.HashData([.. records[i - 1], .. System.Text.Encoding.UTF8.GetBytes(api + scale)]));
        if (i % every != 0 && i != records.Count) continue;
        Say($"progress {i} {records.Count} Compiling pipelines");
        if (slow) Thread.Sleep(500);
    }
}

var files = new Dictionary<string, object>();
foreach (var name in new[] { "xsh", pipelinesName })
    if (new FileInfo(Path.Combine(share, Title + "." + name)) is { Exists: true } file)
        files[name] = new { size = file.Length };
var recorded = new Dictionary<string, string>();
if (backend is not null) recorded["welmelix_gpu_backend"] = backend;
if (scale is not null) recorded["resolution_scale"] = scale;
string hash;
using (var stream = File.OpenRead(pack)) hash = Convert.ToHexStringLower(SHA256.HashData(stream));
var stamp = Path.Combine(local, Title + ".stamp.json");
File.WriteAllText(stamp + ".tmp", JsonSerializer.Serialize(new
{
    pack = hash,
    pack_import = import ? "on" : "off",
    settings = recorded,
    storage = new { api },
    files,
}, new JsonSerializerOptions { WriteIndented = true }));
File.Move(stamp + ".tmp", stamp, true);
Say($"pipelines {records.Count}");
return 0;

static void Say(string line) => Console.WriteLine("prep " + line);

static int Fail(int code, string error)
{
    Say("error " + error);
    return code;
}

namespace StandIn.Game
{
    /// <summary>The game's settings: the command line, then REX_NAME, then welmelix.toml in the working directory.</summary>
    internal sealed class Settings(string[] args)
    {
        private readonly Dictionary<string, string> toml = ReadToml(System.IO.Path.Combine(Environment.CurrentDirectory, "welmelix.toml"));

        public string? Value(string name)
        {
            var value = FromArgs(name);
            if (value is not null) return value;
            var variable = Environment.GetEnvironmentVariable("REX_" + name.ToUpperInvariant());
            return !string.IsNullOrEmpty(variable) ? variable : toml.GetValueOrDefault(name);
        }

        /// <summary>A folder from the command line or REX_NAME (empty is unset), resolved against the working directory.</summary>
        public string? Path(string name)
        {
            var value = FromArgs(name);
            if (string.IsNullOrEmpty(value)) value = Environment.GetEnvironmentVariable("REX_" + name.ToUpperInvariant());
            return string.IsNullOrEmpty(value) ? null : System.IO.Path.GetFullPath(value, Environment.CurrentDirectory);
        }

        // The last --name=value, --name value, --name (true) or --no-name (false).
        private string? FromArgs(string name)
        {
            string? found = null;
            for (var i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--")) continue;
                var token = args[i][2..];
                var equals = token.IndexOf('=');
                var key = equals >= 0 ? token[..equals] : token;
                var negated = key.StartsWith("no-");
                if ((negated ? key[3..] : key) != name) continue;
                found = equals >= 0 ? token[(equals + 1)..]
                    : i + 1 < args.Length && !args[i + 1].StartsWith('-') ? args[++i]
                    : negated ? "false" : "true";
            }
            return found;
        }

        private static Dictionary<string, string> ReadToml(string file)
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(file)) return values;
            foreach (var raw in File.ReadAllLines(file))
            {
                var line = raw.Trim();
                var equals = line.IndexOf('=');
                if (line.StartsWith('#') || line.StartsWith('[') || equals < 0) continue;
                var value = line[(equals + 1)..].Trim();
                value = value.StartsWith('"') ? value[1..].Split('"')[0] : value.Split('#')[0].Trim();
                values[line[..equals].Trim()] = value;
            }
            return values;
        }
    }

    internal static class Native
    {
        private const int PR_SET_NAME = 15;

        [DllImport("libc", SetLastError = true)]
        private static extern int prctl(int option, byte[] name, nint arg3, nint arg4, nint arg5);

        /// <summary>
        /// On Windows the game's process is named after welmelix.exe without the extension; here the process names itself
        /// so. .NET's Process takes the name of argv[0]'s file when it starts with the kernel's name, so the ".exe" at the
        /// end of argv[0] is blanked in place too (through /proc/self/mem, from where /proc/self/stat says argv starts).
        /// </summary>
        public static void NameSelf(string name)
        {
            if (!OperatingSystem.IsLinux()) return;
            prctl(PR_SET_NAME, [.. System.Text.Encoding.ASCII.GetBytes(name), 0], 0, 0, 0);
            var stat = File.ReadAllText("/proc/self/stat");
            var argStart = long.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[45]);
            var cmdline = File.ReadAllBytes("/proc/self/cmdline");
            var argv0 = System.Text.Encoding.UTF8.GetString(cmdline, 0, Array.IndexOf(cmdline, (byte)0));
            if (!argv0.EndsWith(".exe")) return;
            using var memory = File.OpenHandle("/proc/self/mem", FileMode.Open, FileAccess.Write);
            RandomAccess.Write(memory, new byte[4], argStart + System.Text.Encoding.UTF8.GetByteCount(argv0) - 4);
        }
    }
}
