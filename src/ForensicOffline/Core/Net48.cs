/*
 * What .NET Framework 4.8 lacks and the Core code uses: array slicing by range (a[1..4]), AES-GCM
 * for the password-protected HTML pages (the page script decrypts with WebCrypto's AES-GCM), and
 * ZipArchiveEntry.IsEncrypted. Each does the same work as its modern .NET counterpart.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;

namespace System.Runtime.CompilerServices
{
    internal static class RuntimeHelpers
    {
        /// <summary>
        /// GetOffsetAndLength resolves from-end indexes and throws on an out-of-range index. For a
        /// 10-element array, 2..^3 gives offset 2 and length 5, and the result is a new copy.
        /// </summary>
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}

namespace ForensicOffline.Core
{
    /// <summary>The tag didn't match: wrong key or changed data.</summary>
    public sealed class AuthenticationTagMismatchException : CryptographicException { }

    /// <summary>AES-GCM with a 12-byte nonce and no associated data (NIST SP 800-38D).</summary>
    internal sealed class AesGcm : IDisposable
    {
        /// <summary>
        /// A single-block ECB encryptor with no padding serves as the raw AES block function for
        /// both the counter key stream and the tag mask.
        /// </summary>
        private readonly Aes _aes = Aes.Create();
        private readonly ICryptoTransform _ecb;
        /// <summary>
        /// These hold the GHASH key H = AES_K(0¹²⁸) as its high and low 64-bit big-endian halves,
        /// set once in the constructor.
        /// </summary>
        private readonly ulong _hHi, _hLo;
        private readonly int _tagSize;

        public AesGcm(byte[] key, int tagSize)
        {
            // Setting Aes.Key throws for a key that is not 16, 24 or 32 bytes long.
            _aes.Key = key; _aes.Mode = CipherMode.ECB; _aes.Padding = PaddingMode.None;
            _ecb = _aes.CreateEncryptor();
            _tagSize = tagSize;
            var h = Block(new byte[16]);
            _hHi = BinaryPrimitives.ReadUInt64BigEndian(h); _hLo = BinaryPrimitives.ReadUInt64BigEndian(h.AsSpan(8));
        }

        /// <summary>
        /// The input must hold at least 16 bytes, and exactly one block is encrypted.
        /// </summary>
        private byte[] Block(byte[] b) => _ecb.TransformFinalBlock(b, 0, 16);

        /// <summary>
        /// The ciphertext is written first because the tag is computed over it. The tag is cut to
        /// the caller's tag span, and cipher must be at least as long as plain.
        /// </summary>
        public void Encrypt(byte[] nonce, ReadOnlySpan<byte> plain, Span<byte> cipher, Span<byte> tag)
        {
            Ctr(nonce, plain, cipher);
            Tag(nonce, cipher).AsSpan(0, tag.Length).CopyTo(tag);
        }

        public void Decrypt(byte[] nonce, ReadOnlySpan<byte> cipher, ReadOnlySpan<byte> tag, Span<byte> plain)
        {
            // The comparison takes the same time wherever the tags differ. On a mismatch nothing
            // is decrypted and the output span is zeroed, so no unauthenticated text is left
            // behind.
            if (!CryptographicOperations.FixedTimeEquals(Tag(nonce, cipher).AsSpan(0, tag.Length), tag))
            {
                plain.Clear();
                throw new AuthenticationTagMismatchException();
            }
            Ctr(nonce, cipher, plain);
        }

        /// <summary>
        /// This forms the 12-byte nonce followed by a 32-bit big-endian block counter. Counter 1 is
        /// J0, which masks the tag, and counters from 2 up give the data key stream.
        /// </summary>
        private static byte[] Counter(byte[] nonce, uint n)
        {
            var c = new byte[16];
            nonce.CopyTo(c, 0);
            BinaryPrimitives.WriteUInt32BigEndian(c.AsSpan(12), n);
            return c;
        }

        /// <summary>
        /// Block k uses counter 2 + k. A 20-byte input takes counters 2 and 3 and uses only 4 bytes
        /// of the second key stream block. Because XOR undoes itself, the same method both encrypts
        /// and decrypts.
        /// </summary>
        private void Ctr(byte[] nonce, ReadOnlySpan<byte> input, Span<byte> output)
        {
            for (int i = 0; i < input.Length; i += 16)
            {
                var ks = Block(Counter(nonce, (uint)(2 + i / 16)));
                for (int j = 0; j < 16 && i + j < input.Length; j++) output[i + j] = (byte)(input[i + j] ^ ks[j]);
            }
        }

        /// <summary>
        /// This is GHASH over the ciphertext, then XOR with AES_K(J0). With no associated data, the
        /// final length block is 0 in its high half and the ciphertext length in bits in its low
        /// half; for a 20-byte text that is 160.
        /// </summary>
        private byte[] Tag(byte[] nonce, ReadOnlySpan<byte> cipher)
        {
            ulong hi = 0, lo = 0;
            var block = new byte[16];
            for (int i = 0; i < cipher.Length; i += 16)
            {
                // Clearing the block first zero-pads a short final block; without it, bytes left
                // from the previous block would enter the hash.
                Array.Clear(block, 0, 16);
                cipher.Slice(i, Math.Min(16, cipher.Length - i)).CopyTo(block);
                (hi, lo) = Mul(hi ^ BinaryPrimitives.ReadUInt64BigEndian(block), lo ^ BinaryPrimitives.ReadUInt64BigEndian(block.AsSpan(8)));
            }
            (hi, lo) = Mul(hi, lo ^ (ulong)cipher.Length * 8);
            // This is the tag mask AES_K(nonce‖1), XORed half by half with the GHASH result.
            var s = Block(Counter(nonce, 1));
            BinaryPrimitives.WriteUInt64BigEndian(s, BinaryPrimitives.ReadUInt64BigEndian(s) ^ hi);
            BinaryPrimitives.WriteUInt64BigEndian(s.AsSpan(8), BinaryPrimitives.ReadUInt64BigEndian(s.AsSpan(8)) ^ lo);
            return s;
        }

        /// <summary>
        /// This multiplies X by H in GF(2¹²⁸) in GCM's bit order. X's bits are read from the most
        /// significant bit down, V is shifted right each step, and when a 1 bit falls off, V is
        /// reduced with R = 0xE1 followed by 120 zero bits.
        /// </summary>
        private (ulong, ulong) Mul(ulong xHi, ulong xLo)
        {
            ulong zHi = 0, zLo = 0, vHi = _hHi, vLo = _hLo;
            for (int i = 0; i < 128; i++)
            {
                if (((i < 64 ? xHi >> (63 - i) : xLo >> (127 - i)) & 1) != 0) { zHi ^= vHi; zLo ^= vLo; }
                bool carry = (vLo & 1) != 0;
                vLo = (vLo >> 1) | (vHi << 63); vHi >>= 1;
                if (carry) vHi ^= 0xE100000000000000UL;
            }
            return (zHi, zLo);
        }

        public void Dispose() { _ecb.Dispose(); _aes.Dispose(); }
    }

    internal static class ZipEntryExtensions
    {
        /// <summary>
        /// The private field is looked up once. If it is not found, Flags is null and IsEncrypted
        /// gives false for every entry.
        /// </summary>
        private static readonly FieldInfo? Flags = typeof(ZipArchiveEntry).GetField("_generalPurposeBitFlag", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>Bit 0 of the entry's general-purpose flags: the entry is encrypted.</summary>
        extension(ZipArchiveEntry entry)
        {
            // Convert.ToInt32 reads the field whatever integer type it has, and a set bit 0 means
            // the entry is encrypted.
            public bool IsEncrypted => Flags?.GetValue(entry) is { } f && (Convert.ToInt32(f) & 1) != 0;
        }
    }
}
