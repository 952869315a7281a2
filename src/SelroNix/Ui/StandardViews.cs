/*
 * The standard menu's remaining pages. HelpView points to the help on the SelroNix site and to the
 * bug report; AboutView names the app, its version and the details a report carries;
 * AppearanceView saves the theme choice in AppPreferences, which applies at the next start, and
 * offers the restart; SettingsView shows the app's own setting cards and the update preference.
 */
using static SelroNix.Ui.Fluent;
using Glyph = SelroNix.Ui.Fluent.Glyph;

namespace SelroNix.Ui;

/// Where to get help.
internal sealed class HelpView : PageView
{
    public HelpView(AppUpdates updates) : base("Help", $"{updates.AppName} {Updates.Display(Updates.CurrentVersion)}")
    {
        var open = Button("Open the help", Glyph.Help, FluentButtonKind.Accent);
        open.Click += (_, _) => AppUpdates.Open(Updates.Site.TrimEnd('/') + "/help/" + Uri.EscapeDataString(updates.Slug));
        Add(new SettingCard(Glyph.Help, "Help and guides", $"How to use {updates.AppName}, step by step, on the SelroNix site.", open));
        var report = Button("Report a bug", Glyph.Bug);
        report.Click += (_, _) => updates.ShowBugPage();
        Add(new SettingCard(Glyph.Bug, "Something went wrong?", "Tell SelroNix what happened; a screenshot of the window can go with it.", report));
    }
}

/// The app, its version and this PC.
internal sealed class AboutView : PageView
{
    public AboutView(AppUpdates updates) : base("About", null)
    {
        var card = new SettingCard(Glyph.Info, updates.AppName, "Version " + Updates.Display(Updates.CurrentVersion) + " · SelroNix");
        card.AddBody(Caption(BugReports.Details(updates.AppName) + "."));
        Add(card);
    }
}

/// Light, dark or following Windows; applies at the next start.
internal sealed class AppearanceView : PageView
{
    public AppearanceView(AppUpdates updates, Action restart) : base("Appearance", $"How {updates.AppName} looks. The change applies when {updates.AppName} starts again.")
    {
        var card = new SettingCard(Glyph.Palette, "Theme", "Choose light or dark, or follow the Windows setting.");
        var restartNow = Button("Restart now", Glyph.Sync, FluentButtonKind.Accent);
        restartNow.Visible = false;
        restartNow.Click += (_, _) => restart();
        foreach (var (theme, text) in new[] { (AppTheme.System, "Use the Windows setting"), (AppTheme.Light, "Light"), (AppTheme.Dark, "Dark") })
        {
            var option = new RadioButton
            {
                Text = text, AutoSize = true, Checked = AppPreferences.Theme == theme,
                ForeColor = TextPrimary, BackColor = Color.Transparent, Font = Body(),
            };
            option.CheckedChanged += (_, _) =>
            {
                if (!option.Checked) return;
                AppPreferences.Theme = theme;
                restartNow.Visible = true;
            };
            card.AddBody(option, 4);
        }
        card.AddBody(Row(restartNow), 12);
        Add(card);
    }
}

/// The app's own settings, then the update preference.
internal sealed class SettingsView : PageView
{
    public SettingsView(AppUpdates updates, IEnumerable<Control>? cards = null) : base("Settings", $"Settings of {updates.AppName}.")
    {
        foreach (var card in cards ?? Enumerable.Empty<Control>()) Add(card);
        var auto = new ToggleSwitch { Checked = AppPreferences.AutoCheckUpdates };
        auto.CheckedChanged += (_, _) => AppPreferences.AutoCheckUpdates = auto.Checked;
        Add(new SettingCard(Glyph.Sync, "Check for updates automatically", "At start and every 4 hours; you're told once per version.", auto));
    }
}
