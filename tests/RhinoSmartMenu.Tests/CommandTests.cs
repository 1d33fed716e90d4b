/*
 * Checks two ways the plug-in learns Rhino commands. The first reads the running command's options
 * from the command prompt and picks one. The second builds a catalogue from the open RUI files,
 * which the add-command form lists, accepts drops from and fills from a chosen RUI macro.
 */
using System.Windows.Forms;
using Rhino;
using Rhino.UI.Internal.TabPanels;
using Xunit;

namespace RhinoSmartMenu.Tests;

public class CommandTests
{
    [Fact]
    public void OptionsAreReadFromTheRunningCommandsPromptAndPickedOnTheCommandLine()
    {
        using var host = new TestHost();
        Assert.Empty(RhinoCommandOptions.Read());
        RhinoApp.RunScript("_Circle", true);
        // Running _Circle through the host is expected to give these five option names in this
        // order.
        Assert.Equal(["Deformable", "Vertical", "2Point", "3Point", "Tangent"], RhinoCommandOptions.Read().Select(option => option.Name));
        // Setting the prompt directly shows that options are parsed from its text: "( Vertical=No
        // )" yields one option named Vertical with the value No.
        RhinoApp.CommandPrompt = "Point to move from ( Vertical=No )";
        Assert.Equal([new RhinoCommandOption("Vertical", "No")], RhinoCommandOptions.Read());

        // Picking the option is expected to reach the running Circle command and to leave no
        // command running afterwards.
        RhinoCommandOptions.Pick(RhinoCommandOptions.Read()[0]);
        Assert.Contains("Circle option: Vertical", host.History);
        Assert.Equal(0, RhinoApp.InCommand);
        RhinoApp.RunScript("_Point", true);
        Assert.Empty(RhinoCommandOptions.Read());
        // The summary reflects the empty read just made while _Point ran.
        Assert.Contains("0 option(s) read", RhinoCommandOptions.DiagnosticSummary());
    }

    [Fact]
    public void TheCatalogueListsTheSampleRuiWithoutTheSmartMenusOwnToolbarsAndADroppedCommandIsSelected()
    {
        using var host = new TestHost();
        var layout = SmartMenuLayout.CreatePrototype();
        layout.Menus.Add(new SmartMenuPage("OWN", [new SmartCommand("Own", "_Hatch", string.Empty)]));
        // The extra OWN page goes into the plug-in's own RUI, so the catalogue can be shown to
        // leave its tiles out.
        NativeRuiLayoutProvider.Save(layout);
        RhinoApp.ToolbarFiles.Open(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "default.rui"));
        RhinoApp.ToolbarFiles.Open(NativeRuiLayoutProvider.SiblingRuiPath());
        foreach (var controller in ToolBarFileController.AllFileControllers()) controller.UpdateSourceFile();

        var catalogue = NativeRhinoCommandCatalog.Load();
        Assert.Contains(catalogue, entry => entry.Label == "Circle" && entry.Script == "! _Circle");
        Assert.DoesNotContain(catalogue, entry => entry.Label == "Own");

        using var form = new AddCommandForm("CREATE");
        var listed = TestHost.Find<ListView>(form, "Commands").Items.Cast<ListViewItem>().Select(item => item.Text).ToArray();
        Assert.Contains("Circle", listed);
        Assert.Contains("Point", listed);
        // A dropped plain-text macro becomes the selection, labelled from the macro without its
        // underscore: "_Line" gives Line and the Line icon resource.
        form.Drop(new DataObject(DataFormats.UnicodeText, "_Line"));
        Assert.Equal(("Line", "_Line", "Rhino.UI.Resources.svg.Line.svg"), (form.Selection!.Label, form.Selection.Macro, form.Selection.IconResource));

        using var ruiForm = new AddCommandForm("CREATE");
        ruiForm.Show();
        ruiForm.Controls.OfType<TabControl>().Single().SelectedIndex = 1;
        var ruiFiles = TestHost.Find<ComboBox>(ruiForm, "RuiFiles");
        ruiFiles.SelectedItem = ruiFiles.Items.Cast<string>().Single(path => Path.GetFileName(path) == "default.rui");
        var macros = TestHost.Find<ListBox>(ruiForm, "Macros");
        // Choosing "! _Circle _Vertical" from default.rui on the second tab and accepting gives
        // the label "Circle vertical" and the Circle icon.
        macros.SelectedItem = macros.Items.Cast<RuiMacro>().Single(macro => macro.Script == "! _Circle _Vertical");
        ruiForm.AcceptButton.PerformClick();
        Assert.Equal(("Circle vertical", "Rhino.UI.Resources.svg.Circle.svg"), (ruiForm.Selection!.Label, ruiForm.Selection.IconResource));
    }
}
