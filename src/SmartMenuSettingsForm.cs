/*
 * Builds a two-column settings dialog for one SmartMenuSettings object and delays every write to
 * it until OK. Each row helper adds a control and queues a closure in _apply that copies the
 * control's value into the object. OK checks the shortcut text first, then runs the queue in row
 * order, stores the shortcut, saves and closes. Export and Import pass the same settings object to
 * SmartMenuBackup, and an import that succeeds also closes the dialog with OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RhinoSmartMenu;

/// <summary>
/// One control per setting. OK writes every value into the settings object it was given and saves
/// it; Cancel leaves the object as it was. Each control is named after its property.
/// </summary>
internal sealed class SmartMenuSettingsForm: Form
{
    /// <summary>
    /// Labels go in a fixed 220 px column and controls fill the rest. AutoSize with Dock Top lets
    /// the table grow taller than the window so the scroll panel around it can scroll.
    /// </summary>
    private readonly TableLayoutPanel _table=new(){Dock=DockStyle.Top,AutoSize=true,ColumnCount=2,Padding=new Padding(12)};
    /// <summary>
    /// Filled by the row helpers and run only by OK. The keyboard shortcut has no entry here
    /// because it is checked and stored separately.
    /// </summary>
    private readonly List<Action> _apply=new();
    /// <summary>
    /// True once Import has brought in a setup; the values it saved are kept.
    /// </summary>
    public bool SetupImported{get;private set;}

    public SmartMenuSettingsForm(SmartMenuSettings settings)
    {
        Text="Smart Menu Settings";ClientSize=new Size(520,640);MinimumSize=new Size(420,360);
        Font=new Font("Segoe UI",9f);AutoScaleMode=AutoScaleMode.Dpi;StartPosition=FormStartPosition.CenterParent;ShowInTaskbar=false;MinimizeBox=false;MaximizeBox=false;
        _table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,220));_table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        Check("Smart Menu enabled",nameof(settings.Enabled),settings.Enabled,v=>settings.Enabled=v);
        Choice("Mouse button",nameof(settings.MouseBinding),settings.MouseBinding,v=>settings.MouseBinding=v);
        // ShortcutsEnabled false turns off the box's own clipboard and editing chords, so presses
        // such as Ctrl+C reach KeyDown and can be recorded as a shortcut.
        var shortcut=new TextBox{Name=nameof(settings.KeyboardShortcut),Text=settings.KeyboardShortcut,Dock=DockStyle.Fill,ShortcutsEnabled=false};
        // The box records the keys pressed in it; a modifier alone is not a shortcut yet.
        shortcut.KeyDown+=(_,e)=>{e.SuppressKeyPress=true;if(e.KeyCode is not (Keys.ShiftKey or Keys.ControlKey or Keys.Menu or Keys.LWin or Keys.RWin))shortcut.Text=SmartMenuShortcutFilter.Format(e.KeyData);};
        Row("Keyboard shortcut",shortcut);
        Choice("Tile display",nameof(settings.DisplayMode),settings.DisplayMode,v=>settings.DisplayMode=v);
        Check("Show background",nameof(settings.ShowBackground),settings.ShowBackground,v=>settings.ShowBackground=v);
        Colour("Background colour",nameof(settings.BackgroundColor),settings.BackgroundColor,v=>settings.BackgroundColor=v);
        Check("Tile borders",nameof(settings.ItemBordersEnabled),settings.ItemBordersEnabled,v=>settings.ItemBordersEnabled=v);
        Colour("Border colour",nameof(settings.ItemBorderColor),settings.ItemBorderColor,v=>settings.ItemBorderColor=v);
        // Number clamps the current value into the range, so a stored thickness of 12 shows as 8
        // and is written back as 8 on OK.
        Number("Border thickness",nameof(settings.ItemBorderThickness),settings.ItemBorderThickness,1,8,v=>settings.ItemBorderThickness=v);
        Number("Menu opacity (%)",nameof(settings.OpacityPercent),settings.OpacityPercent,35,100,v=>settings.OpacityPercent=v);
        Number("Corner radius",nameof(settings.CornerRadius),settings.CornerRadius,0,24,v=>settings.CornerRadius=v);
        Colour("Command tile colour",nameof(settings.CommandTileColor),settings.CommandTileColor,v=>settings.CommandTileColor=v);
        Colour("Favourite tile colour",nameof(settings.FavouriteTileColor),settings.FavouriteTileColor,v=>settings.FavouriteTileColor=v);
        Colour("Active menu colour",nameof(settings.ActiveMenuColor),settings.ActiveMenuColor,v=>settings.ActiveMenuColor=v);
        Colour("Inactive menu colour",nameof(settings.InactiveMenuColor),settings.InactiveMenuColor,v=>settings.InactiveMenuColor=v);
        Colour("Text colour",nameof(settings.TextColor),settings.TextColor,v=>settings.TextColor=v);
        Check("Show group names on hover",nameof(settings.ShowGroupNamesOnHover),settings.ShowGroupNamesOnHover,v=>settings.ShowGroupNamesOnHover=v);
        Check("Show tile tooltips",nameof(settings.ShowTileTooltips),settings.ShowTileTooltips,v=>settings.ShowTileTooltips=v);
        Check("Highlight tiles on hover",nameof(settings.TileHighlightsEnabled),settings.TileHighlightsEnabled,v=>settings.TileHighlightsEnabled=v);
        Choice("Command options HUD",nameof(settings.HudMode),settings.HudMode,v=>settings.HudMode=v);
        Colour("HUD text colour",nameof(settings.HudTextColor),settings.HudTextColor,v=>settings.HudTextColor=v);
        Check("HUD background",nameof(settings.HudShowBackground),settings.HudShowBackground,v=>settings.HudShowBackground=v);
        Colour("HUD background colour",nameof(settings.HudBackgroundColor),settings.HudBackgroundColor,v=>settings.HudBackgroundColor=v);
        Number("HUD background opacity (%)",nameof(settings.HudBackgroundOpacityPercent),settings.HudBackgroundOpacityPercent,0,100,v=>settings.HudBackgroundOpacityPercent=v);
        Choice("HUD background layout",nameof(settings.HudBackgroundLayout),settings.HudBackgroundLayout,v=>settings.HudBackgroundLayout=v);
        // Cancel's DialogResult closes the dialog on its own. OK has none, so its Click handler
        // decides whether the dialog closes.
        var ok=new Button{Text="OK",AutoSize=true};var cancel=new Button{Text="Cancel",DialogResult=DialogResult.Cancel,AutoSize=true};
        var export=new Button{Text="Export…",AutoSize=true};var import=new Button{Text="Import…",AutoSize=true};
        ok.Click+=(_,_)=>
        {
            // The check runs before anything is applied, so a rejected shortcut leaves the
            // settings object untouched and the dialog open with every control as the user left
            // it.
            if(!SmartMenuShortcutFilter.TryParseShortcut(shortcut.Text,out _))
            {
                MessageBox.Show(this,$"'{shortcut.Text}' is not a keyboard shortcut. Click the box and press a key with its modifiers, such as Ctrl+Shift+Space.",Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);
                return;
            }
            // All queued values are applied before Save, so one save holds every change.
            foreach(var apply in _apply)apply();
            settings.KeyboardShortcut=shortcut.Text;
            settings.Save();
            // Setting DialogResult closes the modal dialog with OK.
            DialogResult=DialogResult.OK;
        };
        // Export receives the settings object as it stands, without the values still waiting in
        // the controls.
        export.Click+=(_,_)=>SmartMenuBackup.Export(this,settings);
        import.Click+=(_,_)=>{if(!SmartMenuBackup.Import(this,settings))return;SetupImported=true;DialogResult=DialogResult.OK;};
        // RightToLeft flow puts OK at the right edge, with the backup buttons at the far left.
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(8)};
        // With RightToLeft flow the first control added goes rightmost: Cancel at the right edge,
        // then OK, then Import, with Export furthest left.
        buttons.Controls.AddRange([cancel,ok,import,export]);
        var scroll=new Panel{Dock=DockStyle.Fill,AutoScroll=true};scroll.Controls.Add(_table);
        // Docking takes the last-added control first, so the buttons claim the bottom strip and
        // the Fill scroll panel gets the space that is left.
        Controls.Add(scroll);Controls.Add(buttons);AcceptButton=ok;CancelButton=cancel;
    }

    /// <summary>
    /// Puts the label in column 0 and the control in column 1 of row RowCount, then increments
    /// RowCount so the next call uses a fresh row. The label's 7 px top margin lowers its text
    /// towards the middle of the control beside it.
    /// </summary>
    private void Row(string label,Control control)
    {
        _table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _table.Controls.Add(new Label{Text=label,AutoSize=true,Anchor=AnchorStyles.Left,Margin=new Padding(3,7,3,3)},0,_table.RowCount);
        control.Margin=new Padding(3);_table.Controls.Add(control,1,_table.RowCount);_table.RowCount++;
    }

    private void Check(string label,string name,bool value,Action<bool> apply)
    {
        // The apply closure reads the box when OK runs, not when the row is built.
        var box=new CheckBox{Name=name,Checked=value,AutoSize=true};Row(label,box);_apply.Add(()=>apply(box.Checked));
    }

    /// <summary>
    /// Lists every value of the enum T. DropDownList allows only listed values to be picked, and
    /// SelectedItem finds the current value among the boxed items by equality.
    /// </summary>
    private void Choice<T>(string label,string name,T value,Action<T> apply) where T:struct,Enum
    {
        var box=new ComboBox{Name=name,DropDownStyle=ComboBoxStyle.DropDownList,Width=200};
        box.Items.AddRange(Enum.GetValues(typeof(T)).Cast<object>().ToArray());box.SelectedItem=value;
        Row(label,box);_apply.Add(()=>apply((T)box.SelectedItem!));
    }

    private void Number(string label,string name,int value,int minimum,int maximum,Action<int> apply)
    {
        // Clamped before being assigned, because NumericUpDown throws ArgumentOutOfRangeException
        // when Value lies outside Minimum to Maximum.
        var box=new NumericUpDown{Name=name,Minimum=minimum,Maximum=maximum,Value=Math.Clamp(value,minimum,maximum),Width=80};
        Row(label,box);_apply.Add(()=>apply((int)box.Value));
    }

    private void Colour(string label,string name,Color value,Action<Color> apply)
    {
        // The button's BackColor is where the chosen colour lives until OK: the colour dialog
        // starts from it, a confirmed pick replaces it, and the apply closure reads it back.
        // Cancelling the colour dialog keeps the previous colour.
        var button=new Button{Name=name,BackColor=value,Width=80,Height=24,FlatStyle=FlatStyle.Flat};
        button.Click+=(_,_)=>{using var dialog=new ColorDialog{Color=button.BackColor,FullOpen=true};if(dialog.ShowDialog(this)==DialogResult.OK)button.BackColor=dialog.Color;};
        Row(label,button);_apply.Add(()=>apply(button.BackColor));
    }
}
