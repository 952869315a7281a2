/*
 * Loads two report folders and first checks that both summaries carry the same comparison key id.
 * It then merges each folder's findings and unlisted values into maps keyed by detector and
 * comparison hash. Keys found only in the newer map become New, keys found only in the older map
 * become Gone, and keys in both are only counted. Per-file summaries from both reports are joined
 * by path to list the files whose score or finding count moved. Run must build the Result before
 * Render turns it into one HTML page.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace ForensicOffline.Core;

/// <summary>
/// compare_report.html: compares two scans of the same PC. Given two
/// reports it prints what appeared since the earlier one, what's gone, and how
/// each file's risk moved. Values are matched by a comparison hash.
/// </summary>
public static class ScanCompare
{
    public const string FileName = "compare_report.html";

    /// <summary>
    /// The first 12 hex characters of the SHA-256 of <paramref name="key"/>.
    /// </summary>
    public static string KeyId(byte[] key) =>
        Convert.ToHexStringLower(SHA256.HashData(key))[..12];

    /// <summary>
    /// Holds one distinct value per detector and comparison hash. Label, category, value and
    /// severity come from the first line seen for that key, while Count and Files add up across
    /// every later line.
    /// </summary>
    public sealed class Item
    {
        /// <summary>
        /// This is 3 for High, 2 for Medium and 1 for anything else, as mapped in GetItem.
        /// </summary>
        public int Severity;
        /// <summary>
        /// Each findings line adds one, and each unlisted-value line adds its own count.
        /// </summary>
        public int Count;
        public string Detector = "";
        public string Label = "";
        public string Category = "";
        public string Value = "";
        /// <summary>
        /// The ordinal set collapses repeated paths and keeps them in a stable order for rendering.
        /// </summary>
        public SortedSet<string> Files { get; } = new(StringComparer.Ordinal);
    }

    public sealed class Result
    {
        public required Summary Older { get; init; }
        public required Summary Newer { get; init; }
        /// <summary>
        /// Counts the keys present in both scans.
        /// </summary>
        public int Same;
        /// <summary>
        /// When this is set, Run returns before reading values, so New, Gone, Files and Same stay
        /// empty.
        /// </summary>
        public string? Problem;
        public List<Item> New { get; } = new();
        public List<Item> Gone { get; } = new();
        /// <summary>
        /// On a side where the path is absent, the risk is null and the score is 0.
        /// </summary>
        public List<(string Path, string? OlderRisk, int OlderScore, string? NewerRisk, int NewerScore)> Files { get; } = new();
    }

    /// <summary>
    /// Builds the key-to-item map for one folder. A file for which the opener returns null is
    /// skipped, so a folder with neither file gives an empty map.
    /// </summary>
    private static Dictionary<(string Detector, string Hash), Item> Read(string folder, string? password)
    {
        var items = new Dictionary<(string, string), Item>();
        Stream? stream = ReportCrypto.OpenReportFile(folder, "findings.jsonl", password);
        if (stream is not null)
        {
            foreach (string line in ReportCrypto.ReadLines(stream))
            {
                // Skips blank lines, such as a trailing newline, before parsing.
                if (string.IsNullOrWhiteSpace(line)) continue;
                var finding = JsonSerializer.Deserialize<Dictionary<string, string>>(line);
                // A line with no non-empty compare_hash can't be matched across scans, so it is
                // left out and not counted.
                if (finding is null || !finding.TryGetValue("compare_hash", out string? hash) || string.IsNullOrEmpty(hash)) continue;
                Item item = GetItem(items, finding["detector"], hash, finding);
                item.Count++;
                // A missing file field is stored as an empty string.
                item.Files.Add(finding.GetValueOrDefault("file") ?? "");
            }
        }
        Stream? unlistedStream = ReportCrypto.OpenReportFile(folder, Reports.UnlistedFile, password);
        if (unlistedStream is not null)
        {
            foreach (string line in ReportCrypto.ReadLines(unlistedStream))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                UnlistedLine? u = JsonSerializer.Deserialize<UnlistedLine>(line);
                if (u is null || string.IsNullOrEmpty(u.CompareHash)) continue;
                // Reshapes the unlisted record into the same attribute map, so GetItem fills
                // fields the same way for both sources.
                Item item = GetItem(items, u.Detector, u.CompareHash, new Dictionary<string, string>
                {
                    ["label"] = u.Label, ["category"] = u.Category,
                    ["value"] = u.Value, ["severity"] = u.Severity,
                });
                // For example, one findings line plus two unlisted lines for the same key with
                // counts 4 and 3 give a Count of 8.
                item.Count += u.Count;
                item.Files.Add(u.File);
            }
        }
        return items;
    }

    /// <summary>
    /// A JSON null throws here instead of being returned as null.
    /// </summary>
    private static Summary ReadSummary(string folder) =>
        JsonSerializer.Deserialize<Summary>(File.ReadAllText(Path.Combine(folder, "summary.json")))
        ?? throw new InvalidDataException("summary.json is empty");

    public static Result Run(string olderFolder, string? olderPassword, string newerFolder, string? newerPassword)
    {
        // Both summaries are read before the key check, so Render can still show their dates when
        // Problem is set.
        var result = new Result { Older = ReadSummary(olderFolder), Newer = ReadSummary(newerFolder) };
        // Hashes made with different keys never line up, so matching is refused rather than
        // reporting every value as both new and gone.
        if (result.Older.CompareKeyId is null || result.Newer.CompareKeyId is null)
        {
            result.Problem = "One of the reports has no comparison hashes (made before Forensic Offline 1.2.1): scan again to compare.";
        }
        else if (result.Older.CompareKeyId != result.Newer.CompareKeyId)
        {
            result.Problem = "The two reports were made on different PCs (or Windows users): " +
                             "their values can't be matched. Compare scans made on the same PC.";
        }
        if (result.Problem is not null) return result;

        // The report files are opened only after the key check has passed.
        var older = Read(olderFolder, olderPassword);
        var newer = Read(newerFolder, newerPassword);
        foreach (var (key, item) in newer)
        {
            // New keeps the newer report's item and Gone keeps the older one's, so each row shows
            // the report where that value was seen.
            if (older.ContainsKey(key)) result.Same++;
            else result.New.Add(item);
        }
        foreach (var (key, item) in older)
        {
            if (!newer.ContainsKey(key)) result.Gone.Add(item);
        }

        // Paths are matched ignoring case, so C:\A.txt and c:\a.txt count as one file.
        var byFileBefore = result.Older.Files.ToDictionary(f => f.Path, f => f, StringComparer.OrdinalIgnoreCase);
        var byFileNow = result.Newer.Files.ToDictionary(f => f.Path, f => f, StringComparer.OrdinalIgnoreCase);
        foreach (string path in byFileBefore.Keys.Union(byFileNow.Keys, StringComparer.OrdinalIgnoreCase)
                                          .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            FileSummary? before = byFileBefore.GetValueOrDefault(path);
            FileSummary? now = byFileNow.GetValueOrDefault(path);
            // A path missing from one side yields null on that side in both comparisons. A path
            // present on both sides is listed only when its score or finding count differs.
            if (before?.RiskScore == now?.RiskScore && before?.Findings == now?.Findings) continue;
            // The missing side gets a null risk, which renders as not scanned, and a score of 0.
            result.Files.Add((path, before?.Risk, before?.RiskScore ?? 0, now?.Risk, now?.RiskScore ?? 0));
        }

        // Worst first, then the most often found.
        result.New.Sort((a, b) => Severity(a) == Severity(b) ? b.Count.CompareTo(a.Count) : Severity(a).CompareTo(Severity(b)));
        // Severity returns the negated level, so an ascending sort puts 3 (as -3) before 2 (as
        // -2). Ties put the larger Count first, so counts 5 and 9 at High give 9, then 5.
        result.Gone.Sort((a, b) => Severity(a) == Severity(b) ? b.Count.CompareTo(a.Count) : Severity(a).CompareTo(Severity(b)));
        return result;
    }

    /// <summary>
    /// Every string taken from a report passes through this before it enters the HTML.
    /// </summary>
    private static string E(string s) => WebUtility.HtmlEncode(s);
    /// <summary>
    /// The invariant N0 format groups thousands with commas, so 2000 becomes 2,000.
    /// </summary>
    private static string N(long n) => n.ToString("N0", CultureInfo.InvariantCulture);

    public static string Render(Result r, string olderFolder, string newerFolder)
    {
        // Caps each table at 2000 rows and adds a note with the full count when the list is
        // longer. The Files column shows only file names, so files of the same name in different
        // folders look alike.
        string Rows(List<Item> items)
        {
            if (items.Count == 0) return """<p class="none">None.</p>""";
            return "<table><thead><tr><th>Category</th><th>Detection</th><th>Severity</th><th>Value</th>" +
                   "<th class=\"num\">Found</th><th>Files</th></tr></thead><tbody>" +
                string.Concat(items.Take(2000).Select(i =>
                    $"<tr><td>{E(i.Category)}</td><td>{E(i.Label)}</td><td>{Detectors.SeverityName(i.Severity)}</td><td class=\"mono\">{E(i.Value)}</td>" +
                    $"<td class=\"num\">{N(i.Count)}</td><td class=\"small\">{E(string.Join(", ", i.Files.Select(Path.GetFileName)))}</td></tr>")) +
                "</tbody></table>" +
                (items.Count > 2000 ? $"<p class=\"none\">The first 2,000 of {N(items.Count)} are shown.</p>" : "");
        }

        string fileRows = r.Files.Count == 0 ? """<p class="none">No file's risk changed.</p>""" :
            "<table><thead><tr><th>File</th><th>Before</th><th>Now</th></tr></thead><tbody>" +
            string.Concat(r.Files.Select(f =>
                $"<tr><td class=\"small\">{E(f.Path)}</td><td>{(f.OlderRisk is null ? "not scanned" : E(f.OlderRisk) + " (" + N(f.OlderScore) + ")")}</td>" +
                $"<td>{(f.NewerRisk is null ? "not scanned" : E(f.NewerRisk) + " (" + N(f.NewerScore) + ")")}</td></tr>")) +
            "</tbody></table>";

        // When a Problem is set, only the warning is shown. The clean-up note appears only when
        // something went and nothing new arrived.
        string head = r.Problem is not null ? $"<p class=\"warn\">{E(r.Problem)}</p>" :
            $"<p class=\"lead\"><b>{N(r.New.Count)}</b> value(s) found now that weren't before, " +
            $"<b>{N(r.Gone.Count)}</b> gone, <b>{N(r.Same)}</b> still there.</p>" +
            (r.Gone.Count > 0 && r.New.Count == 0 ? "<p>Nothing new: the clean-up removed values and added none.</p>" : "");

        // In this raw string, {{...}} interpolates while single braces stay as literal CSS.
        return $$"""
<!DOCTYPE html>
<html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">
<title>{{Branding.Title("Compare scans")}}</title>
<style>.brand{display:flex;align-items:center;gap:12px;margin:0 0 12px}.brand img{width:38px;height:38px;border-radius:9px;box-shadow:0 0 0 1.5px rgba(255,255,255,.7);flex:none}.brand .bn{font-size:17px;font-weight:700;letter-spacing:.2px;line-height:1.15}.brand .by{font-weight:400;opacity:.9}.brand .tag{display:block;font-size:11.5px;font-weight:400;opacity:.8;letter-spacing:.2px}
*{box-sizing:border-box}body{margin:0;font:14px/1.5 "Segoe UI",system-ui,sans-serif;color:#0f172a;background:#f8fafc}
header{background:#0f766e;color:#fff;padding:18px 28px}header h1{margin:0;font-size:22px}header .sub{opacity:.85;font-size:13px}
main{padding:20px 28px;max-width:1500px}.box{background:#fff;border:1px solid #e2e8f0;border-radius:10px;padding:16px 20px;margin-bottom:16px}
h2{font-size:17px;margin:0 0 10px}.lead{font-size:16px}.warn{background:#fff7ed;border:1px solid #fed7aa;border-radius:8px;padding:10px 14px}
table{width:100%;border-collapse:collapse}th,td{text-align:left;padding:6px 8px;border-bottom:1px solid #e2e8f0;vertical-align:top}
th{background:#f1f5f9;font-size:12px}.num{text-align:right}.mono{font-family:Consolas,monospace;font-size:12.5px;word-break:break-all}
.small{font-size:12px;color:#334155;word-break:break-all}.none{color:#64748b;font-style:italic}
</style></head><body>
<header>{{Branding.Mark()}}<h1>Compare scans</h1><div class="sub">Before: {{E(r.Older.Generated)}} &middot; now: {{E(r.Newer.Generated)}}</div></header>
<main>
<div class="box">{{head}}<p class="small">Before: {{E(olderFolder)}}<br>Now: {{E(newerFolder)}}</p>
<p class="small">Values are matched by a comparison hash only this PC can make; they are shown as the newer report shows them (masked unless that scan revealed them).</p></div>
<div class="box"><h2>New since the earlier scan</h2>{{Rows(r.New)}}</div>
<div class="box"><h2>Gone since the earlier scan</h2>{{Rows(r.Gone)}}</div>
<div class="box"><h2>Files whose risk changed</h2>{{fileRows}}</div>
</main>
<footer style="color:#64748b;font-size:12px;padding:10px 28px 30px">{{Branding.Footer()}}</footer></body></html>
""";
    }

    /// <summary>
    /// Returns the stored item for the key, or creates and stores one from attrs. Attributes on later
    /// lines for the same key are ignored.
    /// </summary>
    private static Item GetItem(
        Dictionary<(string, string), Item> items,
        string det,
        string hash,
        Dictionary<string, string> attrs) =>
        items.TryGetValue((det, hash), out Item? item)
            ? item
            : items[(det, hash)] = new Item
              {
                                                      Detector = det,
                                                      Label = Attr(attrs, "label"),
                                                      Category = Attr(attrs, "category"),
                                                      Value = Attr(attrs, "value"),
                                                      Severity = Attr(attrs, "severity") switch
                                                      {
                                                          "High" => 3,
                                                          "Medium" => 2,
                                                          _ => 1,
                                                      },
              };

    /// <summary>
    /// Missing keys and null values both become empty strings.
    /// </summary>
    private static string Attr(Dictionary<string, string> attrs, string k) => attrs.TryGetValue(k, out var v) ? v ?? "" : "";

    /// <summary>
    /// Negated so that an ascending sort puts the highest severity first.
    /// </summary>
    internal static int Severity(Item i) => -i.Severity;
}
