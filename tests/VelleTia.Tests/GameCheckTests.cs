using StandInGitHub;
using VelleTia.Setup;

namespace VelleTia.Tests;

/// <summary>The stand-in GitHub's folder, written once for the tests of the game check.</summary>
public sealed class StandInRelease : IDisposable
{
    private readonly TempFolder temp = new();

    public StandInRelease()
    {
        var gameBin = temp.Sub("game-bin");
        File.WriteAllText(Path.Combine(gameBin, "welmelix"), "stand-in game");
        Dir = Path.Combine(temp.Path, "github");
        StandIn.Write(Dir, gameBin);
    }

    public string Dir { get; }

    /// <summary>
    /// Parsed again on each access from the first tag's release.json.
    /// </summary>
    internal ReleaseInfo Release => ReleaseInfo.Parse(File.ReadAllText(Path.Combine(Dir, "releases", StandIn.FirstTag, "release.json")));

    public void Dispose() => temp.Dispose();
}

public sealed class GameCheckTests(StandInRelease standIn) : IClassFixture<StandInRelease>
{
    [Fact]
    public void The_disc_image_is_read_plain_at_a_partition_offset_and_not_from_other_files()
    {
        // Keys are "/" plus the file name, matching the paths the image lists for top-level files.
        var dump = Directory.GetFiles(Path.Combine(standIn.Dir, "game")).ToDictionary(f => "/" + Path.GetFileName(f), File.ReadAllBytes);
        // The plain game image and the full-disc variant must both give the same listing and the
        // same bytes.
        foreach (var name in new[] { "game.iso", "variants/full-disc.iso" })
        {
            using var image = XboxDiscImage.Open(Path.Combine(standIn.Dir, name));
            var entries = image.Entries.ToList();
            // The disc's system update sits in a directory of its own, beside the game's files.
            Assert.Equal([.. dump.Keys.Append("/$SystemUpdate/su20076000_00000000").Order(StringComparer.OrdinalIgnoreCase)], entries.Select(e => e.Path));
            // The system update file has no counterpart in the dump, so only the dump's files are
            // compared byte for byte.
            foreach (var entry in entries.Where(e => dump.ContainsKey(e.Path)))
            {
                using var stream = image.OpenFile(entry);
                using var copy = new MemoryStream();
                stream.CopyTo(copy);
                Assert.Equal(dump[entry.Path].Length, entry.Size);
                Assert.Equal(dump[entry.Path], copy.ToArray());
            }
        }

        var text = Assert.Throws<NotAnXboxDiscException>(() => XboxDiscImage.Open(Path.Combine(standIn.Dir, "variants", "not-a-disc.iso")));
        // The refusal message contains the marker text the file lacked.
        Assert.Contains("MICROSOFT*XBOX*MEDIA", text.Message);

        // An image cut short still lists its files, and the one past its end can't be read.
        using var temp = new TempFolder();
        var cut = Path.Combine(temp.Path, "cut.iso");
        File.Copy(Path.Combine(standIn.Dir, "game.iso"), cut);
        // Dropping the last 4096 bytes leaves the directory readable but cuts into the data of the
        // entry stored last.
        using (var file = File.OpenWrite(cut)) file.SetLength(file.Length - 4096);
        using var cutImage = XboxDiscImage.Open(cut);
        Assert.Equal(dump.Count + 1, cutImage.Entries.Count());
        // MaxBy on Offset picks the file stored furthest into the image, which is the one the
        // truncation reaches.
        Assert.Contains("cut short", Assert.Throws<NotAnXboxDiscException>(() => cutImage.OpenFile(cutImage.Entries.MaxBy(e => e.Offset)!)).Message);
    }

    [Fact]
    public void The_checker_tells_the_game_from_another_game_another_release_and_a_damaged_dump()
    {
        var expected = standIn.Release.Game.ToFingerprint();
        // The local function supplies the expected fingerprint. The source comes back set only for
        // an Ok verdict, as the asserts below check.
        GameCheckResult Check(string path, out GameSource? source) => GameChecker.Inspect(Path.Combine(standIn.Dir, path), expected, out source);

        // Both the image and the unpacked folder must pass.
        foreach (var good in new[] { "game.iso", "game" })
        {
            var ok = Check(good, out var source);
            // The using block disposes the source even when an assert fails.
            using (source)
            {
                Assert.Equal(GameVerdict.Ok, ok.Verdict);
                Assert.NotNull(source);
                Assert.All(ok.Files, f => Assert.True(f.Ok));
            }
        }

        // Each bad input is paired with its expected verdict and a fragment of its detail text.
        var verdicts = new (string Path, GameVerdict Verdict, string Says)[]
        {
            ("variants/not-a-disc.iso", GameVerdict.NotAGame, "doesn't look like an Xbox 360 disc image"),
            ("variants/other-title.iso", GameVerdict.AnotherGame, "Its title id is 4D5307E6"),
            ("variants/other-version.iso", GameVerdict.AnotherRelease, "version 1.0.4.0"),
            ("variants/damaged.iso", GameVerdict.DamagedDump, "it is not the original"),
            ("variants/incomplete", GameVerdict.DamagedDump, "missing: audio.pak"),
        };
        foreach (var (path, verdict, says) in verdicts)
        {
            var result = Check(path, out var source);
            Assert.Equal(verdict, result.Verdict);
            Assert.Contains(says, result.Detail);
            Assert.Null(source);
        }
    }
}
