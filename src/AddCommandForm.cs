using System.Drawing;
using System.Windows.Forms;

namespace RhinoSmartMenu;

/// <summary>
/// Small window shown while AddCommandForm's constructor loads the command catalogue; the caller
/// closes it.
/// </summary>
internal sealed class CommandCatalogLoadingForm : Form
{
    public CommandCatalogLoadingForm()
    {
        Text = "Smart Menu"; ClientSize = new Size(280, 64); FormBorderStyle = FormBorderStyle.FixedToolWindow;
        ControlBox = false; ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual;
        Font = new Font("Segoe UI", 9f);
        Controls.Add(new Label { Text = "Loading Rhino commands…", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
    }

    /// <summary>Shows the window centred on the owner and paints it at once.</summary>
    public void PaintImmediately(Control owner)
    {
        var bounds = owner.RectangleToScreen(owner.ClientRectangle);
        Location = new Point(bounds.Left + (bounds.Width - Width) / 2, bounds.Top + (bounds.Height - Height) / 2);
        Show(owner);
        Refresh();
    }
}

/// <summary>
/// Picks a command for a menu: from Rhino's command catalogue and the icon-backed commands, from
/// the macros of an open RUI file, or by dropping a command dragged from a Rhino toolbar. Selection
/// is set when the dialog closes with OK.
/// </summary>
internal sealed class AddCommandForm : Form
{
    private readonly List<SmartCommand> _catalogue;
    private readonly TextBox _filter = new() { Dock = DockStyle.Top };
    private readonly ListView _commands = new() { Name = "Commands", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    private readonly ComboBox _ruiFiles = new() { Name = "RuiFiles", Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ListBox _macros = new() { Name = "Macros", Dock = DockStyle.Fill };
    private readonly Label _ruiStatus = new() { Dock = DockStyle.Bottom, AutoSize = true, ForeColor = Color.Firebrick };
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };

    public SmartCommand? Selection { get; private set; }

    public AddCommandForm(string menuName)
    {
        Text = $"Add command to {menuName}"; ClientSize = new Size(560, 520); MinimumSize = new Size(380, 320);
        Font = new Font("Segoe UI", 9f); AutoScaleMode = AutoScaleMode.Dpi; StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false; MinimizeBox = false; MaximizeBox = false;
        var iconSize = RhinoToolbarMetrics.ImageSize;
        var entries = NativeRhinoCommandCatalog.Load();
        _catalogue = entries.Select(entry => new SmartCommand(entry.Label, entry.Script,
            entry.IconResource ?? NativeRhinoCommandCatalog.ResolveToolbarPreviewIcon(entry.NativeToolbarItemId)
                ?? NativeRhinoCommandCatalog.ResolveRenderedIcon(entry.NativeMacroId)
                ?? RhinoToolbarDropReader.ResolveRhinoIcon(entry.CommandName) ?? string.Empty,
            Tooltip: entry.Tooltip)).ToList();
        var catalogued = entries.Select(entry => entry.CommandName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _catalogue.AddRange(RhinoToolbarDropReader.DiscoverIconBackedCommands().Where(command => !catalogued.Contains(command.CommandName))
            .Select(command => new SmartCommand(command.CommandName, "_" + command.CommandName, command.IconResource, Tooltip: command.CommandName)));
        _commands.SmallImageList = new ImageList { ImageSize = new Size(iconSize, iconSize), ColorDepth = ColorDepth.Depth32Bit };
        foreach (var icon in _catalogue.Select(command => command.IconResource).Where(icon => icon.Length > 0).Distinct())
            if (RhinoIconProvider.GetFitted(icon, iconSize) is { } image) _commands.SmallImageList.Images.Add(icon, image);
        _commands.Columns.Add("Command", 200); _commands.Columns.Add("Macro", 300);
        _filter.TextChanged += (_, _) => ListCatalogue();
        _commands.DoubleClick += (_, _) => Accept();
        ListCatalogue();

        _ruiFiles.Items.AddRange(RuiMacroImporter.OpenRuiPaths().Cast<object>().ToArray());
        _ruiFiles.SelectedIndexChanged += (_, _) => ListMacros((string)_ruiFiles.SelectedItem!);
        _macros.DoubleClick += (_, _) => Accept();

        var commandsPage = new TabPage("Rhino commands");
        commandsPage.Controls.Add(_commands); commandsPage.Controls.Add(_filter);
        var ruiPage = new TabPage("RUI macros");
        ruiPage.Controls.Add(_macros); ruiPage.Controls.Add(_ruiFiles); ruiPage.Controls.Add(_ruiStatus);
        _tabs.TabPages.Add(commandsPage); _tabs.TabPages.Add(ruiPage);
        var ok = new Button { Text = "Add", AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        ok.Click += (_, _) => Accept();
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
        buttons.Controls.Add(new Label { Text = "Or drag a command here from a Rhino toolbar.", AutoSize = true, Margin = new Padding(3, 8, 24, 3) });
        Controls.Add(_tabs); Controls.Add(buttons);
        AcceptButton = ok; CancelButton = cancel;
        foreach (var target in new Control[] { this, _tabs, commandsPage, ruiPage, _commands, _macros, _filter })
        {
            target.AllowDrop = true;
            target.DragEnter += (_, e) => e.Effect = DragDropEffects.Copy;
            target.DragDrop += (_, e) => { if (e.Data is not null) Drop(e.Data); };
        }
    }

    /// <summary>A command dropped from a Rhino toolbar becomes the Selection; otherwise the diagnostic is shown.</summary>
    internal void Drop(IDataObject data)
    {
        if (!RhinoToolbarDropReader.TryRead(data, out var dropped, out var diagnostic) || dropped is null)
        {
            MessageBox.Show(this, "The dropped item is not a Rhino command.\n\n" + diagnostic, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        Close(new SmartCommand(dropped.Label, dropped.Macro, dropped.IconResource ?? string.Empty, Tooltip: dropped.Label));
    }

    private void ListCatalogue()
    {
        _commands.BeginUpdate();
        _commands.Items.Clear();
        foreach (var command in _catalogue.Where(command => command.Label.Contains(_filter.Text.Trim(), StringComparison.OrdinalIgnoreCase)))
            _commands.Items.Add(new ListViewItem([command.Label, command.Macro], command.IconResource) { Tag = command, ToolTipText = command.Tooltip });
        _commands.EndUpdate();
    }

    private void ListMacros(string path)
    {
        _macros.Items.Clear();
        _ruiStatus.Text = string.Empty;
        try { _macros.Items.AddRange(RuiMacroImporter.Read(path).Cast<object>().ToArray()); }
        catch (Exception ex) { _ruiStatus.Text = $"{Path.GetFileName(path)} could not be read: {ex.Message}"; }
    }

    private void Accept()
    {
        if (_tabs.SelectedIndex == 0 && _commands.SelectedItems.Count > 0)
            Close((SmartCommand)_commands.SelectedItems[0].Tag);
        else if (_tabs.SelectedIndex == 1 && _macros.SelectedItem is RuiMacro macro)
        {
            var commandName = macro.Script.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(token => token.TrimStart('!', '-', '_', '\'')).FirstOrDefault(token => token.Length > 0) ?? macro.Name;
            Close(new SmartCommand(macro.DisplayText, macro.Script, RhinoToolbarDropReader.ResolveRhinoIcon(commandName) ?? string.Empty, Tooltip: macro.Tooltip));
        }
    }

    private void Close(SmartCommand selection)
    {
        Selection = selection;
        DialogResult = DialogResult.OK;
        Close();
    }
}
