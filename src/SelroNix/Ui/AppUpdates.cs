/*
 * The app's side of updating, over Updates: one object per main window that knows the app's name,
 * its edition slug and its window. CheckAsync runs Updates.FindDailyAsync and keeps the answer in
 * Found, raising Changed before and after, which the Updates page and the header button follow.
 * AddTo puts the "update available" button on the header and starts the automatic check at start
 * and every 4 hours (when the preference allows); a release is put in front of the user once per
 * version (Updates.FirstOffer). The Show* methods open the update prompt, the Updates page and the
 * bug report, and Open hands a link to the shell.
 */
using System.Diagnostics;

namespace SelroNix.Ui;

/// <summary>Updates, bug reports and registration for one app window.</summary>
internal sealed class AppUpdates
{
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 4 * 60 * 60 * 1000 };
    private FluentButton? _headerButton;

    public AppUpdates(Form owner, string appName, string slug)
    {
        Owner = owner;
        AppName = appName;
        Slug = slug;
        _timer.Tick += async (_, _) => await AutoCheckAsync();
        owner.FormClosed += (_, _) => _timer.Dispose();
    }

    public Form Owner { get; }
    public string AppName { get; }
    /// <summary>The edition's name on the update site.</summary>
    public string Slug { get; }
    /// <summary>The app code registration and bug reports go under; null when the app has none.</summary>
    public string? AppCode { get; init; }
    public Icon Icon => Owner.Icon;
    /// <summary>Every release of the app, on the update site.</summary>
    public string NotesUrl => Updates.Site.TrimEnd('/') + "/updates/" + Uri.EscapeDataString(Slug);
    /// <summary>True while the licence is in date; then an update installs, otherwise it asks to renew.</summary>
    public bool Entitled { get; set; }
    /// <summary>The newer release the last check found, or null.</summary>
    public UpdateRelease? Found { get; private set; }
    public bool Checking { get; private set; }
    public event Action? Changed;

    /// <summary>Opens a link in the default browser; a link that can't open does nothing.</summary>
    public static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>Asks the update site (at most daily unless forced) and keeps what it found.</summary>
    public async Task<UpdateRelease?> CheckAsync(bool force)
    {
        if (Checking) return Found;
        Checking = true;
        Changed?.Invoke();
        try { Found = await Updates.FindDailyAsync(Slug, Updates.CurrentVersion, force); }
        finally { Checking = false; }
        Changed?.Invoke();
        return Found;
    }

    /// <summary>The header's "update available" button, and the automatic checks.</summary>
    public void AddTo(HeaderBar header)
    {
        _headerButton = header.AddAction("Update available", Fluent.Glyph.Download);
        _headerButton.Visible = false;
        _headerButton.Click += (_, _) => ShowUpdate(Owner);
        Changed += ShowHeaderButton;
        Owner.Shown += async (_, _) =>
        {
            _timer.Start();
            await AutoCheckAsync();
        };
    }

    private void ShowHeaderButton()
    {
        if (_headerButton is null || _headerButton.IsDisposed) return;
        if (_headerButton.InvokeRequired) { _headerButton.BeginInvoke(new Action(ShowHeaderButton)); return; }
        _headerButton.Visible = Found != null;
        if (Found != null) _headerButton.Text = "Update to " + Updates.Display(Found.ParsedVersion);
    }

    private async Task AutoCheckAsync()
    {
        if (!AppPreferences.AutoCheckUpdates) return;
        var release = await CheckAsync(false);
        // Told once per version; after that the header button stays as the reminder.
        if (release != null && Owner.Visible && Updates.FirstOffer(Slug, release)) ShowUpdate(Owner);
    }

    /// <summary>The update prompt for the release found.</summary>
    public void ShowUpdate(Form owner)
    {
        if (Found is not { } release) return;
        using var dialog = new UpdateDialog(AppName, Slug, release, Entitled, NotesUrl, Updates.Site, Icon);
        dialog.ShowDialog(owner);
    }

    /// <summary>The Updates page in its own window, checking at once.</summary>
    public void ShowWindow()
    {
        using var window = new PageWindow(this, "Updates", new UpdatesView(this, true));
        window.ShowOver(Owner);
    }

    /// <summary>The "Report a bug" dialog, with a screenshot of the app's window.</summary>
    public void ReportBug()
    {
        using var form = new BugReportForm(AppCode ?? "", AppName, Owner, Icon);
        form.ShowDialog(Owner.Visible ? Owner : null);
    }

    /// <summary>The "Report a bug" page in a window over the current page, with a screenshot of
    /// the app's window taken first.</summary>
    public void ShowBugPage()
    {
        var shot = Owner.Visible ? BugReportForm.CaptureWindow(Owner) : null;
        using var window = new PageWindow(this, "Report a bug", new BugView(this, shot));
        window.ShowOver(Owner);
    }

    /// <summary>Registration by email, which starts the free trial.</summary>
    public void AskToRegister()
    {
        if (AppCode is null) return;
        using var form = new RegistrationForm(AppName, AppCode, Slug, Icon);
        form.ShowDialog(Owner.Visible ? Owner : null);
    }
}
