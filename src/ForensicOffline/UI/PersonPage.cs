/*
 * Turns text typed one identifier per line into a PersonQuery, shows each recognised term and each
 * rejected line with its reason, and passes the query to whoever handles FindRequested. The
 * evidence count and whether a run is in progress come from delegates supplied by the host, so the
 * page keeps no evidence of its own and reads both again on every refresh. RefreshPage runs on each
 * text change and each time the page becomes visible. It reparses the whole box and recomputes the
 * Find button state. Find parses again, asks before leaving out rejected lines, then raises the
 * event.
 */
using ForensicOffline.Core;
using SelroNix.Ui;

namespace ForensicOffline.UI;

/// <summary>
/// Find a Person: which records across the evidence mention this person, and what else is in each
/// one - the POPIA access-request answer and the breach-impact answer in one list.
///
/// Not a new place to choose evidence: this page searches the same "what to examine" list the Scan
/// page builds and shows what that is.
/// </summary>
internal sealed class PersonPage : UserControl
{
    private readonly TextBox _who = new() { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, WordWrap = false, Height = 150 };
    private readonly ListView _parsed = new() { View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, BorderStyle = BorderStyle.None, Height = 150 };
    private readonly Label _where = Theme.Text("", true);
    private readonly FluentButton _find = Theme.Button("Find this person", Fluent.Glyph.Search);
    private readonly FluentButton _clear = Theme.Button("Clear");
    private readonly Label _status = Theme.Text("", true);
    /// <summary>
    /// These delegates are read only inside RefreshPage, so the "where" text and the Find button
    /// reflect the host's values as of the last text change or visibility change.
    /// </summary>
    private readonly Func<int> _evidenceCount;
    private readonly Func<bool> _running;

    /// <summary>
    /// Carries the freshly parsed query; the page does not track the search once this is raised.
    /// </summary>
    public event Action<PersonQuery>? FindRequested;
    public event Action? ScanPageRequested;

    public PersonPage(Func<int> evidenceCount, Func<bool> running)
    {
        _evidenceCount = evidenceCount;
        _running = running;
        BackColor = Fluent.Layer;
        Dock = DockStyle.Fill;
        Padding = new Padding(28, 20, 28, 20);

        TableLayoutPanel root = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = Color.Transparent };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // One auto-sized row for each of the four blocks added below. The fifth, percent-sized row
        // takes the leftover height and keeps the blocks at the top.
        for (int i = 0; i < 4; i++)
        {
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Label title = Theme.Heading("Find a person", 11.5f);
        title.Font = Fluent.Title(20);
        Label intro = Theme.Text("Every record in the evidence that mentions one person: for a POPIA access request (\"what do you hold about me?\"), or to check whether someone was affected by a breach. Each record comes with everything else found in it.", true);
        intro.MaximumSize = new Size(1100, 0);
        root.Controls.Add(Stack(title, intro));
        root.Controls.Add(WhoCard());
        root.Controls.Add(WhereCard());
        root.Controls.Add(RunRow());
        Controls.Add(root);
        // The evidence list is edited on the Scan page, so coming back here re-reads the count and
        // the running flag.
        VisibleChanged += (_, _) => { if (Visible) RefreshPage(); };
        // Fills the parsed list and the "where" text before the page is first shown.
        RefreshPage();
    }

    /// <summary>
    /// A single-column panel in which each control takes its own row, in argument order.
    /// </summary>
    private static TableLayoutPanel Stack(params Control[] controls)
    {
        TableLayoutPanel panel = new() { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1, BackColor = Color.Transparent };
        foreach (Control control in controls)
        {
            panel.Controls.Add(control);
        }

        return panel;
    }

    private Control WhoCard()
    {
        Label intro = Theme.Text("One per line: their ID or passport number, email addresses, phone numbers, name (every word must be in the same record), usernames, account numbers. Give as many as you have - a record that holds any one of them is theirs.", true);
        intro.MaximumSize = new Size(1100, 0);
        _who.Font = Fluent.Body();
        _who.BackColor = Fluent.ControlFill;
        _who.ForeColor = Fluent.TextPrimary;
        _who.Dock = DockStyle.Fill;
        _who.BorderStyle = BorderStyle.None;
        // Every keystroke reparses the entire box and rebuilds the list from scratch.
        _who.TextChanged += (_, _) => RefreshPage();
        FluentInput.DarkScrollBars(_who);
        _parsed.BackColor = Fluent.Card;
        _parsed.ForeColor = Fluent.TextPrimary;
        _parsed.Font = Fluent.Body(9.5f);
        _parsed.Columns.Add("Recognised as", 150);
        _parsed.Columns.Add("Identifier", 320);
        _parsed.Dock = DockStyle.Fill;
        // The identifier column takes the remaining width, with a floor of 200. For example, a
        // 600-wide list gives 600 - 150 - 4 = 446, while a 300-wide list gives 146, which is
        // raised to 200.
        _parsed.Resize += (_, _) => _parsed.Columns[1].Width = Math.Max(200, _parsed.ClientSize.Width - _parsed.Columns[0].Width - 4);
        TableLayoutPanel split = new() { Dock = DockStyle.Top, Height = 160, ColumnCount = 2, BackColor = Color.Transparent, Margin = Padding.Empty };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        CardPanel box = new() { Dock = DockStyle.Fill, Padding = new Padding(8), Margin = new Padding(0, 0, 8, 0) };
        box.Controls.Add(_who);
        // The input box sits in the left half and the parsed preview in the right, both within the
        // split's fixed 160 height.
        split.Controls.Add(box, 0, 0);
        split.Controls.Add(_parsed, 1, 0);
        Label note = Theme.Text("Not saved: the identifiers stay here until Forensic Offline closes, and the reports never hold them in clear (masked in the person report, not at all in summary.json and manifest.json).", true);
        note.Font = Fluent.Caption();
        note.MaximumSize = new Size(1100, 0);
        note.Margin = new Padding(0, 6, 0, 0);
        return Theme.Card(Stack(Theme.Heading("Who to find", 11.5f), intro, split, note));
    }

