/*
 * Builds the "Report a bug" dialog and hands its inputs to BugReports.SendAsync. The screenshot of
 * the calling window is taken once in the constructor, before this dialog appears, and kept in
 * _screenshot; the checkbox only decides whether that stored image is sent. Clicking Send disables
 * the button, awaits the result on the UI thread, and shows the server's message in green or red.
 * A success locks the inputs, and a failure leaves them editable for a retry. CaptureWindow draws
 * the window with PrintWindow and encodes it as PNG, falling back to JPEG to stay under
 * MaxScreenshotBytes.
 */
namespace SelroNix.Ui;

using System.Runtime.InteropServices;

/// <summary>"Report a bug": what went wrong, an email box (pre-filled with the registered email
/// but editable) and an optional screenshot of the window.</summary>
internal sealed class BugReportForm : Form
{
    private readonly string _appCode;
    private readonly string _appName;
    private readonly byte[]? _screenshot;
    private readonly TextBox _description;
    private readonly TextBox _email;
    private readonly CheckBox _attach;
    private readonly Label _status;
    private readonly FluentButton _send;
    private readonly FluentButton _cancel;

    /// <param name="capture">The window to attach a screenshot of; null or not showing → no screenshot.</param>
    public BugReportForm(string appCode, string appName, Form? capture, Icon? icon)
    {
        _appCode = appCode;
        _appName = appName;
        // Capture happens here, while the calling window is still in front, so the image shows
        // that window rather than this dialog.
        _screenshot = capture != null && capture.Visible && !capture.IsDisposed
                      ? CaptureWindow(capture) : null;

        Text = "Report a bug - " + appName;
        Icon = icon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Fluent.Layer;
        Font = Fluent.Body(9.75f);
        AutoScaleMode = AutoScaleMode.Dpi;
        // With AutoSize and GrowAndShrink the dialog takes its size from the root panel, whose
        // 460-pixel-wide controls set the width.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var root = new TableLayoutPanel { AutoSize = true, ColumnCount = 1,
            Padding = new Padding(26, 22, 26, 20), BackColor = Color.Transparent };
        root.Controls.Add(new Label { Text = "Report a bug", AutoSize = true,
            Font = Fluent.Subtitle(14), ForeColor = Fluent.TextPrimary, Margin = new Padding(0, 0, 0, 8) });
        root.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(460, 0),
            ForeColor = Fluent.TextSecondary, Margin = new Padding(0, 0, 0, 14),
            Text = "Tell us what went wrong in " + appName
                   + ": what you did, what you expected and what happened instead. It goes straight to SelroNix." });

        root.Controls.Add(new Label { Text = "What went wrong", AutoSize = true,
            ForeColor = Fluent.TextPrimary, Margin = new Padding(0, 0, 0, 4) });
        _description = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical,
            AcceptsReturn = true, Width = 460, Height = 150, Font = Fluent.Body(10), MaxLength = 8000 };
        root.Controls.Add(_description);
        Fluent.StyleBox(_description);

        // Pre-filled with the registered email but editable (left empty if the install isn't registered).
        root.Controls.Add(new Label { Text = "Your email (so we can reply)", AutoSize = true,
            ForeColor = Fluent.TextPrimary, Margin = new Padding(0, 10, 0, 4) });
        _email = new TextBox { Width = 460, Font = Fluent.Body(10) };
        // The box is empty when the lookup returns null. The user can still type or clear an
        // address, and an address of only spaces is sent as no email.
        _email.Text = BugReports.RegisteredEmail(appCode) ?? "";
        root.Controls.Add(_email);
        Fluent.StyleBox(_email);

        _attach = new CheckBox { AutoSize = true, Checked = true, BackColor = Color.Transparent,
            Text = _screenshot == null ? "No screenshot (the window isn't showing)" : "Attach a screenshot of " + appName,
            Enabled = _screenshot != null,
            Margin = new Padding(0, 10, 0, 4) };
        // Without a screenshot the box is both unchecked and disabled, so the send below passes
        // null.
        _attach.Checked = _screenshot != null;
        root.Controls.Add(_attach);
        root.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(460, 0),
            ForeColor = Fluent.TextSecondary, Margin = new Padding(0, 6, 0, 0),
            Text = "Also sent: " + BugReports.Details(appName) + "." });

        _status = new Label { AutoSize = true, MaximumSize = new Size(460, 0),
            ForeColor = Fluent.TextSecondary, BackColor = Color.Transparent,
            Margin = new Padding(0, 8, 0, 10) };
        root.Controls.Add(_status);

        _send = new FluentButton(FluentButtonKind.Accent) { Text = "Send report", Margin = new Padding(8, 0, 0, 0) };
        _cancel = new FluentButton(FluentButtonKind.Standard) { Text = "Cancel", Margin = new Padding(8, 0, 0, 0) };
        root.Controls.Add(new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true, Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = Padding.Empty,
            Controls = { _send, _cancel } });
        Controls.Add(root);
        // Esc triggers the Cancel button, which closes the form.
        CancelButton = _cancel;

        _cancel.Click += (_, _) => Close();
        _send.Click += async (_, _) =>
        {
            // Send is disabled while the request runs so that a second click can't post the report
            // twice.
            _send.Enabled = false;
            _status.ForeColor = Fluent.TextSecondary;
            _status.Text = "Sending...";
            var answer = await BugReports.SendAsync(_appCode, _appName,
                _description.Text, _email.Text, _attach.Checked ? _screenshot : null).ConfigureAwait(true);
            _status.ForeColor = answer.Ok ? Fluent.Success : Fluent.Danger;
            _status.Text = answer.Message;
            // After a success, Send stays disabled and Cancel becomes Close. After a failure, Send
            // comes back with the typed text intact.
            if (answer.Ok)
            {
                _cancel.Text = "Close";
                _description.ReadOnly = _email.ReadOnly = true;
                _attach.Enabled = false;
            }
            else _send.Enabled = true;
        };

        Fluent.ApplyWindowChrome(this);
    }

    /// <summary>
    /// PW_RENDERFULLCONTENT, the PrintWindow flag that asks for the window's full rendered content.
    /// </summary>
    private const uint PwRenderFullContent = 0x00000002;

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

    /// <summary>PNG of the window's own pixels (JPEG if the PNG is too large), or null if they
    /// can't be read. PrintWindow renders the whole window straight into a memory bitmap.</summary>
    internal static byte[]? CaptureWindow(Form window)
    {
        try
        {
            var size = window.Size;
            // window.Size includes the frame, so the bitmap covers the whole window and not just
            // its client area.
            if (size.Width <= 0 || size.Height <= 0) return null;
            using var bitmap = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                // The HDC must be released before the bitmap is saved, and the finally releases it
                // even if PrintWindow throws.
                var hdc = graphics.GetHdc();
                bool painted;
                try { painted = PrintWindow(window.Handle, hdc, PwRenderFullContent); }
                finally { graphics.ReleaseHdc(hdc); }
                // Returning here still disposes the graphics and the bitmap through their using
                // statements.
                if (!painted) return null;
            }
            using var png = new MemoryStream();
            bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            // PNG is tried first: a 3 MB PNG is returned as it is, while a 6 MB one goes on to
            // JPEG.
            if (png.Length <= BugReports.MaxScreenshotBytes) return png.ToArray();
            // A PNG of a busy 4K screen can top 4 MB; JPEG is the fallback that keeps it attachable.
            using var jpeg = new MemoryStream();
            var encoder = Array.Find(System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders(),
                c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
            // If no JPEG encoder is installed, there is no screenshot rather than an oversized
            // one.
            if (encoder == null) return null;
            using var parameters = new System.Drawing.Imaging.EncoderParameters(1);
            parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                System.Drawing.Imaging.Encoder.Quality, 80L);
            bitmap.Save(jpeg, encoder, parameters);
            // If even the JPEG is over the limit, the screenshot is dropped, which matches the
            // check SendAsync repeats.
            return jpeg.Length <= BugReports.MaxScreenshotBytes ? jpeg.ToArray() : null;
        }
        catch
        {
            // Any exception while sizing, drawing or encoding gives null, and the constructor then
            // labels the checkbox as having no screenshot.
            return null;
        }
    }
}
