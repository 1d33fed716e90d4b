/*
 * Exposes Rhino's main window handle as an IWin32Window owner for WinForms dialogs.
 */
using System.Windows.Forms;

namespace RhinoSmartMenu;

internal sealed class RhinoWindowOwner : IWin32Window
{
    public static RhinoWindowOwner Instance { get; } = new();
    public nint Handle => Rhino.RhinoApp.MainWindowHandle();
}
