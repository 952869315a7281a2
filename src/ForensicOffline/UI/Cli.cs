/*
 * Reads the command line and dispatches to a sample rules file, the self-test, a comparison of two
 * report folders, or a scan; any other first argument prints the usage text. Run first points the
 * Out and Err writers at the parent console or redirected output, then calls Execute and flushes
 * them. A scan parses options into ScanOptions and checks the password and reveal rules and the
 * licence. It then loads rules and the names list, collects input files and runs ScanJob.Run with
 * a console progress reporter before printing a summary. Exit codes: 0 success or usage, 1
 * self-test failure, 2 bad arguments or input, 4 locked, 5 reports not writable.
 */
using System.Globalization;
using ForensicOffline.Core;
using Microsoft.Data.Sqlite;

namespace ForensicOffline.UI;

/// <summary>The console mode: <c>ForensicOffline.exe --scan ... --output ...</c>, for scheduled
/// tasks, servers and anyone who wants a script-able interface. Writes the same reports as the
/// window, which is the same code, so the two cannot drift apart.</summary>
internal static class Cli
{
    /// <summary>
    /// Passing -1 attaches to the console of the parent process, such as the command prompt that
    /// started the program. The call returns false when there is none.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    /// <summary>
    /// Both writers start as TextWriter.Null, so Out and Err are no-ops until Run replaces them,
    /// and stay so when there is no console.
    /// </summary>
    private static TextWriter _out = TextWriter.Null;
    private static TextWriter _err = TextWriter.Null;

    /// <summary>
    /// The leading and trailing blank lines of this raw string put a blank line around the usage
    /// text when it is printed.
    /// </summary>
    private const string Usage = """

  Forensic Offline - finds personal and system information in databases, logs, documents, email and archives, offline.

  ForensicOffline.exe --scan <files or folders...> [options]
    -o, --output FOLDER   report folder (default: Forensic Offline Reports\FO_Report_<timestamp>)
    --reveal              show full values in the reports (default: masked) - handle as confidential
    --password-env NAME   encrypt the reports with the password in environment variable NAME
    --password-file FILE  encrypt the reports with the password on the first line of FILE
                          (at least 8 characters; required with --reveal). report.html and executive_report.html
                          open in a browser with the password; the data files are in findings-encrypted.zip (7-Zip)
    --show-usernames      write usernames / account names in full (everything else stays masked)
    --mask-first N        masked values show their first N characters (0-8, default 2)
    --mask-last N         masked values show their last N characters (0-8, default 2); never more than half is shown
    --config FILE         rules file (organisation computer names, domains, allow-lists, own patterns)
    --no-carve            skip deleted-data recovery
    --max-rows N          read at most N rows per table (0 = all)
    --max-findings N      stop recording after N findings (default 1000000)
    --min-severity 1-3    1 Low, 2 Medium, 3 High
    --categories LIST     keep only PII,FINANCIAL,CREDENTIAL,SYSTEM,NETWORK
    --no-recurse          do not scan sub-folders
    --no-names            don't look for names from the names list in text, and don't learn names from this scan
    --ocr                 read the text in pictures and scanned PDF pages with Windows' built-in OCR (slower)
    --shadow-copy         read files another program has locked from a Volume Shadow Copy (run as administrator)
    --redact              write a copy of each file with the values masked into the report folder's "redacted" folder
    --case NUMBER         the case number (on every report, and in the report folder's name)
    --examiner NAME       the examiner, on every report
    --case-note TEXT      a description of the case or evidence item, on every report
    --person-file FILE    find a person: report only the records that mention them. FILE holds their identifiers,
                          one per line (ID number, emails, phones, name, usernames ...); never written to the reports
    --types LIST          file types picked up in folders and archives, from text,office,pdf,email,archives
                          (default all; databases and JSON are always scanned, "--types databases" for only those)
  ForensicOffline.exe --compare OLDER NEWER [--password-env NAME]   compare two report folders made on this PC
                                           (what is new, what is gone), written to compare_report.html in NEWER
  ForensicOffline.exe --init-config FILE   write a sample rules file
  ForensicOffline.exe --self-test          check the SQLite engine and the scanner work on this PC (fake data only)

""";

