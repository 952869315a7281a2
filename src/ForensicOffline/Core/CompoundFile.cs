/*
 * Parses a compound file held in memory into its directory and reads stream contents from it. The
 * constructor reads the header and gathers the FAT sector list from the header and the DIFAT
 * chain. It then loads the FAT and follows FAT chains for the directory, the mini FAT and the
 * root's mini stream. Read uses the mini stream for streams below the cutoff and regular sectors
 * otherwise, while Children walks a storage's sibling tree. Both rely on tables the constructor
 * loads once.
 */
namespace ForensicOffline.Core;

/// <summary>
/// Microsoft's Compound File Binary format (.doc .xls .ppt .msg): sectors grouped by a file
/// allocation table into named streams. A corrupt or truncated file raises InvalidDataException.
/// </summary>
public sealed class CompoundFile
{
    private readonly byte[] _data;
    /// <summary>
    /// Sector size in bytes, either 512 or 4096.
    /// </summary>
    private readonly int _sector;
    /// <summary>
    /// Streams smaller than this many bytes live in the mini stream.
    /// </summary>
    private readonly uint _miniCutoff;
    /// <summary>
    /// Maps each sector number to the next sector of its chain; _miniFat does the same for 64-byte
    /// mini sectors inside _mini, which is the root entry's stream.
    /// </summary>
    private readonly uint[] _fat;
    private readonly uint[] _miniFat;
    private readonly byte[] _mini;
    /// <summary>
    /// Reserved sector values; the code treats any value from 0xFFFFFFFC up as not a sector.
    /// </summary>
    private const uint End = 0xFFFFFFFE;
    private const uint Free = 0xFFFFFFFF;
    /// <summary>
    /// Marks an absent sibling or child link in a directory entry.
    /// </summary>
    private const uint NoStream = 0xFFFFFFFF;
    public List<Entry> Entries { get; } = [];

    public CompoundFile(byte[] data)
    {
        _data = data;
        if (data.Length < 512) throw new InvalidDataException("too short for a compound file");
        // The header fields sit at fixed offsets: sector shift at 30, FAT sector count at 44,
        // first directory sector at 48, mini cutoff at 56, mini FAT start at 60, and DIFAT start
        // and count at 68 and 72.
        ushort sectorShift = BitConverter.ToUInt16(data, 30);
        if (sectorShift is not (9 or 12)) throw new InvalidDataException("bad sector size");
        _sector = 1 << sectorShift;
        uint fatSectors = BitConverter.ToUInt32(data, 44);
        uint dirStart = BitConverter.ToUInt32(data, 48);
        _miniCutoff = BitConverter.ToUInt32(data, 56);
        uint miniFatStart = BitConverter.ToUInt32(data, 60);
        uint difatStart = BitConverter.ToUInt32(data, 68);
        uint difatCount = BitConverter.ToUInt32(data, 72);
        // Rounded-up sector count of the file, used to stop chain walks; a 1000-byte file with
        // 512-byte sectors gives 2.
        int maxSectors = (data.Length + _sector - 1) / _sector;

        var fatSects = new List<uint>();
        // The header holds up to 109 FAT sector numbers from offset 76, and special values are
        // skipped.
        for (int i = 0; i < 109 && fatSects.Count < fatSectors; i++)
        {
            uint s = BitConverter.ToUInt32(data, 76 + i * 4);
            if (s < 0xFFFFFFFC) fatSects.Add(s);
        }
        uint difat = difatStart;
        for (int i = 0; i < difatCount && difat < 0xFFFFFFFC && fatSects.Count < fatSectors; i++)
        {
            int o = Offset(difat);
            // Each DIFAT sector holds sector/4 - 1 FAT sector numbers and ends with the number of
            // the next DIFAT sector, which gives 127 entries for 512-byte sectors.
            int perSector = _sector / 4 - 1;
            for (int k = 0; k < perSector && fatSects.Count < fatSectors; k++)
            {
                uint s = BitConverter.ToUInt32(data, o + k * 4);
                if (s < 0xFFFFFFFC) fatSects.Add(s);
            }
            difat = BitConverter.ToUInt32(data, o + perSector * 4);
        }
        // Each FAT sector contributes sector/4 entries, indexed by sector number.
        _fat = new uint[fatSects.Count * (_sector / 4)];
        for (int i = 0; i < fatSects.Count; i++)
        {
            int o = Offset(fatSects[i]);
            for (int k = 0; k < _sector / 4; k++) _fat[i * (_sector / 4) + k] = BitConverter.ToUInt32(data, o + k * 4);
        }

        // The directory is a regular chain with no size limit, read as 128-byte entries.
        byte[] dir = ReadChain(dirStart, _fat, _sector, (s, b, o) => Copy(Offset(s), b, o, _sector), long.MaxValue, maxSectors);
        for (int e = 0; e + 128 <= dir.Length; e += 128)
        {
            ushort nameLen = BitConverter.ToUInt16(dir, e + 64);
            byte type = dir[e + 66];
            // The name length counts UTF-16 bytes including the terminator, hence the minus 2.
            // 'Root Entry' has length 22 and 20 bytes of text.
            string name = nameLen >= 2 ? System.Text.Encoding.Unicode.GetString(dir, e, Math.Min(64, (int)nameLen) - 2) : "";
            Entries.Add(new Entry
            {
                Name = name,
                Type = type,
                Left = BitConverter.ToUInt32(dir, e + 68),
                Right = BitConverter.ToUInt32(dir, e + 72),
                Child = BitConverter.ToUInt32(dir, e + 76),
                Start = BitConverter.ToUInt32(dir, e + 116),
                Size = (long)BitConverter.ToUInt64(dir, e + 120) & 0xFFFFFFFF,
            });
        }
        // Entry 0 must be the root storage (type 5), whose stream is the mini stream.
        if (Entries.Count == 0 || Entries[0].Type != 5) throw new InvalidDataException("no root entry");

        byte[] miniFat = ReadChain(miniFatStart, _fat, _sector, (s, b, o) => Copy(Offset(s), b, o, _sector), long.MaxValue, maxSectors);
        _miniFat = new uint[miniFat.Length / 4];
        // Reinterprets the mini FAT bytes as entries, and a trailing partial entry is dropped.
        Buffer.BlockCopy(miniFat, 0, _miniFat, 0, _miniFat.Length * 4);
        var root = Entries[0];
        // The mini stream is cut to the root's size, and a root with no start sector gets an empty
        // one.
        _mini = root.Start < 0xFFFFFFFC ? ReadChain(root.Start, _fat, _sector, (s, b, o) => Copy(Offset(s), b, o, _sector), root.Size, maxSectors) : [];
    }

