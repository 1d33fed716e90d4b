/*
 * A renewal dialog that shows step-by-step instructions, a button opening the renewal portal
 * through SmartMenuLicensingForm.Open, and a button that re-runs the saved-licence check on the
 * given LicensingService. The check button disables itself during the request and reports the
 * result in a message box. The caller refreshes its own status after this dialog closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RhinoSmartMenu;

internal sealed class SmartMenuRenewalForm: Form
{
    internal SmartMenuRenewalForm(LicensingService licensing)
    {
        Text="Renew SmartMenu Licence";ClientSize=new Size(560,370);
        MinimumSize=new Size(360,260);Font=new Font("Segoe UI",9f);AutoScaleMode=AutoScaleMode.Dpi;
        StartPosition=FormStartPosition.CenterParent;ShowInTaskbar=false;
        // A top-docked, auto-sized table inside a scrolling panel lets the content scroll when the
        // window is smaller than it.
        var layout=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=1,Padding=new Padding(16)};
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        var instructions=new Label{AutoSize=true,Dock=DockStyle.Top,Text="1. Open the renewal portal and enter your original purchase email. FastSpring emails you a sign-in link; check your inbox and spam folder.\n\n2. Select your SmartMenu subscription and choose Pay Now when available. Pay manually for another year. Leave payment-detail saving / automatic renewal disabled.\n\n3. Return here and select Check Licence Status. Your existing key and machine activation stay the same.\n\nIf Pay Now is unavailable, contact info@northbaydesign.example with your order reference. Buying an additional licence does not renew this one.",Padding=new Padding(0,0,0,12)};
        var open=new Button{Text="Open Renewal Portal",AutoSize=true,Dock=DockStyle.Top,MinimumSize=new Size(0,40)};open.Click+=(_,_)=>SmartMenuLicensingForm.Open("https://northbaydesign.example/account#/subscriptions");
        var check=new Button{Text="Check Licence Status",AutoSize=true,Dock=DockStyle.Top,MinimumSize=new Size(0,40)};
        check.Click+=async(_,_)=>
        {
            // Disabling the button prevents overlapping checks from repeated clicks.
            check.Enabled=false;
            try
            {
                var result=await licensing.CheckSavedLicenseAsync();
                // The dialog may close while the check is awaited, so the message is skipped once
                // the form is disposed.
                if(!IsDisposed)MessageBox.Show(this,result.Message,Text,MessageBoxButtons.OK,result.Success?MessageBoxIcon.Information:MessageBoxIcon.Warning);
            }finally
            {
                if(!IsDisposed)check.Enabled=true;
            }
        };
        layout.Controls.Add(instructions);layout.Controls.Add(open);layout.Controls.Add(check);
        // The wrap width subtracts 40 for padding and margins and never falls below 200.
        layout.SizeChanged+=(_,_)=>instructions.MaximumSize=new Size(Math.Max(200,layout.ClientSize.Width-40),0);
        var scroll=new Panel{Dock=DockStyle.Fill,AutoScroll=true};
        scroll.Controls.Add(layout);Controls.Add(scroll);
        // After showing, this clears the initial focus and scrolls to the top, as the licensing
        // form does.
        Shown+=(_,_)=>BeginInvoke(new Action(()=>{ActiveControl=null;scroll.AutoScrollPosition=Point.Empty;}));
    }
}
