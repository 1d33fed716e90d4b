using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Rhino;
using Rhino.UI.Internal.TabPanels;
using Xunit;

namespace RhinoSmartMenu.Tests;

public class MenuTests
{
    private static SmartMenuForm OpenMenu()
    {
        LicensingService.Instance.StartTrial();
        SmartMenuLauncher.ToggleAt(new Point(400, 400));
        return Application.OpenForms.OfType<SmartMenuForm>().Single();
    }

    private static ClippedCommandButton Button(Control menu, string name) =>
        PlugInTests.AllControls(menu).OfType<ClippedCommandButton>().First(button => button.AccessibleName == name);

    private static void Raise(Control control, string method, EventArgs args) =>
        typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, [args]);

    [Fact]
    public void TheDownKeySlidesToTheNextPageAndHoverShowsTheGroupName()
    {
        using var host = new TestHost();
        var menu = OpenMenu();
        Raise(Button(menu, "Scale"), "OnMouseEnter", EventArgs.Empty);
        Assert.Equal("TRANSFORM", Application.OpenForms.OfType<GroupNamePopup>().Single().Text);

        Raise(menu, "OnKeyDown", new KeyEventArgs(Keys.Down));
        var surface = PlugInTests.AllControls(menu).OfType<ClippedCommandButton>().Single(button => button.Text == "SURFACE");
        var settings = SmartMenuSettings.Load();
        for (var wait = DateTime.Now.AddSeconds(3); surface.BackColor != settings.ActiveMenuColor && DateTime.Now < wait;) Application.DoEvents();
        Assert.Equal(settings.ActiveMenuColor, surface.BackColor);
        Assert.NotNull(SmartMenuSettings.Load().LastMenuToolbarId);
        Assert.Empty(Application.OpenForms.OfType<GroupNamePopup>());
    }

    [Fact]
    public void AMenuAddedInEditModeIsSavedToTheRui()
    {
        using var host = new TestHost();
        var menu = OpenMenu();
        Button(menu, "Edit Smart Menu").PerformClick();
        var add = PlugInTests.AllControls(menu).OfType<ClippedCommandButton>().Single(button => button.Text == "+ ADD Menu");
        TestHost.CloseDialog<Form>(add.PerformClick, prompt => ((Button)prompt.AcceptButton).PerformClick());

        var saved = NativeRuiLayoutProvider.Read(NativeRuiLayoutProvider.SiblingRuiPath()).Layout;
        Assert.Equal(["CREATE", "EDIT", "SURFACE", "TRANSFORM", "ANNOTATE", "VIEW", "MENU 7"], saved.Menus.Select(page => page.Name));
        Assert.Equal(10, saved.Favourites.Count);
    }

    [Fact]
    public void TheButtonEditorChangesASavedTilesLabelAndMacro()
    {
        using var host = new TestHost();
        var layout = SmartMenuLayout.CreatePrototype();
        layout.Menus[0].NativeToolbarId = Guid.NewGuid();
        layout.Menus[0].Commands[0] = NativeRuiLayoutProvider.EnsureNativeIdentity(layout.Menus[0].Commands[0]);
        NativeRuiLayoutProvider.Save(layout);
        RhinoApp.ToolbarFiles.Open(NativeRuiLayoutProvider.SiblingRuiPath());
        foreach (var controller in ToolBarFileController.AllFileControllers()) controller.UpdateSourceFile();

        var edited = layout.Menus[0].Commands[0];
        var error = string.Empty;
        var success = false;
        TestHost.CloseDialog<Form>(() => success = NativeRhinoButtonEditorBridge.TryEdit("Smart Menu - CREATE", layout.Menus[0].NativeToolbarId, layout.Menus[0].Commands[0], out edited, out error), editor =>
        {
            TestHost.Find<TextBox>(editor, "Button text").Text = "Ring";
            TestHost.Find<TextBox>(editor, "Left command").Text = "! _Circle _Vertical";
            ((Button)editor.AcceptButton).PerformClick();
        });
        Assert.True(success, error);
        Assert.Equal(("Ring", "! _Circle _Vertical"), (edited.Label, edited.Macro));
    }

    [Fact]
    public void TheLayoutEditorAddsAFavouriteAsACopyOfItsOwn()
    {
        var layout = SmartMenuLayout.CreatePrototype();
        layout.Menus[0].Commands[0] = NativeRuiLayoutProvider.EnsureNativeIdentity(layout.Menus[0].Commands[0]);
        using var editor = new LayoutEditorForm(layout, 0);
        editor.Show();
        PlugInTests.AllControls(editor).OfType<ListBox>().Last().SelectedIndex = 0;
        PlugInTests.AllControls(editor).OfType<Button>().Single(button => button.Text == "Add to favourites").PerformClick();

        var favourite = layout.Favourites.Last();
        Assert.Equal(("Line", null, null), (favourite.Label, favourite.GroupName, favourite.NativeToolbarItemId));
        Assert.Equal(layout.Menus[0].Commands[0].NativeLeftMacroId, favourite.NativeLeftMacroId);
    }
}
