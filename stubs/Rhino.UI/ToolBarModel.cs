// Stand-in for Rhino.UI's internal toolbar model: the members that the plug-in's command
// catalogue and Button Editor bridge reach by reflection, read from the open RUI files.
using System.Xml.Linq;
using Rhino.UI.Internal.RuiIo;

namespace Rhino.UI.Internal.TabPanels;

/// <summary>One per RUI file of RhinoApp.ToolbarFiles, read from disk when first asked for.</summary>
public sealed class ToolBarFileController
{
    private static readonly Dictionary<string, ToolBarFileController> s_controllers = new(StringComparer.OrdinalIgnoreCase);

    private ToolBarFileController(string path)
    {
        Path = path;
        UpdateSourceFile();
    }

    public string Path { get; }
    public RuiFile File { get; private set; } = new();
    public MacroCollection Macros { get; private set; } = new();
    public ToolBarCollectionController ToolBars { get; private set; } = new();
    public IconCollection Icons { get; private set; } = new();

    public static ToolBarFileController[] AllFileControllers() => RhinoApp.ToolbarFiles
        .Select(file => s_controllers.TryGetValue(file.Path, out var controller) ? controller : s_controllers[file.Path] = new ToolBarFileController(file.Path))
        .ToArray();

    public ToolBar? ToolBarFromName(string name) =>
        ToolBars.Collection.Values.FirstOrDefault(toolbar => toolbar.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Reads the file again, dropping what was changed only in memory.</summary>
    public void UpdateSourceFile()
    {
        File = new RuiFile(); Macros = new MacroCollection(); ToolBars = new ToolBarCollectionController(); Icons = new IconCollection();
        if (!System.IO.File.Exists(Path)) return;
        var document = XDocument.Load(Path);
        foreach (var element in Elements(document.Root!, "macro_item"))
        {
            var macro = new RuiMacro(GuidOf(element), File.Macros, Text(element, "text"), Guid.TryParse((string?)element.Attribute("bitmap_id"), out var bitmap) ? bitmap : Guid.Empty,
                Text(element, "button_text"), Text(element, "menu_text"), Text(element, "tooltip"), Text(element, "help_text"), Child(element, "script"));
            File.Macros.Collection[macro.Id] = macro;
            Macros.TryAdd(macro.Id, new MacroController(macro));
        }
        foreach (var element in Elements(document.Root!, "tool_bar"))
        {
            var toolbar = new ToolBar(GuidOf(element), Text(element, "text"));
            foreach (var item in element.Elements().Where(child => child.Name.LocalName == "tool_bar_item"))
                toolbar.Collection.Add(new ToolBarItem(GuidOf(item), Text(item, "text"), Reference(Child(item, "left_macro_id")), Reference(Child(item, "right_macro_id"))));
            ToolBars.Collection[toolbar.Id] = toolbar;
        }
    }

    private MacroReference? Reference(string id) =>
        Guid.TryParse(id, out var macroId) && Macros.GetItem(macroId) is { } macro ? new MacroReference(macro) : null;

    private static IEnumerable<XElement> Elements(XElement root, string name) => root.Descendants().Where(element => element.Name.LocalName == name);
    private static Guid GuidOf(XElement element) => Guid.TryParse((string?)element.Attribute("guid"), out var id) ? id : Guid.NewGuid();
    private static string Child(XElement element, string name) => element.Elements().FirstOrDefault(child => child.Name.LocalName == name)?.Value.Trim() ?? string.Empty;

    private static string Text(XElement element, string name)
    {
        var container = element.Elements().FirstOrDefault(child => child.Name.LocalName == name);
        return (container?.Elements().FirstOrDefault(child => child.Name.LocalName == "locale_1033") ?? container?.Elements().FirstOrDefault())?.Value.Trim() ?? string.Empty;
    }
}

public sealed class ToolBarCollectionController
{
    public Dictionary<Guid, ToolBar> Collection { get; } = new();
}

public sealed class ToolBar(Guid id, string name)
{
    public Guid Id { get; } = id;
    public string Name { get; } = name;
    public List<ToolBarItem> Collection { get; } = new();

