// Stand-in for Rhino's native Button Editor: a modal dialog that edits a toolbar item's button
// text and its left and right macros' script and tooltip, and writes them back into the item.
using System.Drawing;
using System.Windows.Forms;

namespace Rhino.UI.Internal.TabPanels.Controls;

public static class ButtonEditor
{
    public static bool Edit(ToolBarItem item, object? owner)
    {
        using var form = new Form { Text = "Button Editor", ClientSize = new Size(460, 330), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, TopMost = true };
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        TextBox Field(string label, string value, bool enabled = true)
        {
            var box = new TextBox { Name = label, Text = value, Dock = DockStyle.Fill, Enabled = enabled };
            table.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 7, 3, 3) }); table.Controls.Add(box);
            return box;
        }
        var left = item.LeftMacro?.Macro;
        var right = item.RightMacro?.Macro;
        var text = Field("Button text", item.ButtonTextString);
        var leftScript = Field("Left command", left?.Script ?? string.Empty, left is not null);
        var leftTip = Field("Left tooltip", left?.ToolTip ?? string.Empty, left is not null);
        var rightScript = Field("Right command", right?.Script ?? string.Empty, right is not null);
        var rightTip = Field("Right tooltip", right?.ToolTip ?? string.Empty, right is not null);
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.AddRange([cancel, ok]);
        form.Controls.Add(table); form.Controls.Add(buttons); form.AcceptButton = ok; form.CancelButton = cancel;
        if ((owner is IWin32Window window ? form.ShowDialog(window) : form.ShowDialog()) != DialogResult.OK) return false;
        item.ButtonTextString = text.Text;
        if (left is not null) { left.ButtonText = text.Text; left.Script = leftScript.Text; left.ToolTip = leftTip.Text; }
        if (right is not null) { right.Script = rightScript.Text; right.ToolTip = rightTip.Text; }
        return true;
    }
}
