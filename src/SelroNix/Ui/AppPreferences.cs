/*
 * Keeps per-user settings as string values under a per-app `HKCU` key. Each property maps to one
 * value name. Every read opens the key afresh, and a missing key, missing value or error reads as
 * null, which each property turns into its default. Writes create the key if needed and drop any
 * failure.
 */
using Microsoft.Win32;

namespace SelroNix.Ui;

/// <summary>
/// Where the user's own settings live:
/// <c>HKCU\Software\SelroNix\Apps\&lt;AppKey&gt;</c>. It is per user and writable
/// without elevation. <see cref="AppKey"/> defaults to the entry assembly's name.
/// </summary>
internal static class AppPreferences
{
    /// <summary>
    /// Changing this before use moves every later read and write, because `KeyPath` is rebuilt on
    /// each access.
    /// </summary>
    public static string AppKey { get; set; } = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "SelroNix";
    public static string KeyPath => @"Software\SelroNix\Apps\" + AppKey;

    /// <summary>Defaults to following Windows.</summary>
    public static AppTheme Theme
    {
        // Values are stored as enum names; anything else, including a missing value, reads as
        // System.
        get => ReadString("Theme") switch { "Light" => AppTheme.Light, "Dark" => AppTheme.Dark, _ => AppTheme.System };
        set => Write("Theme", value.ToString());
    }

    public static bool NavCollapsed
    {
        get => ReadString("NavCollapsed") == "1";
        set => Write("NavCollapsed", value ? "1" : "0");
    }

    /// <summary>Checks for updates when the app starts. On by default.</summary>
    public static bool AutoCheckUpdates
    {
        // Only an exact "0" turns checking off; a missing or unexpected value reads as on.
        get => ReadString("AutoCheckUpdates") != "0";
        set => Write("AutoCheckUpdates", value ? "1" : "0");
    }

    static string? ReadString(string name)
    {
        try { using var key = Registry.CurrentUser.OpenSubKey(KeyPath); return key?.GetValue(name)?.ToString(); }
        catch { return null; }
    }

    static void Write(string name, string value)
    {
        try { using var key = Registry.CurrentUser.CreateSubKey(KeyPath); key.SetValue(name, value); }
        catch { /* writable without elevation, so a failure here is a surprise not an error */ }
    }
}
