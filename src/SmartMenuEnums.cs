namespace RhinoSmartMenu;

internal enum ButtonDisplayMode { TextAndIcon, IconOnly, TextOnly }

internal enum HudDisplayMode { Off, MiddleMouse }

/// <summary>
/// Panel puts one background behind the whole HUD; PerOption puts one behind each option.
/// </summary>
internal enum HudBackgroundLayout { Panel, PerOption }

internal enum SmartMenuMouseBinding { Middle, MouseButton4, MouseButton5 }

internal enum LicenseStatusKind { NotStarted, TrialActive, TrialExpired, Activated, Expired, OfflineGraceExpired, Error }
