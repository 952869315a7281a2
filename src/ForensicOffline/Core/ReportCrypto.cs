/*
 * Seals scan reports behind a password in two independent ways. EncryptHtml gzips a page, encrypts
 * it with AES-256-GCM under a PBKDF2-SHA256 key and embeds the salt, nonce and ciphertext in a
 * page whose script reverses those steps; DecryptHtml reads those same constants back. ZipWriter
 * hands out one EntryStream at a time, whose writes pass through deflate and EncryptStream
 * (AES-CTR via Ctr, plus HMAC-SHA1) into the file, and closing it patches the entry's header.
 * Reading runs backwards: FindEntry locates the entry, OpenEntry checks the password verifier and
 * returns a DecryptStream, wrapped in VerifiedInflate for deflated entries so the authentication
 * code is checked at the end.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;

namespace ForensicOffline.Core;

/// <summary>Password protection for reports, in two forms. The first is a self-decrypting HTML page:
/// AES-256-GCM under a PBKDF2-SHA256 key, opened in the browser with WebCrypto. The second is an
/// AES-256 encrypted ZIP in the WinZip AE-2 format, written and read as streams.</summary>
public static partial class ReportCrypto
{
    /// <summary>
    /// The archive's file name inside a report folder; IsEncryptedFolder and OpenReportFile both
    /// look for it by this exact name.
    /// </summary>
    public const string DataZip = "findings-encrypted.zip";
    /// <summary>
    /// Compared against string.Length in PasswordProblem, so it counts UTF-16 code units, not
    /// bytes.
    /// </summary>
    public const int MinPasswordLength = 8;
    /// <summary>
    /// PBKDF2 rounds for sealed pages. The value is written into each page's script as ITER and is
    /// also the count DecryptHtml uses, so the two sides agree only while a page is read with the
    /// constant it was made with.
    /// </summary>
    public const int HtmlIterations = 600000;
    /// <summary>
    /// WinZip AES key derivation uses 1000 PBKDF2-SHA1 rounds; other archivers would derive
    /// different keys if this changed.
    /// </summary>
    private const int ZipIterations = 1000;
    /// <summary>
    /// SaltLen is the 16-byte salt for both forms, KeyLen the 32-byte AES-256 key, and AuthLen the
    /// 10-byte truncated HMAC that closes each encrypted ZIP entry.
    /// </summary>
    private const int SaltLen = 16, KeyLen = 32, AuthLen = 10;

    /// <summary>True if the folder holds the password-sealed ZIP of reports.</summary>
    public static bool IsEncryptedFolder(string folder) =>
        File.Exists(Path.Combine(folder, DataZip));

    /// <summary>Open one report by its relative path. The file is read plain from disk, or from the
    /// archive if it is not on disk. Returns null if neither holds it. An archived report opened
    /// without a password throws <see cref="WrongPasswordException"/>.</summary>
    public static Stream? OpenReportFile(string folder, string name, string? password)
    {
        // A loose file takes precedence over an archived copy with the same name, and it is opened
        // without any password check.
        var loose = Path.Combine(folder, name);
        if (File.Exists(loose)) return new FileStream(loose, FileMode.Open, FileAccess.Read, FileShare.Read);
        var archive = Path.Combine(folder, DataZip);
        // A folder without the archive and an archive without this entry both give null here.
        if (!HasEntry(archive, name)) return null;
        // The null-password check comes after the lookup, so a missing report still returns null
        // rather than demanding a password.
        if (password == null) throw new WrongPasswordException();
        // The returned stream owns the archive's file handle; disposing it closes the file.
        return OpenEntry(archive, name, password);
    }

    /// <summary>Null if the password is acceptable, otherwise why not.</summary>
    public static string? PasswordProblem(string password) =>
        password.Length >= MinPasswordLength ? null
            : $"The password needs at least {MinPasswordLength} characters.";

    // ---- page encryption -------------------------------------------------------------------------

    /// <summary>Seal a finished report page. The compressed HTML is encrypted with AES-256-GCM under a
    /// PBKDF2-SHA256 key; the resulting page decrypts itself in the browser with the same algorithm
    /// (crypto.subtle / WebCrypto). Nothing leaves the machine: the page carries its salt, nonce and
    /// ciphertext, and the key lives only in the visitor's password box.</summary>
    public static string EncryptHtml(string html, string password, string title)
    {
        // The report is gzipped before encryption because ciphertext no longer compresses; the
        // page script undoes this with DecompressionStream('gzip').
        byte[] packed;
        using (var buffer = new MemoryStream())
        {
            // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed, and that
            // disposal flushes the final gzip block and trailer before ToArray.
            using (var gz = new GZipStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
                gz.Write(System.Text.Encoding.UTF8.GetBytes(html));
            packed = buffer.ToArray();
        }

        // A fresh salt and 12-byte nonce on each call mean sealing the same report twice with the
        // same password gives different pages, with no key and nonce pair reused.
        byte[] salt = RandomNumberGenerator.GetBytes(SaltLen);
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        // The UTF-8 bytes of the password match what TextEncoder produces in the page script, so
        // both sides derive the same key.
        byte[] key = new Rfc2898DeriveBytes(System.Text.Encoding.UTF8.GetBytes(password), salt, HtmlIterations, HashAlgorithmName.SHA256).GetBytes(KeyLen);
        var cipher = new byte[packed.Length];
        var tag = new byte[16];
        // A 16-byte tag is what WebCrypto's AES-GCM decrypt expects by default in the page script.
        using (var gcm = new AesGcm(key, 16))
            gcm.Encrypt(nonce, packed, cipher, tag);
        // The derived key is wiped once encryption is done; the GCM instance has already been
        // disposed.
        CryptographicOperations.ZeroMemory(key);

        // WebCrypto expects the tag appended to the ciphertext, so the two are joined. For
        // example, 5,000 packed bytes give a 5,016-byte DATA value.
        var data = new byte[cipher.Length + 16];           // ciphertext + GCM tag
        cipher.CopyTo(data, 0);
        tag.CopyTo(data, cipher.Length);
        // Base64 contains no double quotes or backslashes, so the values can sit unchanged inside
        // the script's quoted string constants.
        return UnlockPage(title, Convert.ToBase64String(salt), Convert.ToBase64String(nonce), Convert.ToBase64String(data));
    }

    /// <summary>Open a page made by <see cref="EncryptHtml"/>. Returns the plain page; anything that
    /// isn't ours, or a wrong password, throws.</summary>
    public static string DecryptHtml(string page, string password)
    {
        // Finds the text const NAME=" as UnlockPage emits it and returns everything up to the next
        // double quote. A page missing any of the three constants is rejected with
        // InvalidDataException.
        string Field(string name)
        {
            string key = "const " + name + "=\"";
            int start = page.IndexOf(key, StringComparison.Ordinal);
            if (start < 0) throw new InvalidDataException("This page isn't an encrypted Forensic Offline report.");
            start += key.Length;
            // If no closing quote follows, IndexOf returns -1 and the range expression throws
            // instead of returning a value.
            return page[start..page.IndexOf('"', start)];
        }

        byte[] salt = Convert.FromBase64String(Field("SALT"));
        byte[] nonce = Convert.FromBase64String(Field("IV"));
        byte[] data = Convert.FromBase64String(Field("DATA"));
        // This is the same derivation as EncryptHtml. A different password yields a different key,
        // which shows up only as a tag mismatch during Decrypt.
        byte[] key = new Rfc2898DeriveBytes(System.Text.Encoding.UTF8.GetBytes(password), salt, HtmlIterations, HashAlgorithmName.SHA256).GetBytes(KeyLen);

        // A 5,016-byte DATA gives 5,000 plain bytes, the last 16 being the tag; DATA shorter than
        // 16 bytes makes the length negative and the allocation throws.
        var plain = new byte[data.Length - 16];          // data is ciphertext + GCM tag
        try
        {
            // A tag mismatch means either a wrong password or changed data, and both reach the
            // caller as WrongPasswordException.
            using var gcm = new AesGcm(key, 16);
            // Decrypt checks the tag over the whole ciphertext, so nothing is gunzipped unless it
            // authenticated.
            gcm.Decrypt(nonce, data.AsSpan(0, plain.Length), data.AsSpan(plain.Length), plain);
        }
        catch (AuthenticationTagMismatchException) { throw new WrongPasswordException(); }

        // The decrypted bytes are the gzip stream made by EncryptHtml, read back as UTF-8 text.
        using var gz = new GZipStream(new MemoryStream(plain), CompressionMode.Decompress);
        using var reader = new StreamReader(gz, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// A cheap test for a sealed page. It returns true only if the file exists and the marker
    /// attribute UnlockPage puts on the html element appears in its first 4,096 characters.
    /// </summary>
    public static bool IsEncryptedPage(string path)
    {
        if (!File.Exists(path)) return false;
        using var reader = new StreamReader(path);
        char[] buffer = new char[4096];
        // The marker is in the opening html tag near the top of the page, so a single bounded read
        // is enough to find it.
        int read = reader.Read(buffer, 0, buffer.Length);
        return new string(buffer, 0, read).Contains("data-fo-encrypted", StringComparison.Ordinal);
    }

    /// <summary>The little decrypting page: a password box, WebCrypto, and the report it restores.</summary>
    private static string UnlockPage(string title, string salt, string iv, string data) => $$"""
<!DOCTYPE html>
<html lang="en" data-fo-encrypted="1"><head><meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<title>{{WebUtility.HtmlEncode(Branding.Title(title))}} (password protected)</title>
<style>{{Branding.BrandCss}}
*{box-sizing:border-box}body{margin:0;font:15px/1.5 "Segoe UI",Roboto,Arial,sans-serif;background:#f6f7f9;color:#1d2330;
display:flex;align-items:center;justify-content:center;min-height:100vh}
.box{background:#fff;border:1px solid #e3e6eb;border-radius:12px;box-shadow:0 8px 30px rgba(0,0,0,.08);width:420px;max-width:92vw;overflow:hidden}
.top{background:#0F766E;color:#fff;padding:18px 24px}.top h1{margin:0;font-size:19px}.top .sub{color:#ccfbf1;font-size:13px}
form{padding:20px 24px 24px}label{font-size:13px;color:#667085}
input{width:100%;margin:6px 0 14px;padding:10px 12px;border:1px solid #d0d5dd;border-radius:8px;font:inherit}
input:focus{outline:none;border-color:#0D9488;box-shadow:0 0 0 3px rgba(13,148,136,.15)}
button{width:100%;padding:10px;border:0;border-radius:8px;background:#0D9488;color:#fff;font:inherit;font-weight:600;cursor:pointer}
button:hover{background:#0F766E}button:disabled{background:#98a2b3;cursor:wait}
#msg{min-height:20px;margin-top:10px;font-size:13px;color:#b42318}.small{font-size:12px;color:#667085;margin-top:12px}
</style></head><body>
<div class="box"><div class="top">{{Branding.Mark()}}<h1>{{WebUtility.HtmlEncode(title)}}</h1><div class="sub">Password protected</div></div>
<form id="f"><label for="pw">This report is password protected. Enter the password to open it.</label>
<input id="pw" type="password" autocomplete="off" autofocus>
<button id="go" type="submit">Open report</button><div id="msg"></div>
<div class="small">The report is decrypted in this browser only, offline. It holds personal information (POPIA): close it when you're done.</div></form></div>
<script>
const SALT="{{salt}}";const IV="{{iv}}";const DATA="{{data}}";const ITER={{HtmlIterations}};
const b64=s=>Uint8Array.from(atob(s),c=>c.charCodeAt(0));
document.getElementById('f').addEventListener('submit',async e=>{e.preventDefault();
const msg=document.getElementById('msg'),go=document.getElementById('go');msg.textContent='';
if(!window.crypto||!crypto.subtle||!window.DecompressionStream){msg.textContent='This browser can\'t open encrypted reports. Use a current Edge, Chrome or Firefox.';return;}
go.disabled=true;go.textContent='Opening...';
try{const base=await crypto.subtle.importKey('raw',new TextEncoder().encode(document.getElementById('pw').value),'PBKDF2',false,['deriveKey']);
const key=await crypto.subtle.deriveKey({name:'PBKDF2',salt:b64(SALT),iterations:ITER,hash:'SHA-256'},base,{name:'AES-GCM',length:256},false,['decrypt']);
const packed=await crypto.subtle.decrypt({name:'AES-GCM',iv:b64(IV)},key,b64(DATA));
const html=await new Response(new Blob([packed]).stream().pipeThrough(new DecompressionStream('gzip'))).text();
document.open();document.write(html);document.close();}
catch(err){go.disabled=false;go.textContent='Open report';msg.textContent='That password is wrong.';document.getElementById('pw').select();} });
</script></body></html>
""";

    // ---- encrypted zip (WinZip AES, AE-2) -----------------------------------------------------------

    /// <summary>The key material for one entry, derived from the password and the entry's salt: the AES
    /// key, the HMAC key and the two-byte password verifier. The format fixes PBKDF2-SHA1 with 1000
    /// rounds.</summary>
    private static (byte[] Aes, byte[] Hmac, byte[] Check) ZipKeys(string password, byte[] salt)
    {
        // Derives 66 bytes in one pass: 32 for the AES key, 32 for the HMAC-SHA1 key and 2 for the
        // password verifier stored ahead of the ciphertext.
        byte[] derived = new Rfc2898DeriveBytes(System.Text.Encoding.UTF8.GetBytes(password), salt, ZipIterations, HashAlgorithmName.SHA1).GetBytes(66);
        return (derived[..KeyLen], derived[KeyLen..64], derived[64..]);
    }

    /// <summary>
    /// MS-DOS packed time and date. Seconds are stored halved, so 14:37:58 gives 14&lt;&lt;11 |
    /// 37&lt;&lt;5 | 29 = 29885; years count from 1980 in the top seven bits of the date.
    /// </summary>
    private static (ushort Time, ushort Date) DosTime(DateTime t) =>
        ((ushort)(t.Hour << 11 | t.Minute << 5 | t.Second / 2),
         (ushort)((t.Year - 1980) << 9 | t.Month << 5 | t.Day));

    /// <summary>Open one entry of an encrypted ZIP for reading. A wrong password throws
    /// <see cref="WrongPasswordException"/>. Damaged or altered data throws when the end of the entry
    /// is reached.</summary>
    public static Stream OpenEntry(string zipPath, string name, string password)
    {
        // The file is opened outside the try, so a failure to open simply propagates. Inside the
        // try any failure disposes it, and on success the returned stream takes ownership of it.
        var fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // FindEntry throws InvalidDataException for a file that doesn't end with an
            // end-of-central-directory record, and returns null when the name is absent.
            var found = FindEntry(fs, name)
                ?? throw new FileNotFoundException(name + " isn't in " + Path.GetFileName(zipPath) + ".");
            var (offset, compressed, method) = found;

            // The local header is re-read because its own name and extra lengths, at offsets 26
            // and 28, decide where the data starts, and they need not match the central
            // directory's.
            var header = new byte[30];
            fs.Position = offset;
            fs.ReadExactly(header);
            long dataStart = offset + 30
                + BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(26))
                + BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(28));

            // Entry data layout: a 16-byte salt, a 2-byte verifier, the ciphertext, then a 10-byte
            // authentication code.
            fs.Position = dataStart;
            var salt = new byte[SaltLen];
            fs.ReadExactly(salt);
            var check = new byte[2];
            fs.ReadExactly(check);
            var (aesKey, hmacKey, verifier) = ZipKeys(password, salt);
            // The two-byte verifier screens out most wrong passwords, but about one in 65,536
            // still passes; the HMAC check at the end of the entry catches those.
            if (!check.AsSpan().SequenceEqual(verifier)) throw new WrongPasswordException();

            // Example: a stored size of 1,028 leaves 1,028 - 16 - 2 - 10 = 1,000 ciphertext bytes.
            long length = compressed - SaltLen - 2 - AuthLen;
            var auth = new byte[AuthLen];
            // The authentication code trails the ciphertext. It is read first, then the position
            // is restored to the ciphertext start, where DecryptStream begins reading.
            long resume = fs.Position;
            fs.Position = dataStart + SaltLen + 2 + length;
            fs.ReadExactly(auth);
            fs.Position = resume;

            var decrypt = new DecryptStream(fs, length, aesKey, hmacKey, auth);
            // Method 8 is deflate, as recorded in the AES extra field. Any other method returns
            // the raw decrypted bytes, which are still checked when the stream reports its end.
            return method == 8 ? new VerifiedInflate(decrypt) : decrypt;
        }
        catch
        {
            // This runs only on failure; on success the returned stream disposes the file.
            fs.Dispose();
            throw;
        }
    }

    /// <summary>True when the archive exists and holds the entry.</summary>
    private static bool HasEntry(string zipPath, string name)
    {
        if (!File.Exists(zipPath)) return false;
        using var fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return FindEntry(fs, name) is not null;
    }

    /// <summary>Look up an entry in the central directory: its local header offset, its stored size
    /// and the real compression method from the AES extra field.</summary>
    private static (long Offset, long Compressed, int Method)? FindEntry(FileStream fs, string name)
    {
        // The end-of-central-directory record is looked for only in the final 22 bytes, so an
        // archive comment after it makes the signature test fail.
        if (fs.Length < 22) throw new InvalidDataException("Not a zip file.");
        var end = new byte[22];
        fs.Position = fs.Length - 22;
        fs.ReadExactly(end);
        if (BinaryPrimitives.ReadUInt32LittleEndian(end) != 0x06054B50)
            throw new InvalidDataException("Not a zip file written by Forensic Offline.");

        // Offset 10 holds the total entry count and offset 16 the start of the central directory.
        int count = BinaryPrimitives.ReadUInt16LittleEndian(end.AsSpan(10));
        fs.Position = BinaryPrimitives.ReadUInt32LittleEndian(end.AsSpan(16));
        for (int entry = 0; entry < count; entry++)
        {
            // Each central directory record is 46 fixed bytes followed by the name, extra field
            // and comment. They are read in that order so the stream lands on the next record.
            var record = new byte[46];
            fs.ReadExactly(record);
            ushort nameLength = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(28));
            int extraLength = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(30));
            int commentLength = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(32));
            var nameBytes = new byte[nameLength];
            fs.ReadExactly(nameBytes);
            var extra = new byte[extraLength];
            fs.ReadExactly(extra);
            fs.Position += commentLength;
            // Names are compared exactly and case-sensitively after decoding as UTF-8, and the
            // first match wins.
            if (System.Text.Encoding.UTF8.GetString(nameBytes) != name) continue;

            // Defaults to 8 (deflate) when the entry carries no AES extra field.
            int method = 8;
            int at = 0;
            // Walks the extra field's id and size blocks. In the 0x9901 block the data holds
            // vendor version, vendor id and strength, then the real method 5 bytes into the data,
            // hence at + 9.
            while (at + 4 <= extra.Length)
            {
                ushort id = BinaryPrimitives.ReadUInt16LittleEndian(extra.AsSpan(at));
                ushort size = BinaryPrimitives.ReadUInt16LittleEndian(extra.AsSpan(at + 2));
                if (id == 0x9901 && size >= 7)
                    method = BinaryPrimitives.ReadUInt16LittleEndian(extra.AsSpan(at + 9));
                at += 4 + size;
            }
            // Offsets 42 and 20 are the local header offset and the compressed size. Both are
            // 32-bit fields, so ZIP64 archives are not read.
            return (BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(42)),
                    BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(20)),
                    method);
        }
        return null;
    }

    /// <summary>AES-CTR keystream with the little-endian counter the WinZip format uses.</summary>
    private sealed class Ctr : IDisposable
    {
        /// <summary>
        /// Index of the next unused keystream byte in _stream. Keystream left over from one
        /// Transform call is used by the next, so where callers split their buffers doesn't change
        /// the output.
        /// </summary>
        private int _pos;
        private readonly Aes _aes = Aes.Create();
        /// <summary>
        /// A 128-bit counter kept little-endian. It starts at zero and is incremented before use,
        /// so the first block encrypts a counter of 1.
        /// </summary>
        private readonly byte[] _counter = new byte[16];
        private byte[] _stream = Array.Empty<byte>();

        public Ctr(byte[] key)
        {
            _aes.Key = key;
            _aes.Mode = CipherMode.ECB; _aes.Padding = PaddingMode.None;
        }

        /// <summary>
        /// XORs the keystream into data in place, so the same call both encrypts and decrypts.
        /// </summary>
        public void Transform(Span<byte> data)
        {
            int done = 0;
            while (done < data.Length)
            {
                if (_pos >= _stream.Length)
                    Refill(Math.Max(1, Math.Min(4096, (data.Length - done + 15) / 16)));
                int take = Math.Min(data.Length - done, _stream.Length - _pos);
                for (int i = 0; i < take; i++)
                    data[done + i] ^= _stream[_pos + i];
                done += take;
                _pos += take;
            }
        }

        private void Refill(int blocks)
        {
            var counters = new byte[blocks * 16];
            for (int block = 0; block < blocks; block++)
            {
                // Adds one to the little-endian counter: byte i is bumped, and the carry moves on
                // only while that byte wrapped to zero.
                for (int i = 0; i < 16 && ++_counter[i] == 0; i++) { }
                _counter.CopyTo(counters, block * 16);
            }
            // Encrypting the counter blocks with ECB and no padding yields the CTR keystream, one
            // 16-byte block per counter.
            _stream = _aes.CreateEncryptor().TransformFinalBlock(counters, 0, counters.Length);
            _pos = 0;
        }

        public void Dispose()
        {
            _aes.Dispose();
        }
    }

    /// <summary>Writes an AES-256 encrypted ZIP one entry at a time. Each entry is deflated, then
    /// encrypted and authenticated as it streams.</summary>
    public sealed class ZipWriter : IDisposable
    {
        private readonly FileStream _fs;
        private readonly string _password;
        /// <summary>
        /// Set while an entry stream is outstanding. Only one entry can be open at a time because
        /// its header is patched in place when it finishes.
        /// </summary>
        private bool _open;
        private bool _disposed;
        /// <summary>
        /// What the central directory needs for each finished entry, kept in write order.
        /// </summary>
        private readonly List<(string Name, long Offset, uint Compressed, uint Plain)> _entries = new();
        /// <summary>
        /// One timestamp, taken when the writer is created, is stamped on every entry's headers.
        /// </summary>
        private readonly (ushort Time, ushort Date) _stamp = DosTime(DateTime.Now);

        public ZipWriter(string path, string password)
        {
            _password = password;
            // FinishEntry seeks back to patch sizes, so the stream must be seekable and writable.
            // FileMode.Create overwrites an existing archive.
            _fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>Start a new entry; dispose the returned stream to finish it.</summary>
        public Stream OpenEntry(string name)
        {
            if (_open) throw new InvalidOperationException("Finish the previous entry first.");
            _open = true;
            byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
            // The entry's local header offset, kept for the later header patch and for the central
            // directory.
            long offset = _fs.Position;
            // Sizes are unknown until the entry is finished, so zeros are written now and
            // FinishEntry replaces them.
            WriteLocalHeader(nameBytes, 0, 0);
            // Each entry gets its own salt and therefore its own AES and HMAC keys.
            byte[] salt = RandomNumberGenerator.GetBytes(SaltLen);
            var (aesKey, hmacKey, check) = ZipKeys(_password, salt);
            _fs.Write(salt);
            _fs.Write(check);
            var encrypt = new EncryptStream(_fs, aesKey, hmacKey);
            // Writes flow from EntryStream through DeflateStream and EncryptStream into the file.
            // leaveOpen stops the deflater from disposing the encryptor, whose authentication code
            // FinishEntry still needs.
            return new EntryStream(new DeflateStream(encrypt, CompressionLevel.Optimal, leaveOpen: true), this, encrypt, nameBytes, offset);
        }

        /// <summary>
        /// EntryStream calls this once the deflater has flushed, so every ciphertext byte is
        /// already written and hashed.
        /// </summary>
        internal void FinishEntry(EncryptStream enc, long plain, byte[] nameBytes, long offset)
        {
            // The code is taken before the encryptor is disposed, because disposing it also
            // disposes its HMAC.
            _fs.Write(enc.AuthCode());
            enc.Dispose();
            // The stored size counts salt, verifier, ciphertext and code, so 1,000 ciphertext
            // bytes give 1,028.
            long compressed = SaltLen + 2 + enc.Written + AuthLen;
            // Both sizes go into 32-bit header fields.
            if (compressed > uint.MaxValue || plain > uint.MaxValue)
                throw new IOException("A report file is too big (over 4 GB) to encrypt. Lower the finding limit and scan again.");
            long resume = _fs.Position;
            // The rewritten header has the same length because the same name and 11-byte extra
            // field are written again, so the entry data after it is untouched.
            _fs.Position = offset;
            WriteLocalHeader(nameBytes, (uint)compressed, (uint)plain);
            _fs.Position = resume;
            // The name is kept as text and re-encoded to UTF-8 when the central directory is
            // written.
            _entries.Add((System.Text.Encoding.UTF8.GetString(nameBytes), offset, (uint)compressed, (uint)plain));
            _open = false;
        }

        /// <summary>The AES extra field: AE-2, AES-256, deflate inside.</summary>
        private static byte[] Extra()
        {
            // Lays out 11 bytes: id 0x9901, data size 7, vendor version 2 (AE-2), vendor id "AE",
            // strength 3 (AES-256), then the actual method 8 (deflate), which FindEntry reads back
            // at offset 9.
            var extra = new byte[11];
            BinaryPrimitives.WriteUInt16LittleEndian(extra.AsSpan(0), 0x9901);
            BinaryPrimitives.WriteUInt16LittleEndian(extra.AsSpan(2), 7);
            BinaryPrimitives.WriteUInt16LittleEndian(extra.AsSpan(4), 2);
            extra[6] = (byte)'A';
            extra[7] = (byte)'E';
            extra[8] = 3;
            BinaryPrimitives.WriteUInt16LittleEndian(extra.AsSpan(9), 8);
            return extra;
        }

        private void WriteLocalHeader(byte[] name, uint comp, uint plain)
        {
            var header = new byte[30];
            // Local header fields: the signature, version 5.1 (51) needed for AES, flags 0x0801
            // marking encryption and UTF-8 names, and method 99 for WinZip AES. The CRC at offset
            // 14 stays zero because AE-2 relies on the HMAC instead.
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0), 0x04034B50);
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4), 51);
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(6), 0x0801);
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(8), 99);
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(10), _stamp.Time);
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(12), _stamp.Date);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(18), comp);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(22), plain);
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(26), (ushort)name.Length);
            // The extra field length is always the 11 bytes from Extra().
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(28), 11);
            _fs.Write(header);
            _fs.Write(name);
            _fs.Write(Extra());
        }

        /// <summary>
        /// Writes the central directory and the end record after the last entry, then closes the
        /// file; later calls return at once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // The directory starts wherever the last entry ended.
            long directoryStart = _fs.Position;
            foreach (var (name, offset, compressed, plain) in _entries)
            {
                byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
                var record = new byte[46];
                // Holds the same fields as the local header, shifted by the version-made-by field
                // at offset 4. Offset 42 links each record back to its local header.
                BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(0), 0x02014B50);
                BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(4), 51);
                BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(6), 51);
                BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(8), 0x0801);
                BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(10), 99);
                BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(12), _stamp.Time);
                BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(14), _stamp.Date);
                BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(20), compressed);
                BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(24), plain);
                BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(28), (ushort)nameBytes.Length);
                BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(30), 11);
                BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(42), (uint)offset);
                _fs.Write(record);
                _fs.Write(nameBytes);
                _fs.Write(Extra());
            }

            long directorySize = _fs.Position - directoryStart;
            var end = new byte[22];
            BinaryPrimitives.WriteUInt32LittleEndian(end.AsSpan(0), 0x06054B50);
            // Entry counts are 16-bit and offsets 32-bit, as in a classic non-ZIP64 archive.
            BinaryPrimitives.WriteUInt16LittleEndian(end.AsSpan(8), (ushort)_entries.Count);
            BinaryPrimitives.WriteUInt16LittleEndian(end.AsSpan(10), (ushort)_entries.Count);
            BinaryPrimitives.WriteUInt32LittleEndian(end.AsSpan(12), (uint)directorySize);
            BinaryPrimitives.WriteUInt32LittleEndian(end.AsSpan(16), (uint)directoryStart);
            // The end record comes last, so FindEntry can find it in the file's final 22 bytes.
            _fs.Write(end);
            _fs.Dispose();
        }
    }

    /// <summary>Encrypts with AES-CTR and authenticates the ciphertext with HMAC-SHA1 as it is written.</summary>
    internal sealed class EncryptStream : Stream
    {
        private readonly Stream _out;
        private readonly Ctr _ctr;
        private readonly IncrementalHash _hmac;

        /// <summary>
        /// Counts the ciphertext bytes written so far. This equals the deflated length because CTR
        /// adds no padding.
        /// </summary>
        public long Written { get; private set; }

        public EncryptStream(Stream output, byte[] aesKey, byte[] hmacKey)
        {
            _out = output;
            _ctr = new Ctr(aesKey);
            _hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA1, hmacKey);
        }

        public override void Write(byte[] buffer, int offset, int count) =>
            Write(buffer.AsSpan(offset, count));

        public void Write(ReadOnlySpan<byte> buffer)
        {
            // The data is copied because the input span is read-only and Transform works in place,
            // which also leaves the caller's buffer unchanged.
            byte[] chunk = buffer.ToArray();
            _ctr.Transform(chunk);
            // The HMAC covers ciphertext rather than plaintext, so DecryptStream can hash each
            // chunk before decrypting it.
            _hmac.AppendData(chunk);
            _out.Write(chunk);
            Written += chunk.Length;
        }

        /// <summary>
        /// The HMAC-SHA1 result is 20 bytes and only the first 10 are kept. GetHashAndReset empties
        /// the hash, so a second call returns the code of empty input.
        /// </summary>
        public byte[] AuthCode() => _hmac.GetHashAndReset()[..AuthLen];

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _ctr.Dispose();
                _hmac.Dispose();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => Written;
            set => throw new NotSupportedException();
        }
        /// <summary>
        /// Writes pass straight to the file, so nothing is buffered here to flush.
        /// </summary>
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>What a caller writes one entry into; disposing it seals the entry.</summary>
    private sealed class EntryStream : Stream
    {
        private readonly DeflateStream _deflate;
        private readonly ZipWriter _zip;
        private readonly EncryptStream _enc;
        private readonly byte[] _name;
        private readonly long _offset;
        /// <summary>
        /// Counts uncompressed bytes written by the caller, recorded as the entry's plain size.
        /// </summary>
        private long _plain;
        private bool _done;

        public EntryStream(DeflateStream deflate, ZipWriter zip, EncryptStream enc, byte[] name, long offset)
        {
            _deflate = deflate;
            _zip = zip;
            _enc = enc;
            _name = name;
            _offset = offset;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _deflate.Write(buffer, offset, count);
            _plain += count;
        }

        public void Write(ReadOnlySpan<byte> buffer)
        {
            _deflate.Write(buffer);
            _plain += buffer.Length;
        }

        protected override void Dispose(bool disposing)
        {
            // The order matters: disposing the deflater pushes its last block through the
            // encryptor before FinishEntry reads the authentication code. _done keeps a second
            // Dispose from finishing the entry again.
            if (disposing && !_done)
            {
                _done = true;
                _deflate.Dispose();
                _zip.FinishEntry(_enc, _plain, _name, _offset);
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => _plain;
            set => throw new NotSupportedException();
        }
        /// <summary>
        /// Flushing the deflater pushes pending compressed bytes through the encryptor into the
        /// file.
        /// </summary>
        public override void Flush() => _deflate.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>Inflates a decrypted entry and, once it ends, makes sure every encrypted byte was
    /// authenticated.</summary>
    private sealed class VerifiedInflate : Stream
    {
        private readonly DecryptStream _dec;
        private readonly DeflateStream _inflate;

        public VerifiedInflate(DecryptStream dec)
        {
            _dec = dec;
            // With leaveOpen, this class disposes the decryptor itself, right after the deflater.
            _inflate = new DeflateStream(dec, CompressionMode.Decompress, leaveOpen: true);
        }

        public override int Read(byte[] buffer, int offset, int count) =>
            Read(buffer.AsSpan(offset, count));

        public int Read(Span<byte> buffer)
        {
            int read = _inflate.Read(buffer);
            // Inflation can end without consuming the last ciphertext bytes, so at the end Verify
            // drains them and checks the code. A zero-length request returns 0 without meaning
            // end, hence the length test.
            if (read == 0 && buffer.Length > 0) _dec.Verify();
            return read;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _inflate.Dispose();
                _dec.Dispose();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>Reads an entry's encrypted bytes, decrypts them and checks the authentication code at
    /// the end.</summary>
    private sealed class DecryptStream : Stream
    {
        private readonly FileStream _fs;
        private readonly Ctr _ctr;
        private readonly IncrementalHash _hmac;
        private readonly byte[] _auth;
        /// <summary>
        /// Ciphertext bytes still to read. Reads stop here, so the trailing authentication code is
        /// never decrypted as data.
        /// </summary>
        private long _left;
        /// <summary>
        /// The comparison runs only once, because GetHashAndReset leaves the HMAC empty and a
        /// second comparison would not match.
        /// </summary>
        private bool _checked;

        public DecryptStream(FileStream fs, long length, byte[] aesKey, byte[] hmacKey, byte[] auth)
        {
            _fs = fs;
            _left = length;
            _ctr = new Ctr(aesKey);
            _hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA1, hmacKey);
            _auth = auth;
        }

        public override int Read(byte[] buffer, int offset, int count) =>
            Read(buffer.AsSpan(offset, count));

        /// <summary>Read whatever is left so the authentication code gets checked.</summary>
        public void Verify()
        {
            // Reads until Read returns 0, which is where the comparison happens; a mismatch
            // surfaces from this call as InvalidDataException.
            var sink = new byte[8192];
            while (Read(sink) > 0) { }
        }

        public int Read(Span<byte> buffer)
        {
            if (_left == 0)
            {
                if (!_checked)
                {
                    _checked = true;
                    // Compares the first 10 bytes of the HMAC over all the ciphertext with the
                    // code read from the archive.
                    if (!_hmac.GetHashAndReset().AsSpan(0, AuthLen).SequenceEqual(_auth))
                        throw new InvalidDataException("The encrypted report data has been changed or damaged.");
                }
                return 0;
            }

            // Caps the read at the remaining ciphertext. The cast cannot overflow because the
            // minimum is at most buffer.Length.
            int read = _fs.Read(buffer[..(int)Math.Min(buffer.Length, _left)]);
            // A file that ends before its stated size throws EndOfStreamException here instead of
            // returning 0, which callers would take for a normal end.
            if (read == 0) throw new EndOfStreamException();
            // The chunk is hashed before decryption because Transform overwrites the ciphertext in
            // place.
            _hmac.AppendData(buffer[..read].ToArray());
            _ctr.Transform(buffer[..read]);
            _left -= read;
            return read;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _ctr.Dispose();
                _hmac.Dispose();
                // This stream owns the file handle opened in OpenEntry.
                _fs.Dispose();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>The stream's text, one line at a time; the stream is closed when enumeration ends.</summary>
    public static IEnumerable<string> ReadLines(Stream s)
    {
        // The iterator creates the reader and disposes it, and through it the stream, when
        // enumeration finishes or the enumerator is disposed; nothing runs until enumeration
        // starts.
        using var reader = new StreamReader(s, System.Text.Encoding.UTF8);
        string? line;
        while ((line = reader.ReadLine()) != null)
            yield return line;
    }
}
