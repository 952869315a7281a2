/*
 * Builds a Windows Forms licence page whose data and actions all come from one LicenceBackend of
 * strings and delegates. LicenceView lays out the verdict, the machine identity rows, the key box
 * with its action buttons and a buy block, and LicencePage hosts the view in a dialog. Each action
 * click goes through Run, which marks the page busy, awaits a backend delegate, keeps the returned
 * LicenceInfo in _info, writes the outcome to the result bar and raises Changed. ShowState then
 * rebuilds the verdict text and decides which controls are visible. The current verdict is fetched
 * once, when the view's handle is created.
 */
namespace SelroNix.Ui;

/// <summary>What the Licence page needs from the app's licence system.</summary>
internal sealed class LicenceBackend
{
    public string? KeyHint { get; init; }
    public string? BuyNote { get; init; }

    /// <summary>(on, daysLeft, endUtc) of the free trial, or null when there is none.</summary>
    public Func<(bool On, int Days, DateTime EndUtc)?>? Trial { get; init; }

    /// <summary>
    /// These values appear as rows in the identity table, and a blank value drops its whole row,
    /// including any button on it.
    /// </summary>
    public string? MachineName { get; init; }
    public string? MachineId { get; init; }
    public string? LicenceFolder { get; init; }
    public string? Summary { get; init; }
    public string? LockedNote { get; init; }
    /// <summary>
    /// BuyUrl is opened by both the "Buy a licence…" button and the "Compare plans" link.
    /// </summary>
    public string BuyUrl { get; init; } = "https://selronix.example";
    public string ServerUrl { get; init; } = "";

    /// <summary>
    /// With these defaults the page still works: it reads as not activated with no saved key, and
    /// Current and CheckNow return null. Activate throws NotSupportedException, which Run shows as
    /// a server error.
    /// </summary>
    public Func<string> SavedKey { get; init; } = () => "";
    public Func<bool> IsActivated { get; init; } = () => false;
    public Func<Task<LicenceInfo?>> Current { get; init; } = () => Task.FromResult<LicenceInfo?>(null);
    public Func<string, Task<LicenceInfo>> Activate { get; init; } = _ => throw new NotSupportedException();
    public Func<Task<LicenceInfo?>> CheckNow { get; init; } = () => Task.FromResult<LicenceInfo?>(null);
    public Func<Task<LicenceInfo?>> Deactivate { get; init; } = () => Task.FromResult<LicenceInfo?>(null);
    /// <summary>
    /// Each plan becomes a button placed before the fixed "Buy a licence…" button.
    /// </summary>
    public IReadOnlyList<LicencePlan> Plans { get; init; } = Array.Empty<LicencePlan>();
}

/// <summary>A plan offered on the Licence page, opening its purchase link.</summary>
internal sealed record LicencePlan(string Label, string Url, bool Accent = false);

/// <summary>
/// The "Licence" page: the verdict (with the free trial while it runs from
/// registration), this PC's machine identity and folder, licence-key activation,
/// a one-click action to check now, deactivate-on-this-machine, and where to buy.
/// </summary>
internal sealed class LicenceView : PageView
{
    private readonly AppUpdates _updates;
    private readonly LicenceBackend _backend;

    private readonly InfoBar _state;
    private readonly FluentButton _register;
    private readonly FlowLayoutPanel _registerRow;
    private readonly TextBox _key;
    private readonly FluentButton _activate;
    private readonly FluentButton _check;
    private readonly FluentButton _deactivate;
    private readonly InfoBar _result;
    /// <summary>
    /// Hidden whenever ShowState sees an allowed licence that does not come from the trial.
    /// </summary>
    private readonly Control _buyBlock;

    private LicenceInfo? _info;      // the last verdict this page knows about
    private bool _busy;              // true while an action is running

    /// <summary>The host re-checks the licence gate when something here changed.</summary>
    public event Action? Changed;

    /// <summary>True once this visit changed the licence state (register / activate /
    /// check / deactivate) — the host re-runs its gate when the page closes.</summary>
    public bool DidChange { get; private set; }

