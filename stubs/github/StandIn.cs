// Stand-in for GitHub (see StandIn.cs): it writes and serves the game's releases, repository and disc images.
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace StandInGitHub;

/// <summary>
/// Stand-in for GitHub: writes the game's releases, its repository and a game dump into a folder, and serves that
/// folder on 127.0.0.1 as GitHub lays it out.
/// </summary>
public static class StandIn
{
    public const string Repository = "GalviRo/welmelix-recomp";
    public const string FirstTag = "v1.0.0";
    public const string SecondTag = "v1.1.0";

    /// <summary>The bare repository that is served, inside DIR.</summary>
    internal const string BareName = "welmelix-recomp.git";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Writes, once, the first release, the game's repository, the game dump and its disc images into
    /// <paramref name="dir"/>; a folder written already is left as it is. <paramref name="gameBin"/> holds the built
    /// stand-in game, <paramref name="installer"/> (when given) is published as the setup's installer.
    /// </summary>
    public static void Write(string dir, string gameBin, string? installer = null)
    {
        dir = Path.GetFullPath(dir);
        if (File.Exists(StateFile(dir))) return;
        Directory.CreateDirectory(dir);

        GameDump.Write(dir);
        WriteCertificate(dir);

        var work = Path.Combine(dir, "work");
        Git(dir, "init", "-q", "-b", "main", work);
        Git(dir, "init", "-q", "--bare", "-b", "main", Path.Combine(dir, BareName));
        // Pushes go to the bare repository inside DIR by its path, with no network or credentials,
        // unlike a remote on GitHub.
        Git(work, "remote", "add", "origin", Path.Combine(dir, BareName));
        WriteText(work, "README.md", "# welmelix-recomp\n\nThe recompiled game's repository: the launcher's sources and build scripts, the SDK's patches and the shader pack.\n");
        WriteText(work, ".gitignore", "/out/\n/game/\nlauncher/app/\nlauncher/logs/\nlauncher/settings.json\nlauncher/built-commit.txt\nlauncher/build-options.json\n/third_party/\n");
        WriteText(work, "launcher/src/Launcher.cs", LauncherSource(1));
        foreach (var script in new[] { "launcher/build-game.ps1", "launcher/update-launcher.ps1" })
        {
            using var resource = typeof(StandIn).Assembly.GetManifestResourceStream("repo/" + script)!;
            using var file = File.Create(Path.Combine(work, script));
            resource.CopyTo(file);
        }
        Directory.CreateDirectory(Path.Combine(work, "shaderpack"));
        File.WriteAllBytes(Path.Combine(work, "shaderpack", GameDump.TitleId + ".shaderpack"), GameDump.Bytes(8 * 1024, 7));
        WriteText(work, "patches/0001-sdk.patch", "From: Stand-in\nSubject: [PATCH] Build the SDK with llvm-mingw\n\n--- a/CMakeLists.txt\n+++ b/CMakeLists.txt\n@@ -1,2 +1,3 @@\n cmake_minimum_required(VERSION 3.25)\n project(rexglue)\n+set(REX_TOOLCHAIN mingw)\n");
        // File.Copy keeps the files' modes, so the game stays executable in git.
        foreach (var file in Directory.EnumerateFiles(gameBin, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(work, "standin", "game", Path.GetRelativePath(gameBin, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to);
        }
        var commit = Commit(work, "The launcher, the build scripts, the SDK's patches and the shader pack", FirstTag);
        WriteRelease(dir, new State(FreePort(), FreePort(), FirstTag), commit, "2.47.1", "3f9c21ab5e07d4c8a1b26e93f0d75c4a8be1d602", "20250114", installer);
    }

    /// <summary>
    /// The second release: a new tag on a later commit of main, with a changed mingit tool, a new SDK bundle and a
    /// newer launcher; it becomes the latest.
    /// </summary>
    public static void Publish(string dir)
    {
        dir = Path.GetFullPath(dir);
        var state = State.Load(dir);
        if (Directory.Exists(Path.Combine(dir, "releases", SecondTag))) return;

        var work = Path.Combine(dir, "work");
        WriteText(work, "launcher/src/Launcher.cs", LauncherSource(2));
        File.AppendAllText(Path.Combine(work, "README.md"), "\nRelease " + SecondTag + ": a newer launcher, MinGit 2.48.1 and a new SDK.\n");
        var commit = Commit(work, "Prepare release " + SecondTag, SecondTag);
        var installer = Path.Combine(dir, "releases", FirstTag, InstallerName);
        WriteRelease(dir, state with { Latest = SecondTag }, commit, "2.48.1", "8d41e07cb3a95f26d1c0e4b7a3928f5c61de0b47", "20250305",
            File.Exists(installer) ? installer : null);
    }

    /// <summary>One more commit on main, beyond the releases: it changes the SDK's patches or the launcher's sources when asked.</summary>
    public static void Push(string dir, bool patches = false, bool launcher = false)
    {
        dir = Path.GetFullPath(dir);
        State.Load(dir);
        var work = Path.Combine(dir, "work");
        var n = int.Parse(Git(work, "rev-list", "--count", "HEAD")) + 1;
        File.AppendAllText(Path.Combine(work, "README.md"), $"\nChange {n} on main.\n");
        if (patches) File.AppendAllText(Path.Combine(work, "patches", "0001-sdk.patch"), $"+set(REX_CHANGE {n})\n");
        if (launcher) WriteText(work, "launcher/src/Launcher.cs", LauncherSource(n));
        Commit(work, $"Change {n}" + (patches ? ": the SDK's patches" : "") + (launcher ? ": the launcher" : ""), null);
    }

    /// <summary>Serves <paramref name="dir"/> until disposed; with <paramref name="failDirect"/> the direct release.json address answers that status.</summary>
    public static Served Serve(string dir, int? failDirect = null) => new(Path.GetFullPath(dir), failDirect);

    internal const string InstallerName = "welmelix-setup.exe";

    internal static string StateFile(string dir) => Path.Combine(dir, "standin.json");

    /// <summary>The ports chosen at write time and the latest release's tag, in DIR/standin.json.</summary>
    internal sealed record State(int WebPort, int HttpsPort, string Latest)
    {
        public static State Load(string dir) => File.Exists(StateFile(dir))
            ? JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile(dir)), Json)!
            : throw new InvalidOperationException(dir + " holds no stand-in release: write it first.");

        /// <summary>Written aside and moved into place, so a server reading it meanwhile never sees half of it.</summary>
        public void Save(string dir)
        {
            File.WriteAllText(StateFile(dir) + ".new", JsonSerializer.Serialize(this, Json));
            File.Move(StateFile(dir) + ".new", StateFile(dir), true);
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public string Web => "http://127.0.0.1:" + WebPort;
        [System.Text.Json.Serialization.JsonIgnore]
        public string Https => "https://127.0.0.1:" + HttpsPort;
    }

    /// <summary>The release <paramref name="state"/>'s Latest names; <paramref name="installer"/>, when given, is copied in as its installer.</summary>
    private static void WriteRelease(string dir, State state, string commit,
        string mingitVersion, string sdkCommit, string llvmMingw, string? installer)
    {
        var tag = state.Latest;
        var folder = Directory.CreateDirectory(Path.Combine(dir, "releases", tag)).FullName;
        var https = state.Https;
        var work = Path.Combine(dir, "work");
        if (installer is not null) File.Copy(installer, Path.Combine(folder, InstallerName));

        var mingit = $"MinGit-{mingitVersion}-64-bit.zip";
        // Unlike MinGit, whose cmd/git.exe is a Windows program, this archive's git.exe is a shell
        // script that passes its arguments to this machine's git, and is marked executable (0755)
        // in the zip.
        Zip(Path.Combine(folder, mingit),
            ("cmd/git.exe", "#!/bin/sh\n# Stand-in for MinGit's git.exe: runs this machine's git.\nexec git \"$@\"\n", true),
            ("LICENSE.txt", $"Stand-in for MinGit {mingitVersion}.\n", false));
        var bundle = $"rexglue-sdk-{sdkCommit[..8]}-llvm-mingw-{llvmMingw}.zip";
        // The bundle's lib/librexruntime.a is Base64 text of pseudo-random bytes seeded from
        // llvmMingw, not an ar archive as a .a library is, so its hash changes only when that
        // number does.
        Zip(Path.Combine(folder, bundle),
            ("README.txt", $"Stand-in for the ReXGlue SDK built from {sdkCommit} with llvm-mingw {llvmMingw}.\n", false),
            ("include/rex/sdk.h", $"#define REX_SDK_COMMIT \"{sdkCommit}\"\n", false),
            ("lib/librexruntime.a", Convert.ToBase64String(GameDump.Bytes(6 * 1024, int.Parse(llvmMingw))), false));

        var launcherVersion = tag.TrimStart('v');
        var launcher = $"welmelix-launcher-{launcherVersion}.zip";
        if (installer is not null)
        {
            Zip(Path.Combine(folder, launcher), ("README.txt", $"Stand-in for the launcher {launcherVersion}, built from {commit}.\n", false));
        }

        var pack = Path.Combine(work, "shaderpack", GameDump.TitleId + ".shaderpack");
        var patches = Directory.GetFiles(Path.Combine(work, "patches"), "*.patch").Order(StringComparer.Ordinal).SelectMany(File.ReadAllBytes).ToArray();
        var release = new
        {
            tag,
            commit,
            game = new
            {
                title = GameDump.Title,
                titleId = GameDump.TitleId,
                xexVersion = GameDump.XexVersion,
                files = Directory.GetFiles(Path.Combine(dir, "game")).Order(StringComparer.Ordinal)
                    .Select(f => new { path = Path.GetFileName(f), size = new FileInfo(f).Length, sha256 = Sha256(f) }),
            },
            tools = new Dictionary<string, object>
            {
                ["mingit"] = new { version = mingitVersion, url = $"{https}/{Repository}/releases/download/{tag}/{mingit}", sha256 = Sha256(Path.Combine(folder, mingit)), size = Size(folder, mingit) },
            },
            sdkBundle = new { asset = bundle, sha256 = Sha256(Path.Combine(folder, bundle)), size = Size(folder, bundle), sdkCommit, toolchain = "mingw", llvmMingw, patchesDigest = Convert.ToHexStringLower(SHA256.HashData(patches)) },
            shaderPack = new { path = "shaderpack/" + GameDump.TitleId + ".shaderpack", sha256 = Sha256(pack), size = new FileInfo(pack).Length },
            launcher = installer is null ? null : new { asset = launcher, sha256 = Sha256(Path.Combine(folder, launcher)), size = Size(folder, launcher), sourceCommit = commit },
            installer = installer is null ? null : new { asset = InstallerName, sha256 = Sha256(installer), size = new FileInfo(installer).Length },
        };
        File.WriteAllText(Path.Combine(folder, "release.json"), JsonSerializer.Serialize(release, Json));
        state.Save(dir);
    }

    private static string LauncherSource(int revision) =>
        $"// The launcher's own sources (a placeholder in the stand-in repository), revision {revision}.\n";

    /// <summary>A commit of everything in the work clone, tagged when <paramref name="tag"/> is given, pushed to the served repository.</summary>
    private static string Commit(string work, string message, string? tag)
    {
        Git(work, "add", "-A");
        Git(work, "commit", "-q", "-m", message);
        if (tag is not null) Git(work, "tag", "-a", tag, "-m", "Release " + tag);
        Git(work, ["push", "-q", "origin", "main", .. tag is null ? Array.Empty<string>() : [tag]]);
        // The served repository is cloned over git's dumb http, which reads the info/refs and
        // objects/info/packs files that update-server-info rewrites after each push; GitHub
        // answers with smart http, which needs no such step.
        Git(work, "--git-dir", Path.Combine(Path.GetDirectoryName(work)!, BareName), "update-server-info");
        return Git(work, "rev-parse", "HEAD");
    }

    private static string Git(string cwd, params string[] args)
    {
        var info = new ProcessStartInfo("git") { WorkingDirectory = cwd, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in (string[])["-c", "commit.gpgsign=false", "-c", "tag.gpgsign=false", .. args]) info.ArgumentList.Add(arg);
        foreach (var (name, value) in new[] { ("NAME", "Stand-in"), ("EMAIL", "standin@127.0.0.1") })
        {
            info.Environment["GIT_AUTHOR_" + name] = value;
            info.Environment["GIT_COMMITTER_" + name] = value;
        }
        using var git = Process.Start(info)!;
        var error = git.StandardError.ReadToEndAsync();
        var output = git.StandardOutput.ReadToEnd();
        git.WaitForExit();
        return git.ExitCode == 0 ? output.Trim() : throw new InvalidOperationException($"git {string.Join(' ', args)} failed: {error.Result}");
    }

    /// <summary>A zip of text files, each with its Unix mode in the external attributes (0755 when executable).</summary>
    private static void Zip(string path, params (string Name, string Text, bool Executable)[] entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text, executable) in entries)
        {
            var entry = zip.CreateEntry(name);
            entry.LastWriteTime = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
            entry.ExternalAttributes = unchecked((int)((executable ? 0x81EDu : 0x81A4u) << 16));
            using var writer = new StreamWriter(entry.Open());
            writer.Write(text);
        }
    }

    /// <summary>A self-signed certificate for 127.0.0.1 (DIR/ca.pem) and its key (DIR/key.pem).</summary>
    private static void WriteCertificate(string dir)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyCertSign, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        File.WriteAllText(Path.Combine(dir, "ca.pem"), certificate.ExportCertificatePem());
        File.WriteAllText(Path.Combine(dir, "key.pem"), key.ExportPkcs8PrivateKeyPem());
    }

    private static int FreePort()
    {
        using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)listener.LocalEndPoint!).Port;
    }

    private static void WriteText(string root, string relative, string text)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private static string Sha256(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));

    private static long Size(string folder, string name) => new FileInfo(Path.Combine(folder, name)).Length;
}
