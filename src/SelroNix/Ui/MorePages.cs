/*
 * Holds three in-app pages and the window that hosts them. UpdatesView shows update state from a
 * shared AppUpdates object: it re-renders through Show whenever that object raises Changed,
 * unsubscribes on dispose, and lists every bundled release note with the running version marked.
 * BugView collects a description, a reply email and an optional screenshot, sends them with
 * BugReports.SendAsync, and locks the inputs after a successful send. PageWindow wraps any page in
 * a resizable modal window, parented to the owner when the owner is visible and standing alone
 * otherwise.
 */
using static SelroNix.Ui.Fluent;
using Glyph = SelroNix.Ui.Fluent.Glyph;

namespace SelroNix.Ui;

/// Checks for updates and shows what changed.
internal sealed class UpdatesView : PageView
{
    private readonly AppUpdates _updates;
    private readonly InfoBar _status = new();
    private readonly FluentButton _check = Button("Check for updates", Glyph.Sync);
    private readonly FluentButton _install = Button("Update", Glyph.Download, FluentButtonKind.Accent);

    public UpdatesView(AppUpdates updates, bool checkNow) : base("Updates", $"{updates.AppName} {Updates.Display(Updates.CurrentVersion)}")
    {
        _updates = updates;

        {
            var card = new SettingCard(Glyph.Sync, "Updates", "SelroNix keeps every app up to date. An update keeps your settings and data.");
            card.AddBody(_status);
            // The Update button stays hidden until Show finds a release and reveals it with the
            // target version in its text.
            _install.Visible = false;
            card.AddBody(Row(_install, _check));
            Add(card);

            {
                // Each toggle writes the preference at once; there is no separate save step.
                var auto = new ToggleSwitch { Checked = AppPreferences.AutoCheckUpdates };
                auto.CheckedChanged += (_, _) => AppPreferences.AutoCheckUpdates = auto.Checked;
                Add(new SettingCard(null, "Check for updates automatically",
                    "At start and every 4 hours; you're told once per version.", auto));
            }

            {
                // Every note is shown in full here, and the one for the running version is marked.
                var heading = new System.Windows.Forms.TableLayoutPanel
                {
                    AutoSize = true, ColumnCount = 2, BackColor = System.Drawing.Color.Transparent,
                    Margin = new System.Windows.Forms.Padding(0, 10, 0, 8), Dock = System.Windows.Forms.DockStyle.Fill
                };
                heading.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
                heading.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
                var title = Heading("What's changed");
                title.Anchor = System.Windows.Forms.AnchorStyles.Left;
                var viewAll = new System.Windows.Forms.LinkLabel
                {
                    Text = "All updates on selronix.co.za", AutoSize = true,
                    LinkColor = Accent, ActiveLinkColor = AccentHover,
                    LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline,
                    BackColor = System.Drawing.Color.Transparent,
                    Anchor = System.Windows.Forms.AnchorStyles.Right,
                    Margin = System.Windows.Forms.Padding.Empty
                };
                viewAll.LinkClicked += (_, _) => AppUpdates.Open(updates.NotesUrl);
                heading.Controls.Add(title, 0, 0);
                heading.Controls.Add(viewAll, 1, 0);
                Column.Controls.Add(heading);

                var all = ReleaseNotes.Load();
                // With no notes, a placeholder card is shown and the loop below adds nothing.
                if (all.Count == 0)
                    Add(new SettingCard(null, "No update notes in this version."));

                var running = Updates.CurrentVersion;
                foreach (var note in all)
                {
                    // A note whose version string doesn't parse is never marked current. A parsed
                    // one is compared only after the same Updates.Normalize step that
                    // UpdateRelease.ParsedVersion uses.
                    var current = Version.TryParse(note.Version, out var v) && Updates.Normalize(v) == running;
                    var noteCard = new SettingCard(null, $"Version {note.Version}" + (current ? "  (this version)" : ""),
                        FormatDate(note.Date));

                    var text = new FlowText();
                    // The bullets are appended only once the FlowText has a handle. The selection
                    // is then collapsed to position 0.
                    text.HandleCreated += (_, _) =>
                    {
                        foreach (var change in note.Changes)
                            text.Append("•  " + change + "\n", Body(), TextPrimary, 4, 14);
                        text.Select(0, 0);
                    };
                    noteCard.AddBody(text, 8);
                    Add(noteCard, 8);
                }
            }

            // The awaited result is not used here. The page updates only when AppUpdates raises
            // Changed, which is wired to Show below.
            _check.Click += async (_, _) => await _updates.CheckAsync(true);
            // The prompt is parented to the form holding this page, or to the AppUpdates owner
            // when the page isn't on a form.
            _install.Click += (_, _) => _updates.ShowUpdate(FindForm() ?? _updates.Owner);
            // Unsubscribing on Disposed stops the shared AppUpdates from calling into a page that
            // no longer exists.
            _updates.Changed += Show;
            Disposed += (_, _) => _updates.Changed -= Show;
        }

        // The first render uses whatever state AppUpdates already holds, before any new check.
        Show();
        // With checkNow set, the check starts only once the page has a handle, which Show's
        // BeginInvoke needs in order to post back.
        if (checkNow) HandleCreated += async (_, _) => await _updates.CheckAsync(true);
    }

