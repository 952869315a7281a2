/*
 * Runs the program end to end from tests: command-line runs through Cli, scans through ScanJob
 * with a comparison through ScanCompare, OCR of a picture and of a PDF built byte by byte, and the
 * main window clicked through. Helper servers for updates, bug reports and licences are python3
 * scripts started from the stubs folder, and each is killed in a finally block. Tests that set the
 * static AppFolders.Root share the "AppFolders.Root" collection, so xUnit runs them one after
 * another instead of in parallel.
 */
using ForensicOffline.Core;
using ForensicOffline.UI;
using Xunit;

namespace ForensicOffline.Tests;

/// <summary>The command-line jobs and the scan they rest on, through Cli and Core as the program joins them.</summary>
[Collection("AppFolders.Root")]
public class JobTests
{
    /// <summary>
    /// Makes a unique folder under the temp path and points AppFolders.Root at its "app" subfolder,
    /// so each test starts from an empty application folder; callers put evidence and output
    /// folders beside it.
    /// </summary>
    private static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "fo-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        AppFolders.Root = Path.Combine(dir, "app");
        return dir;
    }

    /// <summary>
    /// Collects the single evidence path and scans it with default Rules into output, passing ocr
    /// to both CollectInputs and ScanOptions; the empty Progress and uncancelled token mean nothing
    /// listens to progress and the run goes to its end.
    /// </summary>
    private static ScanResult Scan(string evidence, string output, bool ocr = false) =>
        ScanJob.Run(ScanJob.CollectInputs([evidence], true, [], null, ocr), new ScanOptions { CompareKey = new byte[32], Ocr = ocr },
            new Rules(), output, [], new Progress<ScanProgress>(), CancellationToken.None);

    [Fact]
    public void HelpAndBadArguments()
    {
        // NewFolder comes first so the runs touch only a temporary app folder; help is expected to
        // exit with 0 and a --mask-first value the parser refuses with 2.
        NewFolder();
        Assert.Equal(0, Cli.Run(["--help"]));
        Assert.Equal(2, Cli.Run(["--scan", ".", "--mask-first", "x"]));
    }

    [Fact]
    public void InitConfigWritesRulesThatLoad()
    {
        string file = Path.Combine(NewFolder(), "rules.json");
        Assert.Equal(0, Cli.Run(["--init-config", file]));
        // The written file must load back through Rules.Load with at least one internal domain, so
        // the sample config is both readable by the loader and not empty.
        Assert.NotEmpty(Rules.Load(file).InternalDomains);
    }

    [Fact]
    public void SelfTestPasses()
    {
        NewFolder();
        Assert.Equal(0, Cli.Run(["--self-test"]));
    }

    [Fact]
    public void UnlicensedScanIsLocked()
    {
        string dir = NewFolder();
        File.WriteAllText(Path.Combine(dir, "a.log"), "login john@example.com");
        // With the fresh app folder from NewFolder, the scan is expected to stop with exit code 4
        // before it creates the output folder.
        Assert.Equal(4, Cli.Run(["--scan", dir, "-o", Path.Combine(dir, "out")]));
        Assert.False(Directory.Exists(Path.Combine(dir, "out")));
    }

    [Fact]
    public void ScanWritesReportsAndCompareFindsWhatIsGone()
    {
        string dir = NewFolder(), evidence = Path.Combine(dir, "ev");
        Directory.CreateDirectory(evidence);
        File.WriteAllText(Path.Combine(evidence, "a.log"), "login john.smith@example.com from 10.20.30.40");
        File.WriteAllText(Path.Combine(evidence, "b.log"), "contact mary.jones@example.org");
        // Three data rows: John Smith once without and once with an email, Peter Brown only
        // without one; they feed the names-only count checked below.
        File.WriteAllText(Path.Combine(evidence, "people.csv"), "full_name,email\nJohn Smith,\nJohn Smith,john.smith@example.com\nPeter Brown,\n");
        File.WriteAllText(Path.Combine(evidence, "memo.rtf"), @"{\rtf1\ansi{\info{\title Review}{\author Jan Pieterse}}\pard Contact anna@example.com\par}");
        var first = Scan(evidence, Path.Combine(dir, "old"));
        // John Smith stands beside an email, so only Peter Brown is a name without an identifier.
        Assert.Equal(1, first.Summary.Impact!.NamesOnly);
        // The email in the RTF body is expected with plain text before it, so its context starts
        // with "Contact " rather than RTF control words, and the match itself is shown from a
        // bracket on.
        Assert.Contains(first.Findings, f => f.File.EndsWith("memo.rtf") && f.Context.StartsWith("Contact ["));
        Assert.True(File.Exists(Path.Combine(first.OutputFolder, "report.html")));
        Assert.True(File.Exists(Path.Combine(first.OutputFolder, "executive_report.html")));
        Assert.Contains(first.Findings, f => f.Detector == "EMAIL");
        File.Delete(Path.Combine(evidence, "b.log"));
        Scan(evidence, Path.Combine(dir, "new"));
        // Handles must claim the --compare arguments; Run then writes compare_report.html into the
        // newer report folder.
        Assert.True(Cli.Handles(["--compare", Path.Combine(dir, "old"), Path.Combine(dir, "new")]));
        Assert.Equal(0, Cli.Run(["--compare", Path.Combine(dir, "old"), Path.Combine(dir, "new")]));
        Assert.True(File.Exists(Path.Combine(dir, "new", "compare_report.html")));
        var result = ScanCompare.Run(Path.Combine(dir, "old"), null, Path.Combine(dir, "new"), null);
        Assert.NotEmpty(result.Gone);
        Assert.Empty(result.New);
        // The evidence folder is no report folder, so comparing it is expected to fail with exit
        // code 2.
        Assert.Equal(2, Cli.Run(["--compare", evidence, Path.Combine(dir, "new")]));
    }
    [Fact]
    public void InstallReportsRunToTheirExitCode()
    {
        // Port 9 on localhost is a place where the tests start no server, so both reports are
        // expected to return 0 even when they cannot be delivered.
        Environment.SetEnvironmentVariable("FO_INSTALL_SERVER", "http://localhost:9");
        Assert.Equal(0, InstallReport.Installed());
        Assert.Equal(0, InstallReport.Uninstalled());
    }

    [Fact]
    public void OcrReadsAPictureAndAScannedPdfPage()
    {
        string dir = NewFolder(), evidence = Path.Combine(dir, "ev");
        Directory.CreateDirectory(evidence);
        // The picture is 1000 by 220 pixels and the PDF page 500 by 110 points, half its size; the
        // content stream's matrix 500 0 0 110 0 0 stretches the image over the whole page.
        using (var picture = new Bitmap(1000, 220))
        {
            using (var g = Graphics.FromImage(picture))
            using (var font = new Font(FontFamily.GenericSansSerif, 28))
            {
                g.Clear(Color.White);
                g.DrawString("Email: anna.berg@example.com", font, Brushes.Black, 30, 30);
                g.DrawString("Phone: 082 555 1234", font, Brushes.Black, 30, 120);
            }
            picture.Save(Path.Combine(evidence, "scan.png"), System.Drawing.Imaging.ImageFormat.Png);
            var jpeg = new MemoryStream();
            picture.Save(jpeg, System.Drawing.Imaging.ImageFormat.Jpeg);
            // A scanned page: its content stream only draws the picture.
            var pdf = new MemoryStream();
            var offsets = new List<long>();
            // ASCII gives one byte per character, so text.Length is the byte count.
            void Write(string text) => pdf.Write(System.Text.Encoding.ASCII.GetBytes(text), 0, text.Length);
            // Records the object's byte offset for the xref table before writing, and numbers it
            // by its position, so the first object is 1 0 obj; with data it appends the stream
            // bytes and closes with endstream.
            void Object(string text, MemoryStream? data = null)
            {
                offsets.Add(pdf.Length);
                Write($"{offsets.Count} 0 obj\n{text}");
                data?.WriteTo(pdf);
                Write(data == null ? "\nendobj\n" : "\nendstream\nendobj\n");
            }
            Write("%PDF-1.4\n");
            Object("<</Type/Catalog/Pages 2 0 R>>");
            Object("<</Type/Pages/Kids[3 0 R]/Count 1>>");
            Object("<</Type/Page/Parent 2 0 R/MediaBox[0 0 500 110]/Resources<</XObject<</Im0 4 0 R>>>>/Contents 5 0 R>>");
            // The JPEG bytes go in unchanged under DCTDecode, with their length stated in the
            // dictionary.
            Object($"<</Type/XObject/Subtype/Image/Width 1000/Height 220/ColorSpace/DeviceRGB/BitsPerComponent 8/Filter/DCTDecode/Length {jpeg.Length}>>stream\n", jpeg);
            // Length 30 is the byte count of the line q 500 0 0 110 0 0 cm /Im0 Do Q.
            Object("<</Length 30>>stream\nq 500 0 0 110 0 0 cm /Im0 Do Q\nendstream");
            long xref = pdf.Length;
            Write($"xref\n0 6\n0000000000 65535 f \n{string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n"))}trailer<</Size 6/Root 1 0 R>>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllBytes(Path.Combine(evidence, "scan.pdf"), pdf.ToArray());
        }
        // Both files must yield EMAIL and PHONE_ZA findings, so the rendered text has to be read
        // well enough for each detector.
        var result = Scan(evidence, Path.Combine(dir, "out"), ocr: true);
        foreach (string file in new[] { "scan.png", "scan.pdf" })
        {
            Assert.Contains(result.Findings, f => f.File.EndsWith(file) && f.Detector == "EMAIL");
            Assert.Contains(result.Findings, f => f.File.EndsWith(file) && f.Detector == "PHONE_ZA");
        }
    }
}

