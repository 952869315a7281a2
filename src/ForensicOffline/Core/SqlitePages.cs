/*
 * Reads a SQLite file page by page for deleted-data recovery: the database's pages with the
 * freelist marked, the pages kept in a -wal or rollback -journal side file, the regions of a
 * b-tree page (live cells, freeblocks and the unallocated gap between them), and the values of one
 * table-leaf cell. Only the file format is read; the SQLite engine is not involved.
 */
using System.Buffers.Binary;
using System.Text;

namespace ForensicOffline.Core;

public static class SqlitePages
{
    public static readonly byte[] Magic = Encoding.ASCII.GetBytes("SQLite format 3\0");

    public sealed class MainFile
    {
        public int PageSize;
        public long PageCount;
        public HashSet<long> Freelist { get; } = new();
    }

    public enum RegionKind { Cell, Freeblock, Unallocated, Other }

    public readonly record struct Region(RegionKind Kind, int Start, int End);

    public static string KindName(RegionKind kind) => kind switch
    {
        RegionKind.Cell => "record", RegionKind.Freeblock => "freeblock",
        RegionKind.Unallocated => "unallocated space", _ => "non-table page",
    };

    private static int PageSizeAt(byte[] b, int at)
    {
        int size = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at));
        return size == 1 ? 65536 : size;
    }

    public static MainFile ReadMain(string path)
    {
        using var fs = Scanner.OpenEvidence(path);
        var head = new byte[100];
        fs.ReadExactly(head);
        var main = new MainFile { PageSize = PageSizeAt(head, 16) };
        if (main.PageSize < 512 || (main.PageSize & (main.PageSize - 1)) != 0) throw new InvalidDataException("bad SQLite page size");
        main.PageCount = fs.Length / main.PageSize;
        long trunk = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(32));
        var page = new byte[main.PageSize];
        while (trunk > 0 && trunk <= main.PageCount && main.Freelist.Add(trunk))
        {
            fs.Position = (trunk - 1) * main.PageSize;
            fs.ReadExactly(page);
            long leaves = Math.Min(BinaryPrimitives.ReadUInt32BigEndian(page.AsSpan(4)), (main.PageSize - 8) / 4);
            for (int i = 0; i < leaves; i++) main.Freelist.Add(BinaryPrimitives.ReadUInt32BigEndian(page.AsSpan(8 + 4 * i)));
            trunk = BinaryPrimitives.ReadUInt32BigEndian(page);
        }
        return main;
    }

    public static IEnumerable<(long PageNo, byte[] Page, bool Freelist)> DbPages(string path, MainFile main)
    {
        using var fs = Scanner.OpenEvidence(path);
        for (long n = 1; n <= main.PageCount; n++)
        {
            var page = new byte[main.PageSize];
            fs.ReadExactly(page);
            yield return (n, page, main.Freelist.Contains(n));
        }
    }

    /// <summary>The pages in a -wal file (one per frame) or a rollback journal; none when the header isn't one.</summary>
    public static IEnumerable<(long PageNo, byte[] Page)> SidePages(string path)
    {
        using var fs = Scanner.OpenEvidence(path);
        var head = new byte[28];
        if (fs.ReadAtLeast(head, 28, false) < 28) yield break;
        uint magic = BinaryPrimitives.ReadUInt32BigEndian(head);
        if (magic is 0x377F0682 or 0x377F0683)
        {
            int size = (int)BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(8));
            if (size == 1) size = 65536;
            if (size < 512 || size > 65536) yield break;
            fs.Position = 32;
            var frame = new byte[24];
            while (fs.ReadAtLeast(frame, 24, false) == 24)
            {
                var page = new byte[size];
                if (fs.ReadAtLeast(page, size, false) < size) yield break;
                yield return (BinaryPrimitives.ReadUInt32BigEndian(frame), page);
            }
        }
        else if (magic == 0xD9D505F9 && BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(4)) == 0x20A163D7)
        {
            int sector = (int)BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(20));
            int size = (int)BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(24));
            if (size < 512 || size > 65536 || sector < 28) yield break;
            fs.Position = sector;
            var no = new byte[4];
            while (fs.ReadAtLeast(no, 4, false) == 4)
            {
                var page = new byte[size];
                if (fs.ReadAtLeast(page, size, false) < size) yield break;
                fs.Position += 4;   // checksum
                long n = BinaryPrimitives.ReadUInt32BigEndian(no);
                if (n == 0) yield break;
                yield return (n, page);
            }
        }
    }

    /// <summary>A b-tree page's live cells (table leaves only), freeblocks and unallocated gap; a
    /// page that is no b-tree page is one Other region.</summary>
    public static IEnumerable<Region> BtreeRegions(byte[] page, int at)
    {
        byte type = page[at];
        if (type is not (2 or 5 or 10 or 13)) { yield return new Region(RegionKind.Other, 0, page.Length); yield break; }
        int hdr = type is 2 or 5 ? 12 : 8;
        int cells = BinaryPrimitives.ReadUInt16BigEndian(page.AsSpan(at + 3));
        int content = BinaryPrimitives.ReadUInt16BigEndian(page.AsSpan(at + 5));
        if (content == 0) content = 65536;
        int ptrEnd = at + hdr + 2 * cells;
        if (ptrEnd > page.Length) yield break;
        if (type == 13)
            for (int i = 0; i < cells; i++)
            {
                int p = BinaryPrimitives.ReadUInt16BigEndian(page.AsSpan(at + hdr + 2 * i));
                if (p >= ptrEnd && p < page.Length) yield return new Region(RegionKind.Cell, p, p);
            }
        if (content > ptrEnd) yield return new Region(RegionKind.Unallocated, ptrEnd, Math.Min(content, page.Length));
        int fb = BinaryPrimitives.ReadUInt16BigEndian(page.AsSpan(at + 1));
        var seen = new HashSet<int>();
        while (fb > 0 && fb + 4 <= page.Length && seen.Add(fb))
        {
            int size = BinaryPrimitives.ReadUInt16BigEndian(page.AsSpan(fb + 2));
            if (size > 4) yield return new Region(RegionKind.Freeblock, fb + 4, Math.Min(fb + size, page.Length));
            fb = BinaryPrimitives.ReadUInt16BigEndian(page.AsSpan(fb));
        }
    }

    private static long Varint(byte[] b, ref int p)
    {
        long v = 0;
        for (int i = 0; i < 9 && p < b.Length; i++)
        {
            byte x = b[p++];
            if (i == 8) return (v << 8) | x;
            v = (v << 7) | (uint)(x & 0x7F);
            if (x < 0x80) return v;
        }
        return v;
    }

    /// <summary>The rowid and column values of a table-leaf cell; values that run past the page are cut off.</summary>
    public static (long? RowId, List<object> Values) LeafCellValues(byte[] page, int start)
    {
        var values = new List<object>();
        int p = start;
        Varint(page, ref p);
        long rowid = Varint(page, ref p);
        int recStart = p;
        long headerSize = Varint(page, ref p);
        if (headerSize < 1 || recStart + headerSize > page.Length) return (rowid, values);
        var types = new List<long>();
        while (p < recStart + headerSize) types.Add(Varint(page, ref p));
        int d = (int)(recStart + headerSize);
        foreach (long t in types)
        {
            int len = t switch { 1 => 1, 2 => 2, 3 => 3, 4 => 4, 5 => 6, 6 or 7 => 8, >= 12 => (int)((t - 12) / 2), _ => 0 };
            if (d >= page.Length) break;
            int n = Math.Min(len, page.Length - d);
            if (t is >= 1 and <= 6 && n == len)
            {
                long v = (sbyte)page[d];
                for (int i = 1; i < len; i++) v = (v << 8) | page[d + i];
                values.Add(v);
            }
            else if (t == 7 && n == 8) values.Add(BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(page.AsSpan(d))));
            else if (t is 8 or 9) values.Add(t - 8);
            else if (t >= 13 && t % 2 == 1) values.Add(Encoding.UTF8.GetString(page, d, n));
            else if (t >= 12) values.Add(page.AsSpan(d, n).ToArray());
            else values.Add(DBNull.Value);
            d += len;
        }
        return (rowid, values);
    }
}
