/*
 * Scans evidence files for sensitive values. ScanFile resets per-file state and calls ScanItem,
 * which sniffs the content and sends it to a format reader; archive members and attachments come
 * back through ScanMember into ScanItem under a location prefix joined by Nest. Every reader feeds
 * text to ScanText, which runs the detectors, drops overlapping candidates and passes the rest to
 * Add, or to CheckField, which flags a value by its field name when no detector fired. After all
 * files, LinkSecrets ties usernames to credentials in the same record, and ApplyPersonFilter keeps
 * only the records where a searched person was matched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Microsoft.Data.Sqlite;
using SharpCompress.Common.Tar;
using SharpCompress.Readers;
using SharpCompress.Readers.Tar;

namespace ForensicOffline.Core;

/// <summary>
/// One instance collects findings, statistics and warnings across every file it scans, so the
/// public collections grow with each ScanFile call. Its methods share mutable fields such as
/// _curFile, _prefix and _depth, so an instance must not scan two files at the same time.
/// </summary>
public sealed class Scanner
{
    private readonly ScanOptions _opts;
    private readonly List<Detector> _detectors;
    private readonly HashSet<string> _allowValues;
    private readonly CancellationToken _cancel;
    /// <summary>
    /// Holds the file whose carved-value set is current; PrepLive compares it with _curFile to
    /// decide whether _carvedVals must be emptied.
    /// </summary>
    private string _carvedFor;
    /// <summary>
    /// Makes sure a regex timeout adds at most one warning for the whole scanner, however many
    /// values time out.
    /// </summary>
    private bool _timeoutWarned;
    /// <summary>
    /// Set by the first LinkSecrets call so that later calls, including the one inside
    /// ApplyPersonFilter, return at once.
    /// </summary>
    private bool _linked;

    /// <summary>
    /// 16 &lt;&lt; 20 is 16,777,216 characters; BoundedLines cuts longer lines into parts of this
    /// size, and ScanJsonl treats such parts as plain text.
    /// </summary>
    public const int MaxLineChars = 16 << 20;
    /// <summary>
    /// 256 MiB; a .json file larger than this is not loaded whole but read line by line as JSONL.
    /// </summary>
    public const long MaxJsonDocumentBytes = 256L << 20;
    /// <summary>
    /// 512 MiB; caps one email message, one mbox message and a compound file read into memory.
    /// </summary>
    private const long MaxMessageBytes = 512L << 20;
    /// <summary>
    /// Separator placed between the names of nested containers in a location; RecordKey splits on
    /// its last occurrence.
    /// </summary>
    public const string Nest = " » ";

    /// <summary>
    /// Current nesting level of archive members; ScanMember refuses to go deeper than MaxDepth.
    /// </summary>
    private int _depth;
    /// <summary>
    /// Bytes unpacked so far from the current top-level evidence file, counted against
    /// MaxUnpackedPerFile.
    /// </summary>
    private long _unpacked;
    /// <summary>
    /// Counts member log lines so that no more than MaxMemberLogLines are written for one evidence
    /// file.
    /// </summary>
    private int _memberLogs;
    private const int MaxDepth = 5;
    /// <summary>
    /// Members are buffered up to 4 GiB each; anything declared larger is skipped before it is
    /// read.
    /// </summary>
    private const long MaxMemberBytes = 4L << 30;
    private const long MaxUnpackedPerFile = 64L << 30;
    /// <summary>
    /// Buffered keeps a member in memory up to 256 MiB and spills to a temporary file above that.
    /// </summary>
    private const long InMemoryBytes = 256L << 20;
    private const int MaxMemberLogLines = 300;
    /// <summary>
    /// 64 MiB; also caps property parts in ScanProperties and the piece size in ByteLines.
    /// </summary>
    private const long MaxImageBytes = 64L << 20;

    /// <summary>
    /// Null unless person names were supplied and the person-name detector was not disabled;
    /// ScanText checks this before running NameFinder.
    /// </summary>
    private readonly Detector _nameDetector;
    private const int MaxOcrPages = 300;

    public const string PersonDetector = "PERSON_MATCH";
    public const string PersonLabel = "The person searched for";
    /// <summary>
    /// Total person hits stored across all records, checked against MaxPersonHits.
    /// </summary>
    private int _personHits;
    /// <summary>
    /// Reported through PersonResult.HitsCapped so the output can show that some person hits or
    /// records were dropped.
    /// </summary>
    private bool _personCapped;
    private const int MaxPersonHits = 500000;
    private const int MaxHitsPerRecord = 25;
    private const int MaxPersonRecords = 2000000;

    public ScanOptions Options => _opts;
    public int UnlistedCount { get; private set; }
    /// <summary>
    /// Counts every finding, including those past MaxFindings that were only tallied in Unlisted;
    /// scans compare it before and after to count new findings.
    /// </summary>
    public int FoundCount => Findings.Count + UnlistedCount;
    public bool Truncated { get; private set; }
    public Action<string> Log { get; set; }

    private readonly List<Regex> _allowPatterns = new List<Regex>();
    public List<Finding> Findings { get; } = new List<Finding>();
    /// <summary>
    /// Findings past MaxFindings are folded here by file, detector id and value, so repeats of one
    /// value add to a count instead of a list entry.
    /// </summary>
    public Dictionary<(string, string, string), UnlistedValue> Unlisted { get; } = new Dictionary<(string, string, string), UnlistedValue>();
    public Dictionary<string, FileStats> Stats { get; } = new Dictionary<string, FileStats>(StringComparer.Ordinal);
    public List<string> Warnings { get; } = new List<string>();
    /// <summary>
    /// A fresh key per scanner from TextTools.NewValueHashKey; it is exposed for code outside this
    /// class.
    /// </summary>
    public byte[] ValueHashKey { get; } = TextTools.NewValueHashKey();

    /// <summary>
    /// Detector id and value pairs seen in live (non-carved) content of the current file or member;
    /// carving skips values already in here.
    /// </summary>
    private HashSet<(string, string)> _fileLive = new HashSet<(string, string)>();
    private string _curFile = "";
    private string _curSource = "";
    private HashSet<string> _liveVals = new HashSet<string>(StringComparer.Ordinal);
    private HashSet<string> _carvedVals = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Groups username and credential hits by file and record key so LinkSecrets can pair them.
    /// </summary>
    private readonly Dictionary<(string, string), RecordHits> _records = new Dictionary<(string, string), RecordHits>();
    /// <summary>
    /// Location prefix naming the enclosing containers, such as an archive member or a mail folder;
    /// Add and MatchPerson put it in front of every location.
    /// </summary>
    private string _prefix = "";
    /// <summary>
    /// Names learned from name fields, keyed case-insensitively, with the merged kind and how often
    /// each was seen.
    /// </summary>
    private readonly Dictionary<string, (string Kind, int Count)> _learned = new Dictionary<string, (string Kind, int Count)>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-record state of the person search, keyed by file and RecordKey of the prefixed location.
    /// </summary>
    private readonly Dictionary<(string, string), PersonRecord> _personRecords = new Dictionary<(string, string), PersonRecord>();

    /// <summary>
    /// Builds the detector list from the rules; setup problems such as bad allow patterns go to
    /// Warnings instead of throwing.
    /// </summary>
    public Scanner(ScanOptions opts, Rules rules, CancellationToken cancel = default)
    {
        _opts = opts;
        _cancel = cancel;
        _detectors = Detectors.Build(rules, Warnings);
        if (opts.Names != null
            && !rules.DisabledDetectors.Any(d => d.Equals(Detectors.PersonName.Id, StringComparison.OrdinalIgnoreCase)))
            _nameDetector = Detectors.PersonName;
        // Allow values are lower-cased here, and Allowed lower-cases each candidate the same way,
        // so the match ignores case.
        _allowValues = new HashSet<string>(rules.AllowValues.Select(v => v.ToLowerInvariant()), StringComparer.Ordinal);
        foreach (string pattern in rules.AllowPatterns)
        {
            try
            {
                // Allow patterns get the custom-detector timeout, so a slow pattern cannot hold up
                // the scan.
                _allowPatterns.Add(new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Detectors.CustomTimeout));
            }
            catch (ArgumentException ex)
            {
                Warnings.Add("Skipping invalid allow pattern \"" + pattern + "\": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Returns the statistics entry for a file, creating it on first use, so callers never have to
    /// check for null.
    /// </summary>
    private FileStats Stat(string file)
    {
        if (!Stats.TryGetValue(file, out FileStats stats))
            Stats[file] = stats = new FileStats();
        return stats;
    }

    /// <summary>
    /// Decides whether a value may be reported: it must meet the minimum severity, belong to a
    /// chosen category when categories are set, and not be an allow value or match an allow
    /// pattern.
    /// </summary>
    private bool Allowed(string cat, int sev, string value)
    {
        if (sev < _opts.MinSeverity)
            return false;
        HashSet<string> categories = _opts.Categories;
        if (categories != null && !categories.Contains(cat))
            return false;
        if (_allowValues.Contains(value.ToLowerInvariant()))
            return false;
        foreach (Regex pattern in _allowPatterns)
        {
            try
            {
                // A pattern that times out counts as not matching, so the value is still reported.
                if (pattern.IsMatch(value))
                    return false;
            }
            catch (RegexMatchTimeoutException)
            {
            }
        }
        return true;
    }

    /// <summary>
    /// Rebuilds the set of live values from _fileLive before a carving pass. The carved set is kept
    /// while the file stays the same, so the main database and its WAL or journal share it and a
    /// value recovered once is not reported again.
    /// </summary>
    private void PrepLive()
    {
        _liveVals = new HashSet<string>(_fileLive.Select(k => k.Item2), StringComparer.Ordinal);
        if (_carvedFor != _curFile)
        {
            _carvedVals = new HashSet<string>(StringComparer.Ordinal);
            _carvedFor = _curFile;
        }
    }

    /// <summary>
    /// Tells whether a carved value was already seen, either exactly or as a substring of at least
    /// 5 characters in either direction; for example the carved "secret123x" counts as live if
    /// "secret123" was seen live.
    /// </summary>
    private bool IsLive(string val)
    {
        foreach (HashSet<string> set in new[] { _liveVals, _carvedVals })
        {
            if (set.Contains(val))
                return true;
            // Sets above 5000 entries get only the exact lookup, since comparing each carved value
            // with every entry would cost too much.
            if (set.Count > 5000)
                continue;
            foreach (string seen in set)
            {
                if (seen.Length >= 5 && val.Contains(seen, StringComparison.Ordinal)
                    || val.Length >= 5 && seen.Contains(val, StringComparison.Ordinal))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reduces a location to the record it belongs to, so findings in different fields of one row,
    /// message, line or JSON object share a key. For example "Sheet1 | row 5 | B name" gives
    /// "Sheet1 | row 5", and "$.users[0].email" gives "$.users[0]".
    /// </summary>
    public static string RecordKey(string location)
    {
        int nest = location.LastIndexOf(Nest, StringComparison.Ordinal);
        // Only the innermost part after the last Nest is reduced; "a.zip » data.csv » row 3 |
        // email" keeps "a.zip » data.csv » " and reduces "row 3 | email" to "row 3".
        if (nest >= 0)
            return location.Substring(0, nest + Nest.Length) + RecordKey(location.Substring(nest + Nest.Length));

        string loc = location;
        // Strips suffixes that name a spot inside a record, such as a chunk offset, a
        // JSON-in-string marker or a key marker, so they do not split one record into several.
        foreach (string marker in new[] { " ->json", " @char", " (key)", " (blob)", " (line ", " (comment)" })
        {
            int at = loc.IndexOf(marker, StringComparison.Ordinal);
            if (at >= 0)
                loc = loc.Substring(0, at);
        }
        // Table locations look like "table | row N | column"; the key ends at the " | " after the
        // row number. When there is no later " | ", the whole location is kept.
        int row = loc.IndexOf(" | row ", StringComparison.Ordinal);
        if (row >= 0)
        {
            int end = loc.IndexOf(" | ", row + 7, StringComparison.Ordinal);
            return end < 0 ? loc : loc.Substring(0, end);
        }
        // Email, form-field, numbered row, message, slide and page locations keep only the part
        // before the first " | ".
        if (loc.StartsWith("email | ", StringComparison.Ordinal) || loc.StartsWith("form fields | ", StringComparison.Ordinal)
            || NumberedRecord(loc, "row ") || NumberedRecord(loc, "message ") || NumberedRecord(loc, "slide ") || NumberedRecord(loc, "page "))
        {
            int bar = loc.IndexOf(" | ", StringComparison.Ordinal);
            return bar < 0 ? loc : loc.Substring(0, bar);
        }
        if (loc.StartsWith("line ", StringComparison.Ordinal))
        {
            int space = loc.IndexOf(' ', 5);
            return space < 0 ? loc : loc.Substring(0, space);
        }
        // A JSON path loses its last member or index: "$.a[2]" becomes "$.a" and "$.a.b" becomes
        // "$.a". A cut at position 0 keeps the path unchanged.
        if (loc.StartsWith('$'))
        {
            int cut = Math.Max(loc.LastIndexOf('.'), loc.LastIndexOf('['));
            return cut <= 0 ? loc : loc.Substring(0, cut);
        }
        return loc;
    }

    /// <summary>
    /// True only when the word is followed by a digit, so "row 3 | x" counts but "rows of data"
    /// does not.
    /// </summary>
    private static bool NumberedRecord(string loc, string word) =>
        loc.Length > word.Length && loc.StartsWith(word, StringComparison.Ordinal) && char.IsAsciiDigit(loc[word.Length]);

    /// <summary>
    /// Records username hits and credential hits under their record key. Other findings are
    /// ignored. The target is either the Finding or the UnlistedValue that stands for it, so
    /// LinkSecrets can update whichever one is shown.
    /// </summary>
    private void Track(Finding f, object target)
    {
        bool isUser = Detectors.IsUsername(f.Detector);
        if (!isUser && f.Category != "CREDENTIAL")
            return;
        var key = (f.File, RecordKey(f.Location));
        if (!_records.TryGetValue(key, out RecordHits hits))
            _records[key] = hits = new RecordHits();
        if (isUser)
        {
            hits.Users.Add(target);
            return;
        }
        hits.Secrets.Add((f.Label, f.Value));
    }

    /// <summary>
    /// For every record holding both a username and a secret, gives each username hit a SecretLink
    /// listing the secret types found beside it, plus one example value: the first secret tracked
    /// in that record.
    /// </summary>
    public void LinkSecrets()
    {
        if (_linked)
            return;
        _linked = true;
        foreach (RecordHits hits in _records.Values)
        {
            if (hits.Users.Count == 0 || hits.Secrets.Count == 0)
                continue;
            foreach (object user in hits.Users)
            {
                SecretLink link;
                if (user is Finding finding)
                {
                    link = finding.Secret ??= new SecretLink();
                }
                else
                {
                    var unlisted = (UnlistedValue)user;
                    unlisted.WithSecret++;
                    link = unlisted.Secret ??= new SecretLink();
                }
                foreach (var (type, _) in hits.Secrets)
                    link.Types.Add(type);
                // An example already set, for instance by an earlier record holding the same
                // unlisted value, is kept.
                if (link.Example.Length == 0)
                {
                    link.ExampleType = hits.Secrets[0].Item1;
                    link.Example = hits.Secrets[0].Item2;
                }
            }
        }
        // The pairs are no longer needed once linked, and clearing them frees memory before
        // reporting.
        _records.Clear();
    }

    /// <summary>
    /// Stores a finding, or only tallies it once MaxFindings is reached. The location gets the
    /// container prefix first, so RecordKey and the person filter see the full nested path.
    /// </summary>
    private void Add(Finding f)
    {
        if (_prefix.Length > 0)
            f.Location = _prefix + f.Location;
        FileStats stats = Stat(f.File);
        stats.Findings++;
        if (Findings.Count < _opts.MaxFindings)
        {
            Findings.Add(f);
            Track(f, f);
            return;
        }
        Truncated = true;
        stats.NotListed++;
        UnlistedCount++;
        // A value repeated past the cap adds to one UnlistedValue, which keeps a count, how many
        // copies were carved, the set of sources and up to three example locations.
        var key = (f.File, f.Detector, f.Value);
        if (!Unlisted.TryGetValue(key, out UnlistedValue unlisted))
        {
            Unlisted[key] = unlisted = new UnlistedValue
            {
                File = f.File, Detector = f.Detector, Label = f.Label, Category = f.Category,
                Severity = f.Severity, Value = f.Value, Note = f.Note
            };
        }
        unlisted.Count++;
        if (f.Source == "carved")
            unlisted.Carved++;
        unlisted.Sources.Add(f.Source);
        if (unlisted.Locations.Count < 3)
            unlisted.Locations.Add(f.Location);
        Track(f, unlisted);
    }

    /// <summary>
    /// Masks a value unless revealing is on; with ShowUsernames set, values from username detectors
    /// are also shown in full.
    /// </summary>
    public string ShownValue(string detector, string value)
    {
        if (!_opts.Reveal && (!_opts.ShowUsernames || !Detectors.IsUsername(detector)))
            return TextTools.Mask(value, _opts.Mask);
        return value;
    }

    /// <summary>
    /// Builds the context snippet: up to 40 characters on each side of the value, with the value in
    /// brackets. For s=100 and e=110 in a 300-character text it takes characters 60 to 150 and adds
    /// "..." at both ends.
    /// </summary>
    private string Context(string text, int s, int e, string value, IEnumerable<string> others, string detector = "")
    {
        int from = Math.Max(0, s - 40);
        int to = Math.Min(text.Length, e + 40);
        string shown = ShownValue(detector, value);
        bool valueShown = shown == value;
        string before = text.Substring(from, s - from);
        string after = text.Substring(e, to - e);
        if (!_opts.Reveal)
        {
            // Longer values are masked first so that a shorter value inside a longer one cannot
            // leave part of the longer one readable. Values under 3 characters are left alone, and
            // the value itself is skipped when it is shown in full.
            foreach (string other in others.Append(value).Distinct(StringComparer.Ordinal).OrderByDescending(v => v.Length))
            {
                if (valueShown && other == value)
                    continue;
                if (other.Length < 3)
                    continue;
                string masked = TextTools.Mask(other, _opts.Mask);
                before = before.Replace(other, masked);
                after = after.Replace(other, masked);
            }
            // A second, generic mask then runs over the surrounding text, so content that no
            // detector matched is masked too.
            before = TextTools.GenericMask(before, _opts.Mask);
            after = TextTools.GenericMask(after, _opts.Mask);
        }
        string body = TextTools.CollapseSpaces(before + "[" + shown + "]" + after);
        return (from > 0 ? "..." : "") + body + (to < text.Length ? "..." : "");
    }

    /// <summary>
    /// Runs every detector over a text and reports what is left after overlaps are removed,
    /// returning how many findings it added. For carving, liveFilter holds values already reported
    /// in this pass and recordLive is false; spans, when given, receives every kept match so
    /// callers can skip those ranges in field-name checks.
    /// </summary>
    public int ScanText(string text, string location, string fieldName = "", string source = null, bool recordLive = true,
        HashSet<(string, string)> liveFilter = null, List<(int, int)> spans = null)
    {
        if (string.IsNullOrEmpty(text) || text.Length < 3)
            return 0;
        _cancel.ThrowIfCancellationRequested();

        // Texts over 5,000,000 characters are scanned in 4,100,000-character windows that start
        // every 4,000,000, so each window overlaps the next by 100,000 and a match crossing a
        // boundary is still seen whole. A 9,000,000-character text gives windows at 0, 4,000,000
        // and 8,000,000.
        if (text.Length > 5000000)
        {
            int total = 0;
            for (int offset = 0; offset < text.Length; offset += 4000000)
                total += ScanText(text.Substring(offset, Math.Min(4100000, text.Length - offset)), $"{location} @char{offset}",
                    fieldName, source, recordLive, liveFilter, null);
            return total;
        }

        // The person search runs on every text of 3 or more characters before the detectors,
        // whether or not any detector matches.
        if (_opts.Person != null)
            MatchPerson(text, location, source ?? _curSource);

        List<Candidate> candidates = null;
        for (int i = 0; i < _detectors.Count; i++)
        {
            Detector det = _detectors[i];
            try
            {
                if (det.Group == 0)
                {
                    // Detectors without a capture group use the allocation-free match enumerator
                    // and take the whole match as the value.
                    foreach (ValueMatch m in det.Regex.EnumerateMatches(text))
                    {
                        if (m.Length == 0)
                            continue;
                        string value = text.Substring(m.Index, m.Length);
                        string note = "";
                        Validator validate = det.Validator;
                        // A validator returns null to reject a match; anything else becomes the
                        // finding's note.
                        if (validate != null && (note = validate.Invoke(value, text, m.Index, m.Index + m.Length)) == null)
                            continue;
                        (candidates ??= new List<Candidate>()).Add(new Candidate(i, m.Index, m.Index + m.Length, det, value, note));
                    }
                }
                else
                {
                    // Detectors with a capture group report only that group as the value, but keep
                    // the whole match as the span used for overlap removal.
                    for (Match m = det.Regex.Match(text); m.Success; m = m.NextMatch())
                    {
                        Group g = m.Groups[det.Group];
                        if (!g.Success || g.Length == 0)
                            continue;
                        string note = "";
                        Validator validate = det.Validator;
                        if (validate != null && (note = validate.Invoke(g.Value, text, m.Index, m.Index + m.Length)) == null)
                            continue;
                        (candidates ??= new List<Candidate>()).Add(new Candidate(i, m.Index, m.Index + m.Length, det, g.Value, note));
                    }
                }
            }
            catch (RegexMatchTimeoutException)
            {
                if (!_timeoutWarned)
                    Warnings.Add("Custom pattern " + det.Id + " timed out on a value and was skipped there.");
                _timeoutWarned = true;
            }
        }

        // Name finding is skipped when the field itself is a name field, since CheckField already
        // reports such a value by its field name.
        if (_nameDetector != null && !IsNameField(fieldName))
        {
            foreach (var (start, end, note) in NameFinder.Find(text, _opts.Names))
                (candidates ??= new List<Candidate>()).Add(
                    new Candidate(_detectors.Count, start, end, _nameDetector, text.Substring(start, end - start), note));
        }

        if (candidates == null)
            return 0;

        // Overlap removal keeps the candidate from the earliest detector in the list. With A
        // (priority 0, span 10 to 20) and B (priority 1, span 15 to 25), A is kept and B dropped;
        // non-overlapping B at 20 to 25 would be kept.
        var ordered = candidates.OrderBy(c => c.Priority).ThenBy(c => c.Start).ToList();
        var kept = new List<Candidate>(ordered.Count);
        foreach (Candidate cand in ordered)
        {
            bool overlaps = false;
            foreach (Candidate other in kept)
            {
                if (cand.Start < other.End && other.Start < cand.End)
                {
                    overlaps = true;
                    break;
                }
            }
            if (!overlaps)
                kept.Add(cand);
        }

        int added = 0;
        var values = kept.Select(c => c.Value).ToList();
        foreach (Candidate cand in kept)
        {
            var key = (cand.Det.Id, cand.Value);
            spans?.Add((cand.Start, cand.End));
            // Live values are recorded before allow filtering, so a value that is allowed still
            // stops carving from reporting it later.
            if (recordLive)
                _fileLive.Add(key);
            if (liveFilter != null)
            {
                // When carving, values already reported in this pass or already seen live are
                // skipped, and new ones are remembered for the rest of the file.
                if (liveFilter.Contains(key) || IsLive(cand.Value))
                    continue;
                liveFilter.Add(key);
                _carvedVals.Add(cand.Value);
            }
            if (!Allowed(cand.Det.Category, cand.Det.Severity, cand.Value))
                continue;
            // A capturing detector's match can start with a key ("password="); the context keeps
            // that text and marks only the captured value (a value outside its match marks the match).
            int at = text.IndexOf(cand.Value, cand.Start, cand.End - cand.Start, StringComparison.Ordinal);
            var (vs, ve) = at < 0 ? (cand.Start, cand.End) : (at, at + cand.Value.Length);
            Add(new Finding
            {
                File = _curFile, Source = source ?? _curSource, Location = location, Field = fieldName,
                Detector = cand.Det.Id, Label = cand.Det.Label, Category = cand.Det.Category, Severity = cand.Det.Severity,
                Value = cand.Value, Note = cand.Note, Context = Context(text, vs, ve, cand.Value, values, cand.Det.Id)
            });
            added++;
        }
        return added;
    }

    /// <summary>
    /// Flags a value by its field name when the detectors found nothing in it. Empty placeholders
    /// and values over 500 characters are ignored.
    /// </summary>
    private void CheckField(string key, string value, string location, int regexHits)
    {
        if (regexHits > 0 || value == null)
            return;
        string v = value.Trim();
        if (Detectors.EmptyValues.Contains(v.ToLowerInvariant()) || v.Length > 500)
            return;
        Detectors.FieldRule rule = Detectors.MatchField(key);
        if (rule is null)
            return;
        // The generic name rule needs at least two letters in a row, so numeric or one-letter
        // values in loosely named fields are not reported.
        if (rule.Id == "FIELD_NAME_GENERIC" && !TwoLetters.IsMatch(v))
            return;
        if (rule.Id == "FIELD_NAME" && _opts.LearnNames)
            LearnName(key, v);
        if (!Allowed(rule.Category, rule.Severity, v))
            return;
        // Added to the live set so carving does not report the same value again.
        _fileLive.Add((rule.Id, v));
        string shown = ShownValue(rule.Id, v);
        Add(new Finding
        {
            File = _curFile, Source = _curSource, Location = location, Field = key, Detector = rule.Id, Label = rule.Label,
            Category = rule.Category, Severity = rule.Severity, Value = v, Note = "matched on field name",
            Context = key + " = [" + shown + "]"
        });
    }

    /// <summary>
    /// Scans one cell value by its runtime type: blobs as the texts extracted from them, integers
    /// through ScanInteger, floating-point numbers by field name only, and anything else as a
    /// string that may hold JSON.
    /// </summary>
    public void ScanCell(object value, string key, string location, int depth = 0)
    {
        switch (value)
        {
            case null:
            case DBNull:
                return;
            case byte[] blob:
                foreach (string part in TextTools.BytesToTexts(blob))
                    ScanString(part, key, location + " (blob)", depth);
                return;
            case long number:
                ScanInteger(number.ToString(CultureInfo.InvariantCulture), key, location);
                return;
            case double real:
                CheckField(key, TextTools.PyFloat(real), location, 0);
                return;
            default:
                string s = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                CheckField(key, s, location, ScanString(s, key, location, depth));
                return;
        }
    }

    /// <summary>
    /// Integers shorter than 9 digits skip the detectors but still go to the person search and
    /// field-name check; for example "12345678" is only matched by field name, while "123456789"
    /// also goes through ScanText.
    /// </summary>
    private void ScanInteger(string s, string key, string location)
    {
        if (s.Length < 9 && _opts.Person != null)
            MatchPerson(s, location, _curSource);
        int hits = s.Length >= 9 ? ScanText(s, location, key) : 0;
        CheckField(key, s, location, hits);
    }

    /// <summary>
    /// A string that looks like a JSON object or array (starting with '[' or '{', under 2,000,000
    /// characters, nesting under 6) is walked as JSON, and the change in FoundCount is returned as
    /// its hit count. Anything that does not parse falls back to plain text scanning.
    /// </summary>
    private int ScanString(string s, string key, string location, int depth)
    {
        string trimmed = s.TrimStart();
        if (depth < 6 && trimmed.Length > 0 && trimmed[0] is '[' or '{' && trimmed.Length < 2000000)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(trimmed, JsonOpts);
                if (doc.RootElement.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                {
                    int before = FoundCount;
                    WalkJson(doc.RootElement, location + " ->json", key, depth + 1);
                    return FoundCount - before;
                }
            }
            catch (JsonException)
            {
            }
        }
        return ScanText(s, location, key ?? "");
    }

    /// <summary>
    /// Routes one JSON value: containers are walked, strings scanned then field-checked, and
    /// numbers written with '.', 'e' or 'E' go through field-name checks only, while others are
    /// treated as integers.
    /// </summary>
    private void ScanJsonValue(JsonElement v, string key, string location, int depth)
    {
        switch (v.ValueKind)
        {
            case JsonValueKind.Object:
            case JsonValueKind.Array:
                WalkJson(v, location, key, depth + 1);
                return;
            case JsonValueKind.String:
                string s = v.GetString() ?? "";
                CheckField(key, s, location, ScanString(s, key, location, depth));
                return;
            case JsonValueKind.Number:
                string raw = v.GetRawText();
                if (raw.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0)
                {
                    CheckField(key, TextTools.PyFloat(v.GetDouble()), location, 0);
                    return;
                }
                ScanInteger(raw, key, location);
                return;
        }
    }

    /// <summary>
    /// Walks a JSON tree, building paths such as "$.users[0].email". Array items inherit the
    /// parent's key as their field name. Nesting over 60 levels is not walked.
    /// </summary>
    private void WalkJson(JsonElement obj, string path, string parentKey, int depth)
    {
        if (depth > 60)
            return;
        switch (obj.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (JsonProperty prop in obj.EnumerateObject())
                {
                    string propPath = path + "." + prop.Name;
                    // Property names of 6 or more characters are also scanned, since a key can
                    // itself hold a value such as an address.
                    if (prop.Name.Length >= 6)
                        ScanText(prop.Name, propPath + " (key)", prop.Name);
                    ScanJsonValue(prop.Value, prop.Name, propPath, depth);
                }
                break;
            case JsonValueKind.Array:
                int index = 0;
                foreach (JsonElement item in obj.EnumerateArray())
                    ScanJsonValue(item, parentKey, $"{path}[{index++}]", depth);
                break;
            default:
                ScanJsonValue(obj, parentKey, path, depth);
                break;
        }
    }

    /// <summary>
    /// Scans one JSON value per line. Lines cut by BoundedLines, or lines that do not parse, are
    /// scanned as plain text under source "text" and then the source is set back to "jsonl".
    /// </summary>
    private string ScanJsonl(Func<Stream> open)
    {
        _curSource = "jsonl";
        long lines = 0;
        long invalid = 0;
        using var reader = new StreamReader(open(), new UTF8Encoding(false), true, 65536);
        foreach (var (lineNo, line, part) in BoundedLines(reader))
        {
            if (part > 0 || line.Length >= MaxLineChars)
            {
                // A cut line yields parts 1, 2 and so on; it is counted once, on part 1, so the
                // line count stays true.
                if (part <= 1)
                    lines++;
                _curSource = "text";
                ScanText(line, $"line {lineNo} (part {part}, too long to parse as JSON)");
                _curSource = "jsonl";
            }
            else if (!string.IsNullOrWhiteSpace(line))
            {
                lines++;
                JsonDocument doc;
                try
                {
                    doc = JsonDocument.Parse(line, JsonOpts);
                }
                catch (JsonException)
                {
                    invalid++;
                    _curSource = "text";
                    ScanText(line, $"line {lineNo} (not valid JSON)");
                    _curSource = "jsonl";
                    continue;
                }
                using (doc)
                    WalkJson(doc.RootElement, $"line {lineNo} $", "", 0);
            }
        }
        FileStats stats = Stat(_curFile);
        stats.Records += lines;
        stats.InvalidLines += invalid;
        return $"{lines} lines ({invalid} not valid JSON)";
    }

    /// <summary>
    /// Reads lines without ever building one larger than MaxLineChars, yielding (line number, text,
    /// part). Part is 0 for a whole line; a long line yields parts 1, 2, … and its last piece gets
    /// the next number. A 40,000,000-character line gives parts 1 and 2 of 16,777,216 and part 3 of
    /// 6,445,568.
    /// </summary>
    internal static IEnumerable<(long, string, int)> BoundedLines(TextReader reader)
    {
        char[] buf = new char[65536];
        var sb = new StringBuilder();
        long lineNo = 1;
        int part = 0;
        bool lastWasCr = false;
        int n;
        while ((n = reader.Read(buf, 0, buf.Length)) > 0)
        {
            for (int i = 0; i < n; i++)
            {
                char ch = buf[i];
                // A CR directly followed by LF ends one line, not two.
                if (ch == '\n' && lastWasCr)
                {
                    lastWasCr = false;
                    continue;
                }
                lastWasCr = ch == '\r';
                if (ch is '\n' or '\r')
                {
                    yield return (lineNo, sb.ToString(), part > 0 ? part + 1 : 0);
                    sb.Clear();
                    part = 0;
                    lineNo++;
                }
                else
                {
                    sb.Append(ch);
                    if (sb.Length >= MaxLineChars)
                    {
                        part++;
                        yield return (lineNo, sb.ToString(), part);
                        sb.Clear();
                    }
                }
            }
        }
        // Text after the last line break is still yielded, and so is an empty final piece when a
        // cut line ended exactly at the end of input.
        if (sb.Length > 0 || part > 0)
            yield return (lineNo, sb.ToString(), part > 0 ? part + 1 : 0);
    }

    /// <summary>
    /// Loads a .json file as one document; when it is too large or does not parse (several objects
    /// one per line, for instance) it is read as JSONL instead.
    /// </summary>
    private string ScanJson(Func<Stream> open, long length)
    {
        _curSource = "json";
        if (length > MaxJsonDocumentBytes)
            return ScanJsonl(open) + " – too large to load as one JSON document, scanned line by line";
        string text;
        using (var reader = new StreamReader(open(), new UTF8Encoding(false), true))
            text = reader.ReadToEnd();
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(text, JsonOpts);
        }
        catch (JsonException)
        {
            return ScanJsonl(open);
        }
        using (doc)
            WalkJson(doc.RootElement, "$", "", 0);
        return "JSON document";
    }

    /// <summary>
    /// Opens evidence read-only while letting other processes keep it open for writing or delete
    /// it; a sharing lock becomes EvidenceLockedException.
    /// </summary>
    public static FileStream OpenEvidence(string path, int buffer = 65536)
    {
        try
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, buffer);
        }
        catch (IOException ex) when (EvidenceLockedException.IsLock(ex))
        {
            throw new EvidenceLockedException(path, ex);
        }
    }

    /// <summary>
    /// Copies evidence into the work folder. CreateNew throws if the target already exists, so an
    /// earlier copy is never overwritten.
    /// </summary>
    public static void CopyEvidence(string from, string to)
    {
        using FileStream input = OpenEvidence(from, 1 << 20);
        using var output = new FileStream(to, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20);
        try
        {
            input.CopyTo(output, 1 << 20);
        }
        catch (IOException ex) when (EvidenceLockedException.IsLock(ex))
        {
            throw new EvidenceLockedException(from, ex);
        }
    }

    /// <summary>
    /// Each call makes a new folder under the temp path, named with the first 12 hex characters of
    /// a new GUID.
    /// </summary>
    private static string NewWorkFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ForensicOffline", Guid.NewGuid().ToString("N").Substring(0, 12));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Reads a SQLite database from copies in a work folder: live tables first, then carving of
    /// free space for deleted values unless carving is off. Side files that cannot be copied are
    /// reported in the summary and left out. The work folder is deleted afterwards even when
    /// scanning throws.
    /// </summary>
    private string ScanSqlite(string path)
    {
        _curSource = "sqlite";
        var summary = new List<string>();
        string name = Path.GetFileName(path);
        string work = NewWorkFolder();
        try
        {
            string copy = Path.Combine(work, "evidence.db");
            CopyEvidence(path, copy);
            var sides = new List<(string Original, string Copy, string Tag)>();
            foreach (string suffix in new[] { "-wal", "-journal" })
            {
                string sidePath = path + suffix;
                if (!File.Exists(sidePath))
                    continue;
                try
                {
                    string sideCopy = copy + suffix;
                    CopyEvidence(sidePath, sideCopy);
                    sides.Add((sidePath, sideCopy, suffix == "-wal" ? "WAL" : "journal"));
                }
                catch (IOException ex)
                {
                    summary.Add(Path.GetFileName(sidePath) + " not read: " + ex.Message);
                    Log?.Invoke("  " + Path.GetFileName(sidePath) + ": " + ex.Message);
                }
            }

            string live = copy;
            // With a WAL or journal present, queries run on a second copy in "q", so the copies
            // carved below are not the files the SQLite connection opens and may write.
            if (sides.Count > 0)
            {
                string queryDir = Path.Combine(work, "q");
                Directory.CreateDirectory(queryDir);
                live = Path.Combine(queryDir, "evidence.db");
                File.Copy(copy, live);
                foreach (var side in sides)
                    File.Copy(side.Copy, live + (side.Tag == "WAL" ? "-wal" : "-journal"));
            }
            ReadLiveTables(live, summary);

            if (!_opts.NoCarve)
            {
                int recovered;
                try
                {
                    recovered = CarveSqlite(copy, name);
                }
                catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException or ArgumentException)
                {
                    recovered = CarveFile(copy, name, "raw file");
                }
                foreach (var side in sides)
                    recovered += CarveSideFile(side.Copy, Path.GetFileName(side.Original), side.Tag);
                summary.Add($"{recovered} deleted/residual values recovered");
            }
        }
        finally
        {
            // Releases pooled connections so the copied database files can be deleted.
            SqliteConnection.ClearAllPools();
            try
            {
                Directory.Delete(work, true);
            }
            catch
            {
            }
        }
        return string.Join("; ", summary);
    }

    /// <summary>
    /// Lists the tables in sqlite_master and scans every cell, labelling it "table | row id |
    /// column". If the database cannot be opened or listed, the summary says so and carving is all
    /// that runs.
    /// </summary>
    private void ReadLiveTables(string dbPath, List<string> summary)
    {
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false
        };
        using var conn = new SqliteConnection(csb.ToString());
        List<string> tables;
        try
        {
            conn.Open();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' ORDER BY name";
            using SqliteDataReader reader = cmd.ExecuteReader();
            tables = new List<string>();
            while (reader.Read())
                tables.Add(reader.GetString(0));
        }
        catch (SqliteException ex)
        {
            summary.Add("SQLite read error (" + ex.Message + "); falling back to carving only");
            return;
        }

        long rows = 0;
        FileStats stats = Stat(_curFile);
        string limit = _opts.MaxRows > 0 ? $" LIMIT {_opts.MaxRows}" : "";
        foreach (string table in tables)
        {
            // Table names are quoted with doubled quotes so names holding quotes or spaces still
            // form a valid query.
            string quoted = table.Replace("\"", "\"\"");
            try
            {
                using SqliteCommand tableCmd = conn.CreateCommand();
                SqliteDataReader tableReader;
                bool hasRowid;
                try
                {
                    // Each row's rowid is selected under a distinct alias so it can name the row;
                    // tables where that select fails are read without it and rows are numbered
                    // from 1.
                    tableCmd.CommandText = "SELECT rowid AS \"__bfo_rowid\", * FROM \"" + quoted + "\"" + limit;
                    tableReader = tableCmd.ExecuteReader();
                    hasRowid = true;
                }
                catch (SqliteException)
                {
                    tableCmd.CommandText = "SELECT * FROM \"" + quoted + "\"" + limit;
                    tableReader = tableCmd.ExecuteReader();
                    hasRowid = false;
                }
                using (tableReader)
                {
                    string[] columns = Enumerable.Range(0, tableReader.FieldCount).Select(tableReader.GetName).ToArray();
                    int first = hasRowid ? 1 : 0;
                    long count = 0;
                    while (tableReader.Read())
                    {
                        count++;
                        string rowId = hasRowid
                            ? Convert.ToString(tableReader.GetValue(0), CultureInfo.InvariantCulture)
                            : count.ToString(CultureInfo.InvariantCulture);
                        for (int i = first; i < columns.Length; i++)
                            ScanCell(tableReader.GetValue(i), columns[i], $"{table} | row {rowId} | {columns[i]}");
                    }
                    rows += count;
                    stats.Tables++;
                }
            }
            catch (SqliteException ex)
            {
                summary.Add("table '" + table + "' skipped: " + ex.Message);
            }
        }
        stats.Records += rows;
        summary.Insert(0, $"{tables.Count} tables, {rows} rows");
    }

    /// <summary>
    /// Extracts printable strings from a byte range and scans them as carved text, labelling each
    /// with its absolute offset, baseOffset plus the string's offset.
    /// </summary>
    private void CarveBytes(byte[] data, int start, int length, string label, HashSet<(string, string)> seen, long baseOffset)
    {
        foreach (var (offset, text) in TextTools.CarveStrings(data, start, length))
            ScanText(TextTools.PrepCarved(text), $"{label} @offset {baseOffset + offset}", "", "carved", false, seen);
    }

    /// <summary>
    /// Scans the decoded values of a record from a WAL or journal page; integers are scanned only
    /// when they have 9 or more digits, and other non-text values are skipped.
    /// </summary>
    private void ScanRecordValues(List<object> values, string label, HashSet<(string, string)> seen)
    {
        foreach (object value in values)
        {
            IEnumerable<string> texts = value switch
            {
                byte[] blob => TextTools.BytesToTexts(blob),
                long number when number.ToString(CultureInfo.InvariantCulture).Length >= 9 =>
                    new[] { number.ToString(CultureInfo.InvariantCulture) },
                string s => new[] { s },
                _ => Array.Empty<string>()
            };
            foreach (string text in texts)
                ScanText(text, label, "", "carved", false, seen);
        }
    }

    /// <summary>
    /// Carves free space inside a database copy: freelist pages are carved whole, and in other
    /// pages every non-cell region of 6 bytes or more. Live cells are left out, since the table
    /// read already covered them.
    /// </summary>
    private int CarveSqlite(string path, string name)
    {
        var seen = new HashSet<(string, string)>();
        PrepLive();
        int before = FoundCount;
        SqlitePages.MainFile main = SqlitePages.ReadMain(path);
        foreach (var (pageNo, page, freelist) in SqlitePages.DbPages(path, main))
        {
            // Byte offset of the page in the file: page 3 with 4096-byte pages starts at 8192.
            long pageOffset = (pageNo - 1) * page.Length;
            if (freelist)
            {
                CarveBytes(page, 0, page.Length, $"{name} page {pageNo} (freelist page)", seen, pageOffset);
                continue;
            }
            // Page 1 begins with a 100-byte file header, so its B-tree area starts at offset 100.
            foreach (SqlitePages.Region region in SqlitePages.BtreeRegions(page, pageNo == 1 ? 100 : 0))
            {
                if (region.Kind != SqlitePages.RegionKind.Cell && region.End - region.Start >= 6)
                    CarveBytes(page, region.Start, region.End - region.Start,
                        $"{name} page {pageNo} ({SqlitePages.KindName(region.Kind)})", seen, pageOffset + region.Start);
            }
        }
        return FoundCount - before;
    }

    /// <summary>
    /// Scans a WAL or journal copy page by page: cells are decoded as records, which can hold rows
    /// no longer in the main file, and other regions are carved. When no pages can be read, the
    /// file is carved raw with the same seen set.
    /// </summary>
    private int CarveSideFile(string path, string name, string tag)
    {
        var seen = new HashSet<(string, string)>();
        PrepLive();
        int before = FoundCount;
        bool anyPage = false;
        long frame = 0;
        foreach (var (pageNo, page) in SqlitePages.SidePages(path))
        {
            anyPage = true;
            foreach (SqlitePages.Region region in SqlitePages.BtreeRegions(page, pageNo == 1 ? 100 : 0))
            {
                if (region.Kind == SqlitePages.RegionKind.Cell)
                {
                    var (rowid, values) = SqlitePages.LeafCellValues(page, region.Start);
                    string rowText = rowid?.ToString(CultureInfo.InvariantCulture) ?? "None";
                    ScanRecordValues(values, $"{name} frame {frame} page {pageNo} rowid {rowText} ({tag} record)", seen);
                }
                else if (region.End - region.Start >= 6)
                {
                    CarveBytes(page, region.Start, region.End - region.Start,
                        $"{name} frame {frame} page {pageNo} ({tag} {SqlitePages.KindName(region.Kind)})", seen, 0);
                }
            }
            frame++;
        }
        if (!anyPage)
            CarveFile(path, name, "raw", seen);
        return FoundCount - before;
    }

    /// <summary>
    /// Carves a whole file in 8 MiB reads. The last 4096 bytes of each read are carried into the
    /// next, so a string crossing the boundary is found whole. For the second read, buffer index 0
    /// is file offset 8,384,512, which is offset minus carry.
    /// </summary>
    private int CarveFile(string path, string name, string area, HashSet<(string, string)> seen = null)
    {
        seen ??= new HashSet<(string, string)>();
        PrepLive();
        int before = FoundCount;
        using FileStream stream = OpenEvidence(path, 1 << 20);
        // 8,388,608 bytes of fresh data plus 4096 bytes of carry.
        byte[] buf = new byte[8392704];
        int carry = 0;
        long offset = 0;
        int read;
        do
        {
            read = stream.ReadAtLeast(buf.AsSpan(carry, 8388608), 8388608, false);
            if (read == 0)
                break;
            int filled = carry + read;
            CarveBytes(buf, 0, filled, name + " (" + area + ")", seen, offset - carry);
            offset += read;
            carry = Math.Min(4096, filled);
            Buffer.BlockCopy(buf, filled - carry, buf, 0, carry);
        } while (read >= 8388608);
        return FoundCount - before;
    }

    /// <summary>
    /// Used for a top-level file with a database extension that is not SQLite: it carves the file
    /// on disk.
    /// </summary>
    private string ScanUnknownBinary(string path)
    {
        _curSource = "carved";
        int found = CarveFile(path, Path.GetFileName(path), "raw strings");
        return $"not SQLite - raw string carving only ({found} values)";
    }

    public static HashSet<string> SqliteExt => FileTypes.SqliteExt;
    public static HashSet<string> JsonlExt => FileTypes.JsonlExt;
    public static HashSet<string> JsonExt => FileTypes.JsonExt;

    /// <summary>
    /// Headers skipped when scanning email: content and transport headers whose values are
    /// signatures, routing data or encoded metadata rather than message text.
    /// </summary>
    private static bool SkipHeader(string name) =>
        name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("ARC-", StringComparison.OrdinalIgnoreCase)
        || name.Contains("DKIM-Signature", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("X-MS-Exchange-", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("X-Microsoft-Antispam", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Thread-Index", StringComparison.OrdinalIgnoreCase)
        || name.Equals("X-Gm-Message-State", StringComparison.OrdinalIgnoreCase)
        || name.Equals("MIME-Version", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads a whole stream into memory, throwing InvalidDataException as soon as the total would
    /// pass limit.
    /// </summary>
    private static byte[] ReadAll(Func<Stream> open, long limit)
    {
        using Stream s = open();
        using var memory = new MemoryStream();
        byte[] buf = new byte[65536];
        int n;
        while ((n = s.Read(buf, 0, buf.Length)) > 0)
        {
            if (memory.Length + n > limit)
                throw new InvalidDataException("too large");
            memory.Write(buf, 0, n);
        }
        return memory.ToArray();
    }

    /// <summary>
    /// Scans a body of text, then looks for key=value pairs whose key names a known field and flags
    /// their value unless a detector match already covers it. The pair search is skipped for texts
    /// over 2,000,000 characters.
    /// </summary>
    private void ScanTextBlock(string text, string loc, string field = "")
    {
        if (text.Length < 3)
            return;
        var spans = new List<(int, int)>();
        ScanText(text, loc, field, null, true, null, spans);
        if (text.Length > 2000000)
            return;
        foreach (Match m in KeyValue.Matches(text))
        {
            string key = m.Groups[1].Value;
            Detectors.FieldRule rule = Detectors.MatchField(key);
            if (rule is null || rule.Id == "FIELD_NAME_GENERIC")
                continue;
            Group g = m.Groups[2].Success ? m.Groups[2] : m.Groups[3].Success ? m.Groups[3] : m.Groups[4];
            if (!Overlaps(spans, g.Index, g.Index + g.Length))
                CheckField(key, g.Value, loc, 0);
        }
    }

    /// <summary>
    /// Parses a single .eml file, falling back to plain text scanning when it is larger than
    /// MaxMessageBytes.
    /// </summary>
    private string ScanEml(Func<Stream> open, long length)
    {
        if (length > MaxMessageBytes)
            return ScanPlainText(open, true, false) + " (too large to read as one email: scanned as text)";
        MimePart message = Mail.Parse(ReadAll(open, MaxMessageBytes));
        var tally = new MemberTally();
        ScanMessage(message, "email", "", tally);
        Stat(_curFile).Records++;
        return "1 message" + Attachments(tally);
    }

    /// <summary>
    /// Adds the attachment summary only when at least one attachment was scanned, skipped or
    /// failed.
    /// </summary>
    private static string Attachments(MemberTally t) =>
        t.Scanned + t.OtherTypes + t.Encrypted + t.TooBig + t.Failed != 0 ? "; " + t.Describe("attachments") : "";

    /// <summary>
    /// Scans one parsed message: its headers as cells, then its body and attachments. Attachments
    /// are scanned as members named under attachPrefix, so mbox messages keep their number in the
    /// path.
    /// </summary>
    private void ScanMessage(MimePart msg, string rec, string attachPrefix, MemberTally t)
    {
        _curSource = "email";
        foreach (var (header, value) in msg.Headers)
        {
            if (!SkipHeader(header) && value.Length >= 3)
                ScanCell(value, header, rec + " | header " + header);
        }

        int attachmentNo = 0;
        void Walk(MimePart part)
        {
            _cancel.ThrowIfCancellationRequested();
            if (part.IsMultipart)
            {
                // In multipart/alternative only one body is scanned, preferring text/plain, so the
                // same text is not reported twice from its plain and HTML forms. Nested multiparts
                // and attachments inside it are still walked.
                if (part.MediaType == "multipart/alternative")
                {
                    MimePart body = part.Children.FirstOrDefault(c => c.MediaType == "text/plain" && !c.IsAttachment)
                                    ?? part.Children.FirstOrDefault(c => !c.IsAttachment);
                    foreach (MimePart child in part.Children)
                    {
                        if (ReferenceEquals(child, body) || child.IsMultipart || child.IsAttachment)
                            Walk(child);
                    }
                    return;
                }
                foreach (MimePart child in part.Children)
                    Walk(child);
                return;
            }
            if (part.MediaType == "message/rfc822" || part.IsAttachment)
            {
                attachmentNo++;
                string fileName = part.FileName;
                // Attachments without a file name get a numbered one, with an extension chosen
                // from the media type; attached messages always end in .eml.
                string name = !string.IsNullOrEmpty(fileName) ? fileName
                    : part.MediaType == "message/rfc822" ? $"attached message {attachmentNo}.eml"
                    : $"attachment {attachmentNo}{Mail.ExtensionFor(part.MediaType)}";
                if (part.MediaType == "message/rfc822" && !name.EndsWith(".eml", StringComparison.OrdinalIgnoreCase))
                    name += ".eml";
                // Attached emails are scanned even when their type is not in the selected file
                // types.
                if (!MemberWanted(name) && !name.EndsWith(".eml", StringComparison.OrdinalIgnoreCase))
                {
                    t.OtherTypes++;
                    return;
                }
                byte[] bytes = part.Body;
                Member(t, attachPrefix + "attachment " + name, name, () => new MemoryStream(bytes, false), bytes.Length);
                _curSource = "email";
                return;
            }
            if (part.MediaType == "text/html")
            {
                ScanTextBlock(Mail.HtmlToText(part.Text()), rec + " | body (html)");
                return;
            }
            if (part.MediaType.StartsWith("text/", StringComparison.Ordinal))
                ScanTextBlock(part.Text(), rec + " | body");
        }

        Walk(msg);
    }

    /// <summary>
    /// Splits an mbox file into messages on lines starting "From " that follow a blank line or
    /// start the file, and scans each message as an email.
    /// </summary>
    private string ScanMbox(Func<Stream> open)
    {
        MemoryStream current;
        bool tooBig;
        var tally = new MemberTally();
        int count = 0;

        // Parses and scans the bytes collected so far, then starts a new message; nothing happens
        // when no bytes are collected.
        void Flush()
        {
            if (current.Length == 0)
                return;
            count++;
            MimePart message = Mail.Parse(current.ToArray());
            ScanMessage(message, $"message {count}", $"message {count} ", tally);
            current = new MemoryStream();
            tooBig = false;
        }

        using Stream stream = open();
        current = new MemoryStream();
        tooBig = false;
        bool afterBlank = true;
        foreach (byte[] line in ByteLines(stream))
        {
            _cancel.ThrowIfCancellationRequested();
            if (afterBlank && line.AsSpan().StartsWith("From "u8))
            {
                Flush();
                afterBlank = false;
                continue;
            }
            // A line holding only CR also counts as blank, so CRLF mailboxes split correctly.
            afterBlank = line.Length == 0 || line.Length == 1 && line[0] == (byte)'\r';
            if (tooBig)
                continue;
            // Once a message would pass MaxMessageBytes, its remaining lines are dropped and
            // TooBig is counted once for it.
            if (current.Length + line.Length + 1 > MaxMessageBytes)
            {
                tooBig = true;
                tally.TooBig++;
            }
            else
            {
                current.Write(line);
                current.WriteByte((byte)'\n');
            }
        }
        Flush();
        Stat(_curFile).Records += count;
        return $"{count:N0} messages" + Attachments(tally);
    }

    /// <summary>
    /// Splits a stream on LF only, keeping any CR. A line that grows past MaxImageBytes is yielded
    /// in pieces, so no line held in memory grows much beyond 64 MiB.
    /// </summary>
    private static IEnumerable<byte[]> ByteLines(Stream s)
    {
        byte[] buf = new byte[65536];
        var line = new MemoryStream();
        int n;
        while ((n = s.Read(buf, 0, buf.Length)) > 0)
        {
            int start = 0;
            for (int i = 0; i < n; i++)
            {
                if (buf[i] != (byte)'\n')
                    continue;
                line.Write(buf, start, i - start);
                yield return line.ToArray();
                line.SetLength(0);
                start = i + 1;
            }
            if (line.Length > MaxImageBytes)
            {
                yield return line.ToArray();
                line.SetLength(0);
            }
            line.Write(buf, start, n - start);
        }
        if (line.Length > 0)
            yield return line.ToArray();
    }

    /// <summary>
    /// Opens a compound file. When its root holds streams named "__substg1.0_", it is read as a
    /// mail message; otherwise, or when parsing fails, its raw strings are scanned.
    /// </summary>
    private (string, string) ScanCompound(Func<Stream> open, long length)
    {
        if (length <= MaxMessageBytes)
        {
            try
            {
                var cf = new CompoundFile(ReadAll(open, MaxMessageBytes));
                if (cf.Children(cf.Root).Any(e => e.Name.StartsWith("__substg1.0_", StringComparison.Ordinal)))
                {
                    var tally = new MemberTally();
                    ScanMsgStorage(cf, cf.Root, tally, 0);
                    Stat(_curFile).Records++;
                    return ("Outlook message", "1 message" + Attachments(tally));
                }
            }
            catch (InvalidDataException)
            {
            }
            catch (IndexOutOfRangeException)
            {
            }
            catch (ArgumentException)
            {
            }
        }
        return ("Legacy Office", ScanStrings(open, "strings", "Office 97-2003 file - text read as raw strings"));
    }

    /// <summary>
    /// Splits a property stream name into its property id and type: "__substg1.0_0037001F" gives id
    /// 0x0037 and type 0x001F. Names that are too short or not hex give null.
    /// </summary>
    private static (int Id, int Type)? PropTag(string streamName)
    {
        if (!streamName.StartsWith("__substg1.0_", StringComparison.Ordinal) || streamName.Length < 20)
            return null;
        if (!int.TryParse(streamName.AsSpan(12, 4), NumberStyles.HexNumber, null, out int id))
            return null;
        if (!int.TryParse(streamName.AsSpan(16, 4), NumberStyles.HexNumber, null, out int type))
            return null;
        return (id, type);
    }

    /// <summary>
    /// Scans a message storage: property streams of text types, recipient storages and attachment
    /// storages. Entries are taken in ordinal name order, so findings come out in the same order on
    /// every run.
    /// </summary>
    private void ScanMsgStorage(CompoundFile cf, CompoundFile.Entry storage, MemberTally t, int depth)
    {
        _curSource = "email";
        int recipient = 0;
        foreach (CompoundFile.Entry entry in cf.Children(storage).OrderBy(e => e.Name, StringComparer.Ordinal))
        {
            _cancel.ThrowIfCancellationRequested();
            if (entry.Type == 2 && PropTag(entry.Name) is { } tag)
            {
                if (MapiSkip.Contains(tag.Id))
                    continue;
                // Type 0x1F is decoded as UTF-16 and 0x1E through Mail.Decode; binary type 0x102
                // is read only for property 0x1013, which is converted from HTML to text.
                string text = tag.Type switch
                {
                    0x1F => Encoding.Unicode.GetString(cf.Read(entry)).TrimEnd('\0'),
                    0x1E => Mail.Decode(cf.Read(entry), null).TrimEnd('\0'),
                    0x102 when tag.Id == 0x1013 => Mail.HtmlToText(Mail.Decode(cf.Read(entry), null)),
                    _ => null
                };
                if (text == null || text.Length < 3)
                    continue;
                string name = MapiNames.GetValueOrDefault(tag.Id) ?? $"property 0x{tag.Id:X4}";
                // Header and body properties go through ScanTextBlock for key=value pairs; other
                // properties are single values.
                if (tag.Id is 0x7D or 0x1000 or 0x1013)
                    ScanTextBlock(text, "email | " + name);
                else
                    ScanCell(text, name, "email | " + name);
                continue;
            }
            if (entry.Type == 1 && entry.Name.StartsWith("__recip_version1.0_", StringComparison.Ordinal))
            {
                recipient++;
                foreach (CompoundFile.Entry prop in cf.Children(entry))
                {
                    if (prop.Type != 2 || PropTag(prop.Name) is not { } recipTag || recipTag.Type is not (0x1E or 0x1F)
                        || MapiSkip.Contains(recipTag.Id))
                        continue;
                    string value = recipTag.Type == 0x1F
                        ? Encoding.Unicode.GetString(cf.Read(prop)).TrimEnd('\0')
                        : Mail.Decode(cf.Read(prop), null).TrimEnd('\0');
                    if (value.Length < 3)
                        continue;
                    string propName = MapiNames.GetValueOrDefault(recipTag.Id) ?? $"property 0x{recipTag.Id:X4}";
                    ScanCell(value, propName, $"email | recipient {recipient} {propName}");
                }
                continue;
            }
            if (entry.Type == 1 && entry.Name.StartsWith("__attach_version1.0_", StringComparison.Ordinal))
                ScanMsgAttachment(cf, entry, t, depth);
        }
    }

    /// <summary>
    /// Scans one attachment storage: an embedded message is scanned in place, and attached file
    /// data becomes a member.
    /// </summary>
    private void ScanMsgAttachment(CompoundFile cf, CompoundFile.Entry att, MemberTally t, int depth)
    {
        List<CompoundFile.Entry> props = cf.Children(att).ToList();

        // Reads a string property, trying the UTF-16 stream before the 8-bit one, and returns null
        // when neither exists.
        string Prop(int id)
        {
            CompoundFile.Entry entry = props.FirstOrDefault(p => p.Name == $"__substg1.0_{id:X4}001F")
                                       ?? props.FirstOrDefault(p => p.Name == $"__substg1.0_{id:X4}001E");
            if (entry == null)
                return null;
            byte[] raw = cf.Read(entry);
            return (entry.Name.EndsWith("001F", StringComparison.Ordinal) ? Encoding.Unicode.GetString(raw) : Mail.Decode(raw, null))
                .TrimEnd('\0');
        }

        // The attachment name is the first of these three properties that exists, else
        // "attachment.bin".
        string name = Prop(0x3707) ?? Prop(0x3704) ?? Prop(0x3001) ?? "attachment.bin";
        CompoundFile.Entry embedded = props.FirstOrDefault(p => p.Name == "__substg1.0_3701000D" && p.Type == 1);
        if (embedded != null)
        {
            // Embedded messages stop at 4 levels inside this file, or at MaxDepth of members, and
            // are counted as too deep.
            if (depth >= 4 || _depth >= MaxDepth)
            {
                t.TooBig++;
                return;
            }
            Within("attached message " + name, () =>
            {
                ScanMsgStorage(cf, embedded, t, depth + 1);
                return 0;
            });
            t.Scanned++;
            _curSource = "email";
            return;
        }
        CompoundFile.Entry data = props.FirstOrDefault(p => p.Name == "__substg1.0_37010102");
        if (data == null)
            return;
        if (!MemberWanted(name))
        {
            t.OtherTypes++;
            return;
        }
        byte[] bytes = cf.Read(data);
        Member(t, "attachment " + name, name, () => new MemoryStream(bytes, false), bytes.Length);
        _curSource = "email";
    }

    /// <summary>
    /// Reads an Outlook data file message by message. Each message's locations start with its
    /// folder name, and messages that fail to load are counted through the callback. A file the
    /// reader rejects returns its error message as the summary.
    /// </summary>
    private string ScanPst(Func<Stream> open)
    {
        using Stream stream = open();
        PstReader pst;
        try
        {
            pst = new PstReader(stream);
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidDataException)
        {
            return "Outlook data file - " + ex.Message;
        }
        var tally = new MemberTally();
        int count = 0;
        int failed = 0;
        foreach (PstReader.Message message in pst.Messages(() => failed++, _cancel))
        {
            count++;
            string folder = pst.FolderName(message.ParentNid);
            if (string.IsNullOrEmpty(folder))
                folder = "folder";
            string rec = $"message {count}";
            string saved = _prefix;
            // The folder becomes part of the prefix for this message only; the finally block
            // restores it even if scanning throws.
            _prefix = saved + folder + Nest;
            try
            {
                _curSource = "email";
                foreach (var (id, _, value) in message.Props)
                {
                    if (MapiSkip.Contains(id))
                        continue;
                    string text = value switch
                    {
                        string s => s,
                        byte[] raw when id == 0x1013 => Mail.HtmlToText(Mail.Decode(raw, null)),
                        _ => null
                    };
                    if (text == null || text.Length < 3)
                        continue;
                    string name = MapiNames.GetValueOrDefault(id) ?? $"property 0x{id:X4}";
                    if (id is 0x7D or 0x1000 or 0x1013)
                        ScanTextBlock(text, rec + " | " + name);
                    else
                        ScanCell(text, name, rec + " | " + name);
                }
                foreach (var (fileName, bytes, isMessage) in message.Attachments)
                {
                    // Attached messages and attachments without data are counted as other types,
                    // not scanned.
                    if (isMessage || bytes == null)
                    {
                        tally.OtherTypes++;
                    }
                    else if (!MemberWanted(fileName))
                    {
                        tally.OtherTypes++;
                    }
                    else
                    {
                        Member(tally, rec + " attachment " + fileName, fileName, () => new MemoryStream(bytes, false), bytes.Length);
                        _curSource = "email";
                    }
                }
            }
            finally
            {
                _prefix = saved;
            }
        }
        Stat(_curFile).Records += count;
        return $"Outlook data file (version {pst.Version}): {count:N0} messages"
               + (failed > 0 ? $", {failed:N0} could not be read" : "")
               + Attachments(tally);
    }

    /// <summary>
    /// Entry point for one evidence file. It resets per-file state, scans the file under its
    /// display path, and returns the kind, the summary and the elapsed seconds rounded to 2 places.
    /// </summary>
    public (string, string, double) ScanFile(string path, string displayPath = null)
    {
        _curFile = displayPath ?? path;
        _fileLive = new HashSet<(string, string)>();
        _prefix = "";
        _depth = 0;
        _unpacked = 0;
        _memberLogs = 0;
        Stat(_curFile);
        var watch = Stopwatch.StartNew();
        long length = new FileInfo(path).Length;
        var (kind, summary) = ScanItem(Path.GetFileName(_curFile), () => OpenEvidence(path), length, () => path, true);
        return (kind, summary, Math.Round(watch.Elapsed.TotalSeconds, 2));
    }

    /// <summary>
    /// Compares the start of a byte span with an ASCII string character by character; a span
    /// shorter than the string never matches.
    /// </summary>
    private static bool Starts(ReadOnlySpan<byte> h, string ascii)
    {
        if (h.Length < ascii.Length)
            return false;
        for (int i = 0; i < ascii.Length; i++)
        {
            if (h[i] != ascii[i])
                return false;
        }
        return true;
    }

    /// <summary>
    /// Treats a header as text when it starts with a UTF-16 byte order mark or contains no zero
    /// byte.
    /// </summary>
    private static bool LooksLikeText(ReadOnlySpan<byte> h)
    {
        if (h.Length >= 2 && (h[0] == 0xFF && h[1] == 0xFE || h[0] == 0xFE && h[1] == 0xFF))
            return true;
        return h.IndexOf((byte)0) < 0;
    }

    /// <summary>
    /// Picks a reader for one item from its first 1024 bytes, then its extension, then its content.
    /// Signature checks come first, so a renamed file is still read by its real type. diskPath is
    /// called only by the readers that need a file on disk.
    /// </summary>
    private (string, string) ScanItem(string name, Func<Stream> open, long length, Func<string> diskPath, bool topLevel)
    {
        byte[] head = new byte[1024];
        int read;
        using (Stream s = open())
            read = s.ReadAtLeast(head, head.Length, false);
        ReadOnlySpan<byte> h = head.AsSpan(0, read);
        string ext = Path.GetExtension(name);

        if (read >= 16 && h.Slice(0, 16).SequenceEqual(SqlitePages.Magic))
            return ("SQLite", ScanSqlite(diskPath()));
        if (PstReader.IsPst(h))
            return ("Outlook data file", ScanPst(open));
        // The PDF marker counts anywhere in the first 1024 bytes, not only at the start.
        int pdfAt = h.IndexOf("%PDF-"u8);
        if (pdfAt >= 0 && pdfAt < 1024)
            return ("PDF", ScanPdf(open, length));
        if (Starts(h, "PK\u0003\u0004") || Starts(h, "PK\u0005\u0006"))
            return ScanZipFamily(name, open, length);
        if (read >= 8 && h.Slice(0, 8).SequenceEqual(CfbMagic))
            return ScanCompound(open, length);
        if (read >= 2 && h[0] == 0x1F && h[1] == 0x8B)
            return ("Gzip", ScanGzip(name, open));
        if (read >= 262 && Starts(h.Slice(257), "ustar"))
            return ("Tar archive", ScanTar(open));
        if (Starts(h, "{\\rtf"))
            return ("RTF", ScanRtf(open));
        // Top-level pictures are always read with OCR; pictures inside containers only when OCR is
        // on.
        if (IsImage(h, ext))
            return ("Image", topLevel || _opts.Ocr ? ScanImage(open, length) : "not read (OCR is off)");
        if (FileTypes.JsonlExt.Contains(ext))
            return ("JSONL", ScanJsonl(open));
        if (FileTypes.JsonExt.Contains(ext))
            return ("JSON", ScanJson(open, length));
        // A .db file that is not SQLite is carved from disk at top level; nested, its strings are
        // scanned from the stream, so no disk copy is made.
        if (FileTypes.SqliteExt.Contains(ext))
            return ("Binary (.db, not SQLite)", topLevel
                ? ScanUnknownBinary(diskPath())
                : ScanStrings(open, "carved", "not SQLite - raw strings only"));
        if (FileTypes.CsvExt.Contains(ext))
            return ("CSV", ScanCsv(open, ext));
        if (FileTypes.XmlExt.Contains(ext))
            return ("XML", ScanXml(open));
        if (FileTypes.ConfigExt.Contains(ext))
            return ("Config", ScanPlainText(open, true, true));
        // HTML files get no key=value pass; other plain types do.
        if (FileTypes.PlainExt.Contains(ext))
            return ("Text", ScanPlainText(open, !ext.StartsWith(".htm", StringComparison.OrdinalIgnoreCase), false));
        if (ext.Equals(".mbox", StringComparison.OrdinalIgnoreCase) || ext.Equals(".mbx", StringComparison.OrdinalIgnoreCase))
            return ("Mailbox", ScanMbox(open));
        if (ext.Equals(".eml", StringComparison.OrdinalIgnoreCase))
            return ("Email", ScanEml(open, length));
        if (FileTypes.EmailExt.Contains(ext) || FileTypes.LegacyOfficeExt.Contains(ext) || FileTypes.WordExt.Contains(ext)
            || FileTypes.ExcelExt.Contains(ext) || FileTypes.PowerPointExt.Contains(ext) || FileTypes.OpenDocExt.Contains(ext))
        {
            // A file with a document or mail extension that was not recognised above is read as
            // text when it looks like text, or as raw strings when it does not.
            if (!LooksLikeText(h))
                return ("Binary", ScanStrings(open, "strings", "not a readable Office file - raw strings only"));
            return ("Text", ScanPlainText(open, true, false));
        }
        if (FileTypes.PdfExt.Contains(ext))
            return ("Binary", ScanStrings(open, "strings", "not a PDF - raw strings only"));
        if (FileTypes.ArchiveExt.Contains(ext))
            return ("Binary", ScanStrings(open, "strings", "not a readable archive - raw strings only"));
        if (!LooksLikeText(h))
            return ("Binary (unknown type)", ScanStrings(open, "strings", "unknown type - raw strings only"));

        // For unknown text, the content decides: JSON-like openings, an mbox "From " line followed
        // by headers, email headers with a common field, and XML declarations are tried in that
        // order.
        string start = Encoding.UTF8.GetString(h).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (start.StartsWith('{') || start.StartsWith('['))
            return ("JSONL (assumed)", ScanJsonl(open));
        if (start.StartsWith("From ", StringComparison.Ordinal) && HeaderLine.IsMatch(start.Substring(start.IndexOf('\n') + 1)))
            return ("Mailbox", ScanMbox(open));
        if (HeaderLine.IsMatch(start)
            && Regex.IsMatch(start, "^(?:From|Received|Message-ID|Subject|Date):", RegexOptions.IgnoreCase | RegexOptions.Multiline))
            return ("Email", ScanEml(open, length));
        if (start.StartsWith("<?xml", StringComparison.Ordinal))
            return ("XML", ScanXml(open));
        return ("Text (assumed)", ScanPlainText(open, true, false));
    }

    /// <summary>
    /// Scans an archive member or attachment as a nested item. Depth, size and per-file unpack
    /// limits are checked first. The member is buffered once so readers can open it several times,
    /// and shared state is saved and restored around the scan.
    /// </summary>
    private (string, string) ScanMember(string label, string name, Func<Stream> openRaw, long declaredLength,
        Func<string, Func<Stream>> siblings = null)
    {
        _cancel.ThrowIfCancellationRequested();
        if (_depth >= MaxDepth)
            return ("skipped", "nested too deep");
        if (declaredLength > MaxMemberBytes)
            return ("skipped", "too large to unpack");
        if (_unpacked > MaxUnpackedPerFile)
            return ("skipped", "unpack limit for this evidence file reached");

        Buffered data;
        using (Stream raw = openRaw())
            data = Buffered.Read(raw, Math.Min(MaxMemberBytes, MaxUnpackedPerFile - _unpacked), _cancel);
        using (data)
        {
            _unpacked += data.Length;
            string prefix = _prefix;
            HashSet<(string, string)> fileLive = _fileLive;
            string carvedFor = _carvedFor;
            string source = _curSource;
            _prefix = prefix + label + Nest;
            _depth++;
            // Each member gets its own live set, and a cleared _carvedFor makes PrepLive start a
            // fresh carved set, so values from one member do not hide those of another.
            _fileLive = new HashSet<(string, string)>();
            _carvedFor = null;
            try
            {
                var result = ScanItem(name, data.Open, data.Length, () =>
                {
                    // A nested database is written to disk with any -wal or -journal sibling from
                    // the same container beside it, so ScanSqlite finds them as it does for
                    // evidence on disk.
                    string path = data.AsFile(name);
                    if (siblings != null)
                    {
                        foreach (string suffix in new[] { "-wal", "-journal" })
                        {
                            Func<Stream> openSibling = siblings(name + suffix);
                            if (openSibling == null)
                                continue;
                            using Stream sibling = openSibling();
                            using var copy = new FileStream(path + suffix, FileMode.Create);
                            sibling.CopyTo(copy);
                        }
                    }
                    return path;
                }, false);
                if (_memberLogs++ < MaxMemberLogLines)
                    Log?.Invoke($"      {prefix}{label}: {result.Item1} - {result.Item2}");
                return result;
            }
            finally
            {
                _depth--;
                _prefix = prefix;
                _fileLive = fileLive;
                _carvedFor = carvedFor;
                _curSource = source;
            }
        }
    }

    /// <summary>
    /// Scans a member and records the result in the tally. Cancellation is always passed on, and
    /// the listed read and format errors count as failed and are logged instead of stopping the
    /// scan.
    /// </summary>
    private void Member(MemberTally t, string label, string name, Func<Stream> open, long length,
        Func<string, Func<Stream>> siblings = null)
    {
        try
        {
            var (status, _) = ScanMember(label, name, open, length, siblings);
            if (status == "skipped")
                t.TooBig++;
            else
                t.Scanned++;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
                                       or NotSupportedException or FormatException or XmlException
                                       or ArgumentException or IndexOutOfRangeException)
        {
            t.Failed++;
            if (_memberLogs++ < MaxMemberLogLines)
                Log?.Invoke($"      {_prefix}{label}: not read - {ex.Message}");
        }
    }

    /// <summary>
    /// True when the name's file type is among the types chosen for this scan; OCR settings decide
    /// whether pictures count.
    /// </summary>
    private bool MemberWanted(string name) => FileTypes.IsSupported(name, _opts.FileTypes, _opts.Ocr);

    /// <summary>
    /// Opens a ZIP-based file and tells office documents apart by their known entries; a damaged
    /// archive is scanned as raw strings.
    /// </summary>
    private (string, string) ScanZipFamily(string name, Func<Stream> open, long length)
    {
        using Stream stream = open();
        ZipArchive zip;
        try
        {
            zip = new ZipArchive(stream, ZipArchiveMode.Read, false);
        }
        catch (InvalidDataException ex)
        {
            return ("Zip (damaged)", ScanStrings(open, "strings", "damaged zip (" + ex.Message + ") - raw strings only"));
        }
        using (zip)
        {
            bool Has(string entry) => zip.GetEntry(entry) != null;

            if (Has("word/document.xml"))
                return ("Word", ScanWord(zip));
            if (Has("xl/workbook.xml"))
                return ("Excel", ScanExcel(zip));
            if (Has("ppt/presentation.xml"))
                return ("PowerPoint", ScanPowerPoint(zip));
            if (Has("content.xml") && Has("META-INF/manifest.xml"))
                return ("OpenDocument", ScanOpenDocument(zip));
            return ("Zip archive", ScanZip(zip));
        }
    }

    /// <summary>
    /// Scans each file entry of a plain ZIP archive as a member, skipping folders, unwanted types,
    /// encrypted entries and entries over MaxMemberBytes.
    /// </summary>
    private string ScanZip(ZipArchive zip)
    {
        var tally = new MemberTally();
        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            _cancel.ThrowIfCancellationRequested();
            if (entry.FullName.EndsWith('/') || entry.Name.Length == 0)
                continue;
            if (!MemberWanted(entry.FullName))
                tally.OtherTypes++;
            else if (entry.IsEncrypted)
                tally.Encrypted++;
            else if (entry.Length > MaxMemberBytes)
                tally.TooBig++;
            else
                Member(tally, entry.FullName, entry.FullName, entry.Open, entry.Length, sibling =>
                {
                    // Lets a nested database find its -wal or -journal entry in the same archive;
                    // missing or encrypted siblings give null.
                    ZipArchiveEntry other = zip.GetEntry(sibling);
                    if (other == null || other.IsEncrypted)
                        return null;
                    return other.Open;
                });
        }
        return tally.Describe("files");
    }

    private string ScanTar(Func<Stream> open)
    {
        using Stream stream = open();
        return ScanTarStream(stream);
    }

    /// <summary>
    /// Walks tar entries in order, skipping folders and links. Each entry's stream is wrapped in
    /// NonClosing, so when ScanMember disposes what it opened, the entry stream stays open until
    /// its own using ends.
    /// </summary>
    private string ScanTarStream(Stream s)
    {
        var tally = new MemberTally();
        using var reader = TarReader.Open(s, new ReaderOptions { LeaveStreamOpen = true });
        while (reader.MoveToNextEntry())
        {
            TarEntry entry = reader.Entry;
            _cancel.ThrowIfCancellationRequested();
            if (entry.IsDirectory || !string.IsNullOrEmpty(entry.LinkTarget))
                continue;
            if (!MemberWanted(entry.Key))
            {
                tally.OtherTypes++;
                continue;
            }
            using Stream data = reader.OpenEntryStream();
            Member(tally, entry.Key, entry.Key, () => new NonClosing(data), entry.Size);
        }
        return tally.Describe("files");
    }

    /// <summary>
    /// Unpacks a gzip file as a single member named from the outer name: "x.tgz" gives "x.tar",
    /// "logs.json.gz" gives "logs.json", and other names get ".out" appended. The length is passed
    /// as -1, so only the buffering limit applies.
    /// </summary>
    private string ScanGzip(string name, Func<Stream> open)
    {
        string inner;
        if (name.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase))
        {
            inner = name.Substring(0, name.Length - 4) + ".tar";
        }
        else
        {
            string ext = Path.GetExtension(name).ToLowerInvariant();
            inner = ext is ".gz" or ".gzip" ? Path.GetFileNameWithoutExtension(name) : name + ".out";
        }
        var tally = new MemberTally();
        // A known file type that is switched off is reported instead of unpacked; a name whose
        // type is unknown is still unpacked.
        if (!MemberWanted(inner) && FileTypes.GroupOf(inner) != null)
            return "contains " + inner + " (a file type that is switched off)";
        Member(tally, inner, inner, () => new GZipStream(open(), CompressionMode.Decompress), -1);
        return tally.Failed > 0 ? "could not be unpacked" : tally.TooBig > 0 ? inner + " skipped (too large or nested too deep)" : "unpacked " + inner;
    }

    /// <summary>
    /// Runs a scan with a label added to the location prefix and restores the prefix afterwards,
    /// even when the scan throws.
    /// </summary>
    private T Within<T>(string label, Func<T> scan)
    {
        string saved = _prefix;
        _prefix = saved + label + Nest;
        try
        {
            return scan();
        }
        finally
        {
            _prefix = saved;
        }
    }

    /// <summary>
    /// Picks a text encoding from the first 64 KiB and rewinds, so the stream must be seekable.
    /// UTF-16 byte order marks win; zeros at bytes 1 and 3 with a non-zero byte 0 mean UTF-16LE
    /// without a mark (as in "ab" stored as 61 00 62 00); bytes that are not valid UTF-8 mean
    /// Latin-1.
    /// </summary>
    private static TextReader Reader(Stream s)
    {
        byte[] head = new byte[65536];
        int n = s.ReadAtLeast(head, head.Length, false);
        s.Seek(0, SeekOrigin.Begin);
        Encoding encoding = new UTF8Encoding(false);
        if (n >= 2 && head[0] == 0xFF && head[1] == 0xFE)
        {
            encoding = Encoding.Unicode;
        }
        else if (n >= 2 && head[0] == 0xFE && head[1] == 0xFF)
        {
            encoding = Encoding.BigEndianUnicode;
        }
        else if (n >= 4 && head[1] == 0 && head[3] == 0 && head[0] != 0)
        {
            encoding = Encoding.Unicode;
        }
        else
        {
            try
            {
                new UTF8Encoding(false, true).GetCharCount(head, 0, TrimPartialUtf8(head, n));
            }
            catch (DecoderFallbackException)
            {
                encoding = Encoding.Latin1;
            }
        }
        return new StreamReader(s, encoding, true, 65536);
    }

    /// <summary>
    /// Drops a multi-byte UTF-8 sequence cut off at the sample's end so it does not look invalid.
    /// If the sample ends E2 82, the loop steps back over 82 to E2, a lead byte, and both are
    /// dropped. Samples ending in ASCII keep their full length.
    /// </summary>
    private static int TrimPartialUtf8(byte[] b, int n)
    {
        int end = n;
        for (int back = 0; end > 0 && back < 4 && (b[end - 1] & 0xC0) == 0x80; end--, back++)
        {
        }
        return end > 0 && b[end - 1] >= 0xC0 ? end - 1 : n;
    }

    /// <summary>
    /// Scans a text file line by line. In config mode each whole line is matched as "key = value"
    /// (also commented-out or export lines); otherwise key=value pairs are looked for when
    /// keyValues is set. A value is field-checked only when no detector match covers it.
    /// </summary>
    private string ScanPlainText(Func<Stream> open, bool keyValues, bool config)
    {
        _curSource = "text";
        long lines = 0;
        var spans = new List<(int, int)>();
        using TextReader reader = Reader(open());
        foreach (var (lineNo, line, part) in BoundedLines(reader))
        {
            if (part <= 1)
                lines++;
            if (line.Length < 3)
                continue;
            string loc = part > 0 ? $"line {lineNo} (part {part})" : $"line {lineNo}";
            spans.Clear();
            Match cfg = config && part == 0 ? ConfigLine.Match(line) : null;
            string key = cfg != null && cfg.Success ? cfg.Groups[1].Value : "";
            ScanText(line, loc, key, null, true, null, spans);
            if (cfg != null && cfg.Success)
            {
                // Surrounding quotes are stripped, so API_KEY='abc' is checked as abc.
                string value = cfg.Groups[2].Value.Trim().Trim('"', '\'');
                int at = cfg.Groups[2].Index;
                if (!Overlaps(spans, at, at + cfg.Groups[2].Length))
                    CheckField(key, value, loc, 0);
            }
            else if (keyValues && part <= 0 && line.Length <= 100000)
            {
                foreach (Match m in KeyValue.Matches(line))
                {
                    string field = m.Groups[1].Value;
                    Detectors.FieldRule rule = Detectors.MatchField(field);
                    if (rule is null || rule.Id == "FIELD_NAME_GENERIC")
                        continue;
                    Group g = m.Groups[2].Success ? m.Groups[2] : m.Groups[3].Success ? m.Groups[3] : m.Groups[4];
                    if (!Overlaps(spans, g.Index, g.Index + g.Length))
                        CheckField(field, g.Value, loc, 0);
                }
            }
        }
        Stat(_curFile).Records += lines;
        return $"{lines:N0} lines";
    }

    /// <summary>
    /// True when [s, e) meets any span; touching ends such as [0,5) and [5,9) do not overlap.
    /// </summary>
    private static bool Overlaps(List<(int, int)> spans, int s, int e)
    {
        foreach (var (start, end) in spans)
        {
            if (s < end && start < e)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Scans printable strings from any stream in 8 MiB reads, carrying 4096 bytes between reads
    /// like CarveFile. Source "carved" turns on the seen set and live filtering; other sources
    /// record what they find as live.
    /// </summary>
    private string ScanStrings(Func<Stream> open, string source, string what)
    {
        _curSource = source;
        int before = FoundCount;
        using Stream stream = open();
        byte[] buf = new byte[8392704];
        int carry = 0;
        long offset = 0;
        HashSet<(string, string)> seen = source == "carved" ? new HashSet<(string, string)>() : null;
        if (seen != null)
            PrepLive();
        int read;
        do
        {
            read = stream.ReadAtLeast(buf.AsSpan(carry, 8388608), 8388608, false);
            if (read == 0)
                break;
            int filled = carry + read;
            foreach (var (at, text) in TextTools.CarveStrings(buf, 0, filled))
            {
                // A string lying wholly inside the carried bytes was already scanned in the
                // previous read, so it is only scanned on the first read.
                if (at + text.Length > carry || offset <= 0)
                    ScanText(source == "carved" ? TextTools.PrepCarved(text) : text, $"offset {offset - carry + at}", "", source,
                        source != "carved", seen);
            }
            offset += read;
            carry = Math.Min(4096, filled);
            Buffer.BlockCopy(buf, filled - carry, buf, 0, carry);
        } while (read >= 8388608);
        return $"{what} ({FoundCount - before:N0} values)";
    }

    /// <summary>
    /// Scans delimited text. The separator comes from the extension or, for other files, from the
    /// first line. The first record becomes the header when it looks like one, and each cell is
    /// scanned under its column name.
    /// </summary>
    private string ScanCsv(Func<Stream> open, string ext)
    {
        _curSource = "csv";
        char delim;
        if (ext.Equals(".tsv", StringComparison.OrdinalIgnoreCase) || ext.Equals(".tab", StringComparison.OrdinalIgnoreCase))
        {
            delim = '\t';
        }
        else if (ext.Equals(".psv", StringComparison.OrdinalIgnoreCase))
        {
            delim = '|';
        }
        else
        {
            string sample;
            using (TextReader sampleReader = Reader(open()))
                sample = ReadSample(sampleReader);
            delim = SniffDelimiter(sample);
        }

        using TextReader reader = Reader(open());
        string[] header = null;
        long records = 0;
        long rows = 0;
        int columns = 0;
        foreach (List<string> rec in CsvRecords(reader, delim))
        {
            _cancel.ThrowIfCancellationRequested();
            records++;
            columns = Math.Max(columns, rec.Count);
            if (records == 1 && LooksLikeHeader(rec))
            {
                header = rec.Select(c => c.Trim()).ToArray();
                foreach (string name in header)
                    ScanText(name, "row 1 (header)");
                continue;
            }
            if (_opts.MaxRows > 0 && rows >= _opts.MaxRows)
                break;
            rows++;
            for (int i = 0; i < rec.Count; i++)
            {
                string value = rec[i];
                if (value.Length == 0)
                    continue;
                string column = header != null && i < header.Length && header[i].Length > 0 ? header[i] : $"column {i + 1}";
                // The row label counts physical records, header included, so it matches the row a
                // spreadsheet program would show.
                ScanCell(value, column, $"row {records} | {column}");
            }
        }
        Stat(_curFile).Records += rows;
        string separator = delim == '\t' ? "tab" : delim.ToString();
        return $"{rows:N0} rows, {columns} columns (separator {separator}{(header == null ? ", no header row" : "")})";
    }

    /// <summary>
    /// Returns the first line of up to 64 KiB of text; a text starting with a newline is returned
    /// whole.
    /// </summary>
    private static string ReadSample(TextReader r)
    {
        char[] buf = new char[65536];
        int n = r.ReadBlock(buf, 0, buf.Length);
        string text = new string(buf, 0, n);
        int newline = text.IndexOf('\n');
        return newline <= 0 ? text : text.Substring(0, newline);
    }

    /// <summary>
    /// Picks the separator that occurs most often outside double quotes in the first line; ties
    /// keep the earlier candidate, so a line with none gives a comma. "a;b;c,d" has two semicolons
    /// and one comma, giving ';'.
    /// </summary>
    private static char SniffDelimiter(string firstLine)
    {
        char best = ',';
        int bestCount = 0;
        foreach (char candidate in new[] { ',', ';', '\t', '|' })
        {
            int count = 0;
            bool inQuotes = false;
            foreach (char ch in firstLine)
            {
                if (ch == '"')
                    inQuotes = !inQuotes;
                else if (ch == candidate && !inQuotes)
                    count++;
            }
            if (count > bestCount)
            {
                bestCount = count;
                best = candidate;
            }
        }
        return best;
    }

    /// <summary>
    /// A record looks like a header when every cell is a short label: 1 to 64 characters with a
    /// letter, no '@' or "://", no five digits in a row, fewer than six digits and not a number.
    /// ["id", "email"] passes; ["1", "x@y"] does not.
    /// </summary>
    private static bool LooksLikeHeader(List<string> rec)
    {
        if (rec.Count == 0)
            return false;
        foreach (string cell in rec)
        {
            string v = cell.Trim();
            if (v.Length == 0 || v.Length > 64 || v.Contains('@') || !HasLetter.IsMatch(v))
                return false;
            if (FiveDigits.IsMatch(v) || v.Count(char.IsAsciiDigit) >= 6 || v.Contains("://", StringComparison.Ordinal))
                return false;
            if (double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Splits delimited text into records, reading quoted fields with doubled quotes as a literal
    /// quote and line breaks inside quotes as text. A quote opens a field only at its start. Blank
    /// lines yield nothing, and each record is a new list.
    /// </summary>
    private static IEnumerable<List<string>> CsvRecords(TextReader r, char delim)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        char[] buf = new char[65536];
        bool pendingQuote = false;
        int n;
        while ((n = r.Read(buf, 0, buf.Length)) > 0)
        {
            for (int i = 0; i < n; i++)
            {
                char ch = buf[i];
                if (quoted)
                {
                    // After a quote inside a quoted field, a second quote is a literal quote; any
                    // other character ends the quoted part and is then read normally.
                    if (pendingQuote)
                    {
                        pendingQuote = false;
                        if (ch == '"')
                        {
                            sb.Append('"');
                            continue;
                        }
                        quoted = false;
                    }
                    else
                    {
                        if (ch == '"')
                        {
                            pendingQuote = true;
                            continue;
                        }
                        sb.Append(ch);
                        // A quoted field over 4,000,000 characters leaves quoted mode, so an
                        // unmatched quote cannot swallow the rest of the file as one field.
                        if (sb.Length > 4000000)
                            quoted = false;
                        continue;
                    }
                }
                if (ch == '"' && sb.Length == 0)
                {
                    quoted = true;
                }
                else if (ch == delim)
                {
                    fields.Add(sb.ToString());
                    sb.Clear();
                }
                else if (ch is '\n' or '\r')
                {
                    if (fields.Count > 0 || sb.Length > 0)
                    {
                        fields.Add(sb.ToString());
                        sb.Clear();
                        yield return fields;
                        fields = new List<string>();
                    }
                }
                else
                {
                    sb.Append(ch);
                }
            }
        }
        if (fields.Count > 0 || sb.Length > 0)
        {
            fields.Add(sb.ToString());
            yield return fields;
        }
    }

    /// <summary>
    /// Settings for untrusted XML: DTDs are ignored, no external resources are resolved, entity
    /// expansion is capped at 1024 characters, and invalid characters are read instead of rejected.
    /// </summary>
    private static XmlReaderSettings XmlSettings() => new XmlReaderSettings
    {
        DtdProcessing = DtdProcessing.Ignore,
        XmlResolver = null,
        IgnoreWhitespace = true,
        IgnoreProcessingInstructions = true,
        CheckCharacters = false,
        MaxCharactersFromEntities = 1024,
        CloseInput = true
    };

    /// <summary>
    /// Streams an XML file, giving each element a path such as "$.config[1].add[2]" from its place
    /// among same-named siblings. Attributes and text are scanned as cells. On malformed XML, the
    /// text from the failing line on is scanned instead.
    /// </summary>
    private string ScanXml(Func<Stream> open)
    {
        _curSource = "xml";
        long elements = 0;
        var stack = new List<(string Name, string Location, Dictionary<string, int> Counts)>();
        var rootCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var attrs = new List<(string Name, string Value)>();
        try
        {
            using Stream stream = open();
            using XmlReader xml = XmlReader.Create(stream, XmlSettings());
            var info = (IXmlLineInfo)xml;
            while (xml.Read())
            {
                switch (xml.NodeType)
                {
                    case XmlNodeType.Element:
                    {
                        if ((++elements & 1023) == 0)
                            _cancel.ThrowIfCancellationRequested();
                        string name = xml.LocalName;
                        Dictionary<string, int> counts = stack.Count > 0 ? stack[^1].Counts : rootCounts;
                        int index = counts[name] = counts.GetValueOrDefault(name) + 1;
                        string path = (stack.Count > 0 ? stack[^1].Location : "$") + $".{name}[{index}]";
                        int line = info.LineNumber;
                        if (xml.HasAttributes)
                        {
                            attrs.Clear();
                            while (xml.MoveToNextAttribute())
                            {
                                if (xml.Prefix != "xmlns" && xml.LocalName != "xmlns")
                                    attrs.Add((xml.LocalName, xml.Value));
                            }
                            xml.MoveToElement();
                            // A "key" or "name" attribute names the field for a "value" attribute,
                            // so <add key="ApiKey" value="…"/> is checked as field ApiKey.
                            // Identifier attributes get an empty field name.
                            string keyName = attrs.FirstOrDefault(a => a.Name is "key" or "name" or "Key" or "Name").Value;
                            foreach (var (attr, value) in attrs)
                            {
                                if (value.Length == 0)
                                    continue;
                                string field = attr is "value" or "Value" && !string.IsNullOrEmpty(keyName) ? keyName
                                    : attr is "name" or "Name" or "type" or "Type" or "key" or "Key" or "id" or "Id" ? ""
                                    : attr;
                                ScanCell(value, field, $"{path}.@{attr} (line {line})");
                            }
                        }
                        if (!xml.IsEmptyElement)
                            stack.Add((name, path, new Dictionary<string, int>(StringComparer.Ordinal)));
                        break;
                    }
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    {
                        string text = xml.Value;
                        if (text.Trim().Length == 0)
                            break;
                        string field = stack.Count > 0 ? stack[^1].Name : "";
                        // Text is placed under its parent's path plus the element name, so
                        // <a><b>x</b></a> gives "$.a[1].b".
                        string parent = stack.Count > 1 ? stack[^2].Location : "$";
                        ScanCell(text, field, $"{parent}.{field} (line {info.LineNumber})");
                        break;
                    }
                    case XmlNodeType.Comment:
                        ScanText(xml.Value, (stack.Count > 0 ? stack[^1].Location : "$") + $" (comment) (line {info.LineNumber})");
                        break;
                    case XmlNodeType.EndElement:
                        if (stack.Count > 0)
                            stack.RemoveAt(stack.Count - 1);
                        break;
                }
            }
        }
        catch (XmlException ex)
        {
            // Lines before the error were covered by the XML pass; scanning restarts as text at
            // the line the error reports.
            int fromLine = Math.Max(1, ex.LineNumber);
            _curSource = "text";
            using TextReader reader = Reader(open());
            foreach (var (lineNo, line, _) in BoundedLines(reader))
            {
                if (lineNo >= fromLine)
                    ScanText(line, $"line {lineNo}");
            }
            Stat(_curFile).Records += elements;
            return $"{elements:N0} elements, then not valid XML at line {fromLine} ({ex.Message.Split('.')[0]}): the rest scanned as text";
        }
        Stat(_curFile).Records += elements;
        return $"{elements:N0} elements";
    }

    /// <summary>
    /// Converts RTF to plain text and scans it paragraph by paragraph; blank paragraphs are counted
    /// but not scanned.
    /// </summary>
    private string ScanRtf(Func<Stream> open)
    {
        _curSource = "strings";
        string rtf;
        using (var reader = new StreamReader(open(), Encoding.Latin1))
            rtf = reader.ReadToEnd();
        string text = OfficeText.RtfToText(rtf);
        _curSource = "word";
        int paragraphs = 0;
        foreach (string paragraph in text.Split('\n'))
        {
            paragraphs++;
            if (paragraph.Trim().Length >= 3)
                ScanText(paragraph, $"paragraph {paragraphs}");
        }
        Stat(_curFile).Records += paragraphs;
        return $"{paragraphs:N0} paragraphs";
    }

    /// <summary>
    /// Scans the paragraphs of one office XML part with the given dialect and returns how many
    /// there were, blank ones included.
    /// </summary>
    private int ScanParagraphs(Stream xml, OfficeText.Dialect d)
    {
        int count = 0;
        foreach (var (loc, text) in OfficeText.Paragraphs(xml, d, _cancel))
        {
            count++;
            if (text.Trim().Length >= 3)
                ScanText(text, loc);
        }
        return count;
    }

    /// <summary>
    /// Scans document property parts as XML under a "properties" label. Each part is buffered, up
    /// to 64 MiB, because ScanXml opens its stream a second time after an XML error, and a ZIP
    /// entry stream cannot be rewound.
    /// </summary>
    private void ScanProperties(ZipArchive zip, params string[] parts)
    {
        foreach (string part in parts)
        {
            ZipArchiveEntry entry = zip.GetEntry(part);
            if (entry == null)
                continue;
            string label = part.Contains("core") || part == "meta.xml" ? "properties" : Path.GetFileNameWithoutExtension(part) + " properties";
            Buffered buf;
            using (Stream s = entry.Open())
                buf = Buffered.Read(s, MaxImageBytes, _cancel);
            using (buf)
                Within(label, () => ScanXml(buf.Open));
        }
    }

    /// <summary>
    /// Reads the trailing number of a part name, "slide12.xml" giving 12 and no number giving 0, so
    /// parts sort as 9, 10, 11 and not as text.
    /// </summary>
    private static int PartNumber(string name) =>
        int.TryParse(Regex.Match(Path.GetFileNameWithoutExtension(name), @"\d+$").Value, out int n) ? n : 0;

    /// <summary>
    /// Scans a Word document's main text, then headers, footers, notes and comments, then
    /// properties, embedded files and, with OCR on, its pictures.
    /// </summary>
    private string ScanWord(ZipArchive zip)
    {
        _curSource = "word";
        int paragraphs = 0;
        using (Stream doc = zip.GetEntry("word/document.xml").Open())
            paragraphs += ScanParagraphs(doc, OfficeText.Word);
        List<ZipArchiveEntry> extras = zip.Entries
            .Where(e => Regex.IsMatch(e.FullName, @"^word/(header\d*|footer\d*|footnotes|endnotes|comments)\.xml$"))
            .OrderBy(e => e.FullName, StringComparer.Ordinal)
            .ToList();
        foreach (ZipArchiveEntry part in extras)
        {
            using Stream s = part.Open();
            paragraphs += Within(Path.GetFileNameWithoutExtension(part.Name), () => ScanParagraphs(s, OfficeText.Word));
        }
        ScanProperties(zip, "docProps/core.xml", "docProps/app.xml", "docProps/custom.xml");
        string embedded = ScanEmbedded(zip, "word/embeddings/", "embedded files") + (_opts.Ocr ? ScanEmbedded(zip, "word/media/", "pictures") : "");
        Stat(_curFile).Records += paragraphs;
        return $"{paragraphs:N0} paragraphs{(extras.Count > 0 ? " (headers, footers, notes and comments included)" : "")}{embedded}";
    }

    /// <summary>
    /// Scans slides and then speaker notes in slide-number order, then properties, embedded files
    /// and, with OCR on, pictures.
    /// </summary>
    private string ScanPowerPoint(ZipArchive zip)
    {
        _curSource = "powerpoint";
        List<ZipArchiveEntry> slides = zip.Entries
            .Where(e => Regex.IsMatch(e.FullName, @"^ppt/slides/slide\d+\.xml$"))
            .OrderBy(e => PartNumber(e.Name))
            .ToList();
        List<ZipArchiveEntry> notes = zip.Entries
            .Where(e => Regex.IsMatch(e.FullName, @"^ppt/notesSlides/notesSlide\d+\.xml$"))
            .OrderBy(e => PartNumber(e.Name))
            .ToList();
        int paragraphs = 0;
        foreach (ZipArchiveEntry slide in slides)
        {
            using Stream s = slide.Open();
            paragraphs += ScanParagraphs(s, OfficeText.DrawingSlide($"slide {PartNumber(slide.Name)}"));
        }
        foreach (ZipArchiveEntry note in notes)
        {
            using Stream s = note.Open();
            paragraphs += ScanParagraphs(s, OfficeText.DrawingSlide($"slide {PartNumber(note.Name)} notes"));
        }
        ScanProperties(zip, "docProps/core.xml", "docProps/app.xml", "docProps/custom.xml");
        string embedded = ScanEmbedded(zip, "ppt/embeddings/", "embedded files") + (_opts.Ocr ? ScanEmbedded(zip, "ppt/media/", "pictures") : "");
        Stat(_curFile).Records += paragraphs;
        return $"{slides.Count:N0} slides, {paragraphs:N0} paragraphs{(notes.Count > 0 ? ", speaker notes included" : "")}{embedded}";
    }

    /// <summary>
    /// Scans content.xml, then styles.xml (which holds headers and footers), then meta.xml
    /// properties.
    /// </summary>
    private string ScanOpenDocument(ZipArchive zip)
    {
        _curSource = "opendocument";
        int paragraphs = 0;
        using (Stream content = zip.GetEntry("content.xml").Open())
            paragraphs += ScanParagraphs(content, OfficeText.OpenDocument);
        ZipArchiveEntry styles = zip.GetEntry("styles.xml");
        if (styles != null)
        {
            using Stream s = styles.Open();
            paragraphs += Within("headers and footers", () => ScanParagraphs(s, OfficeText.OpenDocument));
        }
        ScanProperties(zip, "meta.xml");
        Stat(_curFile).Records += paragraphs;
        return $"{paragraphs:N0} paragraphs";
    }

    /// <summary>
    /// Scans files under one folder of an office package as members. Entries named .bin are always
    /// scanned and are named .doc, so ScanItem's extension rules treat them as legacy office files
    /// when no signature matches. Returns "" when nothing was scanned or failed.
    /// </summary>
    private string ScanEmbedded(ZipArchive zip, string folder, string what = "embedded files")
    {
        var tally = new MemberTally();
        foreach (ZipArchiveEntry entry in zip.Entries.Where(e => e.FullName.StartsWith(folder, StringComparison.Ordinal) && e.Name.Length > 0))
        {
            if (!MemberWanted(entry.Name) && !entry.Name.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
            {
                tally.OtherTypes++;
                continue;
            }
            string name = entry.Name.EndsWith(".bin", StringComparison.OrdinalIgnoreCase) ? Path.ChangeExtension(entry.Name, ".doc") : entry.Name;
            Member(tally, "embedded " + entry.Name, name, entry.Open, entry.Length);
        }
        if (tally.Scanned + tally.Failed <= 0)
            return "";
        return "; " + what + ": " + tally.Describe("files");
    }

    /// <summary>
    /// Recognises common picture formats by their first bytes; the short "BM" signature also needs
    /// the .bmp extension.
    /// </summary>
    private static bool IsImage(ReadOnlySpan<byte> h, string ext)
    {
        if (h.Length < 4)
            return false;
        return h[0] == 0xFF && h[1] == 0xD8 && h[2] == 0xFF
               || h[0] == 0x89 && Starts(h.Slice(1), "PNG")
               || Starts(h, "GIF8") || Starts(h, "II*\0") || Starts(h, "MM\0*")
               || Starts(h, "BM") && ext.Equals(".bmp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the text of a picture with OCR and scans it as a text block; missing OCR, pictures
    /// over 64 MiB and undecodable pictures are reported in the summary.
    /// </summary>
    private string ScanImage(Func<Stream> open, long length)
    {
        _curSource = "ocr";
        if (!Ocr.Available)
            return "not read: this PC has no Windows OCR language";
        if (length > MaxImageBytes)
            return "too large to read with OCR";
        string text = Ocr.Image(ReadAll(open, MaxImageBytes));
        if (text == null)
            return "not read: the picture couldn't be decoded";
        int lines = text.Split('\n').Count(l => l.Trim().Length > 0);
        if (lines == 0)
            return "OCR: no text in the picture";
        ScanTextBlock(text, "picture text (OCR)");
        Stat(_curFile).Records++;
        return $"OCR: {lines:N0} line(s) of text";
    }

    /// <summary>
    /// Scans a workbook: it maps relationship ids to part paths, lists the sheets with their hidden
    /// state, loads the shared strings, then scans each sheet, comments, properties, embedded files
    /// and, with OCR on, pictures.
    /// </summary>
    private string ScanExcel(ZipArchive zip)
    {
        _curSource = "excel";
        var targets = new Dictionary<string, string>(StringComparer.Ordinal);
        ZipArchiveEntry rels = zip.GetEntry("xl/_rels/workbook.xml.rels");
        if (rels != null)
        {
            using XmlReader relsXml = XmlReader.Create(rels.Open(), XmlSettings());
            while (relsXml.Read())
            {
                if (relsXml.NodeType != XmlNodeType.Element || relsXml.LocalName != "Relationship")
                    continue;
                string id = relsXml.GetAttribute("Id");
                if (id == null)
                    continue;
                string target = relsXml.GetAttribute("Target");
                if (target != null)
                    targets[id] = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;
            }
        }

        var sheets = new List<(string Name, string Part, bool Hidden)>();
        using (XmlReader bookXml = XmlReader.Create(zip.GetEntry("xl/workbook.xml").Open(), XmlSettings()))
        {
            while (bookXml.Read())
            {
                if (bookXml.NodeType != XmlNodeType.Element || bookXml.LocalName != "sheet")
                    continue;
                string sheetName = bookXml.GetAttribute("name") ?? $"Sheet{sheets.Count + 1}";
                string rid = bookXml.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                // A sheet without a resolvable relationship falls back to the numbered part name.
                string part = rid != null && targets.TryGetValue(rid, out string found) ? found : $"xl/worksheets/sheet{sheets.Count + 1}.xml";
                string state = bookXml.GetAttribute("state");
                sheets.Add((sheetName, part, state is "hidden" or "veryHidden"));
            }
        }

        var shared = new List<string>();
        ZipArchiveEntry sst = zip.GetEntry("xl/sharedStrings.xml");
        if (sst != null)
        {
            using XmlReader sstXml = XmlReader.Create(sst.Open(), XmlSettings());
            StringBuilder current = null;
            bool phonetic = false;
            while (sstXml.Read())
            {
                // Shared strings join all text runs of each entry but skip phonetic runs, whose
                // text is a reading aid.
                if (sstXml.NodeType == XmlNodeType.Element && sstXml.LocalName == "si")
                    current = new StringBuilder();
                else if (sstXml.NodeType == XmlNodeType.Element && sstXml.LocalName == "rPh")
                    phonetic = !sstXml.IsEmptyElement;
                else if (sstXml.NodeType == XmlNodeType.EndElement && sstXml.LocalName == "rPh")
                    phonetic = false;
                else if (sstXml.NodeType is XmlNodeType.Text or XmlNodeType.SignificantWhitespace && !phonetic)
                    current?.Append(sstXml.Value);
                else if (sstXml.NodeType == XmlNodeType.EndElement && sstXml.LocalName == "si")
                {
                    // An entry is added even when empty, so cell indexes into the list stay
                    // aligned.
                    shared.Add(current?.ToString() ?? "");
                    current = null;
                }
            }
        }

        long rows = 0;
        int hidden = 0;
        foreach (var (sheetName, part, isHidden) in sheets)
        {
            ZipArchiveEntry entry = zip.GetEntry(part);
            if (entry == null)
                continue;
            if (isHidden)
                hidden++;
            using Stream s = entry.Open();
            rows += ScanSheet(s, sheetName, shared);
            Stat(_curFile).Tables++;
        }
        foreach (ZipArchiveEntry entry in zip.Entries.Where(e =>
                     Regex.IsMatch(e.FullName, @"^xl/(comments\d*|threadedComments/threadedComment\d*)\.xml$")))
        {
            using Stream s = entry.Open();
            Within("comments", () => ScanParagraphs(s, OfficeText.ExcelComments));
        }
        ScanProperties(zip, "docProps/core.xml", "docProps/app.xml", "docProps/custom.xml");
        string embedded = ScanEmbedded(zip, "xl/embeddings/", "embedded files") + (_opts.Ocr ? ScanEmbedded(zip, "xl/media/", "pictures") : "");
        Stat(_curFile).Records += rows;
        return $"{sheets.Count} sheets{(hidden > 0 ? $" ({hidden} hidden, scanned too)" : "")}, {rows:N0} rows{embedded}";
    }

    /// <summary>
    /// Returns the letters of a cell reference: "AB12" gives "AB".
    /// </summary>
    private static string ColumnLetters(string cellRef)
    {
        int n = 0;
        while (n < cellRef.Length && char.IsAsciiLetter(cellRef[n]))
            n++;
        return cellRef.Substring(0, n);
    }

    /// <summary>
    /// Turns a whole number stored in exponent form back into its digits, "1.23456789012E+11"
    /// giving "123456789012", so detectors see the full number. Values of 1e17 or more, and
    /// fractions, are left as they are.
    /// </summary>
    private static string CellNumber(string v)
    {
        if (v.IndexOfAny(new[] { 'E', 'e' }) < 0)
            return v;
        if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && Math.Abs(d) < 1e17 && d == Math.Floor(d))
            return ((long)d).ToString(CultureInfo.InvariantCulture);
        return v;
    }

    /// <summary>
    /// Streams one sheet row by row and returns the number of data rows scanned. Cell values come
    /// from the shared strings, inline text or numbers; booleans and errors are dropped. The first
    /// non-empty row becomes the header when all its cells are text that looks like labels.
    /// </summary>
    private long ScanSheet(Stream s, string sheet, List<string> shared)
    {
        using XmlReader xml = XmlReader.Create(s, XmlSettings());
        Dictionary<string, string> header = null;
        bool firstRowSeen = false;
        var cells = new List<(string Column, string Value, bool IsText)>();
        string rowRef = null;
        string cellRef = null;
        string cellType = null;
        var value = new StringBuilder();
        bool inValue = false;
        long rows = 0;
        int rowCount = 0;
        while (xml.Read())
        {
            switch (xml.NodeType)
            {
                case XmlNodeType.Element:
                    if (xml.LocalName == "row")
                    {
                        // Rows without an "r" attribute are numbered from the rows closed so far.
                        rowRef = xml.GetAttribute("r") ?? (rowCount + 1).ToString(CultureInfo.InvariantCulture);
                        cells.Clear();
                        if (xml.IsEmptyElement)
                            rowRef = null;
                    }
                    else if (xml.LocalName == "c")
                    {
                        cellRef = xml.GetAttribute("r") ?? "";
                        cellType = xml.GetAttribute("t");
                        value.Clear();
                    }
                    else if (xml.LocalName is "v" or "t")
                    {
                        inValue = !xml.IsEmptyElement;
                    }
                    break;
                case XmlNodeType.Text:
                case XmlNodeType.SignificantWhitespace:
                    if (inValue)
                        value.Append(xml.Value);
                    break;
                case XmlNodeType.EndElement:
                    if (xml.LocalName is "v" or "t")
                    {
                        inValue = false;
                    }
                    else if (xml.LocalName == "c")
                    {
                        string cellText = value.ToString();
                        bool isText = cellType is "s" or "inlineStr" or "str";
                        if (cellType == "s")
                            cellText = int.TryParse(cellText, out int idx) && idx >= 0 && idx < shared.Count ? shared[idx] : "";
                        else if (cellType is null or "n")
                            cellText = CellNumber(cellText);
                        else if (cellType is "b" or "e")
                            cellText = "";
                        if (cellText.Length > 0)
                            cells.Add((ColumnLetters(cellRef ?? ""), cellText, isText));
                    }
                    else if (xml.LocalName == "row")
                    {
                        rowCount++;
                        if (rowRef == null || cells.Count == 0)
                            break;
                        if (!firstRowSeen)
                        {
                            firstRowSeen = true;
                            if (cells.All(c => c.IsText) && LooksLikeHeader(cells.Select(c => c.Value).ToList()))
                            {
                                // Header names are keyed by column letter, so later cells find
                                // their column name even when empty cells are missing.
                                header = cells.ToDictionary(c => c.Column, c => c.Value.Trim(), StringComparer.Ordinal);
                                foreach (var (column, text, _) in cells)
                                    ScanText(text, $"{sheet} | row {rowRef} | {column} (header)");
                                break;
                            }
                        }
                        if (_opts.MaxRows > 0 && rows >= _opts.MaxRows)
                            return rows;
                        rows++;
                        foreach (var (column, text, _) in cells)
                        {
                            string name = header != null && header.TryGetValue(column, out string h) ? h : null;
                            ScanCell(text, name ?? column, $"{sheet} | row {rowRef} | {column}{(name == null ? "" : " " + name)}");
                        }
                        if ((rows & 255) == 0)
                            _cancel.ThrowIfCancellationRequested();
                    }
                    break;
            }
        }
        return rows;
    }

    /// <summary>
    /// Learned names with their kind and how many times each was seen, for reporting after the
    /// scan.
    /// </summary>
    public IReadOnlyList<(string, string, int)> LearnedNames =>
        _learned.Select(kv => (kv.Key, kv.Value.Kind, kv.Value.Count)).ToList();

    /// <summary>
    /// True when the field name matches a name rule, generic or specific.
    /// </summary>
    private static bool IsNameField(string field) =>
        Detectors.MatchField(field)?.Id is "FIELD_NAME" or "FIELD_NAME_GENERIC";

    /// <summary>
    /// Learns first names and surnames from name-field values. Values over 80 characters or holding
    /// digits or '@' are ignored. A first-name key learns every word; a surname key learns the last
    /// word; "Doe, Jane" learns "Doe" as surname and "Jane" as first; "Jane Doe" learns the same; a
    /// single word learns nothing.
    /// </summary>
    private void LearnName(string key, string value)
    {
        string norm = Detectors.NormaliseKey(key);
        if (value.Length > 80 || value.Any(char.IsDigit) || value.Contains('@'))
            return;
        if (FirstKey.IsMatch(norm))
        {
            foreach (string word in value.Split(Spaces, StringSplitOptions.RemoveEmptyEntries))
                Learned(word, "first");
            return;
        }
        string[] words = value.Split(Spaces, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return;
        if (SurnameKey.IsMatch(norm))
        {
            Learned(words[words.Length - 1], "surname");
            return;
        }
        int comma = value.IndexOf(',');
        if (comma > 0)
        {
            string[] before = value.Substring(0, comma).Split(Spaces, StringSplitOptions.RemoveEmptyEntries);
            string[] after = value.Substring(comma + 1).Split(Spaces, StringSplitOptions.RemoveEmptyEntries);
            if (before.Length != 0 && after.Length != 0)
            {
                Learned(before[before.Length - 1], "surname");
                Learned(after[0], "first");
            }
            return;
        }
        if (words.Length < 2)
            return;
        Learned(words[0], "first");
        Learned(words[words.Length - 1], "surname");
    }

    /// <summary>
    /// Cleans a word and records it; NameStore.Clean returning null rejects the word. The name also
    /// goes into the options' name list, so NameFinder can match it in text scanned later in the
    /// run.
    /// </summary>
    private void Learned(string word, string kind)
    {
        string clean = NameStore.Clean(word);
        if (clean == null)
            return;
        _learned[clean] = _learned.TryGetValue(clean, out var seen)
            ? (NameKind.Merge(seen.Kind, kind), seen.Count + 1)
            : (kind, 1);
        _opts.Names?.Add(clean, kind);
    }

    /// <summary>
    /// Reads a PDF's text, form fields, document properties, metadata, links and attachments. Files
    /// over 268,435,456 bytes (256 MiB), or ones the reader cannot parse, are scanned as raw
    /// strings; cancellation and out-of-memory are passed on instead.
    /// </summary>
    private string ScanPdf(Func<Stream> open, long length)
    {
        _curSource = "pdf";
        if (length > 268435456L)
            return ScanStrings(open, "strings", "PDF too large to read - raw strings only");
        byte[] bytes;
        PdfContent pdf;
        try
        {
            pdf = PdfText.Read(bytes = ReadAll(open, 268435456L), _cancel);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            return ScanStrings(open, "strings", "PDF could not be read (" + ex.GetType().Name + ") - raw strings only");
        }
        _curSource = "pdf";

        // An encrypted PDF's text layer is not read; with OCR available, up to the first 300 pages
        // are read as pictures.
        if (pdf.Encrypted)
        {
            if (!_opts.Ocr || !Ocr.Available)
                return "encrypted PDF - its text can't be read without decrypting it"
                       + (_opts.Ocr ? " (this PC has no Windows OCR language)" : "; tick OCR to read its pages as pictures");
            int pageCount = Ocr.PdfPageCount(bytes);
            if (pageCount == 0)
                return "encrypted PDF with an open password - not read";
            int readPages = OcrPages(bytes, Enumerable.Range(1, Math.Min(pageCount, MaxOcrPages)));
            Stat(_curFile).Records += pageCount;
            return $"encrypted PDF: {readPages:N0} of {pageCount:N0} page(s) read with OCR"
                   + (pageCount > MaxOcrPages ? $" (the first {MaxOcrPages})" : "");
        }

        long chars = 0;
        int empty = 0;
        for (int i = 0; i < pdf.Pages.Count; i++)
        {
            string page = pdf.Pages[i];
            chars += page.Length;
            if (page.Trim().Length == 0)
                empty++;
            else
                ScanTextBlock(page, $"page {i + 1}");
        }
        int ocrRead = 0;
        if (empty > 0 && _opts.Ocr && Ocr.Available)
            ocrRead = OcrPages(bytes, Enumerable.Range(1, pdf.Pages.Count).Where(n => pdf.Pages[n - 1].Trim().Length == 0).Take(MaxOcrPages));
        _curSource = "pdf";

        foreach (var (name, value) in pdf.Fields)
            ScanCell(value, name, "form fields | " + name);
        foreach (var (name, value) in pdf.Info)
        {
            if (value.Length >= 3)
                ScanCell(value, name, "properties | " + name);
        }
        foreach (string xmp in pdf.Metadata.Distinct(StringComparer.Ordinal))
            ScanText(XmpNoise.Replace(xmp, " "), "metadata");
        foreach (string link in pdf.Links.Distinct(StringComparer.Ordinal))
            ScanText(link, "link");

        var tally = new MemberTally();
        foreach (var (fileName, data) in pdf.Attachments)
        {
            if (!MemberWanted(fileName))
            {
                tally.OtherTypes++;
                continue;
            }
            Member(tally, "attachment " + fileName, fileName, () => new MemoryStream(data, false), data.Length);
            _curSource = "pdf";
        }

        Stat(_curFile).Records += pdf.Pages.Count;
        var parts = new List<string> { $"{pdf.Pages.Count:N0} pages, {chars:N0} characters of text" };
        if (ocrRead > 0)
            parts.Add($"{ocrRead:N0} scanned page(s) read with OCR");
        else if (pdf.Pages.Count > 0 && empty == pdf.Pages.Count)
            parts.Add(_opts.Ocr ? "no text layer, and OCR found no text" : "no text layer (a scanned image? tick OCR to read it)");
        else if (empty > 0)
            parts.Add($"{empty:N0} pages without text");
        if (pdf.Fields.Count > 0)
            parts.Add($"{pdf.Fields.Count:N0} form fields");
        if (pdf.UnreadableFonts > 0)
            parts.Add($"{pdf.UnreadableFonts:N0} fonts without a text map (their text is skipped)");
        if (pdf.Attachments.Count > 0)
            parts.Add(tally.Describe("embedded files"));
        return string.Join("; ", parts);
    }

    /// <summary>
    /// Scans OCR text for the given PDF pages and returns how many pages had text.
    /// </summary>
    private int OcrPages(byte[] pdf, IEnumerable<int> pages)
    {
        int read = 0;
        foreach (var (page, text) in Ocr.PdfPages(pdf, pages, _cancel))
        {
            if (text.Trim().Length == 0)
                continue;
            read++;
            _curSource = "ocr";
            ScanTextBlock(text, $"page {page} (OCR)");
        }
        _curSource = "pdf";
        return read;
    }

    public PersonResult PersonResult { get; private set; }

    /// <summary>
    /// Matches every pattern of every person term against a text and stores the hits under the
    /// text's record. A record remembers which patterns of each term it has seen, so
    /// ApplyPersonFilter can later require all of a term's patterns in one record.
    /// </summary>
    private void MatchPerson(string text, string location, string source)
    {
        PersonQuery query = _opts.Person;
        List<(int Term, int Pattern, Match Match)> hits = null;
        for (int t = 0; t < query.Terms.Count; t++)
        {
            PersonTerm term = query.Terms[t];
            for (int p = 0; p < term.Patterns.Length; p++)
            {
                try
                {
                    for (Match m = term.Patterns[p].Match(text); m.Success; m = m.NextMatch())
                        (hits ??= new List<(int Term, int Pattern, Match Match)>()).Add((t, p, m));
                }
                catch (RegexMatchTimeoutException)
                {
                }
            }
        }
        if (hits == null)
            return;

        string loc = _prefix + location;
        (string, string) key = (_curFile, RecordKey(loc));
        if (!_personRecords.TryGetValue(key, out PersonRecord record))
        {
            // Once 2,000,000 records are tracked, matches in new records are dropped and the
            // result is marked capped.
            if (_personRecords.Count >= MaxPersonRecords)
            {
                _personCapped = true;
                return;
            }
            _personRecords[key] = record = new PersonRecord { Seen = new ulong[query.Terms.Count] };
        }

        List<string> values = hits.Select(h => h.Match.Value).Distinct(StringComparer.Ordinal).ToList();
        foreach (var (termIndex, patternIndex, match) in hits)
        {
            // One bit per pattern index; patterns past 63 all set bit 63.
            record.Seen[termIndex] |= 1UL << Math.Min(patternIndex, 63);
            // A name inside an email address still counts toward the record's match, but is not
            // listed as a hit of its own.
            if (query.Terms[termIndex].Kind == "Name" && InsideEmail(text, match.Index, match.Index + match.Length))
                continue;
            // Each record lists at most 25 hits, and the scan at most 500,000; hits past the
            // scan-wide cap mark the result capped.
            if (record.Hits.Count >= MaxHitsPerRecord || _personHits >= MaxPersonHits)
            {
                _personCapped |= _personHits >= MaxPersonHits;
                continue;
            }
            _personHits++;
            record.Hits.Add(new PersonHit
            {
                File = _curFile, Location = loc, Record = key.Item2, Term = termIndex, Value = match.Value, Source = source,
                Context = Context(text, match.Index, match.Index + match.Length, match.Value, values, PersonDetector)
            });
        }
    }

    private static bool InsideEmail(string text, int s, int e)
    {
        int start = s;
        while (start > 0 && !char.IsWhiteSpace(text[start - 1]) && text[start - 1] is not ('"' or '\'' or '(' or ',' or ';' or '<'))
            start--;
        int end = e;
        while (end < text.Length && !char.IsWhiteSpace(text[end]) && text[end] is not ('"' or '\'' or ')' or ',' or ';' or '>'))
            end++;
        return text.AsSpan(start, end - start).Contains('@');
    }

    /// <summary>
    /// Runs once after scanning when a person query is set. It keeps only findings in records where
    /// some term matched in full, adds the person hits of those terms, masks person matches in kept
    /// contexts unless revealing, and rebuilds the unlisted counts and file statistics.
    /// </summary>
    public void ApplyPersonFilter()
    {
        PersonQuery query = _opts.Person;
        if (query == null || PersonResult != null)
            return;
        // Secrets are linked first, while findings that are about to be removed can still connect
        // usernames and credentials.
        LinkSecrets();
        var result = new PersonResult { Query = query, HitsCapped = _personCapped, Approximate = Truncated };
        var matched = new Dictionary<(string, string), SortedSet<int>>();
        foreach (var (key, record) in _personRecords)
        {
            var terms = new SortedSet<int>();
            for (int i = 0; i < query.Terms.Count; i++)
            {
                // A term matches a record only when all its required pattern bits were seen there:
                // with Full 0b11 and Seen 0b01 it does not match.
                if ((record.Seen[i] & query.Terms[i].Full) == query.Terms[i].Full)
                    terms.Add(i);
            }
            if (terms.Count == 0)
                continue;
            matched[key] = terms;
            result.Records.Add((key.Item1, key.Item2, terms));
        }

        var personFindings = new List<Finding>();
        foreach (var (key, record) in _personRecords)
        {
            if (!matched.TryGetValue(key, out SortedSet<int> terms))
                continue;
            foreach (PersonHit hit in record.Hits)
            {
                if (!terms.Contains(hit.Term))
                    continue;
                PersonTerm term = query.Terms[hit.Term];
                personFindings.Add(new Finding
                {
                    File = hit.File, Source = hit.Source, Location = hit.Location, Field = "", Detector = PersonDetector,
                    Label = PersonLabel, Category = "PII", Severity = 3, Value = hit.Value, Note = term.Kind, Context = hit.Context
                });
            }
        }

        // Locations already carry the container prefix from Add, and person records were keyed by
        // prefix plus location, so both sides use the same record keys.
        Findings.RemoveAll(f => !matched.ContainsKey((f.File, RecordKey(f.Location))));
        if (!_opts.Reveal)
        {
            foreach (Finding finding in Findings)
            {
                foreach (PersonTerm term in query.Terms)
                {
                    foreach (Regex pattern in term.Patterns)
                    {
                        try
                        {
                            finding.Context = pattern.Replace(finding.Context, m => TextTools.Mask(m.Value, _opts.Mask));
                        }
                        catch (RegexMatchTimeoutException)
                        {
                        }
                    }
                }
            }
        }
        // Person findings go in directly, so MaxFindings does not apply to them.
        Findings.AddRange(personFindings);

        foreach (var key in Unlisted.Keys.ToList())
        {
            // An unlisted value is kept when one of its up to three stored locations is in a
            // matched record.
            if (!Unlisted[key].Locations.Any(l => matched.ContainsKey((key.Item1, RecordKey(l)))))
                Unlisted.Remove(key);
        }
        UnlistedCount = Unlisted.Values.Sum(u => u.Count);
        foreach (FileStats stats in Stats.Values)
        {
            stats.NotListed = 0;
            stats.Findings = 0;
        }
        foreach (Finding finding in Findings)
            Stat(finding.File).Findings++;
        foreach (UnlistedValue unlisted in Unlisted.Values)
        {
            FileStats stats = Stat(unlisted.File);
            stats.Findings += unlisted.Count;
            stats.NotListed += unlisted.Count;
        }
        _personRecords.Clear();
        PersonResult = result;
    }

    /// <summary>
    /// Two letters in a row; used only to screen values of generic name fields.
    /// </summary>
    private static readonly Regex TwoLetters = new Regex("[A-Za-z]{2,}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Allows deep nesting when parsing; WalkJson separately stops walking past 60 levels.
    /// </summary>
    private static readonly JsonDocumentOptions JsonOpts = new JsonDocumentOptions { MaxDepth = 1000 };

    /// <summary>
    /// Readable names for the mail properties used in locations and as field names; other ids are
    /// shown in hex.
    /// </summary>
    private static readonly Dictionary<int, string> MapiNames = new Dictionary<int, string>
    {
        [0x0037] = "Subject",
        [0x1000] = "Body",
        [0x1013] = "Body (html)",
        [0x007D] = "Internet headers",
        [0x0C1A] = "Sender name",
        [0x0C1F] = "Sender email",
        [0x5D01] = "Sender SMTP email",
        [0x0042] = "Sent representing name",
        [0x0065] = "Sent representing email",
        [0x5D02] = "Sent representing SMTP email",
        [0x0E04] = "To",
        [0x0E03] = "Cc",
        [0x0E02] = "Bcc",
        [0x3001] = "Display name",
        [0x3003] = "Email address",
        [0x39FE] = "SMTP email",
        [0x1035] = "Message ID",
        [0x3FFA] = "Last modifier name",
        [0x0075] = "Received by email",
        [0x0040] = "Received by name",
        [0x3A08] = "Business phone",
        [0x3A1C] = "Mobile phone",
        [0x3A09] = "Home phone",
        [0x3A16] = "Company name",
        [0x3A17] = "Title",
    };

    /// <summary>
    /// Property ids never scanned, in mail message files or data files.
    /// </summary>
    private static readonly HashSet<int> MapiSkip = new HashSet<int>
    {
        0x0E1D, 0x0070, 0x3707, 0x3704, 0x370E, 0x3712, 0x0E28, 0x0E29, 0x0071, 0x1009
    };

    private static readonly byte[] CfbMagic = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

    /// <summary>
    /// One or more "Name: value" lines at the start of a text, used to recognise unnamed emails and
    /// mailboxes.
    /// </summary>
    private static readonly Regex HeaderLine = new Regex(@"\A(?:[A-Za-z][A-Za-z0-9-]{1,40}:[ \t][^\r\n]*\r?\n)+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex KeyValue = new Regex(
        @"(?<![\w.\-$@])([A-Za-z_][\w.\-]{0,39})\s*(?:=|:(?!//))\s*(?:""([^""\r\n]{1,300})""|'([^'\r\n]{1,300})'|([^\s,;&""'<>]{1,300}))",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a whole config line, allowing a leading comment mark and "export": "# export API_KEY
    /// = 'x'" gives key API_KEY and value 'x'.
    /// </summary>
    private static readonly Regex ConfigLine = new Regex(@"^\s*(?:[#;]|//)?\s*(?:export\s+)?([A-Za-z_][\w.\-]{0,79})\s*[:=]\s*(.*?)\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex HasLetter = new Regex("[A-Za-z]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex FiveDigits = new Regex("[0-9]{5}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches normalised keys ending in a first-name word, with optional prefixes such as
    /// "billing_first_name".
    /// </summary>
    private static readonly Regex FirstKey = new Regex(@"\A(?:[a-z0-9]+_)*(?:first_?name|given_?name|fname|forename|christian_?name)\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex SurnameKey = new Regex(@"\A(?:[a-z0-9]+_)*(?:last_?name|surname|family_?name|lname|maiden_?name)\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly char[] Spaces = { ' ', '\t', '\u00A0' };

    /// <summary>
    /// Strips identifiers, namespace declarations, packet markers and rdf:about values from XMP
    /// metadata.
    /// </summary>
    private static readonly Regex XmpNoise = new Regex(
        @"(?:uuid|xmp\.(?:did|iid|id)|adobe:docid:\w+):[0-9A-Za-z\-]+|xmlns:[\w.\-]+\s*=\s*""[^""]*""|<\?xpacket[^>]*\?>|rdf:about=""[^""]*""",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The username hits and secrets found in one record; Users holds Finding or UnlistedValue
    /// objects.
    /// </summary>
    private sealed class RecordHits
    {
        public List<object> Users = new List<object>();
        public List<(string Label, string Value)> Secrets = new List<(string Label, string Value)>();
    }

    /// <summary>
    /// A detector match waiting for overlap removal; Priority is the detector's index, lower
    /// winning.
    /// </summary>
    private readonly record struct Candidate(int Priority, int Start, int End, Detector Det, string Value, string Note);

    /// <summary>
    /// Holds one member's bytes so readers can open it as often as needed: in memory up to
    /// InMemoryBytes, then in a temporary file. Dispose removes any work folder it created.
    /// </summary>
    private sealed class Buffered : IDisposable
    {
        private byte[] _bytes;
        private int _len;
        private string _temp;
        private string _dir;

        public long Length { get; private set; }

        public static Buffered Read(Stream src, long limit, CancellationToken cancel)
        {
            var result = new Buffered();
            var memory = new MemoryStream();
            byte[] chunk = new byte[65536];
            FileStream file = null;
            try
            {
                int n;
                while ((n = src.Read(chunk, 0, chunk.Length)) > 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    result.Length += n;
                    // The limit counts all bytes read, so a compressed member that expands past it
                    // throws, and the partial buffer is removed.
                    if (result.Length > limit)
                        throw new InvalidDataException("too large to unpack");
                    // When memory would pass 256 MiB, the bytes so far move to a temporary file
                    // and the rest is written there.
                    if (file == null && memory.Length + n > InMemoryBytes)
                    {
                        result._dir = NewWorkFolder();
                        result._temp = Path.Combine(result._dir, "member.bin");
                        file = new FileStream(result._temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20);
                        memory.Position = 0;
                        memory.CopyTo(file);
                        memory = new MemoryStream();
                    }
                    if (file != null)
                        file.Write(chunk, 0, n);
                    else
                        memory.Write(chunk, 0, n);
                }
            }
            catch
            {
                file?.Dispose();
                result.Dispose();
                throw;
            }
            file?.Dispose();
            if (result._temp == null)
            {
                // The MemoryStream's own buffer is used with its length, avoiding another copy.
                result._bytes = memory.GetBuffer();
                result._len = (int)memory.Length;
            }
            return result;
        }

        public Stream Open()
        {
            if (_bytes == null)
                return new FileStream(_temp, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            return new MemoryStream(_bytes, 0, _len, false);
        }

        /// <summary>
        /// Writes the member to a file named after it under a "f" subfolder and returns the path; a
        /// second call with the same name returns the existing file.
        /// </summary>
        public string AsFile(string fileName)
        {
            _dir ??= NewWorkFolder();
            string path = Path.Combine(_dir, "f", SafeName(fileName));
            if (File.Exists(path))
                return path;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (_temp != null)
            {
                File.Copy(_temp, path);
            }
            else
            {
                using var output = new FileStream(path, FileMode.CreateNew);
                output.Write(_bytes, 0, _len);
            }
            return path;
        }

        /// <summary>
        /// Keeps only the last path part, with invalid characters replaced by '_': "dir/sub/app.db"
        /// gives "app.db", and an empty result gives "member".
        /// </summary>
        public static string SafeName(string name)
        {
            string safe = Path.GetFileName(name.Replace('/', '\\'));
            foreach (char bad in Path.GetInvalidFileNameChars())
                safe = safe.Replace(bad, '_');
            return safe.Length != 0 ? safe : "member";
        }

        public void Dispose()
        {
            _bytes = null;
            if (_dir != null)
            {
                try
                {
                    Directory.Delete(_dir, true);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Counts how the members of one container were handled, for the summary line.
    /// </summary>
    private sealed class MemberTally
    {
        public int Scanned;
        public int OtherTypes;
        public int Encrypted;
        public int TooBig;
        public int Failed;

        public string Describe(string what)
        {
            var parts = new List<string> { $"{Scanned:N0} {what} scanned" };
            if (OtherTypes > 0)
                parts.Add($"{OtherTypes:N0} other types skipped");
            if (Encrypted > 0)
                parts.Add($"{Encrypted:N0} password protected, not read");
            if (TooBig > 0)
                parts.Add($"{TooBig:N0} too large or nested too deep");
            if (Failed > 0)
                parts.Add($"{Failed:N0} could not be read");
            return string.Join(", ", parts);
        }
    }

    /// <summary>
    /// Read-only, forward-only wrapper that passes reads through and does not dispose the inner
    /// stream.
    /// </summary>
    private sealed class NonClosing : Stream
    {
        private readonly Stream _inner;

        public NonClosing(Stream inner)
        {
            _inner = inner;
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

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>
    /// Person-search state of one record: which patterns of each term were seen and the hits kept
    /// so far.
    /// </summary>
    private sealed class PersonRecord
    {
        public required ulong[] Seen;
        public List<PersonHit> Hits { get; } = new List<PersonHit>();
    }
}
