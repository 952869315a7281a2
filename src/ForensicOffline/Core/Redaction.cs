/*
 * Makes masked copies of evidence and records each file's outcome as a CSV row. A Replacer built
 * from the values and mask settings holds one alternation regex and a running match Count.
 * RedactText, RedactZip and RedactSqlite each pass their text through its Apply and return that
 * Count. Sniff and BlobText decide how raw bytes become text and back, so unmatched bytes keep
 * their original form. Unsupported names the extensions with no redaction path, and WriteList
 * turns Result records into the list file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ForensicOffline.Core;

// Produces clean copies of evidence with the listed values masked. One ordinal
// regex matches every value in its plain, JSON-escaped and XML-escaped forms.
// Text is round-tripped through its own encoding (BOM and UTF-8 sniffing);
// in archives only the .xml / .rels entries are rewritten; SQLite copies have
// their text, integer and text-bearing BLOB columns rewritten.
public static class Redaction {
    /// <summary>
    /// WriteList joins this with the copy's file name, so the copy column reads as a relative path
    /// such as redacted\x.txt.
    /// </summary>
    public const string Folder   = "redacted";
    public const string ListFile = "redaction.csv";

    /// <summary>
    /// A null Copy becomes an empty copy column in WriteList.
    /// </summary>
    public sealed record Result(string Source, string? Copy, string Status,
                                int Replaced, int StillFound);

    /// <summary>
    /// Each key is one form of a listed value, and each maps to the same form of its mask.
    /// </summary>
    private sealed class Replacer {
        private readonly Dictionary<string, string> _to = new(StringComparer.Ordinal);

        public Replacer(IEnumerable<string> values, MaskSettings mask) {
            foreach (string value in values) {
                string to = TextTools.Mask(value, mask);
                // TryAdd keeps the first mapping for a key. A value with nothing to escape, such
                // as "abc", yields one key for all four forms.
                _to.TryAdd(value, to);
                // The same value as JSON / XML text.
                string jsonFrom = JsonEncodedText.Encode(value, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString();
                _to.TryAdd(jsonFrom, JsonEncodedText.Encode(to, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString());
                // With the default (HTML-safe) JSON escaping.
                string jsonHtml = JsonEncodedText.Encode(value).ToString();
                _to.TryAdd(jsonHtml, JsonEncodedText.Encode(to).ToString());
                // Escape turns <, >, ", ' and & into entities; the ?? falls back to the unescaped
                // text if it returns null.
                string xml = System.Security.SecurityElement.Escape(value) ?? value;
                _to.TryAdd(xml, System.Security.SecurityElement.Escape(to) ?? to);
            }
            // Longest first, so a URL beats an email beats its host or local part.
            _rx = new Regex(string.Join("|", _to.Keys.Where(k => k.Length > 0)
                                                     .OrderByDescending(k => k.Length)
                                                     .Select(Regex.Escape)),
                            RegexOptions.CultureInvariant, TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// This is incremented once per match and never reset here, so it is a running total over
        /// every Apply call on this instance.
        /// </summary>
        public int Count;

        private readonly Regex _rx;

        public string Apply(string s) {
            // Empty input is returned as the same instance without running the regex.
            if (s.Length == 0) return s;
            return _rx.Replace(s, m => { Count++; return _to[m.Value]; });
        }
    }

    /// <summary>Writes a masked copy of each evidence file that has findings into outdir\redacted, checks
    /// each copy by scanning it again, and lists every file's outcome in redaction.csv.</summary>
    public static List<Result> Run(string outdir, IEnumerable<string> files, IReadOnlyList<Finding> findings,
                                   ScanOptions opts, Rules rules) {
        string dir = Path.Combine(outdir, Folder);
        Directory.CreateDirectory(dir);
        var results = new List<Result>();
        foreach (string src in files) {
            var values = findings.Where(f => f.File == src && f.Source != "carved").Select(f => f.Value)
                                 .Distinct(StringComparer.Ordinal).ToList();
            if (values.Count == 0) { results.Add(new Result(src, null, "no values found", 0, 0)); continue; }
            if (Unsupported(src) is { } why) { results.Add(new Result(src, null, why, 0, values.Count)); continue; }
            string copy = Path.Combine(dir, Path.GetFileName(src));
            for (int n = 2; File.Exists(copy); n++)
                copy = Path.Combine(dir, Path.GetFileNameWithoutExtension(src) + "_" + n + Path.GetExtension(src));
            try {
                var r = new Replacer(values, opts.Mask);
                string ext = Path.GetExtension(src);
                byte[] head = new byte[16];
                using (var fs = Scanner.OpenEvidence(src)) fs.ReadAtLeast(head, 16, false);
                int replaced = head.AsSpan().SequenceEqual(SqlitePages.Magic) ? RedactSqlite(src, copy, r)
                    : FileTypes.WordExt.Contains(ext) || FileTypes.ExcelExt.Contains(ext) || FileTypes.PowerPointExt.Contains(ext)
                      || FileTypes.OpenDocExt.Contains(ext) || ext.Equals(".zip", StringComparison.OrdinalIgnoreCase) ? RedactZip(src, copy, r)
                    : RedactText(src, copy, r, ext);
                var check = new Scanner(new ScanOptions { Reveal = true, NoCarve = true, Names = opts.Names }, rules);
                check.ScanFile(copy, src);
                var left = new HashSet<string>(values, StringComparer.Ordinal);
                int still = check.Findings.Select(f => f.Value).Concat(check.Unlisted.Values.Select(u => u.Value))
                                 .Distinct(StringComparer.Ordinal).Count(left.Contains);
                results.Add(new Result(src, copy, still > 0 ? "copy still holds values" : "redacted", replaced, still));
            } catch (Exception ex) when (ex is IOException or InvalidDataException or SqliteException or UnauthorizedAccessException) {
                if (File.Exists(copy)) File.Delete(copy);
                results.Add(new Result(src, null, "not redacted: " + ex.Message, 0, values.Count));
            }
        }
        WriteList(Path.Combine(outdir, ListFile), results);
        return results;
    }

    // File types that aren't redacted: name them so the user knows to redact
    // them by other means.
    private static string? Unsupported(string path) {
        string ext = Path.GetExtension(path);
        if (FileTypes.PdfExt.Contains(ext))
            return "PDF isn't redacted: use a PDF editor's redaction tool";
        if (FileTypes.EmailExt.Contains(ext)) return "emails aren't redacted";
        if (FileTypes.ArchiveExt.Contains(ext))
            return "archives aren't redacted (redact the files inside them)";
        if (FileTypes.ImageExt.Contains(ext)) return "pictures aren't redacted";
        // RTF is in the legacy set but isn't refused here.
        if (FileTypes.LegacyOfficeExt.Contains(ext) &&
            !ext.Equals(".rtf", StringComparison.OrdinalIgnoreCase))
            return "Office 97-2003 files aren't redacted: save them as .docx / .xlsx first";
        // Null means a redaction path exists for this extension.
        return null;
    }

    private static void WriteList(string path, List<Result> results) {
        // Fields holding a comma, quote or newline are quoted, with inner quotes doubled: a"b,c
        // becomes "a""b,c".
        static string Csv(string s) =>
            s.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        var sb = new StringBuilder("evidence,redacted_copy,status,values_replaced,values_still_found\r\n");
        foreach (Result r in results)
            sb.Append(string.Join(",", Csv(r.Source),
                Csv(r.Copy == null ? "" : Path.Combine(Folder, Path.GetFileName(r.Copy))),
                Csv(r.Status), r.Replaced.ToString(CultureInfo.InvariantCulture),
                r.StillFound.ToString(CultureInfo.InvariantCulture))).Append("\r\n");
        // The list is written as UTF-8 with a BOM and CRLF line endings.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    // Keep a BOM's encoding; otherwise use UTF-8 only for bytes that really
    // are UTF-8 and Latin-1 for anything else, so the copy keeps the original
    // bytes outside the masked values.
    private static (Encoding Enc, bool Bom) Sniff(byte[] b) {
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            return (new UTF8Encoding(true), true);
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return (Encoding.Unicode, true);
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return (Encoding.BigEndianUnicode, true);
        // The strict decoder throws on any invalid sequence. Latin-1 maps each byte to one char
        // and back, so any byte sequence round-trips unchanged.
        try { new UTF8Encoding(false, true).GetString(b); return (new UTF8Encoding(false), false); }
        catch (DecoderFallbackException) { return (Encoding.Latin1, false); }
    }

    private static int RedactText(string src, string copy, Replacer r, string ext) {
        byte[] raw = File.ReadAllBytes(src);
        (Encoding enc, bool bom) = Sniff(raw);
        // The preamble is 3 bytes for UTF-8 and 2 for UTF-16. It is skipped so the BOM isn't
        // decoded as text, and it is written back below.
        int pre = bom ? enc.GetPreamble().Length : 0;
        string text = r.Apply(enc.GetString(raw, pre, raw.Length - pre));
        using var fs = new FileStream(copy, FileMode.Create, FileAccess.Write);
        if (bom) fs.Write(enc.GetPreamble());
        fs.Write(enc.GetBytes(text));
        // This is the Replacer's running total, not a count for this file alone.
        return r.Count;
    }

    private static int RedactZip(string src, string copy, Replacer r) {
        using var archIn = ZipFile.OpenRead(src);
        using var archOut = ZipFile.Open(copy, ZipArchiveMode.Create);
        foreach (ZipArchiveEntry e in archIn.Entries) {
            // Entries keep their names, order and timestamps, but all are recompressed.
            ZipArchiveEntry o = archOut.CreateEntry(e.FullName, CompressionLevel.Optimal);
            o.LastWriteTime = e.LastWriteTime;
            using Stream i = e.Open(), w = o.Open();
            if (e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ||
                e.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)) {
                using var sr = new StreamReader(i, new UTF8Encoding(false));
                string t = r.Apply(sr.ReadToEnd());
                byte[] b = new UTF8Encoding(false).GetBytes(t);
                w.Write(b);
            } else i.CopyTo(w);
        }
        return r.Count;
    }

    private static int RedactSqlite(string src, string copy, Replacer r) {
        // Ten hex digits of a GUID keep each call's staging folder separate.
        string stage = Path.Combine(Path.GetTempPath(), "ForensicOffline",
                                    "redact-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(stage);
        try {
            string db = Path.Combine(stage, "db.sqlite");
            Scanner.CopyEvidence(src, db);
            // Side files are staged under matching names, so SQLite reads pending WAL or journal
            // content when it opens the staged database.
            foreach (string side in new[] { "-wal", "-journal" })
                if (File.Exists(src + side)) Scanner.CopyEvidence(src + side, db + side);

            // ReadWrite won't create a missing file. With pooling off, disposing the connection
            // releases the file before the copy and delete.
            var csb = new SqliteConnectionStringBuilder { DataSource = db, Mode = SqliteOpenMode.ReadWrite, Pooling = false };
            using (var c = new SqliteConnection(csb.ToString())) {
                c.Open();
                // secure_delete overwrites freed content, so replaced values don't stay in free
                // pages.
                using (SqliteCommand s = c.CreateCommand()) { s.CommandText = "PRAGMA secure_delete=ON"; s.ExecuteNonQuery(); }
                var tables = new List<string>();
                using (SqliteCommand cmd = c.CreateCommand()) {
                    // Table names are read before the transaction starts. The filter leaves out
                    // internal tables such as sqlite_sequence.
                    cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'";
                    using SqliteDataReader rd = cmd.ExecuteReader();
                    while (rd.Read()) tables.Add(rd.GetString(0));
                }
                using SqliteTransaction tx = c.BeginTransaction();
                foreach (string table in tables) {
                    string esc = table.Replace("\"", "\"\"");
                    // Changes are collected first and applied only after the reader is closed, so
                    // no row is updated while it is being read.
                    var updates = new List<(long Row, string Col, object? Val)>();
                    using (SqliteCommand cmd = c.CreateCommand()) {
                        cmd.Transaction = tx;
                        cmd.CommandText = $"SELECT rowid, * FROM \"{esc}\"";
                        SqliteDataReader rd;
                        // A table whose SELECT fails, for example one without a rowid, is skipped.
                        try { rd = cmd.ExecuteReader(); } catch (SqliteException) { continue; }
                        using (rd) {
                              while (rd.Read()) {
                                  long row = rd.GetInt64(0);
                                  for (int i = 1; i < rd.FieldCount; i++) {
                                      object raw = rd.GetValue(i);
                                      if (raw is string s) {
                                          string masked = r.Apply(s);
                                          // Apply returns the input instance when nothing matched,
                                          // so the reference check settles most unchanged cells
                                          // cheaply.
                                          if (!ReferenceEquals(masked, s) && masked != s)
                                              updates.Add((row, rd.GetName(i), masked));
                                      } else if (raw is byte[] b && BlobText(b) is { } blob) {
                                          string masked = r.Apply(blob.Text);
                                          // The masked text is encoded with the same encoding the
                                          // blob was decoded with.
                                          if (masked != blob.Text) updates.Add((row, rd.GetName(i), blob.Enc.GetBytes(masked)));
                                      } else if (raw is long l) {
                                          string text = l.ToString(CultureInfo.InvariantCulture);
                                          string masked = r.Apply(text);
                                          if (masked != text) updates.Add((row, rd.GetName(i), masked));
                                      }
                                  }
                              } }
                    }
                    foreach ((long id, string col, object? val) in updates) {
                        using SqliteCommand u = c.CreateCommand();
                        u.Transaction = tx;
                        u.CommandText = $"UPDATE \"{esc}\" SET \"{col.Replace("\"", "\"\"")}\" = $v WHERE rowid = $r";
                        u.Parameters.AddWithValue("$v", val!);
                        u.Parameters.AddWithValue("$r", id);
                        u.ExecuteNonQuery();
                    }
                }
                // Changes are committed before the journal mode is switched and VACUUM runs, since
                // VACUUM can't run inside a transaction.
                tx.Commit();
                // DELETE mode folds any WAL into the main file, so the single copied file holds
                // everything. VACUUM then rebuilds the file without the old pages.
                using (SqliteCommand s = c.CreateCommand()) { s.CommandText = "PRAGMA journal_mode=DELETE"; s.ExecuteNonQuery(); }
                using SqliteCommand vac = c.CreateCommand(); vac.CommandText = "VACUUM"; vac.ExecuteNonQuery();
            }
            SqliteConnection.ClearAllPools();
            // An existing copy is overwritten.
            File.Copy(db, copy, true);
            return r.Count;
        } finally {
            SqliteConnection.ClearAllPools();
            // Errors while deleting the staging folder are ignored, so cleanup never hides the
            // method's result or exception.
            try { Directory.Delete(stage, true); } catch { }
        }
    }

    // A BLOB is only treated as text when it is UTF-16 or UTF-8 through and
    // through: a picture or other binary blob is left as it is.
    private static (string Text, Encoding Enc)? BlobText(byte[] b) {
        // Blobs shorter than 6 bytes are never treated as text.
        if (b.Length < 6) return null;
        int zeros = b.Count(x => x == 0);
        try {
            // "abc" in UTF-16LE is 61 00 62 00 63 00: 3 zeros is more than 6/4 = 1, and the length
            // is even. A blob with any zero byte that fails this test returns null.
            if (zeros > b.Length / 4 && b.Length % 2 == 0)
                return (new UnicodeEncoding(false, false, true).GetString(b), Encoding.Unicode);
            // Both decoders throw on invalid input, which ends in the null below.
            if (zeros == 0) return (new UTF8Encoding(false, true).GetString(b), new UTF8Encoding(false));
        } catch (DecoderFallbackException) { }
        return null;
    }
}
