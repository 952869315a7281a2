/*
 * Decides whether scanning is allowed, from a saved licence key and the licensing client's answer.
 * The answer is passed through the trial logic and cached in Decision. RefreshAsync,
 * ActivateAsync, DeactivateAsync and CheckNowAsync each load the saved settings, build a
 * short-lived client for the key and end in Set. Set stores the outcome, marks the instance
 * checked and raises Changed. Backend exposes the same operations as delegates to the shared
 * licence form, and Map converts decisions for it. Summary turns the cached decision into status
 * text, and the static CheckNow re-checks without touching instance state.
 */
using System;
using SelroNix.Ui;
using ForensicOffline.Licensing;
using System.Threading.Tasks;

namespace ForensicOffline.UI;

/// <summary>
/// Thin ForensicOffline specific wrapper around LicensingSettings, SelroNixLicensingClient and the
/// SelroNix name. The bootstrap does the check once, then every part of the app reads the same cached decision.
/// 
/// No licence and no active trial blocks scanning after the bootstrap decision.
/// </summary>
internal sealed class FoLicence
{
    /// <summary>The app code used for the licence and the trial.</summary>
    public const string AppCode = "FOF";
    public const string Vendor = "SelroNix";

    public static readonly string ServerUrl = Environment.GetEnvironmentVariable("FO_LICENCE_SERVER") ?? "https://activate.vendor.example:5443";

    /// <summary>The ForensicOffline marketing page.</summary>
    public const string PageUrl = "https://vendor.example/software/forensicoffline.html";

    // The two plans. Prices are baked in as plain text so the lock screen and the trial message read the same.
    // Changing a price means changing it here (and on the site) once.
    public const string YearlyPlan = "Buy yearly · R49/month";
    public const string LifetimePlan = "Buy lifetime · R999 once";
    public const string PlansSummary = "R49/month billed yearly (R588) or R999 once, everything included";
    public const string LockedNote =
        "Without a licence or the free trial, Forensic Offline doesn't start new scans; earlier reports still open in Results.";

    /// <summary>
    /// The buy-page URL for a plan. Plan is "yearly" or "lifetime"; defaults to the page anchor.
    /// </summary>
    public static string BuyUrl(string? plan = null)
        => plan == null ? "https://vendor.example/software/forensicoffline.html#plan"
           : "https://vendor.example/software/forensicoffline.html?buy=" + plan;

    /// <summary>The decision the bootstrap obtained, or null if nothing could be obtained.</summary>
    public SelroNixLicensingClient.LicenseDecision? Decision { get; private set; }

    /// <summary>True if scanning is allowed.</summary>
    public bool Allowed => Decision?.Allowed == true;

    /// <summary>True when the app is in the free trial (not yet licensed but a trial is running).</summary>
    public bool IsTrial => SelroNixTrial.IsTrial(Decision);

    /// <summary>False until the bootstrap has run. Everything else waits for this.</summary>
    public bool Checked { get; private set; }

    /// <summary>When the last successful server answer arrived, or null if never.</summary>
    public DateTime? LastServerAnswerUtc { get; private set; }

    /// <summary>Raised when Decision changes, so the title and the lock screen can refresh.</summary>
    public event Action? Changed;

    /// <summary>Loads the saved licensing settings.</summary>
    public static LicensingSettings Settings()
    {
        // The load's out result is discarded, so callers get whatever settings object LoadDefault
        // returns and must check IsValidForUse themselves.
        return LicensingSettings.LoadDefault(Vendor, AppCode, out _);
    }

    /// <summary>
    /// Passed to every client as its cache location and shown by the licence form.
    /// </summary>
    private static string CacheFolder => LicensingSettings.GetDefaultFolder(Vendor, AppCode);

    /// <summary>
    /// Each call builds a new client; every caller disposes it with a using declaration when the
    /// method or delegate ends.
    /// </summary>
    private static SelroNixLicensingClient Client(string key)
        => new SelroNixLicensingClient(ServerUrl, AppCode, key, CacheFolder);

    // --- bootstrap ----------------------------------------------------------

    /// <summary>
    /// The bootstrap check. Checks if there is a usable key, otherwise leaves the trial/locked state.
    /// 
    /// <paramref name="online"/> forces a live round trip.
    /// </summary>
    public async Task RefreshAsync(bool online = false)
    {
        // Stays null when there is no usable key or the check throws, so Set then applies the
        // trial state alone.
        SelroNixLicensingClient.LicenseDecision? decision = null;
        try
        {
            LicensingSettings s = Settings();
            if (s.IsValidForUse(out _))
            {
                using SelroNixLicensingClient client = Client(s.LicenseKey);
                // The online flag picks ValidateNowAsync, the live round trip; otherwise
                // CheckAsync takes the client's normal path.
                decision = online ? await client.ValidateNowAsync() : await client.CheckAsync();
                Note(decision);
            }
        }
        catch { decision = null; }
        // Outside the try, so Checked becomes true and Changed fires even when the check failed.
        Set(decision);
    }

