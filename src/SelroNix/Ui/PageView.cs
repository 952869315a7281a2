/*
 * The base of every full-window page: a scrolling layer with the page title and subtitle on top
 * and one stretching column of cards under them. Add appends a control to the column, Section
 * builds a card from headings and controls, and the label helpers give the page's caption and body
 * text their colours and wrapping width.
 */
namespace SelroNix.Ui;

/// <summary>A page of a window: title, subtitle and a column of cards that scrolls.</summary>
internal class PageView : UserControl
{
    /// <summary>The column the page's content stacks in; every child stretches across it.</summary>
    public TableLayoutPanel Column { get; }

    public PageView() : this(null, null) { }

    public PageView(string? title, string? subtitle)
    {
        BackColor = Fluent.Layer;
        ForeColor = Fluent.TextPrimary;
        Font = Fluent.Body();
        Dock = DockStyle.Fill;
        AutoScroll = true;
        Padding = new Padding(28, 20, 28, 20);
        Column = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1,
            GrowStyle = TableLayoutPanelGrowStyle.AddRows, BackColor = Color.Transparent, Margin = Padding.Empty,
        };
        Column.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        Controls.Add(Column);
        if (title != null)
            Column.Controls.Add(new Label
            {
                Text = title, AutoSize = true, Font = Fluent.Title(20), ForeColor = Fluent.TextPrimary,
                BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, subtitle == null ? 14 : 4),
            });
        if (subtitle != null)
        {
            var sub = Body(subtitle, new Padding(0, 0, 0, 16), 900);
            sub.ForeColor = Fluent.TextSecondary;
            Column.Controls.Add(sub);
        }
    }

    /// <summary>Appends a control across the column, with <paramref name="gap"/> pixels under it.</summary>
    public void Add(Control control, int gap = 12)
    {
        control.Margin = new Padding(0, 0, 0, gap);
        control.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        Column.Controls.Add(control);
    }

    /// <summary>A card from the parts in order: the first string is its title, later strings are
    /// sub-headings, and controls stack under them.</summary>
    public CardPanel Section(params object[] parts)
    {
        var stack = Stack();
        bool first = true;
        foreach (var part in parts)
        {
            if (part is string heading)
            {
                var label = Fluent.Heading(heading);
                if (first) label.Font = Fluent.Subtitle(13f);
                else label.Margin = new Padding(0, 14, 0, 6);
                stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                stack.Controls.Add(label);
            }
            else if (part is Control control)
            {
                Place(control);
                // A text box's row holds the height it was given, not one line of text.
                stack.RowStyles.Add(control is TextBoxBase
                    ? new RowStyle(SizeType.Absolute, Math.Max(control.Height, control.MinimumSize.Height) + control.Margin.Vertical)
                    : new RowStyle(SizeType.AutoSize));
                stack.Controls.Add(control);
            }
            first = false;
        }
        var card = Card(stack);
        Add(card);
        return card;
    }

    /// <summary>Secondary text, wrapped at <paramref name="maxWidth"/>.</summary>
    protected static Label Caption(string text, Padding? margin = null, int maxWidth = 760) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(maxWidth, 0), Font = Fluent.Body(9f),
        ForeColor = Fluent.TextSecondary, BackColor = Color.Transparent, Margin = margin ?? new Padding(0, 0, 0, 6),
    };

    /// <summary>Body text, wrapped at <paramref name="maxWidth"/>.</summary>
    protected static Label Body(string text, Padding? margin = null, int maxWidth = 760) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(maxWidth, 0), Font = Fluent.Body(),
        ForeColor = Fluent.TextPrimary, BackColor = Color.Transparent, Margin = margin ?? new Padding(0, 0, 0, 6),
    };

    /// <summary>The body font.</summary>
    protected static Font Body(float size = 9.75f) => Fluent.Body(size);

    /// <summary>A one-column stack whose rows take their content's height.</summary>
    internal static TableLayoutPanel Stack() => new()
    {
        Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1,
        GrowStyle = TableLayoutPanelGrowStyle.AddRows, BackColor = Color.Transparent, Margin = Padding.Empty,
    };

    /// <summary>A card sized to its content around the given stack.</summary>
    internal static CardPanel Card(Control stack)
    {
        var card = new CardPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(20, 16, 20, 16) };
        card.Controls.Add(stack);
        return card;
    }

    /// <summary>Controls that size themselves keep their size at the left; the rest (text boxes and
    /// plain panels too) stretch across, and a text box keeps the height it was given.</summary>
    internal static void Place(Control control)
    {
        if (control.Dock == DockStyle.Fill) return;
        // A row docked to the top is placed by anchors instead, so its row takes its height.
        if (control.Dock == DockStyle.Top) control.Dock = DockStyle.None;
        if (control is TextBoxBase box) box.AutoSize = false;
        bool keepsSize = control is ComboBox or UpDownBase
            || control.AutoSize && (control is FlowLayoutPanel or TableLayoutPanel || control is not (TextBoxBase or Panel));
        control.Anchor = keepsSize ? AnchorStyles.Left | AnchorStyles.Top : AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
    }
}
