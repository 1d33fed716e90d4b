/*
 * Round-trips a smart menu layout through the RUI file the plug-in writes. It checks that pages,
 * groups, grid slots and icons read back, that tiles stay with their page when page names swap,
 * and that icons stored as file paths become self-contained data URIs. SavedLayout builds the
 * shared fixture, and the last test looks icons up by resource name and size.
 */
using System.Drawing;
using Xunit;

namespace RhinoSmartMenu.Tests;

public class LayoutTests
{
    /// <summary>
    /// Forty by twenty, so the 30 by 30 result below shows that a fitted icon comes out square at
    /// the asked size whatever the drawing's proportions.
    /// </summary>
    private const string Svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"40\" height=\"20\"><rect width=\"40\" height=\"20\" fill=\"red\"/></svg>";

    private static SmartMenuLayout SavedLayout(string icon)
    {
        var layout = SmartMenuLayout.CreatePrototype();
        var page = layout.Menus[0];
        // An ungrouped tile beside the grouped ones, with a slot and an icon of its own.
        page.Commands.Add(new SmartCommand("Torus", "_Torus", icon, GridSlot: 29));
        foreach (var menu in layout.Menus)
        {
            // Each page gets a fresh toolbar id, and each tile gets a native identity before
            // anything is saved.
            menu.NativeToolbarId = Guid.NewGuid();
            // A tile keeps a slot it already has and otherwise takes its list position: Torus
            // stays at 29, while the third tile gets slot 2, as the read-back test expects for
            // Circle.
            for (var index = 0; index < menu.Commands.Count; index++)
                menu.Commands[index] = NativeRuiLayoutProvider.EnsureNativeIdentity(menu.Commands[index] with { GridSlot = menu.Commands[index].GridSlot ?? index });
        }
        // Favourite slots start at 8, so the first favourite gets 8 and the second gets 9.
        for (var index = 0; index < layout.Favourites.Count; index++)
            layout.Favourites[index] = NativeRuiLayoutProvider.EnsureNativeIdentity(layout.Favourites[index] with { GridSlot = index + 8 });
        NativeRuiLayoutProvider.Save(layout);
        SmartMenuGroupStore.Save(layout);
        return layout;
    }

    [Fact]
    public void ASavedLayoutReadsBackWithItsGroupsSlotsAndIcons()
    {
        using var host = new TestHost();
        var saved = SavedLayout("Rhino.UI.Resources.svg.Box.svg");

        var read = NativeRuiLayoutProvider.Read(NativeRuiLayoutProvider.SiblingRuiPath()).Layout;
        Assert.Equal(saved.Menus.Select(page => page.Name), read.Menus.Select(page => page.Name));
        var page = read.Menus[0].Commands;
        Assert.Equal(("Circle", "CURVES", Color.FromArgb(75, 166, 102).ToArgb(), 2), (page[2].Label, page[2].GroupName, page[2].GroupColor!.Value.ToArgb(), page[2].GridSlot));
        var torus = page.Single(command => command.Label == "Torus");
        Assert.Equal((null, 29, "Rhino.UI.Resources.svg.Box.svg"), (torus.GroupName, torus.GridSlot, torus.IconResource));
        Assert.Equal(saved.Favourites.Select(command => (command.Label, command.GridSlot)), read.Favourites.Select(command => (command.Label, command.GridSlot)));
    }

    [Fact]
    public void MenusWithSwappedNamesKeepTheirOwnTiles()
    {
        using var host = new TestHost();
        var layout = SavedLayout(string.Empty);
        (layout.Menus[0].Name, layout.Menus[1].Name) = (layout.Menus[1].Name, layout.Menus[0].Name);
        // Only the names were swapped; each page must read back under its new name with its own
        // tile count and first tile.
        NativeRuiLayoutProvider.Save(layout);

        var read = NativeRuiLayoutProvider.Read(NativeRuiLayoutProvider.SiblingRuiPath()).Layout;
        Assert.Equal(layout.Menus.Select(page => (page.Name, page.Commands.Count, page.Commands[0].Label)), read.Menus.Select(page => (page.Name, page.Commands.Count, page.Commands[0].Label)));
    }

    [Fact]
    public void StoredFileIconsBecomeDataUrisThatStillDraw()
    {
        using var host = new TestHost();
        var file = Path.Combine(host.Folder, "icon.svg");
        File.WriteAllText(file, Svg);
        SavedLayout(file);

        SmartMenuTileStore.MakeStoredIconsPortable();
        // The file is deleted before reading, so the icon can only draw if it no longer depends on
        // that file.
        File.Delete(file);
        var icon = NativeRuiLayoutProvider.Read(NativeRuiLayoutProvider.SiblingRuiPath()).Layout.Menus[0].Commands.Single(command => command.Label == "Torus").IconResource;
        Assert.StartsWith("data:image/svg+xml;base64,", icon);
        Assert.Equal(Svg, RhinoIconProvider.GetSvg(icon));
        Assert.Equal(new Size(30, 30), RhinoIconProvider.GetFitted(icon, 30)!.Size);
    }

    [Fact]
    public void IconsResolveFromRhinoUiResourcesAtTheAskedSize()
    {
        Assert.StartsWith("<svg", RhinoIconProvider.GetSvg("Rhino.UI.Resources.svg.Line.svg"));
        Assert.Equal(new Size(20, 20), RhinoIconProvider.Get("Rhino.UI.Resources.svg.Line.svg", 20)!.Size);
        // An unknown resource name and text that is no icon both give null rather than throwing.
        Assert.Null(RhinoIconProvider.Get("Rhino.UI.Resources.svg.NoSuchIcon.svg", 20));
        Assert.Null(RhinoIconProvider.GetFitted("not an icon", 20));
    }
}