/// <summary>The update feed and bug reports against the stand-in site.</summary>
public class UpdateSiteTests
{
    [Fact]
    public async Task FeedOffersANewerReleaseItDownloadsAndBugReportsArrive()
    {
        string dir = Path.Combine(Path.GetTempPath(), "fo-site-" + Guid.NewGuid().ToString("N")), release = Path.Combine(dir, "ForensicOffline.exe"), pem = Path.Combine(dir, "localhost.pem");
        Directory.CreateDirectory(dir);
        File.WriteAllText(release, "new build");
        // openssl makes a self-signed key and certificate for localhost, valid one day, with
        // localhost also in subjectAltName; the server's --tls file is the key followed by the
        // certificate.
        System.Diagnostics.Process.Start("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -addext subjectAltName=DNS:localhost -keyout {dir}/key.pem -out {dir}/cert.pem")!.WaitForExit();
        File.WriteAllText(pem, File.ReadAllText($"{dir}/key.pem") + File.ReadAllText($"{dir}/cert.pem"));
        // The relative path climbs from the test's working directory to the stubs folder; the
        // server on 5082 speaks TLS and offers the release file as 99.1, the one on 5083 plain
        // HTTP with no release, both saving bug reports under dir/bugs.
        var newer = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3", $"../../../../../stubs/update_server.py --tls {pem} 5082 {dir}/bugs {release} 99.1") { UseShellExecute = false });
        var none = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3", $"../../../../../stubs/update_server.py 5083 {dir}/bugs") { UseShellExecute = false });
        // The stand-in's own certificate is the one trusted, as cert-sync would make it for the program.
        string thumbprint = new System.Security.Cryptography.X509Certificates.X509Certificate2($"{dir}/cert.pem").Thumbprint;
        // Accepts only a certificate whose thumbprint matches the one just generated.
        using var trusting = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert?.Thumbprint == thumbprint };
        try
        {
            SelroNix.Ui.UpdateRelease? found = null;
            // Retries up to 50 times, 100 ms apart, about five seconds, while the server starts
            // and FindAsync still returns null.
            for (int i = 0; i < 50 && (found = await SelroNix.Ui.Updates.FindAsync("forensic-offline", new Version(1, 0), trusting, "https://localhost:5082")) == null; i++) await Task.Delay(100);
            Assert.Equal("99.1", found!.Version);
            // The Roadmap heading carries no version, so Parse keeps only the 1.1 entry.
            Assert.Equal(["1.1"], SelroNix.Ui.ReleaseNotes.Parse("## 1.1 - 2026-12-01\n- Fix - faster\n## Roadmap\n- Next - OCR").Select(n => n.Version));
            Assert.Equal("new build", File.ReadAllText(await SelroNix.Ui.Updates.DownloadAsync(found, null, trusting, Path.Combine(dir, "download"))));
            Assert.Null(await SelroNix.Ui.Updates.FindAsync("forensic-offline", new Version(1, 0), site: "http://localhost:5083"));
            // A description of only spaces is refused.
            Assert.False((await SelroNix.Ui.BugReports.SendAsync("FOF", "Forensic Offline", "  ", null, null, site: "http://localhost:5083")).Ok);
            Assert.True((await SelroNix.Ui.BugReports.SendAsync("FOF", "Forensic Offline", "The scan stopped at 40%.", null, [1, 2, 3], site: "http://localhost:5083")).Ok);
            // Screenshot bytes 1, 2, 3 are 24 bits that Base64 writes as AQID; Single also shows
            // the refused report left no file.
            Assert.Contains("\"screenshot\":\"AQID\"", File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "bugs")).Single()));
        }
        finally { newer.Kill(); none.Kill(); }
    }
}