    // Shown as "17 July 2026"; a date that doesn't parse is shown as sent,
    // and an empty one is dropped.
    private static string? FormatDate(string? date) =>
        DateTime.TryParse(date, System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? d.ToString("d MMMM yyyy") : (date is { Length: > 0 } ? date : null);

    private void Show()
    {
        // Guards against a Changed event that arrives after the page was disposed.
        if (IsDisposed) return;
        // When called off the UI thread, Show queues itself on the page's thread and returns; the
        // real work runs there.
        if (InvokeRequired) { BeginInvoke(Show); return; }
        var release = _updates.Found;
        // LastCheck gives the time of the last check, null when there was none, and whether that
        // check succeeded.
        var (last, ok) = Updates.LastCheck(_updates.Slug);
        var when = last is { } t ? "Last checked " + t.ToLocalTime().ToString("d MMM yyyy, HH:mm") + "." : "Not checked yet.";
        _check.Enabled = !_updates.Checking;
        _install.Visible = release != null;
        if (release != null) _install.Text = "Update to " + Updates.Display(release.ParsedVersion);
        // The kind and message chains test conditions in the same order, so each kind matches its
        // message: checking, then store install, then policy off, then a found release, then the
        // last check. For example, with no release, ok true and no last time, the result is Info
        // with "Check for a newer version."; with ok false, it is a Warning saying the server
        // couldn't be reached.
        _status.Kind = _updates.Checking ? InfoKind.Info
            : Updates.IsStoreInstall() ? InfoKind.Info
            : Updates.IsTurnedOff() ? InfoKind.Warning
            : release != null ? InfoKind.Success
            : ok ? (last != null ? InfoKind.Success : InfoKind.Info)
            : InfoKind.Warning;
        _status.Message = _updates.Checking ? "Checking for updates…"
            : Updates.IsStoreInstall() ? "The Microsoft Store keeps this copy up to date."
            : Updates.IsTurnedOff() ? "Update checks are turned off on this PC by policy."
            : release != null ? $"{_updates.AppName} {Updates.Display(release.ParsedVersion)} is available. {when}"
            : ok ? (last != null ? "You have the latest version. " + when : "Check for a newer version.")
            : "SelroNix couldn't be reached. " + when + " Check the internet connection and try again.";
        // This overrides the earlier Enabled line, so store installs and policy-disabled checks
        // keep the button off even when no check is running.
        if (Updates.IsStoreInstall() || Updates.IsTurnedOff()) _check.Enabled = false;
    }
}

/// Tell us what went wrong, in the app: a description, an email for a reply and,
/// optionally, a screenshot, sent to SelroNix.
internal sealed class BugView : PageView
{
    public BugView(AppUpdates updates, byte[]? screenshot) : base("Report a bug", $"Tell us what went wrong in {updates.AppName}: what you did, what you expected and what happened instead. It goes straight to SelroNix.")
    {
        // A null AppCode becomes an empty string, both for the email lookup and for the send.
        var appCode = updates.AppCode ?? "";

        var card = new SettingCard(Glyph.Bug, "Your report", "We read every report and reply by email when we need more detail.");
        // Input is capped at 8000 characters.
        var description = new System.Windows.Forms.TextBox
        {
            Multiline = true, ScrollBars = System.Windows.Forms.ScrollBars.None, AcceptsReturn = true,
            Height = 150, MaxLength = 8000,
            BackColor = ControlFill, ForeColor = TextPrimary, Font = Body()
        };
        // The field is prefilled with the registered email when BugReports has one, and left empty
        // otherwise.
        var email = new System.Windows.Forms.TextBox
        {
            Width = 420, Text = BugReports.RegisteredEmail(appCode) ?? "",
            BackColor = ControlFill, ForeColor = TextPrimary, Font = Body()
        };
        // Without a screenshot, the box starts unchecked and disabled, so nothing can be attached.
        var attach = new System.Windows.Forms.CheckBox
        {
            AutoSize = true, BackColor = System.Drawing.Color.Transparent, ForeColor = TextPrimary, Font = Body(),
            Text = screenshot != null ? "Attach a screenshot of " + updates.AppName : "No screenshot (the window wasn't showing)",
            Checked = screenshot != null, Enabled = screenshot != null
        };
        var status = new InfoBar { Visible = false };
        var send = Button("Send report", Glyph.Upload, FluentButtonKind.Accent);

        card.AddBody(Heading("What went wrong"), 14);
        card.AddBody(description, 6);
        card.AddBody(Heading("Your email (so we can reply)"));
        card.AddBody(new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, BackColor = System.Drawing.Color.Transparent, Controls = { email } }, 6);
        card.AddBody(attach, 12);
        // Tells the user what BugReports.Details adds to the report besides what they typed.
        card.AddBody(Caption("Also sent: " + BugReports.Details(updates.AppName) + "."), 6);
        card.AddBody(status, 12);
        card.AddBody(Row(send), 14);
        Add(card);
        FluentInput.Apply(description); FluentInput.Apply(email);

