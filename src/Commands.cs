/*
 * Keeps per-command group names and colours in a JSON file keyed by native toolbar item id, and
 * routes a configured keyboard shortcut to the Smart Menu. On first use, the groups file is seeded
 * from a copy placed beside the assembly. A WinForms message filter watches key messages and
 * passes a matching shortcut to the launcher on Rhino's UI thread. The launcher reloads settings
 * on every call, checks licensing, tries the command-options HUD, and otherwise toggles the menu
 * form. A Rhino command opens the licensing dialog directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;

namespace RhinoSmartMenu
{
    /// <summary>
    /// The colour is kept as an ARGB integer, so it serialises as a plain number.
    /// </summary>
    internal sealed record StoredGroup(string Name, int Argb);

    internal static class SmartMenuGroupStore
    {
        private static string PathName =>
            Path.Combine(SmartMenuStorage.RootFolder, "RhinoSmartMenu.groups.json");

        /// <summary>
        /// The copy happens only when no user file exists yet, so a user's saved groups are never
        /// overwritten. If neither file exists, nothing happens.
        /// </summary>
        private static void SeedIfNeeded()
        {
            if (File.Exists(PathName))
                return;

            string bundled = Path.Combine(
                Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location)!,
                "RhinoSmartMenu.groups.json");

            if (!File.Exists(bundled))
                return;

            // File.Copy does not create missing folders, so the storage folder is created first.
            Directory.CreateDirectory(SmartMenuStorage.RootFolder);
            File.Copy(bundled, PathName);
        }

        /// <summary>
        /// Applies the saved group names and colours to the matching commands of the layout.
        /// </summary>
        public static void Apply(SmartMenuLayout layout)
        {
            // Seeding first lets a fresh install pick up the bundled groups in this same call.
            SeedIfNeeded();

            if (!File.Exists(PathName))
                return;

            // A file containing the JSON literal null deserialises to null, which the next check
            // handles. Malformed JSON throws.
            Dictionary<Guid, StoredGroup>? stored = JsonSerializer.Deserialize<Dictionary<Guid, StoredGroup>>(
                File.ReadAllText(PathName));

            if (stored == null)
                return;

            foreach (SmartMenuPage page in layout.Menus)
            {
                for (int i = 0; i < page.Commands.Count; i++)
                {
                    // Commands with no toolbar item id, or with no stored entry, keep their
                    // current group.
                    if (page.Commands[i].NativeToolbarItemId is Guid itemId
                        && stored.TryGetValue(itemId, out StoredGroup? storedGroup))
                    {
                        // The command entry is immutable, so the list slot is replaced with a
                        // modified copy.
                        page.Commands[i] = page.Commands[i] with
                        {
                            GroupName = storedGroup.Name,
                            GroupColor = Color.FromArgb(storedGroup.Argb),
                        };
                    }
                }
            }
        }

        public static void Save(SmartMenuLayout layout)
        {
            Directory.CreateDirectory(SmartMenuStorage.RootFolder);

            // ToDictionary throws if two commands share a toolbar item id; commands without an id
            // or without a group are not stored.
            Dictionary<Guid, StoredGroup> stored = layout.Menus
                .SelectMany(page => page.Commands)
                .Where(command => command.NativeToolbarItemId != null && command.GroupName != null && command.GroupColor != null)
                .ToDictionary(
                    command => command.NativeToolbarItemId!.Value,
                    command => new StoredGroup(command.GroupName, command.GroupColor!.Value.ToArgb()));

            // The whole file is rewritten, so groups whose ids are no longer in the layout are
            // dropped.
            File.WriteAllText(PathName, JsonSerializer.Serialize(stored, new JsonSerializerOptions
            {
                WriteIndented = true,
            }));
        }
    }

    internal static class SmartMenuLauncher
    {
        public static void ToggleAt(Point screenPoint)
        {
            // Settings are read on every toggle, so a change applies to the next press.
            SmartMenuSettings settings = SmartMenuSettings.Load();

            if (!settings.Enabled)
                return;

            // When use is not allowed, the licensing dialog is shown modally and the menu is not
            // opened.
            if (!LicensingGate.AllowsUse(out _))
            {
                using var activationForm = new SmartMenuLicensingForm();
                activationForm.ShowDialog(RhinoWindowOwner.Instance);
                return;
            }

            if (settings.HudMode != HudDisplayMode.Off)
            {
                // If the HUD shows, it takes the place of the menu for this press.
                if (CommandOptionsHud.TryShow(screenPoint))
                    return;

                // The diagnostic line is written only while a command is running; the menu then
                // opens as the fallback.
                if (Rhino.RhinoApp.InCommand > 0)
                    Rhino.RhinoApp.WriteLine(
                        $"Smart Menu HUD probe: {RhinoCommandOptions.DiagnosticSummary()}");
            }

            SmartMenuForm.ToggleAt(screenPoint);
        }
    }

    internal sealed class SmartMenuShortcutFilter : IMessageFilter, IDisposable
    {
        private const int WmKeyDown = 0x0100;
        private const int WmKeyUp = 0x0101;
        private const int WmSysKeyDown = 0x0104;
        private const int WmSysKeyUp = 0x0105;
        /// <summary>
        /// This flag makes repeated Install or Dispose calls do nothing.
        /// </summary>
        private bool _installed;

        // The shortcut, recorded on press so holding it cannot open the menu twice, cleared on
        // release of its key.
        private Keys _shortcutDown;

        public void Install()
        {
            if (_installed)
                return;

            System.Windows.Forms.Application.AddMessageFilter(this);
            _installed = true;
        }

        public bool PreFilterMessage(ref System.Windows.Forms.Message m)
        {
            // For key messages, WParam holds the virtual key code, which is compared with the key
            // part of the shortcut. Returning false lets Rhino still receive the release.
            if (m.Msg is WmKeyUp or WmSysKeyUp)
            {
                if ((Keys)(int)m.WParam == (_shortcutDown & Keys.KeyCode))
                    _shortcutDown = Keys.None;

                return false;
            }

            if (m.Msg is not (WmKeyDown or WmSysKeyDown))
                return false;

            // The shortcut is ignored while the settings form is open.
            if (System.Windows.Forms.Application.OpenForms.OfType<SmartMenuSettingsForm>().Any())
                return false;

            SmartMenuSettings settings = SmartMenuSettings.Load();

            if (!settings.Enabled || !TryParseShortcut(settings.KeyboardShortcut, out Keys shortcut))
                return false;

            // WParam carries only the key, so the modifiers held now are added. For example, Q
            // with Ctrl held gives Keys.Q | Keys.Control, the same shape a parsed "Ctrl+Q" has.
            Keys pressed = (Keys)(int)m.WParam | Control.ModifierKeys;

            // Exact, not subset-checked: Ctrl+Alt+Q must not also fire for Ctrl+Alt+Shift+Q.
            if ((pressed & Keys.KeyCode) != (shortcut & Keys.KeyCode)
                || (pressed & ~Keys.KeyCode) != (shortcut & ~Keys.KeyCode))
            {
                return false;
            }

            // Auto-repeat key-downs while the shortcut is held are swallowed without toggling
            // again.
            if (_shortcutDown == shortcut)
                return true;

            _shortcutDown = shortcut;

            // The cursor position is read when the toggle runs, not captured here.
            Rhino.RhinoApp.InvokeOnUiThread(
                () => SmartMenuLauncher.ToggleAt(System.Windows.Forms.Cursor.Position));

            return true;
        }

        public void Dispose()
        {
            if (!_installed)
                return;

            System.Windows.Forms.Application.RemoveMessageFilter(this);
            _installed = false;
        }

        /// <summary>False when the text is blank or names no key.</summary>
        public static bool TryParseShortcut(string text, out Keys keys)
        {
            keys = Keys.None;

            if (string.IsNullOrWhiteSpace(text))
                return false;

            try
            {
                // Unknown key names make the converter throw, which the catch turns into false.
                // Text naming only modifiers, such as "Ctrl", parses but has no key code and is
                // rejected.
                keys = (Keys)new KeysConverter().ConvertFromInvariantString(text)!;
                return (keys & Keys.KeyCode) != Keys.None;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The invariant culture is used here, as in parsing, so formatted text parses back to the
        /// same keys.
        /// </summary>
        public static string Format(Keys keys) =>
            new KeysConverter().ConvertToInvariantString(keys) ?? string.Empty;
    }

    [Guid("284f307d-6553-47c3-92fe-7903535a51d9")]
    public sealed class SmartMenuLicenseCommand : Command
    {
        public override string EnglishName => "SmartMenuLicense";

        /// <summary>
        /// Success is returned whatever the user does in the dialog.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            using var form = new SmartMenuLicensingForm();
            form.ShowDialog(RhinoWindowOwner.Instance);
            return Result.Success;
        }
    }
}
