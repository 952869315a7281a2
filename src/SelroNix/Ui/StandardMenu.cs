/*
 * Adds seven fixed entries to a `NavRail` and routes their invocations in one of two modes, chosen
 * by whether `_pages` is null. Without pages, each entry runs an action or opens a `PageWindow`
 * over the owner. With pages, an entry builds a view docked into `Host`, replacing the previous
 * one. Other items remove the page so the app's own work shows. `_page` holds the view currently
 * shown and is disposed when replaced. `RestartApp` closes the main form and relaunches the
 * executable once it has closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SelroNix.Ui;

/// <summary>
/// The navigation menu every SelroNix app uses, and the pages behind it.
///
/// The canonical menu is Updates, Report a Bug, Help, About, Appearance, Settings and
/// Licence, in that order. An app keeps its own work as further items.
///
/// The pages come in two shapes. Give AddTo no pages and each entry is content for a
/// small window. Give it StandardPages and the same entries fill the page, in one
/// window the menu switches between.
/// </summary>
internal sealed partial class StandardMenu
{
    readonly AppUpdates _updates;
    readonly Action _licence;
    readonly Action _about;
    readonly Action? _help, _settings;
    readonly NavRail _nav;
    readonly StandardPages? _pages;
    /// <summary>
    /// The page now in `Host`; only `Show` sets it and only `HidePage` clears and disposes it.
    /// </summary>
    Control? _page;
    /// <summary>
    /// True only for the duration of `_nav.Select` in `Show`, and reset in a finally even if that
    /// call throws.
    /// </summary>
    bool _selecting;

    StandardMenu(NavRail nav, AppUpdates updates, Action licence, Action about, Action? help, Action? settings)
    {
        _updates = updates;
        _licence = licence;
        _about = about;
        // Missing actions default to opening a window, so `_help` and `_settings` are never null
        // after this constructor, which `Invoke` relies on with `!`.
        _help = help ?? (() => ShowWindow("Help", new HelpView(updates)));
        _settings = settings ?? (() => ShowWindow("Settings", new SettingsView(updates)));
        Updates = nav.Add(Fluent.Glyph.Sync, "Updates", true, false);
        ReportBug = nav.Add(Fluent.Glyph.Bug, "Report a bug", true, false);
        Help = nav.Add(Fluent.Glyph.Help, "Help", true, false);
        About = nav.Add(Fluent.Glyph.Info, "About", true, false);
        Appearance = nav.Add(Fluent.Glyph.Palette, "Appearance", true, false);
        Settings = nav.Add(Fluent.Glyph.Settings, "Settings", true, false);
        Licence = nav.Add(Fluent.Glyph.Key, "Licence", true, false);
        _nav = nav;
        // Subscribed last, once every entry exists for `Invoke` to compare against.
        nav.ItemInvoked += Invoke;
    }

    /// The canonical menu's entries, for an app to work one rule across them.
    public NavItem Updates { get; }
    public NavItem ReportBug { get; }
    public NavItem Help { get; }
    public NavItem About { get; }
    public NavItem Appearance { get; }
    public NavItem Settings { get; }
    public NavItem Licence { get; }

    /// With no pages, each entry is content for a small window.
    public static StandardMenu AddTo(NavRail nav, AppUpdates updates, Action licence, Action about,
        Action? help = null, Action? settings = null)
        => new(nav, updates, licence, about, help, settings);

    /// With pages, the same entries are the window's pages.
    public static StandardMenu AddTo(NavRail nav, AppUpdates updates, StandardPages pages)
        => new(nav, updates, pages);

    /// <summary>Whether this entry is one of the pages the menu owns, as opposed to an
    /// app's own work.</summary>
    public bool Contains(NavItem item)
        => item == Updates || item == ReportBug || item == Help || item == About
           || item == Appearance || item == Settings || item == Licence;

    /// <summary>
    /// In window mode an item that is none of the seven entries matches no branch and does nothing.
    /// </summary>
    void Invoke(NavItem item)
    {
        if (_pages is not null)
        {
            // An app's own work replaces the page.
            if (Contains(item)) ShowInWindow(item);
            else HidePage();
            return;
        }
        if (item == Updates) _updates.ShowWindow();
        else if (item == ReportBug) _updates.ReportBug();
        else if (item == Help) _help!();
        else if (item == About) _about();
        else if (item == Appearance) ShowAppearance();
        else if (item == Settings) _settings!();
        else if (item == Licence) _licence();
    }

    /// Appearance applies at next start, because WinForms controls do not all restyle
    /// live.
    void ShowAppearance()
    {
        // The callback captures `restart` and `window`; `window` is declared first so the lambda
        // can refer to it.
        var restart = false;
        PageWindow? window = null;
        window = new PageWindow(_updates, "Appearance", new AppearanceView(_updates, () =>
        {
            restart = true;
            window!.Close();
        }), new Size(760, 520));
        // The restart is checked only after `ShowOver` returns and the window is disposed, so the
        // app relaunches after the dialog has gone.
        using (window) window.ShowOver(_updates.Owner);
        if (restart) RestartApp(_updates.Owner);
    }

    void ShowWindow(string title, Control page)
    {
        using var window = new PageWindow(_updates, title, page);
        window.ShowOver(_updates.Owner);
    }

    /// Relaunches the app once this window has closed, then closes it.
    public static void RestartApp(Form main)
    {
        // `ProcessPath` can be null, hence the fallback to the WinForms executable path.
        var exe = Environment.ProcessPath ?? System.Windows.Forms.Application.ExecutablePath;
        // The relaunch hangs on `FormClosed`, so if the close is cancelled the event never fires
        // and no restart happens; relaunch errors are swallowed.
        FormClosedEventHandler relaunch = (_, _) =>
        {
            try { SelroNix.Ui.Updates.Restart(exe); } catch { /* closing anyway */ }
        };
        main.FormClosed += relaunch;
        main.Close();
        // Close raises FormClosed before it returns; after a cancelled close the handler goes, so
        // a later ordinary exit does not relaunch.
        main.FormClosed -= relaunch;
    }

    /// <summary>
    /// Disposes the old page before building the new one, so at most one page lives in `Host` at a
    /// time.
    /// </summary>
    void Show(NavItem item, Func<Control> make)
    {
        if (_pages is null) return;
        HidePage();
        var page = make();
        page.Dock = DockStyle.Fill;
        _pages.Host.Controls.Add(page);
        // Brings the page above whatever `Host` already contains.
        page.BringToFront();
        _page = page;
        _selecting = true;
        try { _nav.Select(item); }
        finally { _selecting = false; }
    }

    void HidePage()
    {
        if (_page is null || _pages is null) return;
        // `_page` is cleared before removal, so it never refers to a disposed control.
        var gone = _page;
        _page = null;
        _pages.Host.Controls.Remove(gone);
        gone.Dispose();
    }

    void ShowInWindow(NavItem item)
    {
        // Only reached from the pages branch of `Invoke`, so `_pages` is set.
        var pages = _pages!;
        if (item == Updates)
        {
            // From the nav it only reports what the app already knows, so switching
            // between pages makes no request.
            Show(Updates, () => new UpdatesView(_updates, false));
        }
        else if (item == ReportBug)
        {
            // Reporting a bug leaves the current page in place.
            _updates.ShowBugPage();
        }
        else if (item == Help)
        {
            Show(Help, () => new HelpView(_updates));
        }
        else if (item == About)
        {
            Show(About, () => new AboutView(_updates));
        }
        else if (item == Appearance)
        {
            // In pages mode Choosing a restart from Appearance restarts at once, with no dialog to
            // close first.
            Show(Appearance, () => new AppearanceView(_updates, () => RestartApp(_updates.Owner)));
        }
        else if (item == Settings)
        {
            // `SettingsCards` is invoked on every open, so the tiles are built fresh for each new
            // page.
            Show(Settings, () => new SettingsView(_updates, pages.SettingsCards?.Invoke()));
        }
        else if (item == Licence)
        {
            // No backend means the app opens its own dialog instead.
            if (pages.Licence is null) { pages.OpenLicence?.Invoke(); return; }
            // Every new `LicenceView` gets its own subscription, which goes away when `HidePage`
            // disposes that view.
            Show(Licence, () =>
            {
                var licence = new LicenceView(_updates, pages.Licence);
                if (pages.LicenceChanged is not null) licence.Changed += pages.LicenceChanged;
                return licence;
            });
        }
    }
}

/// <summary>The pages of a window: everything the menu shows, as one unit.</summary>
internal sealed class StandardPages
{
    /// <summary>Where the pages are drawn, filling what the window already has.</summary>
    public required Control Host { get; init; }
    /// No backend means the Licence entry opens the app's own dialog instead.
    public LicenceBackend? Licence { get; init; }
    /// <summary>
    /// Subscribed to each Licence page's `Changed` event.
    /// </summary>
    public Action? LicenceChanged { get; init; }
    /// <summary>
    /// Called when there is no `Licence` backend.
    /// </summary>
    public Action? OpenLicence { get; init; }
    /// The Settings page's tiles, in the order the app put them. Read each time the
    /// page is opened.
    public Func<IEnumerable<Control>>? SettingsCards { get; init; }
}
