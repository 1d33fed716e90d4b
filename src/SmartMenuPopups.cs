/*
 * Shows short text labels near the Smart Menu in small borderless, rounded, top-most windows that
 * do not activate when shown. The base class sizes each window to its text, clips it to a rounded
 * region and paints the text centred, and ShowAt places it on screen. Each sealed popup keeps at
 * most one open instance in its own static field: ShowFor closes that instance before building and
 * placing a new one, and CloseCurrent closes and forgets it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RhinoSmartMenu;

/// <summary>
/// A small borderless top-most window with rounded corners that never takes focus, because the
/// Smart Menu closes when it is deactivated.
/// </summary>
internal class SmartMenuPopup : Form
{
    private readonly int _cornerRadius;

    protected SmartMenuPopup(string text, Color back, Color fore, Font font, int cornerRadius)
    {
        Text = text; BackColor = back; ForeColor = fore; Font = font; _cornerRadius = cornerRadius;
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
        StartPosition = FormStartPosition.Manual; DoubleBuffered = true;
        var measured = TextRenderer.MeasureText(text, font);
        // Adds 8 px each side and 4 px above and below: text measured at 60 × 15 gives a 76 × 23
        // client area.
        ClientSize = new Size(measured.Width + 16, measured.Height + 8);
        // The rounded region is cut once from the size set on the line above, so it fits only that
        // size.
        using var path = SmartMenuForm.RoundedEditRow.RoundedRectangle(new Rectangle(Point.Empty, ClientSize), cornerRadius);
        Region = new Region(path);
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams { get { var parameters = base.CreateParams; parameters.ExStyle |= 0x80 | 0x08000000; return parameters; } }

    protected override void OnPaint(PaintEventArgs e)
    {
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected void ShowAt(Point location)
    {
        var area = Screen.FromPoint(location).WorkingArea;
        // Keeps the whole popup on that screen. Math.Max stops the upper bound falling below the
        // lower one when the popup is larger than the area, which would make Clamp throw. In a
        // 1920 px wide area, a 76 px popup asked for at x 1900 lands at 1844.
        Location = new Point(Math.Clamp(location.X, area.Left, Math.Max(area.Left, area.Right - Width)),
            Math.Clamp(location.Y, area.Top, Math.Max(area.Top, area.Bottom - Height)));
        Show();
    }
}

/// <summary>The tile tooltip, shown below the tile; one at a time.</summary>
internal sealed class TileTooltipPopup : SmartMenuPopup
{
    private static TileTooltipPopup? _current;

    private TileTooltipPopup(string text, int cornerRadius)
        : base(text, Color.FromArgb(45, 48, 52), Color.FromArgb(239, 242, 245), new Font("Segoe UI", 9f), cornerRadius) { }

    public static void ShowFor(string text, Rectangle tileScreenBounds, int cornerRadius)
    {
        CloseCurrent();
        _current = new TileTooltipPopup(text, cornerRadius);
        // Centred under the tile and 4 px below it: a tile at x 100, 48 wide, with a 76 px popup
        // gives x 100 + (48 − 76) / 2 = 86.
        _current.ShowAt(new Point(tileScreenBounds.Left + (tileScreenBounds.Width - _current.Width) / 2, tileScreenBounds.Bottom + 4));
    }

    public static void CloseCurrent()
    {
        _current?.Close();
        _current = null;
    }
}

/// <summary>The group name on the group's colour, centred on the top edge of the group; one at a time.</summary>
internal sealed class GroupNamePopup : SmartMenuPopup
{
    private static GroupNamePopup? _current;

    private GroupNamePopup(string text, Color back, Color fore, int cornerRadius)
        : base(text, back, fore, new Font("Segoe UI Semibold", 8f, FontStyle.Bold), cornerRadius) { }

    public static void ShowFor(string text, Color back, Color fore, Rectangle groupScreenBounds, int cornerRadius)
    {
        CloseCurrent();
        _current = new GroupNamePopup(text, back, fore, cornerRadius);
        // Half the popup's height sits above the group's top edge and half below it.
        _current.ShowAt(new Point(groupScreenBounds.Left + (groupScreenBounds.Width - _current.Width) / 2, groupScreenBounds.Top - _current.Height / 2));
    }

    public static void CloseCurrent()
    {
        _current?.Close();
        _current = null;
    }
}
