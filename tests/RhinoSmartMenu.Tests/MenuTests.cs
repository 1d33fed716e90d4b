/*
 * Drives the open smart menu as a user would, calling Control's protected input methods through
 * reflection and reading private fields of SmartMenuForm, then checks what was saved to the
 * plug-in's RUI file. OpenMenu starts a trial and returns the one menu form, and Button finds a
 * tile anywhere in its control tree by accessible name. The last two tests cover the button editor
 * dialog and the layout editor.
 */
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
        // Without a trial, a middle click opens the licensing window instead, as a plug-in test
        // shows.
        LicensingService.Instance.StartTrial();
        SmartMenuLauncher.ToggleAt(new Point(400, 400));
        return Application.OpenForms.OfType<SmartMenuForm>().Single();
    }

    private static ClippedCommandButton Button(Control menu, string name) =>
        PlugInTests.AllControls(menu).OfType<ClippedCommandButton>().First(button => button.AccessibleName == name);

    /// <summary>
    /// Invokes a non-public Control method such as OnKeyDown by name, so the control's handlers run
    /// as they would for real input.
    /// </summary>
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
        // Pumps messages for at most three seconds and stops as soon as SURFACE takes the active
        // colour; the assertion after it fails if that never happens.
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
        // Accepting the name prompt unchanged gives the seventh menu the name MENU 7.
        TestHost.CloseDialog<Form>(add.PerformClick, prompt => ((Button)prompt.AcceptButton).PerformClick());

        var saved = NativeRuiLayoutProvider.Read(NativeRuiLayoutProvider.SiblingRuiPath()).Layout;
        Assert.Equal(["CREATE", "EDIT", "SURFACE", "TRANSFORM", "ANNOTATE", "VIEW", "MENU 7"], saved.Menus.Select(page => page.Name));
        Assert.Equal(10, saved.Favourites.Count);
    }

    [Fact]
    public void SelectedTilesDraggedOntoAnotherMenusTabAllMoveThere()
    {
        using var host = new TestHost();
        var menu = OpenMenu();
        // A rebuild releases the controls it replaced.
        var edit = Button(menu, "Edit Smart Menu");
        edit.PerformClick();
        Application.DoEvents();
        Assert.True(edit.IsDisposed);
        // A dismissed context menu of another tab leaves the shown menu current.
        var create = PlugInTests.AllControls(menu).OfType<ClippedCommandButton>().Single(button => button.Text == "CREATE");
        // A right click on the CREATE tab opens its context menu, which has no name, so it is
        // found by the empty string and closed as a dismissal.
        Raise(create, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
        ((ToolStripDropDown)ToolStripManager.FindToolStrip(string.Empty)).Close();
        Application.DoEvents();

        Drag(create);
        var saved = NativeRuiLayoutProvider.Read(NativeRuiLayoutProvider.SiblingRuiPath()).Layout;
        // Both selected tiles land after the first 16 tiles of the first page, and the second page
        // no longer holds them.
        Assert.Equal(["Copy", "Scale"], saved.Menus[0].Commands.Skip(16).Select(command => command.Label));
        Assert.DoesNotContain(saved.Menus[1].Commands, command => command.Label is "Copy" or "Scale");

        // The moved tiles are now shown in CREATE; dropped on a favourite, both are copied there.
        Drag(Button(menu, "Line"));
        saved = NativeRuiLayoutProvider.Read(NativeRuiLayoutProvider.SiblingRuiPath()).Layout;
        // Dropping on a favourite copies the tiles: the two are appended after the ten favourites.
        Assert.Equal(["Copy", "Scale"], saved.Favourites.Skip(10).Select(command => command.Label));

        void Drag(Control target)
        {
            // Selects Scale and Copy by adding their commands to the form's private selection set;
            // a left press on Copy then makes the form create its pending drag.
            var selection = (HashSet<SmartCommand>)typeof(SmartMenuForm).GetField("_selectedCommands", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(menu)!;
            selection.UnionWith([(SmartCommand)Button(menu, "Scale").Tag, (SmartCommand)Button(menu, "Copy").Tag]);
            Raise(Button(menu, "Copy"), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            var payload = typeof(SmartMenuForm).GetField("_pendingDrag", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(menu)!;
            var data = new DataObject();
            // DataObject keys the payload by its type's full name, and the drop handler is then
            // raised with this data directly.
            data.SetData(payload.GetType(), payload);
            Raise(target, "OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.Move));
        }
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
        // edited, error and success start with values because they are only assigned inside the
        // lambda, which the compiler cannot prove has run by the assertions.
        var error = string.Empty;
        var success = false;
        // TryEdit opens the button editor as a dialog, and the callback fills its fields and
        // accepts it while it is open.
        TestHost.CloseDialog<Form>(() => success = NativeRhinoButtonEditorBridge.TryEdit("Smart Menu - CREATE", layout.Menus[0].NativeToolbarId, layout.Menus[0].Commands[0], out edited, out error), editor =>
        {
            TestHost.Find<TextBox>(editor, "Button text").Text = "Ring";
            TestHost.Find<TextBox>(editor, "Left command").Text = "! _Circle _Vertical";
            ((Button)editor.AcceptButton).PerformClick();
        });
        // error is passed as the failure message.
        Assert.True(success, error);
        Assert.Equal(("Ring", "! _Circle _Vertical"), (edited.Label, edited.Macro));
    }

    [Fact]
    public void TheLayoutEditorAddsAFavouriteAsACopyOfItsOwn()
    {
        var layout = SmartMenuLayout.CreatePrototype();
        layout.Menus[0].Commands[0] = NativeRuiLayoutProvider.EnsureNativeIdentity(layout.Menus[0].Commands[0]);
        // The editor works on the layout object itself, so the added favourite shows up in
        // layout.Favourites.
        using var editor = new LayoutEditorForm(layout, 0);
        editor.Show();
        PlugInTests.AllControls(editor).OfType<ListBox>().Last().SelectedIndex = 0;
        PlugInTests.AllControls(editor).OfType<Button>().Single(button => button.Text == "Add to favourites").PerformClick();

        var favourite = layout.Favourites.Last();
        // The copy keeps the label and the left macro id but takes neither the group nor the
        // toolbar item id of the tile it came from.
        Assert.Equal(("Line", null, null), (favourite.Label, favourite.GroupName, favourite.NativeToolbarItemId));
        Assert.Equal(layout.Menus[0].Commands[0].NativeLeftMacroId, favourite.NativeLeftMacroId);
    }
}
