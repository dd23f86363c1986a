using System.Buffers.Binary;

namespace VelleTia.Setup;

/// <summary>The few fields of a XEX2 header worth reading: the title and the build.</summary>
internal sealed record XexInfo(uint TitleId, uint Version)
{
    /// <summary>Title ID as eight uppercase hex digits.</summary>
    public string TitleIdText => TitleId.ToString("X8");

    /// <summary>Build number as four dotted parts.</summary>
    public string VersionText => $"{Version >> 28}.{(Version >> 24) & 0xf}.{(Version >> 8) & 0xffff}.{Version & 0xff}";

    /// <summary>The fields from an <c>XEX2</c> header, or <c>null</c> if it is not one or the optional header is not there to read.</summary>
    public static XexInfo? Read(ReadOnlySpan<byte> head)
    {
        // The first 24 bytes hold the magic and, at offset 20, the big-endian count of optional
        // header entries.
        if (head.Length < 24 || !head[..4].SequenceEqual("XEX2"u8)) return null;
        const uint Xex2OptExecutionInfo = 0x00040006;
        var count = BinaryPrimitives.ReadUInt32BigEndian(head[20..]);
        // Each entry is an 8-byte key and value from offset 24; entries lying past the bytes read
        // end the search.
        for (uint i = 0; i < count && 24 + (i + 1) * 8 <= head.Length; i++)
        {
            var key = BinaryPrimitives.ReadUInt32BigEndian(head[(24 + (int)i * 8)..]);
            var value = BinaryPrimitives.ReadUInt32BigEndian(head[(28 + (int)i * 8)..]);
            if (key != Xex2OptExecutionInfo) continue;
            // The value is an offset, and 16 bytes from it must have been read, since the version
            // sits at +4 and the title ID at +12.
            if (value + 16UL > (ulong)head.Length) return null;
            return new XexInfo(BinaryPrimitives.ReadUInt32BigEndian(head[((int)value + 12)..]), BinaryPrimitives.ReadUInt32BigEndian(head[((int)value + 4)..]));
        }
        return null;
    }
}
