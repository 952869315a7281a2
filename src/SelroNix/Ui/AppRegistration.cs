/*
 * Registration of an app copy by the email it was downloaded with, kept per app code under
 * HKCU\Software\SelroNix\Registration\<code>: the install id (made on first use), the confirmed
 * email and the times of download and registration. SendCodeAsync and VerifyAsync post the two
 * steps of the email check to the site and turn its JSON reply (ok, message, downloadedUtc) into a
 * Result; any failure to get a reply is a Result too, never an exception. CheckInAsync and
 * QueryString report the install itself.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SelroNix.Ui;

/// <summary>This copy's registration: who it belongs to and since when.</summary>
internal static class AppRegistration
{
    /// <summary>The install as recorded on this PC.</summary>
    public sealed record Installation(Guid InstallId, string? Email, DateTime? RegisteredUtc, DateTime? DownloadedUtc);

    /// <summary>The site's answer to one registration step.</summary>
    public sealed record Result(bool Ok, string Message, DateTime? DownloadedUtc = null);

    private static string KeyPath(string appCode) => @"Software\SelroNix\Registration\" + appCode;

    /// <summary>The install record, made (with a new install id) the first time it is asked for.</summary>
    public static Installation Install(string appCode)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath(appCode));
        if (!Guid.TryParse(key.GetValue("InstallId") as string, out var id))
        {
            id = Guid.NewGuid();
            key.SetValue("InstallId", id.ToString());
        }
        return new Installation(id, key.GetValue("Email") as string, Time(key, "RegisteredUtc"), Time(key, "DownloadedUtc"));
    }

    private static DateTime? Time(RegistryKey key, string name) =>
        DateTime.TryParse(key.GetValue(name) as string, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    /// <summary>True once an email has been confirmed for this copy.</summary>
    public static bool IsRegistered(string appCode)
    {
        try { return Install(appCode) is { Email.Length: > 0, RegisteredUtc: not null }; }
        catch { return false; }
    }

    /// <summary>Records the confirmed email; registering is now.</summary>
    public static void SaveRegistration(string appCode, string email, DateTime? downloadedUtc)
    {
        Install(appCode);
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath(appCode));
        key.SetValue("Email", email.Trim());
        key.SetValue("RegisteredUtc", DateTime.UtcNow.ToString("o"));
        if (downloadedUtc is { } d) key.SetValue("DownloadedUtc", d.ToUniversalTime().ToString("o"));
    }

    /// <summary>Asks the site to email a confirmation code to the address.</summary>
    public static Task<Result> SendCodeAsync(string email, string slug, HttpMessageHandler? handler, string site)
        => PostAsync(site, "/api/registrations/code", new { email, slug }, handler);

    /// <summary>Confirms the emailed code; the answer carries when that email downloaded the app.</summary>
    public static Task<Result> VerifyAsync(string email, string code, string slug, HttpMessageHandler? handler, string site)
        => PostAsync(site, "/api/registrations/verify", new { email, code, slug }, handler);

    private static async Task<Result> PostAsync(string site, string path, object body, HttpMessageHandler? handler)
    {
        try
        {
            using var http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
            http.Timeout = TimeSpan.FromSeconds(30);
            using var response = await http.PostAsJsonAsync(site.TrimEnd('/') + path, body).ConfigureAwait(false);
            using var answer = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var root = answer.RootElement;
            var ok = response.IsSuccessStatusCode && root.TryGetProperty("ok", out var okProp) && okProp.ValueKind == System.Text.Json.JsonValueKind.True;
            var message = root.TryGetProperty("message", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.String ? m.GetString()! : "";
            DateTime? downloaded = root.TryGetProperty("downloadedUtc", out var d) && d.ValueKind == System.Text.Json.JsonValueKind.String && d.TryGetDateTime(out var t)
                ? t.ToUniversalTime() : null;
            return new Result(ok, message.Length > 0 ? message : ok ? "Done." : "That didn't work. Check the email and try again.", downloaded);
        }
        catch
        {
            return new Result(false, "SelroNix couldn't be reached. Check the internet connection and try again.");
        }
    }

    /// <summary>Tells the site this copy was installed (a statistic: the answer is not read).</summary>
    public static async Task CheckInAsync(string appCode, HttpMessageHandler? handler = null, string? site = null)
    {
        using var http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        http.Timeout = TimeSpan.FromSeconds(15);
        using var _ = await http.GetAsync((site ?? Updates.Site).TrimEnd('/') + "/api/installs?" + QueryString(appCode, "Installed")).ConfigureAwait(false);
    }

    /// <summary>The install report's query: app, status, install id, version and OS.</summary>
    public static string QueryString(string appCode, string status)
    {
        Guid? id = null;
        try { id = Install(appCode).InstallId; } catch { }
        return string.Join("&", new[]
        {
            ("app", appCode), ("status", status), ("install", id?.ToString() ?? ""),
            ("version", Updates.Display(Updates.CurrentVersion)), ("os", RuntimeInformation.OSDescription),
        }.Select(p => p.Item1 + "=" + Uri.EscapeDataString(p.Item2)));
    }
}
