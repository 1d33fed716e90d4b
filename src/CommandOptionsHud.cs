using System.Drawing;
using System.Windows.Forms;
using Rhino;

namespace RhinoSmartMenu;

internal sealed record RhinoCommandOption(string Name, string? Value)
{
    public string DisplayText => Value is null ? Name : $"{Name}: {Value}";
}

/// <summary>
/// Reads the running command's options from Rhino's command prompt, where they stand in
/// parentheses after the prompt, each "Name" or "Name=Value".
/// </summary>
internal static class RhinoCommandOptions
{
    /// <summary>Empty when no command runs or its prompt has no options.</summary>
    public static IReadOnlyList<RhinoCommandOption> Read()
    {
        if (RhinoApp.InCommand <= 0) return [];
        var prompt = RhinoApp.CommandPrompt ?? string.Empty;
        var open = prompt.IndexOf('(');
        var close = prompt.LastIndexOf(')');
        if (open < 0 || close < open) return [];
        return prompt.Substring(open + 1, close - open - 1)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(token => token.Split(['='], 2))
            .Where(parts => parts[0].Length > 0)
            .Select(parts => new RhinoCommandOption(parts[0], parts.Length > 1 ? parts[1] : null))
            .ToArray();
    }

    /// <summary>Picks the option by typing its name on Rhino's command line.</summary>
    public static void Pick(RhinoCommandOption option) => RhinoApp.SendKeystrokes(option.Name, true);

    public static string DiagnosticSummary() =>
        $"{RhinoApp.InCommand} command(s) running; prompt \"{RhinoApp.CommandPrompt}\"; {Read().Count} option(s) read.";
}

/// <summary>
/// A borderless top-most window at the cursor with one button per option of the running command;
/// clicking one picks it. Escape, a click elsewhere or CloseCurrent close it.
/// </summary>
internal sealed class CommandOptionsHud : Form
{
    private static readonly Color CanvasKey = Color.FromArgb(255, 0, 255);
    private static CommandOptionsHud? _current;

    private CommandOptionsHud(IReadOnlyList<RhinoCommandOption> options, SmartMenuSettings settings)
    {
        var background = settings.HudShowBackground && settings.HudBackgroundOpacityPercent > 0;
        var perOption = background && settings.HudBackgroundLayout == HudBackgroundLayout.PerOption;
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; KeyPreview = true;
        StartPosition = FormStartPosition.Manual; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Font = new Font("Segoe UI", 9f);
        // Without a background, or with one per option, the window itself is see-through.
        BackColor = background && !perOption ? settings.HudBackgroundColor : CanvasKey;
        if (BackColor == CanvasKey) TransparencyKey = CanvasKey;
        if (background) Opacity = settings.HudBackgroundOpacityPercent / 100d;
        var list = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(4), BackColor = BackColor };
        // Every option gets the width of the widest, so the column reads as one list.
        var width = Math.Max(96, options.Max(option => TextRenderer.MeasureText(option.DisplayText, Font).Width) + 24);
        foreach (var option in options)
        {
            var size = TextRenderer.MeasureText(option.DisplayText, Font);
            var button = new ClippedCommandButton
            {
                Text = option.DisplayText, ShowIcon = false, ShowLabel = true, FlatStyle = FlatStyle.Flat, TabStop = false,
                Size = new Size(width, size.Height + 12), Margin = new Padding(2),
                ForeColor = settings.HudTextColor, BackColor = perOption ? settings.HudBackgroundColor : BackColor,
                CornerRadius = settings.CornerRadius, HoverHighlightEnabled = true, HoverHighlightColor = settings.ActiveMenuColor,
                FlatAppearance = { BorderSize = 0 }
            };
            button.Click += (_, _) => { CloseCurrent(); RhinoCommandOptions.Pick(option); };
            list.Controls.Add(button);
        }
        Controls.Add(list);
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) CloseCurrent(); };
        Deactivate += (_, _) => { if (ReferenceEquals(_current, this)) CloseCurrent(); };
    }

    protected override CreateParams CreateParams { get { var parameters = base.CreateParams; parameters.ExStyle |= 0x80; return parameters; } }

    /// <summary>Shows the HUD when the running command has options; otherwise shows nothing and returns false.</summary>
    public static bool TryShow(Point screenPoint)
    {
        CloseCurrent();
        var options = RhinoCommandOptions.Read();
        if (options.Count == 0) return false;
        var hud = new CommandOptionsHud(options, SmartMenuSettings.Load());
        var area = Screen.FromPoint(screenPoint).WorkingArea;
        var size = hud.PreferredSize;
        hud.Location = new Point(Math.Clamp(screenPoint.X, area.Left, Math.Max(area.Left, area.Right - size.Width)),
            Math.Clamp(screenPoint.Y, area.Top, Math.Max(area.Top, area.Bottom - size.Height)));
        _current = hud;
        hud.Show();
        hud.Activate();
        return true;
    }

    public static void CloseCurrent()
    {
        var hud = _current;
        _current = null;
        if (hud is { IsDisposed: false }) hud.Close();
    }
}
