using System.Collections.Concurrent;

namespace VelleTia.Tests;

/// <summary>
/// The shader pass against the built stand-in game, in a repository of the test's own. One class: the tests set
/// WELMELIX_STANDIN_SHADERS while they start the game, so they don't run at the same time.
/// </summary>
public class ShaderPrepTests
{
#if DEBUG
    private const string Configuration = "Debug";
#else
    private const string Configuration = "Release";
#endif

    private sealed record Game(string Repo, string BuildDir, string Exe, string Arguments, string Logs, string Shareable);

    // A repository with a shader pack of 1000 bytes (16 records) and the stand-in game built into it.
    private static Game Place(TempFolder temp)
    {
        var repo = temp.Sub("repo");
        temp.Sub("repo", "shaderpack");
        File.WriteAllBytes(ShaderPrepRun.PackFile(repo), new byte[1000]);
        var buildDir = temp.Sub("repo", "out", "build", "win-amd64-release");
        var built = Path.Combine(ProgramRun.Root, "stubs", "game", "bin", Configuration, "net10.0");
        foreach (var name in new[] { "welmelix.dll", "welmelix.runtimeconfig.json", "welmelix.deps.json" })
            File.Copy(Path.Combine(built, name), Path.Combine(buildDir, name));
        File.Copy(Path.Combine(built, "welmelix"), Path.Combine(buildDir, "welmelix.exe"));
        var cache = Path.Combine(temp.Path, "cache");
        return new(repo, buildDir, Path.Combine(buildDir, "welmelix.exe"), "--cache_root=" + cache, Path.Combine(temp.Path, "logs"),
            Path.Combine(cache, "shaders", "shareable"));
    }

    // The pass, with the stand-in's WELMELIX_STANDIN_SHADERS set to mode while it starts.
    private static ShaderPrepRun Start(Game game, string? mode, Action<ShaderPrepProgress>? progress = null, string? reason = null, bool manual = false)
    {
        try
        {
            Environment.SetEnvironmentVariable("WELMELIX_STANDIN_SHADERS", mode);
            return new ShaderPrepRun(game.Exe, game.Arguments, progress ?? (_ => { }), game.Logs, reason, manual);
        }
        finally { Environment.SetEnvironmentVariable("WELMELIX_STANDIN_SHADERS", null); }
    }

    private static async Task<int> Run(ShaderPrepRun run) => await run.Completion.WaitAsync(TimeSpan.FromMinutes(2));

    private static string? Check(Game game, string more = "") =>
        ShaderStamp.Check(game.Repo, game.BuildDir, (game.Arguments + " " + more).Trim(), new Dictionary<string, string>(), null).Reason;

    [Fact]
    public async Task A_pass_is_done_fails_for_good_or_fails_this_time()
    {
        using var temp = new TempFolder();
        var game = Place(temp);
        var seen = new ConcurrentQueue<ShaderPrepProgress>();

        var done = Start(game, null, seen.Enqueue, "shaders haven't been prepared yet");
        Assert.Equal(0, await Run(done));
        Assert.Equal(16, done.PipelinesCreated);
        Assert.Null(done.ErrorMessage);
        Assert.False(done.ImportDisabled);
        Assert.Equal("shaders haven't been prepared yet", done.Reason);
        Assert.Contains(seen, p => p.Percent is null && p.Describe() == "Adding the shader pack");
        Assert.Contains(seen, p => p.Percent == 100 && p.Describe() == "Compiling pipelines: 16 of 16");
        Assert.Contains("prep pipelines 16", File.ReadAllText(Assert.Single(Directory.GetFiles(game.Logs, "shaders-*.log"))));

        var failed = Start(game, "fail", manual: true);
        var code = await Run(failed);
        Assert.False(ShaderPrepRun.IsTransient(code));
        Assert.Equal("the shader pack doesn't fit this version of the game", ShaderPrepRun.Describe(code, failed.ErrorMessage));

        var unfinished = Start(game, "transient");
        code = await Run(unfinished);
        Assert.True(ShaderPrepRun.IsTransient(code));
        Assert.Equal("the graphics device was lost", ShaderPrepRun.Describe(code, unfinished.ErrorMessage));
    }

    [Fact]
    public async Task Check_tells_why_the_shaders_need_preparing()
    {
        using var temp = new TempFolder();
        var game = Place(temp);
        Assert.Equal("shaders haven't been prepared yet", Check(game));

        Assert.Equal(0, await Run(Start(game, null)));
        Assert.Null(Check(game));
        Assert.Equal("the resolution changed", Check(game, "--resolution_scale=2"));
        Assert.Equal("the graphics API changed", Check(game, "--welmelix_gpu_backend=vulkan"));

        File.WriteAllBytes(Path.Combine(game.Shareable, "545407F8.xsh"), new byte[10]);
        Assert.Equal("the shader cache was reset", Check(game));

        File.AppendAllText(ShaderPrepRun.PackFile(game.Repo), "more");
        Assert.Equal("the shader pack changed", Check(game));

        // A pass stopped while it adds the pack.
        var adding = new TaskCompletionSource();
        var stopped = Start(game, "slow", _ => adding.TrySetResult(), "the shader pack changed");
        await adding.Task.WaitAsync(TimeSpan.FromMinutes(1));
        stopped.Stop();
        Assert.NotEqual(0, await Run(stopped));
        Assert.True(stopped.StopRequested);
        Assert.Equal("the last start ended while shaders were being added", Check(game));
    }
}
