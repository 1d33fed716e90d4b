/*
 * Holds the smart menu's look, HUD and input preferences as plain mutable properties, and moves
 * them to and from the plug-in's persistent settings store. Load builds a fallback layer from the
 * property initializers, lets SmartMenuBackup overlay packaged defaults when any are found, then
 * reads every stored key against that fallback. Save writes each property back under the same key
 * constants, so Load and Save must keep using the same keys to round-trip. When the plug-in
 * instance or its settings are unavailable, Load yields only the fallback values and Save writes
 * nothing.
 */
using System;
using System.Drawing;

namespace RhinoSmartMenu
{
    internal sealed class SmartMenuSettings
    {
        /// <summary>
        /// These strings are the stored names of the values; renaming one makes Load miss the
        /// existing entry and fall back to the default, leaving the old entry unused.
        /// </summary>
        private const string DisplayModeKey = "ButtonDisplayMode";
        private const string BackgroundColorKey = "BackgroundColor";
        private const string ShowBackgroundKey = "ShowBackground";
        private const string BorderEnabledKey = "ItemBordersEnabled";
        private const string BorderColorKey = "ItemBorderColor";
        private const string BorderThicknessKey = "ItemBorderThickness";
        private const string OpacityKey = "MenuOpacity";
        private const string CornerRadiusKey = "CornerRadius";
        private const string CommandTileColorKey = "CommandTileColor";
        private const string FavouriteTileColorKey = "FavouriteTileColor";
        private const string ActiveMenuColorKey = "ActiveMenuColor";
        private const string InactiveMenuColorKey = "InactiveMenuColor";
        private const string TextColorKey = "TextColor";
        private const string HudModeKey = "HudDisplayMode";
        private const string HudTextColorKey = "HudTextColor";
        private const string HudShowBackgroundKey = "HudShowBackground";
        private const string HudBackgroundColorKey = "HudBackgroundColor";
        private const string HudBackgroundOpacityKey = "HudBackgroundOpacity";
        private const string HudBackgroundLayoutKey = "HudBackgroundLayout";
        private const string GroupNameHoverKey = "ShowGroupNamesOnHover";
        private const string TooltipsEnabledKey = "ShowTileTooltips";
        private const string EnabledKey = "SmartMenuEnabled";
        private const string MouseBindingKey = "SmartMenuMouseBinding";
        private const string KeyboardShortcutKey = "SmartMenuKeyboardShortcut";
        private const string TileHighlightsEnabledKey = "TileHighlightsEnabled";
        private const string LastMenuToolbarIdKey = "LastMenuToolbarId";