    /// <summary>Activates a License Key on this machine and refreshes.</summary>
    public async Task<SelroNixLicensingClient.LicenseDecision> ActivateAsync(string key)
    {
        LicensingSettings s = Settings();
        // The key and server are saved before activation is tried, so a refused key still stays in
        // the settings.
        s.ServerUrl = ServerUrl;
        s.LicenseKey = key.Trim();
        s.SaveDefault(Vendor, AppCode, out _);

        using SelroNixLicensingClient client = Client(s.LicenseKey);
        SelroNixLicensingClient.LicenseDecision decision = await client.ActivateAsync();
        Note(decision);
        // IsActivated is persisted only when the server allowed the activation.
        if (decision.Allowed) { s.IsActivated = true; s.SaveDefault(Vendor, AppCode, out _); }
        // A refused decision is not cached; Set(null) leaves the app in the trial or locked state,
        // while the caller still gets the refusal to display.
        Set(decision.Allowed ? decision : null);
        return decision;
    }

    /// <summary>Frees the current key's activation on this machine.</summary>
    public async Task<SelroNixLicensingClient.LicenseDecision?> DeactivateAsync()
    {
        LicensingSettings s = Settings();
        // Null means there was no usable key to free; the backend delegate maps this null straight
        // through.
        if (!s.IsValidForUse(out _)) return null;
        using SelroNixLicensingClient client = Client(s.LicenseKey);
        SelroNixLicensingClient.LicenseDecision decision = await client.DeactivateAsync();
        // The local flag is cleared and the decision dropped whatever the server answered.
        s.IsActivated = false; s.SaveDefault(Vendor, AppCode, out _);
        Set(null);
        return decision;
    }

    /// <summary>A live check for the "Check now" button. Shows the real answer, bypassing the local cache.</summary>
    public async Task<SelroNixLicensingClient.LicenseDecision?> CheckNowAsync()
    {
        LicensingSettings s = Settings();
        if (!s.IsValidForUse(out _)) return null;
        using SelroNixLicensingClient client = Client(s.LicenseKey);
        SelroNixLicensingClient.LicenseDecision decision = await client.ValidateNowAsync();
        Note(decision);
        Set(decision);
        return decision;
    }

    // --- the Licence form's backend ----------------------------------------

    /// <summary>
    /// The backend for the shared Licence form, wired to the licensing server, the machine identity and the free trial.
    /// The delegates read the current state each time they are asked.
    /// </summary>
    internal LicenceBackend Backend()
    {
        // Built once per backend, so the machine name and id are snapshots, unlike the delegates
        // that reload settings on each call.
        MachineIdentity machine = MachineIdentity.Build();
        return new LicenceBackend
        {
            BuyUrl = BuyUrl(),
            ServerUrl = ServerUrl,
            KeyHint = "FOF-XXXX-XXXX-XXXX",
            Summary = PlansSummary,
            Plans = new[] { new LicencePlan(YearlyPlan, BuyUrl("yearly"), true), new LicencePlan(LifetimePlan, BuyUrl("lifetime"), false) },
            LockedNote = LockedNote,

            SavedKey = () => Settings().LicenseKey ?? "",
            IsActivated = () => Settings().IsActivated,

            // Reads the current answer through the client's normal check. It leaves the app's decision alone.
            Current = async () =>
            {
                LicensingSettings s = Settings();
                // Returns null without a usable key, which the form reads as no licence
                // information.
                if (!s.IsValidForUse(out _)) return null;
                using SelroNixLicensingClient client = Client(s.LicenseKey);
                // Neither Note nor Set is called, so this read does not change Decision or
                // LastServerAnswerUtc.
                return Map(await client.CheckAsync());
            },
            CheckNow = async () => { var d = await CheckNowAsync(); return d == null ? null : Map(d); },
            Activate = async key => Map(await ActivateAsync(key)),
            Deactivate = async () => { var d = await DeactivateAsync(); return d == null ? null : Map(d); },

            Trial = () => { var t = SelroNixTrial.State(AppCode); return (t.IsActive, t.DaysLeft, t.EndsUtc); },

            MachineName = machine.MachineName,
            MachineId = machine.MachineHash,
            LicenceFolder = CacheFolder
        };
    }

