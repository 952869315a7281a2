/*
 * Builds the main window: the constructor splits start-up paths into report folders and scan
 * evidence, creates the header, rail and five pages inside one layer panel, and wires page events
 * so a finished scan, an ignore request or a person search moves the user to the right page.
 * ShowPage is the one switch between pages, hiding every layer child except the licence banner and
 * the chosen page. Licence changes flow from FoLicence's Changed event into ApplyLicence, which
 * moves to the UI thread and updates the scan page, updates, buy button and banner. Closing can be
 * cancelled for a running scan or unsaved rules, then settings and window bounds are saved.
 * InstallReport separately handles the install and uninstall switches, waiting a bounded time on
 * each network report.
 */
using ForensicOffline.Core;
using Microsoft.Win32;
using SelroNix.Ui;

namespace ForensicOffline.UI;

/// <summary>
/// Forensic Offline's own shell — the fluent chrome
/// (HeaderBar, NavRail, LayerPanel, StandardMenu, AppUpdates), hosting
/// the five task pages. A report folder passed at start opens
/// straight into Results.
/// </summary>
internal sealed partial class FormMain : Form
{
    /// <summary>
    /// Loaded once per window; evidence paths, recent reports and window bounds go into it and are
    /// persisted by Save in ScanFinished and OnFormClosing.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly HeaderBar _header;
    private readonly NavRail _nav = new() { Dock = DockStyle.Left };
    private readonly LayerPanel _layer = new() { Dock = DockStyle.Fill };
    private readonly ScanPage _scanPage;
    private readonly ResultsPage _resultsPage;
    private readonly RulesPage _rulesPage;
    private readonly PersonPage _personPage;
    private readonly NamesPage _namesPage;
    private readonly NameStore? _names;
    private readonly FoLicence _licence = new();
    /// <summary>
    /// 300,000 ms is five minutes between licence refreshes; the timer starts only once the window
    /// handle exists.
    /// </summary>
    private readonly System.Windows.Forms.Timer _licenceTimer = new() { Interval = 300_000 };
    private readonly FluentButton _buyButton;
    private readonly NavItem _scanItem;
    private readonly NavItem _personItem;
    private readonly NavItem _resultsItem;
    private readonly NavItem _rulesItem;
    private readonly NavItem _namesItem;
    private readonly NavItem _licenceItem;
    private readonly StandardMenu _menu;
    /// <summary>
    /// Hidden until ApplyLicence finds no entitlement or a trial; it lives in the layer panel
    /// beside the pages, so ShowPage must skip it.
    /// </summary>
    private readonly Panel _banner = new()
    {
        Dock = DockStyle.Top,
        Height = 48,
        Visible = false,
        Padding = new Padding(20, 8, 20, 8),
    };
    private readonly Label _bannerText = new()
    {
        AutoSize = true,
        Anchor = AnchorStyles.Left,
        BackColor = Color.Transparent,
        Margin = new Padding(0, 8, 16, 0),
    };
    private readonly AppUpdates _updates;

    public FormMain(string[] evidence)
    {
        // Report folders passed in open in Results; everything
        // else is evidence for a new scan.
        var report = evidence.FirstOrDefault(IsReportFolder);
        // Only the first report folder is opened, and every report folder is removed from the
        // evidence, e.g. arguments [caseA, reportB, reportC] give evidence [caseA] and open
        // reportB.
        evidence = [.. evidence.Where(e => !IsReportFolder(e))];
        // Saved evidence is replaced only when at least one non-report path was passed, so
        // starting with just a report folder keeps the previous evidence list.
        if (evidence.Length > 0)
        {
            _settings.Evidence = [.. evidence];
        }

        Text = "Forensic Offline";
        Font = Fluent.Body(9.75f);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Fluent.Canvas;
        // If extraction throws, the failure is ignored and the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); } catch { }
        MinimumSize = new Size(1180, 760);
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1440, 900);

