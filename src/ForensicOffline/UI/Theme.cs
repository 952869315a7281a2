using System.Collections.Concurrent;
using System.Drawing.Text;
using SelroNix.Ui;

namespace ForensicOffline.UI;

internal static class Theme
{
    public static CardPanel Card(Control content, Padding? padding = null, bool fill = true)
    {
        var card = new CardPanel { Dock = DockStyle.Fill, Padding = padding ?? new Padding(16, 12, 16, 14), Margin = new Padding(0, 0, 0, 12) };
        if (!fill) { card.AutoSize = true; card.AutoSizeMode = AutoSizeMode.GrowAndShrink; }
        content.Dock = DockStyle.Fill;
        card.Controls.Add(content);
        return card;
    }

    public static Label Heading(string text, float size = 11.5f) => new()
    {
        Text = text,
        AutoSize = true,
        Font = Fluent.Subtitle(size),
        ForeColor = Fluent.TextPrimary,
        BackColor = System.Drawing.Color.Transparent,
        Margin = new Padding(0, 0, 0, 8),
    };

    public static Label Text(string text, bool secondary = true, float size = 9.75f, bool multi = false) => new()
    {
        Text = text,
        AutoSize = true,
        Font = Fluent.Body(size),
        ForeColor = secondary ? Fluent.TextSecondary : Fluent.TextPrimary,
        BackColor = System.Drawing.Color.Transparent,
        Margin = new Padding(0, 0, 0, 6),
    };

    public static FluentButton Button(string text, string? glyph = null, FluentButtonKind style = FluentButtonKind.Standard)
        => new(style) { Text = text, Glyph = glyph, Margin = new Padding(0, 0, 6, 0) };

    public static class Icons
    {
        public static readonly string Record = Glyph(0xE7C8);
        public static readonly string Play = Glyph(0xE768);
        public static readonly string Pause = Glyph(0xE769);
        public static readonly string Stop = Glyph(0xE71A);
        public static readonly string Repeat = Glyph(0xE8EE);
        public static readonly string Speed = Glyph(0xEC4A);
        public static readonly string More = Glyph(0xE712);
        public static readonly string Undo = Glyph(0xE7A7);
        public static readonly string Redo = Glyph(0xE7A6);
        public static readonly string Up = Glyph(0xE74A);
        public static readonly string Down = Glyph(0xE74B);
        public static readonly string Target = Glyph(0xE1D2);
        public static readonly string Camera = Glyph(0xE722);
        public static readonly string Window = Glyph(0xE737);
        public static readonly string Lightning = Glyph(0xE945);
        public static readonly string Options = Glyph(0xE9E9);
        public static readonly string Tools = Glyph(0xE90F);
        public static readonly string Help = Glyph(0xE897);
        public static readonly string Activity = Glyph(0xE7C3);
        public static readonly string Import = Glyph(0xE8B5);
        public static readonly string Export = Glyph(0xEDE1);
        public static readonly string Program = Glyph(0xE7AC);
        public static readonly string Shortcut = Glyph(0xE71B);
    }

    public static string Glyph(int codePoint) => char.ConvertFromUtf32(codePoint);

