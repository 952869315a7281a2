/*
 * The free trial: 14 days from the moment this copy was registered (AppRegistration). Apply
 * lets an allowed server decision stand; otherwise, while the trial runs, it answers with a
 * trial decision, and after it the refusal (or a locked decision) stands.
 */
using SelroNix.Ui;

namespace ForensicOffline.Licensing;

internal static class SelroNixTrial
{
    public const int Days = 14;

    public sealed record TrialState(bool IsActive, int DaysLeft, DateTime EndsUtc, bool Registered)
    {
        public string Describe() => !Registered ? "this copy is not registered, so its free trial has not started."
            : IsActive ? $"free trial, {DaysLeft} day{(DaysLeft == 1 ? "" : "s")} left."
            : $"the free trial ended on {EndsUtc.ToLocalTime():d MMM yyyy}.";
    }

    public static TrialState State(string appCode)
    {
        DateTime? start = AppRegistration.Install(appCode).RegisteredUtc;
        DateTime ends = (start ?? DateTime.UtcNow).AddDays(Days);
        bool active = start != null && DateTime.UtcNow < ends;
        return new TrialState(active, start == null ? Days : active ? (int)Math.Ceiling((ends - DateTime.UtcNow).TotalDays) : 0, ends, start != null);
    }

    public static bool IsTrial(SelroNixLicensingClient.LicenseDecision? d)
        => d?.Source == SelroNixLicensingClient.LicenseDecision.DecisionSource.Trial;

    public static SelroNixLicensingClient.LicenseDecision? Apply(SelroNixLicensingClient.LicenseDecision? decision, string appCode)
    {
        if (decision?.Allowed == true) return decision;
        var t = State(appCode);
        if (!t.IsActive) return decision;
        return new SelroNixLicensingClient.LicenseDecision
        {
            Allowed = true, Source = SelroNixLicensingClient.LicenseDecision.DecisionSource.Trial, Status = "trial",
            Message = $"Free trial: {t.DaysLeft} day{(t.DaysLeft == 1 ? "" : "s")} left - everything works until {t.EndsUtc.ToLocalTime():d MMM yyyy}",
            ExpiresUtc = t.EndsUtc, LastValidatedUtc = DateTime.UtcNow
        };
    }
}
