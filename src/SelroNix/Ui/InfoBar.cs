/*
 * A notice strip in the colours of its InfoKind: a tinted rounded band with a coloured glyph at the
 * left and the message wrapped beside it. The bar keeps its height fitted to the message at its
 * current width, so it works docked or anchored across a column.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace SelroNix.Ui;

/// <summary>An information notice: info, success, warning or error.</summary>
internal sealed class InfoBar : Control
{
    private const int TextLeft = 42;
    private InfoKind _kind;
    private string _message = "";

    public InfoBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Font = Fluent.Body();
        Size = new Size(420, 42);
        Margin = new Padding(0, 4, 0, 4);
        Fit();
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public InfoKind Kind
    {
        get => _kind;
        set { _kind = value; Invalidate(); }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Message
    {
        get => _message;
        set { _message = value ?? ""; AccessibleName = _message; Fit(); Invalidate(); }
    }

    private int HeightFor(int width)
    {
        var text = TextRenderer.MeasureText(_message.Length == 0 ? " " : _message, Font,
            new Size(Math.Max(40, width - TextLeft - 14), int.MaxValue), TextFormatFlags.WordBreak);
        return Math.Max(42, text.Height + 22);
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        int w = proposedSize.Width is > 0 and < int.MaxValue ? proposedSize.Width : Width;
        return new Size(w, HeightFor(w));
    }

    private void Fit()
    {
        int h = HeightFor(Width);
        if (Height != h) Height = h;
    }

    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Fit(); }
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Fit(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Fluent.BackOf(Parent));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var (tint, mark, glyph) = _kind switch
        {
            InfoKind.Success => (Fluent.IsDark ? Color.FromArgb(0x39, 0x3D, 0x1B) : Color.FromArgb(0xDF, 0xF6, 0xDD), Fluent.Success, Fluent.Glyph.Accept),
            InfoKind.Warning => (Fluent.IsDark ? Color.FromArgb(0x43, 0x35, 0x19) : Color.FromArgb(0xFF, 0xF4, 0xCE), Fluent.Caution, Fluent.Glyph.Warning),
            InfoKind.Error => (Fluent.IsDark ? Color.FromArgb(0x44, 0x27, 0x26) : Color.FromArgb(0xFD, 0xE7, 0xE9), Fluent.Danger, Fluent.Glyph.Error),
            _ => (Fluent.IsDark ? Color.FromArgb(0x2B, 0x34, 0x3E) : Color.FromArgb(0xF0, 0xF6, 0xFC), Fluent.Accent, Fluent.Glyph.Info),
        };
        using (var path = Fluent.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), 4f))
        using (var fill = new SolidBrush(tint))
        using (var stroke = new Pen(Fluent.CardStroke))
        {
            g.FillPath(fill, path);
            g.DrawPath(stroke, path);
        }
        using (var icons = Fluent.Icons(12f))
            TextRenderer.DrawText(g, glyph, icons, new Rectangle(10, 0, 24, Math.Min(Height, 42)), mark,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, _message, Font, new Rectangle(TextLeft, 11, Width - TextLeft - 14, Height - 18), Fluent.TextPrimary,
            TextFormatFlags.WordBreak | TextFormatFlags.Left | TextFormatFlags.Top);
    }
}
