// Stand-in for RhinoCommon's Rhino.PlugIns: the host creates the plug-in and calls OnLoad and OnShutdown.
namespace Rhino.PlugIns;

public enum LoadReturnCode { ErrorNoDialog = -1, ErrorShowDialog = 0, Success = 1 }

public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2 }

public abstract class PlugIn
{
    private PersistentSettings? _settings;

    /// <summary>Kept in ApplicationData/RhinoStandIn/Plug-ins/ASSEMBLY/settings.xml.</summary>
    public PersistentSettings Settings => _settings ??= new PersistentSettings(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoStandIn", "Plug-ins",
        GetType().Assembly.GetName().Name, "settings.xml"));

    public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

    protected internal virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

    protected internal virtual void OnShutdown() { }
}
