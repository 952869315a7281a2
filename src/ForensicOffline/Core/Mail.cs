/*
 * Turns raw message bytes into a tree of MimePart objects and supplies the decoders that building
 * the tree needs. Parse reads header lines up to a blank line and joins continuation lines. It
 * decodes encoded words and reads Content-Type and Content-Disposition parameters through
 * HeaderParams. A multipart part with a boundary is cut into byte ranges by SplitParts, and each
 * range is parsed the same way one level deeper; any other part has its body decoded by its
 * transfer encoding. Charset and Decode turn bytes into text, and HtmlToText and ExtensionFor
 * serve callers that show or save bodies.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ForensicOffline.Core;

/// <summary>
/// Rules for decoding e-mail: MIME headers and encoded words, multipart bodies, base64 and
/// quoted-printable bodies, and text read in the declared charset.
/// </summary>
public static partial class Mail
{
    /// <summary>
    /// A header line starts with 1 to 76 printable ASCII characters other than space and colon,
    /// followed by a colon. 'Subject:' matches, while ' folded' and 'From x:' do not.
    /// </summary>
    private static readonly Regex HeaderNameRx = new("\\A[!-9;-~]{1,76}:", RegexOptions.CultureInvariant);
    private static Regex HeaderName() => HeaderNameRx;

    /// <summary>
    /// The groups are charset, encoding letter and encoded text. Text holding a space or a question
    /// mark does not form an encoded word, so '=?UTF-8?Q?a b?=' stays as written.
    /// </summary>
    private static readonly Regex EncodedWordRx = new(@"=\?([^?\s]+)\?([BbQq])\?([^?\s]*)\?=", RegexOptions.CultureInvariant);
    private static Regex EncodedWord() => EncodedWordRx;

    /// <summary>
    /// Matches only the whitespace between the end of one encoded word and the start of the next.
    /// DecodeWords deletes it so that adjacent words join without a gap.
    /// </summary>
    private static readonly Regex BetweenWordsRx = new(@"(?<=\?=)\s+(?==\?)", RegexOptions.CultureInvariant);
    private static Regex BetweenWords() => BetweenWordsRx;

    /// <summary>
    /// Removes whole script, style and head elements together with their contents, which Tag alone
    /// would leave behind as text. The backreference makes each element close only on its own name.
    /// </summary>
    private static readonly Regex ScriptStyleRx = new("<(script|style|head)\\b.*?</\\1\\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    private static Regex ScriptStyle() => ScriptStyleRx;

    private static readonly Regex BlockTagRx = new("<\\s*(br|/p|/div|/tr|/li|/h\\d|/table)\\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static Regex BlockTag() => BlockTagRx;

    /// <summary>
    /// The 4000-character cap stops a '&lt;' that has no '&gt;' within that distance from matching
    /// at all.
    /// </summary>
    private static readonly Regex TagRx = new("<[^>]{0,4000}>", RegexOptions.CultureInvariant);
    private static Regex Tag() => TagRx;

    /// <summary>
    /// Captures the first href or src value in a tag, quoted or not, and stops at a quote,
    /// whitespace or '&gt;'.
    /// </summary>
    private static readonly Regex HrefRx = new("\\b(?:href|src)\\s*=\\s*[\"']?([^\"'\\s>]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static Regex Href() => HrefRx;

    static Mail()
    {
        // Makes legacy code pages such as windows-1252 available, which .NET does not provide by
        // default. If this fails, only the built-in encodings remain.
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); } catch { }
    }

    /// <summary>Encoding for a charset label; labels that do not exist fall back to UTF-8.</summary>
    public static Encoding Charset(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return new UTF8Encoding(false);
        // Surrounding whitespace and double quotes are stripped before the lookup. An unknown
        // label makes GetEncoding throw ArgumentException, and the method then falls back to UTF-8
        // without a byte order mark.
        try { return Encoding.GetEncoding(name.Trim().Trim('"')); } catch (ArgumentException) { return new UTF8Encoding(false); }
    }

    /// <summary>Decode bytes in the declared charset. Undeclared and not valid UTF-8 reads as the 8859-1 superset.</summary>
    public static string Decode(byte[] b, string? charset)
    {
        // A declared charset wins even when the bytes do not fit it.
        if (charset is not null) return Charset(charset).GetString(b);
        // The strict UTF-8 decoder throws on the first invalid sequence, so a lone 0xE9 byte is
        // read through windows-1252 as 'é'.
        try { return new UTF8Encoding(false, true).GetString(b); } catch (DecoderFallbackException) { return Charset("windows-1252").GetString(b); }
    }

    /// <summary>
    /// Parses the whole buffer as one part at nesting depth 0.
    /// </summary>
    public static MimePart Parse(byte[] data) => Parse(data, 0, data.Length, 0);

    private static int LineEnd(byte[] d, int i, int end)
    {
        // Returns the index of the next LF at or after i, or end when none remains, so the last
        // line does not need a newline.
        int k = Array.IndexOf(d, (byte)10, i, end - i);
        return k < 0 ? end : k;
    }

    private static string LineText(byte[] d, int s, int e)
    {
        // Drops the CR of a CRLF ending. Each line is decoded on its own: as UTF-8 when valid,
        // otherwise as windows-1252.
        if (e > s && d[e - 1] == 13) e--;
        return Decode(d[s..e], null);
    }

    /// <summary>
    /// Reads headers from start, then treats the bytes from after to end as the body or as
    /// children. after ends up in one of four places: just past the blank line, at the first line
    /// that is neither header nor continuation, back at start when the first line is not a header,
    /// or at end when the headers run to the end of the range.
    /// </summary>
    private static MimePart Parse(byte[] d, int start, int end, int depth)
    {
        var part = new MimePart();
        var lines = new List<string>();
        int i = start, after = start;
        while (i < end)
        {
            int nl = LineEnd(d, i, end);
            string line = LineText(d, i, nl);
            // Clamped so that a final line without LF does not step past end.
            int next = Math.Min(end, nl + 1);
            // A blank line ends the headers, and the body starts on the following line.
            if (line.Length == 0) { after = next; break; }
            // A line opening with a tab or space continues the previous header and is joined to it
            // with one space. Before any header exists, such a line falls through to the body
            // check.
            if (line[0] is '\t' or ' ' && lines.Count > 0) lines[^1] += " " + line.Trim();
            else if (HeaderName().IsMatch(line)) lines.Add(line);
            else
            {
                // Not a header and not a continuation: either this section was never headers
                // (a file fetched with its headers cut off), or the headers ended without the
                // blank line a strict reader wants. Keeping the lines read so far as headers and
                // the rest as body does a clear thing, where the all-or-nothing choice loses the part.
                if (lines.Count == 0) { after = start; break; }
                // The line that broke the header run becomes the first line of the body.
                after = i;
                break;
            }
            i = next;
            after = next;
        }
        foreach (string h in lines)
        {
            // HeaderName guaranteed a colon, so c is never negative. Only the first colon splits
            // name from value, so 'Subject: Re: x' keeps 'Re: x' whole.
            int c = h.IndexOf(':');
            part.Headers.Add((h[..c].Trim(), DecodeWords(h[(c + 1)..].Trim())));
        }
        // A part with no Content-Type, or an empty type, is read as text/plain. The value comes
        // back lowercased, and ExtensionFor relies on that for its exact matches.
        var (mt, ps) = HeaderParams(part.Header("Content-Type") ?? "text/plain");
        part.MediaType = mt.Length > 0 ? mt : "text/plain";
        foreach (var kv in ps) part.Params[kv.Key] = kv.Value;
        var (disp, dps) = HeaderParams(part.Header("Content-Disposition") ?? "");
        part.Disposition = disp;
        // A filename in Content-Disposition wins over the name parameter of Content-Type.
        part.FileName = dps.GetValueOrDefault("filename") ?? ps.GetValueOrDefault("name");
        string cte = (part.Header("Content-Transfer-Encoding") ?? "").Trim().ToLowerInvariant();
        // A multipart part with no boundary, an empty boundary, or at nesting depth 30 is kept
        // whole as a body, which bounds recursion on deeply nested input.
        if (part.IsMultipart && part.Params.TryGetValue("boundary", out string? b) && b.Length > 0 && depth < 30)
        {
            foreach (var (cs, ce) in SplitParts(d, after, end, b))
                part.Children.Add(Parse(d, cs, ce, depth + 1));
        }
        else
        {
            // Transfer encodings other than base64 and quoted-printable, such as 7bit, 8bit or
            // none, return the bytes unchanged.
            part.Body = DecodeBody(d[after..end], cte);
        }
        return part;
    }

    /// <summary>
    /// Returns the byte range of each part between boundary lines. A boundary line starts with '--'
    /// and the boundary, and a further '--' right after it closes the list. Text before the first
    /// boundary and after the closing one is dropped. The line break in front of each boundary
    /// belongs to the boundary, not to the part.
    /// </summary>
    private static List<(int, int)> SplitParts(byte[] d, int start, int end, string boundary)
    {
        byte[] marker = Encoding.ASCII.GetBytes("--" + boundary);
        var parts = new List<(int, int)>();
        int? open = null;
        int i = start;
        while (i < end)
        {
            int nl = LineEnd(d, i, end);
            // Only the start of the line is compared, so trailing spaces or a CR after the
            // boundary do not prevent a match.
            if (nl - i >= marker.Length && d.AsSpan(i, marker.Length).SequenceEqual(marker))
            {
                bool close = nl - i >= marker.Length + 2 && d[i + marker.Length] == '-' && d[i + marker.Length + 1] == '-';
                if (open is int s)
                {
                    int e = i;
                    // Trims LF and then CR, so a part ending '...text\r\n--b' yields '...text'.
                    if (e > s && d[e - 1] == 10) e--;
                    if (e > s && d[e - 1] == 13) e--;
                    parts.Add((s, Math.Max(s, e)));
                }
                if (close) return parts;
                // The next part begins on the line after the boundary.
                open = Math.Min(end, nl + 1);
            }
            i = nl + 1;
        }
        // No closing boundary: some senders stop after the last part.
        if (open is int last && last < end) parts.Add((last, end));
        return parts;
    }

    /// <summary>
    /// Expects a lowercased encoding name, as Parse supplies.
    /// </summary>
    public static byte[] DecodeBody(byte[] b, string cte) => cte switch
    {
        "base64" => Base64(b),
        "quoted-printable" => QuotedPrintable(b, false),
        _ => b,
    };

    /// <summary>
    /// Keeps only base64 alphabet characters, so line breaks, padding and stray bytes are skipped,
    /// then re-pads by length. 'QUI' becomes 'QUI=' and decodes to 'AB', while a single leftover
    /// character cannot make a byte and is dropped. Input that still fails to decode gives an empty
    /// array.
    /// </summary>
    private static byte[] Base64(byte[] b)
    {
        var s = new StringBuilder(b.Length);
        foreach (byte c in b)
            if (c is >= (byte)'A' and <= (byte)'Z' or >= (byte)'a' and <= (byte)'z' or >= (byte)'0' and <= (byte)'9' or (byte)'+' or (byte)'/') s.Append((char)c);
        switch (s.Length % 4)
        {
            case 1: s.Length -= 1; break;
            case 2: s.Append("=="); break;
            case 3: s.Append('='); break;
        }
        // Allows three bytes per four characters plus slack; the decoded length trims the result.
        var outputBuffer = new byte[s.Length / 4 * 3 + 3];
        if (!Convert.TryFromBase64String(s.ToString(), outputBuffer, out int dataLength)) return [];
        return outputBuffer[..dataLength];
    }

    /// <summary>
    /// Decodes '=XX' hex pairs and removes soft line breaks, which are an '=' before LF or CRLF. An
    /// '=' followed by anything else stays as a literal byte. With underscoreSpace, as encoded
    /// words use, '_' becomes a space, so 'a_b=3D' turns into 'a b='.
    /// </summary>
    private static byte[] QuotedPrintable(byte[] b, bool underscoreSpace)
    {
        var res = new List<byte>(b.Length);
        for (int i = 0; i < b.Length; i++)
        {
            byte c = b[i];
            if (c == (byte)'_' && underscoreSpace) res.Add((byte)' ');
            else if (c != (byte)'=') res.Add(c);
            else if (i + 1 < b.Length && b[i + 1] == '\n') i++;
            else if (i + 2 < b.Length && b[i + 1] == '\r' && b[i + 2] == '\n') i += 2;
            else if (i + 2 < b.Length && IsHex(b[i + 1]) && IsHex(b[i + 2]))
            {
                res.Add(Convert.ToByte(Encoding.ASCII.GetString(b, i + 1, 2), 16));
                i += 2;
            }
            else res.Add(c);
        }
        return [.. res];
    }

    private static bool IsHex(byte c) => c is >= (byte)'0' and <= (byte)'9' or >= (byte)'A' and <= (byte)'F' or >= (byte)'a' and <= (byte)'f';

    /// <summary>
    /// Decodes encoded words inside a header value and leaves the plain text around them untouched.
    /// '=?UTF-8?B?SGk=?= there' becomes 'Hi there'.
    /// </summary>
    public static string DecodeWords(string s)
    {
        if (!s.Contains("=?", StringComparison.Ordinal)) return s;
        s = BetweenWords().Replace(s, "");
        return EncodedWord().Replace(s, m =>
        {
            // A language tag after '*', as in 'UTF-8*en', is cut off before the charset lookup.
            string cs = m.Groups[1].Value.Split('*')[0];
            byte[] raw = Encoding.ASCII.GetBytes(m.Groups[3].Value);
            byte[] bytes = m.Groups[2].Value is "B" or "b" ? Base64(raw) : QuotedPrintable(raw, true);
            return Charset(cs).GetString(bytes);
        });
    }

    /// <summary>
    /// Splits a structured header into its lowercased main value and a case-insensitive parameter
    /// map. Quoted values are unquoted and unescaped, and names ending in '*' carry extended
    /// values. Numbered pieces such as 'filename*0="ab"; filename*1="c.pdf"' are ordered by number
    /// and joined into 'abc.pdf'.
    /// </summary>
    public static (string Value, Dictionary<string, string> Params) HeaderParams(string header)
    {
        var ps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var parts = SplitParams(header);
        string value = parts.Count > 0 ? parts[0].Trim().ToLowerInvariant() : "";
        var cont = new SortedDictionary<int, string>();
        string? contName = null;
        for (int i = 1; i < parts.Count; i++)
        {
            int eq = parts[i].IndexOf('=');
            if (eq <= 0) continue;
            string name = parts[i][..eq].Trim().ToLowerInvariant();
            string val = parts[i][(eq + 1)..].Trim();
            if (val.Length >= 2 && val[0] == '"' && val[^1] == '"')
                val = val[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");
            bool star = name.EndsWith('*');
            if (star) name = name[..^1];
            // Runs after the trailing '*' is removed, so 'filename*1*' is read as piece 1 with an
            // extended value.
            var m = Regex.Match(name, @"^(.*)\*(\d+)$");
            if (m.Success)
            {
                contName = m.Groups[1].Value;
                cont[int.Parse(m.Groups[2].Value)] = star ? Rfc2231(val) : val;
            }
            else ps[name] = star ? Rfc2231(val) : DecodeWords(val);
        }
        // The joined pieces are used only when no plain parameter of the same name was given.
        if (contName is not null && !ps.ContainsKey(contName)) ps[contName] = string.Concat(cont.Values);
        return (value, ps);
    }

    /// <summary>
    /// Reads a value in the form charset'language'percent-encoded text, so "utf-8''%41b" gives
    /// 'Ab'. Without apostrophes the whole value is percent-decoded as UTF-8, and an empty charset
    /// also means UTF-8. A decoding failure returns the undecoded text.
    /// </summary>
    private static string Rfc2231(string v)
    {
        int a1 = v.IndexOf('\'');
        int a2 = a1 >= 0 ? v.IndexOf('\'', a1 + 1) : -1;
        string? cs = a1 > 0 ? v[..a1] : null;
        string raw = a2 >= 0 ? v[(a2 + 1)..] : v;
        // A plus sign is a literal character in this encoding, so it is escaped before the URL
        // decoder, which would read it as a space.
        byte[] bytes = Encoding.ASCII.GetBytes(raw.Replace("+", "%2B"));
        try { return Charset(cs).GetString(WebUtility.UrlDecodeToBytes(bytes, 0, bytes.Length)); }
        catch { return raw; }
    }

    /// <summary>
    /// Splits on semicolons outside double quotes, so 'filename="a;b.txt"' stays one piece. The
    /// first piece is the main value, and an empty header gives one empty piece.
    /// </summary>
    private static List<string> SplitParams(string h)
    {
        var res = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        foreach (char c in h)
        {
            if (c == '"') quoted = !quoted;
            if (c == ';' && !quoted) { res.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        res.Add(sb.ToString());
        return res;
    }

    /// <summary>
    /// The order of steps matters. Script and style bodies go first so that Tag never exposes their
    /// contents, and block tags become newlines before Tag turns the remaining tags into spaces or
    /// link targets. Entities are decoded last, so '&amp;lt;b&amp;gt;' in text survives as
    /// '&lt;b&gt;' instead of being stripped as a tag.
    /// </summary>
    public static string HtmlToText(string html)
    {
        var t = ScriptStyle().Replace(html, " ");
        // Block-level tags form the breaks between lines: without '</tr>' and '</p>' the
        // addresses of a table end up in a single 'run' with the words of the preceding line.
        t = BlockTag().Replace(t, "\n");
        // A tag carries its targets with it, and they are half of the data: a phishing message
        // with no readable text lives entirely in its URLs. Inline references ('cid:' and
        // 'data:') carry nothing readable, so they stay out.
        t = Tag().Replace(t, m =>
        {
            var h = Href().Match(m.Value);
            return h.Success && !h.Groups[1].Value.StartsWith("cid:", StringComparison.OrdinalIgnoreCase) && !h.Groups[1].Value.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                ? " " + WebUtility.HtmlDecode(h.Groups[1].Value) + " " : " ";
        });
        return WebUtility.HtmlDecode(t);
    }

    /// <summary>
    /// Maps a lowercased media type to a file extension for saving, and any type not listed gets
    /// '.bin'.
    /// </summary>
    public static string ExtensionFor(string mediaType) => mediaType switch
    {
        "application/pdf" => ".pdf",
        "application/zip" or "application/x-zip-compressed" => ".zip",
        "application/vnd.openxmlformats-officedocument.wordprocessingml.document" => ".docx",
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" => ".xlsx",
        "application/vnd.openxmlformats-officedocument.presentationml.presentation" => ".pptx",
        "application/msword" => ".doc",
        "application/vnd.ms-excel" => ".xls",
        "text/csv" => ".csv",
        "text/plain" => ".txt",
        "text/html" => ".html",
        "application/json" => ".json",
        "application/xml" or "text/xml" => ".xml",
        "message/rfc822" => ".eml",
        "application/vnd.ms-outlook" => ".msg",
        _ => ".bin",
    };
}
