/*
 * The pages shape of StandardMenu: the same seven entries, each shown as a page in the window's
 * host instead of in a window of its own.
 */
namespace SelroNix.Ui;

internal sealed partial class StandardMenu
{
    /// <summary>
    /// With pages, Invoke shows every entry in `Host`; the licence action only stands in for a
    /// missing backend, and About is a page, so it needs no action.
    /// </summary>
    StandardMenu(NavRail nav, AppUpdates updates, StandardPages pages)
        : this(nav, updates, () => pages.OpenLicence?.Invoke(), () => { }, null, null)
        => _pages = pages;
}
