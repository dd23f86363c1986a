// Stand-in for GitHub (see StandIn.cs): it writes and serves the game's releases, repository and disc images.
using System.Buffers.Binary;
using System.Text;

namespace StandInGitHub;

/// <summary>
/// Writes an Xbox 360 disc image's XDVDFS file system: the volume descriptor at sector 32 of the game partition,
/// a binary tree table for each directory, then each file's sectors.
/// </summary>
internal static class DiscWriter
{
    private const int Sector = 2048;
    private static readonly byte[] Mark = "MICROSOFT*XBOX*MEDIA"u8.ToArray();

    private sealed class Node(string name, byte[]? data)
    {
        public string Name { get; } = name;
        public byte[]? Data { get; } = data;
        public List<Node> Children { get; } = [];
        public uint Sector { get; set; }
        public uint Size { get; set; }
        public bool IsDirectory => Data is null;
    }

    /// <summary>
    /// Writes <paramref name="files"/> (paths with '/' between directories) as an image whose game partition starts
    /// at <paramref name="partition"/>; what lies before it is left as a hole in the file.
    /// </summary>
    public static void Write(string path, IEnumerable<(string Path, byte[] Data)> files, long partition = 0)
    {
        var root = new Node("", null);
        foreach (var (name, data) in files)
        {
            var parts = name.Split('/');
            var dir = root;
            foreach (var part in parts[..^1])
            {
                var sub = dir.Children.FirstOrDefault(c => c.Name == part);
                if (sub is null) dir.Children.Add(sub = new Node(part, null));
                dir = sub;
            }
            dir.Children.Add(new Node(parts[^1], data));
        }

        // Tables first, from sector 33 on, then the files; a table's size depends only on its names.
        var directories = new List<Node>();
        void Collect(Node dir)
        {
            directories.Add(dir);
            dir.Children.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
            foreach (var child in dir.Children.Where(c => c.IsDirectory)) Collect(child);
        }
        Collect(root);

        var next = 33u;
        foreach (var dir in directories)
        {
            dir.Sector = next;
            dir.Size = (uint)Table(dir).Length;
            next += dir.Size / Sector;
        }
        foreach (var file in directories.SelectMany(d => d.Children).Where(c => !c.IsDirectory))
        {
            file.Sector = next;
            file.Size = (uint)file.Data!.Length;
            next += (file.Size + Sector - 1) / Sector;
        }

        var descriptor = new byte[Sector];
        Mark.CopyTo(descriptor, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(descriptor.AsSpan(20), root.Sector);
        BinaryPrimitives.WriteUInt32LittleEndian(descriptor.AsSpan(24), root.Size);
        Mark.CopyTo(descriptor, 0x7EC);

        using var output = new FileStream(path, FileMode.Create, FileAccess.Write);
        output.Position = partition + 32L * Sector;
        output.Write(descriptor);
        foreach (var dir in directories)
        {
            output.Position = partition + (long)dir.Sector * Sector;
            output.Write(Table(dir));
            foreach (var file in dir.Children.Where(c => !c.IsDirectory))
            {
                output.Position = partition + (long)file.Sector * Sector;
                output.Write(file.Data);
            }
        }
        output.SetLength(partition + (long)next * Sector);
    }

    /// <summary>
    /// A directory's table, whole sectors padded with 0xFF: the sorted entries as a balanced tree, each entry's left
    /// and right subtrees given as offsets in 4-byte units, no entry crossing a sector's end.
    /// </summary>
    private static byte[] Table(Node dir)
    {
        var table = new List<byte>();
        int Place(int lo, int hi)
        {
            if (lo > hi) return 0;
            var mid = (lo + hi) / 2;
            var node = dir.Children[mid];
            var length = 14 + node.Name.Length;
            if (table.Count % Sector + length > Sector) table.AddRange(Enumerable.Repeat((byte)0xFF, Sector - table.Count % Sector));
            var offset = table.Count;
            var entry = new byte[(length + 3) & ~3];
            entry.AsSpan(length).Fill(0xFF);
            BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(4), node.Sector);
            BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(8), node.Size);
            entry[12] = node.IsDirectory ? (byte)0x10 : (byte)0x80;
            entry[13] = (byte)node.Name.Length;
            Encoding.ASCII.GetBytes(node.Name).CopyTo(entry, 14);
            table.AddRange(entry);
            var left = Place(lo, mid - 1);
            var right = Place(mid + 1, hi);
            BinaryPrimitives.WriteUInt16LittleEndian(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(table)[offset..], (ushort)left);
            BinaryPrimitives.WriteUInt16LittleEndian(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(table)[(offset + 2)..], (ushort)right);
            return offset / 4;
        }

        Place(0, dir.Children.Count - 1);
        table.AddRange(Enumerable.Repeat((byte)0xFF, (Sector - table.Count % Sector) % Sector));
        return [.. table];
    }
}
