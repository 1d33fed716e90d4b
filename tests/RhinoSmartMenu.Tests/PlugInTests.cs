/*
 * Checks the plug-in in the host from end to end. Once the plug-in is loaded with a trial, the
 * middle mouse button opens the smart menu, and after shutdown it no longer does. Without a trial,
 * the licensing window opens instead. The other tests cover toggling the menu, clicking tiles,
 * clamping of loaded settings and parsing of shortcut text, and AllControls flattens a control
 * tree for them to search.
 */
using System.Drawing;
using System.Windows.Forms;
using Rhino.PlugIns;
using Rhino.UI;
using Xunit;

namespace RhinoSmartMenu.Tests;

public class PlugInTests
{
    [Fact]
    public void LoadedPlugInOpensTheMenuOnAMiddleClickAndShutdownStopsIt()
    {
        using var host = new TestHost();
        LicensingService.Instance.StartTrial();
        PlugIn plugIn = host.PlugIn;
        var error = string.Empty;
        Assert.Equal(LoadReturnCode.Success, plugIn.OnLoad(ref error));

        // Press and release of the middle button are both consumed, while a left press is left to
        // the host.
        Assert.True(MouseCallback.Dispatch(MouseButtons.Middle, true));
        Assert.True(MouseCallback.Dispatch(MouseButtons.Middle, false));
        Assert.False(MouseCallback.Dispatch(MouseButtons.Left, true));
        Assert.Contains(Application.OpenForms.OfType<SmartMenuForm>(), form => form.Visible);

        plugIn.OnShutdown();
        // The menu left open is closed here by hand.
        SmartMenuForm.CloseCurrent();
        Assert.False(MouseCallback.Dispatch(MouseButtons.Middle, true));
    }

    [Fact]
    public void WithoutATrialTheMiddleClickOpensTheLicensingWindowInsteadOfTheMenu()
    {
        using var host = new TestHost();
        // Enabled by hand because no plug-in is loaded here, and disabled in finally because
        // enabled callbacks are held in a static list shared by every test.
        var callback = new SmartMenuMouseCallback { Enabled = true };
        try
        {
            var consumed = false;
            var licensing = TestHost.CloseDialog<SmartMenuLicensingForm>(() => consumed = MouseCallback.Dispatch(MouseButtons.Middle, true));
            Assert.True(consumed);
            Assert.NotNull(licensing);
            Assert.Empty(Application.OpenForms.OfType<SmartMenuForm>());
        }
        finally { callback.Enabled = false; }
    }

    [Fact]
    public void TheMenuTogglesAndAClickedTileRunsItsMacroAndClosesTheMenu()
    {
        using var host = new TestHost();
        LicensingService.Instance.StartTrial();
        SmartMenuLauncher.ToggleAt(new Point(400, 400));
        var menu = Application.OpenForms.OfType<SmartMenuForm>().Single();
        // A second toggle closes and disposes the menu rather than opening another.
        SmartMenuLauncher.ToggleAt(new Point(400, 400));
        Assert.True(menu.IsDisposed);

        SmartMenuLauncher.ToggleAt(new Point(400, 400));
        menu = Application.OpenForms.OfType<SmartMenuForm>().Single();
        var line = AllControls(menu).OfType<ClippedCommandButton>().First(button => button.AccessibleName == "Line");
        line.PerformClick();
        Assert.True(menu.IsDisposed);
        Assert.Contains("Command: Line", host.History);
    }

    [Fact]
    public void SettingsAreSavedThroughThePlugInAndClampedWhenLoaded()
    {
        using var host = new TestHost();
        var settings = SmartMenuSettings.Load();
        var toolbar = Guid.NewGuid();
        // Each of these is out of range, and loading clamps them: opacity 10 to 35, border 12 to
        // 8, corner radius 30 to 24 and background opacity -5 to 0.
        settings.OpacityPercent = 10; settings.ItemBorderThickness = 12; settings.CornerRadius = 30; settings.HudBackgroundOpacityPercent = -5;
        settings.DisplayMode = ButtonDisplayMode.IconOnly; settings.KeyboardShortcut = "Ctrl+Alt+M"; settings.LastMenuToolbarId = toolbar;
        settings.Save();

        new RhinoSmartMenuPlugIn();
        var loaded = SmartMenuSettings.Load();
        Assert.Equal((35, 8, 24, 0), (loaded.OpacityPercent, loaded.ItemBorderThickness, loaded.CornerRadius, loaded.HudBackgroundOpacityPercent));
        Assert.Equal((ButtonDisplayMode.IconOnly, "Ctrl+Alt+M", (Guid?)toolbar), (loaded.DisplayMode, loaded.KeyboardShortcut, loaded.LastMenuToolbarId));
    }

    [Theory]
    [InlineData("Ctrl+Shift+Space", true)]
    [InlineData("Ctrl", false)]
    [InlineData(" ", false)]
    public void ShortcutTextIsParsedOnlyWhenItNamesAKey(string text, bool valid)
    {
        // A modifier alone or blank text names no key and is rejected; "Ctrl+Shift+Space" maps to
        // Control, Shift and Space.
        Assert.Equal(valid, SmartMenuShortcutFilter.TryParseShortcut(text, out var keys));
        if (valid) Assert.Equal(Keys.Control | Keys.Shift | Keys.Space, keys);
    }

    /// <summary>
    /// Depth-first, with each child listed before its own descendants.
    /// </summary>
    internal static IEnumerable<Control> AllControls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => AllControls(child).Prepend(child));
}
