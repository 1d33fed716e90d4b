using System.Windows.Forms;

namespace RhinoSmartMenu;

/// <summary>
/// Installs itself when created. While CanCapture is true every wheel message goes to onWheel
/// with its signed delta and is swallowed, so the viewport does not zoom under an open menu.
/// </summary>
internal sealed class SmartMenuWheelFilter : IMessageFilter, IDisposable
{
    private const int WmMouseWheel = 0x020A;
    private readonly Action<int> _onWheel;

    public SmartMenuWheelFilter(Action<int> onWheel)
    {
        _onWheel = onWheel;
        Application.AddMessageFilter(this);
    }

    public Func<bool> CanCapture { get; set; } = () => true;

    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg != WmMouseWheel || !CanCapture()) return false;
        // The delta is the signed high word of WParam.
        _onWheel((short)(((long)m.WParam >> 16) & 0xFFFF));
        return true;
    }

    public void Dispose() => Application.RemoveMessageFilter(this);
}
