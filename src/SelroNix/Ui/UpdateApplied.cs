namespace SelroNix.Ui;

/// <summary>How an available update was applied.</summary>
public enum UpdateApplied
{
    /// <summary>The running folder was rewritten in place; relaunch now.</summary>
    Swapped,
    /// <summary>An installer is running the update; the app should exit.</summary>
    InstallerStarted,
}