        _header = new HeaderBar(Icon!,
            new Label { Text = "Forensic Offline" },
            new Label { Text = "Personal and system information in databases, documents, email and logs – found offline, evidence untouched." });
        _buyButton = _header.AddAction("Buy a licence", Fluent.Glyph.Cart);
        _buyButton.Visible = false;
        _buyButton.Click += static (_, _) => AppUpdates.Open(FoLicence.BuyUrl());
        _updates = new AppUpdates(this, "Forensic Offline", "forensicoffline") { AppCode = FoLicence.AppCode };
        _updates.AddTo(_header);

        _rulesPage = new RulesPage();
        _resultsPage = new ResultsPage(_settings);
        // The scan page pulls rules through a delegate at scan time rather than getting a copy
        // now. _rulesItem is still unassigned here, but the lambda reads the field only when
        // invoked, after the nav items exist.
        _scanPage = new ScanPage(_settings,
            () => _rulesPage.RulesForScan(),
            () => ShowPage(_rulesPage, _rulesItem));
        // PersonPage reads the evidence count and running state live from the scan page through
        // these delegates.
        _personPage = new PersonPage(
            () => _scanPage.EvidenceCount,
            () => _scanPage.Running);
        _names = LoadNames();
        _scanPage.Names = _names;
        _namesPage = new NamesPage(_names);
        _scanItem = _nav.Add(Fluent.Glyph.Search, "Scan");
        _personItem = _nav.Add(Theme.Glyph(0xE779), "Find a person");
        _resultsItem = _nav.Add(Fluent.Glyph.Report, "Results");
        _rulesItem = _nav.Add(Fluent.Glyph.Checklist, "Rules");
        _namesItem = _nav.Add(Theme.Glyph(0xE716), "Names");
        _menu = StandardMenu.AddTo(_nav, _updates, new StandardPages
        {
            Host = _layer,
            Licence = _licence.Backend(),
        });
        _licenceItem = _menu.Licence;
        _nav.ItemInvoked += item =>
        {
            // Menu items such as licence and help belong to StandardMenu, so the form leaves them
            // to it.
            if (_menu.Contains(item))
            {
                return;
            }
            if (item == _scanItem) ShowPage(_scanPage, item);
            else if (item == _personItem) ShowPage(_personPage, item);
            else if (item == _resultsItem) ShowPage(_resultsPage, item);
            else if (item == _rulesItem) ShowPage(_rulesPage, item);
            else if (item == _namesItem) ShowPage(_namesPage, item);
        };
        // Pages start hidden; ShowPage below makes the scan page the only visible one.
        foreach (var page in new Control[] { _scanPage, _personPage, _resultsPage, _rulesPage, _namesPage })
        {
            page.Visible = false;
            _layer.Controls.Add(page);
        }
        // The banner must be in the layer before ShowPage runs, because ShowPage toggles every
        // other layer child.
        BuildBanner();
        ShowPage(_scanPage, _scanItem);

        // Added in this order so docking puts the header across the top, the rail on the left
        // under it and the layer in the rest, since the last-added control docks first.
        Controls.Add(_layer);
        Controls.Add(_nav);
        Controls.Add(_header);

        Fluent.ApplyWindowChrome(this, true);
        Fluent.ThemeClassicControls(this);
        _scanPage.DarkListBody();
        _personPage.DarkListBody();
        _namesPage.DarkListBody();
        RestoreWindowBounds();
        // A finished scan is recorded as a recent report and saved at once, then shown on Results.
        _scanPage.ScanFinished += result =>
        {
            _settings.AddRecent(result.OutputFolder);
            _settings.Save();
            _resultsPage.Show(result);
            ShowPage(_resultsPage, _resultsItem);
        };
        _scanPage.LockedAttempt += () => Open(_licenceItem);
        // Values ignored on the results page become allow values on the rules page.
        _resultsPage.IgnoreValues += values => _rulesPage.AddAllowValues(values);
        _personPage.ScanPageRequested += () => ShowPage(_scanPage, _scanItem);
        _personPage.FindRequested += q =>
        {
            ShowPage(_scanPage, _scanItem);
            _scanPage.FindPerson(q);
        };
        _licence.Changed += ApplyLicence;
        _licenceTimer.Tick += (_, _) => _licence.RefreshAsync();
        // The first refresh waits for the handle, because ApplyLicence relies on BeginInvoke,
        // which needs one.
        HandleCreated += (_, _) =>
        {
            _licence.RefreshAsync();
            _licenceTimer.Start();
        };
        FormClosed += (_, _) => _licenceTimer.Dispose();

