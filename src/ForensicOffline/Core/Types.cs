/*
 * Defines the shared data types for one scan: the run's options, each masked finding, per-file
 * counters, values not matched by any list, and an error for locked evidence files. The options
 * object holds inputs such as limits, filters, masking and name lists. Findings and unlisted
 * values can each carry a SecretLink that groups a masked value's types with one example. The
 * locked-file exception includes a static check that sorts an IOException into "file in use" or
 * not by its Windows error code.
 */
using System.Security.Cryptography;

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