    /// <summary>The shell-neutral shape the shared Licence form draws from a decision.</summary>
    static LicenceInfo Map(SelroNixLicensingClient.LicenseDecision d)
    {
        bool allowed = d.Allowed;
        // Both online sources count as Online, and the three cache and offline sources map one to
        // one; any other source falls through to Trial.
        LicenceSource source =
            d.Source is SelroNixLicensingClient.LicenseDecision.DecisionSource.OnlineValidate
                      or SelroNixLicensingClient.LicenseDecision.DecisionSource.OnlineActivate ? LicenceSource.Online
          : d.Source == SelroNixLicensingClient.LicenseDecision.DecisionSource.CacheFresh ? LicenceSource.Saved
          : d.Source == SelroNixLicensingClient.LicenseDecision.DecisionSource.CacheGrace ? LicenceSource.OfflineGrace
          : d.Source == SelroNixLicensingClient.LicenseDecision.DecisionSource.OfflineBlocked ? LicenceSource.OfflineBlocked
          : LicenceSource.Trial;
        string status = d.Status;
        string message = d.Message;
        DateTime? expires = d.ExpiresUtc;
        int active = d.ActiveActivations;
        int max = d.MaxActivations;
        DateTime? seen = d.LastValidatedUtc;
        // The server's BillingType ("Annual" / "OneOff") as a friendly plan name.
        string? billingType = d.BillingType switch
        {
            "Annual" => "Yearly",
            "OneOff" => "Lifetime",
            { Length: > 0 } raw => raw,
            _ => null
        };
        // The last argument is the whole grace days left, counted from the last validation. For
        // example, 2.3 days remaining rounds up to 3, and once the grace has passed the negative
        // count is clamped to 0.
        return new LicenceInfo(allowed, source, status, message, expires, active, max, seen,
            billingType, null, d.OnlineError,
            Math.Max(0, (int)Math.Ceiling((d.LastValidatedUtc + SelroNixLicensingClient.DefaultOfflineGrace - DateTime.UtcNow).TotalDays)));
    }

    private void Note(SelroNixLicensingClient.LicenseDecision decision)
    {
        // Only answers that came from the server update the timestamp; cached or offline decisions
        // leave it unchanged.
        if (decision.Source is SelroNixLicensingClient.LicenseDecision.DecisionSource.OnlineValidate
                            or SelroNixLicensingClient.LicenseDecision.DecisionSource.OnlineActivate)
            LastServerAnswerUtc = DateTime.UtcNow;
    }

    private void Set(SelroNixLicensingClient.LicenseDecision? serverDecision)
    {
        // Apply receives a null server decision when there is no key, a failure or a refusal, and
        // its result becomes the cached decision.
        Decision = SelroNixTrial.Apply(serverDecision, AppCode);
        Checked = true;
        Changed?.Invoke();
    }

    // --- the explicit re-check ---------------------------------------------

    /// <summary>
    /// Re-checks the licence synchronously. When there is no usable key or the check fails, Apply still reports
    /// the trial state.
    /// </summary>
    public static bool CheckNow()
    {
        SelroNixLicensingClient.LicenseDecision? decision = null;
        try
        {
            LicensingSettings s = Settings();
            // Same gate as RefreshAsync; without a usable key the decision stays null and only the
            // trial state decides.
            if (s.IsValidForUse(out _))
            {
                using SelroNixLicensingClient client = Client(s.LicenseKey);
                // CheckAsync (not ValidateNowAsync) goes through the client's normal path.
                decision = client.CheckAsync().GetAwaiter().GetResult();
            }
        }
        catch { decision = null; }
        // Static, so the result is returned but never stored; Decision, Checked and Changed are
        // untouched.
        return SelroNixTrial.Apply(decision, AppCode)?.Allowed == true;
    }

    /// <summary>Short human status for the title bar and menus.</summary>
    public string Summary()
    {
        // Anything shown before the bootstrap would misreport, so the text waits for Checked.
        if (!Checked) return "Checking the licence…";
        // Keeps only the part of the trial message before the first " - ". For example, "A - B"
        // yields "A.".
        if (IsTrial)
            return Decision!.Message.Split(" - ", StringSplitOptions.None)[0] + ".";
        if (Allowed)
        {
            // Same plan mapping as Map, but an empty string replaces null so the plan part can
            // simply be omitted.
            string billingType = Decision!.BillingType switch { "Annual" => "Yearly", "OneOff" => "Lifetime", { Length: > 0 } raw => raw, _ => "" };
            // For example, "Annual" becomes "Yearly", which gives ": yearly plan".
            string plan = billingType.Length > 0 ? ": " + billingType.ToLowerInvariant() + " plan" : "";
            // The expiry is converted to local time and shown as day, abbreviated month and year.
            string until = Decision.ExpiresUtc is { } expires ? $", paid up to {expires.ToLocalTime():d MMM yyyy}" : "";
            return "Licensed" + plan + until + ".";
        }

        // Not allowed and not a trial. Before the copy is registered nothing has started yet, so say so plainly.
        if (!AppRegistration.IsRegistered(AppCode))
            return "Locked: register this copy (the email you downloaded Forensic Offline with) to start your 14-day free trial.";

        // Expired or otherwise blocked. When the decision has a status, show its message with the trailing full stop
        // trimmed so we don't print "..". Fall back to the trial's own account of why it locked.
        if (Decision is { Status.Length: > 0 } d && !string.IsNullOrWhiteSpace(d.Message))
            return "Locked: " + d.Message.TrimEnd('.') + ". Scanning is off until Forensic Offline is licensed.";
        // Reached when there is no decision, or its status or message is empty.
        return "Locked: " + SelroNixTrial.State(AppCode).Describe() + " Scanning is off until Forensic Offline is licensed.";
    }
}
