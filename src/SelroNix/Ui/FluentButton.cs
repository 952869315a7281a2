/*
 * An owner-drawn push button in one of the FluentButtonKind styles: an optional icon glyph before
 * the text, a rounded fill that follows hover, press and disabled states, and a focus ring. It
 * stays a Button, so DialogResult, AcceptButton and CancelButton work as usual, and it sizes
 * itself to its glyph and text (never below MinimumSize).
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace SelroNix.Ui;

/// <summary>A Fluent button: accent, standard, subtle or on the dark header band.</summary>
internal sealed class FluentButton : Button
{
    private readonly FluentButtonKind _kind;
    private string? _glyph;
    private bool _hover, _pressed;

    public FluentButton(FluentButtonKind kind = FluentButtonKind.Standard)
    {
        _kind = kind;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Font = Fluent.Body();
        Cursor = Cursors.Hand;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12, 4, 12, 5);
    }

    public FluentButton(string text, FluentButtonKind kind = FluentButtonKind.Standard) : this(kind) => Text = text;

    /// <summary>An icon glyph drawn before the text, or null for none.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? Glyph
    {
        get => _glyph;
        set { _glyph = value; PerformLayout(); Invalidate(); }
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        var text = TextRenderer.MeasureText(Text.Length == 0 ? " " : Text, Font);
        int w = Padding.Horizontal + (Text.Length > 0 ? text.Width : 0);
        if (!string.IsNullOrEmpty(_glyph)) w += 16 + (Text.Length > 0 ? 8 : 0);
        int h = Math.Max(32, text.Height + Padding.Vertical + 4);
        return new Size(Math.Max(w, MinimumSize.Width), Math.Max(h, MinimumSize.Height));
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); PerformLayout(); Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = _pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { _hover = _pressed = false; Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Fluent.BackOf(Parent));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var (fill, stroke, fore) = Colours();
        using (var path = Fluent.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), 4f))
        {
            if (fill.A > 0) using (var b = new SolidBrush(fill)) g.FillPath(b, path);
            if (stroke.A > 0) using (var p = new Pen(stroke)) g.DrawPath(p, path);
            if (Focused && ShowFocusCues)
                using (var ring = new Pen(_kind == FluentButtonKind.OnHeader ? Color.White : Fluent.TextPrimary, 1.5f))
                    g.DrawPath(ring, path);
        }
        // Glyph and text are centred together.
        var textSize = Text.Length > 0 ? TextRenderer.MeasureText(Text, Font) : Size.Empty;
        bool hasGlyph = !string.IsNullOrEmpty(_glyph);
        int total = textSize.Width + (hasGlyph ? 16 + (Text.Length > 0 ? 8 : 0) : 0);
        int x = Math.Max(Padding.Left, (Width - total) / 2);
        if (hasGlyph)
        {
            using var icons = Fluent.Icons(10.5f);
            TextRenderer.DrawText(g, _glyph, icons, new Rectangle(x, 0, 16, Height), fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            x += 16 + 8;
        }
        if (Text.Length > 0)
            TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, Width - x, Height), fore,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }

    private (Color Fill, Color Stroke, Color Fore) Colours()
    {
        if (!Enabled)
            return _kind switch
            {
                FluentButtonKind.Accent => (Fluent.ControlDisabledText, Color.Empty, Fluent.ControlDisabledFill),
                FluentButtonKind.OnHeader => (Color.Empty, Color.Empty, Color.FromArgb(120, 255, 255, 255)),
                FluentButtonKind.Subtle => (Color.Empty, Color.Empty, Fluent.ControlDisabledText),
                _ => (Fluent.ControlDisabledFill, Fluent.CardStroke, Fluent.ControlDisabledText),
            };
        return _kind switch
        {
            FluentButtonKind.Accent => (_pressed ? ControlPaint.Dark(Fluent.Accent, 0.05f) : _hover ? Fluent.AccentHover : Fluent.Accent, Color.Empty, Fluent.OnAccent),
            FluentButtonKind.Subtle => (_pressed ? Fluent.SubtleSelected : _hover ? Fluent.SubtleHover : Color.Empty, Color.Empty, Fluent.TextPrimary),
            FluentButtonKind.OnHeader => (_pressed ? Color.FromArgb(60, 255, 255, 255) : _hover ? Color.FromArgb(36, 255, 255, 255) : Color.Empty,
                Color.FromArgb(70, 255, 255, 255), Color.White),
            _ => (_pressed ? Fluent.SubtleSelected : _hover ? Fluent.SubtleHover : Fluent.ControlFill, Fluent.ControlStroke, Fluent.TextPrimary),
        };
    }
}
