// Stand-in for RhinoCommon's Rhino.UI: mouse callbacks and the open toolbar (RUI) files.
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace Rhino.UI;

public class MouseCallbackEventArgs : CancelEventArgs
{
    internal MouseCallbackEventArgs(MouseButtons button) => Button = button;

    public MouseButtons Button { get; }
}

/// <summary>Enabled callbacks see each viewport mouse press and release before the host does.</summary>
public abstract class MouseCallback
{
    private static readonly List<MouseCallback> s_enabled = new();

    public bool Enabled
    {
        get => s_enabled.Contains(this);
        set { s_enabled.Remove(this); if (value) s_enabled.Add(this); }
    }

    protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }

    protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }

    /// <summary>Returns true when a callback cancelled the event.</summary>
    internal static bool Dispatch(MouseButtons button, bool down)
    {
        var args = new MouseCallbackEventArgs(button);
        foreach (var callback in s_enabled.ToArray())
        {
            if (down) callback.OnMouseDown(args); else callback.OnMouseUp(args);
            if (args.Cancel) break;
        }
        return args.Cancel;
    }
}

public sealed class ToolbarFile
{
    internal ToolbarFile(string path) => Path = path;

    public string Path { get; }
}

public sealed class ToolbarFileCollection : IEnumerable<ToolbarFile>
{
    private readonly List<ToolbarFile> _files = new();

    public int Count => _files.Count;

    /// <summary>
    /// Open here only records the full path, matched without regard to case, and reads nothing from
    /// it; RhinoCommon's Open loads the RUI file into Rhino.
    /// </summary>
    public ToolbarFile Open(string path)
    {
        var full = System.IO.Path.GetFullPath(path);
        var file = _files.FirstOrDefault(candidate => candidate.Path.Equals(full, StringComparison.OrdinalIgnoreCase));
        if (file is null) _files.Add(file = new ToolbarFile(full));
        return file;
    }

    public IEnumerator<ToolbarFile> GetEnumerator() => _files.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