    public ToolBarItem? GetItem(Guid id) => Collection.FirstOrDefault(item => item.Id == id);

    public ToolBarItem NewItem(MacroController macro)
    {
        var item = new ToolBarItem(Guid.NewGuid(), macro.ButtonText, new MacroReference(macro), null);
        Collection.Add(item);
        return item;
    }
}

public sealed class ToolBarItem(Guid id, string buttonText, MacroReference? leftMacro, MacroReference? rightMacro)
{
    public Guid Id { get; } = id;
    public string ButtonTextString { get; set; } = buttonText;
    public MacroReference? LeftMacro { get; } = leftMacro;
    public MacroReference? RightMacro { get; } = rightMacro;
}

public sealed class MacroReference(MacroController macro)
{
    public MacroController Macro { get; } = macro;
}

/// <summary>The live face of a RUI macro: its properties read and write the macro itself.</summary>
public sealed class MacroController(RuiMacro macro)
{
    public Guid Id => macro.Id;
    public string Script { get => macro.Script; set => macro.Script = value; }
    public string TextString { get => macro.Text; set => macro.Text = value; }
    public string ButtonText { get => macro.ButtonText; set => macro.ButtonText = value; }
    public string MenuText { get => macro.MenuText; set => macro.MenuText = value; }
    public string ToolTip { get => macro.ToolTip; set => macro.ToolTip = value; }
    public string HelpText { get => macro.HelpText; set => macro.HelpText = value; }
    public Guid BitmapId { get => macro.BitmapId; set => macro.BitmapId = value; }
}

public sealed class MacroCollection
{
    public Dictionary<Guid, MacroController> Collection { get; } = new();

    public MacroController? GetItem(Guid id) => Collection.TryGetValue(id, out var macro) ? macro : null;

    /// <summary>False, and no replacement, when an item with the id exists.</summary>
    public bool TryAdd(Guid id, MacroController macro)
    {
        if (Collection.ContainsKey(id)) return false;
        Collection[id] = macro;
        return true;
    }

    public bool DeleteItem(Guid id, bool notify) => Collection.Remove(id);
}

/// <summary>A vector icon of a RUI file.</summary>
public sealed class VectorImageController(Guid id, string[] tags)
{
    public Guid Id { get; } = id;
    public string[] Tags { get; } = tags;
    public string Name { get; set; } = string.Empty;
    public string LightSvg { get; set; } = string.Empty;
    public string DarkSvg { get; set; } = string.Empty;
}

/// <summary>An icon being edited, before it is added to a file's icons.</summary>
public sealed class PreviewImageViewModel(ToolBarFileController file)
{
    public ToolBarFileController File { get; } = file;
    public string SvgName { get; set; } = string.Empty;
    public string LightSvg { get; set; } = string.Empty;
    public string DarkSvg { get; set; } = string.Empty;
    public bool IsImageModified { get; set; }

    public void UpdateImageProperties() { }
}

public sealed class IconCollection
{
    public Dictionary<Guid, VectorImageController> Collection { get; } = new();

    public VectorImageController? GetItem(Guid id) => Collection.TryGetValue(id, out var image) ? image : null;

    /// <summary>Adds the previewed image under a new id and returns it.</summary>
    public VectorImageController TryAdd(PreviewImageViewModel preview)
    {
        var image = new VectorImageController(Guid.NewGuid(), []) { Name = preview.SvgName, LightSvg = preview.LightSvg, DarkSvg = preview.DarkSvg };
        Collection[image.Id] = image;
        return image;
    }

    public bool TryAdd(Guid id, VectorImageController image)
    {
        if (Collection.ContainsKey(id)) return false;
        Collection[id] = image;
        return true;
    }
}
