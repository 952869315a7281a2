/*
 * Builds a fixed-size modal prompt for one newer release, whose three buttons close it, record a
 * skip through Updates.Skip, or start the install or open the purchase page depending on whether
 * the licence is in date. Installing runs in UpdateNow: it downloads with progress fed into the
 * bar and status label, checks the signature against the running executable, applies the file,
 * restarts only when the apply reports Swapped, and then exits the app. An exception anywhere in
 * that sequence re-enables the buttons and close box and shows the error in red, so the dialog
 * stays open for another try. Links open through the shell, and failures are ignored.
 */
using System.ComponentModel;
using System.Diagnostics;
using static SelroNix.Ui.Fluent;
using Glyph = SelroNix.Ui.Fluent.Glyph;

namespace SelroNix.Ui;

/// The Fluent update prompt: version, what's new, the download and an explicit
/// install. A lapsed licence shows the renew message instead of a download link.
internal sealed class UpdateDialog : System.Windows.Forms.Form
{
    private readonly UpdateRelease _release;
    private readonly string _slug;
    private readonly System.Windows.Forms.Label _status;
    private readonly System.Windows.Forms.ProgressBar _progress;
    private readonly FluentButton _update, _skip, _later;

    /// <param name="entitled">True while the licence is in date; then updates are free.</param>
    public UpdateDialog(string appName, string slug, UpdateRelease release, bool entitled, string notesUrl, string buyUrl, System.Drawing.Icon icon)
    {
        _release = release;
        _slug = slug;
        Text = appName + " update";
        Icon = icon;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        BackColor = Layer;
        Font = Body();
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        ClientSize = new System.Drawing.Size(500, 250);

        var panel = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            ColumnCount = 1,
            Padding = new System.Windows.Forms.Padding(24, 20, 24, 18),
            BackColor = System.Drawing.Color.Transparent
        };
        panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
        // Rows 0 to 3 size to their content (heading, info, link, progress bar), and row 4 holds
        // the status label and takes the leftover height, which keeps the button row 5 at the
        // bottom.
        for (var i = 0; i < 4; i++) panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
        panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

