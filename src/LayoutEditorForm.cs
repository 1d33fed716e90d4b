/*
 * Edits a smart menu layout in place. The menus list on the left drives the commands list on the
 * right, and the buttons add, remove, rename, group, ungroup and favourite entries by changing the
 * passed-in layout object directly, so closing the form never undoes an edit. Each edit first
 * changes the layout and then rebuilds the affected list box from it, because the list boxes only
 * show names or wrappers and never write back. Favourites are edited in a small dialog that is
 * built on demand.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RhinoSmartMenu;

internal sealed class LayoutEditorForm : Form
{
    private readonly SmartMenuLayout _layout;
    private readonly int _initialMenuIndex;
    private readonly ListBox _menus = new();
    private readonly ListBox _commands = new();

    public LayoutEditorForm(SmartMenuLayout layout, int currentMenuIndex)
    {
        _layout = layout;
        _initialMenuIndex = currentMenuIndex;
        Text = "Edit Smart Menu layout";
        ClientSize = new Size(680, 440);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        TopMost = true;
        Font = new Font("Segoe UI", 9F);

        var table = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2, RowCount = 3 };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
        table.Controls.Add(Heading("MENUS"), 0, 0);
        table.Controls.Add(Heading("COMMANDS IN SELECTED MENU"), 1, 0);

        _menus.Dock = DockStyle.Fill;
        // Every selection change, including the ones RefreshMenus makes in code, rebuilds the
        // commands list, so refreshing the menus also refreshes the commands.
        _menus.SelectedIndexChanged += (_, _) => PopulateCommands();
        _commands.Dock = DockStyle.Fill;
        // Multi-selection is used by GroupSelected and UngroupSelected, while RemoveCommand and
        // AddFavourite act on a single selected item through SelectedIndex and SelectedItem.
        _commands.SelectionMode = SelectionMode.MultiExtended;
        table.Controls.Add(_menus, 0, 1);
        table.Controls.Add(_commands, 1, 1);

        var menuButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        var addMenu = new Button { Text = "+ Menu", AutoSize = true };
        var removeMenu = new Button { Text = "- Menu", AutoSize = true };
        var renameMenu = new Button { Text = "Rename", AutoSize = true };
        addMenu.Click += (_, _) => AddMenu();
        removeMenu.Click += (_, _) => RemoveMenu();
        renameMenu.Click += (_, _) => RenameMenu();
        menuButtons.Controls.AddRange([addMenu, removeMenu, renameMenu]);
        table.Controls.Add(menuButtons, 0, 2);

        var commandButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
        var addCommand = new Button { Text = "+ Command", AutoSize = true };
        var removeCommand = new Button { Text = "- Command", AutoSize = true };
        var group = new Button { Text = "Group selected…", AutoSize = true };
        var ungroup = new Button { Text = "Ungroup", AutoSize = true };
        var favourite = new Button { Text = "Add to favourites", AutoSize = true };
        var favouriteManager = new Button { Text = "Favourites…", AutoSize = true };
        // Done only closes the form with OK, because every change has already been applied to the
        // layout.
        var done = new Button { Text = "Done", DialogResult = DialogResult.OK, AutoSize = true };
        addCommand.Click += (_, _) => AddCommand();
        removeCommand.Click += (_, _) => RemoveCommand();
        group.Click += (_, _) => GroupSelected();
        ungroup.Click += (_, _) => UngroupSelected();
        favourite.Click += (_, _) => AddFavourite();
        favouriteManager.Click += (_, _) => ManageFavourites();
        commandButtons.Controls.AddRange([addCommand, removeCommand, group, ungroup, favourite, favouriteManager, done]);
        table.Controls.Add(commandButtons, 1, 2);

        AcceptButton = done;
        Controls.Add(table);
        // Clamps the caller's index into range: index 5 with 3 menus selects menu 2, and with no
        // menus it becomes 0 and RefreshMenus selects nothing.
        RefreshMenus(Math.Clamp(currentMenuIndex, 0, Math.Max(0, layout.Menus.Count - 1)));
    }

    private static Label Heading(string text)
        => new() { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold) };

    private void RefreshMenus(int selectIndex)
    {
        _menus.Items.Clear();
        _menus.Items.AddRange(_layout.Menus.Select(menu => menu.Name).Cast<object>().ToArray());
        // With no menus nothing is selected, and the command actions then return early on
        // SelectedIndex < 0.
        if (_menus.Items.Count > 0) _menus.SelectedIndex = Math.Clamp(selectIndex, 0, _menus.Items.Count - 1);
    }

    private void PopulateCommands()
    {
        _commands.Items.Clear();
        if (_menus.SelectedIndex < 0) return;
        foreach (var command in _layout.Menus[_menus.SelectedIndex].Commands)
            _commands.Items.Add(new CommandListItem(command));
    }

    private void AddMenu()
    {
        // The suggested name is one past the current count, so with 3 menus it is "MENU 4". A
        // cancel gives null and a blank entry also stops the add.
        var name = Prompt("New menu name", $"MENU {_layout.Menus.Count + 1}");
        if (string.IsNullOrWhiteSpace(name)) return;
        _layout.Menus.Add(new SmartMenuPage(name.Trim(), Array.Empty<SmartCommand>()));
        // Selects the new menu, which is always last.
        RefreshMenus(_layout.Menus.Count - 1);
    }

    private void RemoveMenu()
    {
        // Refuses to remove the last remaining menu, so the layout keeps at least one.
        if (_layout.Menus.Count <= 1 || _menus.SelectedIndex < 0) return;
        var index = _menus.SelectedIndex;
        _layout.Menus.RemoveAt(index);
        // Selects the menu that moved into the removed slot, or the new last one: removing index 2
        // of 3 selects index 1.
        RefreshMenus(Math.Min(index, _layout.Menus.Count - 1));
    }

    private void RenameMenu()
    {
        if (_menus.SelectedIndex < 0) return;
        var page = _layout.Menus[_menus.SelectedIndex];
        var name = Prompt("Menu name", page.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        page.Name = name.Trim();
        RefreshMenus(_menus.SelectedIndex);
    }

    private void AddCommand()
    {
        if (_menus.SelectedIndex < 0) return;
        using var form = new AddCommandForm(_layout.Menus[_menus.SelectedIndex].Name);
        if (form.ShowDialog(this) != DialogResult.OK || form.Selection is null) return;
        // The command is appended to the end from its label, macro and icon only, so it starts
        // outside any group.
        _layout.Menus[_menus.SelectedIndex].Commands.Add(new SmartCommand(
            form.Selection.Label, form.Selection.Macro, form.Selection.IconResource));
        PopulateCommands();
    }

    private void RemoveCommand()
    {
        if (_menus.SelectedIndex < 0 || _commands.SelectedIndex < 0) return;
        _layout.Menus[_menus.SelectedIndex].Commands.RemoveAt(_commands.SelectedIndex);
        PopulateCommands();
    }

    private void AddFavourite()
    {
        if (_commands.SelectedItem is not CommandListItem item) return;
        // Favourites store a copy without group data, so a group never carries over into the
        // favourites list, and without the tile's toolbar item id, so the copy gets its own.
        _layout.Favourites.Add(item.Command with { GroupName = null, GroupColor = null, NativeToolbarItemId = null });
    }

    private void GroupSelected()
    {
        if (_menus.SelectedIndex < 0 || _commands.SelectedIndices.Count == 0) return;
        var indices = _commands.SelectedIndices.Cast<int>().OrderBy(index => index).ToArray();
        // Pairs each index with the next one, and any gap other than 1 means a hole: [2,3,5] gives
        // gaps 1 and 2 and is rejected. A single index forms no pairs and passes.
        if (indices.Zip(indices.Skip(1), (first, second) => second - first).Any(gap => gap != 1))
        {
            MessageBox.Show(this, "Groups must be made from adjacent commands.", "Group commands",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var name = Prompt("Group name", "NEW GROUP");
        if (string.IsNullOrWhiteSpace(name)) return;
        // Cancelling the colour dialog drops the group even after a name was entered.
        using var colorDialog = new ColorDialog { Color = Color.FromArgb(75, 166, 102), FullOpen = true };
        if (colorDialog.ShowDialog(this) != DialogResult.OK) return;
        var page = _layout.Menus[_menus.SelectedIndex];
        foreach (var index in indices)
            page.Commands[index] = page.Commands[index] with { GroupName = name.Trim(), GroupColor = colorDialog.Color };
        PopulateCommands();
    }

    private void UngroupSelected()
    {
        if (_menus.SelectedIndex < 0 || _commands.SelectedIndices.Count == 0) return;
        var page = _layout.Menus[_menus.SelectedIndex];
        // Any selection is accepted, adjacent or not, and commands that are not in a group stay
        // the same.
        foreach (var index in _commands.SelectedIndices.Cast<int>().ToArray())
            page.Commands[index] = page.Commands[index] with { GroupName = null, GroupColor = null };
        PopulateCommands();
    }

    private void ManageFavourites()
    {
        using var dialog = new Form
        {
            Text = "Favourites", ClientSize = new Size(360, 360), FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false,
            ShowInTaskbar = false, TopMost = true
        };
        var list = new ListBox { Dock = DockStyle.Fill, SelectionMode = SelectionMode.MultiExtended };
        // Rebuilds the labels from Favourites in order, so list positions stay equal to Favourites
        // indices for the remove handler.
        void Refresh()
        {
            list.Items.Clear();
            list.Items.AddRange(_layout.Favourites.Select(command => command.Label).Cast<object>().ToArray());
        }
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.RightToLeft };
        var done = new Button { Text = "Done", DialogResult = DialogResult.OK, AutoSize = true };
        var remove = new Button { Text = "Remove selected", AutoSize = true };
        remove.Click += (_, _) =>
        {
            // Removes in descending order so that earlier removals don't shift later indices: with
            // 1 and 3 selected, 3 is removed first and then 1.
            foreach (var index in list.SelectedIndices.Cast<int>().OrderByDescending(index => index).ToArray())
                _layout.Favourites.RemoveAt(index);
            Refresh();
        };
        buttons.Controls.Add(done);
        buttons.Controls.Add(remove);
        dialog.Controls.Add(list);
        dialog.Controls.Add(buttons);
        dialog.AcceptButton = done;
        Refresh();
        // The result is ignored, because removals have already changed _layout.Favourites.
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Wraps a command for the commands list box, which shows the ToString result, and keeps the
    /// record so AddFavourite can copy it.
    /// </summary>
    private sealed class CommandListItem(SmartCommand command)
    {
        public SmartCommand Command { get; } = command;
        /// <summary>
        /// A grouped command shows its group after the label, so "Top" in group "VIEWS" appears as
        /// "Top    [VIEWS]".
        /// </summary>
        public override string ToString() => Command.GroupName is not null
            ? $"{Command.Label}    [{Command.GroupName}]" : Command.Label;
    }

    /// <summary>
    /// Returns the raw text on OK and null on cancel or close. Callers trim the text and reject
    /// blank input themselves.
    /// </summary>
    private static string? Prompt(string title, string initial)
    {
        using var form = new Form
        {
            Text = title, ClientSize = new Size(340, 100), FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false,
            ShowInTaskbar = false, TopMost = true
        };
        var input = new TextBox { Text = initial, Location = new Point(12, 12), Width = 316 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(172, 54), Width = 75 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(253, 54), Width = 75 };
        form.Controls.AddRange([input, ok, cancel]);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        return form.ShowDialog() == DialogResult.OK ? input.Text : null;
    }
}
