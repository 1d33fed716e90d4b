// Stand-in for Rhino: loads RhinoSmartMenu.dll from beside it, creates its plug-in and commands,
// opens the toolbar files and shows a main window with a viewport, a history and a command line.
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;

namespace RhinoHost;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        var window = new MainWindow();
        var types = Assembly.LoadFrom(Path.Combine(folder, "RhinoSmartMenu.dll")).GetTypes().Where(type => type.IsPublic && !type.IsAbstract).ToArray();
        var plugIn = (PlugIn)Activator.CreateInstance(types.Single(typeof(PlugIn).IsAssignableFrom));
        foreach (var command in types.Where(typeof(Command).IsAssignableFrom)) Activator.CreateInstance(command);
        RhinoApp.ToolbarFiles.Open(Path.Combine(folder, "default.rui"));
        RhinoApp.ToolbarFiles.Open(Path.Combine(folder, "RhinoSmartMenu.rui"));
        window.Shown += (_, _) =>
        {
            var error = string.Empty;
            if (plugIn.OnLoad(ref error) != LoadReturnCode.Success) RhinoApp.WriteLine("Plug-in failed to load: " + error);
        };
        window.FormClosing += (_, _) => plugIn.OnShutdown();
        Application.Run(window);
    }
}

internal sealed class MainWindow : Form
{
    private readonly TextBox _history = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White };
    private readonly TextBox _commandLine = new() { Dock = DockStyle.Fill, Name = "CommandLine" };
    private readonly Label _prompt = new() { Dock = DockStyle.Left, AutoSize = true, Text = "Command:", Padding = new Padding(0, 4, 0, 0) };

    public MainWindow()
    {
        Text = "Rhino (stand-in)"; ClientSize = new Size(1000, 720); Font = new Font("Segoe UI", 9f);
        var viewport = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(150, 152, 156) };
        viewport.Controls.Add(new Label { Text = "Perspective", AutoSize = true, Location = new Point(6, 6), BackColor = Color.Transparent });
        // A callback that cancels only keeps the line out of the history here; in Rhino,
        // cancelling stops Rhino's own handling of the click in the view.
        viewport.MouseDown += (_, e) => { if (!MouseCallback.Dispatch(e.Button, true)) RhinoApp.WriteLine($"Viewport: {e.Button} button"); };
        viewport.MouseUp += (_, e) => { if (!MouseCallback.Dispatch(e.Button, false)) RhinoApp.WriteLine($"Viewport: {e.Button} button released"); };
        var line = new Panel { Dock = DockStyle.Bottom, Height = 26 };
        line.Controls.Add(_commandLine); line.Controls.Add(_prompt);
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 170 };
        bottom.Controls.Add(_history); bottom.Controls.Add(line);
        Controls.Add(viewport); Controls.Add(bottom);
        _commandLine.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; RhinoApp.EndCommand(); }
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            Submit();
        };
        RhinoApp.MainWindow = this;
        RhinoApp.HistoryWriter = message => { if (InvokeRequired) BeginInvoke(new Action(() => WriteHistory(message))); else WriteHistory(message); };
        RhinoApp.KeystrokeSink = (text, appendReturn) => { _commandLine.Text = text; if (appendReturn) Submit(); };
        RhinoApp.PromptChanged = () => _prompt.Text = string.IsNullOrEmpty(RhinoApp.CommandPrompt) ? "Command:" : RhinoApp.CommandPrompt + ":";
        Shown += (_, _) => _commandLine.Focus();
    }

    private void Submit()
    {
        var text = _commandLine.Text;
        _commandLine.Clear();
        RhinoApp.RunScript(text, true);
    }

    private void WriteHistory(string message) => _history.AppendText(message + Environment.NewLine);
}
