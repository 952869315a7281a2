/*
 * Finds, downloads, checks and installs newer releases of the running program. FindDailyAsync
 * limits requests with a small JSON state file per edition. Its lookup tells an answered "nothing
 * new" apart from a site that never answered. Parse accepts only a bare .exe name, a parseable
 * version, a 64-digit hex SHA-256 and an https URL on the site's host. DownloadAsync streams into
 * a .partial file while hashing it, CheckSignature compares the publisher through WinVerifyTrust,
 * and Apply either runs an installer or swaps the program file. When the swap needs elevation,
 * Apply starts the download elevated, and HandleStartup in that copy does the swap and reports
 * back through its exit code.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Win32;

namespace SelroNix.Ui;

public static class Updates
{
    /// <summary>
    /// Per-edition record written by SaveState and read by LoadState. CheckedUtc stays at its
    /// default until the site has answered once, and LastCheck reports that as never checked.
    /// Reached starts true, so a new or unreadable state file does not claim the site was
    /// unreachable. Found caches the last answered release, so launches inside the 24-hour window
    /// can still offer it without a request.
    /// </summary>
    private sealed class State
    {
        public DateTime CheckedUtc { get; set; }
        /// <summary>
        /// Set on every attempt, answered or not, unlike CheckedUtc.
        /// </summary>
        public DateTime TriedUtc { get; set; }
        public UpdateRelease? Found { get; set; }
        /// <summary>
        /// Version string the user chose to skip; FindDailyAsync compares it to the cached
        /// release's version by exact string match.
        /// </summary>
        public string? Skipped { get; set; }
        public bool Reached { get; set; } = true;
    }

    /// <summary>
    /// Default for every site parameter; Parse also uses its host to decide which download URLs it
    /// accepts.
    /// </summary>
    public static readonly string Site = Environment.GetEnvironmentVariable("SELRONIX_SITE") ?? "https://selronix.example";
    /// <summary>
    /// Minimum gap between answered checks in FindDailyAsync; an attempt that got no answer does
    /// not count toward it.
    /// </summary>
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(24);

    /* The launch argument the elevated copy runs the swap with. */
    public const string ApplyArgument = "--selronix-apply-update";

    /// <summary>
    /// Action identifier passed to WinVerifyTrust in IsTrusted; the verify call and the closing
    /// call both pass this same one.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Called with a zero length and no buffer only for its return code, so the package name itself
    /// is never read.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);

    /// <summary>
    /// The Guid is marshalled as a pointer to the identifier, which is how the native function
    /// takes its action argument.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    /// <summary>
    /// Managed mirror of the native trust data structure. IsTrusted sets cbStruct from this layout,
    /// so the fields must keep the native order and widths. hWVTStateData is filled in by the
    /// verify call and has to reach the close call unchanged.
    /// </summary>
    private struct WinTrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    /// <summary>
    /// Describes the file to check; StructureToPtr in IsTrusted copies the path string into
    /// unmanaged memory, and DestroyStructure frees it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    /* Updates are fetched to here and handed off. */
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelroNix", "Updates");

    /* Four digits always, whatever the manifest happens to say - so a
       "9.0.0" and a "9.0.0.0" compare as equal. */
    public static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    public static Version CurrentVersion => Normalize(
        Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0));

    /* A zero revision is trimmed, so 10.3.0.0 reads as 10.3.0. */
    public static string Display(Version v) => v.Revision > 0 ? v.ToString(4) : v.ToString(3);

    /* A machine or user switched off by Group Policy. */
    public static bool IsTurnedOff()
    {
        // Machine policy is read before user policy. A nonzero integer named Disabled under either
        // hive is enough, and a value of any other type is ignored.
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            // A hive that cannot be opened or read counts as having no policy, so only a readable
            // setting turns updates off.
            try
            {
                using var key = hive.OpenSubKey(@"SOFTWARE\Policies\SelroNix\Updates");
                if (key?.GetValue("Disabled") is int n && n != 0) return true;
            }
            catch
            {
                // Defaults on.
            }
        }
        return false;
    }

    /* A packaged install is updated by its store, not in-app. */
    public static bool IsStoreInstall()
    {
        try
        {
            // Any return other than the no-package code counts as packaged, including the
            // buffer-too-small result a packaged process gets for this zero length. If the call
            // throws, the catch below treats the process as an ordinary install.
            int length = 0;
            /* APPMODEL_ERROR_NO_PACKAGE (15700) - the process has no
               package identity. */
            return GetCurrentPackageFullName(ref length, null) != 15700;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Turns a manifest into a release, or into null, and rejects rather than repairs. fileName
    /// must be a bare name ending in .exe, so "sub\x.exe" fails because GetFileName returns only
    /// "x.exe". version must parse, sha256 must be 64 hex digits, and url must be absolute https on
    /// the same host as site. sizeBytes is optional and reads as 0 when it is absent or not an
    /// integer.
    /// </summary>
    public static UpdateRelease? Parse(string json, string? site = null)
    {
        site ??= Site;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Gives null for a missing property or a non-string value such as a number, so a
            // mistyped field fails the checks below instead of throwing.
            string? Prop(string name) =>
                root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
                    ? p.GetString() : null;

            var fileName = Prop("fileName");
            var version = Prop("version");
            var url = Prop("url");
            var sha = Prop("sha256");
            long size = root.TryGetProperty("sizeBytes", out var s) && s.TryGetInt64(out var n) ? n : 0;

            /* No usable release is a null, not an exception - a site suffering
               a bad deploy must read as "no update this time". */
            if (string.IsNullOrWhiteSpace(fileName) || fileName != Path.GetFileName(fileName)
                || !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
            if (version is null || !Version.TryParse(version, out _)) return null;
            if (sha is null || sha.Length != 64 || !IsHex(sha)) return null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps
                || !u.Host.Equals(new Uri(site).Host, StringComparison.OrdinalIgnoreCase)) return null;

            // The hash is lowercased because DownloadAsync and Sha256Async produce lowercase hex
            // and compare with plain string equality.
            return new UpdateRelease(fileName, version, u.ToString(), size, sha.ToLowerInvariant());
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// Accepts both letter cases. An empty string passes here, so the length check in Parse, which
    /// runs first, is what rejects it.
    /// </summary>
    private static bool IsHex(string s)
    {
        foreach (var c in s)
        {
            if (!Uri.IsHexDigit(c)) return false;
        }
        return true;
    }

    /// <summary>
    /// Same lookup without the reached flag, the daily limit, the state file or the policy and
    /// store checks; null means either nothing newer or no answer.
    /// </summary>
    public static async Task<UpdateRelease?> FindAsync(
        string slug, Version current, HttpMessageHandler? handler = null,
        string? site = null, CancellationToken cancel = default) =>
        (await LookUpAsync(slug, current, handler, site ?? Site, cancel).ConfigureAwait(false)).Release;

    /* Why the bool matters: "no release published for this edition" is
       the site saying so, and the edition really is up to date. A
       request that never got an answer says nothing at all, and has to
       be able to say that. */
    private static async Task<(bool Reached, UpdateRelease? Release)> LookUpAsync(
        string slug, Version current, HttpMessageHandler? handler,
        string site, CancellationToken cancel)
    {
        try
        {
            // The client does not take ownership of a supplied handler, so the caller's handler
            // outlives this call and can be reused.
            using var http = handler is null ? new HttpClient() : new HttpClient(handler, false);
            http.Timeout = TimeSpan.FromSeconds(15);
            // The slug is escaped so it stays a single path segment, and a trailing slash on site
            // is trimmed to avoid a doubled separator.
            using var response = await http.GetAsync(
                site.TrimEnd('/') + "/api/downloads/" + Uri.EscapeDataString(slug), cancel)
                .ConfigureAwait(false);

            // A 404 is an answer meaning no release for this edition. Any other non-success
            // status, a timeout after 15 seconds, a network error or a cancellation counts as not
            // reached.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return (true, null);
            if (!response.IsSuccessStatusCode) return (false, null);

            // A 200 whose manifest Parse rejects still counts as reached, so a bad deploy reads as
            // up to date rather than unreachable.
            var release = Parse(await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false), site);
            // Only a release whose ParsedVersion is strictly greater than the normalized current
            // version is returned; an equal or older one gives reached with null.
            return (true, release is not null && release.ParsedVersion > Normalize(current)
                ? release : null);
        }
        catch
        {
            return (false, null);
        }
    }

    /* When this machine last actually got an answer from the site, and
       whether the last try reached it. */
    public static (DateTime? Checked, bool Reached) LastCheck(string slug, string? folder = null)
    {
        // A missing or unreadable state file gives a fresh State, which reads as never checked and
        // reached.
        var st = LoadState(folder ?? Folder, slug);
        return (st.CheckedUtc == default ? (DateTime?)null : st.CheckedUtc, st.Reached);
    }

    /* One file per edition, in the folder this all already lives in -
       no registry, so removing the folder removes every trace of it. */
    private static string StatePath(string folder, string slug) =>
        Path.Combine(folder, slug.ToLowerInvariant() + ".json");

    /// <summary>
    /// Any read or JSON failure yields a fresh State instead of an exception. Its CheckedUtc is at
    /// the minimum, so the next FindDailyAsync asks the site.
    /// </summary>
    private static State LoadState(string folder, string slug)
    {
        try
        {
            return JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath(folder, slug))) ?? new();
        }
        catch
        {
            return new();
        }
    }

    /// <summary>
    /// Creates the folder on first use. Write failures are dropped, so the caller keeps working
    /// from the state it holds in memory for this launch.
    /// </summary>
    private static void SaveState(string folder, string slug, State state)
    {
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(StatePath(folder, slug), JsonSerializer.Serialize(state));
        }
        catch
        {
            // Losing one check is harmless - we just ask again next launch.
        }
    }

    /* The "on launch (at most once per 24 hours)" check: at most one
       answered request a day, unless forced. Asking and then not
       installing still counts - otherwise a user who says "later" gets
       asked on every single launch, which is exactly what this exists
       to prevent. */
    public static async Task<UpdateRelease?> FindDailyAsync(
        string slug, Version current, bool force = false,
        HttpMessageHandler? handler = null, string? site = null,
        string? folder = null, Func<DateTime>? utcNow = null)
    {
        // Store installs and machines turned off by policy never reach the network or touch the
        // state file.
        if (IsStoreInstall() || IsTurnedOff()) return null;

        folder ??= Folder;
        var now = (utcNow ?? (() => DateTime.UtcNow))();
        var state = LoadState(folder, slug);
        // Asks when forced, when at least 24 hours have passed, or when the stored time lies in
        // the future because the clock moved back. A state never saved has CheckedUtc at
        // DateTime.MinValue, so the first launch always asks. Example: answered at 08:00 and
        // relaunched at 07:00 the next day is 23 hours, so the cached Found is used without a
        // request.
        if (force || now - state.CheckedUtc >= CheckEvery || now < state.CheckedUtc)
        {
            // No cancellation token is passed, so the only limit on this request is the 15-second
            // client timeout.
            var (reached, release) = await LookUpAsync(slug, current, handler, site ?? Site, default)
                .ConfigureAwait(false);
            state.TriedUtc = now;
            state.Reached = reached;
            if (reached)
            {
                /* Only an answer - a release found now or none - restarts
                   the clock; an unreachable site is asked again, not put
                   off for a day. */
                state.Found = release;
                state.CheckedUtc = now;
            }
            // Saved even when unreached, so LastCheck reports the failed try.
            SaveState(folder, slug, state);
        }
        // Fresh or cached, the release is compared again against the current version, so a cached
        // release already installed by an earlier update is not offered again.
        var found = state.Found;
        if (found is null || found.ParsedVersion <= Normalize(current)) return null;
        // A skip holds only for that exact version string; a later release, or a forced check,
        // offers again.
        if (!force && found.Version == state.Skipped) return null;
        return found;
    }

    /* True the first time a given release is offered on this machine -
       tracking the version offered (not a bare yes/no) means every later
       release gets its own first look too. */
    public static bool FirstOffer(string slug, UpdateRelease release, string? folder = null)
    {
        folder ??= Folder;
        var marker = Path.Combine(folder, slug.ToLowerInvariant() + ".offered");
        try
        {
            // The marker holds only the last version offered. A different version, a missing file
            // or a read error makes this return true and rewrite the marker.
            if (File.Exists(marker) && File.ReadAllText(marker).Trim() == release.Version)
                return false;
            Directory.CreateDirectory(folder);
            File.WriteAllText(marker, release.Version);
        }
        catch
        {
            // Worst case is one extra prompt - never a reason to skip the offer.
        }
        return true;
    }
    /// <summary>
    /// Records the skip in the same state file FindDailyAsync reads and keeps the rest of that
    /// state as loaded.
    /// </summary>
    public static void Skip(string slug, UpdateRelease release, string? folder = null)
    {
        folder ??= Folder;
        var st = LoadState(folder, slug);
        st.Skipped = release.Version;
        SaveState(folder, slug, st);
    }

    /// <returns>Where the file landed.</returns>
    public static async Task<string> DownloadAsync(
        UpdateRelease release, IProgress<int>? percent = null, HttpMessageHandler? handler = null,
        string? folder = null, CancellationToken cancel = default)
    {
        folder ??= Folder;
        Directory.CreateDirectory(folder);
        // For a release from Parse the file name has no directory part, so the target stays inside
        // folder.
        var target = Path.Combine(folder, release.FileName);

        /* Already fetched and intact? Nothing to do. */
        if (File.Exists(target) && await Sha256Async(target, cancel).ConfigureAwait(false) == release.Sha256)
        {
            percent?.Report(100);
            return target;
        }

        /* Into a .partial beside it and only promoted once the hash is
           right - so a cancelled or corrupted download can never be
           picked up and run later. */
        var partial = target + ".partial";
        using var http = handler is null ? new HttpClient() : new HttpClient(handler, false);
        // No overall timeout, because a large file can take long; cancel is how the download is
        // stopped.
        http.Timeout = Timeout.InfiniteTimeSpan;
        // ResponseHeadersRead returns once the headers arrive, so the body streams through the
        // loop below instead of being buffered whole in memory.
        using var response = await http.GetAsync(release.Url,
            HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
        // A non-success status throws here, before any .partial file is created.
        response.EnsureSuccessStatusCode();

        // Progress needs a total: Content-Length first, then the manifest size. If both are absent
        // or zero, nothing is reported during the download.
        long total = response.Content.Headers.ContentLength ?? release.SizeBytes;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // FileMode.Create truncates any .partial left by an earlier attempt, so a stale tail is
        // never kept.
        using (var source = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false))
        using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true))
        {
            var buffer = new byte[64 * 1024];
            long done = 0;
            int lastReported = -1;
            int read;
            while ((read = await source.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0)
            {
                // Each chunk is hashed as it is written, so the file is never read back to check
                // it.
                hash.AppendData(buffer, 0, read);
                await file.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                done += read;
                if (total > 0)
                {
                    // Example: a total of 200,000,000 bytes with 50,000,000 done gives 25. Min
                    // caps the value when more bytes arrive than stated. Report fires only when
                    // the whole percentage changes, so there are at most 101 reports.
                    var p = (int)Math.Min(100, done * 100 / total);
                    if (p != lastReported) { percent?.Report(p); lastReported = p; }
                }
            }
        }

        // Checked after both streams are closed, so the .partial is complete on disk before it is
        // deleted or promoted.
        if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != release.Sha256)
        {
            TryDelete(partial);
            throw new InvalidDataException(
                "The download doesn't match the checksum SelroNix published, so it wasn't installed. Try again later.");
        }

        // Overwrite is allowed because any file already at target failed the hash check above.
        File.Move(partial, target, true);
        return target;
    }

    /// <summary>
    /// Returns lowercase hex, the same form Parse stores, so results compare with ==.
    /// </summary>
    public static async Task<string> Sha256Async(string path, CancellationToken cancel = default)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, true);
        var hash = await SHA256.HashDataAsync(stream, cancel).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /* The download has to be signed by the *same publisher as the
       running copy* - not merely "validly signed". Accepting any valid
       signature would let some other publisher's certificate pass too.

       Fail closed on a mismatch, which includes the download arriving
       unsigned. The one case there's nothing to compare against - an
       unsigned running copy, i.e. a dev build - skips the check. */
    public static void CheckSignature(string downloaded, string currentExe)
    {
        // The running file's signer is the reference. SignerOf gives null for an unsigned or
        // untrusted file, and that skips the check.
        var expected = SignerOf(currentExe);
        if (expected is null) return; /* Not a signed build - dev checkout. */

        // The download must both pass WinVerifyTrust and carry exactly the same subject string,
        // compared case-sensitively.
        if (!IsTrusted(downloaded) || SignerOf(downloaded) != expected)
            throw new InvalidDataException(
                "The download isn't signed by SelroNix, so it wasn't installed.");
    }

    /* Compared on the certificate's whole subject rather than its
       thumbprint, so a renewed certificate from the same publisher
       still matches. */
    private static string? SignerOf(string path)
    {
        // A subject is only read from a file WinVerifyTrust accepted. Any exception, such as a
        // file with no signature to read, gives null.
        try
        {
            return IsTrusted(path)
                ? X509Certificate.CreateFromSignedFile(path).Subject
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Does no hash or signature check of its own on downloaded. The result tells the caller
    /// whether an installer took over or the file was swapped.
    /// </summary>
    public static UpdateApplied Apply(
        UpdateRelease release, string downloaded, string currentExe)
    {
        /* The installer replaces this copy and relaunches it itself. */
        if (release.IsInstaller)
        {
            // ShellExecute starts the installer as a separate process with these switches; Apply
            // does not wait for it.
            Process.Start(new ProcessStartInfo(downloaded,
                "/SILENT /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS") { UseShellExecute = true });
            return UpdateApplied.InstallerStarted;
        }

        /* Swap in place (see SwapInPlace). Where the program folder can't
           be written without elevation, the downloaded copy is started
           elevated to do the same swap. */
        try
        {
            // Only UnauthorizedAccessException leads to elevation; other errors, such as an
            // IOException over a locked spare, propagate from Apply.
            SwapInPlace(downloaded, currentExe);
        }
        catch (UnauthorizedAccessException)
        {
            // The current path is quoted so a location with spaces arrives as the single second
            // argument HandleStartup expects.
            var elevated = new ProcessStartInfo(
                downloaded, $"{ApplyArgument} \"{currentExe}\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // A declined elevation prompt surfaces as an exception from Process.Start to the
            // caller.
            using var process = Process.Start(elevated)
                ?? throw new InvalidOperationException("The update couldn't start.");
            // Blocks the calling thread until the elevated copy has finished the swap and exited.
            process.WaitForExit();

            /* The elevated swap failed too - say that, rather than
               re-reporting the first error. */
            if (process.ExitCode != 0)
                throw new InvalidOperationException(
                    "Windows didn't let the update replace the program file.");
        }
        // Swapped is returned for both the direct swap and the elevated one.
        return UpdateApplied.Swapped;
    }

    /* The running file is moved aside and the new one copied to its
       name - a running exe can be renamed but not overwritten.

       If the copy fails midway, restore the old file rather than leave
       a half-written exe at the name the next launch will try to open. */
    public static void SwapInPlace(string newFile, string target)
    {
        // A spare from an earlier swap is removed first; if a process still holds it, Delete
        // throws before anything has been moved.
        var spare = target + ".old";
        if (File.Exists(spare)) File.Delete(spare);
        // Renaming works while the exe is running and frees the name for the copy.
        File.Move(target, spare);
        try
        {
            // Overwrite is off because the name was just vacated; a file appearing there in
            // between makes the copy fail into the restore path.
            File.Copy(newFile, target, false);
        }
        catch
        {
            // A partly written copy is removed before the original is moved back under its name.
            TryDelete(target);
            File.Move(spare, target);
            throw;
        }
    }

    /// <summary>
    /// Starts a new process from the given path; it does not end the current one.
    /// </summary>
    public static void Restart(string exe)
    {
        /* The old process is still running right now - the caller exits
           as it winds down. */
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
    }

    /* Called first thing in Main. With the apply argument this is the
       elevated copy started by Apply: it swaps itself into place and
       returns the exit code Apply waits on. Otherwise it cleans up after
       the last update and returns null. */
    public static int? HandleStartup(string[] args)
    {
        // Only the exact two-argument form built by Apply enters the swap; any other argument list
        // takes the normal path.
        if (args.Length == 2 && args[0] == ApplyArgument)
        {
            try
            {
                /* Named by path rather than assumed, so any install
                   location works. */
                var target = Path.GetFullPath(args[1]);
                // This process is the elevated downloaded copy, so its own path is the new file to
                // copy in.
                var fromFile = Environment.ProcessPath;

                /* Only ever swaps a .exe, and only onto one that already
                   exists - so this can't be turned around on some other,
                   unrelated file. */
                if (fromFile is null || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    || !File.Exists(target)) return 2;
                // Exit codes read by Apply: 0 means swapped, 1 means the swap threw after
                // SwapInPlace tried to restore the old file, and 2 means a precondition failed and
                // nothing was touched.
                SwapInPlace(fromFile, target);
                return 0;
            }
            catch
            {
                return 1;
            }
        }
        // A normal launch cleans up and returns null so Main carries on.
        CleanUp();
        return null;
    }

    public static void CleanUp()
    {
        /* The spare left behind by SwapInPlace, once the process it
           belonged to has exited. */
        if (Environment.ProcessPath is { } self)
            TryDelete(self + ".old");

        try
        {
            // Only the default Folder is swept, so files in a custom folder passed to
            // DownloadAsync are not cleaned here.
            if (!Directory.Exists(Folder)) return;
            foreach (var file in Directory.EnumerateFiles(Folder))
            {
                // Age is measured from the last write time in UTC, so a download reused by its
                // hash keeps the age of its first write.
                var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(file);
                /* A .partial that old was left behind by a run that never
                   came back for it - nothing is still writing to it. */
                var reap = file.EndsWith(".partial", StringComparison.OrdinalIgnoreCase) && age > TimeSpan.FromDays(1)
                        || file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && age > TimeSpan.FromDays(7);
                // && binds tighter than ||, so this reads as a stale .partial or a stale .exe.
                // Everything else, including the .json state and the .offered markers, is left
                // alone. Example: an .exe written eight days ago is deleted, and one written six
                // days ago stays.
                if (reap) TryDelete(file);
            }
        }
        catch
        {
            // Cleanup is best effort.
        }
    }

    /// <summary>
    /// Used wherever a leftover may still be locked; failures are swallowed and left for a later
    /// CleanUp.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* Locked - next run's cleanup will get it. */ }
    }

    public static bool IsTrusted(string path)
    {
        var fileInfo = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path };
        // The trust data holds a raw pointer to this unmanaged copy. It must outlive both
        // WinVerifyTrust calls, and the finally block releases it.
        var infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, infoPtr, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,              /* no UI */
                fdwRevocationChecks = 0,     /* none - keeps this offline */
                dwUnionChoice = 1,           /* a file, not a catalogue */
                pFile = infoPtr,
                dwStateAction = 1,           /* WTD_STATEACTION_VERIFY */
                dwProvFlags = 0x00000010     /* WTD_REVOCATION_CHECK_NONE */
            };
            // Zero is the only result treated as trusted; any error code, including the one for an
            // unsigned file, gives false.
            var result = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
            // The close call releases the state data the verify call allocated; its result is
            // ignored.
            data.dwStateAction = 2;          /* WTD_STATEACTION_CLOSE */
            WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
            return result == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
        finally
        {
            // DestroyStructure frees the path string StructureToPtr allocated before the block
            // itself is freed.
            Marshal.DestroyStructure<WinTrustFileInfo>(infoPtr);
            Marshal.FreeHGlobal(infoPtr);
        }
    }
}