    public static void Style(DataGridView grid)
    {
        grid.BorderStyle = BorderStyle.None;
        grid.BackgroundColor = Fluent.Card;
        grid.GridColor = Fluent.CardStroke;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        grid.EnableHeadersVisualStyles = false;
        grid.RowHeadersVisible = false;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.ReadOnly = true;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.ColumnHeadersHeight = 32;
        grid.RowTemplate.Height = 28;
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Fluent.Card,
            ForeColor = Fluent.TextSecondary,
            SelectionBackColor = Fluent.Card,
            SelectionForeColor = Fluent.TextSecondary,
            Font = Fluent.Body(9f),
            Padding = new Padding(6, 0, 6, 0),
        };
        grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Fluent.Card,
            ForeColor = Fluent.TextPrimary,
            SelectionBackColor = Fluent.Selection,
            SelectionForeColor = Fluent.SelectionText,
            Font = Fluent.Body(9.5f),
            Padding = new Padding(6, 0, 6, 0),
        };

        typeof(DataGridView).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?.SetValue(grid, true);
    }

    public static void Style(PropertyGrid grid)
    {
        grid.ToolbarVisible = false;
        grid.HelpVisible = true;
        grid.PropertySort = PropertySort.Categorized;
        grid.BackColor = Fluent.Card;
        grid.ViewBackColor = Fluent.Card;
        grid.ViewForeColor = Fluent.TextPrimary;
        grid.ViewBorderColor = Fluent.Card;
        grid.LineColor = Fluent.Layer;
        grid.CategoryForeColor = Fluent.TextSecondary;
        grid.CategorySplitterColor = Fluent.Layer;
        grid.HelpBackColor = Fluent.Card;
        grid.HelpForeColor = Fluent.TextSecondary;
        grid.HelpBorderColor = Fluent.CardStroke;
        grid.CommandsVisibleIfAvailable = false;
        grid.SelectedItemWithFocusBackColor = Fluent.Accent;
        grid.SelectedItemWithFocusForeColor = Fluent.OnAccent;
        grid.DisabledItemForeColor = Fluent.TextTertiary;
        grid.Font = Fluent.Body(9.25f);
    }

    public static void Style(TextBox box)
    {
        box.BackColor = Fluent.ControlFill;
        box.ForeColor = Fluent.TextPrimary;
        box.Font = Fluent.Body(9.75f);
        if (box.Dock != DockStyle.None)
        {
            box.BorderStyle = BorderStyle.None;
            return;
        }

        FluentInput.Apply(box);
    }

    public static void Style(NumericUpDown box)
    {
        box.BackColor = Fluent.ControlFill;
        box.ForeColor = Fluent.TextPrimary;
        box.Font = Fluent.Body(9.75f);
        FluentInput.Apply(box);
    }

    public static ContextMenuStrip Menu()
    {
        var menu = new ContextMenuStrip
        {
            Renderer = new MenuRenderer(),
            Font = Fluent.Body(9.5f),
        };
        menu.ShowImageMargin = true;
        return menu;
    }

    public static ToolStripMenuItem Item(string text, string? glyph, EventHandler onClick, Keys shortcut = Keys.None)
    {
        var item = new ToolStripMenuItem(text, glyph is null ? null : GlyphImage(glyph), onClick);
        if (shortcut != Keys.None)
        {
            item.ShortcutKeys = shortcut;
            item.ShowShortcutKeys = true;
        }
        return item;
    }

    public static System.Drawing.Image GlyphImage(string glyph, System.Drawing.Color? color = null)
    {
        var bitmap = new System.Drawing.Bitmap(16, 16);
        using var graphics = System.Drawing.Graphics.FromImage(bitmap);
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var font = Fluent.Icons(10);
        using var brush = new System.Drawing.SolidBrush(color ?? Fluent.TextPrimary);
        using var format = new System.Drawing.StringFormat
        {
            Alignment = System.Drawing.StringAlignment.Center,
            LineAlignment = System.Drawing.StringAlignment.Center,
        };
        graphics.DrawString(glyph, font, brush, new System.Drawing.RectangleF(0, 0, 16, 16), format);
        return bitmap;
    }

    public static void DropDown(Control button, ContextMenuStrip menu) => menu.Show(button, new System.Drawing.Point(0, button.Height + 2));

    private sealed class MenuRenderer : ToolStripProfessionalRenderer
    {
        public MenuRenderer() : base(new Colours())
        {
            RoundedEdges = false;
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? Fluent.TextPrimary : Fluent.ControlDisabledText;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = Fluent.TextSecondary;
            base.OnRenderArrow(e);
        }
    }

    private sealed class Colours : ProfessionalColorTable
    {
        public override System.Drawing.Color ToolStripDropDownBackground => Fluent.Card;
        public override System.Drawing.Color ImageMarginGradientBegin => Fluent.Card;
        public override System.Drawing.Color ImageMarginGradientMiddle => Fluent.Card;
        public override System.Drawing.Color ImageMarginGradientEnd => Fluent.Card;
        public override System.Drawing.Color MenuBorder => Fluent.CardStroke;
        public override System.Drawing.Color MenuItemBorder => Fluent.SubtleHover;
        public override System.Drawing.Color MenuItemSelected => Fluent.SubtleHover;
        public override System.Drawing.Color MenuItemSelectedGradientBegin => Fluent.SubtleHover;
        public override System.Drawing.Color MenuItemSelectedGradientEnd => Fluent.SubtleHover;
        public override System.Drawing.Color MenuItemPressedGradientBegin => Fluent.SubtleSelected;
        public override System.Drawing.Color MenuItemPressedGradientEnd => Fluent.SubtleSelected;
        public override System.Drawing.Color SeparatorDark => Fluent.CardStroke;
        public override System.Drawing.Color SeparatorLight => Fluent.Card;
        public override System.Drawing.Color CheckBackground => Fluent.Selection;
        public override System.Drawing.Color CheckSelectedBackground => Fluent.Selection;
        public override System.Drawing.Color CheckPressedBackground => Fluent.Selection;
    }
}
