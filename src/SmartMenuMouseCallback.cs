/*
 * Catches mouse presses in Rhino. When the menu is enabled and the button matches the configured
 * binding, the press is cancelled. Without a licence it opens a licensing dialog; otherwise it
 * toggles the menu at the cursor. Both actions run on the UI thread. The cancelled button is
 * remembered so its release is also cancelled, once.
 */
using System.Windows.Forms;
using Rhino;
using Rhino.UI;

namespace RhinoSmartMenu;

internal sealed class SmartMenuMouseCallback : MouseCallback
{
    private MouseButtons _consumedButton;

    /// <summary>
    /// Any binding other than the three listed never matches, so other buttons pass through.
    /// </summary>
    private static bool Matches(MouseButtons button, SmartMenuMouseBinding binding)
        => binding switch
        {
            SmartMenuMouseBinding.Middle => button == MouseButtons.Middle,
            SmartMenuMouseBinding.MouseButton4 => button == MouseButtons.XButton1,
            SmartMenuMouseBinding.MouseButton5 => button == MouseButtons.XButton2,
            _ => false,
        };

    protected override void OnMouseDown(MouseCallbackEventArgs e)
    {
        // Settings are loaded again on every press.
        var settings = SmartMenuSettings.Load();
        if (!settings.Enabled || !Matches(e.Button, settings.MouseBinding))
            return;

        if (!LicensingGate.AllowsUse(out _))
        {
            e.Cancel = true;
            _consumedButton = e.Button;
            RhinoApp.InvokeOnUiThread(() =>
            {
                using var form = new SmartMenuLicensingForm();
                form.ShowDialog(RhinoWindowOwner.Instance);
            });
            return;
        }

        e.Cancel = true;
        _consumedButton = e.Button;
        // Read now, before the deferred call, so the menu opens where the press happened.
        var screenPoint = Cursor.Position;
        RhinoApp.InvokeOnUiThread(() => SmartMenuLauncher.ToggleAt(screenPoint));
    }

    protected override void OnMouseUp(MouseCallbackEventArgs e)
    {
        // Ignores releases of other buttons and releases when nothing was consumed.
        if (e.Button != _consumedButton || _consumedButton == MouseButtons.None)
            return;

        e.Cancel = true;
        _consumedButton = MouseButtons.None;
    }
}