        /// <summary>
        /// The initializers are the bottom layer of defaults in Load, before packaged defaults are
        /// applied on top.
        /// </summary>
        public ButtonDisplayMode DisplayMode { get; set; } = ButtonDisplayMode.TextAndIcon;
        public Color BackgroundColor { get; set; } = Color.FromArgb(30, 33, 37);
        /// <summary>
        /// ShowBackground starts false, and HudBackgroundLayout below starts at the enum's zero
        /// value, since neither has an initializer.
        /// </summary>
        public bool ShowBackground { get; set; }
        public bool ItemBordersEnabled { get; set; }
        public Color ItemBorderColor { get; set; } = Color.FromArgb(125, 135, 145);
        public int ItemBorderThickness { get; set; } = 1;
        /// <summary>
        /// The setters do not range-check; Load clamps this to 35–100, so an out-of-range value set
        /// in code is saved as is and only corrected on the next Load.
        /// </summary>
        public int OpacityPercent { get; set; } = 96;
        public int CornerRadius { get; set; } = 8;
        public Color CommandTileColor { get; set; } = Color.FromArgb(75, 166, 102);
        public Color FavouriteTileColor { get; set; } = Color.FromArgb(88, 92, 97);
        public Color ActiveMenuColor { get; set; } = Color.FromArgb(23, 209, 217);
        public Color InactiveMenuColor { get; set; } = Color.FromArgb(92, 96, 101);
        public Color TextColor { get; set; } = Color.FromArgb(239, 242, 245);
        public HudDisplayMode HudMode { get; set; } = HudDisplayMode.MiddleMouse;
        public Color HudTextColor { get; set; } = Color.FromArgb(239, 242, 245);
        public bool HudShowBackground { get; set; } = true;
        public Color HudBackgroundColor { get; set; } = Color.FromArgb(30, 33, 37);
        public int HudBackgroundOpacityPercent { get; set; } = 90;
        public HudBackgroundLayout HudBackgroundLayout { get; set; }
        public bool ShowGroupNamesOnHover { get; set; } = true;
        public bool ShowTileTooltips { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public SmartMenuMouseBinding MouseBinding { get; set; } = SmartMenuMouseBinding.Middle;
        public string KeyboardShortcut { get; set; } = "Ctrl+Shift+Space";
        public bool TileHighlightsEnabled { get; set; } = true;
        /// <summary>
        /// Null means no toolbar is remembered; it is stored as an empty string.
        /// </summary>
        public Guid? LastMenuToolbarId { get; set; }

        /// <summary>
        /// Returns a new instance built from stored values, with fallbacks for missing keys and a
        /// missing settings store.
        /// </summary>
        public static SmartMenuSettings Load()
        {
            // When this is null, every settings?. call below yields null and the ?? picks the
            // matching fallback, so the result equals the fallback layer.
            var settings = RhinoSmartMenuPlugIn.Instance?.Settings;
            // A throwaway instance whose property values serve as the fallback for each key read
            // below.
            var defaults = new SmartMenuSettings();
            // If packaged defaults exist, Apply is handed this fallback instance, so whatever it
            // writes there becomes the value used for keys missing from the store.
            var packaged = SmartMenuBackup.LoadPackagedDefaults();
            if (packaged != null)
            {
                SmartMenuBackup.Apply(defaults, packaged);
            }
            // Integer values are passed through Math.Clamp after reading: a stored thickness of 12
            // becomes 8, an opacity of 20 becomes 35, a corner radius of -3 becomes 0, and a HUD
            // opacity of 150 becomes 100. LastMenuToolbarId does not use the fallback layer: its
            // fallback is an empty string, which Guid.TryParse rejects, as it does the null
            // produced when the store is missing, so the result is null unless a valid GUID was
            // saved.
            return new SmartMenuSettings
            {
                DisplayMode = settings?.GetEnumValue(DisplayModeKey, defaults.DisplayMode) ?? defaults.DisplayMode,
                BackgroundColor = settings?.GetColor(BackgroundColorKey, defaults.BackgroundColor) ?? defaults.BackgroundColor,
                ShowBackground = settings?.GetBool(ShowBackgroundKey, defaults.ShowBackground) ?? defaults.ShowBackground,
                ItemBordersEnabled = settings?.GetBool(BorderEnabledKey, defaults.ItemBordersEnabled) ?? defaults.ItemBordersEnabled,
                ItemBorderColor = settings?.GetColor(BorderColorKey, defaults.ItemBorderColor) ?? defaults.ItemBorderColor,
                ItemBorderThickness = Math.Clamp(settings?.GetInteger(BorderThicknessKey, defaults.ItemBorderThickness) ?? defaults.ItemBorderThickness, 1, 8),
                OpacityPercent = Math.Clamp(settings?.GetInteger(OpacityKey, defaults.OpacityPercent) ?? defaults.OpacityPercent, 35, 100),
                CornerRadius = Math.Clamp(settings?.GetInteger(CornerRadiusKey, defaults.CornerRadius) ?? defaults.CornerRadius, 0, 24),
                CommandTileColor = settings?.GetColor(CommandTileColorKey, defaults.CommandTileColor) ?? defaults.CommandTileColor,
                FavouriteTileColor = settings?.GetColor(FavouriteTileColorKey, defaults.FavouriteTileColor) ?? defaults.FavouriteTileColor,
                ActiveMenuColor = settings?.GetColor(ActiveMenuColorKey, defaults.ActiveMenuColor) ?? defaults.ActiveMenuColor,
                InactiveMenuColor = settings?.GetColor(InactiveMenuColorKey, defaults.InactiveMenuColor) ?? defaults.InactiveMenuColor,
                TextColor = settings?.GetColor(TextColorKey, defaults.TextColor) ?? defaults.TextColor,
                HudMode = settings?.GetEnumValue(HudModeKey, defaults.HudMode) ?? defaults.HudMode,
                HudTextColor = settings?.GetColor(HudTextColorKey, defaults.HudTextColor) ?? defaults.HudTextColor,
                HudShowBackground = settings?.GetBool(HudShowBackgroundKey, defaults.HudShowBackground) ?? defaults.HudShowBackground,
                HudBackgroundColor = settings?.GetColor(HudBackgroundColorKey, defaults.HudBackgroundColor) ?? defaults.HudBackgroundColor,
                HudBackgroundOpacityPercent = Math.Clamp(settings?.GetInteger(HudBackgroundOpacityKey, defaults.HudBackgroundOpacityPercent) ?? defaults.HudBackgroundOpacityPercent, 0, 100),
                HudBackgroundLayout = settings?.GetEnumValue(HudBackgroundLayoutKey, defaults.HudBackgroundLayout) ?? defaults.HudBackgroundLayout,
                ShowGroupNamesOnHover = settings?.GetBool(GroupNameHoverKey, defaults.ShowGroupNamesOnHover) ?? defaults.ShowGroupNamesOnHover,
                ShowTileTooltips = settings?.GetBool(TooltipsEnabledKey, defaults.ShowTileTooltips) ?? defaults.ShowTileTooltips,
                Enabled = settings?.GetBool(EnabledKey, defaults.Enabled) ?? defaults.Enabled,
                MouseBinding = settings?.GetEnumValue(MouseBindingKey, defaults.MouseBinding) ?? defaults.MouseBinding,
                KeyboardShortcut = settings?.GetString(KeyboardShortcutKey, defaults.KeyboardShortcut) ?? defaults.KeyboardShortcut,
                TileHighlightsEnabled = settings?.GetBool(TileHighlightsEnabledKey, defaults.TileHighlightsEnabled) ?? defaults.TileHighlightsEnabled,
                LastMenuToolbarId = Guid.TryParse(settings?.GetString(LastMenuToolbarIdKey, string.Empty), out var toolbarId) ? toolbarId : null
            };
        }

        /// <summary>
        /// Writes every property to the plug-in's settings store under the same keys Load reads.
        /// </summary>
        public void Save()
        {
            var settings = RhinoSmartMenuPlugIn.Instance?.Settings;
            // Without a settings store there is nowhere to write, so the values are dropped
            // without an error.
            if (settings == null)
            {
                return;
            }
            // Values are written exactly as held, with none of the clamping Load applies.
            settings.SetEnumValue(DisplayModeKey, DisplayMode);
            settings.SetColor(BackgroundColorKey, BackgroundColor);
            settings.SetBool(ShowBackgroundKey, ShowBackground);
            settings.SetBool(BorderEnabledKey, ItemBordersEnabled);
            settings.SetColor(BorderColorKey, ItemBorderColor);
            settings.SetInteger(BorderThicknessKey, ItemBorderThickness);
            settings.SetInteger(OpacityKey, OpacityPercent);
            settings.SetInteger(CornerRadiusKey, CornerRadius);
            settings.SetColor(CommandTileColorKey, CommandTileColor);
            settings.SetColor(FavouriteTileColorKey, FavouriteTileColor);
            settings.SetColor(ActiveMenuColorKey, ActiveMenuColor);
            settings.SetColor(InactiveMenuColorKey, InactiveMenuColor);
            settings.SetColor(TextColorKey, TextColor);
            settings.SetEnumValue(HudModeKey, HudMode);
            settings.SetColor(HudTextColorKey, HudTextColor);
            settings.SetBool(HudShowBackgroundKey, HudShowBackground);
            settings.SetColor(HudBackgroundColorKey, HudBackgroundColor);
            settings.SetInteger(HudBackgroundOpacityKey, HudBackgroundOpacityPercent);
            settings.SetEnumValue(HudBackgroundLayoutKey, HudBackgroundLayout);
            settings.SetBool(GroupNameHoverKey, ShowGroupNamesOnHover);
            settings.SetBool(TooltipsEnabledKey, ShowTileTooltips);
            settings.SetBool(EnabledKey, Enabled);
            settings.SetEnumValue(MouseBindingKey, MouseBinding);
            settings.SetString(KeyboardShortcutKey, KeyboardShortcut);
            settings.SetBool(TileHighlightsEnabledKey, TileHighlightsEnabled);
            // The "D" format writes the GUID as 32 hex digits with hyphens, which Guid.TryParse in
            // Load accepts; a null id writes an empty string, which Load reads back as null.
            settings.SetString(LastMenuToolbarIdKey, LastMenuToolbarId?.ToString("D") ?? string.Empty);
        }
    }
}