/// <summary>The licence client against the always-refusing stand-in server.</summary>
public class LicenceTests
{
    [Fact]
    public async Task ActivationIsRefusedAndNothingIsCached()
    {
        var server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3", "../../../../../stubs/licence_server.py 5081") { UseShellExecute = false });
        try
        {
            string cache = Path.Combine(Path.GetTempPath(), "fo-lic-" + Guid.NewGuid().ToString("N"));
            using var client = new ForensicOffline.Licensing.SelroNixLicensingClient("http://localhost:5081", "FOF", "FOF-1234-5678-9ABC", cache);
            ForensicOffline.Licensing.SelroNixLicensingClient.LicenseDecision d = null!;
            // Retries while OnlineError is set, up to 50 tries 100 ms apart, until the server
            // answers; its answer must then be a refusal, not an error.
            for (int i = 0; i < 50 && (d = await client.ActivateAsync()).OnlineError != null; i++) await Task.Delay(100);
            Assert.False(d.Allowed);
            Assert.Equal("not_licensed", d.Status);
            Assert.False((await client.CheckAsync()).Allowed);
            // A refused activation and check must leave no licence-cache.json behind.
            Assert.False(File.Exists(Path.Combine(cache, "licence-cache.json")));
        }
        finally { server.Kill(); }
    }
}

