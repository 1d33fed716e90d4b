/*
 * A modal dialog that collects a purchaser email and a masked licence key. The caller reads Email
 * and LicenseKey after ShowDialog returns OK. The layout is a single-column table of label and
 * text box pairs, with a button row filling the rest.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RhinoSmartMenu;

internal sealed class SmartMenuActivationForm: Form
{
    /// <summary>
    /// The key box masks its input with the system password character, and both boxes stretch to
    /// their cell width.
    /// </summary>
    private readonly TextBox _email=new(){Dock=DockStyle.Fill},_key=new(){Dock=DockStyle.Fill,UseSystemPasswordChar=true};
    public string Email=>_email.Text;
    public string LicenseKey=>_key.Text;
    public SmartMenuActivationForm()
    {
        Text="Activate SmartMenu";ClientSize=new Size(540,210);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;
        StartPosition=FormStartPosition.CenterParent;ShowInTaskbar=false;
        // Setting DialogResult on each button closes the modal dialog with that result, so no
        // click handlers are needed.
        var ok=new Button{Text="Activate",DialogResult=DialogResult.OK,AutoSize=true};var cancel=new Button{Text="Cancel",DialogResult=DialogResult.Cancel,AutoSize=true};
        // Right-to-left flow puts Activate, added first, at the right edge, with Cancel to its
        // left.
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};buttons.Controls.Add(ok);buttons.Controls.Add(cancel);
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(16),ColumnCount=1,RowCount=5};
        // The rows are label 28, box 38, label 28 and box 38, and the last row takes all remaining
        // height for the buttons.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,28));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,38));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,28));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,38));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        layout.Controls.Add(new Label{Text="Purchaser email",AutoSize=true},0,0);layout.Controls.Add(_email,0,1);
        layout.Controls.Add(new Label{Text="Licence key",AutoSize=true},0,2);layout.Controls.Add(_key,0,3);layout.Controls.Add(buttons,0,4);
        // Enter triggers Activate and Escape triggers Cancel.
        Controls.Add(layout);AcceptButton=ok;CancelButton=cancel;
    }
}