        // Send is disabled during the call. On success, the inputs become read-only, the attach
        // box locks and Send stays off, so the same report can't go twice. On failure, only Send
        // comes back, and the still-editable text can be retried.
        send.Click += async (_, _) =>
        {
            send.Enabled = false;
            status.Visible = true;
            status.Kind = InfoKind.Info;
            status.Message = "Sending…";
            // Unchecking the box sends null, even when a screenshot was captured.
            var result = await BugReports.SendAsync(appCode, updates.AppName, description.Text, email.Text,
                screenshot: attach.Checked ? screenshot : null, site: BugReports.Site);
            status.Kind = result.Ok ? InfoKind.Success : InfoKind.Error;
            status.Message = result.Message;
            if (result.Ok)
            {
                description.ReadOnly = email.ReadOnly = true;
                attach.Enabled = false;
            }
            else send.Enabled = true;
        };
    }
}

/// A window that just hosts a page.
internal class PageWindow : System.Windows.Forms.Form
{
    /// <summary>
    /// The border is left at its sizable default, so the window can be resized, down to no smaller
    /// than 620 × 460. The starting client size is 880 × 720 unless a size is passed.
    /// </summary>
    public PageWindow(AppUpdates updates, string title, System.Windows.Forms.Control page, System.Drawing.Size? size = null)
    {
        Text = updates.AppName + " — " + title;
        Icon = updates.Icon;
        ShowInTaskbar = false;
        MinimizeBox = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        BackColor = Layer;
        Font = Body();
        ClientSize = size ?? new System.Drawing.Size(880, 720);
        MinimumSize = new System.Drawing.Size(620, 460);
        page.Dock = System.Windows.Forms.DockStyle.Fill;
        Controls.Add(page);
        ApplyWindowChrome(this, dark: false);
    }

    /// Over the owner when it's showing, free-standing (centred,
    /// taskbar-visible) otherwise.
    public void ShowOver(System.Windows.Forms.Form owner)
    {
        // Both paths are modal. With a visible owner, the window centres on it and stays off the
        // taskbar. Otherwise it centres on the screen and gets its own taskbar button.
        if (owner.Visible)
        {
            ShowDialog(owner);
            return;
        }
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        ShowDialog();
    }
}