        panel.Controls.Add(new System.Windows.Forms.Label
        {
            Text = $"{appName} {Updates.Display(release.ParsedVersion)} is available",
            AutoSize = true, Font = Subtitle(13), ForeColor = TextPrimary,
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 8)
        }, 0, 0);
        // The size is given in mebibytes, rounded to a whole number: 52,428,800 / 1,048,576 = 50
        // gives "The download is 50 MB.". A size of zero or less leaves the sentence out.
        var size = release.SizeBytes > 0 ? $" The download is {release.SizeBytes / 1048576d:0} MB." : "";
        // Only an entitled customer sees the size and the install wording; otherwise the text
        // points to renewing.
        var info = entitled
            ? $"You have {Updates.Display(Updates.CurrentVersion)}.{size} It's checked before it's installed, then {appName} restarts on the new version."
            : $"You have {Updates.Display(Updates.CurrentVersion)}. Updates come with an active licence: renew to get this one.";
        panel.Controls.Add(new System.Windows.Forms.Label
        {
            Text = info, AutoSize = true, MaximumSize = new System.Drawing.Size(450, 0),
            ForeColor = TextSecondary, Margin = new System.Windows.Forms.Padding(0, 0, 0, 8)
        }, 0, 1);
        var notes = new System.Windows.Forms.LinkLabel
        {
            Text = "What's new", AutoSize = true,
            LinkColor = Accent, ActiveLinkColor = AccentHover,
            LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline,
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 12)
        };
        notes.LinkClicked += (_, _) => Open(notesUrl);
        panel.Controls.Add(notes, 0, 2);

        _progress = new System.Windows.Forms.ProgressBar
        {
            Dock = System.Windows.Forms.DockStyle.Top, Height = 6, Visible = false,
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 6)
        };
        _status = new System.Windows.Forms.Label
        {
            AutoSize = true, ForeColor = TextSecondary, Visible = false,
            MaximumSize = new System.Drawing.Size(450, 0)
        };
        panel.Controls.Add(_progress, 0, 3);
        panel.Controls.Add(_status, 0, 4);

        // With RightToLeft flow, the first control added sits at the right edge, so the AddRange
        // order below puts Update far right, then Later, then Skip.
        var actions = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill, AutoSize = true,
            FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
            BackColor = System.Drawing.Color.Transparent, Margin = System.Windows.Forms.Padding.Empty
        };
        _update = new FluentButton(FluentButtonKind.Accent)
        {
            Text = entitled ? "Update now" : "Renew",
            Glyph = entitled ? Glyph.Download : Glyph.Cart,
            Margin = new System.Windows.Forms.Padding(8, 0, 0, 0)
        };
        _later = new FluentButton(FluentButtonKind.Standard) { Text = "Later", Margin = new System.Windows.Forms.Padding(8, 0, 0, 0) };
        _skip = new FluentButton(FluentButtonKind.Subtle) { Text = "Skip this version", Margin = new System.Windows.Forms.Padding(8, 0, 0, 0) };
        actions.Controls.AddRange([_update, _later, _skip]);
        panel.Controls.Add(actions, 0, 5);

        _later.Click += (_, _) => Close();
        _skip.Click += (_, _) =>
        {
            Updates.Skip(_slug, _release);
            Close();
        };
        // The handler is chosen once, at construction. When entitled, it runs the install.
        // Otherwise the accent button opens the purchase page and closes the dialog, and nothing
        // is downloaded.
        _update.Click += entitled ? (_, _) => UpdateNow() : (_, _) =>
        {
            Open(buyUrl);
            Close();
        };
        // Enter presses the accent button, and Escape acts as Later, closing without recording a
        // skip.
        AcceptButton = _update;
        CancelButton = _later;
        Controls.Add(panel);
        ApplyWindowChrome(this, dark: false);
    }

    private async void UpdateNow()
    {
        // Disabling all three buttons and the close box means the dialog can't be dismissed or the
        // install started twice while it runs.
        _update.Enabled = _later.Enabled = _skip.Enabled = false;
        ControlBox = false;
        _progress.Visible = _status.Visible = true;
        _status.ForeColor = TextSecondary;
        _status.Text = "Downloading...";
        try
        {
            // This one path is passed to the signature check, the apply and the restart. When
            // Environment.ProcessPath is null, it falls back to Application.ExecutablePath.
            var exe = Environment.ProcessPath ?? System.Windows.Forms.Application.ExecutablePath;
            // The Progress<int> is created on the UI thread, so its callbacks post back to that
            // thread and can set the bar and label directly. The ProgressBar keeps its default 0
            // to 100 range, so p must stay within it.
            var file = await Updates.DownloadAsync(_release, new System.Progress<int>(p =>
            {
                _progress.Value = p;
                _status.Text = $"Downloading... {p}%";
            }));
            _status.Text = "Checking the download...";
            // Its return is not read, so a failed check can stop the install only by throwing into
            // the catch below.
            Updates.CheckSignature(file, exe);
            _status.Text = "Installing...";
            // A restart is attempted only for a Swapped result; any other result goes straight to
            // exiting.
            if (Updates.Apply(_release, file, exe) == UpdateApplied.Swapped)
            {
                try
                {
                    Updates.Restart(exe);
                }
                catch
                {
                    // When the restart throws, the installed update is kept and the user is told
                    // to start the app themselves; the app then exits as on the other paths.
                    System.Windows.Forms.MessageBox.Show(this,
                        "The update is installed. Start the app again to use it.", Text);
                }
            }
            System.Windows.Forms.Application.Exit();
        }
        catch (Exception ex)
        {
            _progress.Visible = false;
            _status.ForeColor = Danger;
            // A Win32Exception is worded as a cancellation; any other exception shows its own
            // message.
            _status.Text = ex is Win32Exception
                ? "The update was cancelled. Nothing changed."
                : "The update didn't install: " + ex.Message + " Nothing changed.";
            // Re-enabling everything lets the user retry, skip this version or close.
            _update.Enabled = _later.Enabled = _skip.Enabled = true;
            ControlBox = true;
        }
    }

    private static void Open(string url)
    {
        // UseShellExecute hands the address to the shell's default handler. Any exception is
        // swallowed, so a link that can't open does nothing.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }
}
