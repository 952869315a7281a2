/*
 * Sorts file names into scan groups by extension alone and decides which of them a scan reads,
 * given the user's selection of optional groups and whether OCR is on. Parse turns a comma list
 * into that selection, IsSupported applies it to each file, and DialogFilter builds the open-file
 * dialog from the same extension sets. Databases and JSON bypass the selection and are always
 * read; images depend only on the OCR flag; any other extension is never read.
 */
using System.Collections.Generic;
using System.Linq;

namespace ForensicOffline.Core;

public static class FileTypes
{
    /// <summary>
    /// These group names are the values held in a selection and accepted by Parse; Databases and
    /// Images are not in Optional, so they can never be selected by name.
    /// </summary>
    public const string Databases = "databases";
    public const string Text = "text";
    public const string Office = "office";
    public const string Pdf = "pdf";
    public const string Email = "email";
    public const string Archives = "archives";
    public const string Images = "images";

    /// <summary>Optional selectable types</summary>
    public static readonly string[] Optional = [Text, Office, Pdf, Email, Archives];

    /// <summary>Short label and a plainer example for the grouped tree</summary>
    public static readonly (string Label, string Name, string Examples)[] Labels =
    [
        (Text, "Text and logs", "CSV, TSV, logs, text, XML, config, INI, YAML, .env, registry exports, scripts, HTML"),
        (Office, "Office documents", "Word, Excel, PowerPoint (.docx .xlsx .pptx, older .doc .xls .ppt), OpenDocument and RTF"),
        (Pdf, "PDF", "the text of PDF documents, their form fields and metadata"),
        (Email, "Email", ".eml and .mbox mailboxes, Outlook .msg and .pst / .ost data files, attachments included"),
        (Archives, "Archives", ".zip, .tar, .tgz and .gz: the supported files inside are scanned, the archive is not unpacked to disk"),
    ];

