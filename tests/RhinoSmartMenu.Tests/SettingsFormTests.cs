/*
 * Tests that the settings form writes edited values back and saves them only when accepted, and
 * that applying a backup keeps current values for optional fields it lacks. The first test runs
 * Cancel and then OK on the same settings object, then loads the settings again to check what was
 * saved.
 */
using System.Windows.Forms;
using Xunit;

namespace RhinoSmartMenu.Tests;

public class SettingsFormTests
{
    /// <summary>
    /// Controls are looked up by the settings property names, and Find requires exactly one match
    /// in the form.
    /// </summary>
    private static void Change(SmartMenuSettingsForm form)
    {
        TestHost.Find<ComboBox>(form, nameof(SmartMenuSettings.DisplayMode)).SelectedItem = ButtonDisplayMode.IconOnly;
        TestHost.Find<NumericUpDown>(form, nameof(SmartMenuSettings.CornerRadius)).Value = 3;
        TestHost.Find<TextBox>(form, nameof(SmartMenuSettings.KeyboardShortcut)).Text = "Ctrl+Alt+M";
    }

    [Fact]
    public void OkWritesTheValuesBackAndSavesThemWhileCancelLeavesTheSettingsAlone()
    {
        using var host = new TestHost();
        var settings = SmartMenuSettings.Load();
        using (var form = new SmartMenuSettingsForm(settings))
        {
            form.Show(); Change(form); ((Button)form.CancelButton).PerformClick();
        }
        // Cancel must leave the values that Load returned in the fresh test folder.
        Assert.Equal((ButtonDisplayMode.TextAndIcon, 8, "Ctrl+Shift+Space"), (settings.DisplayMode, settings.CornerRadius, settings.KeyboardShortcut));

        using (var form = new SmartMenuSettingsForm(settings))
        {
            form.Show(); Change(form); ((Button)form.AcceptButton).PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }
        // Loading again reads from the test's own config folder, so matching values here show that
        // OK saved them.
        var saved = SmartMenuSettings.Load();
        Assert.Equal((ButtonDisplayMode.IconOnly, 3, "Ctrl+Alt+M"), (settings.DisplayMode, settings.CornerRadius, settings.KeyboardShortcut));
        Assert.Equal((ButtonDisplayMode.IconOnly, 3, "Ctrl+Alt+M"), (saved.DisplayMode, saved.CornerRadius, saved.KeyboardShortcut));
    }

    [Fact]
    public void ABackupKeepsCurrentValuesForOptionalFieldsItLacks()
    {
        var settings = new SmartMenuSettings { HudMode = HudDisplayMode.MiddleMouse, KeyboardShortcut = "Ctrl+Q", Enabled = false, ShowTileTooltips = false };
        var older = new StoredSettings(ButtonDisplayMode.TextOnly, 1, true, true, 2, 3, 50, 4, 5, 6, 7, 8, 9, HudDisplayMode.Off, false);
        SmartMenuBackup.Apply(settings, older);
        Assert.Equal((ButtonDisplayMode.TextOnly, HudDisplayMode.Off, "Ctrl+Q", false, false), (settings.DisplayMode, settings.HudMode, settings.KeyboardShortcut, settings.Enabled, settings.ShowTileTooltips));

        // Once the backup carries these fields, it overrides the current values.
        SmartMenuBackup.Apply(settings, older with { KeyboardShortcut = "Ctrl+Alt+M", Enabled = true, TileTooltips = true });
        Assert.Equal(("Ctrl+Alt+M", true, true), (settings.KeyboardShortcut, settings.Enabled, settings.ShowTileTooltips));
    }
}
