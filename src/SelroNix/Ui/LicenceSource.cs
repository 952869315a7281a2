/*
 * Names the five sources a licence state can come from, from online to trial.
 */
namespace SelroNix.Ui;

/// <summary>Where the current licence state came from.</summary>
internal enum LicenceSource
{
    Online,
    Saved,
    OfflineGrace,
    OfflineBlocked,
    Trial,
}
