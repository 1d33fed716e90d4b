/*
 * Reads toolbar macros from the RUI files Rhino has open. OpenRuiPaths lists the existing paths of
 * linked toolbar files. Read parses one file as XML, turns each macro_item element into a RuiMacro
 * with localized labels, and returns the results filtered, de-duplicated and sorted. Element and
 * attribute names are matched by local name, ignoring case.
 */
using System.Globalization;
using System.Xml.Linq;
using Rhino;

namespace RhinoSmartMenu;

internal sealed record RuiMacro(
    string Name,
    string ButtonText,
    string Tooltip,
    string Script,
    string BitmapId,
    string SourceName)
{
    /// <summary>
    /// Uses Name when the button text is blank.
    /// </summary>
    public string DisplayText => string.IsNullOrWhiteSpace(ButtonText) ? Name : ButtonText;

    public override string ToString()
    {
        return string.IsNullOrWhiteSpace(Tooltip)
            ? DisplayText
            : $"{DisplayText}  —  {Tooltip}";
    }
}

internal static class RuiMacroImporter
{
    /// <summary>
    /// Keeps only paths that exist, drops case-insensitive duplicates and sorts by file name. An
    /// enumeration error is written to the command line, and the paths gathered before it are still
    /// returned.
    /// </summary>
    public static IReadOnlyList<string> OpenRuiPaths()
    {
        List<string> paths = new();
        try
        {
            foreach (Rhino.UI.ToolbarFile toolbar in RhinoApp.ToolbarFiles)
            {
                if (!string.IsNullOrWhiteSpace(toolbar.Path) && File.Exists(toolbar.Path))
                    paths.Add(toolbar.Path!);
            }
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"Smart Menu: could not enumerate linked RUI files: {ex.Message}");
        }

        return paths
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(Path.GetFileName)
            .ToArray();
    }

    public static IReadOnlyList<RuiMacro> Read(string path)
    {
        XDocument document = XDocument.Load(path, LoadOptions.None);
        string source = System.IO.Path.GetFileNameWithoutExtension(path);
        // Locale child elements are named by Windows LCID, for example locale_1033 for US English.
        string localeName = $"locale_{CultureInfo.CurrentUICulture.LCID}";

        // Drops macros with no script or no display text. Macros with the same display text and
        // script, ignoring case, keep only the first; the NUL separator stops "AB"+"C" from
        // matching "A"+"BC".
        return document.Descendants()
            .Where(element => element.Name.LocalName.Equals("macro_item", StringComparison.OrdinalIgnoreCase))
            .Select(element =>
            {
                string text = Localized(element, "text", localeName);
                string buttonText = Localized(element, "button_text", localeName);
                string tooltip = Localized(element, "tooltip", localeName);
                string script = ChildValue(element, "script");
                string bitmapId = AttributeValue(element, "bitmap_id")!;

                // Each label fills in for the other when blank, so both are set if either one is.
                if (string.IsNullOrWhiteSpace(text)) text = buttonText;
                if (string.IsNullOrWhiteSpace(buttonText)) buttonText = text;
                return new RuiMacro(text, buttonText, tooltip, script, bitmapId, source);
            })
            .Where(macro => !string.IsNullOrWhiteSpace(macro.Script) && !string.IsNullOrWhiteSpace(macro.DisplayText))
            .GroupBy(macro => macro.DisplayText + "\0" + macro.Script, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(macro => macro.DisplayText, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    private static string Localized(XElement macro, string containerName, string preferredLocale)
    {
        XElement? container = macro.Elements()
            .FirstOrDefault(element => element.Name.LocalName.Equals(containerName, StringComparison.OrdinalIgnoreCase));
        if (container is null) return string.Empty;

        XElement? preferred = container.Elements()
            .FirstOrDefault(element => element.Name.LocalName.Equals(preferredLocale, StringComparison.OrdinalIgnoreCase));
        XElement? english = container.Elements()
            .FirstOrDefault(element => element.Name.LocalName.Equals("locale_1033", StringComparison.OrdinalIgnoreCase));
        // Prefers the current UI locale, then English, then any first locale.
        XElement? selected = preferred
            ?? english
            ?? container.Elements().FirstOrDefault();

        // With no child elements, the container's own trimmed text is used.
        return selected?.Value.Trim() ?? container.Value.Trim();
    }

    private static string ChildValue(XElement element, string name)
    {
        return element.Elements()
            .FirstOrDefault(child => child.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?.Value.Trim()
            ?? string.Empty;
    }

    private static string? AttributeValue(XElement element, string name)
    {
        return element.Attributes()
            .FirstOrDefault(attribute => attribute.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?.Value;
    }
}
