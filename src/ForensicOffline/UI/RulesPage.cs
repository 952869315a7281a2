/*
 * Edits the deployment's scan rules in a scrolling two-column page: four line-per-entry text
 * boxes, a checklist of detections to switch off, and a grid of custom regular expressions. Fill
 * pushes a rules object into the controls, and Collect reads them back into a new one, checking
 * every regex first. Save, Export, Try it and the public scan hooks all go through Collect, so
 * unsaved on-screen edits can be tried or exported without being saved. The _dirty flag tracks
 * edits that are not yet saved and drives the save prompts in ConfirmReplace, RulesForScan and
 * ConfirmLeave, while _loading stops Fill's own control updates from counting as edits.
 */
using System.Drawing;
using System.Windows.Forms;
using ForensicOffline.Core;
using SelroNix.Ui;

namespace ForensicOffline.UI;

/// <summary>
/// Deployment-specific rules — computer-name prefixes, internal domains, values
/// to ignore, detections to switch off, own patterns — saved and applied to every scan.
/// </summary>
internal sealed class RulesPage : UserControl
{
    /// <summary>
    /// Each box holds one entry per line; Split turns its text back into a list when the rules are
    /// collected.
    /// </summary>
    private readonly TextBox _prefixes, _domains, _allowValues, _allowPatterns;
    private readonly CheckedListBox _disabled;
    private readonly DataGridView _custom;
    private readonly TextBox _sample, _tryResult;
    private readonly Label _state;
    /// <summary>
    /// _dirty is true while the page holds changes not yet written by Save, including imported or
    /// example rules. _loading is true only inside Fill, so the change events fired by its writes
    /// don't mark the page dirty.
    /// </summary>
    private bool _dirty, _loading;

