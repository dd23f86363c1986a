/*
 * Tests that GameCopier resumes. A copy cancelled partway keeps the files it finished in the
 * staging folder, and a second copy reuses them instead of reading the source. Four random
 * 5000-byte files, one of them in a subfolder, are described by a fingerprint of name, size and
 * lower-case SHA-256 hex. Both the copier and IsComplete check against that fingerprint.
 */
using System.Security.Cryptography;
using VelleTia.Setup;

namespace VelleTia.Tests;

public class GameCopierTests
{
    /// <summary>
    /// Calls the callback synchronously on the reporting thread, unlike Progress&lt;T&gt;, so the
    /// cancel lands before the copier moves past b.bin.
    /// </summary>
    private sealed class Now<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    [Fact]
    public async Task ACopyTriedAgainDoesNotCopyFinishedFilesAgain()
    {
        using var temp = new TempFolder();
        var game = temp.Sub("game");
        var files = new List<GameFileInfo>();
        // A file in a subfolder is listed, and copied into its folder.
        Directory.CreateDirectory(Path.Combine(game, "data"));
        foreach (var name in new[] { "a.bin", "b.bin", "c.bin", "data/d.bin" })
        {
            var bytes = RandomNumberGenerator.GetBytes(5000);
            File.WriteAllBytes(Path.Combine(game, name), bytes);
            files.Add(new GameFileInfo(name, bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes))));
        }

        var fingerprint = new GameFingerprint("The Game", "545407F8", "1.0", files);
        var staging = Path.Combine(temp.Path, "game-incoming");

        // Cancelled as b.bin is being copied.
        using var cancel = new CancellationTokenSource();
        using (var source = GameSource.Open(game))
        {
            // Cancelling on the first report for b.bin leaves a.bin complete in staging and b.bin
            // absent.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => GameCopier.CopyAsync(source, fingerprint, staging,
                new Now<CopyProgress>(p => { if (p.File == "b.bin") cancel.Cancel(); }), cancel.Token));
        }

        Assert.True(File.Exists(Path.Combine(staging, "a.bin")));
        Assert.False(File.Exists(Path.Combine(staging, "b.bin")));

        // a.bin is no longer there to be read: the second try takes the copy it finished.
        File.Delete(Path.Combine(game, "a.bin"));
        using (var source = GameSource.Open(game))
        {
            // This can only succeed by taking a.bin from staging, because its source file is gone.
            await GameCopier.CopyAsync(source, fingerprint, staging, new Now<CopyProgress>(_ => { }), default);
        }

        Assert.True(GameCopier.IsComplete(staging, fingerprint));
    }
}
