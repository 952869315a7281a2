using System.Globalization;
using System.Text;
using System.Xml;

// Streaming plain-text extraction from Office/OpenDocument XML parts and from RTF.
// Text is taken by allow-list: only the dialect's text elements contribute.
namespace ForensicOffline.Core;

public static class OfficeText
{
    /// <summary>
    /// These are compared with XmlReader.NamespaceURI, so matching goes by namespace, not by
    /// prefix: a Word paragraph written with another prefix still matches.
    /// </summary>
    private const string NsW = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private const string NsA = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private const string NsXlsx = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string NsThreaded = "http://schemas.microsoft.com/office/spreadsheetml/2018/threadedcomments";
    private const string OdText = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private const string OdTable = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private const string NsMc = "http://schemas.openxmlformats.org/markup-compatibility/2006";

    /// <summary>Which elements are paragraphs, which are text, which are line breaks; the
    /// prefix is prepended to each paragraph's position label.</summary>
    public sealed record Dialect(
        (string ns, string name)[] Paragraphs,
        (string ns, string name)[] TextNames,
        (string ns, string name)[] Breaks,
        (string ns, string name, string row, string cell)? Tables,
        string Prefix = "",
        string? LabelAttr = null,
        string Label = "paragraph");

    /// <summary>WordprocessingML: paragraphs are w:p, runs' text is w:t/w:delText, tabs and
    /// breaks are empty elements.</summary>
    public static readonly Dialect Word = new(
        [(NsW, "p")],
        [(NsW, "t"), (NsW, "delText"), (NsW, "instrText"), (NsW, "delInstrText"), (NsA, "t")],
        [(NsW, "tab"), (NsW, "br"), (NsW, "cr"), (NsA, "br")],
        (NsW, "tbl", "tr", "tc"));

    /// <summary>DrawingML slides/charts/diagrams: paragraphs are a:p, text is a:t. The
    /// prefix carries the part into every label.</summary>
    public static Dialect DrawingSlide(string prefix) => new(
        [(NsA, "p")],
        [(NsA, "t")],
        [(NsA, "br")],
        (NsA, "tbl", "tr", "tc"),
        Prefix: prefix);

    /// <summary>
    /// TextNames is null here, so every text node inside text:p or text:h counts. Each text:s adds
    /// exactly one space, whatever its attributes say.
    /// </summary>
    public static readonly Dialect OpenDocument = new(
        [(OdText, "p"), (OdText, "h")],
        null,
        [(OdText, "s"), (OdText, "tab"), (OdText, "line-break")],
        (OdTable, "table", "table-row", "table-cell"));

    // Excel comments: the comment's text is that of its t children (text for threaded
    // comments); the comment's cell reference labels it.
    public static readonly Dialect ExcelComments = new(
        [(NsXlsx, "comment"), (NsThreaded, "threadedComment")],
        [(NsXlsx, "t"), (NsThreaded, "text")],
        [],
        null, LabelAttr: "ref", Label: "comment");

