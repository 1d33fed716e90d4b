/*
 * Holds the data model for the menu: immutable command records, named pages that each hold an
 * ordered list of commands, and a layout made of those pages plus a separate favourites list.
 * CreatePrototype builds a fixed sample layout. It starts from two arrays of sixteen commands each
 * and reuses them across six pages, in full, reversed or sliced. Every command it makes goes
 * through the Command helper, so only label, macro, icon, group and colour are ever set and the
 * other optional fields stay null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace RhinoSmartMenu;

/// <summary>
/// A positional record, so two commands with the same values compare equal, and a changed copy can
/// be made with a `with` expression instead of mutating one in place.
/// </summary>
internal sealed record SmartCommand(
    string Label,
    string Macro,
    string IconResource,
    string? GroupName = null,
    Color? GroupColor = null,
    string? RightMacro = null,
    Guid? NativeLeftMacroId = null,
    Guid? NativeRightMacroId = null,
    Guid? NativeToolbarItemId = null,
    int? GridSlot = null,
    string? Tooltip = null,
    string? RightTooltip = null);

internal sealed class SmartMenuPage
{
    /// <summary>
    /// AddRange copies the command references into this page's own list, so adding or removing
    /// entries later leaves the source array untouched; a null sequence makes AddRange throw.
    /// </summary>
    public SmartMenuPage(string name, IEnumerable<SmartCommand> commands)
    {
        Name = name;
        Commands.AddRange(commands);
    }

    public string Name { get; set; }
    /// <summary>
    /// Starts null and is set neither by the constructor nor by CreatePrototype.
    /// </summary>
    public Guid? NativeToolbarId { get; set; }
    /// <summary>
    /// Getter-only, so callers can change the contents but cannot swap in another list.
    /// </summary>
    public List<SmartCommand> Commands { get; } = new();
}

internal sealed class SmartMenuLayout
{
    /// <summary>
    /// Insertion order is the page order; CreatePrototype adds CREATE first and VIEW last.
    /// </summary>
    public List<SmartMenuPage> Menus { get; } = new();
    public List<SmartCommand> Favourites { get; } = new();

    /// <summary>
    /// Returns a new layout on each call, so pages built from one call are not shared with another.
    /// </summary>
    public static SmartMenuLayout CreatePrototype()
    {
        Color green = Color.FromArgb(75, 166, 102);
        Color purple = Color.FromArgb(157, 91, 201);
        Color amber = Color.FromArgb(214, 137, 55);
        Color blue = Color.FromArgb(62, 139, 205);

        // Sixteen entries grouped in runs: indices 0–5 are CURVES, 6–11 are SOLIDS and 12–15 are
        // ANNOTATION. The slices taken below depend on these positions.
        var createRows = new[]
        {
            Command("Line", "_Line", "Rhino.UI.Resources.svg.Line.svg", "CURVES", green),
            Command("Polyline", "_Polyline", "Rhino.UI.Resources.svg.Polyline.svg", "CURVES", green),
            Command("Circle", "_Circle", "Rhino.UI.Resources.svg.Circle.svg", "CURVES", green),
            Command("Arc", "_Arc", "Rhino.UI.Resources.svg.Arc.svg", "CURVES", green),
            Command("Rectangle", "_Rectangle", "Rhino.UI.Resources.svg.Rectangle.svg", "CURVES", green),
            Command("Ellipse", "_Ellipse", "Rhino.UI.Resources.svg.Ellipse.svg", "CURVES", green),
            Command("Box", "_Box", "Rhino.UI.Resources.svg.Box.svg", "SOLIDS", purple),
            Command("Sphere", "_Sphere", "Rhino.UI.Resources.svg.Sphere.svg", "SOLIDS", purple),
            Command("Cylinder", "_Cylinder", "Rhino.UI.Resources.svg.Solids_Sidebar_Solid_Creation_Cylinder.svg", "SOLIDS", purple),
            Command("Cone", "_Cone", "Rhino.UI.Resources.svg.Solids_Sidebar_Solid_Creation_Cone.svg", "SOLIDS", purple),
            Command("Extrude", "_ExtrudeCrv", "Rhino.UI.Resources.svg.Extrude.svg", "SOLIDS", purple),
            Command("PlanarSrf", "_PlanarSrf", "Rhino.UI.Resources.svg.Surface_from_planar_curves.svg", "SOLIDS", purple),
            Command("Text", "_Text", "Rhino.UI.Resources.svg.Text.svg", "ANNOTATION", amber),
            Command("Dim", "_Dim", "Rhino.UI.Resources.svg.Dim.svg", "ANNOTATION", amber),
            Command("Leader", "_Leader", "Rhino.UI.Resources.svg.Leader.svg", "ANNOTATION", amber),
            Command("Hatch", "_Hatch", "Rhino.UI.Resources.svg.Hatch.svg", "ANNOTATION", amber),
        };

        // Also sixteen entries: 0–5 are TRANSFORM, 6–11 are CURVE EDIT and 12–15 are SOLID EDIT.
        var editRows = new[]
        {
            Command("Move", "_Move", "Rhino.UI.Resources.svg.Move.svg", "TRANSFORM", blue),
            Command("Copy", "_Copy", "Rhino.UI.Resources.svg.Main1_Transform_Main_Copy.svg", "TRANSFORM", blue),
            Command("Rotate", "_Rotate", "Rhino.UI.Resources.svg.Rotate.svg", "TRANSFORM", blue),
            Command("Scale", "_Scale", "Rhino.UI.Resources.svg.Scale.svg", "TRANSFORM", blue),
            Command("Mirror", "_Mirror", "Rhino.UI.Resources.svg.Mirror.svg", "TRANSFORM", blue),
            Command("Array", "_Array", "Rhino.UI.Resources.svg.Array.svg", "TRANSFORM", blue),

            Command("Trim", "_Trim", "Rhino.UI.Resources.svg.Trim.svg", "CURVE EDIT", green),
            Command("Join", "_Join", "Rhino.UI.Resources.svg.Geometry_Fix_Main1_Join.svg", "CURVE EDIT", green),
            Command("Split", "_Split", "Rhino.UI.Resources.svg.Split.svg", "CURVE EDIT", green),
            Command("Offset", "_Offset", "Rhino.UI.Resources.svg.Offset.svg", "CURVE EDIT", green),
            Command("Fillet", "_Fillet", "Rhino.UI.Resources.svg.Fillet.svg", "CURVE EDIT", green),
            Command("Chamfer", "_Chamfer", "Rhino.UI.Resources.svg.Chamfer.svg", "CURVE EDIT", green),

            Command("BooleanUnion", "_BooleanUnion", "Rhino.UI.Resources.svg.Solid_Boolean_union.svg", "SOLID EDIT", purple),
            Command("BooleanDifference", "_BooleanDifference", "Rhino.UI.Resources.svg.BooleanDifference.svg", "SOLID EDIT", purple),
            Command("Cap", "_Cap", "Rhino.UI.Resources.svg.CapPlanarHoles.svg", "SOLID EDIT", purple),
            Command("Explode", "_Explode", "Rhino.UI.Resources.svg.Geometry_Fix_Main2_Explode.svg", "SOLID EDIT", purple),
        };

        var layout = new SmartMenuLayout();
        layout.Menus.Add(new SmartMenuPage("CREATE", createRows));
        layout.Menus.Add(new SmartMenuPage("EDIT", editRows));
        // Lists createRows from last to first, so Hatch comes first and Line last.
        layout.Menus.Add(new SmartMenuPage("SURFACE", createRows.Reverse().ToArray()));
        // Take(12) gives the TRANSFORM and CURVE EDIT runs of editRows; Take(4) then adds Line,
        // Polyline, Circle and Arc, giving 16 commands.
        layout.Menus.Add(new SmartMenuPage("TRANSFORM", editRows.Take(12).Concat(createRows.Take(4))));
        // Skip(12) leaves Text, Dim, Leader and Hatch; the first twelve edit commands follow,
        // giving 16 in all.
        layout.Menus.Add(new SmartMenuPage("ANNOTATE", createRows.Skip(12).Concat(editRows.Take(12))));
        // editRows from last to first, so Explode comes first and Move last.
        layout.Menus.Add(new SmartMenuPage("VIEW", editRows.Reverse().ToArray()));

        // These are built without a group or colour, so they do not compare equal to the grouped
        // commands that share their labels.
        layout.Favourites.AddRange(new[]
        {
            Command("Line", "_Line", "Rhino.UI.Resources.svg.Line.svg"),
            Command("Circle", "_Circle", "Rhino.UI.Resources.svg.Circle.svg"),
            Command("Move", "_Move", "Rhino.UI.Resources.svg.Move.svg"),
            Command("Rotate", "_Rotate", "Rhino.UI.Resources.svg.Rotate.svg"),
            Command("Trim", "_Trim", "Rhino.UI.Resources.svg.Trim.svg"),
            Command("Join", "_Join", "Rhino.UI.Resources.svg.Geometry_Fix_Main1_Join.svg"),
            Command("Offset", "_Offset", "Rhino.UI.Resources.svg.Offset.svg"),
            Command("Box", "_Box", "Rhino.UI.Resources.svg.Box.svg"),
            Command("Extrude", "_ExtrudeCrv", "Rhino.UI.Resources.svg.Extrude.svg"),
            Command("Mirror", "_Mirror", "Rhino.UI.Resources.svg.Mirror.svg"),
        });

        return layout;
    }

    /// <summary>
    /// Fills only the first five positional parameters; the remaining record fields keep their null
    /// defaults.
    /// </summary>
    internal static SmartCommand Command(string label, string macro, string icon, string? group = null, Color? color = null)
        => new(label, macro, icon, group, color);
}
