/*
 * A licensing window that shows the saved licence state from LicensingService and offers licence
 * actions alongside purchase, renewal, EULA and About buttons. The trial, activation, deactivation
 * and check buttons call the service, and ShowResult shows the returned LicenseOperationResult.
 * After that, RefreshStatus rebuilds the status text and the enabled state of the buttons. The
 * _busy flag and the service's IsChecking keep server-bound buttons disabled while a request runs.
 * The form subscribes to the service's LicenseChanged event, marshals refreshes onto the UI thread
 * and unsubscribes when it closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RhinoSmartMenu;

internal sealed class SmartMenuLicensingForm: Form
{
    private readonly LicensingService _licensing;
    private readonly Label _status=new(){AutoSize=false,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft};
    private readonly Button _trial=new(){Text="Start 14 Day Trial",AutoSize=true};
    private readonly Button _activate=new(){Text="Activate Licence",AutoSize=true};
    private readonly Button _deactivate=new(){Text="Deactivate Licence",AutoSize=true};
    private readonly Button _check=new(){Text="Check Licence Status",AutoSize=true};
    /// <summary>
    /// This is true while a check or activation awaits the service. RefreshStatus reads it, so
    /// every change must be followed by a RefreshStatus call.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// The parameterless constructor uses the shared service instance, while the internal one
    /// accepts any service.
    /// </summary>
    public SmartMenuLicensingForm():this(LicensingService.Instance) {}
    internal SmartMenuLicensingForm(LicensingService licensing)
    {
        _licensing=licensing;
        Text="SmartMenu Licensing";
        ClientSize=new Size(660,480);
        MinimumSize=new Size(360,280);MinimizeBox=false;ShowInTaskbar=false;StartPosition=FormStartPosition.CenterParent;
        Font=new Font("Segoe UI",9f);AutoScaleMode=AutoScaleMode.Dpi;
        _trial.Click+=(_,_)=>{var result=_licensing.StartTrial();ShowResult(result);};
        var purchase=new Button{Text="Buy Additional Licence",AutoSize=true};purchase.Click+=(_,_)=>Open("https://northbaydesign.example/smartmenu");
        // Copying TopMost keeps the modal renewal dialog above this form. The status refreshes
        // after it closes because a check may have run inside it.
        var renew=new Button{Text="Renew Licence",AutoSize=true};renew.Click+=(_,_)=>{using var f=new SmartMenuRenewalForm(_licensing){TopMost=TopMost};f.ShowDialog(this);RefreshStatus();};
        _check.Click+=async(_,_)=>await CheckAsync();
        _activate.Click+=async(_,_)=>await ActivateAsync();
        _deactivate.Click+=async(_,_)=>await DeactivateAsync();
        var viewEula=new Button{Text="View EULA",AutoSize=true};viewEula.Click+=(_,_)=>ViewEula();
        var about=new Button{Text="About",AutoSize=true};about.Click+=(_,_)=>MessageBox.Show(this,$"SmartMenu for Rhino\nVersion {Assembly.GetExecutingAssembly().GetName().Version}\n\nNorthbay Design\ninfo@northbaydesign.example\nhttps://northbaydesign.example/software/smartmenu/","About SmartMenu",MessageBoxButtons.OK,MessageBoxIcon.Information);
        // These settings override the field initializer: the label grows with its text, and the
        // MaximumSize set on resize makes it wrap.
        _status.AutoSize=true;_status.Dock=DockStyle.Top;_status.Padding=new Padding(0,8,0,12);
        var terms=new Label{Text="Paid licences last one year. Renew your existing licence after paying manually; keep the same key and activation. Buy Additional Licence creates a separate licence. New keys are emailed manually by Northbay Design.",AutoSize=true,Dock=DockStyle.Top,Padding=new Padding(0,12,0,12)};
        var actions=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=2,RowCount=4,Padding=new Padding(0,6,0,0)};
        for(var i=0;i<2;i++)actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
        for(var i=0;i<4;i++)actions.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Order fixes grid placement, with button i going to column i%2 and row i/2, so _trial at
        // index 4 lands in column 0, row 2.
        var actionButtons=new[]{_check,renew,_activate,_deactivate,_trial,purchase,viewEula,about};
        for(var i=0;i<actionButtons.Length;i++)
        {
            actionButtons[i].AutoSize=true;actionButtons[i].MinimumSize=new Size(0,40);
            actionButtons[i].Dock=DockStyle.Top;actionButtons[i].Margin=new Padding(4);
            actions.Controls.Add(actionButtons[i],i%2,i/2);
        }
        actions.SizeChanged+=(_,_)=>{
            // Each width is the text width plus the horizontal margin plus a 28 px allowance. With
            // a widest button of 180, two columns need a client width of at least 360.
            var widest=actionButtons.Max(button=>TextRenderer.MeasureText(button.Text,button.Font).Width+button.Margin.Horizontal+28);
            var columns=actions.ClientSize.Width>=widest*2?2:1;
            // This returns early when the column count is unchanged, so resizing does not rebuild
            // the grid each time.
            if(actions.ColumnCount==columns)return;
            actions.SuspendLayout();
            actions.ColumnCount=columns;
            // Ceiling division gives 8 rows for 8 buttons in one column and 4 rows in two columns.
            actions.RowCount=(actionButtons.Length+columns-1)/columns;
            actions.ColumnStyles.Clear();actions.RowStyles.Clear();
            for(var i=0;i<columns;i++)actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/columns));
            for(var i=0;i<actions.RowCount;i++)actions.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            for(var i=0;i<actionButtons.Length;i++)actions.SetCellPosition(actionButtons[i],new TableLayoutPanelCellPosition(i%columns,i/columns));
            actions.ResumeLayout(true);
        };
        var layout=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Padding=new Padding(16),RowCount=5,ColumnCount=1};
        for(var i=0;i<5;i++)layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
        layout.Controls.Add(new Label{Text="SmartMenu Licensing",Font=new Font(Font,FontStyle.Bold),AutoSize=true},0,0);
        layout.Controls.Add(_status,0,1);layout.Controls.Add(actions,0,2);layout.Controls.Add(terms,0,3);
        layout.Controls.Add(new Label{Text="Support: info@northbaydesign.example",ForeColor=Color.Gray,AutoSize=true},0,4);
        layout.SizeChanged+=(_,_)=>{
            // The wrap width is the client width minus padding and 8 px, never below 200. A height
            // of 0 in MaximumSize leaves height unlimited.
            var maximumWidth=Math.Max(200,layout.ClientSize.Width-layout.Padding.Horizontal-8);
            _status.MaximumSize=new Size(maximumWidth,0);terms.MaximumSize=new Size(maximumWidth,0);
        };
        var scroll=new Panel{Dock=DockStyle.Fill,AutoScroll=true};
        scroll.Controls.Add(layout);
        Controls.Add(scroll);
        // Deferring with BeginInvoke runs this after showing completes. It clears the initial
        // focus highlight and scrolls back to the top.
        Shown+=(_,_)=>BeginInvoke(new Action(()=>{ActiveControl=null;scroll.AutoScrollPosition=Point.Empty;}));
        // Unsubscribing on close stops the service from calling into this form after it is gone.
        _licensing.LicenseChanged+=OnChanged;FormClosed+=(_,_)=>_licensing.LicenseChanged-=OnChanged;
        RefreshStatus();
    }
    /// <summary>
    /// The event may arrive on any thread, so the refresh is marshalled. InvalidOperationException
    /// is swallowed in case the handle is destroyed between the check and the call.
    /// </summary>
    private void OnChanged(object? sender,EventArgs e){if(IsHandleCreated&&!IsDisposed){try{BeginInvoke(new Action(RefreshStatus));}catch(InvalidOperationException){}}}
    private void RefreshStatus()
    {
        if(IsDisposed)return;
        // GetStatus supplies the message and kind, and LoadState supplies the dates and the saved
        // key.
        var status=_licensing.GetStatus();var saved=_licensing.LoadState();
        _status.Text=status.Message+$"\nActivated: {DisplayDate(saved.ActivatedUtc)}\nPaid expiry: {DisplayDate(saved.LicenseExpiresUtc)}\nLast successful validation: {DisplayDate(saved.LastValidatedUtc)}";
        _trial.Enabled=!_busy&&status.Kind==LicenseStatusKind.NotStarted;
        _activate.Enabled=!_busy&&!_licensing.IsChecking&&status.Kind!=LicenseStatusKind.Activated;
        // Deactivate and Check stay disabled until a non-blank key has been saved.
        _deactivate.Enabled=!_busy&&!_licensing.IsChecking&&!string.IsNullOrWhiteSpace(saved.LicenseKey);
        _check.Enabled=!_busy&&!_licensing.IsChecking&&!string.IsNullOrWhiteSpace(saved.LicenseKey);
    }
    /// <summary>
    /// The "g" format gives the short date and time in the current culture, and a null date shows
    /// "Not recorded".
    /// </summary>
    private static string DisplayDate(DateTimeOffset? date)=>date?.LocalDateTime.ToString("g")??"Not recorded";

    private async Task CheckAsync()
    {_busy=true;RefreshStatus();try{ShowResult(await _licensing.CheckSavedLicenseAsync());}finally{_busy=false;RefreshStatus();}}
    /// <summary>
    /// The icon is Information on success and Warning on failure. The status refreshes once the box
    /// is dismissed.
    /// </summary>
    private void ShowResult(LicenseOperationResult result){MessageBox.Show(this,result.Message,"SmartMenu Licensing",MessageBoxButtons.OK,result.Success?MessageBoxIcon.Information:MessageBoxIcon.Warning);RefreshStatus();}
    private async Task ActivateAsync()
    {
        using var dialog=new SmartMenuActivationForm{TopMost=TopMost};
        dialog.Shown+=(_,_)=>{dialog.Activate();dialog.BringToFront();};
        // Anything other than OK returns without contacting the service or changing state.
        if(dialog.ShowDialog(this)!=DialogResult.OK)return;
        _status.Text="Contacting the licence server…";_busy=true;RefreshStatus();
        try{ShowResult(await _licensing.ActivateAsync(dialog.Email,dialog.LicenseKey));}finally{_busy=false;RefreshStatus();}
    }
    private async Task DeactivateAsync()
    {
        // Nothing happens unless the user answers Yes.
        if(MessageBox.Show(this,"Deactivate SmartMenu on this computer and release this machine activation?","Deactivate Licence",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
        _status.Text="Contacting the licence server…";
        ShowResult(await _licensing.DeactivateAsync());
    }
    private void ViewEula()
    {
        // The EULA is read from a resources folder beside the assembly, and fallback text is shown
        // when the file is absent.
        var folder=Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
        var path=Path.Combine(folder,"resources","EULA.txt");
        using var viewer=new SmartMenuTextViewer("SmartMenu End User Licence Agreement",File.Exists(path)?File.ReadAllText(path):"The EULA is not bundled in this development build."){TopMost=TopMost};
        viewer.Shown+=(_,_)=>{viewer.Activate();viewer.BringToFront();};
        viewer.ShowDialog(this);
    }
    /// <summary>
    /// UseShellExecute lets the operating system open the address in the default browser. Any
    /// failure shows the address to copy by hand.
    /// </summary>
    internal static void Open(string url){try{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}catch(Exception){MessageBox.Show("Could not open your browser. Open this address manually:\n"+url,"SmartMenu Licensing");}}
}