    /// <summary>
    /// Looks only at the first argument, ignoring case; an empty array gives false.
    /// </summary>
    public static bool Handles(string[] args) =>
        args.Length > 0 && (
            Is(args[0], "--scan") ||
            Is(args[0], "--init-config") ||
            Is(args[0], "--self-test") ||
            Is(args[0], "--compare") ||
            Is(args[0], "--help") || Is(args[0], "-h") || Is(args[0], "/?"));

    private static bool Is(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Every exception from a write is swallowed, so a closed pipe or vanished console cannot stop
    /// a scan midway.
    /// </summary>
    private static void Out(string s) { try { _out.WriteLine(s); } catch { } }
    private static void Err(string s) { try { _err.WriteLine(s); } catch { } }

    /// <summary>Runs the CLI. Returns the process exit code.</summary>
    public static int Run(string[] args)
    {
        // Write to the calling console when there is one, or to redirected output; otherwise
        // the writers stay null and nothing is written.
        if (AttachConsole(-1) || Console.IsOutputRedirected)
        {
            // AutoFlush makes each progress line appear at once during a long scan. Failure to
            // open the streams leaves the null writers in place.
            try
            {
                _out = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
                _err = new StreamWriter(Console.OpenStandardError()) { AutoFlush = true };
            }
            catch { /* nowhere to write */ }
        }
        // The flush runs even if Execute throws; such an exception still propagates after it.
        try { return Execute(args); }
        finally { try { _out.Flush(); _err.Flush(); } catch { } }
    }

    /// <summary>
    /// Reads args[0] without a length check, so it needs at least one argument.
    /// </summary>
    private static int Execute(string[] args)
    {
        if (Is(args[0], "--init-config"))
        {
            // Exit code 2 is used for every usage or input error in this class.
            if (args.Length < 2) { Err("--init-config needs a file name."); return 2; }
            try { Rules.Sample().Save(args[1]); }
            catch (Exception ex) { Err("Could not write it: " + ex.Message); return 2; }
            Out("Sample rules file written: " + args[1]);
            return 0;
        }

        if (Is(args[0], "--self-test")) return SelfTest();

        if (Is(args[0], "--compare")) return CompareCommand(args);

        // Help switches and any other unrecognised first argument end here: the usage text and
        // exit code 0.
        if (!Is(args[0], "--scan"))
        {
            Out(Usage);
            return 0;
        }

        var options = new ScanOptions();
        var inputs = new List<string>();
        string? output = null, configPath = null;
        bool useNames = true;

        for (int i = 1; i < args.Length; i++)
        {
            string arg = args[i];

            // Next and NextInt capture the loop index, so taking a value advances i past it. For
            // "--max-rows 50 a.db", Next at i=1 reads "50" and sets i to 2; the loop then moves to
            // 3, which is "a.db".
            string Next()
            {
                if (i + 1 >= args.Length) throw new ArgumentException(arg + " needs a value");
                return args[++i];
            }

            int NextInt()
            {
                // Non-numbers and negatives are rejected, parsed with the invariant culture.
                if (!int.TryParse(Next(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) || n < 0)
                    throw new ArgumentException(arg + " needs a whole number");
                return n;
            }

            try
            {
                // Options are matched ignoring case. The unknown-option check in the default
                // branch uses the original text.
                switch (arg.ToLowerInvariant())
                {
                    case "-o":
                    case "--output":
                        output = Next();
                        break;
                    case "--reveal":
                        options.Reveal = true;
                        break;
                    case "--show-usernames":
                        options.ShowUsernames = true;
                        break;
                    case "--password-env":
                        var variable = Next();
                        var fromEnv = Environment.GetEnvironmentVariable(variable);
                        // An unset variable and one set to an empty string are both rejected.
                        if (string.IsNullOrEmpty(fromEnv))
                            throw new ArgumentException("the environment variable " + variable + " is empty or not set");
                        options.Password = fromEnv;
                        break;
                    case "--password-file":
                        var passwordFile = Next();
                        try
                        {
                            // Only the first line is used. An empty file gives "" and is rejected
                            // just below. Only IOException is turned into an argument error here.
                            options.Password = File.ReadLines(passwordFile).FirstOrDefault()?.TrimEnd('\r', '\n') ?? "";
                        }
                        catch (IOException ex)
                        {
                            throw new ArgumentException("can't read the password file: " + ex.Message);
                        }
                        if (options.Password.Length == 0) throw new ArgumentException("the password file is empty");
                        break;
                    case "--mask-first":
                        // Each mask option rebuilds the settings while keeping the other end's
                        // current value, so the order of the two options does not matter. For
                        // example, "--mask-first 3 --mask-last 1" gives Create(3, default) and
                        // then Create(3, 1).
                        options.Mask = MaskSettings.Create(NextInt(), options.Mask.Last);
                        break;
                    case "--mask-last":
                        options.Mask = MaskSettings.Create(options.Mask.First, NextInt());
                        break;
                    case "--config":
                        configPath = Next();
                        break;
                    case "--no-carve":
                        options.NoCarve = true;
                        break;
                    case "--max-rows":
                        options.MaxRows = NextInt();
                        break;
                    case "--max-findings":
                        // A value of 0 becomes 1, so at least one finding is always recorded.
                        options.MaxFindings = Math.Max(1, NextInt());
                        break;
                    case "--min-severity":
                        // Out-of-range values are clamped rather than rejected: 0 becomes 1, and 7
                        // becomes 3.
                        options.MinSeverity = Math.Clamp(NextInt(), 1, 3);
                        break;
                    case "--categories":
                        // "pii, financial,," becomes {"PII", "FINANCIAL"}: entries are trimmed,
                        // empty ones dropped and the rest upper-cased. The names are not checked
                        // against known categories here.
                        options.Categories = new HashSet<string>(
                            Next().Split(',').Select(c => c.Trim()).Where(c => c.Length > 0)
                                  .Select(c => c.ToUpperInvariant()));
                        break;
                    case "--no-recurse":
                        options.Recurse = false;
                        break;
                    case "--no-names":
                        useNames = false;
                        break;
                    case "--ocr":
                        options.Ocr = true;
                        break;
                    case "--shadow-copy":
                        options.UseShadowCopy = true;
                        break;
                    case "--redact":
                        options.Redact = true;
                        break;
                    case "--case":
                        (options.Case ??= new CaseInfo()).Number = Next();
                        break;
                    case "--examiner":
                        (options.Case ??= new CaseInfo()).Examiner = Next();
                        break;
                    case "--case-note":
                        (options.Case ??= new CaseInfo()).Description = Next();
                        break;
                    case "--types":
                        options.FileTypes = FileTypes.Parse(Next());
                        break;
                    case "--person-file":
                        var personFile = Next();
                        try
                        {
                            options.Person = PersonQuery.Parse(File.ReadAllLines(personFile));
                        }
                        catch (IOException ex)
                        {
                            throw new ArgumentException("can't read the person file: " + ex.Message);
                        }
                        // Rejected lines are only reported. The option fails only when no usable
                        // identifier remains.
                        foreach (var (_, line) in options.Person.Rejected)
                            Err("[!] A line in the person file is not used: " + line);
                        if (options.Person.Terms.Count == 0)
                            throw new ArgumentException("the person file has no usable identifier");
                        break;
                    default:
                        // Only unknown "--" options are errors. Every other argument, including
                        // single-dash words other than -o, is taken as an input path.
                        if (arg.StartsWith("--")) throw new ArgumentException("unknown option " + arg);
                        inputs.Add(arg);
                        break;
                }
            }
            catch (ArgumentException ex)
            {
                // Any argument error prints its message and the usage text, then stops with exit
                // code 2 before any scanning.
                Err("[!] " + ex.Message);
                Out(Usage);
                return 2;
            }
        }

        // Full values are only written encrypted, so --reveal without a password is refused.
        if (options.Reveal && options.Password == null)
        {
            Err("[!] --reveal writes full values, so the reports must be encrypted: add --password-env NAME or --password-file FILE.");
            return 2;
        }
        if (options.Password != null)
        {
            // PasswordProblem returns null for an acceptable password, otherwise a message to
            // show.
            var problem = ReportCrypto.PasswordProblem(options.Password);
            if (problem != null)
            {
                Err("[!] " + problem);
                return 2;
            }
        }

        // The licence is checked only after the arguments are valid. A locked program exits with
        // 4.
        if (!FoLicence.CheckNow())
        {
            Err("[!] Forensic Offline is locked: its free trial has ended or it has no licence. Open Forensic Offline and go to Licence.");
            return 4;
        }

        // Without --config the default rules are used.
        var rules = new Rules();
        if (configPath != null)
        {
            try { rules = Rules.Load(configPath); }
            catch (Exception ex)
            {
                Err("[!] Could not read the rules file: " + ex.Message);
                return 2;
            }
        }

        NameStore? names = null;
        if (useNames)
        {
            // If names.json cannot be read, the built-in names are used with learning off. Because
            // names is then set to null below, nothing is merged or saved over the unreadable
            // file.
            try { names = NameStore.Load(AppFolders.Names); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                Err("[!] names.json couldn't be read (" + ex.Message + "): using the built-in names only, learning nothing.");
                names = NameStore.Load(null);
                names.Learn = false;
            }
            // With detection turned off in the store, no name list is passed. The store object is
            // kept only when it will learn, since it is needed later just to merge and save.
            options.Names = names.Detect ? names.ToNameList() : null;
            options.LearnNames = names.Learn;
            if (!names.Learn) names = null;
        }

        var missing = new List<string>();
        // Paths that do not exist are collected in missing and reported, but the scan goes ahead
        // as long as at least one supported file was found.
        var files = ScanJob.CollectInputs(inputs, options.Recurse, missing, options.FileTypes, options.Ocr);
        foreach (var path in missing) Err("[!] Not found: " + path);
        if (files.Count == 0)
        {
            Err("[!] No supported files found.");
            return 2;
        }

        // One timestamp names the default report folder.
        var started = DateTime.Now;
        options.CompareKey = AppSettings.CompareKey();
        // An explicit --output wins; otherwise a person search gets a different default folder
        // name from a normal scan.
        output ??= Path.Combine(AppFolders.DefaultReports,
            options.Person == null
                ? ScanJob.DefaultFolderName(started, options.Case)
                : ScanJob.PersonFolderName(started, options.Case));
        // Resolved against the current directory, so the printed path and the final file listing
        // use the same absolute folder.
        var folder = Path.GetFullPath(output);

        Out($"\n  Forensic Offline v{ScanJob.Version}  (offline)\n  {new string('-', 44)}");
        Out($"  Files to scan : {files.Count}");
        Out("  Values        : " + (options.Reveal ? "REVEALED" : "masked"));
        if (options.Person is { } person)
            Out($"  Find a person : {person.Terms.Count} identifier(s) ({string.Join(", ", person.Terms.Select(t => t.Kind))})");
        Out("  Output        : " + folder + "\n");

        ScanResult result;
        try
        {
            // The scan cannot be cancelled from the console. Only I/O and access errors map to
            // exit code 5; any other exception propagates out of Run.
            result = ScanJob.Run(files, options, rules, folder, ScanJob.DescribeOptions(options, configPath),
                new Progress(p => Out("  " + p.Message)), CancellationToken.None);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Err("[!] Could not write the reports to " + folder + ": " + ex.Message);
            return 5;
        }

        var summary = result.Summary;
        if (names != null && result.LearnedNames.Count > 0)
        {
            // added counts only names new to the list, while LearnedNames.Count counts every name
            // seen in name columns.
            int added = names.Merge(result.LearnedNames, DateTime.Now);
            try
            {
                names.Save(AppFolders.Names);
                Out($"  Names learned  : {added:N0} new ({result.LearnedNames.Count:N0} seen in name columns), added to the names list");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed save is only reported; the scan still exits with 0.
                Err("[!] names.json couldn't be saved: " + ex.Message);
            }
        }

        Out($"\n  {new string('-', 44)}\n  Total findings : {summary.TotalFindings:N0}   (unique values: {summary.UniqueValues:N0})");
        if (summary.Impact is { } impact && impact.People > 0)
            Out($"  People affected: about {impact.People:N0} (affected_people.csv)");

        if (result.Redactions is { } redactions)
        {
            // Only entries that produced a copy are counted. Entries whose copy still holds values
            // are added to the same line.
            var copies = $"  Redacted copies: {redactions.Count(x => x.Copy != null):N0} in {Path.Combine(folder, "redacted")}";
            int stillFound = redactions.Count(x => x.StillFound > 0);
            Out(copies + (stillFound > 0 ? $" ({stillFound:N0} still hold values: see redaction.csv)" : ""));
        }

        // GetValueOrDefault gives 0 for a category with no findings, so every category is printed:
        // the name left-aligned in 11 characters, the count right-aligned in 8 with thousands
        // separators.
        foreach (var category in Detectors.Categories)
            Out($"    {category,-11} {summary.ByCategory.GetValueOrDefault(category),8:N0}");

        if (summary.Person is { } found)
            Out(found.Records == 0
                ? "\n  The person was not found in the evidence."
                : $"\n  The person was found in {found.Records:N0} record(s) in {found.Files:N0} file(s): see person_report.html.");

        Out("\n  Risk per file:");
        foreach (var file in summary.Files)
            Out($"    {file.Risk,-9} {Path.GetFileName(file.Path)}  (score {file.RiskScore}, {file.High} high-severity unique values)");

        if (summary.Truncated)
            Out($"\n  [!] Finding limit reached: {summary.Listed:N0} of {summary.TotalFindings:N0} findings are listed one by one. The other {summary.NotListed:N0}\n" +
                "      are counted in every total and risk rating, and summarised in unlisted_values.jsonl (raise --max-findings to list them).");

        // GetFiles lists only files directly in the folder, sorted ignoring case, so subfolders
        // such as "redacted" are not listed.
        Out("\n  Reports: " + folder + "\n    " +
            string.Join("  ", Directory.GetFiles(folder).Select(f => Path.GetFileName(f)).Order(StringComparer.OrdinalIgnoreCase)) +
            (summary.Encrypted ? "\n    Password protected: open report.html in a browser and enter the password; the data files are in findings-encrypted.zip (7-Zip)." : "") +
            "\n");
        return 0;
    }

    /// <summary>Compares two report folders and writes compare_report.html into the later one.</summary>
    private static int CompareCommand(string[] args)
    {
        // args[1] is the earlier report folder and args[2] the later one, which receives
        // compare_report.html.
        if (args.Length < 3)
        {
            Err("--compare needs two report folders: the earlier one, then the later one.");
            return 2;
        }

        string? password = null;
        // Options are searched from the fourth argument on. The same password is used for both
        // folders; if the option repeats, the last one wins, and an unset variable leaves it null.
        for (int i = 3; i + 1 < args.Length; i++)
            if (Is(args[i], "--password-env")) password = Environment.GetEnvironmentVariable(args[i + 1]);

        try
        {
            var result = ScanCompare.Run(args[1], password, args[2], password);
            var html = ScanCompare.Render(result, args[1], args[2]);
            // The page is encrypted only when a password was given and the later folder holds
            // encrypted reports.
            if (password != null && ReportCrypto.IsEncryptedFolder(args[2]))
                html = ReportCrypto.EncryptHtml(html, password, "Compare scans");
            var path = Path.Combine(args[2], "compare_report.html");
            // UTF8Encoding(false) writes the page without a byte-order mark.
            File.WriteAllText(path, html, new System.Text.UTF8Encoding(false));
            // The page is written before this check, so it exists even when a problem is reported
            // and the exit code is 2.
            if (result.Problem != null)
            {
                Err("[!] " + result.Problem);
                return 2;
            }
            Out($"  {result.New.Count:N0} new, {result.Gone.Count:N0} gone, {result.Same:N0} still there; {result.Files.Count:N0} file(s) changed risk.\n  {path}");
            return 0;
        }
        catch (WrongPasswordException)
        {
            Err("[!] Wrong password (--password-env).");
            return 2;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException)
        {
            Err("[!] The reports couldn't be compared: " + ex.Message);
            return 2;
        }
    }

    /// <summary>Builds a small SQLite database with one live and one deleted row, scans it and
    /// checks both are found and the reports are written.</summary>
    private static int SelfTest()
    {
        // A unique temp folder per run, named from the first 8 hex characters of a GUID.
        var dir = Path.Combine(Path.GetTempPath(), "ForensicOffline", "selftest-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            Directory.CreateDirectory(dir);
            var db = Path.Combine(dir, "selftest.db");
            string version;
            // Pooling=False closes the file when the connection is disposed, so the database can
            // be scanned and the folder deleted afterwards.
            using (var connection = new SqliteConnection("Data Source=" + db + ";Pooling=False"))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                // With secure_delete off, SQLite does not overwrite deleted content, so the bytes
                // of row 2 stay in the file for the scanner to recover.
                command.CommandText = "PRAGMA secure_delete=OFF; CREATE TABLE t(id INTEGER PRIMARY KEY, email TEXT); INSERT INTO t VALUES (1, 'live.person@example.com'); INSERT INTO t VALUES (2, 'deleted.person@example.org'); DELETE FROM t WHERE id = 2;";
                command.ExecuteNonQuery();
                command.CommandText = "SELECT sqlite_version()";
                version = System.Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "?";
            }

            // The scan uses default options and rules and no progress reporter.
            var result = ScanJob.Run(new[] { db }, new ScanOptions(), new Rules(), Path.Combine(dir, "report"),
                new List<string>(), null, CancellationToken.None);
            // The live value must come from a normal SQLite read and the deleted one from carving.
            // EndsWith also accepts a carved value with extra characters in front.
            bool live = result.Findings.Any(f => f.Value == "live.person@example.com" && f.Source == "sqlite");
            bool deleted = result.Findings.Any(f => f.Value.EndsWith("deleted.person@example.org", StringComparison.Ordinal) && f.Source == "carved");
            bool written = Reports.OutputFiles.All(f => File.Exists(Path.Combine(dir, "report", f)));

            Out($"  SQLite {version}: live row {(live ? "found" : "MISSING")}, deleted row {(deleted ? "recovered" : "MISSING")}, reports {(written ? "written" : "MISSING")}");
            Out(live && deleted ? "  Self-test passed." : "  Self-test FAILED.");
            // The exit code depends only on the two rows; the reports check affects only the
            // printed line.
            return live && deleted ? 0 : 1;
        }
        catch (Exception ex)
        {
            Err("  Self-test FAILED: " + ex.GetType().Name + ": " + ex.Message);
            return 1;
        }
        finally
        {
            // Pooled connections are released before the folder is deleted. A failed delete is
            // ignored.
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    /// <summary>
    /// Calls the delegate straight away on the thread that reports, unlike Progress&lt;T&gt;, which
    /// queues each call. Progress lines are therefore printed in the order the scan sends them.
    /// </summary>
    private sealed class Progress : IProgress<ScanProgress>
    {
        private readonly Action<ScanProgress> _report;

        public Progress(Action<ScanProgress> report) => _report = report;

        public void Report(ScanProgress value) => _report(value);
    }
}