    /// <summary>Paragraph strings in document order, one at a time, each with its label.
    /// Inside a table the label is its position:
    /// [Prefix &#124;] table N &#124; row M &#124; cell K.</summary>
    public static IEnumerable<(string label, string text)> Paragraphs(
        Stream xml, Dialect d, CancellationToken cancel = default)
    {
        // This is an iterator, so the reader is created only when enumeration starts. CloseInput
        // is false, so the caller owns the stream and must keep it open until enumeration ends.
        using var reader = XmlReader.Create(xml, Settings);

        // Paragraphs can nest. Text goes only to the innermost open one, and each is yielded at
        // its own end tag, so an inner paragraph comes out before the outer one that holds it.
        var paras = new Stack<(StringBuilder sb, string? label)>();
        // One entry per open table, innermost last. tableCount numbers every table start in the
        // part, so an inner table in the first cell of table 1 becomes table 2, and table 1's
        // counters resume once it closes.
        var tables = new List<(int table, int rowCount, int cellCount)>();
        // paraCount counts finished and empty paragraphs for the default label. textDepth above 0
        // means the reader is inside a text element. fallback is the element depth inside
        // mc:Fallback, and 0 outside it.
        int tableCount = 0, paraCount = 0, textDepth = 0, fallback = 0;

        while (reader.Read())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    // Inside a Fallback only the depth changes. Empty elements have no end tag, so
                    // they are not counted.
                    if (fallback > 0)
                    {
                        if (!reader.IsEmptyElement) fallback++;
                        break; // mc:Fallback subtree: ignored entirely, depth kept
                    }
                    // Only the Fallback branch is dropped, so the other mc branch's content is
                    // kept. An empty Fallback has no end tag and leaves fallback at 0.
                    if (reader.NamespaceURI == NsMc && reader.LocalName == "Fallback")
                    {
                        if (!reader.IsEmptyElement) fallback = 1;
                        break;
                    }
                    if (d.Tables is var t && t is not null)
                    {
                        if (reader.NamespaceURI == t.Value.ns)
                        {
                            // Only non-empty tables are pushed, because an empty one has no end
                            // tag to pop it. A row resets the cell count, so cells are numbered
                            // from 1 in each row. Rows or cells with no open table are ignored.
                            if (reader.LocalName == t.Value.name && !reader.IsEmptyElement)
                                tables.Add((++tableCount, 0, 0));
                            else if (reader.LocalName == t.Value.row && tables.Count > 0)
                                tables[^1] = (tables[^1].table, tables[^1].rowCount + 1, 0);
                            else if (reader.LocalName == t.Value.cell && tables.Count > 0)
                                tables[^1] = (tables[^1].table, tables[^1].rowCount, tables[^1].cellCount + 1);
                        }
                    }
                    if (In(d.Paragraphs, reader))
                    {
                        // The attribute must be read here, while the reader is on the start tag;
                        // attributes are not available at the end tag.
                        var label = d.LabelAttr is { } a ? reader.GetAttribute(a) : null;
                        // An empty paragraph yields nothing but still advances the numbering, so
                        // the next default label skips a number.
                        if (reader.IsEmptyElement) paraCount++;
                        else paras.Push((new StringBuilder(), label));
                    }
                    else if (In(d.TextNames, reader) && !reader.IsEmptyElement) textDepth++;
                    else if (In(d.Breaks, reader) && paras.Count > 0) paras.Peek().sb.Append(' ');
                    break;

                case XmlNodeType.EndElement:
                    if (fallback > 0) { fallback--; break; }
                    // The table entry is popped at the table's end tag, so paragraphs after the
                    // table get plain labels again.
                    if (d.Tables is var te && te is not null && reader.NamespaceURI == te.Value.ns &&
                        reader.LocalName == te.Value.name && tables.Count > 0)
                        tables.RemoveAt(tables.Count - 1);
                    else if (In(d.Paragraphs, reader) && paras.Count > 0)
                    {
                        var (sb, label) = paras.Pop();
                        // paraCount rises before the label is built, so the first paragraph
                        // outside a table is paragraph 1. Cancellation is checked only when a
                        // closing paragraph brings the count to a multiple of 256, so it takes
                        // effect between yields.
                        if (++paraCount % 256 == 0) cancel.ThrowIfCancellationRequested();
                        // The label is built when the paragraph ends. A paragraph in the second
                        // cell of the first row of the first table gets table 1 | row 1 | cell 2.
                        yield return (BuildLabel(label), sb.ToString());
                    }
                    else if (In(d.TextNames, reader) && textDepth > 0) textDepth--;
                    break;

                case XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace:
                    // Whitespace nodes are kept by Settings and appended too, so spaces between
                    // runs survive.
                    if (fallback == 0 && paras.Count > 0 && (d.TextNames is null || textDepth > 0))
                        paras.Peek().sb.Append(reader.Value);
                    break;
            }
        }

        // The label is chosen in this order: the LabelAttr value if that attribute was present,
        // then the innermost table position, then Label with paraCount. With Prefix P, the third
        // plain paragraph is labelled P | paragraph 3.
        string BuildLabel(string? label)
        {
            var p = d.Prefix.Length > 0 ? d.Prefix + " | " : "";
            if (label is not null) return p + d.Label + " " + label;
            if (tables.Count > 0)
            {
                var (table, row, cell) = tables[^1];
                return $"{p}table {table} | row {row} | cell {cell}";
            }
            return $"{p}{d.Label} {paraCount}";
        }
    }

    /// <summary>
    /// A match needs both the local name and the namespace URI. A null set matches nothing, which
    /// is how the null TextNames of OpenDocument is handled.
    /// </summary>
    private static bool In((string ns, string name)[] set, XmlReader xr)
    {
        if (set is null) return false;
        foreach (var (ns, name) in set)
            if (xr.LocalName == name && xr.NamespaceURI == ns) return true;
        return false;
    }

    /// <summary>
    /// CheckCharacters false reads characters that are invalid in XML instead of throwing.
    /// CloseInput false leaves the stream open when the reader is disposed.
    /// </summary>
    private static readonly XmlReaderSettings Settings = new()
    {
        DtdProcessing = DtdProcessing.Ignore, // no DTD, no external entities
        XmlResolver = null,
        IgnoreWhitespace = false,             // whitespace counts: it separates runs
        IgnoreProcessingInstructions = true,
        IgnoreComments = true,
        CheckCharacters = false,
        CloseInput = false,
    };

    // --------------------------------------------------------------- RTF

    // Groups whose text is never document content: fonts, colours, styles, themes, the document
    // information (title, author, operator), and the embedded binary payloads (objects and images).
    private static readonly HashSet<string> SkipGroups = new(StringComparer.Ordinal)
    {
        "info", "fonttbl", "colortbl", "stylesheet", "pict", "objdata", "themedata", "colorschememapping",
        "datastore", "latentstyles", "listtable", "listoverridetable", "rsidtbl", "generator",
        "xmlnstbl", "mmathPr", "filetbl", "pgdsctbl", "wgrffmtfilter", "blipuid", "panose",
        "fontemb", "bkmkstart", "bkmkend", "pnseclvl", "listtext",
    };

    /// <summary>RTF body text: emit the characters of the body groups, turn the control
    /// words that mean line breaks into newlines, and discard the destinations of metadata,
    /// fonts, and binary payloads group by group.</summary>
    public static string RtfToText(string rtf)
    {
        var sb = new StringBuilder(rtf.Length / 2);
        var stack = new Stack<(bool skip, int uc)>();
        var skip = false;
        var uc = 1;
        var pending = 0; // fallback characters to drop after a \u escape
        void Put(char c) { if (skip) return; if (pending > 0) { pending--; return; } sb.Append(c); }

        var i = 0;
        while (i < rtf.Length)
        {
            var c = rtf[i];
            switch (c)
            {
                case '{': stack.Push((skip, uc)); i++; break;
                case '}':
                    // An unmatched '}' resets to the defaults instead of failing. Leaving any
                    // group also cancels pending fallback characters.
                    if (stack.Count > 0) (skip, uc) = stack.Pop(); else { skip = false; uc = 1; }
                    pending = 0; i++; break;
                case '\n' or '\r': i++; break; // a raw newline is not a control word
                case not '\\': Put(c); i++; break;
                default:
                    // A backslash as the last character leaves i at the end of the string, which
                    // ends the loop.
                    if (++i >= rtf.Length) break;
                    var esc = rtf[i];
                    if (esc is '\\' or '{' or '}') { Put(esc); i++; break; }
                    if (esc == '\'')
                    {
                        // \'hh: a CP1252 byte
                        if (i + 2 < rtf.Length && byte.TryParse(rtf.AsSpan(i + 1, 2),
                            NumberStyles.HexNumber, null, out var b)) Put(Cp1252(b));
                        // The index moves past the quote and both hex digits even if they fail to
                        // parse, so a bad escape yields no character.
                        i += 3; break;
                    }
                    // skip stays on until the enclosing group's '}' restores the saved flag.
                    if (esc == '*') { skip = true; i++; break; } // ignorable destination: discard whole
                    if (esc == '~') { Put(' '); i++; break; }    // nonbreaking space
                    if (esc is '\n' or '\r')
                    {
                        // An escaped newline is a paragraph break.
                        if (!skip) sb.Append('\n');
                        i++; break;
                    }
                    if (!char.IsAsciiLetter(esc)) { i++; break; } // any other symbol escape carries no text
                    // a control word: letters, an optional signed number, one delimiting space
                    var start = i; while (i < rtf.Length && char.IsAsciiLetter(rtf[i])) i++;
                    var word = rtf[start..i];
                    int? param = null;
                    var pstart = i;
                    // A lone '-', or a number too large for int, leaves param null.
                    if (i < rtf.Length && (rtf[i] == '-' || char.IsAsciiDigit(rtf[i])))
                    {
                        i++; while (i < rtf.Length && char.IsAsciiDigit(rtf[i])) i++;
                        if (int.TryParse(rtf.AsSpan(pstart, i - pstart), out var value)) param = value;
                    }
                    // Only one space is the delimiter; any further space is body text.
                    if (i < rtf.Length && rtf[i] == ' ') i++;
                    switch (word)
                    {
                        case "par" or "row" or "line" or "sect" or "page":
                            // continue resumes the outer loop with i already past the word, so
                            // breaks inside skipped groups write nothing.
                            if (skip) continue;
                            sb.Append('\n'); break;
                        case "tab" or "cell":
                            if (skip) continue;
                            sb.Append('\t'); break;
                        case "u" when param is { } cp:
                            if (!skip) sb.Append((char)(cp < 0 ? cp + 65536 : cp));
                            pending = uc; break;
                        case "uc" when param is { } n: uc = n; break;
                        // The raw bytes are jumped over without being read. A negative count jumps
                        // nothing.
                        case "bin" when param is { } n: i += Math.Max(0, n); break; // raw bytes follow
                        default:
                            // Skipping starts at this word and lasts to the end of the current
                            // group, so the rest of that destination is discarded. Unknown words
                            // are ignored.
                            if (SkipGroups.Contains(word)) skip = true;
                            break;
                    }
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// On .NET, code page 1252 needs the code-page provider registered. If registration or lookup
    /// throws, Win1252 is null and Cp1252 uses the byte value as the character code.
    /// </summary>
    private static Encoding? TryCp1252()
    {
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); return Encoding.GetEncoding(1252); }
        catch { return null; }
    }
    private static readonly Encoding? Win1252 = TryCp1252();
    /// <summary>
    /// Each call decodes one byte by building a one-element array.
    /// </summary>
    private static char Cp1252(byte b) => Win1252 is null ? (char)b : Win1252.GetString([b])[0];
}

/// <summary>What the PDF reader surfaced.</summary>
public sealed class PdfContent
{
    /// <summary>
    /// The collections are get-only and created empty with the object, so they are filled through
    /// these same instances and never replaced.
    /// </summary>
    public List<string> Pages { get; } = [];
    /// <summary>Form fields: name and value.</summary>
    public List<(string name, string value)> Fields { get; } = [];
    /// <summary>Document information entries (title, author, ...).</summary>
    public List<(string key, string value)> Info { get; } = [];
    /// <summary>Metadata packets.</summary>
    public List<string> Metadata { get; } = [];
    /// <summary>Link targets.</summary>
    public List<string> Links { get; } = [];
    /// <summary>Embedded files: name and content.</summary>
    public List<(string name, byte[] data)> Attachments { get; } = [];
    /// <summary>
    /// These are plain fields with defaults false and 0, and nothing in this class sets them.
    /// </summary>
    public bool Encrypted;
    public int UnreadableFonts;
}
