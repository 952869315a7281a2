/*
 * A fixed-size dialog that registers the app by email in two steps, both run by the same accent
 * button. While `_sent` is false, a click asks `AppRegistration` to email a code. On success the
 * email is locked and the code row appears. While `_sent` is true, a click verifies the code,
 * saves the registration under `_appCode` and closes. Callers read `Registered` after the dialog
 * closes to learn whether verification succeeded.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace SelroNix.Ui;

/// <summary>Ask for the email an app was downloaded with (the site sent that person a code)
/// and confirm the code. A licence key is still available, on the Licence screen for anyone
/// who already has one.</summary>
internal sealed class RegistrationForm : Form
{
    /// <summary>
    /// Set to true only after a successful verify has been saved; closing by Not now, Esc or the
    /// title bar leaves it false.
    /// </summary>
    public bool Registered { get; private set; }

    /// <summary>
    /// `_slug` goes to both server calls, while `_appCode` only keys the saved registration.
    /// </summary>
    readonly string _appCode, _slug;
    /// <summary>The registration site; SELRONIX_APPS_SITE points it elsewhere, e.g. at this machine.</summary>
    static readonly string RegistrationSite = Environment.GetEnvironmentVariable("SELRONIX_APPS_SITE") ?? "https://apps.example";
    readonly TextBox _email = new TextBox { Width = 360, Font = Fluent.Body(10.5f) },
        _code = new TextBox { Width = 160, Font = Fluent.Body(12), MaxLength = 6, Visible = false };
    readonly Label _status = new Label
    {
        AutoSize = true,
        MaximumSize = new System.Drawing.Size(440, 0),
        ForeColor = Fluent.TextSecondary,
        BackColor = System.Drawing.Color.Transparent,
        Margin = new Padding(0, 6, 0, 10),
    };
    readonly FluentButton _go = new FluentButton(FluentButtonKind.Accent)
    {
        Text = "Email me a code",
        Margin = new Padding(8, 0, 0, 0),
    };
    readonly FluentButton _later = new FluentButton(FluentButtonKind.Standard)
    {
        Text = "Not now",
        Margin = new Padding(8, 0, 0, 0),
    };
    /// <summary>
    /// Chooses what the button does, send or verify; it is never reset, so once a code is sent the
    /// email stays read-only for the life of the dialog.
    /// </summary>
    bool _sent;

    public RegistrationForm(string appName, string appCode, string slug, System.Drawing.Icon icon)
    {
        _appCode = appCode;
        _slug = slug;
        Text = $"Register {appName}";
        Icon = icon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Fluent.Layer;
        Font = Fluent.Body(9.75f);
        // With `GrowAndShrink` the dialog resizes to the table, which makes room when the hidden
        // code row becomes visible.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var body = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 1,
            Padding = new Padding(26, 22, 26, 20),
            BackColor = System.Drawing.Color.Transparent,
        };
        body.Controls.Add(new Label
        {
            Text = $"Register {appName}", AutoSize = true,
            Font = Fluent.Subtitle(14), ForeColor = Fluent.TextPrimary,
            Margin = new Padding(0, 0, 0, 8),
        });
        body.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(440, 0),
            ForeColor = Fluent.TextSecondary,
            Margin = new Padding(0, 0, 0, 14),
            Text = $"Enter the email you downloaded {appName} with. We email you a 6-digit code, "
                   + "and your 14-day free trial starts once it's confirmed. Already have a licence "
                   + "key? Choose Not now and enter it on the Licence screen.",
        });

        body.Controls.Add(new Label { Text = "Email", AutoSize = true, ForeColor = Fluent.TextPrimary, Margin = new Padding(0, 0, 0, 4) });
        body.Controls.Add(_email);
        Fluent.StyleBox(_email);
        // Kept as a local because the click handler's closure shows it together with `_code`.
        var codeLabel = new Label { Text = "Code", AutoSize = true, ForeColor = Fluent.TextPrimary, Margin = new Padding(0, 10, 0, 4), Visible = false };
        body.Controls.Add(codeLabel);
        body.Controls.Add(_code);
        Fluent.StyleBox(_code);
        body.Controls.Add(_status);

        var wherePath = new LinkLabel
        {
            Text = "Not downloaded with an email yet? apps.example/downloads",
            AutoSize = true, LinkColor = Fluent.Accent,
            Margin = new Padding(0, 0, 0, 12),
        };
        // A failure to start a browser is swallowed, so the click then simply does nothing.
        wherePath.LinkClicked += static (_, _) =>
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://apps.example/downloads") { UseShellExecute = true });
            }
            catch { /* no browser available */ }
        };
        body.Controls.Add(wherePath);

        // Right-to-left flow puts the first added button, `_go`, at the far right with `_later` to
        // its left.
        var actions = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, BackColor = System.Drawing.Color.Transparent, Margin = Padding.Empty };
        actions.Controls.Add(_go);
        actions.Controls.Add(_later);
        body.Controls.Add(actions);

        Controls.Add(body);
        // Enter presses `_go` and Esc presses `_later`, so both keys go through the same handlers
        // as the mouse.
        AcceptButton = _go;
        CancelButton = _later;

        _later.Click += (_, _) => Close();
        _go.Click += async (_, _) =>
        {
            // Disabled while the request is awaited so a second Enter or click cannot start an
            // overlapping request; it is re-enabled at the end unless the form closes.
            _go.Enabled = false;
            _status.ForeColor = Fluent.TextSecondary;
            _status.Text = _sent ? "Checking the code..." : "Sending the code...";

            if (!_sent)
            {
                // Send step; a failed send leaves `_sent` false, so the next click retries sending
                // rather than verifying.
                var sent = await AppRegistration.SendCodeAsync(_email.Text.Trim(), _slug, null, RegistrationSite);
                Show_(sent.Ok, sent.Message);
                if (sent.Ok)
                {
                    _sent = true;
                    _email.ReadOnly = true;
                    codeLabel.Visible = _code.Visible = true;
                    _go.Text = "Register";
                    _code.Focus();
                }
            }
            else
            {
                var verified = await AppRegistration.VerifyAsync(_email.Text.Trim(), _code.Text.Trim(), _slug, null, RegistrationSite);
                Show_(verified.Ok, verified.Message);
                if (verified.Ok)
                {
                    // Stores the registration with the download time the verify result reports.
                    AppRegistration.SaveRegistration(_appCode, _email.Text, verified.DownloadedUtc);
                    Registered = true;
                    Close();
                    // Returns early so the button is not re-enabled on a form that is closing.
                    return;
                }
            }
            _go.Enabled = true;
        };
        Fluent.ApplyWindowChrome(this, false);
    }

    /// <summary>
    /// Colours the status green on success and red on failure, so every server message reads as one
    /// or the other.
    /// </summary>
    void Show_(bool ok, string message)
    {
        _status.ForeColor = ok ? Fluent.Success : Fluent.Danger;
        _status.Text = message;
    }

    void OnNotNow(object? sender, EventArgs e) { Close(); }
}
