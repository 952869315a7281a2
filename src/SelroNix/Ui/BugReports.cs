/*
 * Validates and packages a bug report, posts it as JSON, and turns the endpoint's reply into an
 * Answer that the dialog can show. SendAsync trims and checks the description, drops an oversized
 * screenshot, looks up the install id, and builds an anonymous body that PostAsJsonAsync
 * serializes. Details repeats the same version, OS and PC values for the dialog's footer.
 * Registration lookups are wrapped so that a failure gives null, and every send failure becomes an
 * Answer rather than an exception.
 */
namespace SelroNix.Ui;

using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;

/// <summary>Sends a bug report (what went wrong + a screenshot of the window) to SelroNix's
/// /api/bugs endpoint. Used by the "Report a bug" dialog, which builds it from the window it's
/// called on.</summary>
public static class BugReports
{
    /// <summary>At least this much description has to go with a report (no "it broke" stubs).</summary>
    public const int MinDescription = 10;

    /// <summary>Screenshots larger than this are dropped rather than attached.</summary>
    public const int MaxScreenshotBytes = 4 * 1024 * 1024;

    /// <summary>The outcome: the endpoint's own <c>ok</c>/<c>message</c> — so "Report a bug" can
    /// show the message as it came back.</summary>
    public sealed record Answer(bool Ok, string Message);

    /// <summary>The version/OS/PC footer of a bug report — shared with BugReportForm.</summary>
    public static string Details(string appName) =>
        $"{appName} {SelroNix.Ui.Updates.Display(SelroNix.Ui.Updates.CurrentVersion)}, {RuntimeInformation.OSDescription}, PC {Environment.MachineName}";

    /// <summary>The email the customer registered with, or null if the app isn't registered here.</summary>
    public static string? RegisteredEmail(string appCode)
    {
        if (appCode == null) return null;
        // Any exception from the registration lookup is swallowed, so an install that isn't
        // registered just leaves the email box empty.
        try { return SelroNix.Ui.AppRegistration.Install(appCode).Email; }
        catch { return null; }
    }

    /// <summary>Where reports go; SELRONIX_BUG_SITE points it elsewhere, e.g. at this machine.</summary>
    public static readonly string Site = Environment.GetEnvironmentVariable("SELRONIX_BUG_SITE") ?? "https://selronix.co.za";

    /// <summary>Sends the report.
    /// <paramref name="screenshot"/> is PNG (or JPEG); oversized or missing images are dropped
    /// rather than failing the report. <paramref name="handler"/> is for tests.</summary>
    public static async Task<Answer> SendAsync(string appCode, string appName,
                                               string description, string? email, byte[]? screenshot,
                                               HttpMessageHandler? handler = null,
                                               string? site = null)
    {
        site ??= Site;
        // Null becomes empty and surrounding spaces don't count: "  it broke  " trims to 8
        // characters, which is under MinDescription of 10, so it is refused before any network
        // call.
        description = (description ?? "").Trim();
        if (description.Length < MinDescription)
            return new Answer(false, "Please describe what went wrong (a sentence or two).");
        // The limit is 4,194,304 bytes of raw image, and Base64 encoding in the JSON body makes it
        // about a third larger. The report is still sent without it.
        if (screenshot != null && screenshot.Length > MaxScreenshotBytes) screenshot = null;

        var install = InstallIdOrNull(appCode);

        var body = new
        {
            appCode,
            appName,
            appVersion = SelroNix.Ui.Updates.Display(SelroNix.Ui.Updates.CurrentVersion),
            osVersion = RuntimeInformation.OSDescription,
            machineName = Environment.MachineName,
            email = string.IsNullOrWhiteSpace(email) ? null : email.Trim(),
            installId = install,
            description,
            screenshot = screenshot == null ? null : Convert.ToBase64String(screenshot),
        };
        try
        {
            // disposeHandler false leaves a test-supplied handler open for reuse after this client
            // is disposed.
            using var http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
            http.Timeout = TimeSpan.FromSeconds(60);
            // TrimEnd keeps a site that ends in "/" from producing "//api/bugs".
            using var response = await http.PostAsJsonAsync(site.TrimEnd('/') + "/api/bugs", body).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new Answer(false, "SelroNix couldn't be reached. Check the internet connection and try again.");
            // The endpoint's own message tells the customer what happened.
            using var answer = System.Text.Json.JsonDocument.Parse(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var root = answer.RootElement;
            // Only a JSON true counts as accepted; the string "true", the number 1 or a missing
            // property all read as false.
            var ok = root.TryGetProperty("ok", out var okProp)
                     && okProp.ValueKind == System.Text.Json.JsonValueKind.True;
            var message = root.TryGetProperty("message", out var messageProp) ? messageProp.GetString() ?? "" : "";
            // A non-empty server message wins; otherwise a default text is chosen from ok.
            return new Answer(ok, message.Length > 0 ? message
                : ok ? "Thank you - your report was sent to SelroNix." : "The report wasn't accepted.");
        }
        catch
        {
            // Timeouts, network errors, a body that isn't JSON, or a root that isn't an object all
            // end here with the same connection message.
            return new Answer(false, "SelroNix couldn't be reached. Check the internet connection and try again.");
        }
    }

    private static Guid? InstallIdOrNull(string? appCode)
    {
        try { return SelroNix.Ui.AppRegistration.Install(appCode).InstallId; } catch { return null; }
    }
}