    /// <summary>
    /// Sets compare case-insensitively, so "REPORT.PDF" and "report.pdf" land in the same group.
    /// </summary>
    static HashSet<string> Set(params string[] e) => new(e, System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Databases and JSON are always scanned, the rest need to be selected</summary>
    public static readonly HashSet<string> SqliteExt = Set(".db", ".sqlite", ".sqlite3", ".db3", ".sdb");
    public static readonly HashSet<string> JsonlExt = Set(".jsonl", ".ndjson", ".jsonlines");
    public static readonly HashSet<string> JsonExt = Set(".json");
    public static readonly HashSet<string> CsvExt = Set(".csv", ".tsv", ".tab", ".psv");
    public static readonly HashSet<string> XmlExt = Set(".xml", ".config", ".plist", ".xaml", ".resx", ".manifest", ".xsd");
    public static readonly HashSet<string> ConfigExt = Set(".ini", ".conf", ".cfg", ".env", ".properties", ".yaml", ".yml", ".toml", ".inf");
    public static readonly HashSet<string> PlainExt = Set(".txt", ".log", ".out", ".err", ".trace", ".reg", ".sql", ".ps1", ".psm1",
        ".bat", ".cmd", ".sh", ".vbs", ".htm", ".html", ".md", ".csr", ".pem", ".key");
    public static readonly HashSet<string> WordExt = Set(".docx", ".docm", ".dotx", ".dotm");
    public static readonly HashSet<string> ExcelExt = Set(".xlsx", ".xlsm", ".xltx", ".xltm");
    public static readonly HashSet<string> PowerPointExt = Set(".pptx", ".pptm", ".potx", ".ppsx");
    public static readonly HashSet<string> OpenDocExt = Set(".odt", ".ods", ".odp");
    public static readonly HashSet<string> LegacyOfficeExt = Set(".doc", ".xls", ".ppt", ".rtf");
    public static readonly HashSet<string> PdfExt = Set(".pdf");
    public static readonly HashSet<string> EmailExt = Set(".eml", ".mbox", ".mbx", ".msg", ".pst", ".ost");
    public static readonly HashSet<string> ArchiveExt = Set(".zip", ".tar", ".tgz", ".gz", ".gzip");
    public static readonly HashSet<string> ImageExt = Set(".jpg", ".jpeg", ".jfif", ".png", ".gif", ".bmp", ".tif", ".tiff");

    /// <summary>The group a file belongs to, by its name alone</summary>
    public static string? GroupOf(string name)
    {
        // GetExtension keeps the leading dot, which is why every set entry has one; for
        // "backup.tar.gz" it gives ".gz", so the file goes to Archives.
        string ext = System.IO.Path.GetExtension(name);
        // A name without an extension, such as "README", belongs to no group and is never scanned.
        if (ext.Length == 0)
            return null;
        if (SqliteExt.Contains(ext) || JsonlExt.Contains(ext) || JsonExt.Contains(ext))
            return Databases;
        if (CsvExt.Contains(ext) || XmlExt.Contains(ext) || ConfigExt.Contains(ext) || PlainExt.Contains(ext))
            return Text;
        if (WordExt.Contains(ext) || ExcelExt.Contains(ext) || PowerPointExt.Contains(ext) || OpenDocExt.Contains(ext) || LegacyOfficeExt.Contains(ext))
            return Office;
        if (PdfExt.Contains(ext)) return Pdf;
        if (EmailExt.Contains(ext)) return Email;
        if (ArchiveExt.Contains(ext)) return Archives;
        if (ImageExt.Contains(ext)) return Images;
        return null;
    }

    /// <summary>Whether a file is scanned given a selection and whether OCR is on</summary>
    public static bool IsSupported(string name, ISet<string>? types, bool ocr = false)
    {
        string? group = GroupOf(name);
        // Images ignore the selection entirely: even with types null ("everything"), they are read
        // only when OCR is on.
        if (group == Images)
            return ocr;
        // A null selection means every group is on. For example, "a.pdf" with the selection
        // {office} gives false, while "a.json" with an empty selection gives true.
        return group is not null && (group == Databases || types is null || types.Contains(group));
    }

    /// <summary>
    /// Extra or unknown entries in the set do not matter; only the presence of every optional group
    /// counts.
    /// </summary>
    public static bool IsAll(ISet<string>? types) => types is null || Optional.All(types.Contains);

    /// <summary>Accepts "all" and names such as "pdf, office"; JSON and databases are always on</summary>
    public static HashSet<string> Parse(string list)
    {
        HashSet<string> set = new(System.StringComparer.OrdinalIgnoreCase);
        // Entries are trimmed and empty ones dropped, so "pdf, office,," yields {pdf, office}. An
        // empty string yields an empty set, which selects no optional group rather than all of
        // them.
        foreach (string raw in list.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
        {
            string t = raw.ToLowerInvariant();
            if (t == "all")
            {
                set.UnionWith(Optional);
                continue;
            }
            // These names are accepted but add nothing, since databases and JSON are scanned
            // regardless.
            if (t is Databases or "sqlite" or "json")
                continue;
            // Anything else, including "images", throws, and the message lists the accepted
            // optional names.
            if (!Optional.Contains(t))
                throw new System.ArgumentException($"unknown file type \"{raw}\" (use {string.Join(",", Optional)})");
            set.Add(t);
        }
        return set;
    }

    /// <summary>Windows file dialog filter</summary>
    public static string DialogFilter()
    {
        // The filter is a flat sequence of description|patterns pairs joined by "|". Images appear
        // only in their own entry, not under "All supported files".
        return string.Join("|",
            "All supported files|" + Patterns(SqliteExt, JsonlExt, JsonExt, CsvExt, XmlExt, ConfigExt, PlainExt, WordExt, ExcelExt, PowerPointExt, OpenDocExt, LegacyOfficeExt, PdfExt, EmailExt, ArchiveExt),
            "Databases and JSON|" + Patterns(SqliteExt, JsonlExt, JsonExt),
            "Text, logs, CSV and XML|" + Patterns(CsvExt, XmlExt, ConfigExt, PlainExt),
            "Office documents|" + Patterns(WordExt, ExcelExt, PowerPointExt, OpenDocExt, LegacyOfficeExt),
            "PDF|" + Patterns(PdfExt),
            "Email|" + Patterns(EmailExt),
            "Archives|" + Patterns(ArchiveExt),
            "Images (read with OCR)|" + Patterns(ImageExt),
            "All files|*.*");
    }

    /// <summary>
    /// Each extension becomes a "*.ext" pattern and all are joined with ";", so PdfExt gives
    /// "*.pdf".
    /// </summary>
    internal static string Patterns(params HashSet<string>[] sets) => string.Join(";", sets.SelectMany(s => s).Select(e => "*" + e));
}
