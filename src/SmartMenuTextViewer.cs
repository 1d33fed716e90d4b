/*
 * Shows text in a resizable, read-only window centred on its parent; one multiline, word-wrapped
 * box fills it and scrolls vertically.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RhinoSmartMenu;

internal sealed class SmartMenuTextViewer : Form
{
    public SmartMenuTextViewer(string title, string text)
    {
        Text = title;
        ClientSize = new Size(920, 680);
        // Keeps the form from shrinking below 700 by 500.
        MinimumSize = new Size(700, 500);
        StartPosition = FormStartPosition.CenterParent;

        var viewer = new TextBox
        {
            Text = text,
            ReadOnly = true,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            WordWrap = true,
        };

        Controls.Add(viewer);
    }
}