/// <summary>The window under Xvfb: every page opens from the nav rail, a locked scan opens the
/// licence page, and names added on the Names page are there after a restart.</summary>
[Collection("AppFolders.Root")]
public class WindowTests
{
    /// <summary>
    /// Yields every control below c, each child before its own descendants; c itself is not
    /// included.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    private static bool Shows(Form form, string label) => All(form).Any(c => c is Label && c.Visible && c.Text == label);

    /// <summary>
    /// Takes the first Button or NavItem with exactly this text, raises its click through the
    /// protected OnClick by reflection, then DoEvents runs queued messages so the page has changed
    /// before the caller checks.
    /// </summary>
    private static void Click(Form form, string text)
    {
        var target = All(form).First(c => c.Text == text && (c is Button || c.GetType().Name == "NavItem"));
        typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(target, [EventArgs.Empty]);
        Application.DoEvents();
    }

    [Fact]
    public void PagesOpenAndNamesSurviveARestart()
    {
        AppFolders.Root = Path.Combine(Path.GetTempPath(), "fo-window-" + Guid.NewGuid().ToString("N"));
        using (var form = new FormMain([]))
        {
            form.Show();
            Application.DoEvents();
            // Each nav item is paired with a label its page shows; the list ends on Names, so the
            // visible text box filled next belongs to the Names page.
            foreach (var (item, label) in new[] { ("Find a person", "Find a person"), ("Results", "Report folders"), ("Rules", "Rules"), ("Updates", "Updates"),
                ("Help", "Help and guides"), ("About", "About"), ("Licence", "Licence key"), ("Scan", "Evidence"), ("Names", "Names list") })
            {
                Click(form, item);
                Assert.True(Shows(form, label), item);
            }
            All(form).OfType<TextBox>().First(t => t.Visible).Text = "Thandi";
            Click(form, "Add");
            Click(form, "Scan");
            // Starting a scan without a licence is expected to switch to the page showing "Licence
            // key".
            Click(form, "Start scan");
            Assert.True(Shows(form, "Licence key"));
        }
        // A second window over the same AppFolders.Root must read Thandi back.
        using var again = new FormMain([]);
        again.Show();
        Click(again, "Names");
        Assert.Contains("Thandi", All(again).OfType<ListBox>().First(l => l.Visible).Items.Cast<string>());
    }
}
