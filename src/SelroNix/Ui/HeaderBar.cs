/*
 * Builds a dark band, docked to the top, whose single-row table holds three columns. The left
 * column is an auto-sized icon tile, the middle one takes all remaining width with the title
 * stacked over the tagline, and the right one is an auto-sized row of action buttons. The
 * constructor restyles the caller's title and tagline labels in place. AddAction appends buttons
 * to the right row, which widens its column and narrows the middle one.
 */
using System.Drawing.Drawing2D;

namespace SelroNix.Ui;

/// <summary>
/// The dark header band from the detail mockup: icon tile, title, tagline, and
/// a row of quiet actions on the right. The band docks to the top and its grid
/// fills it, so nothing here needs repositioning on resize.
/// </summary>
internal sealed class HeaderBar : Panel
{
    /// <summary>
    /// Only the middle column is percent-sized, so it absorbs every pixel the two auto-sized
    /// columns do not use.
    /// </summary>
    private readonly TableLayoutPanel _grid = new() { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = Color.Transparent, Margin = Padding.Empty, Padding = Padding.Empty };
    /// <summary>
    /// GrowAndShrink lets the row shrink as well as grow with its buttons, and the right anchor
    /// holds it at the cell's right edge.
    /// </summary>
    private readonly FlowLayoutPanel _actions = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, BackColor = Color.Transparent, Anchor = AnchorStyles.Right, Margin = Padding.Empty };

    public HeaderBar(Icon? appIcon, Label title, Label tagline)
    {
        BackColor = Fluent.Header;
        Dock = DockStyle.Top;
        // Height 68 less 10+10 padding leaves 48 for the grid, which is exactly the 44-pixel tile
        // plus its 2-pixel top and bottom margins.
        Height = 68;
        Padding = new Padding(18, 10, 18, 10);

        // The app icon, drawn into a tile on the left of the band.
        var tile = new PictureBox { Size = new Size(44, 44), Margin = new Padding(0, 2, 14, 2), BackColor = Color.Transparent, Anchor = AnchorStyles.Left };
        // Draws through AppIconBitmap at the tile's size.
        tile.Paint += (_, e) =>
        {
            // With no icon the paint handler draws nothing; the tile is also hidden further down.
            if (appIcon is null) return;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // The smaller client dimension gives a square size: 44 for a 44x44 tile. A null bitmap
            // is skipped.
            var bmp = Fluent.AppIconBitmap(appIcon, Math.Min(tile.ClientSize.Width, tile.ClientSize.Height));
            if (bmp is not null) e.Graphics.DrawImage(bmp, 0, 0);
        };

        title.AutoSize = true;
        title.Font = Fluent.Title(15f);
        title.ForeColor = Color.White;
        title.BackColor = Color.Transparent;
        title.Margin = new Padding(0, 0, 0, 0);
        tagline.AutoSize = true;
        tagline.Font = Fluent.Body(9f);
        // Alpha 220 makes the tagline a slightly translucent white against the band, a step
        // quieter than the pure white title.
        tagline.ForeColor = Color.FromArgb(220, 255, 255, 255);
        tagline.BackColor = Color.Transparent;
        tagline.Margin = new Padding(1, 0, 0, 0);

        var titleColumn = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            BackColor = Color.Transparent,
            Anchor = AnchorStyles.Left,
            Margin = Padding.Empty,
        };
        titleColumn.Controls.Add(title);
        titleColumn.Controls.Add(tagline);

        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // Hiding the tile when there is no icon keeps the auto-sized first column from holding an
        // empty 44-pixel slot.
        tile.Visible = appIcon is not null;
        _grid.Controls.Add(tile, 0, 0);
        _grid.Controls.Add(titleColumn, 1, 0);
        _grid.Controls.Add(_actions, 2, 0);
        Controls.Add(_grid);
    }

    /// <summary>Add a quiet action to the header's right edge.</summary>
    public FluentButton AddAction(string text, string? glyph = null)
    {
        // The 8-pixel left margin spaces each button from the one before it, and the first from
        // the title column.
        var b = new FluentButton(FluentButtonKind.OnHeader) { Text = text, Glyph = glyph, Margin = new Padding(8, 0, 0, 0) };
        // Buttons appear left to right in the order they are added.
        _actions.Controls.Add(b);
        return b;
    }
}
