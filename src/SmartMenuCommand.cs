/*
 * Loads the smart-menu settings, shows them in a modal dialog owned by the Rhino window, and
 * closes any open menu and options HUD once the user confirms with the feature disabled.
 */
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;

namespace RhinoSmartMenu;

[System.Runtime.InteropServices.Guid("e0c72630-ff49-45eb-b573-3f77c9f8ee3f")]
public sealed class SmartMenuCommand : Command
{
    public override string EnglishName => "SmartMenu";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        SmartMenuSettings settings = SmartMenuSettings.Load();

        using var dialog = new SmartMenuSettingsForm(settings);
        // Any result other than OK cancels the command and leaves open windows alone.
        if (dialog.ShowDialog(RhinoWindowOwner.Instance) != DialogResult.OK)
        {
            return Result.Cancel;
        }

        // This reads the same object passed to the dialog, so a change made there shows here.
        if (!settings.Enabled)
        {
            SmartMenuForm.CloseCurrent();
            CommandOptionsHud.CloseCurrent();
        }

        return Result.Success;
    }
}
