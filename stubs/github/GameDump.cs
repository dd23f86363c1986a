// Stand-in for GitHub (see StandIn.cs): it writes and serves the game's releases, repository and disc images.
using System.Buffers.Binary;

namespace StandInGitHub;

/// <summary>
/// The stand-in game dump: a default.xex whose XEX2 header carries the title id and version, a few more files of
/// pseudo-random bytes, the disc image of them, and the variants a player might pick by mistake.
/// </summary>
internal static class GameDump
{
    public const string TitleId = "545407F8";
    public const string Title = "Complete Edition";

    /// <summary>1.0.3.0 as the header packs it: major, minor, build and fix in 4, 4, 16 and 8 bits.</summary>
    private const uint Version = 0x10000300;
    public const string XexVersion = "1.0.3.0";

    private static readonly (string Name, int Size)[] Others = [("audio.pak", 40 * 1024), ("data.pak", 72 * 1024), ("movies.pak", 24 * 1024)];

    /// <summary>A disc holds a system update beside the game; the game itself doesn't need it.</summary>
    private static readonly (string Path, byte[] Data) SystemUpdate = ("$SystemUpdate/su20076000_00000000", Bytes(16 * 1024, 99));

    /// <summary>Writes DIR/game/, DIR/game.iso and DIR/variants/.</summary>
    public static void Write(string dir)
    {
        var files = new List<(string Path, byte[] Data)> { ("default.xex", Xex(0x545407F8, Version)) };
        files.AddRange(Others.Select((f, i) => (f.Name, Bytes(f.Size, i + 1))));

        var game = Directory.CreateDirectory(Path.Combine(dir, "game")).FullName;
        var incomplete = Directory.CreateDirectory(Path.Combine(dir, "variants", "incomplete")).FullName;
        foreach (var (name, data) in files)
        {
            File.WriteAllBytes(Path.Combine(game, name), data);
            if (name != "audio.pak") File.WriteAllBytes(Path.Combine(incomplete, name), data);
        }

        string Variant(string name) => Path.Combine(dir, "variants", name);
        List<(string, byte[])> WithXex(byte[] xex) => [("default.xex", xex), .. files.Skip(1), SystemUpdate];
        DiscWriter.Write(Path.Combine(dir, "game.iso"), [.. files, SystemUpdate]);
        DiscWriter.Write(Variant("full-disc.iso"), [.. files, SystemUpdate], 0xFD90000);
        DiscWriter.Write(Variant("other-title.iso"), WithXex(Xex(0x4D5307E6, Version)));
        DiscWriter.Write(Variant("other-version.iso"), WithXex(Xex(0x545407F8, 0x10000400)));
        var damaged = Xex(0x545407F8, Version);
        damaged[damaged.Length / 2] ^= 0x5A;
        DiscWriter.Write(Variant("damaged.iso"), WithXex(damaged));
        File.WriteAllText(Variant("not-a-disc.iso"), "These are notes about a game, not a disc image.\n");
    }

    /// <summary>
    /// A default.xex of 48 KB: "XEX2", at offset 20 the count of optional-header entries, the entries (key, value)
    /// from offset 24, the execution info (version at +4, title id at +12) where key 0x00040006 points, then
    /// pseudo-random bytes; all big-endian.
    /// </summary>
    private static byte[] Xex(uint titleId, uint version)
    {
        var xex = Bytes(48 * 1024, 0);
        var head = xex.AsSpan();
        head[..0x80].Clear();
        "XEX2"u8.CopyTo(head);
        BinaryPrimitives.WriteUInt32BigEndian(head[8..], 0x2000);        // where the program's image starts
        BinaryPrimitives.WriteUInt32BigEndian(head[20..], 2);
        BinaryPrimitives.WriteUInt32BigEndian(head[24..], 0x00010201);   // the image's base address
        BinaryPrimitives.WriteUInt32BigEndian(head[28..], 0x82000000);
        BinaryPrimitives.WriteUInt32BigEndian(head[32..], 0x00040006);   // the execution info
        BinaryPrimitives.WriteUInt32BigEndian(head[36..], 0x40);
        BinaryPrimitives.WriteUInt32BigEndian(head[(0x40 + 4)..], version);
        BinaryPrimitives.WriteUInt32BigEndian(head[(0x40 + 8)..], version);
        BinaryPrimitives.WriteUInt32BigEndian(head[(0x40 + 12)..], titleId);
        head[0x40 + 18] = 1;                                               // disc 1 of 1
        head[0x40 + 19] = 1;
        return xex;
    }

    /// <summary>The same bytes for the same seed.</summary>
    internal static byte[] Bytes(int size, int seed)
    {
        var bytes = new byte[size];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }
}
