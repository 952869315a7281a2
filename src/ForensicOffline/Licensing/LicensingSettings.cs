using System.Text.Json;

namespace ForensicOffline.Licensing;

/// <summary>
/// User-supplied licensing settings, persisted per-user and encrypted for the current user.
/// </summary>
public sealed class LicensingSettings
{
    /// <summary>URL of the licensing server, e.g. "http://localhost:5080" or "https://license.example.com".</summary>
    public string ServerUrl { get; set; } = "http://localhost:5080";

    /// <summary>The license key the admin entered, stored in uppercase.</summary>
    public string LicenseKey { get; set; } = "";

    public DateTime? LastSavedUtc { get; set; }

    public bool IsActivated { get; set; }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public static string GetDefaultFolder(string vendor, string appCode)
    {
        vendor = SanitizeFolderName(vendor);
        appCode = SanitizeFolderName(appCode);
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            vendor,
            appCode);
    }

    public static string GetDefaultSettingsPath(string vendor, string appCode)
        => Path.Combine(GetDefaultFolder(vendor, appCode), "licensing.settings.json");

    public static LicensingSettings Load(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return new LicensingSettings();
            if (!File.Exists(path)) return new LicensingSettings();

            var encryptedData = File.ReadAllBytes(path);
            var jsonBytes = System.Security.Cryptography.ProtectedData.Unprotect(encryptedData, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            var json = System.Text.Encoding.UTF8.GetString(jsonBytes);

            var settings = JsonSerializer.Deserialize<LicensingSettings>(json, JsonOptions);
            if (settings is null) return new LicensingSettings();

            settings.Normalize();
            return settings;
        }
        catch
        {
            return new LicensingSettings();
        }
    }

    public void Save(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Settings path is required.", nameof(path));

        Normalize();
        LastSavedUtc = DateTime.UtcNow;

        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        var json = JsonSerializer.Serialize(this, JsonOptions);
        var encryptedBytes = System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(json), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        File.WriteAllBytes(path, encryptedBytes);
    }

    public void Normalize()
    {
        ServerUrl = (ServerUrl ?? "").Trim().TrimEnd('/');
        LicenseKey = (LicenseKey ?? "").Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Validates that the settings are usable before activation is attempted.
    /// Returns true when both fields look plausible; error explains why not otherwise.
    /// </summary>
    public bool IsValidForUse(out string error)
    {
        Normalize();

        if (string.IsNullOrWhiteSpace(ServerUrl))
        {
            error = "Server URL is required.";
            return false;
        }

        if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            error = "Server URL must be a valid http:// or https:// URL.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(LicenseKey))
        {
            error = "License Key is required.";
            return false;
        }

        error = "";
        return true;
    }

    public static LicensingSettings LoadDefault(string vendor, string appCode, out string settingsPath)
    {
        settingsPath = GetDefaultSettingsPath(vendor, appCode);
        return Load(settingsPath);
    }

    public void SaveDefault(string vendor, string appCode, out string settingsPath)
    {
        settingsPath = GetDefaultSettingsPath(vendor, appCode);
        Save(settingsPath);
    }

    private static string SanitizeFolderName(string s)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0) s = "App";

        foreach (var c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');

        return s;
    }
}
