/*
 * Defines the shared data types for one scan: the run's options, each masked finding, per-file
 * counters, values not matched by any list, and an error for locked evidence files. The options
 * object holds inputs such as limits, filters, masking and name lists. Findings and unlisted
 * values can each carry a SecretLink that groups a masked value's types with one example. The
 * locked-file exception includes a static check that sorts an IOException into "file in use" or
 * not by its Windows error code.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace ForensicOffline.Core;

/// <summary>One run's switches. Defaults match the CLI defaults.</summary>
public sealed class ScanOptions
{
    /// <summary>
    /// Defaults to one million findings.
    /// </summary>
    public int MaxFindings { get; set; } = 1_000_000;
    public int MaxRows { get; set; }
    public int MinSeverity { get; set; } = 1;
    public bool Reveal { get; set; }
    public bool NoCarve { get; set; }
    public HashSet<string>? Categories { get; set; }
    public bool Recurse { get; set; } = true;
    public bool ShowUsernames { get; set; }
    public string? Password { get; set; }
    public HashSet<string>? FileTypes { get; set; }
    public bool Ocr { get; set; }
    public bool UseShadowCopy { get; set; }
    public CaseInfo? Case { get; set; }
    public byte[]? CompareKey { get; set; }
    public MaskSettings Mask { get; set; } = MaskSettings.Default;

    // v1.2
    public bool Redact { get; set; }                 // map shareable copies, keep the key
    public PersonQuery? Person { get; set; }         // --person Name / --person @file.csv
    public NameList? Names { get; set; }             // include wordlist (base+learned)
    public bool LearnNames { get; set; }             // grow names.lst from this scan
}

/// <summary>Reversible "undo" for a masked value. Shown only in reveal mode.</summary>
public sealed class SecretLink
{
    /// <summary>
    /// Ordinal comparison keeps the type names deduplicated and sorted case-sensitively, so "a" and
    /// "A" stay as separate entries.
    /// </summary>
    public SortedSet<string> Types { get; } = new(StringComparer.Ordinal);
    public string Example = "";
    public string ExampleType = "";
}

public sealed class Finding
{
    public required string File { get; init; }
    public required string Source { get; init; }   // display origin: "email" or a layer chain
    /// <summary>
    /// Location and Context have setters, unlike most fields here, so they can be changed after the
    /// finding is created.
    /// </summary>
    public required string Location { get; set; }  // e.g. org/app/password/0
    public required string Field { get; init; }    // login|password|username|origin|addr|..
    public required string Detector { get; init; }
    public required string Label { get; init; }
    public required string Category { get; init; }
    public required int Severity { get; init; }
    public required string Value { get; init; }    // masked unless --reveal
    public SecretLink? Secret { get; set; }
    public string Note { get; init; } = "";
    public string Context { get; set; } = "";
}

public sealed class FileStats
{
    /// <summary>
    /// Public fields rather than properties, so callers can increment the counters directly or pass
    /// them by ref.
    /// </summary>
    public int Findings;
    public int NotListed;
    public long Records;       // rows / messages / entries examined
    public long InvalidLines;  // bad JSONL lines (reported, not fatal)
    public int Tables;         // SQLite only
}

public sealed class UnlistedValue
{
    public required string File { get; init; }
    public required string Detector { get; init; }
    public required string Label { get; init; }
    public required string Category { get; init; }
    public required int Severity { get; init; }
    public required string Value { get; init; }
    public string Note { get; init; } = "";
    /// <summary>
    /// Sources drops duplicates and stays sorted. Locations keeps every entry in the order it was
    /// added, duplicates included.
    /// </summary>
    public SortedSet<string> Sources { get; } = new(StringComparer.Ordinal);
    public List<string> Locations { get; } = new();
    public int Count;
    public int Carved;          // where any occurrence was carved
    public int WithSecret;      // derived alongside a credential
    public SecretLink? Secret;
}

/// <summary>SQLite could not open the file (locked, in use, or permission-denied by Windows).</summary>
public sealed class EvidenceLockedException : IOException
{
    /// <summary>
    /// The message carries only the file name, not the full path. The original error is kept as the
    /// inner exception.
    /// </summary>
    public EvidenceLockedException(string path, Exception inner)
        : base($"file locked - close the app or use a VSS copy ({Path.GetFileName(path)})", inner) { }

    /// <summary>True if this IO error means "file in use" rather than a missing file.</summary>
    public static bool IsLock(IOException ex)
    {
        // For HRESULTs built from Win32 errors, the low 16 bits hold the Win32 code. For example,
        // 0x80070020 gives 32, which returns true, and a missing file (0x80070002) gives 2, which
        // returns false.
        int code = ex.HResult & 0xFFFF;
        return code is 32 or 33;   // ERROR_SHARING_VIOLATION, ERROR_LOCK_VIOLATION
    }
}

/// <summary>Case details typed by the examiner; shown on every report and in the folder name.</summary>
public sealed class CaseInfo
{
    public string Number { get; set; } = "";
    public string Examiner { get; set; } = "";
    public string Description { get; set; } = "";

    /// <summary>"Case 12/2024 · examiner J Smith · laptop HDD", leaving out empty parts.</summary>
    public string Describe() => string.Join(" · ", new[]
        { Number.Length > 0 ? "Case " + Number : "", Examiner.Length > 0 ? "examiner " + Examiner : "", Description }
        .Where(p => p.Length > 0));
}

/// <summary>One progress line of a running scan.</summary>
public sealed class ScanProgress
{
    public required string Message { get; init; }
    public int Done { get; init; }
    public int Total { get; init; }
}

/// <summary>One distinct value across the scan; the JSON names are those the report page script reads.</summary>
public sealed class UniqueValue
{
    [JsonPropertyName("detector")] public string Detector { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("category")] public string Category { get; set; } = "";
    [JsonPropertyName("severity")] public int Severity { get; set; }
    [JsonPropertyName("value")] public string Value { get; set; } = "";
    [JsonPropertyName("hash")] public string Hash { get; set; } = "";
    [JsonPropertyName("note")] public string Note { get; set; } = "";
    [JsonPropertyName("count")] public int Count { get; set; }
    [JsonPropertyName("files")] public List<string> Files { get; set; } = new();
    [JsonPropertyName("sources")] public List<string> Sources { get; set; } = new();
    [JsonPropertyName("locations")] public List<string> Locations { get; set; } = new();
    [JsonPropertyName("with_secret")] public int WithSecret { get; set; }
    [JsonPropertyName("secret_types")] public List<string> SecretTypes { get; set; } = new();
    [JsonPropertyName("secret_example")] public string SecretExample { get; set; } = "";
}

/// <summary>summary.json: the totals of one scan, read back by the executive report and compare.</summary>
public sealed class Summary
{
    public string Tool { get; set; } = "";
    public string Generated { get; set; } = "";
    public bool ValuesMasked { get; set; }
    public int? MaskShowFirst { get; set; }
    public int? MaskShowLast { get; set; }
    public bool UsernamesShown { get; set; }
    public bool Encrypted { get; set; }
    public bool Cancelled { get; set; }
    public int TotalFindings { get; set; }
    public int? ListedFindings { get; set; }
    public int UniqueValues { get; set; }
    public bool Truncated { get; set; }
    public Dictionary<string, int> ByCategory { get; set; } = new();
    public List<DetectorCount> ByDetector { get; set; } = new();
    public List<FileSummary> Files { get; set; } = new();
    public PersonSummary? Person { get; set; }
    public ImpactSummary? Impact { get; set; }
    public string? CompareKeyId { get; set; }

    [JsonIgnore] public int Listed => ListedFindings ?? TotalFindings;
    [JsonIgnore] public int NotListed => TotalFindings - Listed;
    [JsonIgnore] public MaskSettings Mask => new(MaskShowFirst ?? MaskSettings.Default.First, MaskShowLast ?? MaskSettings.Default.Last);
}

public sealed class DetectorCount
{
    public string Detector { get; set; } = "";
    public string Label { get; set; } = "";
    public string Category { get; set; } = "";
    public string Severity { get; set; } = "";
    public int Count { get; set; }
}

public sealed class CategoryStats
{
    public int Findings { get; set; }
    public int Unique { get; set; }
    public int High { get; set; }
    public int Carved { get; set; }
    public int RiskScore { get; set; }
}

/// <summary>One evidence file as hashed and read (manifest.json).</summary>
public class EvidenceFile
{
    public string Path { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Md5 { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Modified { get; set; } = "";
    public string Type { get; set; } = "";
    public string Detail { get; set; } = "";
    public double Seconds { get; set; }
    public bool HashVerifiedAfterScan { get; set; }
}

/// <summary>One evidence file's figures in summary.json.</summary>
public sealed class FileSummary : EvidenceFile
{
    public int Findings { get; set; }
    public int FindingsNotListed { get; set; }
    public int UniqueValues { get; set; }
    public int High { get; set; }
    public int Carved { get; set; }
    public int RiskScore { get; set; }
    public string Risk { get; set; } = "";
    public Dictionary<string, int> ByCategory { get; set; } = new();
    public Dictionary<string, CategoryStats> CategoryStats { get; set; } = new();
}

/// <summary>manifest.json: who scanned what, when, and with which options.</summary>
public sealed class Manifest
{
    public string Tool { get; set; } = "";
    public CaseInfo? Case { get; set; }
    public string ScanStarted { get; set; } = "";
    public string ScanFinished { get; set; } = "";
    public string ExaminerHost { get; set; } = "";
    public string ExaminerUser { get; set; } = "";
    public bool Cancelled { get; set; }
    public List<string> Options { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public List<EvidenceFile> Evidence { get; set; } = new();
}

/// <summary>One line of unlisted_values.jsonl.</summary>
public sealed class UnlistedLine
{
    public string File { get; set; } = "";
    public string Detector { get; set; } = "";
    public string Label { get; set; } = "";
    public string Category { get; set; } = "";
    public string Severity { get; set; } = "";
    public string Value { get; set; } = "";
    public string ValueHash { get; set; } = "";
    public string? CompareHash { get; set; }
    public string Note { get; set; } = "";
    public int Count { get; set; }
    public int Carved { get; set; }
    public List<string> Sources { get; set; } = new();
    public List<string> Locations { get; set; } = new();
    public int WithSecret { get; set; }
    public List<string> SecretTypes { get; set; } = new();
    public string SecretExample { get; set; } = "";
}
