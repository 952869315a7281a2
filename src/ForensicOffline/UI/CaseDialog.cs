/*
 * Shows a modal, self-sizing form with three text boxes prefilled from the current case
 * information. It returns a new CaseInfo built from their trimmed text only when the dialog ends
 * with OK. Field creates and styles each box, and Ask stacks the intro, each caption with its box,
 * and the button row in a single column.
 */
using ForensicOffline.Core;
using SelroNix.Ui;

namespace ForensicOffline.UI;

/// <summary>Asks for the case details before a scan: number, examiner and the description of the
/// evidence (or client, or matter). They go on every report of that scan and into manifest.json.</summary>
internal static class CaseDialog
{
    /// <summary>The chosen case information, or null when the examiner cancels.</summary>
    public static CaseInfo? Ask(IWin32Window owner, CaseInfo current)
    {
        // The using disposes the form and its controls when Ask returns, which is after the text
        // boxes have been read. GrowAndShrink makes the form take the size of its content rather
        // than a fixed size.
        using var dlg = new Form
        {
            Text = "Case details",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            BackColor = Fluent.Layer,
            Font = Fluent.Body(),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(20),
        };

        var intro = Theme.Text(
            "Shown on every report of the next scans and kept in manifest.json; the case number also names the report folder. Leave them empty for none.",
            multi: true);
        // The width matches the 440-pixel text boxes. A height of 0 sets no height limit, so the
        // intro wraps to the width of the boxes and grows downwards.
        intro.MaximumSize = new System.Drawing.Size(440, 0);

        var number = Field(current.Number);
        // An empty examiner is prefilled with the Windows user name. Clear still empties it, so a
        // case can be saved with no examiner.
        var examiner = Field(current.Examiner.Length > 0 ? current.Examiner : Environment.UserName);
        var description = Field(current.Description);

        var ok = Theme.Button("OK", style: FluentButtonKind.Accent);
        var clear = Theme.Button("Clear", style: FluentButtonKind.Standard);
        var cancel = Theme.Button("Cancel", style: FluentButtonKind.Standard);
        // Setting DialogResult on a modal form closes it. Clear sets none, so the dialog stays
        // open after it.
        ok.Click += (_, _) => dlg.DialogResult = DialogResult.OK;
        cancel.Click += (_, _) => dlg.DialogResult = DialogResult.Cancel;
        clear.Click += (_, _) =>
        {
            number.Clear();
            examiner.Clear();
            description.Clear();
        };

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill,
            BackColor = System.Drawing.Color.Transparent,
        };
        // With RightToLeft flow the first control added sits at the right edge: Cancel on the
        // right, OK beside it, Clear leftmost.
        buttons.Controls.AddRange([cancel, ok, clear]);

        var panel = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 1,
            BackColor = System.Drawing.Color.Transparent,
        };
        panel.Controls.Add(intro);
        // Each caption goes directly above its box in the one-column table. The caption's top
        // margin of 6 adds to the box's bottom margin of 10 to separate the groups.
        foreach (var (label, box) in new[]
        {
            ("Case number", number),
            ("Examiner", examiner),
            ("Description (evidence item, matter, client)", description),
        })
        {
            var caption = Theme.Text(label);
            caption.Margin = new Padding(0, 6, 0, 0);
            panel.Controls.Add(caption);
            panel.Controls.Add(box);
        }
        panel.Controls.Add(buttons);

        dlg.Controls.Add(panel);
        // Focus only takes effect once the form is visible, so it is set in Shown and not before
        // ShowDialog.
        dlg.Shown += (_, _) => number.Focus();
        // Any result other than OK, including closing the window with its close box, returns null,
        // and the caller's current value is not touched.
        if (dlg.ShowDialog(owner) != DialogResult.OK) return null;

        // Whitespace-only entries become empty strings after Trim, which is the "none" the intro
        // text describes.
        return new CaseInfo
        {
            Number = number.Text.Trim(),
            Examiner = examiner.Text.Trim(),
            Description = description.Text.Trim(),
        };
    }

    /// <summary>
    /// Makes one text box 440 pixels wide with 2 pixels above and 10 below, then hands it to
    /// Theme.Style for styling.
    /// </summary>
    internal static TextBox Field(string value)
    {
        var box = new TextBox
        {
            Width = 440,
            Text = value,
            Margin = new Padding(0, 2, 0, 10),
        };
        Theme.Style(box);
        return box;
    }
}
