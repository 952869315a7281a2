/*
 * One owner-drawn entry of the NavRail: an icon glyph in a 46-pixel slot and, when the rail is
 * wide enough, its label. Hover, press and selection each tint a rounded background, and a
 * selected item also gets the accent pill at its left edge. Enter or Space clicks it, and Up or
 * Down hand focus to the rail's neighbouring item.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace SelroNix.Ui;

/// <summary>An entry of the navigation rail.</summary>
internal sealed class NavItem : Control
{
    /// <summary>Width of the glyph slot, which is also the whole item when the rail is collapsed.</summary>
    private const int Slot = 46;
    private readonly string _glyph;
    private bool _selected, _hover, _pressed;

    public NavItem(string glyph, string text)
    {
        _glyph = glyph;
        Text = text;
        AccessibleName = text;
        AccessibleRole = AccessibleRole.PushButton;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Font = Fluent.Body();
        Cursor = Cursors.Hand;
        TabStop = true;
        Size = new Size(NavRail.ExpandedWidth - 18, 38);
        Margin = new Padding(0, 1, 0, 1);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Selected
    {
        get => _selected;
        set { if (_selected == value) return; _selected = value; AccessibleDescription = value ? "Selected" : null; Invalidate(); }
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = _pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { _pressed = true; Focus(); Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e) { AccessibleName = Text; Invalidate(); base.OnTextChanged(e); }

    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is Keys.Enter or Keys.Space) { OnClick(EventArgs.Empty); e.Handled = true; }
        else if (e.KeyCode is Keys.Up or Keys.Down)
        {
            for (var p = Parent; p != null; p = p.Parent)
                if (p is NavRail rail) { rail.MoveFocus(this, e.KeyCode == Keys.Down); break; }
            e.Handled = true;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Fluent.BackOf(Parent));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var fill = _pressed ? Fluent.SubtleSelected : _selected || _hover ? Fluent.SubtleHover : Color.Empty;
        using (var path = Fluent.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), 4f))
        {
            if (fill.A > 0) using (var b = new SolidBrush(fill)) g.FillPath(b, path);
            if (Focused && ShowFocusCues) using (var ring = new Pen(Fluent.TextPrimary, 1.5f)) g.DrawPath(ring, path);
        }
        // The accent pill marks the selected item.
        if (_selected)
            using (var pill = Fluent.RoundedRect(new RectangleF(1, Height / 2f - 8, 3, 16), 1.5f))
            using (var b = new SolidBrush(Fluent.Accent))
                g.FillPath(b, pill);

        var fore = Enabled ? Fluent.TextPrimary : Fluent.ControlDisabledText;
        using (var icons = Fluent.Icons(12f))
            TextRenderer.DrawText(g, _glyph, icons, new Rectangle(0, 0, Slot, Height), fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        // The label shows only when the rail is wide enough for it.
        if (Width > Slot + 12 && Text.Length > 0)
            TextRenderer.DrawText(g, Text, Font, new Rectangle(Slot, 0, Width - Slot - 6, Height), fore,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }
}
