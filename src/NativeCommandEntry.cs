/*
 * Immutable record holding one command's label, script, tooltip, icon resource, identifiers and
 * icon quality.
 */
using System;

namespace RhinoSmartMenu;

internal sealed record NativeCommandEntry(string CommandName, string Label, string Script, string Tooltip, string IconResource, Guid NativeMacroId, Guid NativeToolbarItemId, int IconQuality)
{
    /// <summary>
    /// Replaces the record's default all-fields text, so string conversion shows only the label.
    /// </summary>
    public override string ToString() => Label;
}
