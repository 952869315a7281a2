/*
 * Declares three palette choices: follow Windows, or force light or dark.
 */
using Microsoft.Win32;

namespace SelroNix.Ui;

/// <summary>How the app picks its palette.</summary>
public enum AppTheme
{
    /// <summary>Follow the Windows dark-mode setting.</summary>
    System,
    Light,
    Dark,
}