    /// <summary>
    /// The constructor builds every control and ends with a ShowState call while _info is still
    /// null, so a provisional verdict shows until the HandleCreated handler fetches the real one.
    /// </summary>
    public LicenceView(AppUpdates updates, LicenceBackend backend)
    {
        _updates = updates;
        _backend = backend;

        // ── The verdict ─────────────────────────────────────────────────
        _state = new InfoBar { Message = "Checking…" };

        _register = new FluentButton("Register this copy", FluentButtonKind.Accent) { AutoSize = true };
        // ShowState runs right after registering so the registration row and the trial text are
        // re-evaluated at once.
        _register.Click += delegate { _updates.AskToRegister(); ShowState(); };
        _registerRow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoSize = true,
            Dock = DockStyle.Top,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 10, 0, 6),
        };
        _registerRow.Controls.Add(_register);

        // ── Machine identity ────────────────────────────────────────────
        Control Identity()
        {
            // Three columns: a fixed 170-pixel caption column, an auto-sized value column and a
            // column for the row's action.
            var g = new TableLayoutPanel
            {
                AutoSize = true,
                GrowStyle = TableLayoutPanelGrowStyle.AddRows,
                ColumnCount = 3,
                BackColor = Color.Transparent,
            };
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            g.ColumnStyles.Add(new ColumnStyle());

            // Every row adds exactly three controls, so the table fills one full row per call; the
            // empty label stands in for a missing action so later rows stay aligned.
            void Row(string label, string? value, Control? action = null)
            {
                if (string.IsNullOrWhiteSpace(value)) return;
                g.Controls.Add(Caption(label, new Padding(0, 6, 18, 6), 820));
                g.Controls.Add(Body(value, new Padding(0, 6, 8, 6), 460));
                g.Controls.Add(action ?? new Label { AutoSize = true, Margin = Padding.Empty, BackColor = Color.Transparent });
            }

            Row("This PC", backend.MachineName);
            var copy = new FluentButton("Copy", FluentButtonKind.Subtle) { AutoSize = true };
            copy.Click += delegate
            {
                // Any exception from the clipboard is swallowed, and then the button keeps its
                // "Copy" text.
                try { Clipboard.SetText(backend.MachineId ?? ""); copy.Text = "Copied"; }
                catch { }
            };
            Row("Machine ID", backend.MachineId, copy);
            // The folder row and its Open button are built only when a folder is configured,
            // because the button needs a path.
            if (!string.IsNullOrWhiteSpace(backend.LicenceFolder))
            {
                var o = new FluentButton("Open…", FluentButtonKind.Subtle) { AutoSize = true };
                o.Click += delegate
                {
                    // The folder is created first so Explorer can open it even before any licence
                    // file has been written; any error is shown in a message box.
                    try { Directory.CreateDirectory(backend.LicenceFolder); System.Diagnostics.Process.Start("explorer.exe", backend.LicenceFolder!); }
                    catch (Exception ex) { MessageBox.Show(FindForm(), ex.Message, "Licence", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                };
                Row("Licence folder", backend.LicenceFolder, o);
            }
            return g;
        }

        // ── Activate / refresh / deactivate ─────────────────────────────
        _key = new TextBox { Dock = DockStyle.Top, MinimumSize = new Size(0, 120), ScrollBars = ScrollBars.Vertical, AcceptsReturn = false };
        _activate = new FluentButton("Activate", FluentButtonKind.Accent) { AutoSize = true };
        _activate.Click += async delegate
        {
            var key = _key.Text.Trim();
            // An empty key still goes through Run so the warning shows in the result bar. Run also
            // sets DidChange and raises Changed for this returned result.
            if (key.Length == 0) { await Run(() => Task.FromResult(("Paste your licence key first.", InfoKind.Warning))); return; }
            await Run(async () =>
            {
                var info = await _backend.Activate(key);
                // Storing the verdict here lets ShowState's next pass describe the licence the
                // server just returned.
                _info = info;
                return info.Allowed
                    ? ("Activated on this PC. Thank you!", InfoKind.Success)
                    : (("Not activated: " + Words(info)), InfoKind.Error);
            });
        };
        _check = new FluentButton("Check now", FluentButtonKind.Accent) { AutoSize = true };
        _check.Click += async delegate
        {
            await Run(async () =>
            {
                var info = await _backend.CheckNow();
                // A null result means no saved key, and _info keeps its previous verdict.
                if (info is null) return ("No licence key is saved on this PC yet.", InfoKind.Warning);
                _info = info;
                var x = "Checked with the licence server just now: ";
                // The "checked just now" prefix appears only for an Online result. For example, an
                // OfflineGrace result shows just the output of Words.
                return ((info.Source == LicenceSource.Online ? x : "") + Words(info), info.Allowed ? InfoKind.Success : InfoKind.Error);
            });
        };
        _deactivate = new FluentButton("Deactivate on this PC", FluentButtonKind.Standard) { AutoSize = true };
        _deactivate.Click += async delegate
        {
            // Cancelling returns before Run, so nothing is marked busy or changed.
            if (MessageBox.Show(FindForm(), "Deactivate " + _updates.AppName + "'s licence on this PC?\n\nThe licence stays valid: you can activate it on another PC, or here again later.",
                "Deactivate on this PC", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            await Run(async () =>
            {
                await _backend.Deactivate();
                // With _info cleared, ShowState falls back to the trial or not-activated branches,
                // depending on what IsActivated now reports.
                _info = null;
                return ("Deactivated on this PC. The licence can now be activated on another PC.", InfoKind.Success);
            });
        };
        var actionRow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoSize = true,
            Dock = DockStyle.Top,
            BackColor = Color.Transparent,
        };
        actionRow.Controls.Add(_activate);
        actionRow.Controls.Add(_check);
        actionRow.Controls.Add(_deactivate);

        // ── Where to buy ────────────────────────────────────────────────
        var plans = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoSize = true,
            Dock = DockStyle.Top,
            BackColor = Color.Transparent,
        };
        foreach (var plan in backend.Plans)
        {
            // Accent plans get the accent style and all others the secondary style.
            var button = new FluentButton(plan.Label, plan.Accent ? FluentButtonKind.Accent : FluentButtonKind.Standard)
            { AutoSize = true };
            button.Click += delegate { AppUpdates.Open(plan.Url); };
            plans.Controls.Add(button);
        }
        var buy = new FluentButton("Buy a licence…", FluentButtonKind.Standard) { AutoSize = true };
        buy.Click += delegate { AppUpdates.Open(backend.BuyUrl); };
        plans.Controls.Add(buy);
        var full = new LinkLabel { Text = "Compare plans and buy a licence", AutoSize = true, Margin = new Padding(0, 12, 0, 0), Dock = DockStyle.Top };
        full.LinkClicked += delegate { AppUpdates.Open(backend.BuyUrl); };
        _buyBlock = new Panel { Dock = DockStyle.Top, AutoSize = true };
        _buyBlock.Controls.Add(full);
        _buyBlock.Controls.Add(plans);
        // The note is added only when BuyNote has text.
        if (!string.IsNullOrWhiteSpace(backend.BuyNote)) _buyBlock.Controls.Add(Body(backend.BuyNote, new Padding(0, 0, 0, 10)));

        Section(
            "Licence", _state, _registerRow,
            Identity(),
            "Licence key", _key, actionRow,
            _buyBlock);

        // ── Result of the last click ────────────────────────────────────
        _result = new InfoBar { Visible = false };
        // Added after the section and hidden until the first action reports.
        Add(_result);

        // ── The current verdict, once the page is shown ─────────────────
        HandleCreated += async delegate
        {
            // A failed lookup is treated as "no verdict" rather than an error, so ShowState falls
            // through to the trial or not-activated text.
            try { _info = await _backend.Current(); }
            catch { _info = null; }
            ShowState();
        };
        ShowState();
    }

    /// <summary>Runs an action with busy UI and reports the result in the info bar.</summary>
    private async Task Run(Func<Task<(string Message, InfoKind Kind)>> action)
    {
        // Setting _busy before ShowState disables all three action buttons until the finally
        // block, so a second click can't start an overlapping call.
        _busy = true; ShowState();
        _result.Visible = true; _result.Kind = InfoKind.Info; _result.Message = "Talking to the SelroNix licence server…";
        try
        {
            var (message, kind) = await action();
            _result.Kind = kind;
            _result.Message = message;
            // DidChange and Changed happen only when the action returns a message; an exception
            // skips them and shows the exception text instead.
            DidChange = true;
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            _result.Kind = InfoKind.Error;
            _result.Message = "Couldn't reach the licence server: " + ex.Message;
        }
        finally { _busy = false; if (!IsDisposed) ShowState(); }
    }

    /// <summary>
    /// Prefers the server's Message and falls back to Status when Message is blank.
    /// </summary>
    private static string Words(LicenceInfo i)
        => string.IsNullOrWhiteSpace(i.Message) ? i.Status : i.Message;

    /// <summary>The verdict in plain language — the trial, the licence,
    /// offline grace, and why something needs attention.</summary>
    private void ShowState()
    {
        // The branches are tested in order and the first match wins. A verified licence beats the
        // trial, a running trial beats a rejected key, and a rejected key beats both the
        // registration prompt and the no-key warning.
        if (IsDisposed) return;
        var trial = _backend.Trial?.Invoke();   // (on, daysLeft, endUtc) while the trial has one

        var activated = _backend.IsActivated();
        var info = _info;

        var parts = new List<string>();
        InfoKind kind;

        if (info is { Allowed: true } && info.Source != LicenceSource.Trial)
        {
            // Example: an allowed OfflineGrace result with GraceDaysLeft 1 gives Warning and
            // "Licensed (offline)." followed by "…keeps working offline for 1 more day."
            kind = info.Source == LicenceSource.OfflineGrace ? InfoKind.Warning : InfoKind.Success;
            parts.Add(info.Source == LicenceSource.OfflineGrace ? "Licensed (offline)." : "Licensed.");
            if (!string.IsNullOrWhiteSpace(info.Plan)) parts.Add("Plan: " + info.Plan + ".");
            if (info.ExpiresUtc is { } exp) parts.Add("Valid until " + exp.ToLocalTime().ToString("d MMM yyyy") + ".");
            // The activations line appears only when there is a limit, e.g. "Activations: 2 of 3
            // PCs."
            if (info.MaxActivations > 0)
                parts.Add($"Activations: {info.ActiveActivations} of {info.MaxActivations} PCs.");
            if (!string.IsNullOrWhiteSpace(info.Allowance)) parts.Add(info.Allowance! + ".");
            if (info.LastValidatedUtc is { } when)
                parts.Add("Last checked with the licence server " + when.ToLocalTime().ToString("d MMM yyyy, HH:mm") + ".");
            if (info.Source == LicenceSource.OfflineGrace)
                parts.Add($"The licence server can't be reached right now; {_updates.AppName} keeps working offline for {info.GraceDaysLeft} more day{(info.GraceDaysLeft == 1 ? "" : "s")}.");
        }
        else if (trial is { On: true } t)
        {
            // The free trial, from registration — everything unlocked.
            kind = InfoKind.Info;
            parts.Add($"Free trial: {t.Days} day{(t.Days == 1 ? "" : "s")} left (ends {t.EndUtc.ToLocalTime():d MMM yyyy}). Everything works until then. Enter a licence key to keep everything on afterwards.");
            // A rejected key is mentioned during the trial only if the backend reports a key as
            // activated.
            if (info is { Allowed: false } && activated)
                parts.Add("Your licence key wasn't accepted: " + Words(info!));
        }
        else if (info is { Allowed: false })
        {
            kind = InfoKind.Error;
            parts.Add(info.Source == LicenceSource.OfflineBlocked
                   ? "The licence server couldn't be reached and the time allowed offline is over. Connect to the internet, then Check now."
                   : ("Not licensed: " + Words(info)));
        }
        else if (trial is { } pending && pending.EndUtc > DateTime.UtcNow && !activated)
        {
            kind = InfoKind.Info;
            parts.Add($"Register this copy to start your free {pending.Days}-day trial, with everything unlocked. Or activate your licence key below.");
        }
        else if (!activated && _backend.SavedKey().Length == 0)
        {
            kind = InfoKind.Warning;
            // The date prefix appears whenever the backend returns any trial tuple, since an
            // ongoing or pending trial was already handled above.
            parts.Add((trial is { } ended ? $"The free trial ended on {ended.EndUtc.ToLocalTime():d MMM yyyy}. " : "")
                    + "No licence is activated on this PC. Activate your licence key below, or buy a licence.");
        }
        else
        {
            kind = InfoKind.Info;
            // The fallback covers an action in progress, an activated key with no verdict yet, or
            // a saved key that is not activated.
            parts.Add(_busy ? "Checking…" : activated ? "Licensed." : "Checking the licence…");
        }
        _state.Kind = kind;
        _state.Message = string.Join(" ", parts);

        // Registration block: only until the copy is registered (it is the trial's start).
        _registerRow.Visible = _updates.AppCode is not null && !AppRegistration.IsRegistered(_updates.AppCode);

        // A trial-sourced allowance is not treated as verified, so the buy block stays visible
        // during the trial.
        var verified = info is { Allowed: true } && info.Source != LicenceSource.Trial;
        _buyBlock.Visible = !verified;
        // Once activated, the key box becomes read-only and Deactivate replaces Activate.
        _key.ReadOnly = activated;
        _key.BackColor = activated ? Fluent.ControlDisabledFill : Fluent.ControlFill;
        _activate.Visible = !activated;
        _deactivate.Visible = activated;
        _activate.Enabled = _check.Enabled = _deactivate.Enabled = !_busy;
        // The saved key is copied back into the box only while the user is not typing in it.
        if (!_key.Focused && activated) _key.Text = _backend.SavedKey();
    }
}

/// <summary>The Licence page hosted in its own dialog (opened from an app's main window).</summary>
internal sealed class LicencePage : Form
{
    /// <summary>
    /// The hosted view; Changed forwards its DidChange so the caller can read it after the dialog
    /// closes.
    /// </summary>
    private readonly LicenceView _view;

    /// <summary>True once something on the page changed the licence state.</summary>
    public bool Changed => _view.DidChange;

    public LicencePage(AppUpdates updates, LicenceBackend backend)
    {
        Text = updates.AppName + " — Licence";
        Icon = updates.Icon;
        ShowInTaskbar = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Fluent.Layer;
        Font = Fluent.Body(9.75f, FontStyle.Regular);
        // Opens at 860 by 760 and can't be shrunk below 620 by 480.
        ClientSize = new Size(860, 760);
        MinimumSize = new Size(620, 480);
        _view = new LicenceView(updates, backend);
        Controls.Add(_view);
        Fluent.ApplyWindowChrome(this, false);
    }
}
