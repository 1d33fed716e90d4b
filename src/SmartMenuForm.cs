/*
 * Shows Rhino's floating Smart Menu: a single popup window, opened and closed by ToggleAt, with a
 * 6×5 grid of command tiles for the current menu page, up to 26 favourite tiles around that grid,
 * and a stack of menu tabs above it. Outside edit mode, clicking a tile closes the form and runs
 * the tile's macro, and the wheel, arrow keys or a tab click slide a newly built grid in over the
 * old one. In edit mode, tiles and tabs can be selected, dragged, grouped, added and removed. Each
 * change edits the shared _layout in place, then PersistNativeLayout saves it and
 * RebuildEntireLayout recreates the controls from it. Slot numbers, not list order, decide where a
 * tile is drawn, so EnsureGridSlots and EnsureFavouriteSlots run before any slot lookup.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Rhino;

namespace RhinoSmartMenu;

/// <summary>
/// At most one instance is shown at a time, through the static _current. The constructor is
/// private, so ToggleAt is the way to open it.
/// </summary>
internal sealed class SmartMenuForm : Form
{
    /// <summary>
    /// The menu grid is filled in reading order. Slot n sits at column n % 6 and row n / 6, so slot
    /// 13 is column 1, row 2.
    /// </summary>
    private const int GridColumns = 6;
    private const int GridRows = 5;
    /// <summary>
    /// There are 30 command slots per page. A page whose commands cannot all get a slot below this
    /// loses the surplus in EnsureGridSlots.
    /// </summary>
    private const int CommandGridCapacity = GridColumns * GridRows;
    /// <summary>
    /// Pixel sizes that UpdateClientSizeForMode and the layout row and column styles are built
    /// from. The cell height depends on the display mode through CellHeight.
    /// </summary>
    private const int CellWidth = 64;
    private const int IconOnlyCellHeight = 54;
    private const int TextAndIconCellHeight = 72;
    private const int MenuBarHeight = 34;
    /// <summary>
    /// This is zero, so the sixth layout row and the edit-mode term of the client-size sum add no
    /// height even when editing.
    /// </summary>
    private const int EditToolbarHeight = 0;
    /// <summary>
    /// The favourite count comes from the frame around the grid: 8 in the top row (slots 0–7), 10
    /// alternating beside the five grid rows (slots 8–17) and 8 in the bottom row (slots 18–25),
    /// giving 26.
    /// </summary>
    private const int MaximumFavourites = 26;
    /// <summary>
    /// AnimateMenuStep finishes a slide on its fourth tick of the 15 ms animation timer.
    /// </summary>
    private const int AnimationFrames = 4;
    private static readonly Color TextPrimary = Color.FromArgb(239, 242, 245);
    private static readonly Color TextMuted = Color.FromArgb(173, 181, 190);
    /// <summary>
    /// Fallback colour for a group label when no member of the group carries a GroupColor.
    /// </summary>
    private static readonly Color Cyan = Color.FromArgb(23, 209, 217);
    /// <summary>
    /// Colour used as the transparency key. It is passed to PerPixelAlphaWindow, used as Canvas
    /// when the background is hidden, and compared in ConfigureDropTarget to mark empty panels.
    /// </summary>
    private static readonly Color CanvasKey = Color.FromArgb(255, 0, 255);
    /// <summary>
    /// Only the window that ToggleAt created. FormClosed clears it only if it still points at this
    /// instance.
    /// </summary>
    private static SmartMenuForm? _current;
    /// <summary>
    /// Put on the Tag of canvas-coloured empty panels by ConfigureDropTarget, so they can be told
    /// apart from tiles whose Tag is a SmartCommand.
    /// </summary>
    internal const string EmptyDropZoneTag = "SmartMenu.EmptyDropZone";
    private readonly SmartMenuSettings _settings;
    private readonly SmartMenuLayout _layout;
    /// <summary>
    /// Both the viewport and the menu stack are reused across rebuilds. BuildMenuStack clears and
    /// refills the stack, and the viewport gets a new grid each time.
    /// </summary>
    private readonly Panel _menuViewport = new();
    private readonly TableLayoutPanel _menuStack = new();
    /// <summary>
    /// Header tab for the last menu. It is tracked separately because it lives in the header, not
    /// in _menuStack, but still needs active and inactive colouring.
    /// </summary>
    private ClippedCommandButton? _lastMenuButton;
    private readonly SmartMenuWheelFilter _wheelFilter;
    private readonly System.Windows.Forms.Timer _animationTimer = new() { Interval = 15 };
    private readonly System.Windows.Forms.Timer _tileTooltipTimer = new() { Interval = 550 };
    /// <summary>
    /// What the tooltip timer should show when it fires. HideTileTooltip clears both, so a stale
    /// tick shows nothing.
    /// </summary>
    private Button? _pendingTooltipButton;
    private string? _pendingTooltipText;
    private PerPixelAlphaWindow? _layeredWindow;
    /// <summary>
    /// During a slide, _activeGrid moves out and _incomingGrid moves in. Otherwise _incomingGrid is
    /// null and _activeGrid fills the viewport.
    /// </summary>
    private Panel? _activeGrid;
    private Panel? _incomingGrid;
    /// <summary>
    /// RestoreLastMenu replaces this in the constructor. It only matters as the clamped fallback
    /// when no remembered toolbar id matches: it becomes 0 for a single menu and stays 1 otherwise.
    /// </summary>
    private int _menuIndex = 1;
    private int _targetMenuIndex;
    private int _animationFrame;
    private int _animationDirection;
    private bool _animating;
    /// <summary>
    /// While true, losing activation does not close the form. Edit mode and every dialog or context
    /// menu set it, and they restore it to _editMode afterwards.
    /// </summary>
    private bool _suppressDeactivate;
    private bool _editMode;
    /// <summary>
    /// Blocks the wheel filter while a modal dialog is up, so scrolling in the dialog does not
    /// switch menus behind it.
    /// </summary>
    private bool _modalDialogOpen;
    /// <summary>
    /// Press position shared by tile drags and tab drags. A drag starts only once the mouse leaves
    /// the system drag rectangle centred here.
    /// </summary>
    private Point _dragStart;
    private TileDragPayload? _pendingDrag;
    /// <summary>
    /// Set by a DragDrop handler. If a tile drag ends without it, the layout is rebuilt to undo the
    /// cell moves made by the live reflow preview.
    /// </summary>
    private bool _tileDropCommitted;
    private MenuDragPayload? _pendingMenuDrag;
    /// <summary>
    /// SmartCommand is a record, so these sets match by value. Any `with` copy that changes a field
    /// no longer matches, which is why edits clear the selection afterwards.
    /// </summary>
    private readonly HashSet<SmartCommand> _selectedCommands = new();
    private readonly HashSet<SmartCommand> _selectedFavourites = new();
    /// <summary>
    /// Grid slot of the last plain or Ctrl click, used as one end of a Shift range. A value of -1
    /// means no anchor, so Shift-click behaves like a plain add.
    /// </summary>
    private int _selectionAnchor = -1;
    private int _favouriteSelectionAnchor = -1;
    /// <summary>
    /// Last slot the reflow preview was computed for. It is reset on each new press, so the preview
    /// reruns only when the hovered slot changes.
    /// </summary>
    private int _lastDragPreviewSlot = -1;

    private Color Surface => _settings.BackgroundColor;
    /// <summary>
    /// When the background is hidden, every canvas area is painted in the key colour so the layered
    /// window can treat it as see-through.
    /// </summary>
    private Color Canvas => _settings.ShowBackground ? Surface : CanvasKey;
    private int ItemBorderWidth => _settings.ItemBordersEnabled ? _settings.ItemBorderThickness : 0;
    private int CellHeight => _settings.DisplayMode == ButtonDisplayMode.TextAndIcon ? TextAndIconCellHeight : IconOnlyCellHeight;
    /// <summary>
    /// Adds an extra extended-style flag to those the base form would use, each time the window
    /// handle is created.
    /// </summary>
    protected override CreateParams CreateParams { get { var parameters = base.CreateParams; parameters.ExStyle |= 0x80; return parameters; } }

    private enum DropKind { Command, Favourite, Menu }
    /// <summary>
    /// Index is a favourite slot (0–25), a command slot (0–29), or int.MaxValue for a menu tab.
    /// MenuIndex is the page the target belongs to.
    /// </summary>
    private sealed record TileDropTarget(DropKind Kind, int Index, int MenuIndex);

    /// <summary>
    /// Commands holds one tile, or a whole multi-selection ordered by slot. SourceMenuIndex is -1
    /// when the tiles come from the favourites.
    /// </summary>
    private sealed record TileDragPayload(IReadOnlyList<SmartCommand> Commands, bool Favourite, int SourceMenuIndex)
    {
        public SmartCommand Command => Commands[0];
    }

    private sealed record MenuDragPayload(int SourceMenuIndex);

    private SmartMenuForm(Point cursorScreenPoint)
    {
        _settings = SmartMenuSettings.Load();
        _layout = NativeRuiLayoutProvider.LoadOrPrototype();
        // The counts are taken before slot normalisation. The slot helpers drop only entries they
        // cannot place, so a changed count means data was discarded. For example, a page with 32
        // commands keeps 30, and the trimmed layout is saved at once.
        var commandCount = _layout.Menus.Sum(page => page.Commands.Count);
        var favouriteCount = _layout.Favourites.Count;
        foreach (var page in _layout.Menus)
            EnsureGridSlots(page);
        EnsureFavouriteSlots();
        if (commandCount != _layout.Menus.Sum(page => page.Commands.Count) || favouriteCount != _layout.Favourites.Count)
        {
            NativeRuiLayoutProvider.Save(_layout);
            SmartMenuGroupStore.Save(_layout);
        }
        NativeRhinoButtonEditorBridge.SynchronizeLayoutIcons(_layout);
        // This must run before BuildLayout, because BuildBody builds the grid for _menuIndex.
        RestoreLastMenu();
        // A positive wheel delta (wheel up) moves to the previous menu and a negative one to the
        // next. This is the same mapping as the form, viewport, tab and tile MouseWheel handlers.
        _wheelFilter = new SmartMenuWheelFilter(
            delta => { if (!_modalDialogOpen) QueueMenuChange(delta > 0 ? -1 : 1); });
        _wheelFilter.CanCapture = () => !_modalDialogOpen;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = CanvasKey;
        // The client size is set before the controls are added, because the location on the next
        // lines is centred using ClientSize.
        UpdateClientSizeForMode();
        FormBorderStyle = FormBorderStyle.None;
        KeyPreview = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        Opacity = 1.0;
        Font = new Font("Segoe UI", 9f);
        DoubleBuffered = true;
        // The viewport outlives every rebuild, so its handlers are added once, here.
        _menuViewport.MouseWheel += (_, event_) => QueueMenuChange(event_.Delta > 0 ? -1 : 1);
        // Skipped during a slide, because AnimateMenuStep positions both grids itself and finally
        // resizes the surviving one.
        _menuViewport.Resize += (_, _) => { if (!_animating && _activeGrid is not null) { _activeGrid.Location = Point.Empty; _activeGrid.Size = _menuViewport.ClientSize; } };
        Controls.Add(BuildLayout());
        // Centres the window on the cursor and then pulls it inside the screen's working area. For
        // example, a 532-pixel-wide window opened with the cursor at x = 100 wants x = -166 and is
        // moved to the area's left edge plus 8.
        Location = ClampToWorkingArea(new Point(cursorScreenPoint.X - ClientSize.Width / 2, cursorScreenPoint.Y - ClientSize.Height / 2), ClientSize);
        _animationTimer.Tick += (_, _) => AnimateMenuStep();
        // The timer fires once per hover. The tooltip is shown only if the button still exists and
        // the cursor is still over it after 550 ms.
        _tileTooltipTimer.Tick += (_, _) =>
        {
            _tileTooltipTimer.Stop();
            if (_pendingTooltipButton is not null && !_pendingTooltipButton.IsDisposed &&
                !string.IsNullOrWhiteSpace(_pendingTooltipText) && _pendingTooltipButton.ClientRectangle.Contains(_pendingTooltipButton.PointToClient(Cursor.Position)))
                TileTooltipPopup.ShowFor(_pendingTooltipText, _pendingTooltipButton.RectangleToScreen(_pendingTooltipButton.ClientRectangle), _settings.CornerRadius);
        };
        MouseWheel += (_, event_) => QueueMenuChange(event_.Delta > 0 ? -1 : 1);
        KeyDown += (_, event_) =>
        {
            // Escape leaves edit mode first. A second Escape closes the menu.
            if (event_.KeyCode == Keys.Escape)
            {
                if (_editMode) ExitEditMode();
                else Close();
            }
            if (event_.KeyCode == Keys.Up) QueueMenuChange(-1);
            if (event_.KeyCode == Keys.Down) QueueMenuChange(1);
        };
        // Any switch to another window closes the menu, unless edit mode or an open dialog has set
        // _suppressDeactivate.
        Deactivate += (_, _) =>
        {
            GroupNamePopup.CloseCurrent();
            HideTileTooltip();
            if (!_suppressDeactivate) Close();
        };
        VisibleChanged += (_, _) =>
        {
            if (!Visible)
            {
                GroupNamePopup.CloseCurrent();
                HideTileTooltip();
            }
        };
        // Releases what the form owns and frees the single-instance slot, so the next ToggleAt
        // opens a new menu.
        FormClosed += (_, _) =>
        {
            GroupNamePopup.CloseCurrent();
            HideTileTooltip();
            _animationTimer.Stop();
            _wheelFilter.Dispose();
            _tileTooltipTimer.Dispose();
            _layeredWindow?.Dispose();
            _layeredWindow = null;
            if (ReferenceEquals(_current, this)) _current = null;
        };
    }

    /// <summary>
    /// Calling it while a menu is open closes that menu instead, so one shortcut both opens and
    /// dismisses it.
    /// </summary>
    public static void ToggleAt(Point cursorScreenPoint)
    {
        if (_current is not null && !_current.IsDisposed)
        {
            CloseCurrent();
            return;
        }
        _current = new SmartMenuForm(cursorScreenPoint);
        _current.Show();
        _current.Activate();
        _current.Focus();
    }

    public static void CloseCurrent()
    {
        if (_current is null || _current.IsDisposed) return;
        _current.Close();
        _current = null;
    }

    /// <summary>
    /// The layered window is created once, after the handle exists. Its alpha comes from the
    /// opacity percentage, and Update is called before the first show.
    /// </summary>
    protected override void OnLoad(EventArgs event_)
    {
        base.OnLoad(event_);
        ApplyRoundedRegion();
        UpdateMenuStack();
        _layeredWindow ??= new PerPixelAlphaWindow(this, CanvasKey);
        _layeredWindow.GlobalAlpha = PercentToAlpha(_settings.OpacityPercent);
        _layeredWindow.Update();
    }

    protected override void OnShown(EventArgs event_)
    {
        base.OnShown(event_);
        // The layered window starts only after the form is shown, so it starts from the visible
        // form.
        _layeredWindow?.Start();
    }

    protected override void OnSizeChanged(EventArgs event_)
    {
        base.OnSizeChanged(event_);
        ApplyRoundedRegion();
    }

    protected override void OnPaint(PaintEventArgs event_)
    {
        base.OnPaint(event_);
    }

    /// <summary>
    /// The root layout has two columns: eight cells for the menu, plus one more in edit mode for
    /// the add button. The rows from top to bottom are the tab stack, a 32-pixel header, the top
    /// favourite row, the grid body with its bottom favourite row, and two zero-height rows.
    /// </summary>
    private Control BuildLayout()
    {
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Canvas, Padding = new Padding(10), ColumnCount = 2, RowCount = 6 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, CellWidth * 8));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, _editMode ? CellWidth : 0));
        // The last menu sits in the header, so the stack needs one bar per menu except the last,
        // plus the add bar in edit mode. For example, 4 menus in edit mode give 4 × 34 = 136
        // pixels.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, MenuBarHeight * Math.Max(0, _layout.Menus.Count - 1 + (_editMode ? 1 : 0))));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, CellHeight));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, CellHeight * (GridRows + 1)));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, _editMode ? EditToolbarHeight : 0));
        root.Controls.Add(BuildMenuStack(), 0, 0);
        root.Controls.Add(BuildHeader(), 0, 1);
        root.Controls.Add(BuildTopFavourites(), 0, 2);
        root.Controls.Add(BuildBody(), 0, 3);
        if (_editMode)
        {
            var addPanel = new Panel { Dock = DockStyle.Fill, BackColor = Canvas, Margin = Padding.Empty };
            var add = HeaderButton("+");
            add.Dock = DockStyle.None;
            add.Size = new Size(60, CellHeight - 4);
            add.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            // The panel has no real size yet when this runs, so the Resize handler below moves the
            // button to the bottom-left once the layout sizes the panel.
            add.Location = new Point(2, Math.Max(2, addPanel.ClientSize.Height - add.Height - 2));
            addPanel.Resize += (_, _) => add.Location = new Point(2, Math.Max(2, addPanel.ClientSize.Height - add.Height - 2));
            add.BackColor = Color.FromArgb(220, 75, 82);
            add.Font = new Font("Segoe UI Semibold", 20f, FontStyle.Bold);
            add.TextAlign = ContentAlignment.MiddleCenter;
            add.AccessibleName = "Add command";
            add.Click += (_, _) => AddCommandInline();
            addPanel.Controls.Add(add);
            root.Controls.Add(addPanel, 1, 3);
        }
        // The tab buttons have just been created with the neutral header colour, so the active and
        // inactive colours are applied here.
        UpdateMenuStack();
        return root;
    }

    /// <summary>
    /// Tab buttons span columns 2–5, so they line up with the header tab above the grid. Each Tag
    /// holds the menu index, which UpdateMenuStack reads.
    /// </summary>
    private Control BuildMenuStack()
    {
        _menuStack.Controls.Clear(); _menuStack.ColumnStyles.Clear(); _menuStack.RowStyles.Clear();
        _menuStack.Dock = DockStyle.Fill; _menuStack.BackColor = Canvas;
        _menuStack.ColumnCount = 8; _menuStack.RowCount = Math.Max(1, _layout.Menus.Count - 1 + (_editMode ? 1 : 0)); _menuStack.Margin = Padding.Empty;
        for (var column = 0; column < 8; column++) _menuStack.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, CellWidth));
        var firstIndex = 0;
        if (_editMode)
        {
            _menuStack.RowStyles.Add(new RowStyle(SizeType.Absolute, MenuBarHeight));
            var add = HeaderButton("+ ADD Menu"); add.BackColor = Color.FromArgb(220, 75, 82);
            add.Click += (_, _) => AddMenuInline();
            _menuStack.Controls.Add(add, 2, 0); _menuStack.SetColumnSpan(add, 4);
            firstIndex = 1;
        }
        // Menu indexes 0 to Count - 2 go here. In edit mode they are shifted down one row, below
        // the add bar.
        for (var row = 0; row < _layout.Menus.Count - 1; row++)
        {
            _menuStack.RowStyles.Add(new RowStyle(SizeType.Absolute, MenuBarHeight));
            var index = row;
            var button = HeaderButton(_layout.Menus[index].Name);
            button.Tag = index; button.Margin = new Padding(2); button.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            button.Click += (_, _) => QueueMenuChangeTo(index);
            button.MouseUp += (_, event_) => { if (_editMode && event_.Button == MouseButtons.Right) ShowMenuContextMenu(button, index); };
            button.MouseWheel += (_, event_) => QueueMenuChange(event_.Delta > 0 ? -1 : 1);
            ConfigureMenuBarDrag(button, index);
            // Dropping a tile on a tab targets that menu with Index int.MaxValue. ApplyTileDrop
            // replaces it with the page's command count, so the tile goes to the first slot after
            // the page's tile count, making room if that slot is taken.
            ConfigureDropTarget(button, new TileDropTarget(DropKind.Menu, int.MaxValue, index));
            _menuStack.Controls.Add(button, 2, row + firstIndex); _menuStack.SetColumnSpan(button, 4);
        }
        return _menuStack;
    }

    /// <summary>
    /// The header has eight columns: pencil toggle at 1, last-menu tab across 2–5, settings at 6.
    /// The outer columns stay empty so the buttons align with the grid.
    /// </summary>
    private Control BuildHeader()
    {
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Canvas, ColumnCount = 8, RowCount = 1, Margin = Padding.Empty };
        for (var column = 0; column < 8; column++) table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, CellWidth));
        var edit = HeaderIconButton("Rhino.UI.Resources.svg.pencil.svg", _editMode ? "Finish editing" : "Edit Smart Menu");
        edit.Click += (_, _) => { if (_editMode) ExitEditMode(); else EnterEditMode(); };
        // At least one menu must exist here. RemoveMenuInline and the delete item both refuse to
        // drop the last one.
        var lastIndex = _layout.Menus.Count - 1;
        _lastMenuButton = HeaderButton(_layout.Menus[lastIndex].Name);
        _lastMenuButton.Tag = lastIndex;
        _lastMenuButton.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
        _lastMenuButton.Click += (_, _) => QueueMenuChangeTo(lastIndex);
        _lastMenuButton.MouseUp += (_, event_) => { if (_editMode && event_.Button == MouseButtons.Right) ShowMenuContextMenu(_lastMenuButton, lastIndex); };
        _lastMenuButton.MouseWheel += (_, event_) => QueueMenuChange(event_.Delta > 0 ? -1 : 1);
        ConfigureMenuBarDrag(_lastMenuButton, lastIndex);
        ConfigureDropTarget(_lastMenuButton, new TileDropTarget(DropKind.Menu, int.MaxValue, lastIndex));
        var settings = HeaderIconButton("Rhino.UI.Resources.svg.Standard_Standard_Tools_Options.svg", "Smart Menu settings");
        settings.Click += (_, _) => ShowSettings();
        table.Controls.Add(edit, 1, 0);
        table.Controls.Add(_lastMenuButton, 2, 0); table.SetColumnSpan(_lastMenuButton, 4);
        table.Controls.Add(settings, 6, 0);
        return table;
    }

    private Control BuildTopFavourites()
    {
        EnsureFavouriteSlots();
        // ToDictionary would throw on two favourites with the same slot. EnsureFavouriteSlots has
        // just made slots unique.
        var byPosition = _layout.Favourites.Where(command => command.GridSlot is >= 0 and < MaximumFavourites).ToDictionary(command => command.GridSlot!.Value);
        var row = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Canvas, ColumnCount = 8, RowCount = 1, Padding = Padding.Empty, Margin = Padding.Empty };
        row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        for (var column = 0; column < 8; column++) row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 12.5f));
        // Favourite slots 0–7 fill the top row. A missing favourite leaves a spacer that still
        // accepts drops into that slot.
        for (var slot = 0; slot < 8; slot++)
        {
            Control control = byPosition.TryGetValue(slot, out var command) ? CreateCommandButton(command, true) : Spacer();
            ConfigureDropTarget(control, new TileDropTarget(DropKind.Favourite, slot, _menuIndex));
            row.Controls.Add(control, slot, 0);
        }
        return row;
    }

    private Control BuildBody()
    {
        EnsureFavouriteSlots();
        var favourites = _layout.Favourites.Where(command => command.GridSlot is >= 0 and < MaximumFavourites).ToDictionary(command => command.GridSlot!.Value);
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Canvas, ColumnCount = 8, RowCount = GridRows + 1, Margin = Padding.Empty };
        // Favourites 8 through 17 alternate between the left and right columns.
        // The middle six columns hold the menu grid.
        for (var column = 0; column < 8; column++) body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, CellWidth));
        for (var row = 0; row < GridRows + 1; row++) body.RowStyles.Add(new RowStyle(SizeType.Absolute, CellHeight));
        // Each pass of this loop fills one grid row. For pair 2, slot 12 goes to column 0 and slot
        // 13 to column 7, both in row 2.
        for (var pair = 0; pair < GridRows; pair++)
        {
            var firstSlot = pair * 2;
            var secondSlot = firstSlot + 1;
            var leftSlot = 8 + firstSlot;
            var rightSlot = 8 + secondSlot;
            Control left = favourites.TryGetValue(leftSlot, out var leftCommand) ? CreateCommandButton(leftCommand, true) : Spacer();
            Control right = favourites.TryGetValue(rightSlot, out var rightCommand) ? CreateCommandButton(rightCommand, true) : Spacer();
            ConfigureDropTarget(left, new TileDropTarget(DropKind.Favourite, leftSlot, _menuIndex));
            ConfigureDropTarget(right, new TileDropTarget(DropKind.Favourite, rightSlot, _menuIndex));
            body.Controls.Add(left, 0, pair); body.Controls.Add(right, 7, pair);
        }
        _menuViewport.Dock = DockStyle.Fill; _menuViewport.BackColor = Canvas; _menuViewport.Margin = Padding.Empty; _menuViewport.AutoScroll = false;
        // The viewport spans the six middle columns and the first five rows. The grid inside it is
        // positioned by hand, not docked, so it can slide during an animation.
        _activeGrid = BuildMenuGrid(_layout.Menus[_menuIndex]);
        _activeGrid.Location = Point.Empty;
        _activeGrid.Size = _menuViewport.ClientSize;
        _activeGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _menuViewport.Controls.Add(_activeGrid);
        body.Controls.Add(_menuViewport, 1, 0);
        body.SetColumnSpan(_menuViewport, GridColumns);
        body.SetRowSpan(_menuViewport, GridRows);

        // Favourites 18 through 25 run left-to-right below the grid.
        for (var column = 0; column < 8; column++)
        {
            var absoluteSlot = 18 + column;
            Control control = favourites.TryGetValue(absoluteSlot, out var command) ? CreateCommandButton(command, true) : Spacer();
            ConfigureDropTarget(control, new TileDropTarget(DropKind.Favourite, absoluteSlot, _menuIndex));
            body.Controls.Add(control, column, GridRows);
        }
        return body;
    }

    /// <summary>
    /// The grid sits in a plain host panel, so group labels can be layered above the table and a
    /// whole grid can be moved as one control during a slide.
    /// </summary>
    private Panel BuildMenuGrid(SmartMenuPage page)
    {
        // Run before the dictionary is built, because duplicate or missing slots would make
        // ToDictionary throw or hide tiles.
        EnsureGridSlots(page);
        var host = new Panel { BackColor = Canvas };
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Canvas, ColumnCount = GridColumns, RowCount = GridRows, Margin = Padding.Empty };
        for (var column = 0; column < GridColumns; column++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / GridColumns));
        for (var row = 0; row < GridRows; row++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / GridRows));
        var groups = new Dictionary<string, List<Button>>(StringComparer.OrdinalIgnoreCase);
        var groupLabels = new Dictionary<string, Label>(StringComparer.OrdinalIgnoreCase);
        var byPosition = page.Commands.Where(command => command.GridSlot is >= 0 and < CommandGridCapacity).ToDictionary(command => command.GridSlot!.Value);
        for (var slot = 0; slot < CommandGridCapacity; slot++)
        {
            // Empty slots get spacers that are drop targets for their own slot, so a tile can be
            // dropped into a hole. The page's index is looked up in the menu list instead of using
            // _menuIndex, because this also builds the incoming grid.
            if (!byPosition.TryGetValue(slot, out var command)) { var empty = Spacer(); ConfigureDropTarget(empty, new TileDropTarget(DropKind.Command, slot, _layout.Menus.IndexOf(page))); grid.Controls.Add(empty, slot % GridColumns, slot / GridColumns); continue; }
            var button = CreateCommandButton(command, false);
            ConfigureDropTarget(button, new TileDropTarget(DropKind.Command, slot, _layout.Menus.IndexOf(page)));
            grid.Controls.Add(button, slot % GridColumns, slot / GridColumns);
            // Group hover popups are wired only outside edit mode and only when the setting allows
            // them. Tiles are collected per name, ignoring case.
            if (command.GroupName is not null && !_editMode && _settings.ShowGroupNamesOnHover) { if (!groups.TryGetValue(command.GroupName, out var members)) groups[command.GroupName] = members = new List<Button>(); members.Add(button); }
        }
        host.Controls.Add(grid);
        foreach (var pair in groups)
        {
            // The popup takes the first member's group colour, or cyan if no member has one.
            var color = pair.Value.Select(button => button.Tag).OfType<SmartCommand>().Select(command => command.GroupColor).FirstOrDefault() ?? Cyan;
            // The label stays hidden. HighlightGroup only reads its Text and shows the name in a
            // GroupNamePopup instead.
            var label = new Label { Text = pair.Key, AutoSize = true, BackColor = color, ForeColor = _settings.TextColor, Font = new Font("Segoe UI Semibold", 8f, FontStyle.Bold), Padding = new Padding(6, 2, 6, 2), Visible = false, Enabled = false };
            groupLabels[pair.Key] = label;
            host.Controls.Add(label); label.BringToFront();
            foreach (var button in pair.Value)
            {
                button.MouseEnter += (_, _) => HighlightGroup(host, pair.Value, label, color, true);
                button.MouseLeave += (_, _) =>
                {
                    // The popup is kept while the cursor moves onto another tile of the same
                    // group. It closes only when the cursor is over none of the members, checked
                    // in the grid's coordinates.
                    var cursor = host.PointToClient(Cursor.Position);
                    if (!pair.Value.Any(member => member.Bounds.Contains(grid.PointToClient(host.PointToScreen(cursor))))) HighlightGroup(host, pair.Value, label, color, false);
                };
            }
        }
        return host;
    }

    private Button CreateCommandButton(SmartCommand command, bool favourite)
    {
        var mode = _settings.DisplayMode;
        // A group colour overrides the page tile colour, but favourites always use the favourite
        // tile colour.
        var tileColor = command.GroupColor ?? _settings.CommandTileColor;
        var button = new ClippedCommandButton
        {
            Dock = DockStyle.Fill,
            Text = mode == ButtonDisplayMode.IconOnly ? string.Empty : command.Label,
            Image = mode == ButtonDisplayMode.TextOnly ? null : RhinoIconProvider.GetFitted(command.IconResource, 36),
            ImageAlign = ContentAlignment.MiddleCenter,
            TextAlign = mode == ButtonDisplayMode.TextOnly ? ContentAlignment.MiddleCenter : ContentAlignment.BottomCenter,
            TextImageRelation = TextImageRelation.ImageAboveText,
            ForeColor = _settings.TextColor,
            BackColor = favourite ? _settings.FavouriteTileColor : tileColor,
            HoverHighlightEnabled = _settings.TileHighlightsEnabled,
            HoverHighlightColor = _settings.ActiveMenuColor,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 8f),
            Margin = new Padding(2),
            Padding = Padding.Empty,
            Cursor = Cursors.Hand,
            TabStop = false,
            AutoEllipsis = false,
            AccessibleName = command.Label,
            Tag = command
        };
        button.ShowIcon = mode != ButtonDisplayMode.TextOnly;
        button.ShowLabel = mode != ButtonDisplayMode.IconOnly;
        button.CornerRadius = _settings.CornerRadius;
        button.SelectedForEdit = favourite ? _selectedFavourites.Contains(command) : _selectedCommands.Contains(command);
        button.FlatAppearance.BorderSize = ItemBorderWidth;
        button.FlatAppearance.BorderColor = _settings.ItemBorderColor;
        // Makes the flat style's mouse-over fill equal the normal fill, so the standard flat hover
        // does not change the fill.
        button.FlatAppearance.MouseOverBackColor = button.BackColor;
        button.Click += (_, _) => HandleCommandClick(command, favourite);
        button.MouseDown += (_, event_) =>
        {
            // In edit mode, right-click opens the tile menu, and only a left press arms a drag.
            // Outside edit mode nothing is armed, so the Click handler runs the macro.
            if (_editMode && event_.Button == MouseButtons.Right)
            {
                ShowTileContextMenu(button, command, favourite);
                return;
            }
            if (!_editMode || event_.Button != MouseButtons.Left) return;
            _dragStart = event_.Location;
            var selection = favourite ? _selectedFavourites : _selectedCommands;
            // Pressing a tile that is part of a multi-selection drags the whole selection, ordered
            // by slot with slotless ones last. Any other press drags only this tile.
            var payloadCommands = selection.Contains(command) && selection.Count > 1
                ? selection.OrderBy(item => item.GridSlot ?? int.MaxValue).ToArray()
                : new[] { command };
            _pendingDrag = new TileDragPayload(payloadCommands, favourite, favourite ? -1 : _menuIndex);
            _lastDragPreviewSlot = -1;
        };
        button.MouseMove += (_, event_) =>
        {
            // The drag starts only while the left button is still down and the mouse has left the
            // drag rectangle. For a 4×4 drag size, that rectangle spans 2 pixels either side of
            // the press point.
            if (!_editMode || _pendingDrag is null || (Control.MouseButtons & MouseButtons.Left) == 0) return;
            var dragSize = SystemInformation.DragSize;
            var dragBounds = new Rectangle(_dragStart.X - dragSize.Width / 2, _dragStart.Y - dragSize.Height / 2, dragSize.Width, dragSize.Height);
            if (dragBounds.Contains(event_.Location)) return;
            var payload = _pendingDrag;
            // Cleared before DoDragDrop, so further MouseMove events during the same press cannot
            // start a second drag.
            _pendingDrag = null;
            var data = new DataObject();
            data.SetData(typeof(TileDragPayload), payload);
            if (_layeredWindow is not null)
            {
                _layeredWindow.DropTargetsActive = true;
                _layeredWindow.Update();
            }
            try
            {
                _tileDropCommitted = false;
                // DoDragDrop blocks until the drop or cancel. A favourite can only be moved, while
                // a page tile may be copied into the favourites or moved.
                button.DoDragDrop(data, payload.Favourite ? DragDropEffects.Move : DragDropEffects.Copy | DragDropEffects.Move);
            }
            finally
            {
                if (_layeredWindow is not null)
                {
                    _layeredWindow.DropTargetsActive = false;
                    _layeredWindow.Update();
                }
                // With no committed drop, the cells rearranged by PreviewTileReflow would stay out
                // of step with the unchanged layout, so everything is rebuilt from data.
                if (!_tileDropCommitted && !IsDisposed) RebuildEntireLayout();
            }
        };
        button.MouseUp += (_, _) => _pendingDrag = null;
        button.MouseUp += (_, event_) =>
        {
            if (event_.Button != MouseButtons.Right) return;
            if (_editMode) return;
            // Outside edit mode, a right-click runs the tile's optional second macro. The left
            // macro runs from Click.
            if (!string.IsNullOrWhiteSpace(command.RightMacro)) Execute(command.RightMacro!);
        };
        button.MouseWheel += (_, event_) => QueueMenuChange(event_.Delta > 0 ? -1 : 1);
        // The tooltip uses the tile's Tooltip, falling back to its label, with the right-click
        // hint on a new line. For example, label "A" with right tooltip "B" gives "A\nRight-click:
        // B".
        var tooltip = string.IsNullOrWhiteSpace(command.Tooltip) ? command.Label : command.Tooltip;
        if (!string.IsNullOrWhiteSpace(command.RightTooltip))
            tooltip = string.IsNullOrWhiteSpace(tooltip) ? "Right-click: " + command.RightTooltip! : tooltip + "\nRight-click: " + command.RightTooltip!;
        if (!string.IsNullOrWhiteSpace(tooltip))
        {
            button.MouseEnter += (_, _) => BeginTileTooltip(button, tooltip);
            button.MouseLeave += (_, _) => HideTileTooltip();
            button.MouseDown += (_, _) => HideTileTooltip();
        }
        return button;
    }

    private void BeginTileTooltip(Button button, string text)
    {
        // The previous pending tooltip is cancelled first, so only the most recently entered tile
        // can show one. Edit mode and the setting suppress tooltips entirely.
        HideTileTooltip();
        if (_editMode || !_settings.ShowTileTooltips) return;
        _pendingTooltipButton = button;
        _pendingTooltipText = text;
        _tileTooltipTimer.Start();
    }

    private void HideTileTooltip()
    {
        _tileTooltipTimer.Stop();
        _pendingTooltipButton = null;
        _pendingTooltipText = null;
        TileTooltipPopup.CloseCurrent();
    }

    private void HighlightGroup(Panel host, IReadOnlyList<Button> buttons, Label label, Color color, bool active)
    {
        label.Visible = false;
        if (active && buttons.Count > 0)
        {
            // The popup covers the union of all members' screen rectangles, so it frames the whole
            // group even across rows.
            var bounds = buttons[0].Parent!.RectangleToScreen(buttons[0].Bounds);
            foreach (var button in buttons.Skip(1)) bounds = Rectangle.Union(bounds, button.Parent!.RectangleToScreen(button.Bounds));
            GroupNamePopup.ShowFor(label.Text, color, _settings.TextColor, bounds, _settings.CornerRadius);
        }
        else GroupNamePopup.CloseCurrent();
    }

    /// <summary>
    /// Only the sign of the direction is used, so any wheel delta moves exactly one menu.
    /// </summary>
    private void QueueMenuChange(int direction) => QueueMenuChangeTo(_menuIndex + Math.Sign(direction));

    private void QueueMenuChangeTo(int targetIndex)
    {
        GroupNamePopup.CloseCurrent();
        // Requests are ignored during a slide and for the current menu. Out-of-range targets are
        // dropped, so there is no wrap-around past the first or last menu.
        if (_animating || _layout.Menus.Count < 2 || targetIndex == _menuIndex) return;
        if (targetIndex < 0 || targetIndex >= _layout.Menus.Count) return;
        _animationDirection = Math.Sign(targetIndex - _menuIndex);
        _targetMenuIndex = targetIndex;
        _animationFrame = 0; _animating = true;
        _incomingGrid = BuildMenuGrid(_layout.Menus[_targetMenuIndex]);
        _incomingGrid.Size = _menuViewport.ClientSize;
        // The new grid starts one viewport height below the old one when moving to a higher index,
        // or above it when moving to a lower index, and is drawn in front.
        _incomingGrid.Location = new Point(0, _animationDirection > 0 ? _menuViewport.Height : -_menuViewport.Height);
        _incomingGrid.Anchor = AnchorStyles.None;
        _menuViewport.Controls.Add(_incomingGrid);
        _incomingGrid.BringToFront();
        _animationTimer.Start();
    }

    private void AnimateMenuStep()
    {
        if (_activeGrid is null || _incomingGrid is null) return;
        _animationFrame++;
        // Uses a cubic ease-out of the frame fraction. The frames give 0.25 → 0.578, 0.5 → 0.875,
        // 0.75 → 0.984 and 1 → 1, so most of the movement happens in the first tick.
        var linear = Math.Min(1.0, _animationFrame / (double)AnimationFrames);
        var progress = 1 - Math.Pow(1 - linear, 3);
        var height = _menuViewport.Height;
        // Both grids move together by the same eased distance. For example, moving down with a
        // 300-pixel viewport, frame 1 puts the old grid at -173 and the new one at 126.
        var activeOffset = (int)(-_animationDirection * progress * height);
        var incomingOffset = (int)(_animationDirection * height - _animationDirection * progress * height);
        _activeGrid.Location = new Point(0, activeOffset);
        _incomingGrid.Location = new Point(0, incomingOffset);
        UpdateMenuStackAnimation(progress);
        if (linear < 1) return;
        _animationTimer.Stop();
        // The outgoing grid and its tiles are disposed here. The incoming grid takes its place and
        // is anchored again so later viewport resizes stretch it.
        _menuViewport.Controls.Remove(_activeGrid); _activeGrid.Dispose();
        _activeGrid = _incomingGrid; _incomingGrid = null;
        _activeGrid.Location = Point.Empty;
        _activeGrid.Size = _menuViewport.ClientSize;
        _activeGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        // A selection belongs to one page, so it is dropped when the shown page changes in edit
        // mode.
        _menuIndex = _targetMenuIndex; RememberActiveMenu(); if (_editMode) ClearEditSelection();
        _animating = false; UpdateMenuStack();
    }

    private void UpdateMenuStackAnimation(double progress)
    {
        var amount = (float)Math.Clamp(progress, 0d, 1d);
        var buttons = _menuStack.Controls.OfType<ClippedCommandButton>().ToList();
        if (_lastMenuButton is not null) buttons.Add(_lastMenuButton);
        foreach (var button in buttons)
        {
            if (button.Tag is int menuIndex)
            {
                // The old tab fades from the active colour to the inactive one while the target
                // tab does the reverse, by the same eased amount. The other tabs stay inactive.
                button.BackColor = menuIndex == _menuIndex
                    ? Blend(_settings.ActiveMenuColor, _settings.InactiveMenuColor, amount)
                    : menuIndex == _targetMenuIndex
                        ? Blend(_settings.InactiveMenuColor, _settings.ActiveMenuColor, amount)
                        : _settings.InactiveMenuColor;
                button.ForeColor = _settings.TextColor;
                button.Invalidate();
            }
        }
    }

    private void UpdateMenuStack()
    {
        // The tabs in the stack and the header tab are treated alike. Only buttons whose Tag is a
        // menu index are coloured.
        var buttons = _menuStack.Controls.OfType<ClippedCommandButton>().ToList();
        if (_lastMenuButton is not null) buttons.Add(_lastMenuButton);
        foreach (var button in buttons)
        {
            if (button.Tag is int menuIndex)
            {
                var active = menuIndex == _menuIndex;
                button.BackColor = active ? _settings.ActiveMenuColor : _settings.InactiveMenuColor;
                button.ForeColor = _settings.TextColor; button.FlatAppearance.BorderColor = _settings.ItemBorderColor;
                button.CornerRadius = _settings.CornerRadius; button.Invalidate();
            }
        }
    }

    /// <summary>
    /// Shared look for tabs and header buttons: neutral fill, the settings' text colour, and the
    /// configured corners and borders.
    /// </summary>
    private ClippedCommandButton HeaderButton(string text) => new()
    {
        Dock = DockStyle.Fill, Text = text, FlatStyle = FlatStyle.Flat,
        BackColor = Color.FromArgb(62, 65, 68), ForeColor = _settings.TextColor,
        Font = new Font("Segoe UI Semibold", 8f, FontStyle.Bold), Margin = new Padding(2),
        TabStop = false, ShowIcon = false, ShowLabel = true, CornerRadius = _settings.CornerRadius,
        FlatAppearance = { BorderColor = _settings.ItemBorderColor, BorderSize = ItemBorderWidth }
    };

    private ClippedCommandButton HeaderIconButton(string iconResource, string tooltip)
    {
        var button = HeaderButton(string.Empty);
        button.Image = RhinoIconProvider.Get(iconResource, 20);
        button.ShowIcon = true;
        button.ShowLabel = false;
        button.AccessibleName = tooltip;
        var toolTip = new ToolTip();
        toolTip.SetToolTip(button, tooltip);
        // The tooltip component is disposed with its button, since rebuilds dispose old header
        // buttons.
        button.Disposed += (_, _) => toolTip.Dispose();
        return button;
    }

    /// <summary>
    /// Because it takes the canvas colour, a spacer matches the key colour when the background is
    /// hidden, and ConfigureDropTarget then tags it as an empty drop zone.
    /// </summary>
    private Control Spacer() => new Panel { Dock = DockStyle.Fill, BackColor = Canvas, Margin = Padding.Empty };

    private Control BuildEditToolbar()
    {
        var toolbar = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Canvas, Padding = Padding.Empty, Margin = new Padding(8, 4, 8, 0), ColumnCount = 1, RowCount = 3, Visible = _editMode };
        if (!_editMode) return toolbar;
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        for (var row = 0; row < 3; row++) toolbar.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333f));

        var tiles = AddRoundedEditRow("TILES", 0);
        AddRoundedEditButton(tiles, "ADD", AddCommandInline); AddRoundedEditButton(tiles, "REMOVE", RemoveSelectedInline);
        AddRoundedEditButton(tiles, "GROUP", GroupSelectedInline); AddRoundedEditButton(tiles, "UNGROUP", UngroupSelectedInline, 108);
        var menus = AddRoundedEditRow("MENUS", 1);
        AddRoundedEditButton(menus, "ADD", AddMenuInline); AddRoundedEditButton(menus, "REMOVE", RemoveMenuInline); AddRoundedEditButton(menus, "RENAME", RenameMenuInline);
        var favourites = AddRoundedEditRow("FAVOURITES", 2);
        AddRoundedEditButton(favourites, "ADD", AddFavouriteInline); AddRoundedEditButton(favourites, "REMOVE", RemoveFavouriteInline);
        return toolbar;

        RoundedEditRow AddRoundedEditRow(string text, int row)
        {
            var strip = new RoundedEditRow(Canvas)
            {
                FillColor = Color.FromArgb(92, 96, 100),
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false, Anchor = AnchorStyles.Left, Margin = new Padding(2, 3, 2, 3),
                Padding = new Padding(4), Height = MenuBarHeight - 1
            };
            strip.Controls.Add(new Label { Text = text, Width = 112, Height = 25, TextAlign = ContentAlignment.MiddleLeft, ForeColor = _settings.TextColor, BackColor = strip.FillColor, Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold), Margin = Padding.Empty, AutoEllipsis = false });
            toolbar.Controls.Add(strip, 0, row);
            return strip;
        }

        void AddRoundedEditButton(RoundedEditRow strip, string text, Action action, int width = 84)
        {
            var button = new ClippedCommandButton
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(178, 181, 184),
                ForeColor = _settings.TextColor,
                Width = width,
                Height = 25,
                CornerRadius = 8,
                ShowIcon = false,
                ShowLabel = true,
                Margin = new Padding(2, 0, 2, 0),
                Padding = Padding.Empty,
                TabStop = false,
                Font = new Font("Segoe UI", 9f, FontStyle.Regular)
            };
            button.FlatAppearance.BorderSize = 0; button.FlatAppearance.MouseDownBackColor = button.BackColor;
            button.FlatAppearance.MouseOverBackColor = button.BackColor;
            button.MouseEnter += (_, _) => button.ForeColor = _settings.ActiveMenuColor;
            button.MouseLeave += (_, _) => button.ForeColor = _settings.TextColor;
            button.Click += (_, _) => action(); strip.Controls.Add(button);
        }
    }

    /// <summary>
    /// A flow panel that paints itself as a rounded strip. The area outside the rounded shape is
    /// cleared to the key colour passed to the constructor.
    /// </summary>
    internal sealed class RoundedEditRow : FlowLayoutPanel
    {
        public Color FillColor { get; init; }
        public int Radius { get; init; } = 9;

        public RoundedEditRow(Color transparentKey)
        {
            BackColor = transparentKey;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        }

        protected override void OnPaintBackground(PaintEventArgs event_)
        {
            event_.Graphics.Clear(BackColor);
            event_.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = RoundedRectangle(new Rectangle(0, 0, Width - 1, Height - 1), Radius);
            using var brush = new SolidBrush(FillColor);
            event_.Graphics.FillPath(brush, path);
        }

        internal static GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
        {
            var path = new GraphicsPath();
            // The diameter is twice the radius, limited by the shorter side. For example, a
            // 25-pixel-high strip with radius 9 gets 18-pixel arcs, and a diameter of zero or less
            // gives a plain rectangle.
            var diameter = Math.Min(Math.Min(bounds.Width, bounds.Height), radius * 2);
            if (diameter <= 0)
            {
                path.AddRectangle(bounds);
                return path;
            }
            var arc = new Rectangle(bounds.Location, new Size(diameter, diameter));
            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - diameter; path.AddArc(arc, 270, 90);
            arc.Y = bounds.Bottom - diameter; path.AddArc(arc, 0, 90);
            arc.X = bounds.Left; path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }
    }

    private void EnterEditMode()
    {
        _editMode = true;
        // Edit mode must survive focus moving to its dialogs, so closing on deactivation is
        // switched off until ExitEditMode.
        _suppressDeactivate = true;
        _selectedCommands.Clear();
        _selectedFavourites.Clear();
        _selectionAnchor = -1;
        _favouriteSelectionAnchor = -1;
        // The whole layout is rebuilt because edit mode adds a column, a tab row and an add
        // button, and changes tile behaviour. Activate returns focus after the rebuild.
        RebuildEntireLayout(); Activate();
    }

    private void ExitEditMode()
    {
        _editMode = false;
        _suppressDeactivate = _editMode;
        _selectedCommands.Clear();
        _selectedFavourites.Clear();
        _selectionAnchor = -1;
        _favouriteSelectionAnchor = -1;
        RebuildEntireLayout(); Activate();
    }

    private void HandleCommandClick(SmartCommand command, bool favourite)
    {
        // Outside edit mode a click runs the macro. In edit mode it only changes the selection.
        if (!_editMode) { Execute(command.Macro); return; }
        var selection = favourite ? _selectedFavourites : _selectedCommands;
        var keepSelection = (ModifierKeys & Keys.Control) == Keys.Control;
        var addRange = (ModifierKeys & Keys.Shift) == Keys.Shift;
        // A plain click replaces the selection across both the grid and the favourites, so only
        // one tile stays selected.
        if (!keepSelection && !addRange) { _selectedCommands.Clear(); _selectedFavourites.Clear(); }
        if (!favourite && addRange && _selectionAnchor >= 0)
        {
            var page = _layout.Menus[_menuIndex];
            var currentSlot = command.GridSlot ?? -1;
            if (currentSlot >= 0)
            {
                if (!keepSelection) { _selectedCommands.Clear(); _selectedFavourites.Clear(); }
                // A Shift range covers every slot between the anchor and the clicked tile in
                // reading order, so it can wrap rows. For example, anchor 3 and a click on slot 14
                // select slots 3 to 14.
                var first = Math.Min(_selectionAnchor, currentSlot);
                var last = Math.Max(_selectionAnchor, currentSlot);
                foreach (var item in page.Commands.Where(item => item.GridSlot is >= 0 && item.GridSlot >= first && item.GridSlot <= last))
                    _selectedCommands.Add(item);
            }
        }
        else if (favourite && addRange && _favouriteSelectionAnchor >= 0)
        {
            var currentSlot = command.GridSlot ?? -1;
            if (currentSlot >= 0)
            {
                if (!keepSelection) { _selectedCommands.Clear(); _selectedFavourites.Clear(); }
                var first = Math.Min(_favouriteSelectionAnchor, currentSlot);
                var last = Math.Max(_favouriteSelectionAnchor, currentSlot);
                foreach (var item in _layout.Favourites.Where(item => item.GridSlot is >= 0 && item.GridSlot >= first && item.GridSlot <= last))
                    _selectedFavourites.Add(item);
            }
        }
        else if (keepSelection && selection.Contains(command)) selection.Remove(command);
        else selection.Add(command);
        // Shift-clicks do not move the anchor, so successive Shift-clicks all extend from the same
        // starting tile.
        if (!favourite && !addRange) _selectionAnchor = command.GridSlot ?? -1;
        else if (favourite && !addRange) _favouriteSelectionAnchor = command.GridSlot ?? -1;
        RebuildEntireLayout();
    }

    private void AddMenuInline()
    {
        // The default name numbers the new menu after the current count, so with three menus it
        // suggests "MENU 4". A blank or cancelled prompt adds nothing.
        var name = Prompt("New menu name", $"MENU {_layout.Menus.Count + 1}");
        if (string.IsNullOrWhiteSpace(name)) return;
        _layout.Menus.Add(new SmartMenuPage(name.Trim(), Array.Empty<SmartCommand>()) { NativeToolbarId = Guid.NewGuid() });
        // The new empty menu becomes the current one and is remembered as the last menu.
        _menuIndex = _layout.Menus.Count - 1; RememberActiveMenu(); PersistNativeLayout();
        RebuildEntireLayout();
    }
    /// <summary>
    /// Refuses to remove the only menu. Otherwise the current menu is removed and the index is
    /// clamped, so removing the last menu selects the new last one.
    /// </summary>
    private void RemoveMenuInline() { if (_layout.Menus.Count <= 1) return; _layout.Menus.RemoveAt(_menuIndex); _menuIndex = Math.Min(_menuIndex, _layout.Menus.Count - 1); RememberActiveMenu(); ClearEditSelection(); PersistNativeLayout(); RebuildEntireLayout(); }
    private void RenameMenuInline()
    {
        var page = _layout.Menus[_menuIndex];
        var name = Prompt("Rename menu", page.Name); if (string.IsNullOrWhiteSpace(name)) return;
        page.Name = name.Trim(); PersistNativeLayout(); RebuildEntireLayout();
    }

    private void AddCommandInline()
    {
        // Topmost is switched off so the catalogue dialog can appear above the menu. The flags
        // stop the window from closing or scrolling while the dialog is open.
        _suppressDeactivate = true; _modalDialogOpen = true; TopMost = false;
        DialogResult result;
        using var loading = new CommandCatalogLoadingForm();
        AddCommandForm? form = null;
        try
        {
            // The loading window is painted before AddCommandForm is created, so it stays visible
            // while that form builds. It is closed before the dialog opens.
            loading.PaintImmediately(this);
            form = new AddCommandForm(_layout.Menus[_menuIndex].Name);
            loading.Close();
            result = form.ShowDialog(this);
        }
        finally
        {
            if (!loading.IsDisposed) loading.Close();
            TopMost = true; _modalDialogOpen = false;
        }
        var selected = form?.Selection;
        form?.Dispose();
        if (result != DialogResult.OK || selected is null) return;
        // The new command goes into the lowest empty slot of the current page. A full page shows a
        // message and adds nothing.
        var page = _layout.Menus[_menuIndex]; EnsureGridSlots(page); var slot = FirstFreeSlot(page);
        if (slot < 0) { MessageBox.Show(this, "This menu has no empty tile positions.", "Menu full", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        page.Commands.Add(NativeRuiLayoutProvider.EnsureNativeIdentity(new SmartCommand(selected.Label, selected.Macro, selected.IconResource, GridSlot: slot, Tooltip: selected.Tooltip, RightTooltip: selected.RightTooltip)));
        PersistNativeLayout(); RebuildEntireLayout();
    }
    /// <summary>
    /// Removes every command on the current page that matches the selection by value, then saves
    /// and rebuilds.
    /// </summary>
    private void RemoveSelectedInline() { _layout.Menus[_menuIndex].Commands.RemoveAll(_selectedCommands.Contains); ClearEditSelection(); PersistNativeLayout(); RebuildEntireLayout(); }

    private void GroupSelectedInline()
    {
        var page = _layout.Menus[_menuIndex];
        EnsureGridSlots(page);
        // The list positions are taken before the prompt and colour dialog, and used afterwards to
        // write the grouped copies back in place.
        var indexes = page.Commands.Select((command, index) => (command, index)).Where(item => _selectedCommands.Contains(item.command)).Select(item => item.index).ToArray();
        if (indexes.Length == 0) return;
        var orderedSlots = indexes.Select(index => page.Commands[index].GridSlot!.Value).OrderBy(slot => slot).ToArray();
        // The selected slots must be consecutive in reading order. Slots 5 and 6 are accepted even
        // though they sit at the end of one row and the start of the next, while 4 and 6 are
        // refused.
        if (orderedSlots.Zip(orderedSlots.Skip(1), (previous, next) => next - previous).Any(gap => gap != 1)) { MessageBox.Show(this, "Use Ctrl/Shift-click to select adjacent commands.", "Group commands", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        var name = Prompt("Group name", "NEW GROUP"); if (string.IsNullOrWhiteSpace(name)) return;
        using var dialog = new ColorDialog { Color = Color.FromArgb(75, 166, 102), FullOpen = true }; _modalDialogOpen = true;
        var colourResult = dialog.ShowDialog(this); _modalDialogOpen = false;
        if (colourResult != DialogResult.OK) return;
        // Each member is replaced with a copy carrying the trimmed name and chosen colour. A
        // cancelled colour dialog leaves everything ungrouped.
        foreach (var index in indexes) page.Commands[index] = page.Commands[index] with { GroupName = name.Trim(), GroupColor = dialog.Color };
        ClearEditSelection(); PersistNativeLayout(); RebuildEntireLayout();
    }
    private void UngroupSelectedInline()
    {
        var page = _layout.Menus[_menuIndex];
        for (var index = 0; index < page.Commands.Count; index++) if (_selectedCommands.Contains(page.Commands[index])) page.Commands[index] = page.Commands[index] with { GroupName = null, GroupColor = null };
        ClearEditSelection(); PersistNativeLayout(); RebuildEntireLayout();
    }
    private void AddFavouriteInline()
    {
        EnsureFavouriteSlots();
        var added = 0;
        // Selected commands are added in page order to the lowest free favourite slots. Commands
        // whose macro is already a favourite, ignoring case, are skipped, and adding stops at 26.
        foreach (var command in _layout.Menus[_menuIndex].Commands.Where(command => _selectedCommands.Contains(command)))
        {
            if (_layout.Favourites.Count >= MaximumFavourites) break;
            if (_layout.Favourites.Any(favourite => favourite.Macro.Equals(command.Macro, StringComparison.OrdinalIgnoreCase))) continue;
            var slot = FirstFreeFavouriteSlot();
            if (slot < 0) break;
            // The favourite copy drops any group and gets a new toolbar item id, so it is a
            // separate native item from the page tile.
            _layout.Favourites.Add(NativeRuiLayoutProvider.EnsureNativeIdentity(command with { GroupName = null, GroupColor = null, NativeToolbarItemId = Guid.NewGuid(), GridSlot = slot }));
            added++;
        }
        // The capacity message appears only when the favourites are full and nothing was added. A
        // partial add stays silent.
        if (_layout.Favourites.Count >= MaximumFavourites && added == 0)
            MessageBox.Show(this, "The command grid is completely surrounded. Remove a favourite before adding another.", "Favourite capacity reached", MessageBoxButtons.OK, MessageBoxIcon.Information);
        PersistNativeLayout(); RebuildEntireLayout();
    }
    private void RemoveFavouriteInline() { _layout.Favourites.RemoveAll(_selectedFavourites.Contains); PersistNativeLayout(); _selectedFavourites.Clear(); RebuildEntireLayout(); }
    private void ClearEditSelection() { _selectedCommands.Clear(); _selectedFavourites.Clear(); _selectionAnchor = -1; _favouriteSelectionAnchor = -1; }

    private void ConfigureDropTarget(Control control, TileDropTarget target)
    {
        // Empty canvas panels are tagged only when their colour equals the key, which happens when
        // the background is hidden.
        if (control is Panel && control.BackColor.ToArgb() == CanvasKey.ToArgb()) control.Tag = EmptyDropZoneTag;
        control.AllowDrop = true;
        control.DragEnter += (_, event_) =>
        {
            // Menu drags are accepted only on tabs. A page tile dropped on a favourite reports
            // Copy because it stays on its page, and every other tile drop reports Move.
            if (!_editMode) { event_.Effect = DragDropEffects.None; return; }
            if (event_.Data?.GetData(typeof(MenuDragPayload)) is MenuDragPayload)
            {
                event_.Effect = target.Kind == DropKind.Menu ? DragDropEffects.Move : DragDropEffects.None;
                SetMenuDropHighlight(control, event_.Effect != DragDropEffects.None);
                return;
            }
            if (event_.Data?.GetData(typeof(TileDragPayload)) is not TileDragPayload payload)
            {
                event_.Effect = DragDropEffects.None;
                return;
            }
            event_.Effect = !payload.Favourite && target.Kind == DropKind.Favourite ? DragDropEffects.Copy : DragDropEffects.Move;
        };
        control.DragOver += (_, event_) =>
        {
            if (event_.Data?.GetData(typeof(MenuDragPayload)) is MenuDragPayload)
            {
                event_.Effect = _editMode && target.Kind == DropKind.Menu ? DragDropEffects.Move : DragDropEffects.None;
                return;
            }
            if (event_.Data?.GetData(typeof(TileDragPayload)) is not TileDragPayload payload) return;
            event_.Effect = !payload.Favourite && target.Kind == DropKind.Favourite ? DragDropEffects.Copy : DragDropEffects.Move;
            // The live reflow preview runs only for page tiles dragged within their own page, and
            // is recomputed only when the hovered slot changes.
            if (target.Kind == DropKind.Command && !payload.Favourite && payload.SourceMenuIndex == target.MenuIndex)
            {
                // DragEventArgs gives screen coordinates, which GridSlotAtScreenPoint converts to
                // a cell of the current grid.
                var slot = GridSlotAtScreenPoint(new Point(event_.X, event_.Y));
                if (slot >= 0 && slot != _lastDragPreviewSlot) { _lastDragPreviewSlot = slot; PreviewTileReflow(payload, slot); }
            }
        };
        control.DragLeave += (_, _) => SetMenuDropHighlight(control, false);
        control.DragDrop += (_, event_) =>
        {
            SetMenuDropHighlight(control, false);
            if (event_.Data?.GetData(typeof(MenuDragPayload)) is MenuDragPayload menuPayload && target.Kind == DropKind.Menu)
            {
                // Drop on the upper half of a visible tab to place it before
                // that menu; drop on the lower half to place it after it.
                var point = control.PointToClient(new Point(event_.X, event_.Y));
                // The index is one past the tab's menu when the drop is in its lower half. For
                // example, the lower half of menu 2's tab gives 3.
                var insertionIndex = target.MenuIndex + (point.Y >= control.ClientSize.Height / 2 ? 1 : 0);
                ApplyMenuDrop(menuPayload, insertionIndex);
                return;
            }
            if (event_.Data?.GetData(typeof(TileDragPayload)) is not TileDragPayload payload) return;
            // Marks the drag as handled, so the drag start's clean-up does not rebuild a second
            // time.
            _tileDropCommitted = true;
            var normalisedTarget = target;
            if (target.Kind == DropKind.Command)
            {
                // After a preview reflow, the control under the cursor may have been moved from
                // another cell, so its stored slot can be wrong. The cursor's cell is used
                // instead.
                var screenSlot = GridSlotAtScreenPoint(new Point(event_.X, event_.Y));
                if (screenSlot >= 0) normalisedTarget = target with { Index = screenSlot };
            }
            ApplyTileDrop(payload, normalisedTarget);
        };
    }

    /// <summary>
    /// Tabs get their own press-and-move drag, which carries only the menu index. Like tile drags,
    /// it works only in edit mode with the left button.
    /// </summary>
    private void ConfigureMenuBarDrag(Control button, int menuIndex)
    {
        button.MouseDown += (_, event_) =>
        {
            if (!_editMode || event_.Button != MouseButtons.Left) return;
            _dragStart = event_.Location;
            _pendingMenuDrag = new MenuDragPayload(menuIndex);
        };
        button.MouseMove += (_, event_) =>
        {
            if (!_editMode || _pendingMenuDrag is null || (Control.MouseButtons & MouseButtons.Left) == 0) return;
            var dragSize = SystemInformation.DragSize;
            var dragBounds = new Rectangle(_dragStart.X - dragSize.Width / 2, _dragStart.Y - dragSize.Height / 2, dragSize.Width, dragSize.Height);
            if (dragBounds.Contains(event_.Location)) return;
            var payload = _pendingMenuDrag;
            _pendingMenuDrag = null;
            var data = new DataObject();
            data.SetData(typeof(MenuDragPayload), payload);
            button.DoDragDrop(data, DragDropEffects.Move);
        };
        button.MouseUp += (_, _) => _pendingMenuDrag = null;
    }

    private void ApplyMenuDrop(MenuDragPayload payload, int insertionIndex)
    {
        if (!_editMode || payload.SourceMenuIndex < 0 || payload.SourceMenuIndex >= _layout.Menus.Count) return;
        var selectedPage = _layout.Menus[_menuIndex];
        var movedPage = _layout.Menus[payload.SourceMenuIndex];
        // The page is removed first, and an insertion point after its old position moves down by
        // one. For [A,B,C,D], dragging A to index 3 gives [B,C,D] and then [B,C,A,D].
        insertionIndex = Math.Clamp(insertionIndex, 0, _layout.Menus.Count);
        _layout.Menus.RemoveAt(payload.SourceMenuIndex);
        if (payload.SourceMenuIndex < insertionIndex) insertionIndex--;
        insertionIndex = Math.Clamp(insertionIndex, 0, _layout.Menus.Count);
        _layout.Menus.Insert(insertionIndex, movedPage);
        // The current menu is found again by reference, so the same page stays shown even though
        // indexes shift.
        _menuIndex = _layout.Menus.IndexOf(selectedPage);
        RememberActiveMenu(); PersistNativeLayout(); RebuildEntireLayout();
    }

    private void SetMenuDropHighlight(Control control, bool highlighted)
    {
        if (control is not Button button) return;
        button.FlatAppearance.BorderColor = highlighted ? _settings.ActiveMenuColor : _settings.ItemBorderColor;
        // A highlighted tab gets the active colour and a border at least 2 pixels wide, even when
        // borders are switched off.
        button.FlatAppearance.BorderSize = highlighted ? Math.Max(2, ItemBorderWidth) : ItemBorderWidth;
        button.Invalidate();
    }

    private void ApplyTileDrop(TileDragPayload payload, TileDropTarget target)
    {
        if (!_editMode) return;
        if (target.Kind == DropKind.Favourite) DropIntoFavourites(payload, target.Index);
        else
        {
            var menuIndex = target.MenuIndex;
            // A drop on a tab uses the target page's command count as the slot.
            var destinationPosition = target.Kind == DropKind.Menu ? _layout.Menus[menuIndex].Commands.Count : target.Index;
            DropIntoMenu(payload, menuIndex, destinationPosition);
        }
        // Moves can leave a group with one member, so groups with fewer than two tiles are
        // dissolved on every page before saving.
        NormalizeSingletonGroups();
        ClearEditSelection(); PersistNativeLayout(); RebuildEntireLayout();
    }

    private void PreviewTileReflow(TileDragPayload payload, int destinationSlot)
    {
        // Only existing controls are moved, to the cells the reflow would give. The layout data is
        // untouched until the drop.
        if (_activeGrid?.Controls.OfType<TableLayoutPanel>().FirstOrDefault() is not { } grid) return;
        var slots = CalculateTileReflow(_layout.Menus[payload.SourceMenuIndex], payload.Commands, destinationSlot);
        var buttons = grid.Controls.Cast<Control>().Where(item => item.Tag is SmartCommand).ToDictionary(item => (SmartCommand)item.Tag!);
        var placeholders = grid.Controls.Cast<Control>().Where(item => item.Tag is not SmartCommand).ToList();
        var placeholderIndex = 0;
        grid.SuspendLayout();
        for (var slot = 0; slot < CommandGridCapacity; slot++)
        {
            var item = slots[slot];
            // Empty cells reuse the spacer controls in order. The dragged tiles are placed back
            // into the grid, so the spacer count matches the empty cells.
            var control = item is not null && buttons.TryGetValue(item, out var button) ? button : placeholders[placeholderIndex++];
            grid.SetCellPosition(control, new TableLayoutPanelCellPosition(slot % GridColumns, slot / GridColumns));
        }
        grid.ResumeLayout(true);
    }

    /// <summary>
    /// Builds the slot array for a reordering drag without changing the page. It starts from the
    /// page with the dragged commands removed, then places each dragged command at the destination
    /// plus its rank.
    /// </summary>
    private static SmartCommand?[] CalculateTileReflow(SmartMenuPage page, IReadOnlyList<SmartCommand> draggedCommands, int destinationSlot)
    {
        var dragged = draggedCommands.ToHashSet();
        var slots = new SmartCommand?[CommandGridCapacity];
        foreach (var command in page.Commands.Where(command => !dragged.Contains(command)))
            if (command.GridSlot is >= 0 and < CommandGridCapacity) slots[command.GridSlot.Value] = command;
        var movingOrdered = draggedCommands.OrderBy(command => command.GridSlot ?? int.MaxValue).ToArray();
        for (var moving = 0; moving < movingOrdered.Length; moving++)
        {
            // Each next dragged command goes one slot further. Past the last slot it stays clamped
            // at 29, so a run near the end keeps landing on slot 29.
            var destination = Math.Clamp(destinationSlot + moving, 0, slots.Length - 1);
            if (slots[destination] is not null)
            {
                // Prefer the browser-style reflow to the right. Only when nothing exists
                // to the right of the destination does the view shift left instead of
                // overwriting the command under the cursor.
                var rightHole = Enumerable.Range(destination, slots.Length - destination).FirstOrDefault(index => slots[index] is null, -1);
                if (rightHole >= 0)
                    for (var slot = rightHole; slot > destination; slot--) slots[slot] = slots[slot - 1];
                else
                {
                    var leftHole = Enumerable.Range(0, destination).Reverse().FirstOrDefault(index => slots[index] is null, -1);
                    if (leftHole < 0) continue;
                    for (var slot = leftHole; slot < destination; slot++) slots[slot] = slots[slot + 1];
                }
            }
            slots[destination] = movingOrdered[moving];
        }
        return slots;
    }

    private int GridSlotAtScreenPoint(Point screenPoint)
    {
        // The cell is computed arithmetically from the grid's client size. For a 384×270 grid,
        // local point (200, 120) gives column 3 and row 2, which is slot 15. Points outside are
        // clamped to the nearest edge cell.
        if (_activeGrid?.Controls.OfType<TableLayoutPanel>().FirstOrDefault() is not { } grid || grid.ClientSize.Width <= 0 || grid.ClientSize.Height <= 0) return -1;
        var local = grid.PointToClient(screenPoint);
        var column = Math.Clamp(local.X * GridColumns / grid.ClientSize.Width, 0, GridColumns - 1);
        var row = Math.Clamp(local.Y * GridRows / grid.ClientSize.Height, 0, GridRows - 1);
        return row * GridColumns + column;
    }

    private void DropIntoFavourites(TileDragPayload payload, int destinationIndex)
    {
        EnsureFavouriteSlots();
        // Several tiles are dropped one at a time into consecutive slots, in slot order. A moved
        // favourite is found again by its list position, as a swap before it may change its slot.
        if (payload.Commands.Count > 1)
        {
            // The list positions are taken before the recursion. Each dragged tile goes to the
            // destination plus its rank.
            var positions = payload.Commands.Select(command => _layout.Favourites.IndexOf(command)).ToArray();
            for (var moving = 0; moving < positions.Length; moving++)
                DropIntoFavourites(payload with { Commands = [payload.Favourite && positions[moving] >= 0 ? _layout.Favourites[positions[moving]] : payload.Commands[moving]] }, destinationIndex + moving);
            return;
        }
        // The slot is clamped to 0–25 so the swap and make-room helpers get a valid favourite
        // slot.
        destinationIndex = Math.Clamp(destinationIndex, 0, MaximumFavourites - 1);
        if (payload.Favourite)
        {
            var sourceIndex = _layout.Favourites.IndexOf(payload.Command);
            if (sourceIndex < 0) return;
            var moved = _layout.Favourites[sourceIndex];
            var sourceSlot = moved.GridSlot!.Value;
            // Moving a favourite onto an occupied slot swaps them. The occupant takes the mover's
            // old slot, so no other favourite shifts.
            var occupant = _layout.Favourites.FirstOrDefault(item => item.GridSlot == destinationIndex);
            if (occupant is not null)
            {
                var occupantIndex = _layout.Favourites.IndexOf(occupant);
                _layout.Favourites[occupantIndex] = occupant with { GridSlot = sourceSlot };
            }
            _layout.Favourites[sourceIndex] = moved with { GridSlot = destinationIndex };
            return;
        }
        // Copying a page tile into the favourites is refused when all 26 slots are used or when a
        // favourite already has the same native left-macro id.
        if (_layout.Favourites.Count >= MaximumFavourites || _layout.Favourites.Any(command =>
            Equals(command.NativeLeftMacroId, payload.Command.NativeLeftMacroId))) return;
        var normalized = NativeRuiLayoutProvider.EnsureNativeIdentity(payload.Command with { GroupName = null, GroupColor = null, NativeToolbarItemId = Guid.NewGuid(), GridSlot = destinationIndex });
        // An occupied destination is freed by shifting neighbours toward the nearest hole. The
        // copy is added only if that succeeds.
        if (_layout.Favourites.Any(command => command.GridSlot == destinationIndex) && !MakeRoomAtFavouriteSlot(destinationIndex)) return;
        _layout.Favourites.Add(normalized);
    }

    private void DropIntoMenu(TileDragPayload payload, int destinationMenuIndex, int destinationIndex)
    {
        if (destinationMenuIndex < 0 || destinationMenuIndex >= _layout.Menus.Count) return;
        var destination = _layout.Menus[destinationMenuIndex];
        // Moving a command within its own grid is a reflowing drag,
        // not an overwrite/swap.
        if (!payload.Favourite && payload.SourceMenuIndex == destinationMenuIndex)
        {
            EnsureGridSlots(destination);
            destinationIndex = Math.Clamp(destinationIndex, 0, CommandGridCapacity - 1);
            // Moved tiles join the group of the unmoved command that was in the destination slot,
            // if any. Otherwise they lose their group.
            var sameMenuTargetGroup = destination.Commands.FirstOrDefault(item => item.GridSlot == destinationIndex && !payload.Commands.Contains(item));
            var reordered = CalculateTileReflow(destination, payload.Commands, destinationIndex);
            var moved = payload.Commands.ToHashSet();
            destination.Commands.Clear();
            // The page list is rewritten in slot order from the reflow result, with each command's
            // GridSlot set to its index in it.
            destination.Commands.AddRange(reordered.Select((item, slot) => item is not null && moved.Contains(item)
                ? item with
                {
                    GroupName = string.IsNullOrWhiteSpace(sameMenuTargetGroup?.GroupName) ? null : sameMenuTargetGroup.GroupName,
                    GroupColor = string.IsNullOrWhiteSpace(sameMenuTargetGroup?.GroupName) ? null : sameMenuTargetGroup.GroupColor,
                    GridSlot = slot
                }
                : item is null ? null : item with { GridSlot = slot }).Where(item => item is not null)!);
            _menuIndex = destinationMenuIndex; RememberActiveMenu(); return;
        }
        // Several tiles from another page or from favourites are dropped one at a time into
        // consecutive slots, in slot order.
        if (payload.Commands.Count > 1)
        {
            for (var moving = 0; moving < payload.Commands.Count; moving++)
                DropIntoMenu(payload with { Commands = [payload.Commands[moving]] }, destinationMenuIndex, destinationIndex + moving);
            return;
        }
        // A full page accepts nothing from another page or from the favourites.
        if (destination.Commands.Count >= CommandGridCapacity && (payload.Favourite || payload.SourceMenuIndex != destinationMenuIndex)) return;
        EnsureGridSlots(destination);
        int? sourceSlot = null;
        SmartCommand command;
        if (payload.Favourite)
        {
            var sourceIndex = _layout.Favourites.IndexOf(payload.Command);
            if (sourceIndex < 0) return;
            // A favourite dropped on a page is moved, not copied: it leaves the favourites and
            // loses any group.
            command = _layout.Favourites[sourceIndex] with { GroupName = null, GroupColor = null };
            _layout.Favourites.RemoveAt(sourceIndex);
            // If the page already has the same command, by native id or macro ignoring case, the
            // favourite is removed without adding a duplicate, and the page becomes current.
            if (destination.Commands.FirstOrDefault(item =>
                    (command.NativeLeftMacroId.HasValue && item.NativeLeftMacroId == command.NativeLeftMacroId) ||
                    item.Macro.Equals(command.Macro, StringComparison.OrdinalIgnoreCase)) is not null)
            {
                _menuIndex = destinationMenuIndex; RememberActiveMenu(); return;
            }
        }
        else
        {
            if (payload.SourceMenuIndex < 0 || payload.SourceMenuIndex >= _layout.Menus.Count) return;
            var source = _layout.Menus[payload.SourceMenuIndex];
            EnsureGridSlots(source);
            var sourceListIndex = source.Commands.IndexOf(payload.Command);
            if (sourceListIndex < 0) return;
            command = source.Commands[sourceListIndex];
            sourceSlot = command.GridSlot;
            // The command is taken off its source page before placement. If no room is found it is
            // added back below.
            source.Commands.RemoveAt(sourceListIndex);
        }
        destinationIndex = Math.Clamp(destinationIndex, 0, CommandGridCapacity - 1);
        var occupant = destination.Commands.FirstOrDefault(item => item.GridSlot == destinationIndex);
        if (occupant is not null)
        {
            if (!payload.Favourite && payload.SourceMenuIndex == destinationMenuIndex && sourceSlot.HasValue)
            {
                var occupantIndex = destination.Commands.IndexOf(occupant);
                destination.Commands[occupantIndex] = occupant with { GridSlot = sourceSlot.Value };
            }
            else if (!MakeRoomAtSlot(destination, destinationIndex))
            {
                // When no room can be made, the removed command goes back on its source page with
                // its original slot, so a failed drop loses nothing.
                if (!payload.Favourite && payload.SourceMenuIndex >= 0) _layout.Menus[payload.SourceMenuIndex].Commands.Add(command);
                return;
            }
        }
        // The dropped command joins the group of the tile that held the slot, or none if the slot
        // was empty.
        command = command with { GroupName = occupant?.GroupName, GroupColor = occupant?.GroupColor, GridSlot = destinationIndex };
        destination.Commands.Add(command);
        _menuIndex = destinationMenuIndex; RememberActiveMenu();
    }

    /// <summary>
    /// Makes every slot on a page unique and within 0–29, keeping list order. The first command to
    /// claim a valid slot keeps it, and the rest take the lowest free slot. For example, slots [3,
    /// 3, null] become [3, 0, 1]. Commands left over once all 30 slots are used are dropped.
    /// </summary>
    private static void EnsureGridSlots(SmartMenuPage page)
    {
        var used = new HashSet<int>();
        var result = new List<SmartCommand>(Math.Min(page.Commands.Count, CommandGridCapacity));
        for (var index = 0; index < page.Commands.Count; index++)
        {
            var command = page.Commands[index];
            if (command.GridSlot is >= 0 and < CommandGridCapacity && used.Add(command.GridSlot.Value))
            { result.Add(command); continue; }
            var slot = Enumerable.Range(0, CommandGridCapacity).FirstOrDefault(candidate => !used.Contains(candidate), -1);
            if (slot < 0) continue;
            used.Add(slot); result.Add(command with { GridSlot = slot });
        }
        // Records compare by value, so the list is replaced only when a slot actually changed or a
        // command was dropped.
        if (result.Count == page.Commands.Count && result.SequenceEqual(page.Commands)) return;
        page.Commands.Clear(); page.Commands.AddRange(result);
    }

    private static int FirstFreeSlot(SmartMenuPage page)
    {
        var used = page.Commands.Where(command => command.GridSlot is >= 0 and < CommandGridCapacity).Select(command => command.GridSlot!.Value).ToHashSet();
        return Enumerable.Range(0, CommandGridCapacity).FirstOrDefault(slot => !used.Contains(slot), -1);
    }

    /// <summary>
    /// Applies the same rules as EnsureGridSlots to the favourites, with 26 slots. Favourites that
    /// cannot get a slot are dropped.
    /// </summary>
    private void EnsureFavouriteSlots()
    {
        var used = new HashSet<int>();
        var result = new List<SmartCommand>(Math.Min(_layout.Favourites.Count, MaximumFavourites));
        for (var index = 0; index < _layout.Favourites.Count; index++)
        {
            var command = _layout.Favourites[index];
            if (command.GridSlot is >= 0 and < MaximumFavourites && used.Add(command.GridSlot.Value))
            { result.Add(command); continue; }
            var slot = Enumerable.Range(0, MaximumFavourites).FirstOrDefault(candidate => !used.Contains(candidate), -1);
            if (slot < 0) continue;
            used.Add(slot); result.Add(command with { GridSlot = slot });
        }
        if (result.Count == _layout.Favourites.Count && result.SequenceEqual(_layout.Favourites)) return;
        _layout.Favourites.Clear(); _layout.Favourites.AddRange(result);
    }

    private int FirstFreeFavouriteSlot()
    {
        EnsureFavouriteSlots();
        var used = _layout.Favourites.Where(command => command.GridSlot is >= 0 and < MaximumFavourites).Select(command => command.GridSlot!.Value).ToHashSet();
        return Enumerable.Range(0, MaximumFavourites).FirstOrDefault(slot => !used.Contains(slot), -1);
    }

    /// <summary>
    /// Frees a favourite slot by pushing the run that starts there right into the first hole at or
    /// after it. For example, with 5, 6 and 7 used and 8 free, 7 → 8, 6 → 7 and 5 → 6. If there is
    /// no hole to the right, the run up to the slot shifts left into the nearest hole before it.
    /// </summary>
    private bool MakeRoomAtFavouriteSlot(int slot)
    {
        var occupied = _layout.Favourites.Where(command => command.GridSlot is >= 0 and < MaximumFavourites).ToDictionary(command => command.GridSlot!.Value);
        var hole = Enumerable.Range(slot, MaximumFavourites - slot).FirstOrDefault(candidate => !occupied.ContainsKey(candidate), -1);
        if (hole >= 0)
        {
            // Shifting goes from the hole backwards, so no two favourites share a slot at any
            // step.
            for (var position = hole - 1; position >= slot; position--)
                if (occupied.TryGetValue(position, out var command)) { var index = _layout.Favourites.IndexOf(command); _layout.Favourites[index] = command with { GridSlot = position + 1 }; }
            return true;
        }
        var leftHole = Enumerable.Range(0, slot).Reverse().FirstOrDefault(candidate => !occupied.ContainsKey(candidate), -1);
        // It returns false only when all slots are occupied.
        if (leftHole < 0) return false;
        for (var position = leftHole + 1; position <= slot; position++)
            if (occupied.TryGetValue(position, out var command)) { var index = _layout.Favourites.IndexOf(command); _layout.Favourites[index] = command with { GridSlot = position - 1 }; }
        return true;
    }

    /// <summary>
    /// Works like MakeRoomAtFavouriteSlot, for a page's 30 command slots.
    /// </summary>
    private static bool MakeRoomAtSlot(SmartMenuPage page, int slot)
    {
        var occupied = page.Commands.Where(command => command.GridSlot is >= 0 and < CommandGridCapacity).ToDictionary(command => command.GridSlot!.Value);
        var hole = Enumerable.Range(slot, CommandGridCapacity - slot).FirstOrDefault(candidate => !occupied.ContainsKey(candidate), -1);
        if (hole >= 0)
        {
            for (var position = hole - 1; position >= slot; position--)
                if (occupied.TryGetValue(position, out var command)) { var index = page.Commands.IndexOf(command); page.Commands[index] = command with { GridSlot = position + 1 }; }
            return true;
        }
        var leftHole = Enumerable.Range(0, slot).Reverse().FirstOrDefault(candidate => !occupied.ContainsKey(candidate), -1);
        if (leftHole < 0) return false;
        for (var position = leftHole + 1; position <= slot; position++)
            if (occupied.TryGetValue(position, out var command)) { var index = page.Commands.IndexOf(command); page.Commands[index] = command with { GridSlot = position - 1 }; }
        return true;
    }

    private void NormalizeSingletonGroups()
    {
        foreach (var page in _layout.Menus)
        {
            // Group names are compared ignoring case, and each page is checked on its own.
            var singletons = page.Commands.Where(command => command.GroupName is not null).GroupBy(command => command.GroupName!, StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Count() < 2).Select(group => group.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (singletons.Count == 0) continue;
            for (var index = 0; index < page.Commands.Count; index++)
            {
                var groupName = page.Commands[index].GroupName;
                if (groupName is not null && singletons.Contains(groupName))
                    page.Commands[index] = page.Commands[index] with { GroupName = null, GroupColor = null };
            }
        }
    }

    /// <summary>
    /// Gives every page and command a native id, saves the RUI layout, refreshes Rhino's live
    /// toolbars, resyncs icons, and then saves the group store.
    /// </summary>
    private void PersistNativeLayout()
    {
        try
        {
            foreach (var page in _layout.Menus)
            {
                if (page.NativeToolbarId is null) page.NativeToolbarId = Guid.NewGuid();
                for (var index = 0; index < page.Commands.Count; index++) page.Commands[index] = NativeRuiLayoutProvider.EnsureNativeIdentity(page.Commands[index]);
            }
            for (var index = 0; index < _layout.Favourites.Count; index++) _layout.Favourites[index] = NativeRuiLayoutProvider.EnsureNativeIdentity(_layout.Favourites[index]);
            NativeRuiLayoutProvider.Save(_layout);
            NativeRhinoButtonEditorBridge.RefreshLiveRui();
            NativeRhinoButtonEditorBridge.SynchronizeLayoutIcons(_layout);
            SmartMenuGroupStore.Save(_layout);
        }
        catch (Exception exception) { RhinoApp.WriteLine($"Smart Menu: native RUI synchronization failed: {exception.Message}"); }
    }

    private string? Prompt(string title, string initial)
    {
        using var form = new Form { Text = title, ClientSize = new Size(340, 100), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, TopMost = true };
        var textBox = new TextBox { Text = initial, Location = new Point(12, 12), Width = 316 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(172, 54), Width = 75 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(253, 54), Width = 75 };
        form.Controls.AddRange(new Control[] { textBox, ok, cancel }); form.AcceptButton = ok; form.CancelButton = cancel;
        _modalDialogOpen = true;
        var result = form.ShowDialog(this);
        _modalDialogOpen = false;
        // Returns the text untrimmed, or null on cancel. Callers trim it and treat blank text like
        // a cancel.
        return result == DialogResult.OK ? textBox.Text : null;
    }

    private void ShowSettings()
    {
        _suppressDeactivate = true; _modalDialogOpen = true; TopMost = false;
        using var settingsForm = new SmartMenuSettingsForm(_settings);
        var result = settingsForm.ShowDialog(this);
        // Restores topmost and the flags before acting on the result. Closing on deactivation is
        // back on unless edit mode is active.
        TopMost = true; _modalDialogOpen = false; _suppressDeactivate = _editMode;
        if (result != DialogResult.OK) { Activate(); return; }
        // Turning the feature off in settings also closes the command options HUD and the menu
        // itself.
        if (!_settings.Enabled)
        {
            CommandOptionsHud.CloseCurrent();
            Close();
            return;
        }
        if (settingsForm.SetupImported) ReloadImportedSetup();
        if (_layeredWindow is not null) _layeredWindow.GlobalAlpha = PercentToAlpha(_settings.OpacityPercent);
        RebuildEntireLayout();
        Activate();
    }

    private void ReloadImportedSetup()
    {
        var imported = NativeRuiLayoutProvider.LoadOrPrototype();
        NativeRhinoButtonEditorBridge.SynchronizeLayoutIcons(imported);
        // The loaded menus and favourites replace the contents of the same lists, because _layout
        // is readonly and the lists are edited in place throughout this form.
        _layout.Menus.Clear(); _layout.Menus.AddRange(imported.Menus);
        _layout.Favourites.Clear(); _layout.Favourites.AddRange(imported.Favourites);
        _menuIndex = Math.Clamp(_menuIndex, 0, Math.Max(0, _layout.Menus.Count - 1));
        _targetMenuIndex = _menuIndex;
        NativeRhinoButtonEditorBridge.RefreshLiveRui();
    }

    private void RebuildEntireLayout()
    {
        GroupNamePopup.CloseCurrent();
        // A running slide is abandoned and both grid references are cleared, since the controls
        // they point to are about to be replaced.
        _animationTimer.Stop(); _animating = false; _activeGrid = null; _incomingGrid = null;
        // The old controls are gathered before the containers are cleared, so they can still be
        // disposed later.
        var removed = _menuViewport.Controls.Cast<Control>().Concat(_menuStack.Controls.Cast<Control>()).Concat(Controls.Cast<Control>()).ToArray();
        // The size is recomputed before BuildLayout because tab rows, the edit column and the cell
        // height may have changed.
        _menuViewport.Controls.Clear(); Controls.Clear(); UpdateClientSizeForMode(); BackColor = CanvasKey; Controls.Add(BuildLayout()); UpdateMenuStack(); _layeredWindow?.Update();
        // The old controls are disposed after the event that asked for the rebuild, whose sender may
        // be one of them; the viewport and menu stack now sit in the new layout and stay.
        BeginInvoke(new Action(() => { foreach (var control in removed) control.Dispose(); }));
    }

    private void UpdateClientSizeForMode()
    {
        // For example, outside edit mode with three menus and icon-only tiles, the size is 64 × 8
        // + 20 = 532 wide and 68 + 32 + 54 + 324 + 20 = 498 high. Edit mode adds 64 pixels of
        // width and one 34-pixel tab row.
        ClientSize = new Size(CellWidth * (8 + (_editMode ? 1 : 0)) + 20, MenuBarHeight * Math.Max(0, _layout.Menus.Count - 1 + (_editMode ? 1 : 0)) + 32 + CellHeight + CellHeight * (GridRows + 1) + (_editMode ? EditToolbarHeight : 0) + 20);
    }

    private void EditTile(SmartCommand command, bool favourite)
    {
        _suppressDeactivate = true;
        _modalDialogOpen = true;
        TopMost = false;
        // The form is hidden while Rhino's button editor runs, and shown again before the result
        // is applied.
        Hide();
        var caption = "Smart Menu - " + (favourite ? "FAVOURITES" : _layout.Menus[_menuIndex].Name);
        var toolbarId = favourite ? null : _layout.Menus[_menuIndex].NativeToolbarId;
        var success = NativeRhinoButtonEditorBridge.TryEdit(caption, toolbarId, command, out var edited, out var diagnostics);
        Show();
        TopMost = true;
        _modalDialogOpen = false;
        _suppressDeactivate = _editMode;
        if (success)
        {
            var list = favourite ? _layout.Favourites : _layout.Menus[_menuIndex].Commands;
            // The original is found by value. The edited copy replaces it only if it is still in
            // the list.
            var index = list.IndexOf(command);
            if (index >= 0) list[index] = edited;
            PersistNativeLayout();
            RebuildEntireLayout();
        }
        else
        {
            MessageBox.Show(this, diagnostics, "Rhino native Button Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        Activate();
    }

    private void ShowTileContextMenu(Control owner, SmartCommand command, bool favourite)
    {
        var menu = new ContextMenuStrip { ShowImageMargin = false };
        menu.Items.Add("Edit tile…").Tag = "tile";
        menu.Items.Add("Delete tile").Tag = "delete";
        // Grouping the selection is offered only for a page tile that is part of a selection of
        // two or more tiles, none of them already grouped.
        if (!favourite && _selectedCommands.Contains(command) && _selectedCommands.Count >= 2 && _selectedCommands.All(item => string.IsNullOrWhiteSpace(item.GroupName)))
        { menu.Items.Add(new ToolStripSeparator()); menu.Items.Add("Group selected tiles…").Tag = "group-selection"; }
        if (!favourite && !string.IsNullOrWhiteSpace(command.GroupName))
        { menu.Items.Add(new ToolStripSeparator()); menu.Items.Add("Edit group…").Tag = "group"; menu.Items.Add("Remove tile from group").Tag = "remove-group"; menu.Items.Add("Ungroup whole group").Tag = "ungroup"; }
        string? selectedAction = null;
        menu.ItemClicked += (_, event_) => selectedAction = event_.ClickedItem?.Tag as string;
        _suppressDeactivate = true;
        // The chosen action runs after the menu has fully closed. Deactivation stays suppressed
        // until then, so opening the menu does not close the form.
        menu.Closed += (_, _) => BeginInvoke(new Action(() =>
        {
            menu.Dispose();
            if (IsDisposed) return;
            try
            {
                switch (selectedAction)
                {
                    case "tile": EditTile(command, favourite); break;
                    case "delete": DeleteTile(command, favourite); break;
                    case "group": EditGroup(command); break;
                    case "ungroup": Ungroup(command); break;
                    case "remove-group": RemoveFromGroup(command); break;
                    case "group-selection": GroupSelectedInline(); break;
                }
            }
            finally { if (!IsDisposed) { _suppressDeactivate = _editMode; Activate(); } }
        }));
        menu.Show(owner, new Point(0, owner.Height));
    }

    private void DeleteTile(SmartCommand command, bool favourite)
    {
        (favourite ? _layout.Favourites : _layout.Menus[_menuIndex].Commands).Remove(command); ClearEditSelection();
        PersistNativeLayout();
        RebuildEntireLayout();
    }

    private void RemoveFromGroup(SmartCommand command)
    {
        var page = _layout.Menus[_menuIndex];
        var index = page.Commands.IndexOf(command);
        if (index < 0) return;
        // Only this tile leaves its group. The rest of the group keeps its name and colour.
        page.Commands[index] = command with { GroupName = null, GroupColor = null };
        PersistNativeLayout();
        RebuildEntireLayout();
    }

    private void ShowMenuContextMenu(Control owner, int menuIndex)
    {
        if (menuIndex < 0 || menuIndex >= _layout.Menus.Count) return;
        var context = new ContextMenuStrip { ShowImageMargin = false };
        context.Items.Add("Rename menu…").Tag = "rename";
        var deleteItem = context.Items.Add("Delete menu…");
        // Delete is disabled while only one menu exists, the same rule RemoveMenuInline enforces.
        deleteItem.Tag = "delete"; deleteItem.Enabled = _layout.Menus.Count > 1;
        context.Items.Add("Edit layout…").Tag = "layout";
        string? action = null;
        context.ItemClicked += (_, event_) => action = event_.ClickedItem?.Tag as string;
        _suppressDeactivate = true;
        context.Closed += (_, _) => BeginInvoke(new Action(() =>
        {
            context.Dispose();
            if (IsDisposed) return;
            // The clicked tab becomes the current menu first because rename and remove act on
            // _menuIndex; when nothing is rebuilt, the shown menu stays the current one.
            var shownIndex = _menuIndex; var shownGrid = _activeGrid;
            _menuIndex = Math.Clamp(menuIndex, 0, _layout.Menus.Count - 1);
            switch (action)
            {
                case "rename": RenameMenuInline(); break;
                case "delete":
                    var page = _layout.Menus[_menuIndex];
                    var detail = page.Commands.Count > 0 ? $"Delete the populated menu '{page.Name}' and all of its tiles?" : $"Delete menu '{page.Name}'?";
                    if (MessageBox.Show(this, detail, "Delete menu", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) RemoveMenuInline();
                    break;
                case "layout":
                    // The editor changes the layout in place and may remove menus.
                    using (var editor = new LayoutEditorForm(_layout, _menuIndex)) { _modalDialogOpen = true; editor.ShowDialog(this); _modalDialogOpen = false; }
                    _menuIndex = Math.Clamp(_menuIndex, 0, _layout.Menus.Count - 1); PersistNativeLayout(); RebuildEntireLayout();
                    break;
            }
            // A rebuild replaces _activeGrid. If none happened, for example after a cancelled
            // prompt, the index is set back so it still matches the grid on screen.
            if (ReferenceEquals(_activeGrid, shownGrid)) _menuIndex = shownIndex;
            if (!IsDisposed) { _suppressDeactivate = _editMode; Activate(); }
        }));
        context.Show(owner, new Point(0, owner.Height));
    }

    private void EditGroup(SmartCommand command)
    {
        if (string.IsNullOrWhiteSpace(command.GroupName)) return;
        var oldName = command.GroupName;
        var name = Prompt("Edit group name", oldName);
        if (string.IsNullOrWhiteSpace(name)) return;
        using var dialog = new ColorDialog { Color = command.GroupColor ?? _settings.CommandTileColor, FullOpen = true };
        _modalDialogOpen = true; _suppressDeactivate = true;
        var result = dialog.ShowDialog(this);
        _modalDialogOpen = false; _suppressDeactivate = _editMode;
        if (result != DialogResult.OK) return;
        var page = _layout.Menus[_menuIndex];
        // All commands on the current page with the old name, ignoring case, get the new name and
        // colour. Other pages are not touched.
        for (var index = 0; index < page.Commands.Count; index++)
            if (string.Equals(page.Commands[index].GroupName, oldName, StringComparison.OrdinalIgnoreCase))
                page.Commands[index] = page.Commands[index] with { GroupName = name.Trim(), GroupColor = dialog.Color };
        ClearEditSelection(); PersistNativeLayout(); RebuildEntireLayout();
    }

    private void Ungroup(SmartCommand command)
    {
        if (string.IsNullOrWhiteSpace(command.GroupName)) return;
        var groupName = command.GroupName;
        var page = _layout.Menus[_menuIndex];
        // Every tile of that group on the current page is cleared, matched ignoring case.
        for (var index = 0; index < page.Commands.Count; index++)
            if (string.Equals(page.Commands[index].GroupName, groupName, StringComparison.OrdinalIgnoreCase))
                page.Commands[index] = page.Commands[index] with { GroupName = null, GroupColor = null };
        ClearEditSelection(); PersistNativeLayout(); RebuildEntireLayout();
    }

    private void RestoreLastMenu()
    {
        if (_layout.Menus.Count == 0) { _menuIndex = 0; return; }
        var remembered = _settings.LastMenuToolbarId;
        // The remembered menu is found by its native toolbar id, so it survives reordering. An
        // unknown id falls back to the clamped current index.
        var index = remembered.HasValue ? _layout.Menus.FindIndex(page => page.NativeToolbarId == remembered) : -1;
        _menuIndex = index >= 0 ? index : Math.Clamp(_menuIndex, 0, _layout.Menus.Count - 1);
        _targetMenuIndex = _menuIndex;
    }

    private void RememberActiveMenu()
    {
        if (_menuIndex < 0 || _menuIndex >= _layout.Menus.Count) return;
        var page = _layout.Menus[_menuIndex];
        // A page without an id gets one so it can be remembered. Settings are saved on every
        // change of menu.
        page.NativeToolbarId ??= Guid.NewGuid();
        _settings.LastMenuToolbarId = page.NativeToolbarId;
        _settings.Save();
    }

    private void Execute(string macro)
    {
        // The menu closes first, and the macro is run through Rhino's UI thread without echoing
        // it.
        Close();
        RhinoApp.InvokeOnUiThread(new Action(() => RhinoApp.RunScript(macro, false)));
    }

    private void ApplyRoundedRegion()
    {
        if (Width <= 0 || Height <= 0) return;
        // With a layered window or no background, no region is set, so the window is not clipped
        // to rounded corners.
        if (_layeredWindow is not null || !_settings.ShowBackground) { Region?.Dispose(); Region = null; return; }
        using var path = RoundedRectangle(new Rectangle(0, 0, Width, Height), _settings.CornerRadius);
        Region?.Dispose();
        Region = new Region(path);
    }
    /// <summary>
    /// Rounds to the nearest byte value and clamps. For example, 50% gives 128, 80% gives 204, and
    /// 150% gives 255.
    /// </summary>
    private static byte PercentToAlpha(int percent) => (byte)Math.Clamp((int)Math.Round(percent * 255d / 100d), 0, 255);

    private static GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        // The radius is limited to half the shorter side, so a 532×498 window with radius 300 uses
        // 249, and radius 0 gives a plain rectangle.
        var clampedRadius = Math.Clamp(radius, 0, Math.Min(bounds.Width, bounds.Height) / 2);
        if (clampedRadius == 0) { path.AddRectangle(bounds); return path; }
        var diameter = clampedRadius * 2;
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Interpolates each channel linearly and returns an opaque colour. For example, halfway from
    /// (0,0,0) to (200,100,50) gives (100,50,25).
    /// </summary>
    private static Color Blend(Color first, Color second, float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        return Color.FromArgb(
            (int)(first.R + (second.R - first.R) * amount),
            (int)(first.G + (second.G - first.G) * amount),
            (int)(first.B + (second.B - first.B) * amount));
    }

    private static Color ContrastText(Color background) =>
        ((background.R * 299) + (background.G * 587) + (background.B * 114)) / 1000 >= 145 ? Color.FromArgb(24, 29, 34) : TextPrimary;

    private static Point ClampToWorkingArea(Point desired, Size size)
    {
        var area = Screen.FromPoint(desired).WorkingArea;
        // Keeps the window 8 pixels inside the working area of the screen containing the desired
        // corner.
        return new Point(Math.Clamp(desired.X, area.Left + 8, area.Right - size.Width - 8), Math.Clamp(desired.Y, area.Top + 8, area.Bottom - size.Height - 8));
    }
}
