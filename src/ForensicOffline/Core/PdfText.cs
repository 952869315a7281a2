/*
 * A small PDF text reader: inflates the FlateDecode content streams, takes the text shown by the
 * Tj, TJ, ' and " operators (one page per content stream that draws text or, as a scanned page does,
 * only a picture - an empty page that OCR can read), and reads the document
 * information (/Title, /Author ...), form field values (/T, /V), links (/URI), XMP metadata and
 * whether the file is encrypted. Fonts with their own glyph codes (CID/ToUnicode) are counted as
 * unreadable rather than decoded.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace ForensicOffline.Core;

public static class PdfText
{
    private static readonly Regex Stream = new(@"<<((?:(?!>>\s*stream).){0,4000}?)>>\s*stream\r?\n", RegexOptions.Singleline | RegexOptions.CultureInvariant);
    private static readonly Regex Shown = new(@"(\((?:\\.|[^\\)])*\)|\[(?:\\.|[^\]\\])*\]|<[0-9A-Fa-f\s]*>)\s*(Tj|TJ|'|"")|\b(ET|T\*|Td|TD)\b", RegexOptions.CultureInvariant);
    private static readonly Regex Picture = new(@"/[^\s/]+\s+Do\b", RegexOptions.CultureInvariant);
    private static readonly Regex Str = new(@"\((?:\\.|[^\\)])*\)|<[0-9A-Fa-f\s]*>", RegexOptions.CultureInvariant);
    private static readonly Regex Info = new(@"/(Title|Author|Subject|Keywords|Creator|Producer)\s*(\((?:\\.|[^\\)])*\)|<[0-9A-Fa-f\s]*>)", RegexOptions.CultureInvariant);
    private static readonly Regex Field = new(@"/T\s*(\((?:\\.|[^\\)])*\))[^>]{0,400}?/V\s*(\((?:\\.|[^\\)])*\))", RegexOptions.Singleline | RegexOptions.CultureInvariant);
    private static readonly Regex Uri = new(@"/URI\s*(\((?:\\.|[^\\)])*\))", RegexOptions.CultureInvariant);

    public static PdfContent Read(byte[] bytes, CancellationToken cancel)
    {
        var pdf = new PdfContent();
        string raw = Encoding.Latin1.GetString(bytes);
        pdf.Encrypted = raw.Contains("/Encrypt");
        foreach (Match m in Stream.Matches(raw))
        {
            cancel.ThrowIfCancellationRequested();
            string dict = m.Groups[1].Value;
            int start = m.Index + m.Length, end = raw.IndexOf("endstream", start, StringComparison.Ordinal);
            if (end < 0) break;
            byte[] data = bytes.AsSpan(start, end - start).ToArray();
            if (dict.Contains("/FlateDecode"))
                try { data = Inflate(data); } catch (InvalidDataException) { continue; }
            else if (dict.Contains("/Filter")) continue;
            string s = Encoding.Latin1.GetString(data);
            if (dict.Contains("/Metadata") || s.Contains("<x:xmpmeta")) { pdf.Metadata.Add(Encoding.UTF8.GetString(data)); continue; }
            if (!s.Contains("BT") && (dict.Contains("/Subtype") || !Picture.IsMatch(s))) continue;
            var page = new StringBuilder();
            foreach (Match t in Shown.Matches(s))
            {
                if (t.Groups[3].Success) { if (page.Length > 0 && page[^1] != '\n') page.Append(t.Groups[3].Value == "ET" ? '\n' : ' '); continue; }
                if (t.Groups[1].Value.StartsWith('<')) { pdf.UnreadableFonts++; continue; }
                foreach (Match x in Str.Matches(t.Groups[1].Value)) page.Append(Decode(x.Value));
            }
            pdf.Pages.Add(page.ToString());
        }
        foreach (Match m in Info.Matches(raw)) pdf.Info.Add((m.Groups[1].Value, Decode(m.Groups[2].Value)));
        foreach (Match m in Field.Matches(raw)) pdf.Fields.Add((Decode(m.Groups[1].Value), Decode(m.Groups[2].Value)));
        foreach (Match m in Uri.Matches(raw)) pdf.Links.Add(Decode(m.Groups[1].Value));
        return pdf;
    }

    private static byte[] Inflate(byte[] z)
    {
        using var inflate = new DeflateStream(new MemoryStream(z, 2, Math.Max(0, z.Length - 2)), CompressionMode.Decompress);
        using var ms = new MemoryStream();
        inflate.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>A PDF string, "(...)" with its escapes or "&lt;hex&gt;", as text (UTF-16 when it starts with a BOM).</summary>
    private static string Decode(string s)
    {
        var b = new List<byte>();
        if (s.StartsWith('<'))
        {
            string hex = Regex.Replace(s, "[^0-9A-Fa-f]", "");
            if (hex.Length % 2 == 1) hex += "0";
            for (int i = 0; i < hex.Length; i += 2) b.Add(Convert.ToByte(hex.Substring(i, 2), 16));
        }
        else
            for (int i = 1; i < s.Length - 1; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length - 1) { b.Add((byte)c); continue; }
                c = s[++i];
                if (c is >= '0' and <= '7')
                {
                    int v = 0, n = 0;
                    while (n < 3 && i < s.Length - 1 && s[i] is >= '0' and <= '7') { v = v * 8 + (s[i++] - '0'); n++; }
                    i--; b.Add((byte)v);
                }
                else if (c is '\r' or '\n') { }
                else b.Add((byte)(c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', 'b' => '\b', 'f' => '\f', _ => c }));
            }
        var bytes = b.ToArray();
        return bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF
            ? Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2) : Encoding.Latin1.GetString(bytes);
    }
}