    public RulesPage()
    {
        // The editors are created before Box and TryCard run, because Box attaches its TextChanged
        // handler to the editor it is given.
        _prefixes = Lines();
        _domains = Lines();
        _allowValues = Lines();
        _allowPatterns = Lines();
        _disabled = new CheckedListBox { CheckOnClick = true, BorderStyle = BorderStyle.None, IntegralHeight = false };
        _custom = new DataGridView();
        _sample = Lines();
        _tryResult = Lines();
        _state = Theme.Text("", true, 9.75f);

        BackColor = Fluent.Layer;
        Dock = DockStyle.Fill;
        AutoScroll = true;
        Padding = new Padding(28, 20, 28, 20);

        var title = Theme.Heading("Rules", 11.5f);
        title.Font = Fluent.Title(20);

        var save = Theme.Button("Save", Theme.Glyph(0xE70E), FluentButtonKind.Accent);
        var sample = Theme.Button("Load the example", Fluent.Glyph.Wizard);
        var import = Theme.Button("Import…", Theme.Glyph(0xE8E5));
        var export = Theme.Button("Export…", Theme.Icons.Export);
        var clear = Theme.Button("Clear all");
        save.Click += (_, _) => Save();
        // Both "Load the example" and "Clear all" ask first only when there are unsaved edits, and
        // they load as dirty, so a Save is still needed before scans use them.
        sample.Click += (_, _) => { if (ConfirmReplace()) Fill(Core.Rules.Sample(), dirty: true); };
        import.Click += (_, _) => Import();
        export.Click += (_, _) => Export();
        clear.Click += (_, _) => { if (ConfirmReplace()) Fill(new Core.Rules(), dirty: true); };
        _state.Margin = new Padding(12, 7, 0, 0);

        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 10) };
        buttons.Controls.AddRange([save, sample, import, export, clear, _state]);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            BackColor = Color.Transparent,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

        var intro = Theme.Text(
            "Teach Forensic Offline your organisation's naming, and what to leave out. Every scan uses the saved rules. " +
            "The example has QUARORO-style computer-name prefixes and internal domains to start from.", true, 9.75f);
        intro.MaximumSize = new Size(1080, 0);
        var header = Stack(title, intro, buttons);
        // Row 0 holds the title, intro and button strip across both columns; the cards fill rows 1
        // to 4 below it.
        layout.Controls.Add(header, 0, 0);
        layout.SetColumnSpan(header, 2);

        layout.Controls.Add(Box("Computer-name prefixes", "One per line, e.g. QUARORO- finds QUARORO-FS01, QUARORO-LT0042.", _prefixes), 0, 1);
        layout.Controls.Add(Box("Internal domains", "One per line, e.g. company.local finds srv01.company.local.", _domains), 1, 1);
        layout.Controls.Add(Box("Values to ignore", "Exact values, one per line (any case), e.g. noreply@example.com.", _allowValues), 0, 2);
        layout.Controls.Add(Box("Patterns to ignore", "Regular expressions, one per line, e.g. ^10\\.0\\.0\\.1$ - a value they match is not reported.", _allowPatterns), 1, 2);

        _disabled.BackColor = Fluent.Card;
        _disabled.ForeColor = Fluent.TextPrimary;
        _disabled.Font = Fluent.Body(9.5f);
        _disabled.Height = 220;
        _disabled.Dock = DockStyle.Fill;
        foreach (var id in DetectorIds)
            _disabled.Items.Add(new DetectorItem(id));
        // ItemCheck fires before the item's checked state actually changes. Posting MarkDirty
        // through BeginInvoke runs it after the change, and MarkDirty checks _loading again when
        // it runs.
        _disabled.ItemCheck += (_, _) => { if (!_loading) BeginInvoke(() => MarkDirty()); };
        layout.Controls.Add(Box("Detections to switch off", "Ticked detections are not reported (e.g. URL on a web-heavy log).", _disabled, 230), 0, 3);
        layout.Controls.Add(TryCard(), 1, 3);

        var customCard = CustomCard();
        layout.Controls.Add(customCard, 0, 4);
        layout.SetColumnSpan(customCard, 2);

        Controls.Add(layout);
        // The saved rules are loaded only after every control exists, so Fill has each editor to
        // write into.
        Fill(AppSettings.LoadRules(out var loadError), dirty: false);
        // This message replaces the state text Fill has just set, so the read error stays visible.
        if (loadError is not null)
            SetState($"rules.json couldn't be read ({loadError}) - starting empty.", Fluent.Danger);
    }

    /// <summary>
    /// Builds the multiline editors. WordWrap is off so each visible line stays one entry, e.g. a
    /// long pattern never wraps into what looks like two.
    /// </summary>
    private static TextBox Lines()
    {
        var t = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, WordWrap = false, Height = 110, Dock = DockStyle.Fill };
        Theme.Style(t);
        t.Font = new Font("Consolas", 9.5f);
        return t;
    }

    private static TableLayoutPanel Stack(params Control[] controls)
    {
        var p = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 1, BackColor = Color.Transparent };
        foreach (var c in controls) p.Controls.Add(c);
        return p;
    }

    /// <summary>
    /// Wraps an editor in a card with a heading and help text. Only TextBox editors get dirty
    /// tracking here; the checklist is wired in the constructor instead. The optional height gives
    /// the detections checklist 230 instead of the default 190.
    /// </summary>
    private Control Box(string heading, string help, Control editor, int height = 190)
    {
        if (editor is TextBox tb) tb.TextChanged += (_, _) => MarkDirty();
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Color.Transparent };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Heading and note take their natural height, and the editor takes whatever space is left
        // in the card.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(Theme.Heading(heading, 11.5f));
        var note = Theme.Text(help, true, 9.75f);
        note.MaximumSize = new Size(560, 0);
        layout.Controls.Add(note);
        layout.Controls.Add(editor);
        var card = Theme.Card(layout);
        // wrap the TextBox in the card so it sits on the card background
        card.Height = height;
        card.Margin = new Padding(0, 0, 12, 12);
        card.Dock = DockStyle.Fill;
        return card;
    }

    private Control TryCard()
    {
        _sample.Height = 70;
        // The result box is read-only, and it isn't passed through Box, so writing results never
        // marks the page dirty.
        _tryResult.ReadOnly = true;
        _tryResult.Height = 80;
        var run = Theme.Button("Try it", Fluent.Glyph.Search);
        run.Click += (_, _) => TryRules();
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = Color.Transparent };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The sample and result boxes split the spare height evenly, and the button row sits
        // between them.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        layout.Controls.Add(Theme.Heading("Try it", 11.5f));
        layout.Controls.Add(Theme.Text("Paste some text and see what these rules (saved or not) would report, values shown in full.", true, 9.75f));
        layout.Controls.Add(_sample);
        run.Margin = new Padding(0, 6, 0, 6);
        layout.Controls.Add(run);
        layout.Controls.Add(_tryResult);
        var card = Theme.Card(layout);
        card.Height = 230;
        card.Margin = new Padding(0, 0, 0, 12);
        return card;
    }

    private Control CustomCard()
    {
        Theme.Style(_custom);
        _custom.ReadOnly = false;
        _custom.AllowUserToAddRows = true;
        _custom.AllowUserToDeleteRows = true;
        _custom.EditMode = DataGridViewEditMode.EditOnEnter;
        _custom.Dock = DockStyle.Fill;
        // Column order matters: Fill adds cells in this order and Collect reads them by index (0
        // ID, 1 Label, 2 Category, 3 Severity, 4 regex, 5 ignore case).
        _custom.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "ID", Width = 140 });
        _custom.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Label", Width = 220 });
        var category = new DataGridViewComboBoxColumn
        {
            HeaderText = "Category", Width = 120, FlatStyle = FlatStyle.Flat,
        };
        category.Items.AddRange(Detectors.Categories.Cast<object>().ToArray());
        _custom.Columns.Add(category);
        _custom.Columns.Add(new DataGridViewComboBoxColumn
        {
            HeaderText = "Severity", Width = 100, FlatStyle = FlatStyle.Flat,
            Items = { "Low", "Medium", "High" },
        });
        _custom.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Regular expression", Width = 420, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _custom.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Ignore case", Width = 90 });
        _custom.Columns[4].DefaultCellStyle.Font = new Font("Consolas", 9.5f);
        // A new row typed into the empty last row starts as PII, Medium and case-sensitive, which
        // are the same defaults Fill and Collect use for missing values.
        _custom.DefaultValuesNeeded += (_, e) =>
        {
            e.Row.Cells[2].Value = "PII";
            e.Row.Cells[3].Value = "Medium";
            e.Row.Cells[5].Value = false;
        };
        _custom.CellValueChanged += (_, _) => MarkDirty();
        _custom.RowsRemoved += (_, _) => MarkDirty();
        // A checkbox click only marks the cell dirty, so CellValueChanged would otherwise wait
        // until the cell is left. Committing at once marks the page dirty as soon as the box is
        // ticked.
        _custom.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_custom.IsCurrentCellDirty && _custom.CurrentCell is DataGridViewCheckBoxCell)
                _custom.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        // Cell values the grid can't display, such as a combo value missing from its items, are
        // ignored instead of raising an exception.
        _custom.DataError += (_, e) => e.ThrowException = false;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Color.Transparent };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(Theme.Heading("Your own patterns", 11.5f));
        layout.Controls.Add(Theme.Text("Each row is a regular expression to report, e.g. \\bAST-\\d{6}\\b for asset tags. Type in the empty last row to add one; select a row and press Delete to remove it.", true, 9.75f));
        layout.Controls.Add(_custom);
        var card = Theme.Card(layout);
        card.Height = 260;
        return card;
    }

    /// <summary>
    /// Does nothing while Fill is loading, so only the user's own edits set the flag and the
    /// caution text.
    /// </summary>
    private void MarkDirty()
    {
        if (_loading) return;
        _dirty = true;
        SetState("Unsaved changes - Save to use them in scans.", Fluent.Caution);
    }

    private void SetState(string text, Color color)
    {
        _state.Text = text;
        _state.ForeColor = color;
    }

    /// <summary>
    /// Replaces everything on screen with r. The dirty argument says whether the result still needs
    /// saving: true for the example, Clear all and imports, and false for rules read from or just
    /// written to disk.
    /// </summary>
    private void Fill(Core.Rules r, bool dirty)
    {
        _loading = true;
        try
        {
            _prefixes.Text = string.Join(Environment.NewLine, r.HostnamePrefixes);
            _domains.Text = string.Join(Environment.NewLine, r.InternalDomains);
            _allowValues.Text = string.Join(Environment.NewLine, r.AllowValues);
            _allowPatterns.Text = string.Join(Environment.NewLine, r.AllowPatterns);
            // Saved ids are upper-cased before the lookup, so the ticks don't depend on the case
            // used in the file.
            var off = new HashSet<string>(r.DisabledDetectors.Select(d => d.ToUpperInvariant()));
            for (var i = 0; i < _disabled.Items.Count; i++)
                _disabled.SetItemChecked(i, off.Contains(((DetectorItem)_disabled.Items[i]).Id));
            _custom.Rows.Clear();
            foreach (var c in r.CustomPatterns)
                _custom.Rows.Add(
                    c.Id ?? "", c.Label ?? "",
                    Detectors.Categories.Contains((c.Category ?? "PII").ToUpperInvariant()) ? (c.Category ?? "PII").ToUpperInvariant() : "PII",
                    Detectors.SeverityName(Math.Clamp(c.Severity ?? 2, 1, 3)),
                    c.Regex ?? "",
                    (c.Flags ?? "").Contains('i'));
        }
        finally { _loading = false; }

        // Set after the finally block so the state line reflects the caller's choice and not the
        // loading writes above.
        _dirty = dirty;
        if (dirty) MarkDirty();
        else SetState(File.Exists(AppFolders.Rules) ? "Saved." : "No rules yet - scans use the built-in detections only.", Fluent.TextSecondary);
    }

    /// <summary>
    /// Trims each line, drops blank ones and removes exact duplicates in first-seen order. For
    /// example, " a ", "", "A" and "a" give ["a", "A"], because the comparison is case-sensitive.
    /// </summary>
    private static List<string> Split(TextBox t) =>
        t.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>The rules currently on the page, or null with <paramref name="problems"/> listing why they can't be saved.</summary>
    private Core.Rules? Collect(out List<string> problems)
    {
        problems = [];
        // Commits a cell still being edited, so the value just typed is included in what is read.
        _custom.EndEdit();
        var rules = new Core.Rules
        {
            HostnamePrefixes = Split(_prefixes),
            InternalDomains = Split(_domains),
            AllowValues = Split(_allowValues),
            AllowPatterns = Split(_allowPatterns),
            DisabledDetectors = _disabled.CheckedItems.Cast<DetectorItem>().Select(d => d.Id).ToList(),
        };
        // Every ignore pattern is checked before it can be saved, so a bad regex is reported here
        // and not during a scan.
        foreach (var ap in rules.AllowPatterns)
            if (!Compiles(ap, out var error)) problems.Add($"Pattern to ignore \"{ap}\": {error}");

        var row = 0;
        foreach (DataGridViewRow r in _custom.Rows)
        {
            if (r.IsNewRow) continue;
            // Row numbers count every non-new row, skipped blank ones included, so a message's row
            // number matches the row's position in the grid.
            row++;
            var regex = (r.Cells[4].Value as string ?? "").Trim();
            var id = (r.Cells[0].Value as string ?? "").Trim();
            // A row with neither a regex nor an ID is skipped silently, even if its label,
            // category or severity cells are filled.
            if (regex.Length == 0 && id.Length == 0) continue;
            if (regex.Length == 0) { problems.Add($"Pattern row {row} ({id}) has no regular expression."); continue; }
            if (!Compiles(regex, out var error)) { problems.Add($"Pattern row {row} ({(id.Length > 0 ? id : regex)}): {error}"); continue; }
            rules.CustomPatterns.Add(new Core.Rules.CustomPattern
            {
                Id = id.Length > 0 ? id.ToUpperInvariant().Replace(' ', '_') : $"CUSTOM_{row}",
                Label = string.IsNullOrWhiteSpace(r.Cells[1].Value as string) ? "Custom pattern" : ((string)r.Cells[1].Value!).Trim(),
                Category = r.Cells[2].Value as string ?? "PII",
                Severity = (r.Cells[3].Value as string) switch { "High" => 3, "Low" => 1, _ => 2 },
                Regex = regex,
                Flags = r.Cells[5].Value is true ? "i" : "",
            });
        }
        // The page's rules are returned only when there are no problems at all. Otherwise the
        // result is null, and problems holds one line for each faulty entry.
        return problems.Count > 0 ? null : rules;
    }

    private static bool Compiles(string pattern, out string error)
    {
        // The pattern is built with default options, so the ignore-case setting has no bearing on
        // whether it compiles. An invalid pattern throws ArgumentException, and its message
        // becomes the problem text.
        try { _ = new System.Text.RegularExpressions.Regex(pattern); error = ""; return true; }
        catch (ArgumentException ex) { error = ex.Message; return false; }
    }

    /// <summary>
    /// Returns whether the rules reached disk. RulesForScan and ConfirmLeave use this to stop when
    /// validation or writing fails, and _dirty stays true in both failure cases.
    /// </summary>
    private bool Save()
    {
        var rules = Collect(out var problems);
        if (rules is null)
        {
            MessageBox.Show(FindForm(), "These need fixing before the rules can be saved:\n\n" + string.Join("\n", problems), "Rules", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        try { AppSettings.SaveRules(rules); }
        catch (Exception ex)
        {
            MessageBox.Show(FindForm(), $"Couldn't save the rules: {ex.Message}", "Rules", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        _dirty = false;
        // The time shown is local and only has hour and minute.
        SetState($"Saved {DateTime.Now:HH:mm}.", Fluent.Success);
        return true;
    }

    /// <summary>Asks before replacing unsaved work; true if it's OK to replace.</summary>
    private bool ConfirmReplace() =>
        !_dirty || MessageBox.Show(FindForm(), "Replace the rules on screen? Your unsaved changes are lost.",
            "Rules", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;

    /// <summary>
    /// Confirms before showing the file picker. If loading the file throws, Fill is never reached,
    /// so the page is left as it was.
    /// </summary>
    private void Import()
    {
        if (!ConfirmReplace()) return;
        using var dialog = new OpenFileDialog { Title = "Import a rules file", Filter = "Rules files (*.json)|*.json|All files|*.*" };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        try { Fill(Core.Rules.Load(dialog.FileName), dirty: true); }
        catch (Exception ex) { MessageBox.Show(FindForm(), $"That file isn't a rules file: {ex.Message}", "Import", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// Writes the rules on screen, saved or not, to the chosen file. It does not touch the saved
    /// rules or the dirty state.
    /// </summary>
    private void Export()
    {
        var rules = Collect(out var problems);
        if (rules is null)
        {
            MessageBox.Show(FindForm(), "Fix these first:\n\n" + string.Join("\n", problems), "Export", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        using var dialog = new SaveFileDialog { Title = "Export the rules", Filter = "Rules files (*.json)|*.json", FileName = "rules.json" };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        try { rules.Save(dialog.FileName); }
        catch (Exception ex) { MessageBox.Show(FindForm(), ex.Message, "Export", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void TryRules()
    {
        var rules = Collect(out var problems);
        if (rules is null) { _tryResult.Text = string.Join(Environment.NewLine, problems); return; }
        // Uses the collected on-screen rules, not the saved ones.
        var scanner = new Scanner(new ScanOptions { Reveal = true }, rules);
        // Each sample line is scanned separately, so a pattern can't match across a line break.
        foreach (var line in _sample.Lines)
            scanner.ScanText(line, "sample", "");
        _tryResult.Text = scanner.Findings.Count == 0
            ? "Nothing found."
            : string.Join(Environment.NewLine, scanner.Findings.Select(f => $"{f.Detector,-18} {f.Value}{(f.Note.Length > 0 ? "   (" + f.Note + ")" : "")}"));
    }

    /// <summary>Rules for a scan. With unsaved edits it asks whether to save them first.</summary>
    public Core.Rules? RulesForScan()
    {
        // A null return tells the caller not to scan. Choosing Cancel, or Yes followed by a failed
        // save, both give null.
        if (_dirty)
        {
            var answer = MessageBox.Show(FindForm(),
                "The Rules page has unsaved changes. Save them and use them for this scan?\n\n" +
                "Yes: save and scan.  No: scan with the saved rules.  Cancel: don't scan yet.",
                "Rules", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel) return null;
            if (answer == DialogResult.Yes && !Save()) return null;
        }
        // The rules are always read back from disk, so choosing No scans with the saved rules and
        // leaves the page's edits unsaved.
        return AppSettings.LoadRules(out _);
    }

    /// <summary>Adds <paramref name="values"/> to the allow-list (no duplicates) for next time.</summary>
    public void AddAllowValues(IEnumerable<string> values)
    {
        // While there are unsaved edits, the values are appended to the box instead of being
        // saved, so they stay unsaved with the other edits. The HashSet check also drops
        // duplicates among the new values themselves, ignoring case.
        if (_dirty)
        {
            var have = new HashSet<string>(Split(_allowValues), StringComparer.OrdinalIgnoreCase);
            foreach (var v in values.Where(v => have.Add(v)))
                _allowValues.AppendText((_allowValues.TextLength > 0 ? Environment.NewLine : "") + v);
            return;
        }
        // With no pending edits, the saved file is updated directly and the page is reloaded as
        // clean. The contains check ignores case, so "A@x" isn't added when "a@x" is already
        // listed.
        var rules = AppSettings.LoadRules(out var loadError);
        // An unreadable rules file is not overwritten with empty rules.
        if (loadError is not null) { SetState($"rules.json couldn't be read ({loadError}) - the values were not added.", Fluent.Danger); return; }
        foreach (var v in values)
            if (!rules.AllowValues.Contains(v, StringComparer.OrdinalIgnoreCase)) rules.AllowValues.Add(v);
        AppSettings.SaveRules(rules);
        Fill(rules, dirty: false);
    }

    /// <summary>Offer to save unsaved edits before leaving the page; false to cancel.</summary>
    public bool ConfirmLeave()
    {
        if (!_dirty) return true;
        var answer = MessageBox.Show(FindForm(), "Save the changes on the Rules page?", "Rules", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // Leaving is allowed on No, or on Yes only if the save succeeds; Cancel or a failed save
        // keeps the user on the page.
        return answer == DialogResult.No || (answer == DialogResult.Yes && Save());
    }

    // The detectors that can be switched off, by id: the engine's detectors, then the organisation and person-name ones.
    private static readonly string[] DetectorIds = [.. Detectors.All.Select(d => d.Id), "ORG_HOSTNAME", "ORG_FQDN", Detectors.PersonName.Id];

    /// <summary>A detection shown as its label followed by its id.</summary>
    private sealed record DetectorItem(string Id)
    {
        public override string ToString()
        {
            // The label comes from the engine's detector list when the id is there. Otherwise it
            // comes from the fixed names below, and an id without a name shows as itself, e.g.
            // "Organisation computer name  (ORG_HOSTNAME)".
            var label = Detectors.All.FirstOrDefault(d => d.Id == Id)?.Label ?? Id switch
            {
                "ORG_HOSTNAME" => "Organisation computer name",
                "ORG_FQDN" => "Organisation internal host / domain",
                "PERSON_NAME" => Detectors.PersonName.Label,
                _ => Id,
            };
            return label + "  (" + Id + ")";
        }
    }
}
