// Stand-in for Rhino.UI's internal RUI file model: a file's macro library.
namespace Rhino.UI.Internal.RuiIo;

public sealed class RuiFile
{
    public RuiMacroCollection Macros { get; } = new();
}

public sealed class RuiMacroCollection
{
    public Dictionary<Guid, RuiMacro> Collection { get; } = new();
}

public sealed class RuiMacro(Guid id, RuiMacroCollection owner, string text, Guid bitmapId, string buttonText,
    string menuText, string toolTip, string helpText, string script)
{
    public Guid Id { get; } = id;
    public RuiMacroCollection Owner { get; } = owner;
    public string Text { get; set; } = text;
    public Guid BitmapId { get; set; } = bitmapId;
    public string ButtonText { get; set; } = buttonText;
    public string MenuText { get; set; } = menuText;
    public string ToolTip { get; set; } = toolTip;
    public string HelpText { get; set; } = helpText;
    public string Script { get; set; } = script;
}
