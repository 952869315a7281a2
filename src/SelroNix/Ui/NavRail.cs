/*
 * Builds a side rail with a menu-button row docked at the top, a bottom list docked at the bottom
 * and a top list filling the space between. The menu button flips Collapsed. That saves the choice
 * to AppPreferences, switches the width between 64 and 232, refreshes the tooltips and raises
 * CollapsedChanged. Add puts items in either list; clicking an enabled item raises ItemInvoked,
 * and Select marks one item and raises SelectionChanged. Every resize reruns FitItems, and once a
 * handle exists the host form's Load grows the window to fit the whole rail.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace SelroNix.Ui;

/// <summary>
/// The left rail from the detail mockup (width 64 or 232): a menu button that
/// collapses or expands the rail, and the navigation items below it.
/// </summary>
internal sealed class NavRail : Panel
{
    public const int ExpandedWidth = 232;
    public const int CollapsedWidth = 64;

    private readonly FlowLayoutPanel _top, _bottom;
    private readonly Panel _toggleRow;
    private readonly NavItem _toggle;
    private readonly ToolTip _tips;
    private bool _collapsed;
    /// <summary>
    /// Set once the form's Load handler is attached, so a recreated handle does not subscribe a
    /// second time.
    /// </summary>
    private bool _fitHooked;

    public event Action<NavItem>? ItemInvoked;
    public event Action<bool>? CollapsedChanged;

    public NavRail()
    {
        _top = NewList();
        _bottom = NewList();
        _toggleRow = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Color.Transparent, Padding = new Padding(0, 0, 0, 4) };
        _toggle = new NavItem(Fluent.Glyph.Menu, "") { Dock = DockStyle.Left, Width = 46 };
        _tips = new ToolTip { InitialDelay = 400 };

        BackColor = Fluent.Canvas;
        Padding = new Padding(8, 10, 10, 10);

        _bottom.Dock = DockStyle.Bottom;
        _top.Dock = DockStyle.Fill;

        _toggle.AccessibleName = "Show or hide the menu";
        _toggle.Click += (_, _) => Collapsed = !Collapsed;
        _toggleRow.Controls.Add(_toggle);
        // Add top-to-bottom in reverse dock order so Fill gets what remains.
        Controls.Add(_top);
        Controls.Add(_bottom);
        Controls.Add(_toggleRow);

        // Assigned to the field rather than through Collapsed, so construction neither writes the
        // preference back nor raises CollapsedChanged.
        _collapsed = AppPreferences.NavCollapsed;
        Width = _collapsed ? CollapsedWidth : ExpandedWidth;
        UpdateTips();

        Resize += (_, _) => FitItems();
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Collapsed
    {
        get => _collapsed;
        set
        {
            // Without this guard, setting the same value would still save the preference and raise
            // CollapsedChanged.
            if (_collapsed == value) return;
            _collapsed = value;
            AppPreferences.NavCollapsed = value;
            Width = value ? CollapsedWidth : ExpandedWidth;
            UpdateTips();
            CollapsedChanged?.Invoke(value);
        }
    }

    public NavItem Add(string glyph, string text, bool bottom = false, bool first = false)
    {
        var item = new NavItem(glyph, text);
        item.Click += (_, _) => { if (item.Enabled) ItemInvoked?.Invoke(item); };
        var list = bottom ? _bottom : _top;
        list.Controls.Add(item);
        // Inserting a control reorders Controls, which would change the traversal
        // order - so an item that should head the column is moved there explicitly.
        if (first) list.Controls.SetChildIndex(item, 0);
        // Both calls follow every add: the row count changed, so heights are shared out again, and
        // a rail that is already collapsed needs a tooltip for the new item.
        FitItems();
        UpdateTips();
        return item;
    }

    /// <summary>Select an item, raising SelectionChanged so the caller can swap pages.</summary>
    public void Select(NavItem item)
    {
        // Compares by reference across both lists, so at most one item ends up selected; passing
        // an item not in the rail clears every selection.
        foreach (var other in Items) other.Selected = ReferenceEquals(other, item);
        SelectionChanged?.Invoke(item);
    }

    public event Action<NavItem>? SelectionChanged;

    /// <summary>
    /// Yields the top list, then the bottom list, in child order; the menu button is not included.
    /// </summary>
    private IEnumerable<NavItem> Items =>
        _top.Controls.OfType<NavItem>().Concat(_bottom.Controls.OfType<NavItem>());

    /// <summary>
    /// Up/Down between the menu button and the visible, enabled items, stopping at
    /// the ends. Tab still does its normal job of walking every control in the
    /// window; this is a within-list shortcut, not a replacement for real traversal.
    /// </summary>
    internal void MoveFocus(NavItem from, bool down)
    {
        // The menu button leads the list, so Up from the first item lands on it. With [menu, A,
        // B], Down from B gives index 3, which is out of range, so focus stays on B.
        var candidates = new List<NavItem> { _toggle };
        candidates.AddRange(Items.Where(i => i.Visible && i.Enabled));
        var at = candidates.IndexOf(from);
        // A source that is hidden, disabled or not in the rail is ignored.
        if (at < 0) return;
        int next = at + (down ? 1 : -1);
        if (next >= 0 && next < candidates.Count) candidates[next].Focus();
    }

    private void UpdateTips()
    {
        // Tooltips only matter when the rail is too narrow to show the label.
        _tips.SetToolTip(_toggle, _collapsed ? "Show the menu" : "Hide the menu");
        foreach (var item in Items)
            _tips.SetToolTip(item, _collapsed ? item.Text.Replace("&&", "&") : null);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // If no form is found yet, the flag stays false, so a later handle creation can still
        // attach the handler.
        if (_fitHooked || FindForm() is not { } form) return;
        _fitHooked = true;
        form.Load += (_, _) => FitWindow(form);
    }

    /// <summary>
    /// The whole rail laid out at the mockup's measured spacing: the 42px menu row,
    /// then 40px for each item.
    /// </summary>
    private int FullHeight =>
        Padding.Vertical + _toggleRow.Height + 8
        + (_top.Controls.Count + _bottom.Controls.Count) * 40 + 4;

    /// <summary>
    /// Raises the form's minimum height to what the rail needs (never more than the
    /// working area), and grows a normal window that is shorter than that, keeping
    /// it on screen.
    /// </summary>
    private void FitWindow(Form form)
    {
        var work = Screen.FromControl(form).WorkingArea;
        // The form height minus the rail's client height is the space outside the rail. Example:
        // form 300, rail 220 and FullHeight 314 for six items (20+42+8+240+4) give 394, capped at
        // the working-area height.
        int basis = Math.Min(form.Height - ClientSize.Height + FullHeight, work.Height);

        // Keeps the existing minimum width and only ever raises the minimum height.
        form.MinimumSize = new Size(form.MinimumSize.Width, Math.Max(form.MinimumSize.Height, basis));

        // Maximized or minimized windows, and windows already tall enough, are left as they are.
        if (form.WindowState != FormWindowState.Normal || form.Height >= basis) return;
        form.Height = basis;
        // Moves the window up so its bottom stays inside the working area, but never above its
        // top.
        if (form.Bottom > work.Bottom) form.Top = Math.Max(work.Top, work.Bottom - form.Height);
    }

    /// <summary>
    /// Sizes every item to the rail's width and a shared height between 28 and 38
    /// pixels, and fits the bottom list to its items.
    /// </summary>
    private void FitItems()
    {
        // Horizontal padding is 18, so an expanded rail gives 214-pixel items and a collapsed one
        // gives 46, the menu button's width.
        int w = ClientSize.Width - Padding.Horizontal;
        int rows = _top.Controls.Count + _bottom.Controls.Count;
        int usable = ClientSize.Height - Padding.Vertical - _toggleRow.Height - 8;
        // Integer division, then clamp. Height 400 with 8 rows: usable 330, 41-2=39, which clamps
        // to 38. Height 250: 180/8=22, minus 2 is 20, which clamps to 28.
        int itemH = rows == 0 ? 38 : Math.Clamp(usable / rows - 2, 28, 38);

        foreach (var list in new[] { _top, _bottom })
            foreach (Control c in list.Controls)
            {
                c.Width = w;
                c.Height = itemH;
                // A resize does not repaint an owner-drawn control.
                c.Invalidate();
            }

        // Sizing the bottom list to its rows leaves the rest of the rail to the filling top list.
        _bottom.Height = _bottom.Controls.Count * (itemH + 2) + 4;
    }

    /// <summary>
    /// Top-down with no wrapping, so each list stays a single column.
    /// </summary>
    private static FlowLayoutPanel NewList() => new()
    {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        BackColor = Color.Transparent,
        Padding = Padding.Empty,
        Margin = Padding.Empty,
    };
}
