/*
 * Uses reflection to look up a static ToolBarImageSize property on an internal Rhino.UI type, so
 * no compile-time reference to that type is needed.
 */
using System.Reflection;

namespace RhinoSmartMenu;

/// <summary>Reads Rhino's toolbar image size setting, falling back to 24 pixels.</summary>
internal static class RhinoToolbarMetrics
{
    private const BindingFlags StaticAny = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    public static int ImageSize
    {
        get
        {
            try
            {
                Assembly? ui = Assembly.Load("Rhino.UI");
                Type? settings = ui.GetType("Rhino.UI.Internal.TabPanels.TabPanelSettings");
                object? value = settings?
                    .GetProperty("ToolBarImageSize", StaticAny)?
                    .GetValue(null);
                // For example, 100 becomes 64 and 8 becomes 16. A missing type, a missing property
                // or a non-int value falls through to the default.
                if (value is int pixels)
                    return Math.Clamp(pixels, 16, 64);
            }
            catch { }

            return 24;
        }
    }
}