    private Control WhereCard()
    {
        LinkLabel change = new() { Text = "Change them on the Scan page", AutoSize = true, LinkColor = Fluent.Accent, ActiveLinkColor = Fluent.AccentHover, BackColor = Color.Transparent };
        change.LinkClicked += (_, _) => ScanPageRequested?.Invoke();
        _where.Margin = new Padding(0, 0, 0, 4);
        _where.MaximumSize = new Size(1100, 0);
        return Theme.Card(Stack(Theme.Heading("Where to look", 11.5f), _where, change));
    }

    private Control RunRow()
    {
        _find.Click += (_, _) => Find();
        // Emptying the box raises TextChanged, which refreshes the list and the button. The status
        // line is cleared here because nothing else resets it.
        _clear.Click += (_, _) => { _who.Clear(); _status.Text = ""; };
        _status.Margin = new Padding(8, 7, 0, 0);
        FlowLayoutPanel row = new() { AutoSize = true, WrapContents = false, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 12) };
        row.Controls.AddRange(_find, _clear, _status);
        return row;
    }

    private void RefreshPage()
    {
        // Recognised terms are listed first, then rejected lines in the danger colour with their
        // reason.
        PersonQuery query = PersonQuery.Parse(_who.Text);
        _parsed.BeginUpdate();
        _parsed.Items.Clear();
        foreach (PersonTerm term in query.Terms)
        {
            _parsed.Items.Add(new ListViewItem(new[] { term.Kind, term.Text }));
        }

        foreach ((string text, string reason) in query.Rejected)
        {
            _parsed.Items.Add(new ListViewItem(new[] { "Not used", $"{text} - {reason}" }) { ForeColor = Fluent.Danger });
        }

        // The hint row appears only when there is neither a term nor a rejected line.
        if (_parsed.Items.Count == 0)
        {
            _parsed.Items.Add(new ListViewItem(new[] { "", "What you type is recognised here." }) { ForeColor = Fluent.TextSecondary });
        }

        _parsed.EndUpdate();
        int count = _evidenceCount();
        _where.Text = count == 0
            ? "There is no evidence yet: add files or folders on the Scan page first."
            : $"The {count} file(s) and folder(s) on the Scan page, with its options: file types, what to find, masking and password protection. " +
              "A person report gathers one person's information in one place - consider Password protect the reports.";
        // Find needs at least one recognised term, at least one evidence item and no run in
        // progress. Rejected lines alone do not disable it; for example, 2 terms with 0 evidence
        // keeps it off.
        _find.Enabled = query.Terms.Count > 0 && count > 0 && !_running();
    }

    private void Find()
    {
        // Parses the current text again rather than relying on the preview, and returns quietly
        // when nothing was recognised.
        PersonQuery query = PersonQuery.Parse(_who.Text);
        if (query.Terms.Count == 0)
        {
            return;
        }

        // When any line was rejected, the dialog lists each one as "text - reason". Any answer
        // other than Yes cancels and leaves the status unchanged.
        if (query.Rejected.Count > 0 && MessageBox.Show(FindForm(), $"{query.Rejected.Count} line(s) can't be used and will be left out:\n\n" + string.Join("\n", query.Rejected.Select(r => $"• {r.Text} - {r.Reason}")) + "\n\nSearch with the others?",
                "Find a person", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
        {
            return;
        }

        // Set before raising the event, because the results appear on the Scan page, not here.
        _status.Text = "Searching - see the Scan page.";
        FindRequested?.Invoke(query);
    }

    /// <summary>Lets the list body follow the application's dark mode.</summary>
    public void DarkListBody() => Fluent.FollowDarkMode(_parsed, "DarkMode_ItemsView");
}
