/*
 * Saves and restores the plugin's setup as a zip archive. Export builds the archive in a hidden
 * temp file and then moves it over the chosen path. The archive holds a settings.json entry built
 * from the live settings, plus whichever of three support files exist: the .rui beside the
 * assembly and the groups and tiles JSON in the storage root. Import requires settings.json,
 * applies and saves it first, then extracts any support files present, overwriting local copies.
 * StoredSettings is the shared JSON shape, with colours stored as ARGB integers.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using Rhino;

namespace RhinoSmartMenu
{
    /// <summary>
    /// Colours are held as Color.ToArgb integers. The trailing optional members default to null, so
    /// a backup whose JSON lacks them deserializes with nulls, and Apply then leaves the matching
    /// current settings unchanged.
    /// </summary>
    internal sealed record StoredSettings(
        ButtonDisplayMode DisplayMode,
        int Background,
        bool ShowBackground,
        bool Borders,
        int BorderColor,
        int BorderThickness,
        int Opacity,
        int CornerRadius,
        int Commands,
        int Favourites,
        int ActiveMenu,
        int InactiveMenus,
        int Text,
        HudDisplayMode HudMode,
        bool GroupNames,
        int? HudText = null,
        bool? HudBackground = null,
        int? HudBackgroundColor = null,
        int? HudBackgroundOpacity = null,
        HudBackgroundLayout? HudBackgroundLayout = null,
        bool? TileTooltips = null,
        bool? Enabled = null,
        SmartMenuMouseBinding? MouseBinding = null,
        string KeyboardShortcut = null,
        bool? TileHighlights = null);

    internal static class SmartMenuBackup
    {
        /// <summary>
        /// Serves both as the zip entry name and as the file name of packaged defaults beside the
        /// assembly.
        /// </summary>
        private const string SettingsEntry = "settings.json";

        /// <summary>
        /// Returns null when the file is missing, when reading or parsing throws, or when the JSON
        /// is the literal null, so callers must handle null.
        /// </summary>
        internal static StoredSettings LoadPackagedDefaults()
        {
            try
            {
                string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string path = Path.Combine(folder, SettingsEntry);
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<StoredSettings>(File.ReadAllText(path))
                    : null;
            }
            catch { return null; }
        }

        public static void Export(IWin32Window owner, SmartMenuSettings settings)
        {
            using var save = new SaveFileDialog
            {
                Title = "Export Smart Menu setup",
                Filter = "Smart Menu backup (*.smartmenu)|*.smartmenu",
                FileName = $"Rhino Smart Menu {DateTime.Now:yyyy-MM-dd}.smartmenu"
            };
            if (save.ShowDialog(owner) != DialogResult.OK)
                return;

            // The temp file sits in the destination's own folder, so the later move stays on one
            // volume and any existing backup is replaced only by a finished archive. For example,
            // C:\x\a.smartmenu gets C:\x\.a.smartmenu.<32 hex digits>.tmp.
            string destination = Path.GetFullPath(save.FileName);
            string temp = Path.Combine(Path.GetDirectoryName(destination),
                $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
            try
            {
                // Called before WriteBackup, so the files packed reflect the state after this
                // call.
                SmartMenuTileStore.MakeStoredIconsPortable();
                WriteBackup(temp, settings);
                // Reached only after WriteBackup returns, by which point the archive has been
                // disposed and fully written. Overwrite is allowed because the dialog already
                // picked this file.
                File.Move(temp, destination, true);
                MessageBox.Show(owner, "The Smart Menu setup was exported successfully.",
                    "Export Smart Menu setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show(owner, "The setup could not be exported.\n\n" + exception.Message,
                    "Export Smart Menu setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Deletes the temp file only if the move did not happen, for example after a write
                // error. Errors here are swallowed so they cannot replace the message already
                // shown.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        private static void WriteBackup(string path, SmartMenuSettings settings)
        {
            // Disposing the archive at the end of this method writes the zip directory, so the
            // file is not a valid zip until the method returns.
            using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
            var stored = FromSettings(settings);
            // The writer is disposed before other entries are added, because Create mode allows
            // only one open entry stream at a time.
            using (var writer = new StreamWriter(archive.CreateEntry(SettingsEntry).Open()))
                writer.Write(JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));

            // Missing support files are skipped by AddFile, so a backup may contain settings.json
            // alone.
            string pluginFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            AddFile(archive, Path.Combine(pluginFolder, "RhinoSmartMenu.rui"), "RhinoSmartMenu.rui");
            AddFile(archive, Path.Combine(SmartMenuStorage.RootFolder, "RhinoSmartMenu.groups.json"), "RhinoSmartMenu.groups.json");
            AddFile(archive, Path.Combine(SmartMenuStorage.RootFolder, "RhinoSmartMenu.tiles.json"), "RhinoSmartMenu.tiles.json");
        }

        /// <summary>
        /// Returns true only if every step succeeds, and false on cancel or any exception. Settings
        /// are saved before files are extracted, so a failure during extraction leaves the new
        /// settings in place with files only partly restored.
        /// </summary>
        public static bool Import(IWin32Window owner, SmartMenuSettings settings)
        {
            using var open = new OpenFileDialog
            {
                Title = "Import Smart Menu setup",
                Filter = "Smart Menu backup (*.smartmenu)|*.smartmenu"
            };
            if (open.ShowDialog(owner) != DialogResult.OK)
                return false;

            try
            {
                using var archive = ZipFile.OpenRead(open.FileName);
                // A missing settings entry aborts before anything local is changed.
                var entry = archive.GetEntry(SettingsEntry) ?? throw new InvalidDataException("The backup has no settings file.");
                StoredSettings restored;
                using (var reader = new StreamReader(entry.Open()))
                    restored = JsonSerializer.Deserialize<StoredSettings>(reader.ReadToEnd()) ?? throw new InvalidDataException("The settings file is invalid.");

                Apply(settings, restored);
                settings.Save();

                string pluginFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                Extract(archive, "RhinoSmartMenu.rui", Path.Combine(pluginFolder, "RhinoSmartMenu.rui"));
                // Only the storage root is created; extraction into the plugin folder relies on
                // that folder already existing.
                Directory.CreateDirectory(SmartMenuStorage.RootFolder);
                Extract(archive, "RhinoSmartMenu.groups.json", Path.Combine(SmartMenuStorage.RootFolder, "RhinoSmartMenu.groups.json"));
                Extract(archive, "RhinoSmartMenu.tiles.json", Path.Combine(SmartMenuStorage.RootFolder, "RhinoSmartMenu.tiles.json"));
                SmartMenuTileStore.MakeStoredIconsPortable();
                // Called last, once the extracted .rui is in place.
                NativeRhinoButtonEditorBridge.RefreshLiveRui();
                MessageBox.Show(owner, "The Smart Menu setup was imported and is ready to use.",
                    "Import Smart Menu setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            catch (Exception exception)
            {
                MessageBox.Show(owner, "The backup could not be imported.\n\n" + exception.Message,
                    "Import Smart Menu setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        private static void AddFile(ZipArchive archive, string path, string entryName)
        {
            // A missing source file is skipped without error.
            if (File.Exists(path))
                archive.CreateEntryFromFile(path, entryName);
        }

        private static void Extract(ZipArchive archive, string entryName, string destination)
        {
            // Entry names are fixed constants, so no path taken from the archive decides where
            // files land. An absent entry leaves the existing local file as it is.
            var entry = archive.GetEntry(entryName);
            if (entry == null) return;
            entry.ExtractToFile(destination, true);
        }

        /// <summary>
        /// Arguments bind to the record by position, so swapping two int colours here would compile
        /// and silently exchange them in the backup.
        /// </summary>
        private static StoredSettings FromSettings(SmartMenuSettings s) => new StoredSettings(
            s.DisplayMode, s.BackgroundColor.ToArgb(), s.ShowBackground, s.ItemBordersEnabled,
            s.ItemBorderColor.ToArgb(), s.ItemBorderThickness, s.OpacityPercent, s.CornerRadius,
            s.CommandTileColor.ToArgb(), s.FavouriteTileColor.ToArgb(), s.ActiveMenuColor.ToArgb(),
            s.InactiveMenuColor.ToArgb(), s.TextColor.ToArgb(), s.HudMode, s.ShowGroupNamesOnHover,
            s.HudTextColor.ToArgb(), s.HudShowBackground, s.HudBackgroundColor.ToArgb(),
            s.HudBackgroundOpacityPercent, s.HudBackgroundLayout, s.ShowTileTooltips, s.Enabled,
            s.MouseBinding, s.KeyboardShortcut, s.TileHighlightsEnabled);

        /// <summary>
        /// Non-nullable members are always assigned, while nullable ones are assigned only when
        /// they carry a value.
        /// </summary>
        internal static void Apply(SmartMenuSettings s, StoredSettings value)
        {
            s.DisplayMode = value.DisplayMode;
            // FromArgb reads back the alpha byte that ToArgb stored, so a half-transparent colour
            // saved with alpha 128 is restored with alpha 128.
            s.BackgroundColor = System.Drawing.Color.FromArgb(value.Background);
            s.ShowBackground = value.ShowBackground;
            s.ItemBordersEnabled = value.Borders;
            s.ItemBorderColor = System.Drawing.Color.FromArgb(value.BorderColor);
            s.ItemBorderThickness = value.BorderThickness;
            s.OpacityPercent = value.Opacity;
            s.CornerRadius = value.CornerRadius;
            s.CommandTileColor = System.Drawing.Color.FromArgb(value.Commands);
            s.FavouriteTileColor = System.Drawing.Color.FromArgb(value.Favourites);
            s.ActiveMenuColor = System.Drawing.Color.FromArgb(value.ActiveMenu);
            s.InactiveMenuColor = System.Drawing.Color.FromArgb(value.InactiveMenus);
            s.TextColor = System.Drawing.Color.FromArgb(value.Text);
            s.HudMode = value.HudMode;
            if (value.HudText.HasValue)
                s.HudTextColor = System.Drawing.Color.FromArgb(value.HudText.Value);
            if (value.HudBackground.HasValue)
                s.HudShowBackground = value.HudBackground.Value;
            if (value.HudBackgroundColor.HasValue)
                s.HudBackgroundColor = System.Drawing.Color.FromArgb(value.HudBackgroundColor.Value);
            if (value.HudBackgroundOpacity.HasValue)
                s.HudBackgroundOpacityPercent = value.HudBackgroundOpacity.Value;
            if (value.HudBackgroundLayout.HasValue)
                s.HudBackgroundLayout = value.HudBackgroundLayout.Value;
            if (value.TileTooltips.HasValue)
                s.ShowTileTooltips = value.TileTooltips.Value;
            if (value.Enabled.HasValue)
                s.Enabled = value.Enabled.Value;
            if (value.MouseBinding.HasValue)
                s.MouseBinding = value.MouseBinding.Value;
            // Only null is skipped; an empty string is not null and so replaces the current
            // shortcut.
            if (value.KeyboardShortcut != null)
                s.KeyboardShortcut = value.KeyboardShortcut;
            if (value.TileHighlights.HasValue)
                s.TileHighlightsEnabled = value.TileHighlights.Value;
            // GroupNames is not nullable, so a backup whose JSON lacks it turns the setting off.
            s.ShowGroupNamesOnHover = value.GroupNames;
        }
    }
}
