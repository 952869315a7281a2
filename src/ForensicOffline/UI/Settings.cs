/*
 * Keeps per-user state between runs under one root folder. AppFolders builds the file paths from
 * Root, which must be assigned before any of them is used. AppSettings is saved and loaded as
 * indented JSON, and Load falls back to defaults. Rule loading hands any error message back to the
 * caller. CompareKey creates a random key once and afterwards returns it from its DPAPI-protected
 * file.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ForensicOffline.Core;

namespace ForensicOffline.UI;

/* Where the app keeps its own state between runs. */
static class AppFolders
{
    public static string Root { get; set; } = null!;
    public static string Settings => Path.Combine(Root, "settings.json");
    public static string Rules => Path.Combine(Root, "rules.json");
    public static string Names => Path.Combine(Root, "names.json");
    public static string DefaultReports => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Forensic Offline Reports");
}

/* The user's settings, saved as JSON between runs. */
sealed class AppSettings
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public int MaxRows { get; set; }

    public string ReportsFolder { get; set; } = AppFolders.DefaultReports;
    public bool Recurse { get; set; } = true;
    public bool Carve { get; set; } = true;
    public bool ShowUsernames { get; set; }
    public bool Ocr { get; set; }
    public int MinSeverity { get; set; } = 1;
    /// <summary>
    /// System.Text.Json replaces list properties rather than adding to them, so a saved list
    /// overrides these defaults. A property absent from the file keeps its initializer.
    /// </summary>
    public List<string> Categories { get; set; } = Detectors.Categories.ToList();
    public List<string> ScanTypes { get; set; } = FileTypes.Optional.ToList();
    public int MaxFindings { get; set; } = 1000000;

    public bool ShadowCopy { get; set; }
    public bool Redact { get; set; }
    public int MaskFirst { get; set; } = 2;
    public int MaskLast { get; set; } = 2;
    public bool Encrypt { get; set; }
    public CaseInfo Case { get; set; } = new();
    public List<string> Evidence { get; set; } = new();
    public List<string> RecentReports { get; set; } = new();
    public int[]? WindowBounds { get; set; }

    public static AppSettings Load()
    {
        try
        {
            return File.Exists(AppFolders.Settings)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppFolders.Settings)) ?? new()
                : new();
        }
        // Settings are conveniences. A file that will not parse must never stop
        // the product opening, so it falls back to the defaults rather than
        // reporting an error the user cannot act on.
        catch { return new(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppFolders.Root);
            File.WriteAllText(AppFolders.Settings, JsonSerializer.Serialize(this, Json));
        }
        catch { /* not fatal */ }
    }

    /// <summary>
    /// Moves folder to the front, dropping any existing entry that differs only in case. At most 15
    /// are kept: adding a new folder to a full list of 15 drops the oldest, which is now sixteenth.
    /// </summary>
    public void AddRecent(string folder)
    {
        RecentReports.RemoveAll(r => string.Equals(r, folder, StringComparison.OrdinalIgnoreCase));
        RecentReports.Insert(0, folder);
        if (RecentReports.Count > 15) RecentReports.RemoveRange(15, RecentReports.Count - 15);
    }

    /// <summary>
    /// Unlike Load, a failure is reported through error along with an empty Rules; a missing file
    /// is not an error.
    /// </summary>
    public static Rules LoadRules(out string? error)
    {
        error = null;
        try
        {
            return File.Exists(AppFolders.Rules) ? Rules.Load(AppFolders.Rules) : new Rules();
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return new Rules();
        }
    }

    /// <summary>
    /// Not wrapped in a try, so a failed save reaches the caller.
    /// </summary>
    public static void SaveRules(Rules rules) => rules.Save(AppFolders.Rules);

    /* A random key kept for this user, protected with DPAPI. A stored key
       that won't decrypt gives null rather than being quietly replaced
       with a new one. */
    public static byte[]? CompareKey()
    {
        var path = Path.Combine(AppFolders.Root, "compare.key");
        // The fixed entropy ties the protected bytes to this purpose; they unprotect only for the
        // same Windows user with the same entropy.
        var entropy = System.Text.Encoding.UTF8.GetBytes("ForensicOffline compare key v1");
        try
        {
            if (File.Exists(path))
                return ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser);

            // Created only when no file exists; the raw 32 bytes are returned, and only their
            // protected form is written.
            var key = RandomNumberGenerator.GetBytes(32);
            Directory.CreateDirectory(AppFolders.Root);
            File.WriteAllBytes(path, ProtectedData.Protect(key, entropy, DataProtectionScope.CurrentUser));
            return key;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        { return null; }
    }
}
