/*
 * Reads a finished scan folder back and writes one HTML page that summarises it for management,
 * encrypted when the scan was. Generate loads summary.json, which is required, and manifest.json,
 * which is optional. ReadUnique then merges findings.jsonl and unlisted_values.jsonl into one
 * entry per detector and value hash, and any review marks drop false positives from those entries.
 * Write hands everything to Render, encrypts the result if given a password, and saves it. Render
 * derives every figure from the summary's file list and per-category and per-detector counts. It
 * builds each section as its own HTML string and splices them into a single template, using Shown
 * so masked examples match the shared report.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace ForensicOffline.Core;

/// <summary>A management-facing one-pager: the verdict, what was found, and what to do.</summary>
public static class ExecutiveReport
{
    /// <summary>
    /// Used only for summary.json and manifest.json, so their property names match whatever their
    /// case; the per-line JSON in the findings files is read with default options.
    /// </summary>
    private static readonly JsonSerializerOptions Read = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The severity order, highest first. Shared so the verdict, the folders and the risk bars agree.</summary>
    private static readonly string[] RiskOrder = ["Critical", "High", "Medium", "Low", "None"];

    /// <summary>How many detection types get example values, per category.</summary>
    private const int TypesPerCategory = 6;

    /// <summary>How many masked example values are shown per detection type.</summary>
    private const int ExamplesPerType = 4;

    /// <summary>What each detection category means and what to do about it, in plain words.</summary>
    public static readonly Dictionary<string, (string Label, string Means, string Action)> CategoryText = new()
    {
        ["PII"] = ("Personal information",
            "Information about people: names, ID numbers, email addresses, phone numbers, addresses and similar. Protected by POPIA.",
            "Confirm there is a lawful reason to keep this personal information, delete what isn't needed, and limit who can open these files."),
        ["FINANCIAL"] = ("Financial information",
            "Payment card numbers, bank account and IBAN numbers, and financial fields.",
            "Card and bank numbers should not sit in plain text: remove or encrypt them, and check whether payment-card (PCI DSS) rules apply."),
        ["CREDENTIAL"] = ("Credentials and secrets",
            "Passwords, tokens, API keys, private keys and logins written into data or logs.",
            "Treat every credential found as exposed: change the passwords, revoke and reissue the tokens and keys, and stop the application from logging them."),
        ["SYSTEM"] = ("System and account details",
            "Windows and network account names, computer names, user profile paths, SIDs and operating system versions.",
            "These map the organisation's computers and accounts for an attacker: strip them before files are shared outside."),
        ["NETWORK"] = ("Network details",
            "IP and MAC addresses, internal URLs and hostnames.",
            "These map the internal network: review them before the files leave the organisation, and check no internal service is exposed.")
    };

    /// <summary>The executive report's file name: added beside the case's other reports.</summary>
    public const string FileName = "executive_report.html";

    /// <summary>Reads a scan folder back and writes its executive report beside the other reports.</summary>
    public static string Generate(string folder, string? password = null)
    {
        // summary.json must exist (File.ReadAllText throws otherwise); a document that
        // deserialises to null becomes InvalidDataException, and malformed JSON is not caught
        // here, so it propagates to the caller.
        var summary = JsonSerializer.Deserialize<Summary>(File.ReadAllText(Path.Combine(folder, "summary.json")), Read)
                      ?? throw new InvalidDataException("summary.json is empty.");
        // The manifest only adds the start and finish times, the examiner and the case, so a
        // missing or unparseable file falls back to an empty Manifest rather than failing the
        // report.
        Manifest manifest;
        try
        {
            // The file is checked before reading; only JsonException is caught below, so read
            // errors on an existing file still propagate.
            manifest = File.Exists(Path.Combine(folder, "manifest.json"))
                ? JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(folder, "manifest.json")), Read) ?? new Manifest()
                : new Manifest();
        }
        catch (JsonException) { manifest = new Manifest(); }
        // The password is passed whether or not the scan was encrypted; it only matters when the
        // report files are stored encrypted.
        var unique = ReadUnique(folder, password);
        // Review marks are keyed by detector and value hash, the same pair ReadUnique groups on,
        // so each mark matches exactly one aggregated value.
        var review = ReviewMarks.Load(folder);
        string? reviewNote = null;
        // With no marks at all, the distinct values are used unchanged and no review line is added
        // to the verdict box.
        if (review.Marks.Count > 0)
        {
            // Both counts are taken before the filter below, so a value marked false positive is
            // still counted here. Example: 10 values with 3 confirmed and 2 false positive give a
            // note of 3 and 2, and 8 values remain.
            var fp = unique.Count(u => review.Get(u.Detector, u.Hash)?.Mark == "false_positive");
            var confirmed = unique.Count(u => review.Get(u.Detector, u.Hash)?.Mark == "confirmed");
            // Only false positives are removed; confirmed and unmarked values stay. Section totals
            // still come from the summary, which the note states.
            unique = unique.Where(u => review.Get(u.Detector, u.Hash)?.Mark != "false_positive").ToList();
            reviewNote = $"Reviewed: {N(confirmed)} value(s) confirmed, {N(fp)} marked false positive and left out of the examples and tables below " +
                         "(the totals are the scan's).";
        }
        // The page is encrypted only when the summary says the scan was; a password given for an
        // unencrypted scan is used for reading and the page is written in plain HTML.
        return Write(folder, summary, manifest, unique, summary.Encrypted ? password : null, reviewNote);
    }

    /// <summary>Writes the one-pager beside the case's other reports: encrypted beside an encrypted scan.
    /// It repeats the scan's own summary, so it must not be the weak link.</summary>
    public static string Write(string folder, Summary summary, Manifest manifest,
        IReadOnlyList<UniqueValue> unique, string? password = null, string? reviewNote = null)
    {
        // The name is fixed, so writing again overwrites the previous executive report in the same
        // folder.
        var path = Path.Combine(folder, FileName);
        var html = Render(summary, manifest, unique, reviewNote);
        // Encryption wraps the whole rendered page, so nothing of it is stored in plain text when
        // a password is given.
        if (password != null) html = ReportCrypto.EncryptHtml(html, password, "Executive report");
        // UTF8Encoding(false) writes no byte-order mark; the page declares UTF-8 in its meta tag.
        File.WriteAllText(path, html, new UTF8Encoding(false));
        return path;
    }

    /// <summary>Reads the distinct values back out of the scan's own data: the raw values in findings.jsonl,
    /// grouped by detector and value, and the per-value totals in unlisted_values.jsonl when the finding
    /// limit left values out of the one-by-one list.</summary>
    public static List<UniqueValue> ReadUnique(string folder, string? password = null)
    {
        // One entry per (detector, value hash): the UniqueValue accumulates counts and secrets,
        // while the set gathers distinct file names that are copied into the value once reading
        // ends.
        var agg = new Dictionary<(string Det, string Hash), (UniqueValue U, HashSet<string> Files)>();
        // When the file is absent, OpenReportFile yields null and this source is skipped, leaving
        // only the unlisted totals, if any.
        var stream = ReportCrypto.OpenReportFile(folder, "findings.jsonl", password);
        if (stream != null)
            foreach (var line in ReportCrypto.ReadLines(stream))
            {
                // Blank lines, such as a trailing newline, are skipped before parsing.
                if (string.IsNullOrWhiteSpace(line)) continue;
                // Each findings line is a flat object of string fields read into a dictionary, so
                // absent fields are handled by S below rather than by a type.
                var r = JsonSerializer.Deserialize<Dictionary<string, string>>(line);
                if (r == null) continue;
                // Missing keys and null values both read as the empty string, so later length
                // checks never see null.
                string S(string k) => r.TryGetValue(k, out var v) ? v ?? "" : "";
                // The first line seen for a pair fixes its label, category, severity, value and
                // note; later lines for the same pair only add to its counts.
                var (u, files) = Entry(S("detector"), S("value_hash"), S("label"), S("category"), S("severity"),
                    S("value"), S("note"), ref agg);
                // Every findings line is one occurrence, so the count rises by one; unlisted lines
                // below carry their own totals instead.
                u.Count++;
                // Only the file name is kept, so two files with the same name in different folders
                // count as one file for this value.
                files.Add(Path.GetFileName(S("file")));
                // An empty secret_types field means no password or token was found in the same
                // record as this value.
                if (S("secret_types").Length > 0)
                {
                    u.WithSecret++;
                    // The types are joined with "; " in the file; each type is added once, keeping
                    // first-seen order until the sort at the end.
                    foreach (var t in S("secret_types").Split("; "))
                        if (!u.SecretTypes.Contains(t)) u.SecretTypes.Add(t);
                    // The first non-empty example is kept, so later occurrences never replace it.
                    if (u.SecretExample.Length == 0) u.SecretExample = S("secret_example");
                }
            }
        // This file holds per-value totals for occurrences past the finding limit, so values the
        // one-by-one list left out still reach the counts and tables.
        var unlisted = ReportCrypto.OpenReportFile(folder, Reports.UnlistedFile, password);
        if (unlisted != null)
            foreach (var line in ReportCrypto.ReadLines(unlisted))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var r = JsonSerializer.Deserialize<UnlistedLine>(line);
                if (r == null) continue;
                // Goes through the same Entry as the findings lines, so a value found in both
                // files merges into one entry with the counts added together.
                var (u, files) = Entry(r.Detector, r.ValueHash, r.Label, r.Category, r.Severity, r.Value, r.Note, ref agg);
                // The line already carries the total for the value in that file, so it is added,
                // not incremented. Example: 3 listed occurrences plus an unlisted count of 40
                // gives 43.
                u.Count += r.Count;
                files.Add(Path.GetFileName(r.File));
                if (r.WithSecret > 0)
                {
                    // WithSecret also arrives pre-counted, so it is summed like the count.
                    u.WithSecret += r.WithSecret;
                    foreach (var t in r.SecretTypes)
                        if (!u.SecretTypes.Contains(t)) u.SecretTypes.Add(t);
                    if (u.SecretExample.Length == 0) u.SecretExample = r.SecretExample;
                }
            }
        // Sorting happens once, after both files are read, because sets and lists were filled in
        // arrival order.
        return agg.Values.Select(a =>
        {
            // Ordinal order makes Files[0], which the tables show as "e.g.", the alphabetically
            // first file name, and it is the same on every run.
            a.U.Files = a.Files.OrderBy(f => f, StringComparer.Ordinal).ToList();
            a.U.SecretTypes.Sort(StringComparer.Ordinal);
            return a.U;
        }).ToList();
    }

    /// <summary>
    /// Looks up or creates the entry for a pair. Severity becomes a number for sorting: "High" is
    /// 3, "Medium" is 2, and anything else, including "Low" or an empty string, is 1.
    /// </summary>
    private static (UniqueValue U, HashSet<string> Files) Entry(string det, string hash, string label, string cat, string sev,
        string value, string note, ref Dictionary<(string, string), (UniqueValue, HashSet<string>)> agg)
    {
        if (!agg.TryGetValue((det, hash), out var a))
            agg[(det, hash)] = a = (new UniqueValue { Detector = det, Hash = hash, Label = label, Category = cat,
                Severity = sev switch { "High" => 3, "Medium" => 2, _ => 1 }, Value = value, Note = note },
                new HashSet<string>(StringComparer.Ordinal));
        // Returns the existing entry when there is one, so its counts keep accumulating across
        // both files.
        return a;
    }

    /// <summary>A value as the shared report shows it, for the examples here - one function, so the
    /// two may not disagree about how much of a password or a username is on show.</summary>
    public static string Shown(string value, string category, bool alreadyMasked,
        MaskSettings? mask = null, string detector = "", bool usernamesShown = false)
    {
        // Without scan-specific settings, the default masking applies.
        mask ??= MaskSettings.Default;
        // Usernames are shown in full only when the scan chose to show them and the detector is a
        // username detector; every other value still goes through masking.
        if (usernamesShown && Detectors.IsUsername(detector)) return value;
        // Credentials always use secret masking, which is told whether the value is already
        // masked, so it can handle masked and unmasked input alike.
        if (category == "CREDENTIAL") return TextTools.MaskSecret(value, mask, alreadyMasked);
        // Values the scan already masked are shown as they are, so they are never masked twice.
        return alreadyMasked ? value : TextTools.Mask(value, mask);
    }

    /// <summary>
    /// Every value drawn from scan data passes through this before entering the page; the fixed
    /// labels and texts in this class are inserted as they are.
    /// </summary>
    private static string E(string s) => WebUtility.HtmlEncode(s);
    /// <summary>
    /// Invariant group separators give the same output on any machine locale: 1234567 becomes
    /// "1,234,567".
    /// </summary>
    private static string N(long n) => n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Lowercases the first letter so a kind name reads mid-sentence: "Bank or card details"
    /// becomes "bank or card details", while names starting with "ID" keep their capitals.
    /// </summary>
    private static string Lower(string k)
        => k.StartsWith("ID", StringComparison.Ordinal) ? k : char.ToLowerInvariant(k[0]) + k[1..];  // keep "ID or passport number" as it reads

    /// <summary>
    /// A whole of 0 gives "0%". Shares below 1% keep one decimal and the rest are whole numbers: 3
    /// of 1000 gives "0.3%", and 25 of 100 gives "25%".
    /// </summary>
    private static string Pct(long part, long whole)
        => whole == 0 ? "0%" : (100.0 * part / whole).ToString(part * 100 < whole ? "0.0" : "0",
            System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Uses binary steps of 1024: 1536 bytes gives "1.5 KB", and 3,221,225,472 bytes gives "3.00
    /// GB".
    /// </summary>
    private static string Size(long b) => b switch
    {
        < 1024 => $"{b} B",
        < 1_048_576 => (b / 1024.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " KB",
        < 1_073_741_824 => (b / 1_048_576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB",
        _ => (b / 1_073_741_824.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " GB"
    };

    /// <summary>
    /// Produces the r-critical through r-none class names that the stylesheet colours; the risk
    /// string is lowercased to match.
    /// </summary>
    private static string RiskClass(string r) => "r-" + r.ToLowerInvariant();

    /// <summary>Removes the folder all the scanned paths share, so the where-found table names where
    /// the sensitive data lives rather than repeating the whole drive path on every row.</summary>
    private static string CommonRoot(IReadOnlyList<string> paths)
    {
        // With no files there is no root, and RelPath then leaves every path whole.
        if (paths.Count == 0) return "";
        // Each path is reduced to its directory, split into components on the platform separator;
        // a path without a directory yields a single empty component.
        var parts = paths.Select(p => (Path.GetDirectoryName(p) ?? "").Split(Path.DirectorySeparatorChar)).ToList();
        var first = parts[0];
        // n is the length of the prefix shared so far, and it can only shrink. Example:
        // C:\Data\HR\a.xlsx and C:\Data\Fin\b.csv share 2 components, giving "C:\Data".
        int n = first.Length;
        foreach (var d in parts.Skip(1))
        {
            int i = 0;
            while (i < n && i < d.Length && string.Equals(first[i], d[i], StringComparison.OrdinalIgnoreCase)) i++;
            // Components are compared case-insensitively, as Windows paths are, and the casing of
            // the first path is kept in the result.
            n = i;
        }
        // With a single file, the root is its whole directory, so the file appears under the top
        // folder.
        return string.Join(Path.DirectorySeparatorChar, first.Take(n));
    }

    public static string Render(Summary s, Manifest m, IReadOnlyList<UniqueValue> unique, string? reviewNote = null)
    {
        var files = s.Files;
        // The root is worked out once and reused by the folder table, the file table and the scope
        // line.
        string root = CommonRoot(files.Select(f => f.Path).ToList());
        // Strips the shared root and any leading separator; a path that does not start with the
        // root is returned unchanged.
        string RelPath(string p) => root.Length > 0 && p.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            ? p[root.Length..].TrimStart('\\', '/') : p;
        // The figures below come from the summary, so they stay the scan's own totals even after
        // review has removed false positives from the tables.
        long totalSize = files.Sum(f => f.SizeBytes);
        int withFindings = files.Count(f => f.Findings > 0);
        // Adds up the occurrences of every High-severity detection type, not the number of
        // distinct values.
        long highSeverity = s.ByDetector.Where(d => d.Severity == "High").Sum(d => (long)d.Count);
        // Carved values are those recovered from deleted or old database records; they feed the
        // residual tile and the deletion action.
        long deleted = files.Sum(f => f.Carved);
        long total = s.TotalFindings;
        // The file counts behind the risk levels, and the overall verdict: the highest level any file reached.
        var riskCounts = RiskOrder.ToDictionary(r => r, r => files.Count(f => f.Risk == r));
        // The verdict is the first level in RiskOrder that has any files. Example: 0 Critical and
        // 2 High gives "High"; no files at all gives "None".
        string verdict = RiskOrder.FirstOrDefault(r => riskCounts[r] > 0) ?? "None";
        // Locked and errored files were not scanned, so they feed both the action list and the
        // integrity notes.
        var failed = files.Where(f => f.Type is "locked" or "error").ToList();
        // Only hashed files can fail verification, so unhashed files are counted in neither
        // figure.
        int notVerified = files.Count(f => f.Sha256.Length > 0 && !f.HashVerifiedAfterScan);
        int hashed = files.Count(f => f.Sha256.Length > 0);

        // What was found: one block per category, with its commonest detection types.
        int catMax = Math.Max(1, Detectors.Categories.Max(c => s.ByCategory.GetValueOrDefault(c, 0)));
        var found = new StringBuilder();
        // Categories come biggest first; OrderByDescending is stable, so categories with equal
        // counts keep the order of Detectors.Categories.
        foreach (var c in Detectors.Categories.OrderByDescending(c => s.ByCategory.GetValueOrDefault(c, 0)))
        {
            int n = s.ByCategory.GetValueOrDefault(c, 0);
            // Indexes CategoryText directly, so every name in Detectors.Categories needs an entry
            // in it.
            var (label, means, _) = CategoryText[c];
            // Only the three commonest detection types are named, keeping each block to a single
            // line.
            var top = s.ByDetector.Where(d => d.Category == c).OrderByDescending(d => d.Count).Take(3)
                .Select(d => $"{E(d.Label)} <b>{N(d.Count)}</b>").ToList();
            // A file counts as affected when its own per-category count for this category is above
            // zero.
            int affected = files.Count(f => f.ByCategory.GetValueOrDefault(c, 0) > 0);
            // A non-zero count gets a bar at least 1% wide so it stays visible: catMax 800 and n 4
            // gives 0.5, shown as 1%. Zero gets no bar, and the invariant "0.#" keeps a dot
            // decimal in the CSS.
            found.Append($$"""
<div class="cat c-{{c.ToLowerInvariant()}}">
 <div class="cat-h"><span class="pill c-{{c.ToLowerInvariant()}}">{{c}}</span> <b>{{label}}</b><span class="cat-n">{{N(n)}} <span class="small">({{Pct(n, total)}}) in {{N(affected)}} file(s)</span></span></div>
 <div class="bar"><span style="width:{{(n == 0 ? 0d : Math.Max(1d, 100d * n / catMax)).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}}%"></span></div>
 <div class="small">{{means}}</div>
 {{(top.Count > 0 ? "<div class=\"top\">Mostly: " + string.Join(" &middot; ", top) + "</div>" : "<div class=\"top small\">Nothing found.</div>")}}
</div>
"""); }

        // The examples section: up to a few masked values per detection type, so the reader sees
        // what the information looks like without the list growing with the scan.
        var examples = new StringBuilder();
        // Fixed order, credentials first, so the most urgent kinds of example lead the section.
        foreach (var c in new[] { "CREDENTIAL", "FINANCIAL", "PII", "SYSTEM", "NETWORK" })
        {
            // These are the values left after review, so a category whose values were all marked
            // false positive gets no block.
            var individual = unique.Where(u => u.Category == c).ToList();
            if (individual.Count == 0) continue;
            // Each type is a group: a header with its severity, how many distinct values there were
            // and how often they were found, then its commonest values, each with how many times it
            // was found and where. The most severe and commonest types come first.
            var groups = individual.GroupBy(u => u.Detector)
                .Select(g => new
                {
                    Label = g.First().Label,
                    Sev = g.First().Severity,
                    Distinct = g.Count(),
                    Found = g.Sum(u => (long)u.Count),
                    Top = g.OrderByDescending(u => u.Count).ThenByDescending(u => u.Files.Count).ThenBy(u => u.Value, StringComparer.Ordinal).Take(ExamplesPerType).ToList()
                }).OrderByDescending(t => t.Sev).ThenByDescending(t => t.Distinct).ThenByDescending(t => t.Found).ThenBy(t => t.Label, StringComparer.Ordinal).ToList();
            // The category label heads the block, while the pill shows the category key.
            string name = CategoryText[c].Label;
            var buf = new StringBuilder();
            // Only the first six types get example tables, bounding the page however many
            // detectors fired.
            foreach (var t in groups.Take(TypesPerCategory))
            {
                // Turns the numeric severity from Entry back into its name for both the badge text
                // and its CSS class.
                var sev = Detectors.SeverityName(t.Sev);
                // Each value passes through Shown with the scan's masking choices, so it looks as
                // it does in the shared report. The note is added only for financial and network
                // values, and the file cell names Files[0], the alphabetically first file.
                var rows = string.Concat(t.Top.Select(u =>
                    $"<tr><td class=\"mono val\">{E(Shown(u.Value, c, s.ValuesMasked, s.Mask, u.Detector, s.UsernamesShown))}" +
                    $"{(((c is "FINANCIAL" or "NETWORK") && u.Note.Length > 0) ? " <span class=\"small\">(" + E(u.Note) + ")</span>" : "")}" +
                    $"{(u.WithSecret > 0 ? " <span class=\"pw\">password found</span>" : "")}</td>" +
                    $"<td class=\"num\">&times;{N(u.Count)}</td><td class=\"small path\">{(u.Files.Count == 0 ? "" : u.Files.Count == 1 ? "in " + E(u.Files[0]) : "in " + N(u.Files.Count) + " files, e.g. " + E(u.Files[0]))}</td></tr>"));
                // The header's distinct-value and found counts cover the whole type, not just the
                // up to four values shown beneath it.
                buf.Append($"<div class=\"ext\"><div class=\"ext-h\"><b>{E(t.Label)}</b> <span class=\"sev s-{sev.ToLowerInvariant()}\">{sev}</span>" +
                    $"<span class=\"small\"> &middot; {N(t.Distinct)} distinct value(s), found {N(t.Found)} time(s)</span></div><table class=\"exv\">{rows}</table></div>");
            }
            // The types past the first few are only named.
            var rest = groups.Skip(TypesPerCategory).ToList();
            // Example: 9 types in a category gives 6 tables and one "Also" line naming the other 3
            // with their distinct counts.
            string more = rest.Count == 0 ? "" : "<div class=\"small\">Also: " + string.Join(" &middot; ", rest.Select(t => E(t.Label) + " (" + N(t.Distinct) + ")")) + "</div>";
            // The count in the header is the number of distinct values in the category after
            // review filtering.
            examples.Append($$"""
<div class="ex c-{{c.ToLowerInvariant()}}"><div class="cat-h"><span class="pill c-{{c.ToLowerInvariant()}}">{{c}}</span> <b>{{name}}</b><span class="cat-n">{{N(individual.Count)}} <span class="small">distinct value(s)</span></span></div>{{buf}}{{more}}</div>
""");
        }
        // With no distinct values at all, the whole section is left out. The older-report sentence
        // appears only when the limit was hit and ListedFindings is null.
        string examplesHtml = examples.Length == 0 ? "" :
            "<section class=\"examples\"><h2>Examples of what was found</h2><p class=\"small\">The most frequent values of each kind, masked the way the shared report masks them: enough to see what the information is, not to use it. Passwords, tokens and other secrets show only their first characters. Every value is in report.html." +
            (s.Truncated && s.ListedFindings == null ? " This older report only holds the values found before the finding limit." : "") +
            "</p>" + examples + "</section>";

        // Accounts and their passwords: a username alone is a finding (PII); the same record holding
        // a password turns "an account" into "a working login". The username column follows the
        // scan's mask choice, and the count of accounts whose password is at hand is the number to take away.
        string credentialAccounts = "";
        // Usernames are picked by detector, whatever category they were filed under.
        var usernames = unique.Where(u => Detectors.IsUsername(u.Detector)).ToList();
        if (usernames.Count > 0)
        {
            // WithSecret counts occurrences sharing a record with a password or other secret, so
            // any value above zero marks the account as a possible working login.
            int withPassword = usernames.Count(u => u.WithSecret > 0);
            // Accounts with a password come first, then those with more such occurrences, then the
            // more frequent, with value order breaking ties; at most 25 rows are shown.
            var accounts = usernames.OrderByDescending(u => u.WithSecret > 0).ThenByDescending(u => u.WithSecret).ThenByDescending(u => u.Count)
                .ThenBy(u => u.Value, StringComparer.Ordinal).Take(25).ToList();
            string rows = string.Concat(accounts.Select(u =>
            {
                // The secret example is passed as already masked, so only its first characters are
                // shown, whatever the scan's own masking was.
                string pw = u.WithSecret > 0
                    ? $"<span class=\"pw\">Yes</span> <span class=\"small\">{E(string.Join(", ", u.SecretTypes))} &middot; {N(u.WithSecret)} time(s) &middot; e.g. " +
                      $"<span class=\"mono\">{E(TextTools.MaskSecret(u.SecretExample, s.Mask, true))}</span></span>"
                    : "<span class=\"small\">No</span>";
                // Passing "SYSTEM" routes the username through ordinary masking rather than secret
                // masking, unless the scan chose to show usernames in full.
                return $"<tr><td class=\"mono val\">{E(Shown(u.Value, "SYSTEM", s.ValuesMasked, s.Mask, u.Detector, s.UsernamesShown))}</td><td class=\"small\">{E(u.Label)}</td>" +
                       $"<td class=\"num\">{N(u.Count)}</td><td class=\"small path\">{(u.Files.Count == 0 ? "" : u.Files.Count == 1 ? E(u.Files[0]) : N(u.Files.Count) + " files, e.g. " + E(u.Files[0]))}</td><td>{pw}</td></tr>";
            }));
            // The note that only some accounts are listed appears only when there are more than
            // the 25 shown.
            credentialAccounts = $$"""
<section><h2>Accounts and passwords</h2>
<p><b>{{N(usernames.Count)}}</b> username(s) or account(s) found; <b class="{{(withPassword > 0 ? "s-high" : "")}}">{{N(withPassword)}}</b> of them with a password or other secret in the same record (the same database or spreadsheet row, log line, JSON or XML record, email or recovered record) - a working login may be exposed.
{{(s.UsernamesShown ? "Usernames are shown in full." : "Usernames are masked; scan with <b>Show usernames unmasked</b> to see them in full.")}} Passwords show only their first characters.{{(usernames.Count > accounts.Count ? " The " + N(accounts.Count) + " below come first; all are in report.html." : "")}}</p>
<table><thead><tr><th>Username / account</th><th>Kind</th><th class="num">Found</th><th>Where</th><th>Password found with it</th></tr></thead><tbody>{{rows}}</tbody></table></section>
""";
        }

        // What this says about people: about N people behind the findings, the identifier kinds that
        // are really them, and the POPIA section 22 notification a breach starts. The people
        // themselves are in affected_people.csv.
        var impact = s.Impact;
        // Stays empty, and the section is left out, unless the summary carries an impact estimate
        // with at least one person.
        string peopleHtml = "";
        if (impact != null && impact.People > 0)
        {
            string people = N(impact.People);
            // DefaultIfEmpty keeps Max from throwing on an empty ByKind, and the floor of 1 avoids
            // dividing by zero.
            int maxKind = Math.Max(1, impact.ByKind.Values.DefaultIfEmpty(0).Max());
            // Rows follow Impact.KindOrder and skip kinds with no entry, so a kind missing from
            // KindOrder is not shown. Bars are relative to the largest kind.
            string peopleRows = string.Concat(Impact.KindOrder.Where(impact.ByKind.ContainsKey).Select(k =>
                $"<tr><td>{E(k)}</td><td class=\"num\">{N(impact.ByKind[k])}</td><td class=\"barcell\"><div class=\"bar\"><span style=\"width:{Math.Max(1, 100.0 * impact.ByKind[k] / maxKind).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}%\"></span></div></td></tr>"));
            // These four kinds trigger the sentence saying notification is likely; they are listed
            // in this fixed order. Example: ID numbers and card details present gives "ID or
            // passport number, bank or card details are among it".
            var notifiableKinds = new[] { "ID or passport number", "Bank or card details", "Passwords and credentials", "Special personal information (POPIA s26)" }
                .Where(impact.ByKind.ContainsKey).ToList();
            // Every kind present goes into the draft letter's "information involved" sentence,
            // lowercased by Lower to read mid-sentence.
            string kindsText = string.Join(", ", Impact.KindOrder.Where(impact.ByKind.ContainsKey).Select(Lower));
            var caveats = new List<string>();
            // Names found without an ID, email or phone are not counted as people, so they are
            // mentioned separately as possibly more.
            if (impact.NamesOnly > 0)
                caveats.Add(N(impact.NamesOnly) + " more name(s) were found without an ID number, email or phone beside them: possibly more people.");
            if (impact.ListRecords > 0)
                caveats.Add(N(impact.ListRecords) + " record(s) list several people (a page of a staff list, for example): those people are counted, but the other information in such a record isn't given to any one of them.");
            if (impact.Approximate)
                caveats.Add("The finding limit was reached: occurrences past it are not in this count. Raise the finding limit for a full count.");
            // Caveats and the letter's list of kinds are HTML-encoded. The bracketed placeholders
            // in the draft notice are left for the reader to fill in.
            peopleHtml = $$"""
<section><h2>People affected</h2>
<p>The information found is about <b class="s-high">about {{people}} people</b> - counted by their ID or passport numbers, email addresses and phone numbers, where the ones in the same record, or sharing one, are one person. It is an estimate: one person with two unconnected email addresses counts twice.</p>
<table><thead><tr><th>Information about them</th><th class="num">People</th><th></th></tr></thead><tbody>{{peopleRows}}</tbody></table>
{{string.Concat(caveats.Select(c => "<p class=\"small\">" + E(c) + "</p>"))}}
<p>{{(notifiableKinds.Count > 0
        ? "Because " + E(string.Join(", ", notifiableKinds.Select(Lower))) + " " + (notifiableKinds.Count == 1 ? "is" : "are") +
          " among it, unauthorised access to this information is likely to need notifying."
        : "")}} Under POPIA section 22, when personal information has been accessed or acquired by an unauthorised person, the responsible party must notify the Information Regulator and the people concerned as soon as reasonably possible. The Information Officer decides; this report is not legal advice.
The people, with their identifiers (masked unless the scan revealed values), are in <b>affected_people.csv</b>{{(s.Encrypted ? " (in findings-encrypted.zip)" : "")}}.</p>
<div class="draft"><div class="small"><b>Draft notice to the people concerned</b> - adapt before use</div>
<p>Dear [name],</p>
<p>We are writing to tell you about a security compromise involving your personal information. On [date] we became aware that [what happened]. The information involved includes your {{E(kindsText)}}.</p>
<p>We have [what you have done to contain it and to prevent it happening again]. We recommend that you [steps they can take: for example, change passwords, watch bank statements, place a protective registration with the credit bureaus]. [If known: the identity of the unauthorised person.]</p>
<p>We have notified the Information Regulator. For questions, contact our Information Officer, [name], at [email / phone].</p></div>
</section>
""";
        }

        // The largest detector count, at least 1, sets the full-width bar; DefaultIfEmpty covers a
        // scan with no detections.
        int detMax = Math.Max(1, s.ByDetector.Select(d => d.Count).DefaultIfEmpty(0).Max());
        // Only the 12 commonest detection types are listed; any non-zero count gets a bar at least
        // 1% wide.
        string detectionKinds = string.Concat(s.ByDetector.OrderByDescending(d => d.Count).Take(12).Select(d =>
            $"<tr><td>{E(d.Label)}</td><td><span class=\"pill c-{d.Category.ToLowerInvariant()}\">{E(d.Category)}</span></td>" +
            $"<td class=\"sev s-{d.Severity.ToLowerInvariant()}\">{d.Severity}</td><td class=\"num\">{N(d.Count)}</td>" +
            $"<td class=\"barcell\"><div class=\"bar\"><span style=\"width:{Math.Max(1d, 100d * d.Count / detMax).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}%\"></span></div></td></tr>"));
        // Points to the full report for the detection types beyond the first 12.
        string moreKinds = s.ByDetector.Count > 12 ? $"<div class=\"small\">and {N(s.ByDetector.Count - 12)} more detection type(s) in report.html.</div>" : "";
        // The where-found table: folders by total, each with how many files in it, how many had
        // something, the findings within them and the worst risk - so the reader sees which part of
        // the material holds the sensitive data, not just which files.
        string locations = "";
        // Each file is grouped under the first folder of its path below the root,
        // case-insensitively. Example: with root C:\Data, C:\Data\HR\Payroll\a.xlsx falls under
        // "HR", and files directly in the root share one group.
        var folders = files.GroupBy(f => { string t = RelPath(f.Path); int i = t.IndexOfAny(['\\', '/']); return i < 0 ? "(files in the top folder)" : t[..i]; }, StringComparer.OrdinalIgnoreCase)
            .Select(g => new { Name = g.Key, Files = g.Count(), With = g.Count(f => f.Findings > 0), Findings = g.Sum(f => (long)f.Findings),
                High = g.Sum(f => (long)f.High), Worst = RiskOrder.FirstOrDefault(r => g.Any(f => f.Risk == r)) ?? "None" })
            .OrderByDescending(g => g.Findings).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // With a single folder, the table would only repeat the overall totals, so it is left out.
        if (folders.Count > 1)
        {
            // Each folder's share is taken against the scan's total findings.
            string baseRows = string.Concat(folders.Take(12).Select(g =>
                $"<tr><td>{E(g.Name)}</td><td class=\"num\">{N(g.Files)}</td><td class=\"num\">{N(g.With)}</td><td class=\"num\">{N(g.Findings)}</td>" +
                $"<td class=\"num\">{Pct(g.Findings, total)}</td><td><span class=\"risk {RiskClass(g.Worst)}\">{g.Worst}</span></td></tr>"));
            // Folders beyond the first 12 collapse into one summed row with no worst risk.
            string restRow = folders.Count > 12
                ? $"<tr class=\"small\"><td>{N(folders.Count - 12)} other folder(s)</td><td class=\"num\">{N(folders.Skip(12).Sum(g => g.Files))}</td><td class=\"num\">{N(folders.Skip(12).Sum(g => g.With))}</td>"
                  + $"<td class=\"num\">{N(folders.Skip(12).Sum(g => g.Findings))}</td><td class=\"num\">{Pct(folders.Skip(12).Sum(g => g.Findings), total)}</td><td></td></tr>"
                : "";
            locations = $$"""
<section><h2>Where it was found</h2>
<p class="small">By folder under <span class="path">{{E(root)}}</span>.</p>
<table><thead><tr><th>Folder</th><th class="num">Files</th><th class="num">With findings</th><th class="num">Findings</th><th class="num">Share</th><th>Worst risk</th></tr></thead><tbody>{{baseRows}}{{restRow}}</tbody></table></section>
""";
        }
        // Only files with a positive risk score qualify; at most 10 are listed, highest score
        // first and then by findings.
        string worstFiles = string.Concat(files.Where(f => f.RiskScore > 0).OrderByDescending(f => f.RiskScore).ThenByDescending(f => f.Findings).Take(10).Select(f =>
        {
            // Each file's category pills are ordered by that file's own count in each category.
            string cats = string.Join(" ", f.ByCategory.OrderByDescending(kv => kv.Value).Select(kv => $"<span class=\"pill c-{kv.Key.ToLowerInvariant()}\">{E(kv.Key)}</span>"));
            // The folder is relative to the root; a file sitting directly in the root gets no
            // folder line.
            string folder = Path.GetDirectoryName(RelPath(f.Path)) ?? "";
            return $"<tr><td><b>{E(Path.GetFileName(f.Path))}</b>{(folder.Length > 0 ? "<div class=\"small path\">" + E(folder) + "</div>" : "")}</td>" +
                   $"<td><span class=\"risk {RiskClass(f.Risk)}\">{f.Risk}</span></td><td class=\"num\">{N(f.Findings)}</td><td class=\"num\">{N(f.High)}</td>" +
                   $"<td class=\"num\">{N(f.Carved)}</td><td>{cats}</td></tr>";
        }));

        // What to do: one step per category found, then what the scan itself left open.
        var actions = new List<string>();
        // Same fixed order as the examples; only categories the scan found get a step, using the
        // scan's counts rather than review-filtered ones.
        foreach (var c in new[] { "CREDENTIAL", "FINANCIAL", "PII", "SYSTEM", "NETWORK" })
        {
            int n = s.ByCategory.GetValueOrDefault(c, 0);
            if (n == 0) continue;
            var (label, _, action) = CategoryText[c];
            actions.Add($"<li><b>{label}</b> ({N(n)} found): {action}</li>");
        }
        if (deleted > 0)
            actions.Add("<li><b>Deleted data is still recoverable</b> (" + N(deleted) + " value(s) from deleted or old database records): deleting rows does not remove them. Compact the databases (SQLite VACUUM) or securely wipe files that are no longer needed.</li>");
        // A truncated scan with no ListedFindings marks the older format, where files after the
        // limit were not counted at all; a truncated scan with ListedFindings counted everything
        // and only listed part of it.
        bool olderIncomplete = s.Truncated && s.ListedFindings == null;
        if (olderIncomplete)
            actions.Add("<li><b class=\"s-high\">These results are incomplete.</b> The scan reached the finding limit (" + N(s.TotalFindings) + ") and, in this older version, files scanned after that point were not counted, so some files and folders below show 0 findings and risk None when they may hold sensitive information. Scan again with Forensic Offline 1.2.1 or later.</li>");
        else if (s.Truncated)
            actions.Add("<li><b>The finding limit was reached.</b> Every finding is counted here, but only " + N(s.Listed) + " are listed one by one in findings.csv. Scan again with a higher limit if every occurrence is needed.</li>");
        if (failed.Count > 0) actions.Add("<li><b>" + N(failed.Count) + " file(s) could not be scanned</b> (locked or unreadable). Close the programs using them, or scan a copy (for example a VSS shadow copy).</li>");
        // Shown only when no category was found and nothing else was raised: no recovered values,
        // no limit reached and no failed files.
        if (actions.Count == 0) actions.Add("<li>No action needed: nothing sensitive was found.</li>");

        // Both times come from the manifest; without it, the start is left out and the finish
        // falls back to the summary's generation time.
        string started = m.ScanStarted.Length > 0 ? m.ScanStarted : "";
        string finished = m.ScanFinished.Length > 0 ? m.ScanFinished : s.Generated;
        // The first entry reports how many files were hashed and whether any hash changed during
        // the scan; the masking entry warns when values in report.html are shown in full.
        var integrity = new List<string>
        {
            $"{N(hashed)} of {N(files.Count)} file(s) were hashed (MD5 and SHA-256) before and after scanning; {(notVerified == 0 ? "none changed during the scan." : $"<b class=\"s-high\">{N(notVerified)} changed during the scan</b>.")}",
            "Evidence is opened read-only (databases are scanned from a working copy, archives and attachments in memory) and is never modified. The scan ran fully offline.",
            s.ValuesMasked ? "Values in report.html are masked." : "<b class=\"s-high\">Values in report.html are NOT masked</b>: handle it as confidential."
        };
        if (olderIncomplete) integrity.Add("<b class=\"s-high\">Incomplete: the finding limit was reached and later files were not counted</b> (a report from before 1.2.1).");
        if (s.Cancelled) integrity.Add("<b class=\"s-high\">The scan was cancelled before it finished</b>: these results are partial.");
        if (failed.Count > 0) integrity.Add($"{N(failed.Count)} file(s) were locked or unreadable and were not scanned.");
        // The incomplete warning takes precedence over the cancelled one, so at most one of the
        // two appears in the verdict box.
        string flag = olderIncomplete ? "<p class=\"s-high\"><b>Incomplete:</b> the finding limit was reached and files scanned after it were not counted. Scan again before relying on this.</p>" :
                      s.Cancelled ? "<p class=\"s-high\"><b>Partial:</b> the scan was cancelled before it finished.</p>" : "";
        // The review note is HTML-encoded and follows any warning.
        if (reviewNote != null) flag += $"<p><b>Review:</b> {E(reviewNote)}</p>";
        // A find-a-person scan puts its scope note in front of the other notes, so it is read
        // first; each identifier kind is named once.
        if (s.Person is { } person)
            flag = $"<p><b>Find a person:</b> this report covers only the {N(person.Records)} record(s) in {N(person.Files)} file(s) that " +
                   $"mention the person searched for ({E(string.Join(", ", person.Identifiers.Select(i => i.Kind).Distinct()))}). " +
                   "<a href=\"person_report.html\">The person report</a> lists them one by one.</p>" + flag;
        // The examiner is shown only when the manifest names a host.
        string examiner = m.ExaminerHost.Length > 0 ? " &middot; examiner " + E(m.ExaminerUser) + " on " + E(m.ExaminerHost) : "";
        // Case details replace the plain examiner text, and the examiner is then introduced as
        // "scanned by".
        if (m.Case is { } caseInfo) examiner = " &middot; " + E(caseInfo.Describe()) + (m.ExaminerHost.Length > 0 ? " &middot; scanned by " + E(m.ExaminerUser) + " on " + E(m.ExaminerHost) : "");

        // Any level outside the four named ones, including "None", gets the nothing-found text.
        string verdictText = verdict switch
        {
            "Critical" => "Critical: sensitive information is present in quantity and needs action now.",
            "High" => "High: sensitive information is present and needs action.",
            "Medium" => "Medium: some sensitive information is present; review it.",
            "Low" => "Low: little sensitive information was found.",
            _ => "None: no sensitive information was found."
        };
        // With findings, the headline gives the size, the counts and how many files are High or
        // Critical; with none, it states that nothing was found.
        string headline = total > 0
            ? $"Forensic Offline scanned {N(files.Count)} file(s) ({Size(totalSize)}) and found <b>{N(total)}</b> indicator(s) of sensitive information " +
              $"(<b>{N(s.UniqueValues)}</b> distinct values) in <b>{N(withFindings)}</b> file(s). " +
              (riskCounts["Critical"] + riskCounts["High"] > 0 ? $"<b>{N(riskCounts["Critical"] + riskCounts["High"])}</b> file(s) are rated High or Critical risk." : "No file is rated High or Critical risk.")
            : $"Forensic Offline scanned {N(files.Count)} file(s) ({Size(totalSize)}) and found no personal, financial, credential, system or network information.";
        // Tile numbers arrive already formatted, and the labels are fixed texts.
        string fileTiles = Tile(N(files.Count), "files scanned") + Tile(N(withFindings), "files with findings")
                         + Tile(N(total), "findings") + Tile(N(s.UniqueValues), "distinct values");
        // The hot and warm classes highlight a tile only when its number is above zero.
        string issueTiles = Tile(N(highSeverity), "high-severity findings", highSeverity > 0 ? "hot" : "")
                          + Tile(N(deleted), "deleted / residual values recovered", deleted > 0 ? "warm" : "");
        // The people tiles appear only alongside the people section; a kind with no entry shows 0
        // through GetValueOrDefault.
        string impactTiles = impact != null && impact.People > 0
            ? Tile("~" + N(impact.People), "people affected", "hot")
            + Tile(N(impact.ByKind.GetValueOrDefault("ID or passport number")), "people with an ID number exposed")
            + Tile(N(impact.ByKind.GetValueOrDefault("Bank or card details")), "people with bank or card details")
            : "";
        string tiles = fileTiles + issueTiles + impactTiles;

        // The risk levels behind the verdict: the same scale the file table below uses.
        int riskMax = Math.Max(1, riskCounts.Values.Max());
        // All five levels always get a row, and a level with no files gets a zero-width bar.
        string riskRows = string.Concat(RiskOrder.Select(r => $"<tr><td><span class=\"risk {RiskClass(r)}\">{r}</span></td><td class=\"num\">{N(riskCounts[r])}</td>" +
            $"<td class=\"barcell\"><div class=\"bar risk-{r.ToLowerInvariant()}\"><span style=\"width:{(riskCounts[r] == 0 ? 0d : Math.Max(1d, 100d * riskCounts[r] / riskMax)).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}%\"></span></div></td></tr>"));

        // A raw string with double-brace holes, so the stylesheet's single braces pass through
        // literally and only {{...}} is interpolated. Empty sections are empty strings and leave
        // no trace in the page.
        string html = $$"""
<!DOCTYPE html>
<html lang="en"><head><meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<title>{{Branding.Title("Executive report")}}</title>
<style>.brand{display:flex;align-items:center;gap:12px;margin:0 0 12px}.brand img{width:38px;height:38px;border-radius:9px;box-shadow:0 0 0 1.5px rgba(255,255,255,.7);flex:none}.brand .bn{font-size:17px;font-weight:700;letter-spacing:.2px;line-height:1.15}.brand .by{font-weight:400;opacity:.9}.brand .tag{display:block;font-size:11.5px;font-weight:400;opacity:.8;letter-spacing:.2px}
:root{--bg:#f6f7f9;--fg:#1d2330;--mut:#667085;--card:#fff;--bd:#e3e6eb;--teal:#0D9488;--teal-dark:#0F766E;
--pii:#c0392b;--fin:#8e44ad;--cred:#d35400;--sys:#2471a3;--net:#138d75}
*{box-sizing:border-box}body{margin:0;font:14px/1.5 "Segoe UI",Roboto,Arial,sans-serif;background:var(--bg);color:var(--fg)}
.page{max-width:1000px;margin:0 auto;background:var(--card);min-height:100vh}
header{background:var(--teal-dark);color:#fff;padding:24px 36px}header h1{margin:0;font-size:24px}
header .sub{color:#ccfbf1;font-size:13px;margin-top:4px}.wrap{padding:8px 36px 28px}
.print{float:right;margin-top:2px;padding:8px 14px;border:1px solid #fff;border-radius:6px;background:transparent;color:#fff;font:inherit;cursor:pointer}
.print:hover{background:rgba(255,255,255,.12)}
h2{font-size:17px;margin:26px 0 10px;color:var(--teal-dark);border-bottom:2px solid #ccfbf1;padding-bottom:4px}
section{break-inside:avoid}
.verdict{display:flex;gap:18px;align-items:center;border:1px solid var(--bd);border-radius:10px;padding:16px 20px;margin-top:20px}
.verdict .badge{font-size:13px;font-weight:700;color:#fff;border-radius:8px;padding:10px 16px;text-align:center;min-width:120px;text-transform:uppercase;letter-spacing:.06em}
.b-critical{background:#7a0916}.b-high{background:#b42318}.b-medium{background:#b54708}.b-low{background:#027a48}.b-none{background:#667085}
.verdict p{margin:0}.verdict .v{font-weight:600;margin-bottom:4px}
.tiles{display:grid;grid-template-columns:repeat(3,1fr);gap:10px}
.tile{border:1px solid var(--bd);border-radius:8px;padding:10px 14px}.tile .n{font-size:22px;font-weight:600}.tile .l{color:var(--mut);font-size:12px}
.tile.hot{border-color:#f5b7b1;background:#fdf3f2}.tile.warm{border-color:#f5d48a;background:#fffaeb}
.draft{border:1px dashed var(--bd);border-radius:8px;padding:10px 16px;margin-top:12px;background:#fbfcfd}.draft p{margin:6px 0}
.cat{border:1px solid var(--bd);border-left:5px solid #999;border-radius:8px;padding:10px 14px;margin-bottom:8px;break-inside:avoid}
.cat-h{display:flex;align-items:center;gap:8px}.cat-n{margin-left:auto;font-weight:600}
.c-pii{border-left-color:var(--pii)}.c-financial{border-left-color:var(--fin)}.c-credential{border-left-color:var(--cred)}
.c-system{border-left-color:var(--sys)}.c-network{border-left-color:var(--net)}
.top{font-size:13px;margin-top:4px}
.ex{border:1px solid var(--bd);border-left:5px solid #999;border-radius:8px;padding:10px 14px;margin-bottom:10px}
.ext{margin-top:8px;break-inside:avoid}.ext-h{font-size:13px}
table.exv{margin-top:2px}table.exv td{border-bottom:1px dashed var(--bd);padding:3px 8px}table.exv tr:last-child td{border-bottom:0}
table.exv td.val{width:44%;word-break:break-all}table.exv td.num{width:10%}
.pw{display:inline-block;font-size:11px;font-weight:600;background:#fee4e2;color:#b42318;padding:0 7px;border-radius:8px;font-family:"Segoe UI",Roboto,Arial,sans-serif}
.bar{height:8px;background:#eef0f4;border-radius:4px;overflow:hidden;margin:6px 0}.bar span{display:block;height:100%;background:var(--teal)}
.cat.c-pii .bar span{background:var(--pii)}.cat.c-financial .bar span{background:var(--fin)}.cat.c-credential .bar span{background:var(--cred)}
.cat.c-system .bar span{background:var(--sys)}.cat.c-network .bar span{background:var(--net)}
.risk-critical span{background:#7a0916}.risk-high span{background:#b42318}.risk-medium span{background:#b54708}.risk-low span{background:#027a48}.risk-none span{background:#98a2b3}
table{width:100%;border-collapse:collapse}th,td{text-align:left;padding:6px 8px;border-bottom:1px solid var(--bd);vertical-align:top}
th{font-size:12px;color:#444;background:#f3f4f6}.num{text-align:right;white-space:nowrap}.barcell{width:34%}.barcell .bar{margin:6px 0 0}
.pill{display:inline-block;padding:1px 8px;border-radius:10px;font-size:11px;color:#fff}
.pill.c-pii{background:var(--pii)}.pill.c-financial{background:var(--fin)}.pill.c-credential{background:var(--cred)}.pill.c-system{background:var(--sys)}.pill.c-network{background:var(--net)}
.sev{font-weight:600;font-size:12px}.s-high{color:#b42318}.s-medium{color:#b54708}.s-low{color:#667085}
.risk{font-weight:600}.r-critical{color:#7a0916}.r-high{color:#b42318}.r-medium{color:#b54708}.r-low{color:#027a48}.r-none{color:#667085}
.small{font-size:12px;color:var(--mut)}.path{word-break:break-all}
ol,ul{padding-left:20px}li{margin:5px 0}
.two{display:grid;grid-template-columns:1fr 1fr;gap:24px}
footer{color:var(--mut);font-size:12px;padding:16px 36px 28px;border-top:1px solid var(--bd)}
@media (max-width:760px){.tiles{grid-template-columns:repeat(2,1fr)}.two{grid-template-columns:1fr} }
@media print{body{background:#fff}.page{max-width:none}.print{display:none}header{-webkit-print-color-adjust:exact;print-color-adjust:exact}
*{-webkit-print-color-adjust:exact;print-color-adjust:exact}@page{size:A4;margin:12mm} }
</style></head><body><div class="page">
<header><button class="print" onclick="window.print()">Print / Save as PDF</button>{{Branding.Mark()}}<h1>Executive report</h1>
<div class="sub">{{E(s.Tool)}} &middot; scan finished {{E(finished)}}{{examiner}}</div></header>
<div class="wrap">
<div class="verdict"><div class="badge b-{{verdict.ToLowerInvariant()}}">{{verdict}} risk</div>
<div><p class="v">{{verdictText}}</p><p>{{headline}}</p>{{flag}}</div></div>

<section><h2>Key figures</h2><div class="tiles">{{tiles}}</div></section>

<section><h2>What was found</h2>{{found}}</section>

{{peopleHtml}}

{{credentialAccounts}}

{{examplesHtml}}

<div class="two">
<section><h2>Most common detections</h2>
<table><thead><tr><th>Detection</th><th>Category</th><th>Severity</th><th class="num">Found</th><th></th></tr></thead><tbody>{{detectionKinds}}</tbody></table>{{moreKinds}}</section>
<section><h2>Files by risk</h2>
<table><thead><tr><th>Risk</th><th class="num">Files</th><th></th></tr></thead><tbody>{{riskRows}}</tbody></table>
<p class="small">A file's risk adds up its distinct values: High 10, Medium 3, Low 1. Under 20 is Low, under 100 Medium, under 500 High, above that Critical.</p></section>
</div>

{{(worstFiles.Length > 0 ? "<section><h2>Highest-risk files</h2><table><thead><tr><th>File</th><th>Risk</th><th class=\"num\">Findings</th><th class=\"num\">High</th><th class=\"num\">Deleted</th><th>Categories</th></tr></thead><tbody>" + worstFiles + "</tbody></table></section>" : "")}}

{{locations}}

<section><h2>Recommended actions</h2><ol>{{string.Concat(actions)}}</ol></section>

<section><h2>Scope and integrity</h2><ul>
<li>{{N(files.Count)}} file(s), {{Size(totalSize)}}{{(root.Length > 0 ? ", under <span class=\"path\">" + E(root) + "</span>" : "")}}.{{(started.Length > 0 ? $" Scan started {E(started)}, finished {E(finished)}." : "")}}</li>
{{string.Concat(integrity.Select(i => "<li>" + i + "</li>"))}}
</ul></section>
</div>
<footer>{{Branding.Footer()}}<br>This executive report contains counts, file and folder names, and a few masked examples - no full values. The full detail (every value, its location and context) is in report.html and findings.csv in the same folder, which may contain personal information protected by POPIA. Forensic Offline is a rule-based triage aid: findings are indicators and must be verified by an examiner.</footer>
</div></body></html>
""";
        // The page is returned unencrypted; Write decides whether to encrypt it.
        return html;
    }

    // One key-figure tile: the number above its label.
    internal static string Tile(string n, string l, string cls = "") =>
        $"<div class=\"tile {cls}\"><div class=\"n\">{n}</div><div class=\"l\">{l}</div></div>";
}
