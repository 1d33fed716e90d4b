using System.Windows.Forms;
using Rhino;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RhinoSmartMenu.Tests;

/// <summary>
/// Gives a test its own ApplicationData folder (XDG_CONFIG_HOME), a fresh plug-in as the host
/// creates it, a captured command history, and puts the sibling RUI file back afterwards.
/// </summary>
internal sealed class TestHost : IDisposable
{
    private readonly string _rui = File.ReadAllText(NativeRuiLayoutProvider.SiblingRuiPath());

    public TestHost()
    {
        Folder = Path.Combine(Path.GetTempPath(), "smartmenu-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        PlugIn = new RhinoSmartMenuPlugIn();
        RhinoApp.HistoryWriter = History.Add;
        RhinoApp.EndCommand();
    }

    public string Folder { get; }
    public RhinoSmartMenuPlugIn PlugIn { get; }
    public List<string> History { get; } = new();

    /// <summary>
    /// Runs an action that shows a modal dialog of type T, answers it (by default it is closed), and
    /// returns the dialog.
    /// </summary>
    public static T? CloseDialog<T>(Action open, Action<T>? answer = null) where T : Form
    {
        T? seen = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (seen is not null || Application.OpenForms.OfType<T>().FirstOrDefault(form => form.Visible && form.Modal) is not { } dialog) return;
            seen = dialog;
            if (answer is null) dialog.Close(); else answer(dialog);
        };
        timer.Start();
        open();
        timer.Stop();
        return seen;
    }

    public static T Find<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true).Single();

    public void Dispose()
    {
        SmartMenuForm.CloseCurrent();
        File.WriteAllText(NativeRuiLayoutProvider.SiblingRuiPath(), _rui);
        RhinoApp.HistoryWriter = Console.WriteLine;
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
