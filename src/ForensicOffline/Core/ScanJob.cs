/*
 * One whole scan, as the command line and the window both run it: gathers the input files, hashes
 * and scans each one with progress, applies a person search, writes every report through Reports
 * and, when asked, the redacted copies. The manifest records who scanned what and when, and
 * whether each file's hash was the same after the scan.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace ForensicOffline.Core;

/// <summary>What a finished scan hands back to its caller.</summary>
public sealed class ScanResult
{
    public required Summary Summary { get; init; }
    public required List<Finding> Findings { get; init; }
    public required IReadOnlyList<(string Name, string Kind, int Seen)> LearnedNames { get; init; }
    /// <summary>
    /// This is null when redacted copies were not asked for or the scan was cancelled.
    /// </summary>
    public List<Redaction.Result>? Redactions { get; init; }
    public required string OutputFolder { get; init; }
}

public static class ScanJob
{
    /// <summary>
    /// This version appears in the manifest's Tool line and in the page footer.
    /// </summary>
    public const string Version = "1.2.1";

    /// <summary>The supported files under the given files and folders; paths that don't exist go to missing.</summary>
    public static List<string> CollectInputs(IEnumerable<string> inputs, bool recurse, List<string> missing,
        ISet<string>? types, bool ocr)
    {
        var files = new List<string>();
        // Duplicates are caught across all inputs without regard to case, so a file named directly
        // and again through its folder is scanned once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var input in inputs)
        {
            var full = Path.GetFullPath(input);
            // A file named directly is taken whatever its type; only files found in folders go
            // through FileTypes.IsSupported.
            if (File.Exists(full)) { if (seen.Add(full)) files.Add(full); }
            else if (Directory.Exists(full))
            {
                // Folder contents are sorted by path, ignoring case, so the scan order and report
                // order stay the same from run to run.
                var found = Directory.EnumerateFiles(full, "*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    .Where(f => FileTypes.IsSupported(f, types, ocr)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase);
                foreach (var f in found) if (seen.Add(f)) files.Add(f);
            }
            else missing.Add(input);
        }
        return files;
    }

    /// <summary>
    /// In the case number, characters a file name can't hold and spaces become '-', and then "_"
    /// and the timestamp follow. For example, case "Case 7/A" gives "Case-7-A_yyyyMMdd_HHmmss".
    /// With no case or an empty number, only the timestamp is used.
    /// </summary>
    private static string Stamp(DateTime at, CaseInfo? c) =>
        (c is { Number.Length: > 0 } ? string.Concat(c.Number.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || ch == ' ' ? '-' : ch)) + "_" : "")
        + at.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);

    public static string DefaultFolderName(DateTime at, CaseInfo? c) => "FO_Report_" + Stamp(at, c);
    public static string PersonFolderName(DateTime at, CaseInfo? c) => "FO_Person_" + Stamp(at, c);

    /// <summary>The scan's settings in words, for the manifest.</summary>
    public static List<string> DescribeOptions(ScanOptions o, string? configPath)
    {
        // The masking state and the finding limit are always listed. Every other line appears only
        // when that setting differs from the plain scan; for example, MinSeverity 2 adds "minimum
        // severity Medium".
        var list = new List<string> { o.Reveal ? "values revealed" : "values masked (" + o.Mask.Describe() + ")" };
        if (o.ShowUsernames) list.Add("usernames shown");
        if (o.Password != null) list.Add("reports encrypted");
        if (configPath != null) list.Add("rules file: " + configPath);
        if (o.NoCarve) list.Add("no deleted-data recovery");
        if (o.MaxRows > 0) list.Add($"at most {o.MaxRows} rows per table");
        list.Add($"finding limit {o.MaxFindings}");
        if (o.MinSeverity > 1) list.Add("minimum severity " + Detectors.SeverityName(o.MinSeverity));
        if (o.Categories != null) list.Add("categories: " + string.Join(",", o.Categories));
        if (!o.Recurse) list.Add("sub-folders not scanned");
        if (o.FileTypes != null) list.Add("file types: " + string.Join(",", o.FileTypes));
        if (o.Names == null) list.Add("no names list");
        if (o.Ocr) list.Add("OCR");
        if (o.Redact) list.Add("redacted copies");
        if (o.Person != null) list.Add("find a person");
        return list;
    }

    private static (string Md5, string Sha256) Hashes(string path)
    {
        using var md5 = MD5.Create();
        using var sha = SHA256.Create();
        // The file is read once in 1 MiB pieces, and each piece is fed to both MD5 and SHA-256.
        using var fs = Scanner.OpenEvidence(path, 1 << 20);
        var buf = new byte[1 << 20];
        int n;
        while ((n = fs.Read(buf, 0, buf.Length)) > 0) { md5.TransformBlock(buf, 0, n, null, 0); sha.TransformBlock(buf, 0, n, null, 0); }
        // Calling TransformFinalBlock with zero bytes closes both hashes after the loop, and the
        // hashes are returned as lower-case hex.
        md5.TransformFinalBlock(buf, 0, 0); sha.TransformFinalBlock(buf, 0, 0);
        return (Convert.ToHexStringLower(md5.Hash!), Convert.ToHexStringLower(sha.Hash!));
    }

    /// <summary>
    /// This is local time in a fixed invariant format, so the manifest reads the same on any
    /// culture setting.
    /// </summary>
    private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>Scans the files and writes the reports into folder. Cancelling stops the scan and reports what was read.</summary>
    public static ScanResult Run(IReadOnlyList<string> files, ScanOptions options, Rules rules, string folder,
        List<string> describe, IProgress<ScanProgress>? progress, CancellationToken cancel)
    {
        var manifest = new Manifest
        {
            Tool = "Forensic Offline v" + Version, Case = options.Case, ScanStarted = Now(),
            ExaminerHost = Environment.MachineName, ExaminerUser = Environment.UserName, Options = describe,
        };
        var scanner = new Scanner(options, rules, cancel);
        // Messages from the scanner's log carry Done = -1, meaning they report no file count.
        void Say(string m, int done) => progress?.Report(new ScanProgress { Message = m, Done = done, Total = files.Count });
        scanner.Log = m => Say(m, -1);
        // A cancellation marks the manifest, and the loop then stops before the next file.
        for (int i = 0; i < files.Count && !manifest.Cancelled; i++)
        {
            var path = files[i];
            var ev = new EvidenceFile { Path = path };
            // The entry is added before any reading, so locked, failed and cancelled files still
            // appear in the manifest.
            manifest.Evidence.Add(ev);
            Say($"[{i + 1}/{files.Count}] {path}", i);
            try
            {
                var info = new FileInfo(path);
                ev.SizeBytes = info.Length;
                ev.Modified = info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                (ev.Md5, ev.Sha256) = Hashes(path);
                (ev.Type, ev.Detail, ev.Seconds) = scanner.ScanFile(path);
                // The file is hashed again after ScanFile, and only the SHA-256 values are
                // compared to show the file was not changed by the scan.
                ev.HashVerifiedAfterScan = Hashes(path).Sha256 == ev.Sha256;
            }
            catch (OperationCanceledException) { manifest.Cancelled = true; ev.Type = "cancelled"; ev.Detail = "the scan was cancelled"; }
            catch (EvidenceLockedException ex) { ev.Type = "locked"; ev.Detail = ex.Message; }
            catch (IOException ex) when (EvidenceLockedException.IsLock(ex)) { ev.Type = "locked"; ev.Detail = ex.Message; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            { ev.Type = "error"; ev.Detail = ex.Message; }
            if (ev.Type is "locked" or "error") Say($"      not read: {ev.Detail}", i);
        }
        // This runs once, after the last file, so the person search sees the findings from every
        // file before the reports are written.
        scanner.ApplyPersonFilter();
        manifest.ScanFinished = Now();
        manifest.Warnings = scanner.Warnings;
        Say("Writing the reports ...", files.Count);
        var (summary, _) = Reports.Write(folder, scanner, manifest, options.Reveal);
        // Redaction is skipped entirely on a cancelled scan. Otherwise it gets every file that
        // wasn't locked or failed, together with all findings.
        var redactions = options.Redact && !manifest.Cancelled
            ? Redaction.Run(folder, manifest.Evidence.Where(e => e.Type is not ("locked" or "error")).Select(e => e.Path), scanner.Findings, options, rules)
            : null;
        Say("Done.", files.Count);
        return new ScanResult
        {
            Summary = summary, Findings = scanner.Findings, LearnedNames = scanner.LearnedNames,
            Redactions = redactions, OutputFolder = folder,
        };
    }
}
