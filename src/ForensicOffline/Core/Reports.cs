/*
 * Turns a finished scan into the files of a case folder. Write drives the whole run. It pairs
 * secrets with logins first, then streams the per-finding CSV and JSONL files, the unlisted
 * summary and the affected-people CSV, either as loose files or as entries of one password zip.
 * After that it folds listed and unlisted occurrences into unique values, per-detector rows and
 * per-file risk figures, and writes summary.json, manifest.json and the HTML reports built from
 * that summary. Masking happens as each value is written, through ShownValue and ShownSecret, so
 * the reveal flag, mask settings and username option are passed to every writer. RenderHtml embeds
 * the unique values and file figures as JSON, and the page script filters, searches and sorts them
 * in the browser.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ForensicOffline.Core;

/// <summary>
/// Writes the scan output to the case folder: an HTML report, findings.csv, findings.jsonl,
/// unlisted_values.jsonl (counted values that have no line of their own), affected_people.csv,
/// summary.json and manifest.json.
/// CSV output uses a BOM and CRLF; JSONL uses LF only and UTF-8 without BOM.
/// </summary>
public static class Reports
{
    /// <summary>
    /// Name of the per-file, per-value summary of occurrences that were counted past the finding
    /// limit; the HTML warning about the limit names the same file through this constant.
    /// </summary>
    public const string UnlistedFile = "unlisted_values.jsonl";
    /// <summary>
    /// Name of the affected-people CSV, which Write creates only when Impact.Analyse returns at
    /// least one person.
    /// </summary>
    public const string PeopleFile = "affected_people.csv";

    /// <summary>
    /// How serious the values found in one evidence file are, as one plain-English word. The score
    /// is Detectors.SeverityWeight summed over the file's unique values.
    /// </summary>
    public static string RiskRating(int score) => score switch
    {
        0 => "None",
        < 20 => "Low",
        < 100 => "Medium",
        < 500 => "High",
        _ => "Critical",
    };

    /// <param name="unlisted">
    /// Occurrences of a value that were counted but not listed one by one; they are folded into the
    /// same rows as the listed findings.
    /// </param>
    public static List<UniqueValue> Aggregate(
        IEnumerable<Finding> findings, bool reveal, byte[] hashKey,
        IEnumerable<UnlistedValue>? unlisted = null, MaskSettings? mask = null,
        bool showUsernames = false)
    {
        // Keyed by detector and raw, unmasked value, so repeats of one value collapse into one row
        // while two different values that mask to the same text stay apart. Each entry carries
        // ordinal sorted sets of file names, sources and secret types, which drop duplicates and
        // give the output lists a stable order.
        var agg = new Dictionary<(string det, string value),
            (UniqueValue u, SortedSet<string> files, SortedSet<string> sources, SortedSet<string> secrets)>();

        (UniqueValue u, SortedSet<string> files, SortedSet<string> sources, SortedSet<string> secrets) add(
            string det, string label, string cat, int sev, string value, string note)
        {
            // The row is created on the first sight of a detector/value pair: label, category,
            // severity, note, shown value and hash all come from that first occurrence, and later
            // occurrences only add to counts and sets.
            var key = (det, value);
            if (!agg.TryGetValue(key, out var e))
                agg[key] = e = (new UniqueValue
                {
                    Detector = det, Label = label, Category = cat, Severity = sev,
                    Value = ShownValue(det, value, reveal, mask, showUsernames),
                    Hash = TextTools.ValueHash(value, hashKey), Note = note,
                }, new(StringComparer.Ordinal), new(StringComparer.Ordinal), new(StringComparer.Ordinal));
            // The three sets are reference objects, so the Add and UnionWith calls made through
            // the returned tuple land in the dictionary entry itself.
            return e;
        }

        // Each listed finding adds exactly one occurrence to its row.
        foreach (var f in findings)
        {
            var (u, files, sources, secrets) = add(f.Detector, f.Label, f.Category, f.Severity, f.Value, f.Note);
            u.Count++;
            // Only the file name is kept, so evidence files with the same name in different
            // folders share one entry in Files.
            files.Add(Path.GetFileName(f.File));
            sources.Add(f.Source);
            // At most three example locations are kept, in the order met; listed findings run
            // first, so they fill the slots before any unlisted entry can.
            if (u.Locations.Count < 3) u.Locations.Add(f.Location);
            var s = f.Secret;
            if (s is null) continue;
            u.WithSecret++;
            secrets.UnionWith(s.Types);
            // The first secret met becomes the row's example, masked here unless reveal is set;
            // WithSecret still counts every paired occurrence.
            if (u.SecretExample.Length == 0) u.SecretExample = ShownSecret(s, reveal, mask);
        }

        // An unlisted entry already sums many occurrences of one value in one file, so its Count,
        // Sources, Locations and WithSecret are added in bulk rather than one at a time.
        foreach (var r in unlisted ?? Enumerable.Empty<UnlistedValue>())
        {
            var (u, files, sources, secrets) = add(
                r.Detector, r.Label, r.Category, r.Severity, r.Value, r.Note);
            u.Count += r.Count;
            files.Add(Path.GetFileName(r.File));
            sources.UnionWith(r.Sources);
            foreach (var l in r.Locations)
                if (u.Locations.Count < 3) u.Locations.Add(l);
            var s = r.Secret;
            // A secret link with a zero WithSecret count adds nothing, so the row is not flagged
            // as having a password found.
            if (s is null || r.WithSecret == 0) continue;
            u.WithSecret += r.WithSecret;
            secrets.UnionWith(s.Types);
            if (u.SecretExample.Length == 0) u.SecretExample = ShownSecret(s, reveal, mask);
        }

        // Sets become lists only here, after every occurrence is in. Rows sort by severity, then
        // by occurrence count, both descending, then by detector id in ordinal order.
        return agg.Values.Select(a =>
        {
            a.u.Files = a.files.ToList();
            a.u.Sources = a.sources.ToList();
            a.u.SecretTypes = a.secrets.ToList();
            return a.u;
        })
            .OrderByDescending(u => u.Severity).ThenByDescending(u => u.Count)
            .ThenBy(u => u.Detector, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>The value shown in the report: masked unless "reveal" is set.</summary>
    public static string ShownValue(string detector, string value, bool reveal,
        MaskSettings? mask, bool showUsernames)
    {
        // Usernames can be shown in full by their own option while every other value stays masked;
        // reveal shows every value.
        if (reveal || (showUsernames && Detectors.IsUsername(detector))) return value;
        return TextTools.Mask(value, mask);
    }

    /// <summary>The paired secret, masked unless "reveal" is set.</summary>
    public static string ShownSecret(SecretLink s, bool reveal, MaskSettings? mask)
        => reveal ? s.Example : TextTools.MaskSecret(s.Example, mask);

    /// <summary>The secret types and the shown secret of a finding, or "" when it has none.</summary>
    private static string SecretText(SecretLink? s, bool reveal, MaskSettings? mask)
        => s is null ? "" : string.Join(", ", s.Types) + ": " + ShownSecret(s, reveal, mask);

    /// <summary>
    /// Quotes a field only when it holds a comma, quote or line break, and doubles any inner
    /// quotes: say "hi" becomes "say ""hi""", while plain text passes through unchanged.
    /// </summary>
    private static string Csv(string s) =>
        s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Writes every output of one scan and returns the summary and unique values that the HTML
    /// reports were built from. The scanner must hold its finished findings, because LinkSecrets
    /// runs here before any output is written.
    /// </summary>
    public static (Summary summary, List<UniqueValue> uniques) Write(
        string outdir, Scanner scanner, Manifest manifest, bool reveal)
    {
        // Only the listed findings; occurrences past the finding limit are in scanner.Unlisted and
        // are merged in separately below.
        var findings = scanner.Findings;
        var hashKey = scanner.ValueHashKey;
        var compareKey = scanner.Options.CompareKey;
        // An existing case folder is reused, and each file written below replaces its earlier
        // copy.
        Directory.CreateDirectory(outdir);
        // Without "Reveal values" the results are masked as they are written. The unique-value hash
        // is keyed per scan; the compare-hash option matches values across scans under its own key.
        var mask = scanner.Options.Mask;
        var showUsers = scanner.Options.ShowUsernames;
        // Pair the passwords, hashes and keys with their logins before anything is written, so every
        // output carries the same pair.
        scanner.LinkSecrets();
        // A non-null password switches outputs to encrypted form: the zip for the per-finding
        // files, and EncryptHtml for the HTML reports. summary.json and manifest.json are written
        // as plain files either way.
        var pwkey = scanner.Options.Password;
        // When a report password is set, the per-finding files are written only inside one
        // encrypted zip. The HTML reports are encrypted with the same password afterwards.
        var reportZip = Path.Combine(outdir, ReportCrypto.DataZip);

        // With a password, loose files from an earlier unencrypted run are removed; without one,
        // a zip from an earlier encrypted run is removed.
        foreach (var stale in pwkey is not null ? new[] { "findings.csv", "findings.jsonl", UnlistedFile, PeopleFile }.Select(P) : new[] { reportZip })
            if (File.Exists(stale)) File.Delete(stale);

        // Local helpers can be declared after their first use in C#. P builds a path inside the
        // case folder, and shown applies this scan's masking to one finding's value.
        string P(string n) => Path.Combine(outdir, n);
        string shown(Finding f) => ShownValue(f.Detector, f.Value, reveal, mask, showUsers);

        // With a report password each file becomes an entry of the zip instead of a loose file.
        var zip = pwkey is null ? null : new ReportCrypto.ZipWriter(reportZip, pwkey);
        // With no zip, ?. yields null and ?? falls back to a plain file that replaces any earlier
        // one; with a zip, each name becomes an entry. Each using block below disposes its writer,
        // and with it the stream, before the next entry is opened.
        Stream O(string name) => zip?.OpenEntry(name)
            ?? new FileStream(P(name), FileMode.Create, FileAccess.Write);
        // The finally block closes the zip even when a write throws partway through.
        try
        {
        {
            // One row per listed finding. Every field passes through Csv, so commas or line breaks
            // in context text cannot split a row.
            using var w = new StreamWriter(O("findings.csv"), new UTF8Encoding(true)) { NewLine = "\r\n" };
            // The column order here must match the order of the array below. secret_in_same_record
            // holds the secret types plus the shown secret, or stays empty.
            w.WriteLine("file,source,location,field,category,severity,detector,label,value,value_hash,note,context,secret_in_same_record");
            foreach (var f in findings)
                w.WriteLine(string.Join(",", new[]
                {
                    f.File, f.Source, f.Location, f.Field, f.Category, Detectors.SeverityName(f.Severity),
                    f.Detector, f.Label, shown(f), TextTools.ValueHash(f.Value, hashKey), f.Note, f.Context,
                    SecretText(f.Secret, reveal, mask),
                }.Select(Csv)));
        }

        // One JSON object per listed finding.
        {
            // LF line ends and no BOM, so every line can be parsed on its own as one JSON object.
            using var w = new StreamWriter(O("findings.jsonl"), new UTF8Encoding(false)) { NewLine = "\n" };
            foreach (var f in findings)
            {
                // Every value is a string. compare_hash is an empty string rather than missing
                // when no compare key is set, so every line carries the same base keys.
                var obj = new Dictionary<string, string>
                {
                    ["file"] = f.File, ["source"] = f.Source, ["location"] = f.Location, ["field"] = f.Field,
                    ["detector"] = f.Detector, ["label"] = f.Label, ["category"] = f.Category,
                    ["severity"] = Detectors.SeverityName(f.Severity),
                    ["value"] = shown(f), ["note"] = f.Note,
                    ["context"] = f.Context,
                    ["value_hash"] = TextTools.ValueHash(f.Value, hashKey),
                    ["compare_hash"] = compareKey is null ? "" : TextTools.ValueHash(f.Value, compareKey),
                };
                // The secret fields are added only to findings that LinkSecrets paired with a
                // secret.
                if (f.Secret is { } s)
                {
                    obj["secret_types"] = string.Join("; ", s.Types);
                    obj["secret_example"] = ShownSecret(s, reveal, mask);
                }
                // Compact keeps each object on one line; the relaxed encoder leaves non-ASCII and
                // HTML-sensitive characters unescaped.
                w.WriteLine(JsonSerializer.Serialize(obj, Compact));
            }
        }

        // Everything else that was counted but has no line of its own, summarised per file and
        // value, so the totals below can be reproduced from the case folder.
        var unlisted = scanner.Unlisted.Values;
        // The path is kept apart from O because the else branch below deletes a loose copy, which
        // never lives inside the zip.
        string unlistedPath = P(UnlistedFile);
        // The file is written only when something went past the limit; otherwise a copy left over
        // from an earlier run is deleted.
        if (unlisted.Count > 0)
        {
            // Same line format as findings.jsonl, but typed through UnlistedLine. Count, Carved
            // and WithSecret are carried so the per-file totals in summary.json can be rebuilt
            // from the case folder.
            using var w = new StreamWriter(O(UnlistedFile), new UTF8Encoding(false)) { NewLine = "\n" };
            foreach (var u in unlisted)
                w.WriteLine(JsonSerializer.Serialize(new UnlistedLine
                {
                    File = u.File, Detector = u.Detector, Label = u.Label, Category = u.Category,
                    Severity = Detectors.SeverityName(u.Severity),
                    Value = ShownValue(u.Detector, u.Value, reveal, mask, showUsers),
                    ValueHash = TextTools.ValueHash(u.Value, hashKey),
                    CompareHash = compareKey is null ? null : TextTools.ValueHash(u.Value, compareKey),
                    Note = u.Note, Count = u.Count, Carved = u.Carved,
                    Sources = u.Sources.ToList(), Locations = u.Locations,
                    WithSecret = u.WithSecret, SecretTypes = u.Secret?.Types.ToList() ?? new(),
                    SecretExample = u.Secret is null ? "" : ShownSecret(u.Secret, reveal, mask),
                }, Compact));
        }
        else if (File.Exists(unlistedPath)) File.Delete(unlistedPath);

        // The affected people: one line per person, what is known about them, and which kinds of
        // values were found for them.
        var (impact, affected) = Impact.Analyse(findings, scanner.Truncated);
        // With no affected people, a stale loose copy is deleted here only when there is no
        // password; with a password, the loop at the top has already removed it.
        string peoplePath = P(PeopleFile);
        if (affected.Count > 0)
        {
            using var w = new StreamWriter(O(PeopleFile), new UTF8Encoding(true)) { NewLine = "\r\n" };
            // The header is person, name and identifiers, then one column per kind in
            // Impact.KindOrder, then records and files. Each row fills the kind columns in that
            // same order with "yes" or an empty cell.
            w.WriteLine("person,name,identifiers," + string.Join(",", Impact.KindOrder.Select(Csv)) + ",records,files");
            foreach (var p in affected)
                w.WriteLine(string.Join(",", new[]
                {
                    p.Number.ToString(CultureInfo.InvariantCulture),
                    p.Name is { } n ? ShownValue(n.Detector, n.Value, reveal, mask, showUsers) : "",
                    string.Join("; ", p.Identifiers.Select(i => ShownValue(i.Detector, i.Value, reveal, mask, showUsers))),
                }.Concat(Impact.KindOrder.Select(k => p.Kinds.Contains(k) ? "yes" : ""))
                    .Concat(new[] { p.Records.Count.ToString(CultureInfo.InvariantCulture), string.Join("; ", p.Files) })
                    .Select(Csv)));
        }
        else if (pwkey is null && File.Exists(peoplePath)) File.Delete(peoplePath);

        // Closes the zip after its last entry and before the plain files below are written; the
        // finally block calls Dispose again on the way out.
        zip?.Dispose();

        // Unique values: counted across every occurrence, listed and unlisted.
        var uniq = Aggregate(findings, reveal, hashKey, unlisted, mask, showUsers);

        // Category totals count every occurrence: one per listed finding plus each unlisted
        // entry's Count. For example, 5 listed PII findings plus an unlisted PII entry with Count
        // 40 give PII 45.
        var byCat = new Dictionary<string, int>();
        foreach (var f in findings) byCat[f.Category] = byCat.GetValueOrDefault(f.Category) + 1;
        foreach (var u in unlisted) byCat[u.Category] = byCat.GetValueOrDefault(u.Category) + u.Count;

        // Detections by type: one row per detector, label, category and severity, with the
        // occurrences of listed and unlisted values added up in first-seen order.
        var byDet = new List<(string det, string label, string cat, int sev, int count)>();
        // Maps each detector/label/category/severity tuple to its index in byDet, so rows keep
        // first-seen order while their counts grow. The element is copied out, changed and stored
        // back, because a value tuple read from a List is a copy.
        var detIndex = new Dictionary<(string det, string label, string cat, int sev), int>();
        void bump(string d, string l, string c, int s, int n)
        {
            var k = (d, l, c, s);
            if (detIndex.TryGetValue(k, out int i)) { var e = byDet[i]; e.count += n; byDet[i] = e; }
            else { detIndex[k] = byDet.Count; byDet.Add((d, l, c, s, n)); }
        }
        // Listed findings add 1 each and unlisted entries add their whole Count, so the two
        // sources sum into the same row.
        foreach (var f in findings) bump(f.Detector, f.Label, f.Category, f.Severity, 1);
        foreach (var u in unlisted) bump(u.Detector, u.Label, u.Category, u.Severity, u.Count);

        // An evidence file with no findings gets all zeros below.
        var byFile = findings.GroupBy(f => f.File).ToDictionary(g => g.Key, g => g.ToList());
        // Each evidence path can have many unlisted entries, one per detector and value.
        var unlistedByFile = unlisted.GroupBy(x => x.File).ToDictionary(g => g.Key, g => g.ToList());
        var files = new List<FileSummary>();
        // One FileSummary per evidence file, in manifest order. Findings whose File string is not
        // exactly an evidence path appear in the totals above but in no file row.
        foreach (var ev in manifest.Evidence)
        {
            // GetValueOrDefault gives null for a file with no hits; the empty list makes every
            // count below come out as zero.
            var ff = byFile.GetValueOrDefault(ev.Path) ?? new List<Finding>();
            var fu = unlistedByFile.GetValueOrDefault(ev.Path) ?? new List<UnlistedValue>();

            // Risk of one file = every unique value weighed once, however often it occurs.
            var fileValues = new Dictionary<(string det, string value), int>();
            // Keyed by detector and raw value, so a value found 50 times weighs the same as one
            // found once. When the same pair occurs again, the later severity overwrites the
            // earlier one.
            foreach (var f in ff) fileValues[(f.Detector, f.Value)] = f.Severity;
            foreach (var u in fu) fileValues[(u.Detector, u.Value)] = u.Severity;
            // Sums SeverityWeight over the unique values. RiskRating turns the sum into a word: 0
            // gives None, 1 to 19 Low, 20 to 99 Medium, 100 to 499 High, and 500 or more Critical;
            // a sum of 150, for example, is High.
            int score = fileValues.Values.Sum(Detectors.SeverityWeight);

            // One word for how serious it is; the numbers stay beside it in the table.
            string risk = RiskRating(score);

            // The same rule as byCat, limited to this file.
            var fileByCat = new Dictionary<string, int>();
            foreach (var f in ff) fileByCat[f.Category] = fileByCat.GetValueOrDefault(f.Category) + 1;
            foreach (var u in fu) fileByCat[u.Category] = fileByCat.GetValueOrDefault(u.Category) + u.Count;
            // Occurrences counted but not listed for this file; they become FindingsNotListed and
            // are also added into Findings.
            int unlistedOcc = fu.Sum(u => u.Count);

            // The same tallies per category, shown when a category card is picked.
            var catStats = new Dictionary<string, CategoryStats>();
            // On the first use of a category, this stores a new CategoryStats and returns it
            // through the assignment expression; later calls return the stored entry.
            CategoryStats CS(string c) => catStats.TryGetValue(c, out var s) ? s : catStats[c] = new();
            foreach (var f in ff)
            {
                var s = CS(f.Category);
                s.Findings++;
                // A listed finding counts as carved only when its Source is exactly "carved";
                // unlisted entries bring their own carved count.
                if (f.Source == "carved") s.Carved++;
            }
            foreach (var u in fu)
            {
                var s = CS(u.Category);
                s.Findings += u.Count; s.Carved += u.Carved;
            }
            // A category's unique values and its risk, counting a shared value once.
            var catValues = new Dictionary<(string cat, string det, string value), int>();
            // The key includes the category, so the same detector and value counted under two
            // categories count once in each. Within one category, a repeated value still counts
            // once.
            foreach (var f in ff) catValues[(f.Category, f.Detector, f.Value)] = f.Severity;
            foreach (var u in fu) catValues[(u.Category, u.Detector, u.Value)] = u.Severity;
            foreach (var (key, s) in catValues)
            {
                var cs = CS(key.cat);
                cs.Unique++;
                // Severity 3 is the level counted as High, the same level the page script labels
                // High in SV.
                if (s == 3) cs.High++;
                cs.RiskScore += Detectors.SeverityWeight(s);
            }

            // Findings counts every occurrence; FindingsNotListed those not listed one by one.
            files.Add(new FileSummary
            {
                Path = ev.Path, SizeBytes = ev.SizeBytes, Md5 = ev.Md5, Sha256 = ev.Sha256,
                Modified = ev.Modified, Type = ev.Type, Detail = ev.Detail, Seconds = ev.Seconds,
                HashVerifiedAfterScan = ev.HashVerifiedAfterScan,
                Findings = ff.Count + unlistedOcc, FindingsNotListed = unlistedOcc,
                UniqueValues = fileValues.Count, High = fileValues.Values.Count(s => s == 3),
                Carved = ff.Count(f => f.Source == "carved") + fu.Sum(u => u.Carved),
                RiskScore = score, Risk = risk,
                ByCategory = fileByCat, CategoryStats = catStats,
            });
        }

        // TotalFindings adds scanner.UnlistedCount to the listed count. ByDetector orders rows by
        // count, descending, and breaks ties by first-seen index, so equal counts keep the order
        // in which the detections were met. The mask figures are null when values are revealed.
        var summary = new Summary
        {
            Tool = "Forensic Offline v" + ScanJob.Version,
            Generated = manifest.ScanFinished,
            ValuesMasked = !reveal,
            MaskShowFirst = reveal ? null : mask.First,
            MaskShowLast = reveal ? null : mask.Last,
            UsernamesShown = showUsers,
            Encrypted = pwkey is not null,
            Cancelled = manifest.Cancelled,
            TotalFindings = findings.Count + scanner.UnlistedCount,
            ListedFindings = findings.Count, UniqueValues = uniq.Count,
            Truncated = scanner.Truncated, ByCategory = byCat,
            ByDetector = byDet.Select((d, i) => new { d, i }).OrderByDescending(x => x.d.count).ThenBy(x => x.i)
                .Select(x => new DetectorCount
                {
                    Detector = x.d.det, Label = x.d.label, Category = x.d.cat,
                    Severity = Detectors.SeverityName(x.d.sev), Count = x.d.count,
                }).ToList(),
            Files = files,
            Person = scanner.PersonResult is { } person ? PersonReport.Summarise(person) : null,
            Impact = impact,
            CompareKeyId = compareKey is null ? null : ScanCompare.KeyId(compareKey),
        };

        // Written as plain indented JSON, with or without a report password.
        File.WriteAllText(P("summary.json"), JsonSerializer.Serialize(summary, Indented),
            new UTF8Encoding(false));

        // Person report: written only for a person search, encrypted with the report password
        // when one is set; otherwise a copy from an earlier run is removed.
        string personReportPath = P(PersonReport.FileName);
        // Only a person search produces a person report; every other run removes any earlier copy.
        if (scanner.PersonResult is { } pr)
        {
            // The person report gets the same masking as the rest: findings go through shown, and
            // free text goes through TextTools.Mask unless reveal is set.
            string personHtml = PersonReport.Render(summary, manifest, pr, findings, f => shown(f), t => reveal ? t : TextTools.Mask(t, mask));
            // The page is encrypted in memory before it is written, so no plain copy reaches the
            // disk.
            if (pwkey is not null) personHtml = ReportCrypto.EncryptHtml(personHtml, pwkey, "Find a person");
            File.WriteAllText(personReportPath, personHtml, new UTF8Encoding(false));
        }
        else if (File.Exists(personReportPath)) File.Delete(personReportPath);

        // The manifest goes out unchanged as indented JSON after the summary, also without
        // encryption.
        File.WriteAllText(P("manifest.json"), JsonSerializer.Serialize(manifest, Indented),
            new UTF8Encoding(false));

        // Everything the analyst sees lives in the single HTML report; with a password it is encrypted.
        string html = RenderHtml(summary, uniq, manifest);
        // The whole rendered page is passed to EncryptHtml, so with a password the file on disk
        // holds only the encrypted form.
        if (pwkey is not null) html = ReportCrypto.EncryptHtml(html, pwkey, "Scan report");
        File.WriteAllText(P("report.html"), html, new UTF8Encoding(false));

        // The plain-English executive report beside the working one
        ExecutiveReport.Write(outdir, summary, manifest, uniq, pwkey);

        // Returns only after every output, including the executive report, has been written.
        return (summary, uniq);
        }
        finally { zip?.Dispose(); }
    }

    /// <summary>
    /// The fixed output names. The unlisted, people and person files, which appear only on some
    /// runs, and the encrypted zip are not in this list.
    /// </summary>
    public static readonly string[] OutputFiles =
        { "report.html", "executive_report.html", "findings.csv", "findings.jsonl", "summary.json", "manifest.json" };

    /// <summary>
    /// The relaxed encoder does not escape &lt; or &gt;, which is why RenderHtml replaces "&lt;/"
    /// itself before embedding JSON in a script block.
    /// </summary>
    private static readonly JsonSerializerOptions Indented =
        new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Used for one-object-per-line files and for the JSON embedded in the HTML page.
    /// </summary>
    private static readonly JsonSerializerOptions Compact =
        new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Encodes text placed into HTML markup or attributes on the server side.
    /// </summary>
    private static string E(string s) => WebUtility.HtmlEncode(s);
    /// <summary>
    /// Whole numbers with comma grouping in every culture: 12345 gives "12,345".
    /// </summary>
    private static string N(long n) => n.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds one self-contained page. C# writes the static parts and embeds two JSON arrays, the
    /// unique values and the evidence files, and the page script draws, filters and sorts the
    /// tables from them in the browser. Values arrive already masked or revealed; nothing here
    /// changes them.
    /// </summary>
    public static string RenderHtml(Summary summary, List<UniqueValue> uniq, Manifest manifest)
    {
        var sb = new StringBuilder();

        // One button per entry in Detectors.Categories, showing the occurrence total from
        // ByCategory, or 0 for a category with none. A click calls toggleCat, which picks that
        // category, or clears the pick when it is already chosen.
        string cards = string.Concat(Detectors.Categories.Select(c =>
            $"<button type=\"button\" class=\"card c-{c.ToLowerInvariant()}\" data-cat=\"{c}\" onclick=\"toggleCat('{c}')\" " +
            $"title=\"Show only {c} findings (click again for all)\">" +
            $"<div class=\"n\">{N(summary.ByCategory.GetValueOrDefault(c))}</div><div class=\"l\">{c}</div></button>"));

        // Short keys keep the embedded array small, and the script reads them by these names. When
        // a category is picked, view swaps in that category's numbers from cats and rates the risk
        // again with riskOf, which uses RiskRating's thresholds. Replacing "</" with "<\/" keeps a
        // value containing "</script>" from ending the script block, and JSON reads "\/" back as
        // "/".
        string filesJson = JsonSerializer.Serialize(summary.Files.Select(f => new Dictionary<string, object>
        {
            ["n"] = Path.GetFileName(f.Path), ["p"] = f.Path, ["t"] = f.Type,
            ["z"] = f.SizeBytes, ["sha"] = f.Sha256,
            ["f"] = f.Findings, ["nl"] = f.FindingsNotListed, ["u"] = f.UniqueValues,
            ["h"] = f.High, ["c"] = f.Carved, ["s"] = f.RiskScore, ["r"] = f.Risk, ["d"] = f.Detail,
            // false shows the "hash changed during scan" warning on the row; a file without a hash
            // counts as verified.
            ["hv"] = f.HashVerifiedAfterScan || f.Sha256.Length == 0,
            // The same numbers per category, so picking a category card can show the file by them.
            ["cats"] = f.CategoryStats.ToDictionary(kv => kv.Key, kv => new Dictionary<string, int>
                { ["f"] = kv.Value.Findings, ["u"] = kv.Value.Unique, ["h"] = kv.Value.High,
                  ["c"] = kv.Value.Carved, ["s"] = kv.Value.RiskScore }),
        }), Compact).Replace("</", "<\\/");

        // The detection rows are rendered here with encoded text. Their data-cat attribute lets
        // drawDet hide rows of other categories and rows that do not match the search.
        string detRows = string.Concat(summary.ByDetector.Select(d =>
            $"<tr data-cat=\"{E(d.Category)}\"><td><span class=\"pill c-{d.Category.ToLowerInvariant()}\">{E(d.Category)}</span></td><td>{E(d.Label)}</td>" +
            $"<td class=\"mono small\">{E(d.Detector)}</td><td><span class=\"sev s-{d.Severity.ToLowerInvariant()}\">{d.Severity}</span></td>" +
            $"<td>{N(d.Count)}</td></tr>"));

        // Only the first 20,000 unique values go into the page, and these are the highest by
        // severity and then by count. draw then shows at most 3,000 matching rows and reports how
        // many matched in total.
        string uniqJson = JsonSerializer.Serialize(uniq.Take(20000), Compact).Replace("</", "<\\/");

        // The masked note describes the mask settings, and it says so when usernames are shown in
        // full; the revealed note is a warning instead.
        string masking = summary.ValuesMasked
            ? $"Values are <b>masked</b> ({summary.Mask.Describe()}){(summary.UsernamesShown ? "; <b>usernames are shown in full</b>" : "")}." +
              " Scan again with <b>Reveal values</b> ticked to show full values." +
              " The value hash matches identical values within this report without exposing them" +
              " (it is keyed per scan, so it differs between reports)."
            : "<b>WARNING: full values are shown in this report.</b> It contains personal information (POPIA)" +
              " - handle it as confidential.";

        // Shown only when the finding limit was reached. It gives the listed and total counts and
        // names the unlisted file where the remaining occurrences are summarised.
        string truncNote = summary.Truncated
            ? $"<div class=\"warn\"><b>Finding limit reached.</b> {N(summary.Listed)} of the {N(summary.TotalFindings)} findings are listed one by one" +
              $" in findings.csv and findings.jsonl. The other {N(summary.NotListed)} are still" +
              $" counted in every total, file risk rating and unique value below, and are summarised per file and value in {Reports.UnlistedFile}." +
              " To list every occurrence, raise the finding limit and scan again.</div>"
            : "";

        // Partial results are flagged so that totals from a cancelled scan are not read as
        // complete.
        string cancelledNote = summary.Cancelled
            ? "<div class=\"warn\">The scan was cancelled before it finished - these results are partial.</div>" : "";

        // On a person search the report holds only the matching records, so the note states their
        // record and file counts and links to the person report.
        string personNote = summary.Person is { } ps
            ? "<div class=\"warn\"><b>Find a person:</b> this report holds only the " + N(ps.Records) +
              " record(s) in " + N(ps.Files) + " file(s) that mention the person searched for. " +
              "<a href=\"person_report.html\" target=\"_blank\">Open the person report</a>" +
              " for the records one by one.</div>" : "";
        // The header link to the person report appears only on a person search, since that file
        // exists only then.
        string personLink = summary.Person is null ? ""
            : "<a class=\"exec\" href=\"person_report.html\" target=\"_blank\" style=\"margin-left:8px\">Person report</a>";

        // The category options feed the Unique values category box, whose setCat call keeps it in
        // step with the cards.
        string catOptions = string.Concat(Detectors.Categories.Select(c => $"<option>{c}</option>"));

        // In this interpolated verbatim string, doubled quotes are one quote and doubled braces
        // are literal braces in the CSS and script, while single braces insert C# values. Script
        // state is Q, the lower-cased search; CAT, the picked category; and FS, the file sort key
        // and direction. Search redraws after a 120 ms pause. A filter such as "10-50" is
        // inclusive; a bare number means equal, or at least that many MB for size; a box that
        // cannot be parsed is marked bad and ignored. The closing setCat('') runs the first
        // drawAll.
        sb.Append($@"<!DOCTYPE html>
<html lang=""en""><head><meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>{Branding.Title("Scan report")}</title>
<style>{Branding.BrandCss}
:root{{--bg:#f6f7f9;--fg:#1d2330;--mut:#667085;--card:#fff;--bd:#e3e6eb;--teal:#0D9488;--teal-dark:#0F766E;
--pii:#c0392b;--fin:#8e44ad;--cred:#d35400;--sys:#2471a3;--net:#138d75}}
*{{box-sizing:border-box}}body{{margin:0;font:14px/1.45 ""Segoe UI"",Roboto,Arial,sans-serif;background:var(--bg);color:var(--fg)}}
header{{background:var(--teal-dark);color:#fff;padding:20px 28px}}header h1{{margin:0;font-size:22px}}
header .sub{{color:#ccfbf1;font-size:13px;margin-top:4px}}
header .exec{{float:right;margin-top:2px;padding:8px 14px;border:1px solid #fff;border-radius:6px;color:#fff;text-decoration:none}}header .exec:hover{{background:rgba(255,255,255,.12)}}main{{padding:20px 28px;max-width:1500px}}
h2{{font-size:16px;margin:28px 0 10px}}.cards{{display:flex;gap:12px;flex-wrap:wrap}}
.card{{background:var(--card);border:1px solid var(--bd);border-left:5px solid #999;border-radius:8px;padding:12px 18px;min-width:140px;
font:inherit;color:inherit;text-align:left;cursor:pointer;transition:box-shadow .15s,opacity .15s}}
.card:hover{{box-shadow:0 2px 10px rgba(0,0,0,.10)}}.card:focus-visible{{outline:2px solid var(--teal);outline-offset:2px}}
.card.active{{background:#f0fdfa;box-shadow:0 0 0 2px var(--teal)}}.cards.filtering .card:not(.active){{opacity:.5}}
#catnote{{display:none;margin-top:10px}}#catnote button,.tools button{{padding:6px 12px;border:1px solid var(--bd);border-radius:6px;background:#fff;font:inherit;cursor:pointer}}
#catnote button{{margin-left:8px;padding:3px 10px}}.tools button:hover,#catnote button:hover{{border-color:var(--teal);color:var(--teal-dark)}}
th.sort{{cursor:pointer;white-space:nowrap;user-select:none}}th.sort:hover{{color:var(--teal-dark)}}th.sort.on{{color:var(--teal-dark)}}
.tools label{{display:flex;align-items:center;gap:5px;font-size:12px;color:var(--mut)}}
.tools input.num{{min-width:0;width:86px}}.tools input.bad{{border-color:#b42318;background:#fdecea}}.num-r{{text-align:right;white-space:nowrap}}
.card .n{{font-size:24px;font-weight:600}}.card .l{{color:var(--mut);font-size:12px;letter-spacing:.05em}}
.c-pii{{border-left-color:var(--pii)}}.c-financial{{border-left-color:var(--fin)}}.c-credential{{border-left-color:var(--cred)}}
.c-system{{border-left-color:var(--sys)}}.c-network{{border-left-color:var(--net)}}
table{{width:100%;border-collapse:collapse;background:var(--card);border:1px solid var(--bd);border-radius:8px;overflow:clip}}
th,td{{text-align:left;padding:7px 10px;border-bottom:1px solid var(--bd);vertical-align:top}}
th{{background:#eef0f4;font-size:12px;color:#444;position:sticky;top:var(--sbh,0);z-index:1}}tr:hover td{{background:#fafbfc}}
.searchbar{{position:sticky;top:0;z-index:5;background:var(--bg);margin:-20px -28px 14px;padding:12px 28px;border-bottom:1px solid var(--bd);
display:flex;gap:12px;align-items:center;flex-wrap:wrap}}
.searchbar input{{flex:1;min-width:280px;max-width:720px;padding:9px 12px;border:1px solid var(--bd);border-radius:8px;font:inherit;font-size:15px;background:#fff}}
.searchbar input:focus{{outline:none;border-color:var(--teal);box-shadow:0 0 0 3px rgba(13,148,136,.15)}}
mark{{background:#fde68a;color:inherit;padding:0 1px;border-radius:2px}}
table.one td{{white-space:nowrap}}table.one td.clip{{max-width:220px;overflow:hidden;text-overflow:ellipsis}}table.one td.wide{{max-width:340px}}
tr.uv{{cursor:pointer}}tr.uv.open td{{background:#f0fdfa}}.more{{font-size:11px;background:#eef0f4;color:var(--mut);padding:0 6px;border-radius:8px;margin-left:4px}}
tr.exp td{{background:#f8fafc;white-space:normal;font-size:13px}}tr.exp div{{margin:3px 0}}tr.exp ul{{margin:2px 0 6px 18px;padding:0;max-height:240px;overflow:auto}}
tr.exp li{{font-size:12px;word-break:break-all}}
.mono{{font-family:Consolas,Menlo,monospace}}.small{{font-size:12px;color:var(--mut)}}
.pill{{display:inline-block;padding:1px 8px;border-radius:10px;font-size:11px;color:#fff;border:0}}
.pill.c-pii{{background:var(--pii)}}.pill.c-financial{{background:var(--fin)}}.pill.c-credential{{background:var(--cred)}}
.pill.c-system{{background:var(--sys)}}.pill.c-network{{background:var(--net)}}
.sev{{font-size:12px;font-weight:600}}.s-high{{color:#b42318}}.s-medium{{color:#b54708}}.s-low{{color:#667085}}
.risk{{font-weight:600}}.r-critical{{color:#7a0916}}.r-high{{color:#b42318}}.r-medium{{color:#b54708}}.r-low{{color:#027a48}}.r-none{{color:#667085}}
.note{{background:#fff8e6;border:1px solid #f5d48a;padding:10px 14px;border-radius:8px;font-size:13px}}
.warn{{background:#fdecea;border:1px solid #f5b7b1;padding:10px 14px;border-radius:8px;margin-top:10px}}
.tools{{display:flex;gap:8px;flex-wrap:wrap;margin-bottom:10px;align-items:center}}
.tools input,.tools select{{padding:7px 10px;border:1px solid var(--bd);border-radius:6px;font:inherit}}
.tools input{{min-width:320px}}code{{background:#eef0f4;padding:1px 5px;border-radius:4px}}
.carved{{font-size:11px;background:#fde68a;color:#7c4a03;padding:1px 6px;border-radius:8px;margin-left:4px}}
.pw{{font-size:11px;background:#fee4e2;color:#b42318;padding:1px 6px;border-radius:8px;margin-left:4px;font-family:""Segoe UI"",Roboto,Arial,sans-serif}}
footer{{color:var(--mut);font-size:12px;padding:24px 28px}}
</style></head><body>
<header>{personLink}<a class=""exec"" href=""executive_report.html"" target=""_blank"">Executive report</a>{Branding.Mark()}<h1>Scan report</h1>
<div class=""sub"">{(manifest.Case is { } tc ? E(tc.Describe()) + " &middot; " : "")}v{ScanJob.Version} &middot; Scan finished {E(manifest.ScanFinished)} &middot; Examiner host: {E(manifest.ExaminerHost)} &middot; {N(summary.TotalFindings)} findings / {N(summary.UniqueValues)} unique values</div></header>
<main>
<div class=""searchbar"" id=""searchbar""><input id=""gq"" type=""search"" autocomplete=""off"" placeholder=""Search the whole report: a file, value, detection, location or hash..."" oninput=""search(this.value)"">
<span id=""gcnt"" class=""small""></span></div>
<div class=""note"">{masking}</div>{personNote}{truncNote}{cancelledNote}
<h2>Findings by category <span class=""small"">&middot; click a category to show only its findings</span></h2><div class=""cards"" id=""cards"">{cards}</div>
<div id=""catnote"" class=""note""></div>
<h2>Evidence files <span id=""fcnt"" class=""small""></span></h2>
<div class=""tools"">
<label>Size <input id=""fz"" class=""num"" placeholder=""&gt;10MB"" oninput=""drawFiles()""></label>
<label>Findings <input id=""ff"" class=""num"" placeholder=""&gt;100"" oninput=""drawFiles()""></label>
<label>Unique <input id=""fu"" class=""num"" placeholder=""&gt;10"" oninput=""drawFiles()""></label>
<label>High <input id=""fh"" class=""num"" placeholder=""&gt;0"" oninput=""drawFiles()""></label>
<label>Carved <input id=""fc"" class=""num"" placeholder=""&gt;0"" oninput=""drawFiles()""></label>
<select id=""fr"" onchange=""drawFiles()""><option value="""">Any risk</option><option value=""none"">None (no findings)</option><option value=""1"">Low or higher</option><option value=""2"">Medium or higher</option><option value=""3"">High or higher</option><option value=""4"">Critical</option></select>
<button type=""button"" onclick=""clearFiles()"">Clear filters</button>
</div>
<div class=""small"" style=""margin:-4px 0 10px"">Number filters take <code>&gt;100</code>, <code>&gt;=5</code>, <code>&lt;5</code>, <code>10-50</code> or an exact number such as <code>0</code>. Size takes KB, MB or GB (<code>&gt;10MB</code>, <code>&lt;500KB</code>, <code>1MB-5MB</code>; a number on its own is MB). Click a column heading to sort.</div>
<table><thead><tr><th class=""sort"" data-k=""n"">File</th><th>Type</th><th class=""sort num-r"" data-k=""z"">Size</th><th>SHA-256</th><th class=""sort num-r"" data-k=""f"">Findings</th><th class=""sort num-r"" data-k=""u"">Unique</th><th class=""sort num-r"" data-k=""h"">High</th><th class=""sort num-r"" data-k=""c"">Carved</th><th class=""sort"" data-k=""s"">Risk</th><th>Detail</th></tr></thead><tbody id=""ftb""></tbody></table>
<h2>Detections by type</h2>
<table><thead><tr><th>Category</th><th>Detection</th><th>ID</th><th>Severity</th><th>Occurrences</th></tr></thead><tbody id=""dtb"">{detRows}</tbody></table>
<h2>Unique values <span id=""cnt"" class=""small""></span></h2>
<div class=""tools"">
<select id=""cat"" onchange=""setCat(this.value)""><option value="""">All categories</option>{catOptions}</select>
<select id=""sev"" onchange=""draw()""><option value=""0"">All severities</option><option value=""3"">High</option><option value=""2"">Medium+</option></select>
<select id=""src"" onchange=""draw()""><option value="""">All sources</option><option value=""live"">Live records only</option><option value=""carved"">Carved / residual only</option><option value=""pw"">Usernames with a password found</option></select>
<span class=""small"">Click a row to see every file and example location.</span></div>
<table class=""one""><thead><tr><th>Category</th><th>Detection</th><th>Severity</th><th>Value</th><th class=""num-r"">Count</th><th>Files</th><th>Example location</th><th>Note</th><th>Hash</th></tr></thead><tbody id=""tb""></tbody></table>
</main>
<footer>{Branding.Footer()}<br>{Branding.Name} is a rule-based triage aid. Findings are indicators and must be verified by an examiner. Carved values come from deleted / unallocated database space and WAL/journal files and may be fragmented. This report may contain personal information protected by POPIA.</footer>
<script>
const D={uniqJson};const SV={{3:""High"",2:""Medium"",1:""Low""}};
function esc(s){{return String(s).replace(/[&<>""']/g,c=>({{""&"":""&amp;"",""<"":""&lt;"","">"":""&gt;"",'""':""&quot;"",""'"":""&#39;""}})[c])}}
// ---- Search: one box for the whole report (files, detections, unique values). Q is lower-case.
let Q='';let HITS={{f:0,d:0,v:0}};
// Escapes text and marks every match of the search in it.
function hl(s){{s=String(s);if(!Q)return esc(s);const low=s.toLowerCase();let out='',i=0,j;
while((j=low.indexOf(Q,i))>=0){{out+=esc(s.slice(i,j))+'<mark>'+esc(s.slice(j,j+Q.length))+'</mark>';i=j+Q.length;}}
return out+esc(s.slice(i));}}
function has(...parts){{return !Q||parts.some(p=>String(p).toLowerCase().includes(Q));}}
// The first item that matches the search (so the one-line cell shows why the row matched), else the first.
function pick(list){{return (Q&&list.find(x=>x.toLowerCase().includes(Q)))||list[0]||'';}}
function more(list){{return list.length>1?` <span class=""more"">+${{list.length-1}}</span>`:'';}}

// ---- Unique values: one line per value; a click opens every file and example location under it.
let UV=[];
function draw(){{const c=document.getElementById('cat').value,
s=+document.getElementById('sev').value,src=document.getElementById('src').value;let h=[],n=0;UV=[];
for(const r of D){{if(c&&r.category!==c)continue;if(r.severity<s)continue;
const carv=r.sources.includes('carved');if(src==='carved'&&!carv)continue;if(src==='live'&&r.sources.every(x=>x==='carved'))continue;if(src==='pw'&&!r.with_secret)continue;
if(!has(r.value,r.label,r.detector,r.category,r.note,r.hash,...r.locations,...r.files))continue;
n++;if(h.length<3000){{const sv=SV[r.severity],f0=pick(r.files),l0=pick(r.locations);UV.push(r);
h.push(`<tr class=""uv"" data-i=""${{UV.length-1}}""><td><span class=""pill c-${{r.category.toLowerCase()}}"">${{esc(r.category)}}</span></td>
<td class=""clip"" title=""${{esc(r.label)}} (${{esc(r.detector)}})"">${{hl(r.label)}}</td><td><span class=""sev s-${{sv.toLowerCase()}}"">${{sv}}</span></td>
<td class=""mono clip wide"" title=""${{esc(r.value)}}"">${{hl(r.value)}}${{carv?'<span class=""carved"">carved</span>':''}}${{r.with_secret?`<span class=""pw"" title=""A password or secret was found in the same record ${{r.with_secret}} time(s): ${{esc(r.secret_types.join(', '))}}"">password found</span>`:''}}</td><td class=""num-r"">${{nf(r.count)}}</td>
<td class=""small clip"" title=""${{esc(r.files.slice(0,30).join('\n'))}}${{r.files.length>30?'\n...':''}}"">${{hl(f0)}}${{more(r.files)}}</td>
<td class=""small clip wide"" title=""${{esc(r.locations.join('\n'))}}"">${{hl(l0)}}${{more(r.locations)}}</td>
<td class=""small clip"" title=""${{esc(r.note)}}"">${{hl(r.note)}}</td><td class=""mono small"">${{hl(r.hash)}}</td></tr>`);}} }}
document.getElementById('tb').innerHTML=h.join('');HITS.v=n;
document.getElementById('cnt').textContent='· '+nf(n)+' values'+(n>3000?' (showing the first 3,000 - search or filter to narrow)':'');
if(typeof showHits==='function')showHits();}}
document.getElementById('tb').addEventListener('click',e=>{{const tr=e.target.closest('tr.uv');if(!tr)return;
const nx=tr.nextElementSibling;if(nx&&nx.classList.contains('exp')){{nx.remove();tr.classList.remove('open');return;}}
const r=UV[+tr.dataset.i];const fl=r.files.slice(0,300);
const x=document.createElement('tr');x.className='exp';
x.innerHTML=`<td colspan=""9""><div><b>${{hl(r.label)}}</b> <span class=""mono small"">${{esc(r.detector)}}</span> &middot; ${{SV[r.severity]}} &middot; found ${{nf(r.count)}} time(s), in ${{nf(r.files.length)}} file(s) &middot; sources: ${{esc(r.sources.join(', '))}}</div>
<div class=""mono"">${{hl(r.value)}}</div>${{r.note?`<div>Note: ${{hl(r.note)}}</div>`:''}}
${{r.with_secret?`<div class=""s-high""><b>Password / secret found in the same record</b> ${{nf(r.with_secret)}} time(s): ${{esc(r.secret_types.join(', '))}} &middot; e.g. <span class=""mono"">${{esc(r.secret_example)}}</span></div>`:''}}
<div><b>Files</b><ul>${{fl.map(f=>'<li>'+hl(f)+'</li>').join('')}}${{r.files.length>fl.length?`<li>... and ${{nf(r.files.length-fl.length)}} more</li>`:''}}</ul></div>
<div><b>Example locations</b><ul>${{r.locations.map(l=>'<li>'+hl(l)+'</li>').join('')}}</ul></div>
<div class=""small"">Value hash <span class=""mono"">${{esc(r.hash)}}</span></div></td>`;
tr.after(x);tr.classList.add('open');}});

// ---- Evidence files: filters, sorting, and the category the cards picked. (No double braces here: C# raw string.)
const FL={filesJson};let CAT='';const FS={{k:'',d:1}};
const RK={{None:0,Low:1,Medium:2,High:3,Critical:4}};const $=id=>document.getElementById(id);
function riskOf(s){{return s===0?'None':s<20?'Low':s<100?'Medium':s<500?'High':'Critical';}}
function nf(n){{return n.toLocaleString('en-US');}}
function sz(b){{return b<1024?b+' B':b<1048576?(b/1024).toFixed(1)+' KB':b<1073741824?(b/1048576).toFixed(1)+' MB':(b/1073741824).toFixed(2)+' GB';}}
// A filter box -> a test on a number, or null when empty. "">100"", "">=5"", ""<5"", ""<=5"", ""10-50"", ""0""; sizes take B/KB/MB/GB.
function rng(id,isSize){{const el=$(id);const s=el.value.toLowerCase().replace(/[\s,]/g,'');el.classList.remove('bad');if(!s)return null;
const U={{b:1,kb:1024,mb:1048576,gb:1073741824}};
const num=t=>{{const m=/^(\d+(?:\.\d+)?)(b|kb|mb|gb)?$/.exec(t);if(!m||(m[2]&&!isSize))return NaN;return isSize?+m[1]*U[m[2]||'mb']:+m[1];}};
let m=/^(\d[^-]*)-(\d.*)$/.exec(s);
if(m){{const a=num(m[1]),b=num(m[2]);if(!isNaN(a)&&!isNaN(b))return x=>x>=a&&x<=b;}}
else if((m=/^(>=|<=|>|<|=)?(.+)$/.exec(s))){{const v=num(m[2]);if(!isNaN(v)){{const o=m[1]||(isSize?'>=':'=');
return o==='>'?x=>x>v:o==='>='?x=>x>=v:o==='<'?x=>x<v:o==='<='?x=>x<=v:x=>x===v;}} }}
el.classList.add('bad');return null;}}
// One file's numbers, for the picked category only when one is picked.
function view(r){{if(!CAT)return r;const c=r.cats[CAT]||{{f:0,u:0,h:0,c:0,s:0}};return Object.assign({{}},r,{{f:c.f,u:c.u,h:c.h,c:c.c,s:c.s,r:riskOf(c.s)}});}}
function drawFiles(){{const pz=rng('fz',true),pf=rng('ff'),pu=rng('fu'),ph=rng('fh'),pc=rng('fc'),fr=$('fr').value;
const rows=[];
for(const r0 of FL){{const r=view(r0);if(CAT&&!r.f)continue;if(!has(r.p,r.t,r.d,r.sha))continue;
if(pz&&!pz(r.z))continue;if(pf&&!pf(r.f))continue;if(pu&&!pu(r.u))continue;if(ph&&!ph(r.h))continue;if(pc&&!pc(r.c))continue;
if(fr==='none'?r.s!==0:fr&&RK[r.r]<+fr)continue;rows.push(r);}}
if(FS.k)rows.sort((a,b)=>FS.k==='n'?a.n.localeCompare(b.n)*FS.d:(a[FS.k]-b[FS.k])*FS.d);
const h=rows.slice(0,2000).map(r=>`<tr><td title=""${{esc(r.p)}}"">${{hl(r.n)}}${{Q&&!r.n.toLowerCase().includes(Q)&&r.p.toLowerCase().includes(Q)?`<div class=""small"">${{hl(r.p)}}</div>`:''}}</td><td>${{hl(r.t)}}</td><td class=""num-r"" title=""${{nf(r.z)}} bytes"">${{sz(r.z)}}</td>
<td class=""mono small"">${{hl(r.sha)}}</td><td class=""num-r"">${{nf(r.f)}}</td><td class=""num-r"">${{nf(r.u)}}</td><td class=""num-r"">${{nf(r.h)}}</td><td class=""num-r"">${{nf(r.c)}}</td>
<td><span class=""risk r-${{r.r.toLowerCase()}}"">${{r.r}}</span> <span class=""small"">(${{r.s}})</span></td>
<td class=""small"">${{hl(r.d)}}${{r.nl>0?` <b>[${{nf(r.nl)}} found after the finding limit: counted, not listed]</b>`:''}}${{r.hv?'':' <b class=""s-high"">[hash changed during scan]</b>'}}</td></tr>`);
$('ftb').innerHTML=h.join('');HITS.f=rows.length;showHits();
$('fcnt').textContent='· '+(rows.length===FL.length?nf(FL.length)+' files':nf(rows.length)+' of '+nf(FL.length)+' files')+(CAT?' with '+CAT+' findings':'')+(rows.length>2000?' (showing the first 2,000 - filter or sort to see others)':'');
const L={{n:'File',z:'Size',f:'Findings',u:'Unique',h:'High',c:'Carved',s:'Risk'}};
document.querySelectorAll('th.sort').forEach(th=>{{const k=th.dataset.k;th.classList.toggle('on',FS.k===k);
th.textContent=L[k]+(CAT&&'fuhcs'.includes(k)?' ('+CAT+')':'')+(FS.k===k?(FS.d>0?' ▲':' ▼'):'');}});}}
function clearFiles(){{for(const id of ['fz','ff','fu','fh','fc'])$(id).value='';$('fr').value='';drawFiles();}}
document.querySelectorAll('th.sort').forEach(th=>th.addEventListener('click',()=>{{const k=th.dataset.k;
if(FS.k===k)FS.d=-FS.d;else{{FS.k=k;FS.d=k==='n'?1:-1;}}drawFiles();}}));
// The category cards (and the Unique values category box) filter the whole report.
function setCat(c){{CAT=c||'';
document.querySelectorAll('#cards .card').forEach(b=>{{const on=b.dataset.cat===CAT;b.classList.toggle('active',on);b.setAttribute('aria-pressed',on);}});
$('cards').classList.toggle('filtering',!!CAT);$('cat').value=CAT;
const note=$('catnote');
if(CAT){{note.innerHTML='Showing <b>'+CAT+'</b> findings only: the evidence files, their numbers and risk, the detections and the unique values. <button type=""button"" onclick=""setCat(\'\')"">Show all categories</button>';note.style.display='block';}}
else note.style.display='none';
drawAll();}}
function toggleCat(c){{setCat(CAT===c?'':c);}}
// Detections by type: the picked category and the search.
function drawDet(){{let n=0;document.querySelectorAll('#dtb tr').forEach(tr=>{{
const show=(!CAT||tr.dataset.cat===CAT)&&has(tr.textContent);tr.style.display=show?'':'none';if(show)n++;}});HITS.d=n;}}
function drawAll(){{drawDet();drawFiles();draw();showHits();}}
function showHits(){{const g=$('gcnt');if(!g)return;
g.textContent=Q?`${{nf(HITS.f)}} file(s) · ${{nf(HITS.d)}} detection type(s) · ${{nf(HITS.v)}} value(s)`+(CAT?' in '+CAT:''):'';}}
let searchTimer=0;
function search(v){{clearTimeout(searchTimer);searchTimer=setTimeout(()=>{{Q=v.trim().toLowerCase();drawAll();}},120);}}
$('gq').addEventListener('keydown',e=>{{if(e.key==='Escape'){{e.target.value='';search('');}} }});
// Ctrl+F or ""/"" jumps to the report's search box (Ctrl+F twice opens the browser's own find).
document.addEventListener('keydown',e=>{{const box=$('gq');if(document.activeElement===box)return;
if(e.key==='/'&&!/input|select|textarea/i.test(document.activeElement.tagName)||(e.key==='f'&&(e.ctrlKey||e.metaKey))){{e.preventDefault();box.focus();box.select();}} }});
// Table headings stay visible under the sticky search bar.
function stickTop(){{document.documentElement.style.setProperty('--sbh',$('searchbar').offsetHeight+'px');}}
window.addEventListener('resize',stickTop);stickTop();
setCat('');
</script></body></html>");
        // The builder holds only the single page appended above, so this is the complete HTML, not
        // yet encrypted.
        return sb.ToString();
    }
}
