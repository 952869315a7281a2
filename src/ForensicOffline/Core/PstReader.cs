/*
 * Outlook data files (.pst/.ost). IsPst knows the file by its "!BDN" header and the constructor
 * reads the format version. Reading the messages themselves (the node and block b-trees, heaps and
 * property tables) is not written yet: the constructor says so with NotSupportedException, which
 * the scanner reports on the file's row instead of its messages.
 */
using System.Buffers.Binary;

namespace ForensicOffline.Core;

public sealed class PstReader
{
    public sealed class Message
    {
        public uint ParentNid;
        public List<(int Id, int Type, object Value)> Props { get; } = new();
        public List<(string FileName, byte[]? Bytes, bool IsMessage)> Attachments { get; } = new();
    }

    public static bool IsPst(ReadOnlySpan<byte> head) =>
        head.Length >= 12 && head[0] == (byte)'!' && head[1] == (byte)'B' && head[2] == (byte)'D' && head[3] == (byte)'N';

    public int Version { get; }

    public PstReader(Stream stream)
    {
        var head = new byte[12];
        if (stream.ReadAtLeast(head, 12, false) < 12 || !IsPst(head)) throw new InvalidDataException("not an Outlook data file");
        Version = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(10));
        throw new NotSupportedException($"version {Version} (" + (Version >= 23 ? "Unicode" : "ANSI") + "): its messages can't be read by this build");
    }

    public IEnumerable<Message> Messages(Action onFailed, CancellationToken cancel) => [];

    public string FolderName(uint nid) => "";
}