    /// <summary>
    /// Sector n starts at (n + 1) times the sector size, because the header fills the slot before
    /// sector 0. A sector may run past the end of the file as long as it starts no later than the
    /// end. Copy then fills only the bytes that exist and leaves the rest zero.
    /// </summary>
    private int Offset(uint sector)
    {
        long off = (sector + 1L) * _sector;
        if (off < 0 || off + _sector > _data.Length + (long)_sector) throw new InvalidDataException("sector outside the file");
        return (int)off;
    }

    private void Copy(int off, byte[] buf, int o, int n)
    {
        int k = Math.Min(n, _data.Length - off);
        if (k > 0) Buffer.BlockCopy(_data, off, buf, o, k);
    }

    /// <summary>
    /// Follows a chain from start through the table until it meets a special value or an index
    /// outside the table. The buffer holds whole sectors and is trimmed to limit, so a 700-byte
    /// stream with 512-byte sectors reads two sectors and returns 700 bytes.
    /// </summary>
    private static byte[] ReadChain(uint start, uint[] fat, int size, Action<uint, byte[], int> copy, long limit, int maxSectors)
    {
        var chain = new List<uint>();
        uint s = start;
        // A cycle in the chain stops at the number of sectors the file can hold.
        while (s < 0xFFFFFFFC && s < fat.Length && chain.Count <= maxSectors) { chain.Add(s); s = fat[(int)s]; }
        long total = (long)chain.Count * size;
        if (limit < total) total = Math.Max(0, limit);
        var buf = new byte[chain.Count * size];
        for (int i = 0; i < chain.Count; i++) copy(chain[i], buf, i * size);
        return total < buf.Length ? buf[..(int)total] : buf;
    }

    public byte[] Read(Entry e)
    {
        // Only stream entries (type 2) have content; storages and empty streams give an empty
        // array.
        if (e.Type != 2 || e.Size == 0) return [];
        if (e.Size < _miniCutoff)
            return ReadChain(e.Start, _miniFat, 64, (s, buf, o) => { long a = s * 64L; if (a + 64 <= _mini.Length) Buffer.BlockCopy(_mini, (int)a, buf, o, 64); }, e.Size, _mini.Length / 64 + 1);
        return ReadChain(e.Start, _fat, _sector, (s, b, o) => Copy(Offset(s), b, o, _sector), e.Size, _data.Length / _sector + 1);
    }

    /// <summary>
    /// Yields the entries directly inside a storage by walking its sibling tree from Child through
    /// Left and Right, in stack order rather than name order. The seen set and the index check stop
    /// loops and out-of-range links.
    /// </summary>
    public IEnumerable<Entry> Children(Entry storage)
    {
        var seen = new HashSet<uint>();
        var todo = new Stack<uint>();
        if (storage.Child != NoStream) todo.Push(storage.Child);
        while (todo.Count > 0)
        {
            uint i = todo.Pop();
            if (i >= Entries.Count || !seen.Add(i)) continue;
            var e = Entries[(int)i];
            yield return e;
            if (e.Left != NoStream) todo.Push(e.Left);
            if (e.Right != NoStream) todo.Push(e.Right);
        }
    }

    public Entry Root => Entries[0];

    public sealed class Entry
    {
        public required string Name { get; init; }
        public required int Type { get; init; }
        public uint Left, Right, Child, Start;
        public long Size;
    }
}
