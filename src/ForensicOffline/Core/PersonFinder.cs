/*
 * Turns the lines a user typed into search terms, each holding one or more case-insensitive
 * regular expressions, and defines the types that carry a person search's results. Parse trims
 * each line, skips blanks and case-insensitive repeats, and passes the rest to Build. Build
 * applies its rules in a fixed order (length limits, email, 13-digit ID, phone, other number,
 * name, then plain text) and returns the first term that fits, or a reason. A refused line goes to
 * Rejected instead of Terms. PersonResult then lists each matching record with the indexes into
 * Query.Terms that matched it, and PersonSummary and PersonIdentifier hold JSON-named counts taken
 * from it.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ForensicOffline.Core;

/// <summary>One search term, and how to test a piece of text against it.</summary>
public sealed class PersonTerm
{
    public required string Kind { get; init; }
    public required string Text { get; init; }

    /// <summary>
    /// The term only counts when every one of its patterns matches in the same record.
    /// </summary>
    public required Regex[] Patterns { get; init; }

    /// <summary>
    /// One bit per pattern: 3 patterns give (1 &lt;&lt; 3) - 1 = 7, binary 111. The 64 guard is
    /// needed because C# masks a ulong shift count to six bits, so 1UL &lt;&lt; 64 would be 1 and
    /// the mask would come out as 0.
    /// </summary>
    public ulong Full => Patterns.Length >= 64 ? ulong.MaxValue : (1UL << Patterns.Length) - 1;
}

/// <summary>The name, identity number, phone number and other identifiers the tool was told to look for.</summary>
public sealed class PersonQuery
{
    /// <summary>
    /// Every term regex gets this one-second match timeout, so one long or awkward piece of text
    /// cannot hold up a search; a match that runs over throws RegexMatchTimeoutException.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// The whole line must be words that start with a letter and go on with letters, apostrophes,
    /// periods or hyphens, separated by whitespace. Any digit or other symbol sends the line on to
    /// the plain-text rule.
    /// </summary>
    private static readonly Regex NameLike = new(@"\A[\p{L}][\p{L}'’.\-]*(?:\s+[\p{L}][\p{L}'’.\-]*)*\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// This includes '+', so "+27 82 123-4567" shrinks to "27821234567" before the digit test.
    /// </summary>
    private static readonly Regex Separators = new(@"[\s\-.()/+]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    public List<PersonTerm> Terms { get; } = new();

    /// <summary>Lines we could not use (and why) - so the person never thinks the tool accepted a query it did not.</summary>
    public List<(string Text, string Reason)> Rejected { get; } = new();

    /// <summary>
    /// Splitting on '\n' alone leaves a trailing '\r' on Windows line endings; the Trim in Parse
    /// removes it.
    /// </summary>
    public static PersonQuery Parse(string text) => Parse(text.Split('\n'));

    public static PersonQuery Parse(IEnumerable<string> lines)
    {
        var q = new PersonQuery();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in lines)
        {
            // The order matters: for the pasted line `"Jane Doe ",` the first Trim does nothing,
            // the character trim drops the comma and quotes to give `Jane Doe `, and the last Trim
            // removes the space those quotes were hiding.
            var line = raw.Trim().Trim('\uFEFF', '"', '\'', ',', ';').Trim();
            // Repeats are checked after trimming and ignore case, so "Jane Doe" and "jane doe"
            // give one term. Blank lines are skipped without being listed as rejected.
            if (line.Length == 0 || !seen.Add(line)) continue;
            var (term, why) = Build(line);
            if (term is not null) q.Terms.Add(term);
            else q.Rejected.Add((line, why));
        }
        return q;
    }

    /// <summary>What one line means, if anything.</summary>
    public static (PersonTerm? Term, string? Why) Build(string line)
    {
        // Lets up to two separators sit between any two digits.
        static string Flexible(string digits) => string.Join(@"[\s\-.()/]{0,2}", digits.Select(ch => ch.ToString()));

        // Both limits count the trimmed line with its separators, not just its digits.
        if (line.Length < 3)  return (null, "too short - at least 3 characters");
        if (line.Length > 200) return (null, "too long - one identifier per line");

        // An email address.
        if (line.Contains('@'))
            return Regex.IsMatch(line, @"\A[^@\s]+@[^@\s]+\.[^@\s]+\z")
                 ? (SinglePattern("Email", line, $@"(?<![\w.+\-]){Regex.Escape(line)}(?![\w\-])"), null)
                 : (null, "not a complete email address");

        // For "082 123 4567" this gives "0821234567". It is treated as a number only if every
        // remaining character is an ASCII digit.
        string digits = Separators.Replace(line, "");

        // A long number: an SA identity number, or a phone number (0821234567, +27821234567, 082 123 4567...).
        if (digits.Length >= 5 && digits.All(char.IsAsciiDigit))
        {
            // A 13-digit value becomes an ID term only when Detectors.SaId returns non-null for
            // it. Otherwise it falls through to the phone and number rules below.
            if (digits.Length == 13 && Detectors.SaId(digits, "", 0, 0) is not null)
                return (SinglePattern("SA ID number", line, $@"(?<!\d){Flexible(digits)}(?!\d)"), null);

            // Normalise the phone number to its last nine digits and let any separators sit between them,
            // so "0821234567", "+27821234567" and "082 123 4567" are all found however they were written.
            string? core = digits.Length == 10 && digits[0] == '0' ? digits[1..]
                         : digits.Length == 11 && digits.StartsWith("27", StringComparison.Ordinal) ? digits[2..]
                         : null;
            // Tracing the two forms: "0821234567" (10 digits, leading 0) and "27821234567" (11
            // digits, leading 27) both give core "821234567". The pattern then accepts +27, 0027,
            // 27 (optionally followed by "(0)"), or 0 / "(0" in front of those nine digits. The
            // digit lookarounds stop it matching inside a longer run of digits.
            if (core is not null)
                return (SinglePattern("Phone", line, $@"(?<!\d)(?:(?:\+|00)?27[\s\-.]{{0,2}}(?:\(0\))?|\(?0){Flexible(core)}(?!\d)"), null);

            // Any other number typed with a leading '+' is kept as a phone number exactly as
            // written. This runs before the 6-digit minimum, so a 5-digit number written with '+'
            // is still accepted.
            if (line.TrimStart().StartsWith('+'))
                return (SinglePattern("Phone", line, $@"(?<!\d){Flexible(digits)}(?!\d)"), null);

            // Only bare numbers of exactly 5 digits reach this refusal.
            if (digits.Length < 6)
                return (null, "a number this short would match too much - at least 6 digits");

            return (SinglePattern("Number", line, $@"(?<!\d){Flexible(digits)}(?!\d)"), null);
        }

        // A person's name: every word has to be in the same record, whatever the order.
        if (NameLike.IsMatch(line))
        {
            // For "J. van der Merwe", "J." trims to "J" and is dropped, leaving "van", "der",
            // "Merwe". Each surviving word becomes its own pattern.
            var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                            .Select(w => w.Trim('.', '-', '\''))
                            .Where(w => w.Length >= 2)   // a lone initial means nothing by itself.
                            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (words.Count == 0)
                return (null, "no word of 2 letters or more");
            // For example, "Ann" alone is refused, while "Anna" or "Ann Smith" is accepted.
            if (words.Count == 1 && words[0].Length < 4)
                return (null, "a single short word would match too much - add the surname");
            // This cap keeps a name term well under the 64 patterns that Full can hold.
            if (words.Count > 8)
                return (null, "too many words for a name");
            // Each word is bounded by non-letter, non-digit characters, so "Ann" does not match
            // inside "Joanne". Because every word is a separate pattern, word order in the record
            // does not matter.
            return (new PersonTerm
            {
                Kind = "Name",
                Text = line,
                Patterns = words.Select(w => new Regex($@"(?<![\p{{L}}\d]){Regex.Escape(w)}(?![\p{{L}}\d])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled, Timeout)).ToArray(),
            }, null);
        }

        // Anything else, matched exactly where it was written.
        string text = Regex.Replace(Regex.Escape(line), @"(?:\\ )+|\\s+", @"\s+");
        // Before this, runs of escaped spaces were replaced with \s+, so "Flat  4B" also matches
        // "Flat 4B" or a tab between the two parts. The \w lookarounds keep the text from matching
        // inside a longer word.
        return (SinglePattern("Text", line, $@"(?<![\w]){text}(?![\w])"), null);
    }

    /// <summary>
    /// Every non-name term goes through here as a single compiled, case-insensitive pattern with
    /// the shared timeout.
    /// </summary>
    private static PersonTerm SinglePattern(string kind, string text, string pattern)
        => new() { Kind = kind, Text = text, Patterns = [new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, Timeout)] };
}

public sealed class PersonHit
{
    public required string File { get; init; }
    public required string Location { get; init; }
    public required string Record { get; init; }
    public required int Term { get; init; }
    public required string Value { get; init; }
    public string Context { get; init; } = "";
    public required string Source { get; init; }
}

/// <summary>What one person's identifiers matched, by identifier.</summary>
public sealed class PersonResult
{
    public required PersonQuery Query { get; init; }

    /// <summary>Whole records, across all files: file, record key, and which of the terms matched it.</summary>
    public List<(string File, string Record, SortedSet<int> Terms)> Records { get; } = new();

    /// <summary>
    /// File names are compared ordinally, so two paths that differ only in letter case count as two
    /// files.
    /// </summary>
    public int Files => Records.Select(r => r.File).Distinct(StringComparer.Ordinal).Count();
    /// <summary>
    /// The report turns this flag and HitsCapped into warnings above the results.
    /// </summary>
    public bool Approximate { get; set; }
    public bool HitsCapped { get; set; }
}

/// <summary>A short account of what a person search found.</summary>
public sealed class PersonSummary
{
    /// <summary>
    /// The JSON names are fixed by these attributes, so renaming a property does not change the
    /// output. HitsCapped is written out as "matches_capped".
    /// </summary>
    [JsonPropertyName("records")] public int Records { get; set; }
    [JsonPropertyName("files")] public int Files { get; set; }
    [JsonPropertyName("approximate")] public bool Approximate { get; set; }
    [JsonPropertyName("matches_capped")] public bool MatchesCapped { get; set; }
    [JsonPropertyName("identifiers")] public List<PersonIdentifier> Identifiers { get; set; } = new();
}

public sealed class PersonIdentifier
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("records")] public int Records { get; set; }
}
