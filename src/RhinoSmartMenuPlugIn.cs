using Rhino.PlugIns;

namespace RhinoSmartMenu;

/// <summary>
/// Created by Rhino at startup; OnLoad starts the mouse button, the keyboard shortcut and the
/// automatic licence validation, and OnShutdown stops them.
/// </summary>
[System.Runtime.InteropServices.Guid("8d1b7c0e-5a43-4f6e-9b2d-3c7a1e9f4b60")]
public sealed class RhinoSmartMenuPlugIn : PlugIn
{
    private SmartMenuMouseCallback? _mouseCallback;
    private SmartMenuShortcutFilter? _shortcutFilter;

    public RhinoSmartMenuPlugIn() => Instance = this;

    public static RhinoSmartMenuPlugIn? Instance { get; private set; }

    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        _mouseCallback = new SmartMenuMouseCallback { Enabled = true };
        _shortcutFilter = new SmartMenuShortcutFilter();
        _shortcutFilter.Install();
        LicensingService.Instance.StartAutomaticValidation();
        return LoadReturnCode.Success;
    }

    protected override void OnShutdown()
    {
        if (_mouseCallback is not null) _mouseCallback.Enabled = false;
        _shortcutFilter?.Dispose();
        LicensingService.Instance.StopAutomaticValidation();
    }
}

internal static class SmartMenuStorage
{
    /// <summary>
    /// The per-user folder of the licence, group and tile files, computed on each read.
    /// </summary>
    public static string RootFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoSmartMenu");
}
