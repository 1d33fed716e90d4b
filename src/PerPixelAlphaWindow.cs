using System.Drawing;
using System.Windows.Forms;

namespace RhinoSmartMenu;

/// <summary>
/// Makes the key colour of the form see-through and applies the global alpha, with Windows Forms'
/// own TransparencyKey and Opacity. While DropTargetsActive the key colour stays solid, so the
/// empty slots painted in it still take drops.
/// </summary>
internal sealed class PerPixelAlphaWindow(Form form, Color key) : IDisposable
{
    private bool _started;

    public byte GlobalAlpha { get; set; } = 255;
    public bool DropTargetsActive { get; set; }

    /// <summary>Applies the current values; before Start only the alpha is applied.</summary>
    public void Update()
    {
        if (form.IsDisposed) return;
        form.Opacity = GlobalAlpha / 255d;
        if (_started) form.TransparencyKey = DropTargetsActive ? Color.Empty : key;
    }

    /// <summary>Called once the form is shown.</summary>
    public void Start()
    {
        _started = true;
        Update();
    }

    public void Dispose() => _started = false;
}