        // Open on a given page on request (FO_PAGE=results, rules,
        // person, names, help or licence).
        switch (Environment.GetEnvironmentVariable("FO_PAGE")?.ToLowerInvariant())
        {
            // The value is lower-cased first, so FO_PAGE=Results matches here; any other or
            // missing value leaves the scan page showing.
            case "results":
                ShowPage(_resultsPage, _resultsItem);
                break;
            case "rules":
                ShowPage(_rulesPage, _rulesItem);
                break;
            case "person":
                ShowPage(_personPage, _personItem);
                break;
            case "names":
                ShowPage(_namesPage, _namesItem);
                break;
            case "help":
                Open(_menu.Help);
                break;
            case "licence":
                Open(_licenceItem);
                break;
        }

        // Runs after the FO_PAGE switch, so an opened report folder wins over a requested page.
        if (report is not null)
        {
            try
            {
                _resultsPage.LoadFolder(report);
                ShowPage(_resultsPage, _resultsItem);
            }
            catch (Exception ex)
            {
                // The message waits for Shown because the form is not yet visible during
                // construction; on failure the scan page stays selected.
                Shown += (_, _) => MessageBox.Show(this, "That report folder couldn't be opened: " + ex.Message,
                    "Forensic Offline", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    /// <summary>
    /// A directory counts as a report only if both summary.json and findings.jsonl exist in it; any
    /// other path is treated as evidence.
    /// </summary>
    private static bool IsReportFolder(string path) =>
        Directory.Exists(path) && File.Exists(Path.Combine(path, "summary.json"))
                               && File.Exists(Path.Combine(path, "findings.jsonl"));

    /// <summary>
    /// The licence status bar under the header: the licence summary
    /// and a button to the licence page.
    /// </summary>
    private void BuildBanner()
    {
        var barStrip = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
        };
        _bannerText.Font = Fluent.Body(9.75f);
        var licenceButton = Theme.Button("Licence", Fluent.Glyph.Key);
        licenceButton.Click += (_, _) => Open(_licenceItem);
        barStrip.Controls.AddRange([_bannerText, licenceButton]);
        _banner.Controls.Add(barStrip);
        _layer.Controls.Add(_banner);
        // Moved to the back so it docks first and takes the top strip of the layer before the
        // filling pages.
        _banner.SendToBack();
    }

    private void ApplyLicence()
    {
        if (IsDisposed)
        {
            return;
        }
        // Changed can fire from the async refresh, so the call is re-posted to the UI thread.
        if (InvokeRequired)
        {
            BeginInvoke(ApplyLicence);
            return;
        }
        // A trial keeps the buy button and banner visible even when entitled, but with selection
        // colours rather than danger-coloured text on a card.
        var entitled = _licence.Allowed;
        _scanPage.SetLicensed(entitled, _licence.Checked);
        _updates.Entitled = entitled;
        _buyButton.Visible = !entitled || _licence.IsTrial;
        _banner.Visible = !entitled || _licence.IsTrial;
        _banner.BackColor = entitled ? Fluent.Selection : Fluent.Card;
        _bannerText.ForeColor = entitled ? Fluent.SelectionText : Fluent.Danger;
        _bannerText.Text = _licence.Summary();
    }

    /// <summary>
    /// Invokes a nav item's click handler, so programmatic navigation
    /// (the licence buttons) goes through the same path as a
    /// click on the rail.
    /// </summary>
    private static void Open(NavItem item) =>
        typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.NonPublic)!.Invoke(item, [EventArgs.Empty]);

    private void ShowPage(Control page, NavItem item)
    {
        // Every page fills the layer under the status bar; the rest hide.
        foreach (Control control in _layer.Controls)
        {
            if (control != _banner)
            {
                // Any layer child other than the banner and the requested page is hidden.
                control.Visible = control == page;
            }
        }
        _nav.Select(item);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancel keeps the window open and the scan running; OK goes on to the rules check and
        // then to Stop.
        if (_scanPage.Running
            && MessageBox.Show(this,
                "A scan is running. Stop it and exit? The reports for the files scanned so far are written.",
                "Forensic Offline", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
        {
            e.Cancel = true;
            return;
        }
        // Rule edits get their own chance to cancel before anything is stopped or saved.
        if (!_rulesPage.ConfirmLeave())
        {
            e.Cancel = true;
            return;
        }
        // The scan stops and the page writes its settings before the bounds are added, so one Save
        // persists everything.
        _scanPage.Stop();
        _scanPage.SaveSettings();
        SaveBounds();
        _settings.Save();
        base.OnFormClosing(e);
    }

    private void RestoreWindowBounds()
    {
        var b = _settings.WindowBounds;
        // Five values are expected: x, y, width, height, and 1 when maximised; anything else keeps
        // the centred default.
        if (b is not { Length: 5 })
        {
            return;
        }
        var rect = new Rectangle(b[0], b[1], b[2], b[3]);
        // Bounds touching no screen's working area, or smaller than 600 by 400, are ignored, e.g.
        // a window saved at x=5000 on a monitor since removed opens centred.
        if (!Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(rect)) || rect.Width < 600 || rect.Height < 400)
        {
            return;
        }
        StartPosition = FormStartPosition.Manual;
        Bounds = rect;
        if (b[4] == 1)
        {
            WindowState = FormWindowState.Maximized;
        }
    }

    private void SaveBounds()
    {
        // When maximised or minimised, RestoreBounds gives the normal-size rectangle, so that size
        // is saved and the maximised flag is kept apart.
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        _settings.WindowBounds = [bounds.X, bounds.Y, bounds.Width, bounds.Height, WindowState == FormWindowState.Maximized ? 1 : 0];
    }
}

internal static class InstallReport
{
    /// <summary>
    /// Command-line switches routed to Installed and Uninstalled; both return exit code 0 whatever
    /// the network outcome.
    /// </summary>
    public const string InstalledArgument = "--installed";
    public const string UninstalledArgument = "--uninstalled";

    public static int Installed()
    {
        // Local registration happens first, then the check-in is attempted with a bounded wait.
        AppRegistration.Install("FOF");
        Run(AppRegistration.CheckInAsync("FOF"));
        return 0;
    }

    public static int Uninstalled()
    {
        Run(SendAsync("Uninstalled", null));
        return 0;
    }

    public static async Task SendAsync(string status, HttpMessageHandler? handler = null, string? server = null)
    {
        // FO_INSTALL_SERVER points the report elsewhere, e.g. at this machine.
        server ??= Environment.GetEnvironmentVariable("FO_INSTALL_SERVER") ?? "https://activate.example:5443";
        // A passed handler is not disposed with the client, so the caller keeps ownership of it.
        using var httpClient = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        httpClient.Timeout = TimeSpan.FromSeconds(15);
        // Trailing slashes on the server are trimmed so the path joins with one slash; the
        // response is not inspected.
        await httpClient.GetAsync(server.TrimEnd('/') + "/fof/Install.asp?" + AppRegistration.QueryString("FOF", status)).ConfigureAwait(false);
    }

    private static void Run(Task task)
    {
        try
        {
            // Waits at most 20 seconds, longer than the 15-second HTTP timeout; a timeout just
            // returns and a fault is swallowed, so reporting never stops install or uninstall.
            task.Wait(TimeSpan.FromSeconds(20));
        }
        catch
        {
            // The registration is a statistic.
        }
    }
}
