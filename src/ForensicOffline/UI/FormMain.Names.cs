/*
 * The names list the window shares between the Scan and Names pages. An unreadable names.json
 * leaves the window without a list (null), so nothing is saved over it.
 */
using ForensicOffline.Core;

namespace ForensicOffline.UI;

internal sealed partial class FormMain
{
    private static NameStore? LoadNames()
    {
        try { return NameStore.Load(AppFolders.Names); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return null; }
    }
}
