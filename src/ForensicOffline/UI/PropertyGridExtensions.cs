using System.Reflection;
using System.Windows.Forms;

namespace ForensicOffline.UI;

internal static class PropertyGridExtensions
{
    public static void SetLabelWidth(this PropertyGrid grid, int width)
    {
        try
        {
            var view = grid.GetType().GetField("_gridView", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(grid)
                ?? grid.GetType().GetField("gridView", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(grid)
                ?? grid.Controls.Cast<Control>().FirstOrDefault(c => c.GetType().Name == "PropertyGridView");
            view?.GetType().GetMethod("MoveSplitterTo", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(view, new object[] { width });
        }
        catch
        {
        }
    }
}

internal static class ControlCollectionExtensions
{
    public static void AddRange(this Control.ControlCollection controls, params Control[] items) => controls.AddRange(items);
}
