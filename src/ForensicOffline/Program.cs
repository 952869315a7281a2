/*
 * Entry point that picks one path per launch from the arguments. An elevated update swap or the
 * post-update cleanup comes first, then two install switches, then command-line mode. Only
 * otherwise does the window open, and that path returns exit code 0.
 */
using ForensicOffline.UI;

namespace ForensicOffline;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        /* Runs before anything else: an elevated update swap exits here,
           and a normal launch cleans up after the last update. */
        if (SelroNix.Ui.Updates.HandleStartup(args) is { } applied) return applied;

        // Where settings, rules and names are kept; every AppFolders path is built from it.
        AppFolders.Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Forensic Offline");

        // Each switch counts only as the sole argument, and its method's result becomes the
        // process exit code.
        if (args.Length == 1 && args[0] == "--installed") return InstallReport.Installed();

        if (args.Length == 1 && args[0] == "--uninstalled") return InstallReport.Uninstalled();

        /* Command-line use runs without opening the window. */
        if (Cli.Handles(args)) return Cli.Run(args);

        // Visual styles must be set before any window is created, so they come ahead of the form
        // below. (.NET Framework takes its DPI mode from the app manifest, not from code.)
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        /* Set once at startup, before the first form is created. */
        SelroNix.Ui.Fluent.ApplyApplicationColorMode();

        /* Files and folders given on the command line are handed to the
           main window. */
        var pending = args.Where(a => File.Exists(a) || Directory.Exists(a)).ToArray();
        Application.Run(new FormMain(pending));
        return 0;
    }
}
