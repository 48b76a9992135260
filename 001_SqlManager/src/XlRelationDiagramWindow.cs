/*
 * Builds a WPF window that draws the documented relations of one table as a tree on a single
 * Canvas inside a zoomable ScrollViewer. GroupsFor turns the table's relation records into one
 * group per related table and side, and caches them per table. Render filters those groups, and
 * Layout and DrawSide place parents on the left, children and self references on the right, and
 * the current table in the middle. Render is the one redraw path: navigation, the side radios, the
 * filter box, theme changes and the late arrival of the documentation index all go through it.
 * OnPress, OnMove and OnRelease tell a click on a node or pill apart from a drag pan. Context
 * menus build JOIN conditions through ConditionFor and pass SQL to the caller's query callback.
 */
namespace SqlManager;

using Microsoft.Win32;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using RadioButton = System.Windows.Controls.RadioButton;
using Orientation = System.Windows.Controls.Orientation;

/// <summary>
/// Relation diagram for a <see cref="XlDocumentation"/> table — parent tables on the left,
/// child tables on the right, the current table in the middle.
///
/// Each branch carries the join columns exactly as the documentation gives them, so the
/// diagram reads as a picture of the join syntax. Clicking a table centers the diagram on it;
/// the right button opens a menu with the documentation and JOIN queries.
/// </summary>
public sealed partial class XlRelationDiagramWindow : Window
{
    // Geometry. A relation per row, so the diagram grows downward, not sideways — a wide table
    // can have 50+ relations.
    const double NodeW = 236, NodeH = 48, RowPitch = 58, LaneW = 200, BranchPad = 10;
    /// <summary>
    /// ArrowLen is how far a branch line stops short of an arrowhead tip. BranchLen is the
    /// horizontal run from a lane trunk to the related table's box, and the label pill sits inside
    /// that run.
    /// </summary>
    const double ArrowLen = 9, BranchLen = 229;
    // Long diagrams make side-by-side lane columns.
    const double ColGap = 30, CenterGap = 46, CenterW = 300, UnitW = NodeW + BranchLen + ColGap + 2 * BranchPad;
    /// <summary>
    /// HeaderH is the offset from a row's top to its branch line. It equals half of NodeH (24 of
    /// 48), so each branch meets its box at the vertical middle.
    /// </summary>
    const double Pad = 28, HeaderH = 24, BusGap = 18;
    /// <summary>
    /// ColumnsFor caps a side at 4 columns of about 18 rows. Past 72 groups the rows per column
    /// grow beyond 18 rather than adding columns.
    /// </summary>
    const int MaxRowsPerColumn = 18, MaxColumns = 4;
    /// <summary>
    /// ShortLabel falls back to the other column alone when "cur = other" plus the "+N" suffix
    /// would exceed this many characters.
    /// </summary>
    const int MaxLabelChars = 28;
    /// <summary>
    /// Resource keys, not brushes: every shape binds through SetResourceReference, so a theme swap
    /// recolours the diagram without rebuilding brushes.
    /// </summary>
    const string ParentBrushKey = "KeyIconBrush", ChildBrushKey = "AccentBrush";

    static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    static readonly FontFamily CodeFont = new("Cascadia Mono, Consolas");
    /// <summary>
    /// Lazy base plus "Alias" plus optional digits, anchored at the end and case-insensitive. For
    /// example, "FooAlias3" yields base "Foo" and "BarAlias" yields "Bar".
    /// </summary>
    static readonly Regex AliasSuffix = new(@"^(?<base>.+?)Alias\d*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Called with a table name to show that table's documentation card.
    /// </summary>
    readonly Action<string> _openDoc;
    /// <summary>
    /// Called with a caption built from table names and the SQL text to open as a query.
    /// </summary>
    readonly Action<string, string> _openQuery;
    /// <summary>
    /// Table names visited before and after the current one. Navigate pushes onto _back and empties
    /// _forward, as a browser does.
    /// </summary>
    readonly Stack<string> _back = new(), _forward = new();
    /// <summary>
    /// Per-table result of GroupsFor, keyed case-insensitively by the documented name. It is
    /// cleared once the index arrives, because group prefixes, descriptions and the Documented flag
    /// are read from the index.
    /// </summary>
    readonly Dictionary<string, (List<RelGroup> Groups, int Skipped)> _groupCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lookup by table name built in SetIndex. For duplicate names it keeps the first entry,
    /// because it uses TryAdd.
    /// </summary>
    Dictionary<string, XlTableEntry> _index = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ordered index list, kept for the prefix-to-table map in GroupsFor and for the ranked search
    /// in UpdateJumpList.
    /// </summary>
    List<XlTableEntry> _indexList = new();
    /// <summary>
    /// False until SetIndex runs. Until then GroupsFor asks XlDocumentation.HasTable to decide
    /// whether a related table counts as documented.
    /// </summary>
    bool _indexLoaded;
    /// <summary>
    /// Name of the table being diagrammed. It may be empty, and Render replaces it with the
    /// documentation's spelling once the table is found.
    /// </summary>
    string _current;
    SideFilter _side;                // which side(s) of the table to diagram
    /// <summary>
    /// Current scale factor, mirrored into _scale and the slider by SetZoom. SetZoom divides by it
    /// to recover canvas coordinates.
    /// </summary>
    double _zoom = 1;
    /// <summary>
    /// Set while SetZoom writes the slider value, so the slider's ValueChanged handler does not
    /// call SetZoom again.
    /// </summary>
    bool _syncSlider;
    /// <summary>
    /// Canvas coordinates of the centre box's middle, written by Layout and read by Fit to scroll
    /// the current table into view.
    /// </summary>
    double _centerMidY, _centerMidX;

    /// <summary>
    /// Rebuilt from scratch on every Render. Its Width and Height are set explicitly in Layout, and
    /// Fit and the PNG export read them back.
    /// </summary>
    readonly Canvas _canvas = new() { SnapsToDevicePixels = true };
    /// <summary>
    /// Applied as a LayoutTransform on the canvas's border, so the scroll viewer measures the
    /// scaled size and its scrollbars track the zoom.
    /// </summary>
    readonly ScaleTransform _scale = new(1, 1);
    readonly ScrollViewer _scroll;
    readonly Border _message;
    readonly TextBlock _messageText;
    readonly TextBlock _title, _status;
    readonly TextBox _filter, _jump;
    readonly Popup _jumpPopup;
    readonly ListBox _jumpList;
    readonly Slider _zoomSlider;
    readonly TextBlock _zoomText;
    readonly Button _backButton, _forwardButton, _docButton, _pngButton, _fitButton;

    /// <summary>
    /// Null when no left press is in progress; OnMove does nothing while it is null.
    /// </summary>
    Point? _press;                   // press position relative to the scroll viewer
    /// <summary>
    /// Scroll offsets at press time. Panning scrolls to this offset minus the mouse movement, so
    /// the drag tracks the cursor exactly.
    /// </summary>
    Point _pressOffset;
    /// <summary>
    /// Becomes true once the mouse has moved at least 4 pixels with the button held. From then on
    /// the release is not treated as a click.
    /// </summary>
    bool _panning;
    // Fitting never zooms out below this, so labels stay legible.
    const double MinReadableZoom = 0.72;
    /// <summary>
    /// OnRelease navigates only if the release lands on this same group, so dragging off a node
    /// cancels the click.
    /// </summary>
    RelGroup _pressGroup;            // node pressed with the left button, for click-to-center

    /// <summary>
    /// Builds the whole UI in code: navigation row, control row, the scroll viewer with the message
    /// card overlaid, and a status line. Data loading waits for Loaded, where InitializeAsync runs.
    /// </summary>
    public XlRelationDiagramWindow(DependencyObject owner, string table, Action<string> openDoc, Action<string, string> openQuery)
    {
        // the owner is attached unless it is an element that is not loaded yet
        try { if (owner is not FrameworkElement fe || fe.IsLoaded) SqlensHost.SetOwner(this, owner); } catch { }
        _openDoc = openDoc;
        _openQuery = openQuery;
        // A null table becomes an empty name. Render then shows the "pick a table" message instead
        // of a diagram.
        _current = (table ?? "").Trim();

        Title = "Diagram relacji tabeli " + XlDocumentation.ShortName;
        Icon = SqlensHost.IconFor(owner);
        Width = 1320;
        Height = 840;
        MinWidth = 760;
        MinHeight = 420;
        // Owner is non-null only if SetOwner succeeded above, so an unloaded or non-element owner
        // leaves the window centred on screen.
        WindowStartupLocation = Owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        // The back and forward buttons start disabled through UpdateButtons at the end of the
        // constructor, and every Render refreshes them.
        _backButton = ToolButton("\uE72B", null, "Wstecz (Alt+←)", GoBack);
        _forwardButton = ToolButton("\uE72A", null, "Dalej (Alt+→)", GoForward);

        //go-to-table box with live suggestion popup
        _jump = new TextBox { Width = 270, Padding = new Thickness(28, 5, 8, 5), VerticalAlignment = VerticalAlignment.Center };
        // Suggestion list shown inside _jumpPopup. Its items carry the table name in Tag, which
        // PickJump reads.
        _jumpList = new ListBox { MaxHeight = 360, MinWidth = 420, BorderThickness = new Thickness(0) };
        _jumpList.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        var jumpPanel = new Border { Child = _jumpList, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(2) };
        jumpPanel.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        jumpPanel.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        // StaysOpen false lets a click elsewhere close the suggestions. PlacementTarget and Bottom
        // keep the popup under the text box.
        _jumpPopup = new Popup { Child = jumpPanel, PlacementTarget = _jump, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, VerticalOffset = 2 };
        var jumpBox = SearchBox(_jump, "Przejdź do tabeli " + XlDocumentation.ShortName + "…", "\uE721");
        // Every edit re-ranks the suggestions against the loaded index. With an empty box or an
        // empty index, UpdateJumpList closes the popup instead.
        _jump.TextChanged += (_, _) => UpdateJumpList();
        // Preview handler on the box, so Down, Enter and Escape are seen before the TextBox
        // consumes them.
        _jump.PreviewKeyDown += JumpKeyDown;
        // Once JumpKeyDown has moved focus into the list, Enter and Escape arrive here instead of
        // at the text box.
        _jumpList.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { PickJump(); e.Handled = true; }
            else if (e.Key == Key.Escape) { _jumpPopup.IsOpen = false; _jump.Focus(); e.Handled = true; }
        };
        // A mouse click picks whatever the ListBox selected under the pointer.
        _jumpList.MouseLeftButtonUp += (_, _) => PickJump();

        _title = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        // The lambda reads _current when clicked, not when built, so it follows navigation.
        _docButton = ToolButton("\uE8A5", "Dokumentacja", "Pokaż kartę dokumentacji bieżącej tabeli", () => _openDoc(_current));

        _pngButton = ToolButton("\uE74E", "Zapisz PNG…", "Zapisz cały diagram jako obraz PNG", SavePngWithDialog);

        //first row: navigation + table identity
        var navRow = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 8) };
        // In a DockPanel, docking order is insertion order. Right-docked buttons go in first, then
        // the left-docked items, and _title is added last so LastChildFill gives it the remaining
        // width.
        foreach (UIElement el in new[] { _pngButton, _docButton })
        {
            DockPanel.SetDock(el, Dock.Right);
            navRow.Children.Add(el);
        }
        foreach (UIElement el in new UIElement[] { _backButton, _forwardButton, VSep(), jumpBox })
        {
            DockPanel.SetDock(el, Dock.Left);
            navRow.Children.Add(el);
        }
        navRow.Children.Add(_title);

        //second row: which sides to diagram + text filter + zoom
        _filter = new TextBox { Width = 230, Padding = new Thickness(28, 5, 8, 5), VerticalAlignment = VerticalAlignment.Center };
        var filterBox = SearchBox(_filter, "Filtruj tabele, kolumny…", "\uE71C");
        // Each keystroke redraws without refitting, so the zoom and scroll position stay where the
        // user left them while filtering.
        _filter.TextChanged += (_, _) => Render(false);
        var sideLabel = new TextBlock { Text = "Pokaż:", Margin = new Thickness(16, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
        sideLabel.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        // The first radio is created checked before its Checked handler is attached, so
        // construction does not trigger a Render. _side already defaults to All.
        var allSides = SideRadio("wszystkie", SideFilter.All, true);
        var onlyParents = SideRadio("tylko nadrzędne", SideFilter.Parents, false);
        var onlyChildren = SideRadio("tylko podrzędne", SideFilter.Children, false);
        // Minimum and Maximum double as the zoom clamp range for SetZoom and the lower bound for
        // Fit.
        _zoomSlider = new Slider { Minimum = 0.25, Maximum = 2.0, Value = 1, Width = 150, VerticalAlignment = VerticalAlignment.Center, SmallChange = 0.05, LargeChange = 0.25, ToolTip = "Powiększenie (kółko myszy nad diagramem)" };
        // Skips updates that SetZoom itself made to the slider, which would otherwise re-enter
        // SetZoom and shift the anchor.
        _zoomSlider.ValueChanged += (_, e) => { if (!_syncSlider) SetZoom(e.NewValue); };
        _zoomText = new TextBlock { Width = 44, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        _zoomText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        _fitButton = ToolButton("\uE9A6", "Dopasuj", "Dopasuj diagram do okna", Fit);
        // Zoom out and zoom in step by a factor of 1.2 around the viewport centre, since no anchor
        // is passed.
        var zoomOut = ToolButton("\uE71F", null, "Pomniejsz", () => SetZoom(_zoom / 1.2));
        var zoomIn = ToolButton("\uE8A3", null, "Powiększ", () => SetZoom(_zoom * 1.2));

        var controlRow = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 10) };
        var zoomPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        foreach (UIElement el in new UIElement[] { _zoomText, zoomOut, _zoomSlider, zoomIn, _fitButton })
            zoomPanel.Children.Add(el);
        DockPanel.SetDock(zoomPanel, Dock.Right);
        controlRow.Children.Add(zoomPanel);
        var sidePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 0), MinHeight = 32 };
        foreach (UIElement el in new UIElement[] { sideLabel, allSides, onlyParents, onlyChildren })
            sidePanel.Children.Add(el);
        var filterRow = new WrapPanel();
        filterBox.Margin = new Thickness(0, 0, 0, 0);
        filterRow.Children.Add(filterBox);
        filterRow.Children.Add(sidePanel);
        controlRow.Children.Add(filterRow);

        _canvas.SetResourceReference(Panel.BackgroundProperty, "PanelBrush");
        // Not focusable, so keyboard shortcuts stay with the window and the text boxes rather than
        // the scroll viewer.
        _scroll = new ScrollViewer
        {
            Content = new Border { Child = _canvas, LayoutTransform = _scale, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top },
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false
        };
        // Preview (tunnelling) handlers let the viewer see wheel and mouse events before the nodes
        // and pills inside the canvas handle them.
        _scroll.PreviewMouseWheel += OnWheel;
        _scroll.PreviewMouseLeftButtonDown += OnPress;
        _scroll.PreviewMouseMove += OnMove;
        _scroll.PreviewMouseLeftButtonUp += OnRelease;
        // If capture is lost mid-drag (for example, the window is deactivated), the pan and press
        // state is reset so the next move does not keep panning.
        _scroll.LostMouseCapture += (_, _) => { _panning = false; _press = null; _scroll.Cursor = null; };

        //Every dead state shares this surface, a muted line of
        //text in a quiet bordered card. Hidden whenever the diagram renders.
        _messageText = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 14, LineHeight = 21 };
        // The message card overlays the scroll viewer in the same grid cell. ShowMessage and
        // Render toggle which of the two is visible.
        _messageText.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        var messageIcon = new TextBlock
        {
            Text = "\uE946",
            FontFamily = IconFont,
            FontSize = 30,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12)
        };
        messageIcon.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        var messageStack = new StackPanel();
        messageStack.Children.Add(messageIcon);
        messageStack.Children.Add(_messageText);
        // Collapsed until ShowMessage. The first child of its stack is the icon, which ShowMessage
        // can hide by index.
        _message = new Border
        {
            Child = messageStack,
            MaxWidth = 560,
            Padding = new Thickness(28, 22, 28, 22),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        _message.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        _message.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");

        // Both children share one cell, so the card sits centred over the area where the diagram
        // would be.
        var viewerGrid = new Grid();
        viewerGrid.Children.Add(_scroll);
        viewerGrid.Children.Add(_message);

        var viewerBorder = new Border { Child = viewerGrid, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(1), ClipToBounds = true };
        viewerBorder.SetResourceReference(BackgroundProperty, "PanelBrush");
        viewerBorder.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");

        //a muted status line at the bottom edge
        _status = new TextBlock { Margin = new Thickness(2, 8, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");

        // The status line is docked to the bottom before viewerBorder is added, so the viewer, as
        // the last child, fills the space between the rows and the status line.
        var layout = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(navRow, Dock.Top);
        DockPanel.SetDock(controlRow, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        layout.Children.Add(navRow);
        layout.Children.Add(controlRow);
        layout.Children.Add(_status);
        layout.Children.Add(viewerBorder);

        Content = layout;
        PreviewKeyDown += OnWindowKey;
        //On a theme change, repaint the diagram against the new palette.
        Action themeChanged = () =>
            Dispatcher.BeginInvoke(new Action(() => Render(false)));
        // The theme event is raised outside any render pass. BeginInvoke queues the redraw, and a
        // non-fitting redraw keeps the user's zoom.
        ThemeManager.Changed += themeChanged;
        // Detaching on close keeps the theme event from holding and repainting a closed window.
        Closed += (_, _) => ThemeManager.Changed -= themeChanged;
        // Loading waits for Loaded so the first Fit has a measured viewport to work against.
        Loaded += async (_, _) => await InitializeAsync();

        // Shows the initial 100% zoom text and disables back and forward before anything has
        // rendered.
        UpdateZoomText();
        UpdateButtons();
    }

    /// <summary>
    /// Renders twice at most: once immediately, and once after the documentation index finishes
    /// loading, so the window never waits blank on the index.
    /// </summary>
    async Task InitializeAsync()
    {
        //The documentation index is loaded asynchronously and applied once
        //it lands — right away when it is already cached.
        var load = XlDocumentation.GetIndexAsync();
        // A completed task is applied synchronously, so the first Render already has prefixes and
        // descriptions and the method returns without a second pass.
        if (load.IsCompletedSuccessfully) SetIndex(load.Result);
        Render(true);                                 // instant from cache (when cached)
        if (_indexLoaded) return;
        // Any failure while loading the index yields an empty index. _indexLoaded still becomes
        // true, and the diagram renders without index data.
        try { SetIndex(await load); }
        catch { SetIndex(new List<XlTableEntry>()); }
        // Groups built during the first Render used the HasTable fallback and have no prefixes.
        // Clearing the cache forces GroupsFor to rebuild them with the index.
        _groupCache.Clear();
        Render(false);                                // now with descriptions and prefixes
    }

    void SetIndex(List<XlTableEntry> list)
    {
        // The whole index is swapped, not merged; _index is rebuilt from the new list each time.
        _indexList = list;
        _index = new(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first entry when two entries share a name (compared ignoring case),
        // instead of throwing.
        foreach (var entry in list) _index.TryAdd(entry.Name, entry);
        _indexLoaded = true;
        //If the user already typed, their list filters against what just landed.
        if (_jump.Text.Trim().Length > 0) UpdateJumpList();
    }

    /// <summary>
    /// Moves to another table, recording the current one for Back. An empty name or the table
    /// already shown changes nothing, so history gets no duplicate entries.
    /// </summary>
    void Navigate(string table)
    {
        // Pasted or alias names resolve first, so "schema.[Name]" and "NameAlias2" compare equal
        // to the plain table.
        table = Normalize(table);
        if (table.Length == 0 || table.Equals(_current, StringComparison.OrdinalIgnoreCase)) return;
        _back.Push(_current);
        _forward.Clear();
        _current = table;
        // A new table always refits, because its diagram size can differ completely from the
        // previous one.
        Render(true);
    }

    /// <summary>
    /// Moves the current table onto the forward stack and pops the previous one; does nothing when
    /// there is no history.
    /// </summary>
    void GoBack()
    {
        if (_back.Count == 0) return;
        _forward.Push(_current);
        _current = _back.Pop();
        Render(true);
    }

    /// <summary>
    /// Mirror of GoBack: moves the current table back and pops the next one from _forward.
    /// </summary>
    void GoForward()
    {
        if (_forward.Count == 0) return;
        _back.Push(_current);
        _current = _forward.Pop();
        Render(true);
    }

    /// <summary>
    /// The tooltips name the table each button would open, read with Peek from the top of each
    /// stack.
    /// </summary>
    void UpdateButtons()
    {
        _backButton.IsEnabled = _back.Count > 0;
        _forwardButton.IsEnabled = _forward.Count > 0;
        _backButton.ToolTip = _back.Count > 0 ? "Wstecz: " + _back.Peek() + " (Alt+←)" : "Wstecz (Alt+←)";
        _forwardButton.ToolTip = _forward.Count > 0 ? "Dalej: " + _forward.Peek() + " (Alt+→)" : "Dalej (Alt+→)";
    }

    void OnWindowKey(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports the key as Key.System and puts the real key in SystemKey, so
        // both are checked.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;   // alt+arrows arrive as System
        // Modifier checks use equality, so a combination such as Ctrl+Shift+F does not match the
        // Ctrl+F shortcut.
        if (Keyboard.Modifiers == ModifierKeys.Alt && key == Key.Left) { GoBack(); e.Handled = true; return; }
        if (Keyboard.Modifiers == ModifierKeys.Alt && key == Key.Right) { GoForward(); e.Handled = true; return; }
        if (Keyboard.Modifiers == ModifierKeys.Control && key == Key.F) { _filter.Focus(); _filter.SelectAll(); e.Handled = true; return; }
        if (Keyboard.Modifiers == ModifierKeys.Control && key == Key.G) { _jump.Focus(); _jump.SelectAll(); e.Handled = true; return; }
        //Escape closes the window; while the jump popup is open it
        //belongs to the popup.
        if (key == Key.Escape && !_jumpPopup.IsOpen) { Close(); e.Handled = true; }
    }

    /// <summary>Users often paste a schema-qualified or bracketed name — take the part after the
    /// last dot, and resolve alias names ("...Alias3") to their base table.</summary>
    string Normalize(string name)
    {
        // Example: "[dbo].[Foo]" cuts at the last dot to "[Foo]", then the brackets are trimmed to
        // "Foo".
        name = (name ?? "").Trim();
        int dot = name.LastIndexOf('.');
        if (dot >= 0) name = name[(dot + 1)..];
        name = name.Trim('[', ']');
        if (name.Length == 0) return name;
        // An index hit returns the index's own spelling, so differently cased input normalizes to
        // one name.
        if (_index.TryGetValue(name, out var entry)) return entry.Name;
        if (XlDocumentation.HasTable(name)) return name;
        // The alias suffix is tried only when the full name is neither indexed nor documented. A
        // real table whose name ends in "Alias" is therefore kept as is.
        var alias = AliasSuffix.Match(name);
        if (alias.Success)
        {
            string bare = alias.Groups["base"].Value;
            if (_index.TryGetValue(bare, out var baseEntry)) return baseEntry.Name;
            if (XlDocumentation.HasTable(bare)) return bare;
        }
        // Names that resolve nowhere come back cleaned but unresolved. Render then shows the "not
        // in documentation" message for them.
        return name;
    }

    /// <summary>Relations of a table grouped by the other table, cached per table.</summary>
    (List<RelGroup> Groups, int Skipped) GroupsFor(XlTableDoc doc)
    {
        // The cached tuple is returned as is, with the same RelGroup objects, so Render must reset
        // their per-render Shapes and Pill fields.
        if (_groupCache.TryGetValue(doc.Name, out var cached)) return cached;
        var map = new Dictionary<string, RelGroup>(StringComparer.OrdinalIgnoreCase);
        int skipped = 0;
        // relations already taken, so duplicates from the documentation are drawn once
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // prefix → owning table, for tables the relation documentation names only by alias ("TwrAlias3", "ZrAlias")
        var byPrefix = _indexList
            .Where(e => e.Prefix.Length > 0)
            .GroupBy(e => e.Prefix, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase);

        // Each relation record passes four stages: a column check, optional alias resolution,
        // de-duplication, and grouping by side plus other table.
        foreach (var relation in doc.Relations)
        {
            var rel = relation;
            // A relation without another table name is dropped silently and not counted as
            // skipped.
            if (string.IsNullOrWhiteSpace(rel.Other)) continue;      // nothing to draw a line to
            var pairs = ParsePairs(rel.Join);

            // When the relation's columns are not columns of this table, it may be a self
            // reference through an alias; then the other table is found from the prefix of
            // the other columns. Anything else is skipped.
            if (doc.Columns.Count > 0)
            {
                // For outgoing relations the left column of each pair is checked against this
                // table; for incoming ones, the right column.
                var columnNames = pairs.Select(p => rel.Outgoing ? p.Current : p.Other);
                // The check runs only when the documentation lists columns. With no column list
                // every relation is accepted.
                if (columnNames.Any(c => !doc.Columns.ContainsKey(c)))
                {
                    // Applies only to an incoming relation that names this very table and whose
                    // left columns do exist here. The table is then guessed from the right
                    // columns' shared prefix. Example: if every right column starts with "Ab_" and
                    // exactly one indexed table has prefix "Ab", that table becomes the target.
                    var alternate = !rel.Outgoing && pairs.Count > 0
                        && Normalize(rel.Other).Equals(doc.Name, StringComparison.OrdinalIgnoreCase)
                        && pairs.All(p => doc.Columns.ContainsKey(p.Current))
                            ? TableOfColumns(pairs.Select(p => p.Other), byPrefix)
                            : null;
                    // Relations that fail the column check and cannot be resolved are counted, and
                    // Render reports the count in the status line.
                    if (alternate == null) { skipped++; continue; }   // Clarion alias rows etc.
                    // A new record replaces the original with the resolved table as an outgoing
                    // relation. The documentation's record is not modified.
                    rel = new XlRelationDoc { Outgoing = true, Other = alternate, Type = rel.Type, Join = rel.Join };
                }
            }

            //The relation's "Other" table, resolved like Normalize; a self reference is
            //flagged when the other table is the current one.
            string otherName = Normalize(rel.Other);
            // Both sides come through Normalize, so an alias of the current table also counts as a
            // self reference.
            bool self = otherName.Equals(doc.Name, StringComparison.OrdinalIgnoreCase);

            //A self reference counts as a child.
            bool isParent = !rel.Outgoing && !self;
            // The key combines side, resolved table, join text and type, so the same relation
            // listed twice in the documentation adds one entry.
            if (!seen.Add($"{isParent}|{otherName}|{rel.Join}|{rel.Type}")) continue;

            // The side prefix keeps a table that is both parent and child as two separate groups,
            // one on each side of the diagram.
            string key = (isParent ? "P|" : "C|") + otherName;
            if (!map.TryGetValue(key, out var group))
            {
                group = new RelGroup { Table = otherName, IsParent = isParent, Self = self };
                // Description and prefix are filled only when the index knows the table; otherwise
                // they stay empty strings.
                if (_index.TryGetValue(otherName, out var entry))
                {
                    group.Prefix = entry.Prefix;
                    group.Description = entry.Description;
                    group.Documented = true;
                }
                else if (!_indexLoaded)
                    group.Documented = XlDocumentation.HasTable(otherName);   // before the index has landed
                // Documented stays false when the index is loaded but lacks the table. HasTable is
                // consulted only before the index arrives.
                map[key] = group;
            }
            group.Relations.Add(rel);
            // RawNames records the names exactly as the documentation spelled them, including
            // aliases, so the text filter can match them.
            group.RawNames.Add(rel.Other);
        }
        // Self-reference groups sort after all other groups, and within each part the order is
        // alphabetical by table, ignoring case.
        var result = (map.Values.OrderBy(g => g.Self ? 1 : 0).ThenBy(g => g.Table, StringComparer.OrdinalIgnoreCase).ToList(), skipped);
        _groupCache[doc.Name] = result;
        return result;
    }

    /// <summary>Works out the table from the single column prefix (the part before '_') that
    /// all the columns share, when exactly one table carries that prefix.</summary>
    static string TableOfColumns(IEnumerable<string> columns, Dictionary<string, string> byPrefix)
    {
        // The prefix is the text before the first underscore. A column with no underscore, or one
        // that starts with it, contributes an empty prefix.
        var prefixes = columns.Select(c =>
        {
            int i = c.IndexOf('_');
            return i > 0 ? c[..i] : "";
        }).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Returns null when the columns disagree on a prefix, or when the single prefix is shared
        // by several tables (byPrefix keeps only prefixes unique to one table).
        return prefixes.Count == 1 && byPrefix.TryGetValue(prefixes[0], out var table) ? table : null;
    }

    /// <summary>"A = B AND C.D = E" → [("A","B"), ("C.D","E")]. Entries without a proper '=' are skipped.</summary>
    static List<(string Current, string Other)> ParsePairs(string join)
    {
        // Pairs keep the join's left column as Current and the right one as Other. ConditionFor
        // and the label methods rely on that order.
        var list = new List<(string, string)>();
        // Only the exact uppercase separator " AND " with surrounding spaces splits conditions,
        // because the string separator is matched ordinally.
        foreach (var part in (join ?? "").Split(" AND ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var sides = part.Split('=', StringSplitOptions.TrimEntries);
            // Parts with no '=', more than one '=', or an empty side are dropped. A join with none
            // of these returns an empty list.
            if (sides.Length == 2 && sides[0].Length > 0 && sides[1].Length > 0)
                list.Add((sides[0], sides[1]));
        }
        return list;
    }

    /// <summary>GID columns carry the firm/type/number/position identifier.</summary>
    static bool IsGidKey(string col) =>
        col.EndsWith("_GIDNumer", StringComparison.OrdinalIgnoreCase)
        || col.EndsWith("_GIDTyp", StringComparison.OrdinalIgnoreCase)
        || col.EndsWith("_GIDFirma", StringComparison.OrdinalIgnoreCase)
        || col.EndsWith("_GIDLp", StringComparison.OrdinalIgnoreCase);

    /// <summary>One-line label for a relation: the column pair as the join string writes it,
    /// or just the other column when the pair is longer than <see cref="MaxLabelChars"/>;
    /// "+N" counts further pairs. The full text is in the tooltip.</summary>
    static string ShortLabel(XlRelationDoc rel)
    {
        // Example: "A_Id = B_AId AND A_Typ = B_ATyp" picks the "Id" pair, giving "A_Id = B_AId
        // +1". That is 16 plus 3 characters, within the 28 limit, so the full pair is shown.
        var pairs = ParsePairs(rel.Join);
        // An empty or unparseable join becomes a fixed placeholder label rather than an empty
        // pill.
        if (pairs.Count == 0) return "(bez kolumn)";
        // If every column on both sides ends in one of the GID suffixes, the label collapses to
        // "GID".
        if (pairs.All(p => IsGidKey(p.Current) && IsGidKey(p.Other))) return "GID";
        // prefer the identifying ...Numer / ...Id pair when the documentation lists several key columns
        var (cur, other) = pairs.FirstOrDefault(p => p.Current.EndsWith("Numer", StringComparison.OrdinalIgnoreCase) || p.Current.EndsWith("Id", StringComparison.OrdinalIgnoreCase));
        // A default tuple has both members null, which marks "no Numer/Id pair found"; the first
        // pair is used instead.
        if (cur == null && other == null) (cur, other) = pairs[0];
        string extra = pairs.Count > 1 ? $" +{pairs.Count - 1}" : "";
        string text = $"{cur} = {other}";
        // When too long, only the other column is shown, with the "+N" suffix still appended.
        return (text.Length + extra.Length <= MaxLabelChars ? text : other) + extra;
    }

    /// <summary>One pill for the whole lane: a single relation shows its own columns; several
    /// relations to the same table collapse to the distinct column names they involve.</summary>
    static string GroupLabel(RelGroup g)
    {
        // A single relation keeps the detailed ShortLabel; only groups of several relations are
        // summarised.
        if (g.Relations.Count == 1) return ShortLabel(g.Relations[0]);
        var names = g.Relations.Select(r =>
        {
            var pairs = ParsePairs(r.Join);
            // A relation with an unparseable join contributes "?" to the combined label.
            if (pairs.Count == 0) return "?";
            if (pairs.All(p => IsGidKey(p.Current) && IsGidKey(p.Other))) return "GID";
            // Prefers a right column that is not a GID column, or a GID column ending in "Numer".
            // If none qualifies, the default tuple has a null Other and the first pair's column is
            // used.
            var chosen = pairs.FirstOrDefault(p => !IsGidKey(p.Other) || p.Other.EndsWith("Numer", StringComparison.OrdinalIgnoreCase));
            return (chosen.Other != null ? chosen : pairs[0]).Other;
        }).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Duplicates are removed ignoring case, so several relations over the same column show it
        // once.
        return string.Join(", ", names);
    }

    /// <summary>
    /// Formats one tooltip entry: the optional type in brackets, the direction drawn from parent to
    /// child, the alias name when the documentation used one, and the raw join on an indented
    /// second line.
    /// </summary>
    string Describe(XlRelationDoc rel, RelGroup g)
    {
        string from = g.IsParent ? g.Table : _current;
        string to = g.IsParent ? _current : g.Table;
        var sb = new StringBuilder();
        sb.Append(rel.Type.Length > 0 ? "[" + rel.Type + "] " : "").Append(from).Append(" → ").Append(to);
        // A differing documented name means the relation named an alias or another spelling, so
        // that name is shown as well.
        if (!rel.Other.Equals(g.Table, StringComparison.OrdinalIgnoreCase))
            sb.Append($"  (jako {rel.Other})");                 // clarion alias, e.g. ZrAlias
        sb.AppendLine();
        // A missing join prints a placeholder line, so every entry keeps two lines.
        sb.Append("    ").Append(rel.Join.Length > 0 ? rel.Join : "(dokumentacja nie podaje kolumn)");
        return sb.ToString();
    }

    /// <summary>The join condition between the other table and the current one, written
    /// with aliases (o = the other table, c = the current one). The documented join hints are
    /// asked first: the shortest condition that contains all the relation's column pairs and
    /// otherwise only type terms wins. Without one, the condition is composed from the columns.</summary>
    string ConditionFor(XlRelationDoc rel, RelGroup g)
    {
        // A relation without parseable column pairs has no condition, and callers then do nothing.
        var pairs = ParsePairs(rel.Join);
        if (pairs.Count == 0) return null;
        // For parent groups the join's left columns get the "o." alias and the right ones "c.";
        // for child groups the aliases are swapped.
        bool reversed = !g.IsParent;                     // the other table is the left side of the pair
        string mineSide = reversed ? "c" : "o", theirSide = reversed ? "o" : "c";
        // Example for a child group with join "A_Id = B_AId": this gives Current "c.A_Id" and
        // Other "o.B_AId".
        var mine = pairs.Select(p => (Current: mineSide + "." + p.Current, Other: theirSide + "." + p.Other)).ToList();
        try
        {
            // Asks the join hints for candidate conditions between the other table (alias o) and
            // the current table (alias c). Each candidate is filtered below.
            var conditions = XlJoinHints.ConditionsFor(
                new XlJoinTable(g.Table, XlDocumentation.DocSchema, "o"),
                [new XlJoinTable(_current, XlDocumentation.DocSchema, "c")],
                _ => null,
                true);
            string best = null;
            // Ties keep the earlier candidate, because the comparison below is strictly less-than.
            int bestTerms = int.MaxValue;      // the shortest matching condition wins
            foreach (var conditionItem in conditions)
            {
                string condition = conditionItem.Condition;
                var terms = condition.Split(" AND ", StringSplitOptions.TrimEntries);
                // Every own pair must appear as a term in either direction. A candidate missing
                // one is not this relation's join.
                if (!mine.All(m => terms.Any(t => SameTerm(t, m.Current, m.Other)))) continue;
                // besides the relation's own columns, only type terms may appear
                if (!terms.Where(t => !mine.Any(m => SameTerm(t, m.Current, m.Other))).All(t => t.Contains("Typ", StringComparison.OrdinalIgnoreCase))) continue;
                if (terms.Length < bestTerms) { best = condition; bestTerms = terms.Length; }
            }
            if (best != null) return best;
        }
        catch { /* documentation missing — compose from the columns below */ }
        // The fallback puts the o-side column first. For the child example above it returns
        // "o.B_AId = c.A_Id", and pairs are joined with " AND ".
        return string.Join(" AND ", mine.Select(m => m.Current.StartsWith("o.") ? m.Current + " = " + m.Other : m.Other + " = " + m.Current));
    }

    /// <summary>Does a documentation term join exactly the two given columns, either direction?</summary>
    static bool SameTerm(string term, string a, string b)
    {
        // Terms are compared ignoring case and spacing around '='. A term with no '=' or with
        // several never matches.
        var sides = term.Split('=', StringSplitOptions.TrimEntries);
        if (sides.Length != 2) return false;
        return (sides[0].Equals(a, StringComparison.OrdinalIgnoreCase) && sides[1].Equals(b, StringComparison.OrdinalIgnoreCase))
            || (sides[0].Equals(b, StringComparison.OrdinalIgnoreCase) && sides[1].Equals(a, StringComparison.OrdinalIgnoreCase));
    }

    void OpenJoinQuery(XlRelationDoc rel, RelGroup g)
    {
        // Example output for tables T and U with condition "o.X = c.Y": "SELECT TOP (100) *",
        // "FROM schema.T c", "JOIN schema.U o ON o.X = c.Y".
        string condition = ConditionFor(rel, g);
        if (condition == null) return;
        string sch = XlDocumentation.DocSchema;
        var sql = "SELECT TOP (100) *" + Environment.NewLine
                  + $"FROM {sch}.{_current} c" + Environment.NewLine
                  + $"JOIN {sch}.{g.Table} o ON {condition}";
        // The caption names both tables, the current one first.
        _openQuery(_current + " + " + g.Table, sql);
    }

    void CopyCondition(XlRelationDoc rel, RelGroup g)
    {
        string condition = ConditionFor(rel, g);
        if (condition == null) return;
        // Clipboard failures are swallowed, and the status line is updated only after a successful
        // copy.
        try { Clipboard.SetText(condition); _status.Text = "Skopiowano warunek: " + condition; } catch { }
    }

    // ---- layout -----------------------------------------------------------

    void ShowMessage(string text, bool icon = true)
    {
        // Shows text in the message card and hides the diagram. Render brings the diagram back
        // whenever a table resolves.
        _messageText.Text = text;
        ((StackPanel)_message.Child).Children[0].Visibility = icon ? Visibility.Visible : Visibility.Collapsed;
        _message.Visibility = Visibility.Visible;
        _scroll.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The single redraw entry point. It rebuilds the canvas from cached groups, updates the title
    /// and status, and, when fit is true, schedules Fit after layout.
    /// </summary>
    void Render(bool fit)
    {
        UpdateButtons();
        // Clearing the canvas first means the message paths return with an empty diagram, so stale
        // shapes never stay behind the card.
        _canvas.Children.Clear();
        Title = "Diagram relacji – " + _current;

        //Every dead end explains itself instead of leaving the canvas blank:
        //no documentation at all, or a table the documentation does not know.
        if (!XlDocumentation.IsAvailable)
        {
            // When documentation is unavailable, the toolbar is disabled and the title shows the
            // requested name as typed.
            _title.Text = _current;
            _status.Text = "Dokumentacja " + XlDocumentation.ShortName + " niedostępna.";
            ShowMessage($"Dokumentacja struktury bazy {XlDocumentation.ProductName} jest niedostępna, więc nie można narysować diagramu relacji." + Environment.NewLine + Environment.NewLine + "Wskaż folder „Tabele_*” z dokumentacją w ustawieniach programu i otwórz diagram ponownie.");
            SetToolbarEnabled(false);
            return;
        }
        // An empty name skips the lookup. Both an empty name and an unknown table land in the
        // message branch below.
        XlTableDoc doc = _current.Length == 0 ? null : XlDocumentation.GetTableDoc(_current);
        if (doc is null)
        {
            _title.Text = _current;
            _status.Text = "Brak dokumentacji tabeli.";
            ShowMessage(_current.Length == 0
                ? "Wybierz tabelę w polu „Przejdź do tabeli " + XlDocumentation.ShortName + "…”."
                : $"Tabela „{_current}” nie występuje w dokumentacji {XlDocumentation.ProductName}." + Environment.NewLine
                  + "Wybierz inną tabelę w polu „Przejdź do tabeli " + XlDocumentation.ShortName + "…”" + (_back.Count > 0 ? " albo wróć przyciskiem Wstecz." : "."));
            SetToolbarEnabled(false);
            // SetToolbarEnabled(false) already disables the doc button; this line repeats that on
            // the unknown-table path.
            _docButton.IsEnabled = false;
            return;
        }

        // Adopts the documentation's spelling of the name, so history, menus and queries use it
        // from here on.
        _current = doc.Name.Length > 0 ? doc.Name : _current;
        Title = "Diagram relacji – " + _current;
        // Only the first line of a multi-line description goes into the header.
        _title.Text = doc.Description.Length > 0 ? _current + " – " + FirstLine(doc.Description) : _current;

        _message.Visibility = Visibility.Collapsed;
        _scroll.Visibility = Visibility.Visible;
        SetToolbarEnabled(true);

        // Status totals below count all groups, before the side and text filters, while only the
        // filtered lists are drawn.
        var (all, skipped) = GroupsFor(doc);
        string filter = _filter.Text.Trim();
        // Cached groups survive between renders. Without this reset, hovering would also thicken
        // lines from earlier, removed drawings.
        foreach (var g in all) { g.Shapes.Clear(); g.Pill = null; }
        // A side hidden by the radio buttons gets an empty list, and Layout then reserves no space
        // for it.
        var parents = _side == SideFilter.Children ? new List<RelGroup>()
            : all.Where(g => g.IsParent && Matches(g, filter)).ToList();
        var children = _side == SideFilter.Parents ? new List<RelGroup>()
            : all.Where(g => !g.IsParent && Matches(g, filter)).ToList();

        Layout(doc, all, parents, children);

        int relTotal = all.Sum(g => g.Relations.Count);
        int parentsTotal = all.Count(g => g.IsParent), childrenTotal = all.Count(g => !g.IsParent);
        var status = new StringBuilder($"{_current}: {relTotal} {Plural(relTotal, "relacja", "relacje", "relacji")} – {parentsTotal} {Plural(parentsTotal, "tabela nadrzędna", "tabele nadrzędne", "tabel nadrzędnych")}, {childrenTotal} {Plural(childrenTotal, "tabela podrzędna", "tabele podrzędne", "tabel podrzędnych")}");
        // The "visible" count is added only when a filter or side choice could hide groups.
        if (filter.Length > 0 || _side != SideFilter.All)
            status.Append($"   ·   widoczne: {parents.Count + children.Count}");
        if (skipped > 0)
            status.Append($"   ·   pominięto {skipped} rel. aliasów Clarion");
        status.Append("   ·   klik – wyśrodkuj, prawy przycisk – menu, kółko – powiększenie, przeciąganie – przesuwanie");
        _status.Text = status.ToString();

        // Deferred to Loaded priority so the new canvas size and the viewport are measured before
        // Fit reads them.
        if (fit) Dispatcher.BeginInvoke(new Action(Fit), DispatcherPriority.Loaded);
    }

    /// <summary>Does a group match the text filter — by table, description, prefix, documented
    /// name or join columns?</summary>
    static bool Matches(RelGroup g, string filter) =>
        filter.Length == 0
        || g.Table.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
        || g.Description.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
        || g.Prefix.Equals(filter, StringComparison.CurrentCultureIgnoreCase)
        || g.RawNames.Any(n => n.Contains(filter, StringComparison.CurrentCultureIgnoreCase))
        || g.Relations.Any(r => r.Join.Contains(filter, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// Enables or disables the controls that need a drawn diagram. Navigation and the jump box stay
    /// usable so the user can pick another table.
    /// </summary>
    void SetToolbarEnabled(bool on)
    {
        _pngButton.IsEnabled = on;
        _fitButton.IsEnabled = on;
        _docButton.IsEnabled = on;
        _filter.IsEnabled = on;
    }

    static (int Cols, int Rows) ColumnsFor(int n)
    {
        // Example: 40 groups give min(4, 57/18 = 3) = 3 columns and (40 + 2) / 3 = 14 rows; 100
        // groups give 4 columns of 25 rows.
        if (n == 0) return (0, 0);
        int cols = Math.Min(MaxColumns, (n + MaxRowsPerColumn - 1) / MaxRowsPerColumn);
        return (cols, (n + cols - 1) / cols);
    }

    /// <summary>
    /// Width one side needs from the centre box outward. One column gives 46 + 229 + 236 = 511;
    /// each extra column adds UnitW = 515.
    /// </summary>
    static double SideExtent(int cols) => cols == 0 ? 0 : CenterGap + (cols - 1) * UnitW + BranchLen + NodeW;

    /// <summary>
    /// Places everything in canvas coordinates: the reserved widths for both sides, the centre box,
    /// the legend under it, side headers, then both sides through DrawSide. The canvas size is set
    /// before anything is added.
    /// </summary>
    void Layout(XlTableDoc doc, List<RelGroup> all, List<RelGroup> parents, List<RelGroup> children)
    {
        var (pCols, pRows) = ColumnsFor(parents.Count);
        var (cCols, cRows) = ColumnsFor(children.Count);
        // Even an empty visible side reserves 150 so its "none" header fits. A side hidden by the
        // radio buttons reserves nothing.
        double leftSpace = Math.Max(SideExtent(pCols), _side == SideFilter.Children ? 0 : 150);
        double rightSpace = Math.Max(SideExtent(cCols), _side == SideFilter.Parents ? 0 : 150);

        double centerLeft = Pad + leftSpace;
        double centerRight = centerLeft + CenterW;
        double colTop = 78;
        // The shared bus between lane columns runs 11 above the column top, above every branch
        // line.
        double busY = colTop - 9 - 2;
        int maxRows = Math.Max(pRows, cRows);
        // The trailing BranchPad is dropped. For example, 5 rows need 5 * 58 - 10 = 280.
        double lanesHeight = maxRows == 0 ? 0 : maxRows * RowPitch - BranchPad;

        var center = CenterNode(doc, all);
        // The centre box is measured first, because its height depends on description wrapping and
        // drives midY.
        center.Measure(new Size(CenterW, double.PositiveInfinity));
        double centerH = center.DesiredSize.Height;

        // The centre's middle sits at least half its own height below colTop, and otherwise half
        // the lane height capped at 230. Example: centre 90 high with 5 rows gives 78 + max(45,
        // 140) = 218.
        double midY = colTop + Math.Max(centerH / 2, Math.Min(lanesHeight / 2, 230));
        _centerMidY = midY;
        _centerMidX = centerLeft + CenterW / 2;
        Canvas.SetLeft(center, centerLeft);
        Canvas.SetTop(center, midY - centerH / 2);

        const double legendGap = 22;
        var legend = Legend();
        legend.Measure(new Size(CenterW, double.PositiveInfinity));
        Canvas.SetLeft(legend, centerLeft);
        Canvas.SetTop(legend, midY + centerH / 2 + legendGap);

        // Height covers whichever is lower: the bottom of the lanes, or the bottom of the legend
        // below the centre box.
        double canvasHeight = Math.Max(colTop + lanesHeight, midY + centerH / 2 + legendGap + legend.DesiredSize.Height) + Pad;
        double canvasWidth = centerRight + rightSpace + Pad;
        _canvas.Width = canvasWidth;
        _canvas.Height = canvasHeight;

        // The parent header is right-aligned to end at the first parent trunk; the child header
        // starts at the first child trunk.
        if (_side != SideFilter.Children)
            AddHeader($"← Tabele nadrzędne ({parents.Count})", ParentBrushKey, centerLeft - CenterGap, true,
                      pCols == 0 ? "brak" : null);
        if (_side != SideFilter.Parents)
            AddHeader($"Tabele podrzędne ({children.Count}) →", ChildBrushKey, centerRight + CenterGap, false,
                      cCols == 0 ? "brak" : null);

        DrawSide(parents, pCols, pRows, left: true, centerLeft, midY, colTop, busY);
        DrawSide(children, cCols, cRows, left: false, centerRight, midY, colTop, busY);

        // The centre box and legend are added last so they draw above any line that passes near
        // them.
        _canvas.Children.Add(center);
        _canvas.Children.Add(legend);
    }

    /// <summary>
    /// Draws one side: a connector from the centre to the first trunk, one vertical trunk per lane
    /// column, a bus joining the trunks, and for each group a branch, an arrowhead or dot, a label
    /// pill and a box. Items fill column by column, top to bottom.
    /// </summary>
    void DrawSide(List<RelGroup> items, int cols, int rows, bool left, double centerEdge, double midY, double y0, double busY)
    {
        if (items.Count == 0) return;
        string brushKey = left ? ParentBrushKey : ChildBrushKey;
        double dir = left ? -1 : 1;
        // X of lane column s's trunk, moving outward from the centre edge by UnitW per column. dir
        // is -1 on the left side.
        double Trunk(int s) => centerEdge + dir * (CenterGap + s * UnitW);
        // Y of a row's branch line. It already includes HeaderH, so a box placed at Mid minus
        // HeaderH is centred on its branch.
        double Mid(int row) => y0 + row * RowPitch + HeaderH;

        // connector between the center box and the nearest trunk
        double t0 = Trunk(0);
        if (left)
        {
            // Parent side: the connector ends in an arrow pointing into the centre box, matching
            // the legend's parent-to-current direction.
            AddLine(t0, midY, centerEdge - ArrowLen, midY, brushKey);
            AddArrow(new Point(centerEdge - 1, midY), +1, brushKey);
        }
        else
        {
            AddLine(centerEdge, midY, t0, midY, brushKey);
            // Child side: the connector starts with a dot on the centre box, and arrows point
            // outward at the children's boxes.
            AddDot(new Point(centerEdge, midY), brushKey);
        }

        for (int s = 0; s < cols; s++)
        {
            // Example: 25 groups in 2 columns of 13 rows put 13 in column 0 and min(13, 12) = 12
            // in column 1.
            int count = Math.Min(rows, items.Count - s * rows);
            if (count <= 0) break;
            double t = Trunk(s);
            // With several columns every trunk starts at the bus. A single trunk starts at
            // whichever is higher, its first row or the centre connector.
            double busFrom = cols > 1 ? busY : Math.Min(Mid(0), midY);
            // Column 0 reaches down at least to midY so it meets the centre connector; other
            // columns reach at least the bus.
            double busTo = Math.Max(Mid(count - 1), s == 0 ? midY : busY);
            AddLine(t, busFrom, t, busTo, brushKey);                      // lane trunk
            // Horizontal bus segment from the previous trunk to this one, so outer columns connect
            // through column 0 to the centre.
            if (s > 0) AddLine(Trunk(s - 1), busY, t, busY, brushKey);    // shared bus

            for (int r = 0; r < count; r++)
            {
                // Index s * rows + r is column-major, matching the count computed above.
                var g = items[s * rows + r];
                double my = Mid(r);
                double nodeLeft = left ? t - BranchLen - NodeW : t + BranchLen;
                double leafX = left ? t - BranchLen : t + BranchLen;

                // branch line + arrowhead/dot on the neighbouring (key) table's box
                if (left)
                {
                    // Parent branch: runs from the parent's box towards the trunk and stops
                    // ArrowLen short, where the arrow tip sits.
                    var branch = AddLine(leafX, my, t - ArrowLen, my, brushKey);
                    g.Shapes.Add(AddArrow(new Point(t, my), +1, brushKey));
                    g.Shapes.Add(AddDot(new Point(leafX, my), brushKey));
                    // Only the group's own branch shapes are collected for Highlight. The trunks,
                    // bus and connector are shared and are not highlighted.
                    g.Shapes.Add(branch);
                }
                else
                {
                    // Child branch: runs from the trunk towards the child's box, stopping short of
                    // the arrow drawn at the box edge.
                    var branch = AddLine(t, my, leafX - ArrowLen, my, brushKey);
                    g.Shapes.Add(AddArrow(new Point(leafX, my), +1, brushKey));
                    g.Shapes.Add(branch);
                }

                var pill = Pill(GroupLabel(g), brushKey, g);
                // Measured with unbounded space, so the label's MaxWidth and the padding decide
                // the width used for placement.
                pill.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double pillLeft = left ? leafX + BranchPad : t + BranchPad;
                // On the child side the pill is right-aligned against the arrowhead, so labels of
                // different widths all end at the same gap.
                if (!left) pillLeft = leafX - ArrowLen - BranchPad - pill.DesiredSize.Width;
                Canvas.SetLeft(pill, pillLeft);
                // Rounded so the pill's text and border sit on whole pixels.
                Canvas.SetTop(pill, Math.Round(my - pill.DesiredSize.Height / 2));
                g.Pill = pill;
                _canvas.Children.Add(pill);

                // The box carries its group in Tag as well, which lets GroupOf map a press
                // anywhere inside it back to the group.
                var node = Node(g, brushKey);
                Canvas.SetLeft(node, nodeLeft);
                Canvas.SetTop(node, my - HeaderH);
                _canvas.Children.Add(node);
            }
        }
    }

    /// <summary>
    /// Draws a side header at the canvas's top padding. rightAlign measures the panel first so its
    /// right edge lands on x.
    /// </summary>
    void AddHeader(string text, string brushKey, double x, bool rightAlign, string note)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var label = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, FontSize = 13 };
        label.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        panel.Children.Add(label);
        // A non-null note adds a subtle suffix after the header, used when the side has no groups.
        if (note != null)
        {
            var n = new TextBlock { Text = "  – " + note, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            n.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
            panel.Children.Add(n);
        }
        panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(panel, rightAlign ? x - panel.DesiredSize.Width : x);
        Canvas.SetTop(panel, Pad);
        _canvas.Children.Add(panel);
    }

    Line AddLine(double x1, double y1, double x2, double y2, string brushKey)
    {
        // Lines ignore hit testing, so clicks and hovers fall through to whatever lies underneath.
        var line = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, StrokeThickness = 1.5, SnapsToDevicePixels = true, IsHitTestVisible = false };
        line.SetResourceReference(Shape.StrokeProperty, brushKey);
        _canvas.Children.Add(line);
        return line;
    }

    /// <summary>
    /// Adds a filled triangle with its tip at tip. With dir +1 the base lies 9 to the left, so the
    /// arrow points right.
    /// </summary>
    Shape AddArrow(Point tip, double dir, string brushKey)
    {
        // The base is 9 back along the direction and 9 wide (4.5 each side of the tip's line).
        double back = dir * 9, half = 4.5;
        var arrow = new Polygon
        {
            Points = new PointCollection { tip, new Point(tip.X - back, tip.Y - half), new Point(tip.X - back, tip.Y + half) },
            IsHitTestVisible = false
        };
        arrow.SetResourceReference(Shape.FillProperty, brushKey);
        _canvas.Children.Add(arrow);
        return arrow;
    }

    /// <summary>
    /// Adds a 7 by 7 filled circle centred on c by offsetting its position by half its size.
    /// </summary>
    Shape AddDot(Point c, string brushKey)
    {
        var dot = new Ellipse { Width = 7, Height = 7, IsHitTestVisible = false };
        dot.SetResourceReference(Shape.FillProperty, brushKey);
        Canvas.SetLeft(dot, c.X - 3.5);
        Canvas.SetTop(dot, c.Y - 3.5);
        _canvas.Children.Add(dot);
        return dot;
    }

    /// <summary>Labelled pill on a branch line. It carries its group in the Tag, so clicking it
    /// centers the diagram on that table just like the table box.</summary>
    Border Pill(string text, string brushKey, RelGroup g)
    {
        // Label width is capped, and longer text ends in an ellipsis; the tooltip holds the full
        // relation list.
        var label = new TextBlock { Text = text, FontFamily = CodeFont, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 186 };
        label.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        var pill = new Border
        {
            Child = label,
            Padding = new Thickness(6, 1, 6, 2),
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1),
            ToolTip = RelationsTooltip(g),
            Tag = g
        };
        pill.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        pill.SetResourceReference(Border.BorderBrushProperty, brushKey);
        ToolTipService.SetInitialShowDelay(pill, 250);
        // The 60-second show duration keeps long relation lists readable; the shorter initial
        // delay makes pill tooltips appear faster than node tooltips.
        ToolTipService.SetShowDuration(pill, 60000);
        return pill;
    }

    // ---- nodes, legend, context menus -------------------------------------

    /// <summary>Related-table box: a colour strip for the direction (or a self reference),
    /// the table name with prefix and relation-count badges, and the description.</summary>
    Border Node(RelGroup g, string brushKey)
    {
        // The name is added last so it fills what is left after the right-docked badges, and trims
        // with an ellipsis.
        var nameText = new TextBlock { Text = g.Table, FontWeight = FontWeights.SemiBold, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };

        var titleRow = new DockPanel { LastChildFill = true };
        // The count badge is docked first, so it ends up rightmost with the prefix badge to its
        // left.
        if (g.Relations.Count > 1)
        {
            var count = Badge($"×{g.Relations.Count}", brushKey, strong: true);
            count.ToolTip = $"{g.Relations.Count} relacje do tej tabeli";
            DockPanel.SetDock(count, Dock.Right);
            titleRow.Children.Add(count);
        }
        if (g.Prefix.Length > 0)
        {
            var badge = Badge(g.Prefix, "SubtleBrush", strong: false);
            DockPanel.SetDock(badge, Dock.Right);
            titleRow.Children.Add(badge);
        }
        titleRow.Children.Add(nameText);

        // Three subtitles: a self reference is labelled so (plus the description if any), a
        // documented table shows its first description line, and an undocumented one gets a
        // placeholder.
        string subtitle = g.Self
            ? "relacja do samej siebie" + (g.Description.Length > 0 ? " · " + FirstLine(g.Description) : "")
            : g.Documented ? FirstLine(g.Description) : "(brak w dokumentacji)";
        var descText = new TextBlock
        {
            Text = subtitle,
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 0),
            FontStyle = g.Documented && !g.Self ? FontStyles.Normal : FontStyles.Italic
        };
        descText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");

        var content = new StackPanel { Margin = new Thickness(BranchPad, 5, 8, 5), VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(titleRow);
        content.Children.Add(descText);

        var strip = new Border { Width = 4, CornerRadius = new CornerRadius(5, 0, 0, 5) };
        // The left strip takes the self-reference colour for self references and the side's colour
        // otherwise.
        strip.SetResourceReference(BackgroundProperty, g.Self ? "TypeBrush" : brushKey);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(strip);
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);

        var node = new Border
        {
            Child = grid,
            Width = NodeW,
            Height = NodeH,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Cursor = g.Self ? Cursors.Arrow : Cursors.Hand,
            Tag = g,
            ToolTip = RelationsTooltip(g),
            ContextMenu = NodeMenu(g)
        };
        node.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        node.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        ToolTipService.SetInitialShowDelay(node, 400);
        ToolTipService.SetShowDuration(node, 60000);
        // Hover handlers capture this group and box, so each node highlights only its own shapes
        // and pill.
        node.MouseEnter += (_, _) => Highlight(g, node, true);
        node.MouseLeave += (_, _) => Highlight(g, node, false);
        return node;
    }

    /// <summary>Hovering the table box highlights its connecting lines and pill.</summary>
    static void Highlight(RelGroup g, Border node, bool on)
    {
        // On hover the border takes the side's colour; leaving restores the soft border.
        node.SetResourceReference(Border.BorderBrushProperty, on ? (g.IsParent ? ParentBrushKey : ChildBrushKey) : "BorderSoftBrush");
        foreach (var shape in g.Shapes)
            if (shape is Line line) line.StrokeThickness = on ? 3 : 1.5;
        if (g.Pill != null) g.Pill.BorderThickness = new Thickness(on ? 2 : 1);
    }

    /// <summary>
    /// Small bordered tag. strong adds bold text and uses the given brush for the border as well as
    /// the text.
    /// </summary>
    static Border Badge(string text, string brushKey, bool strong)
    {
        var label = new TextBlock { Text = text, FontSize = 10.5, FontWeight = strong ? FontWeights.Bold : FontWeights.Normal };
        label.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        var badge = new Border
        {
            Child = label,
            Padding = new Thickness(5, 0, 5, 1),
            Margin = new Thickness(5, 0, 0, 0),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center
        };
        badge.SetResourceReference(Border.BorderBrushProperty, strong ? brushKey : "BorderSoftBrush");
        return badge;
    }

    /// <summary>Box of the current table: name with prefix, description, relation counts and
    /// a context menu for its documentation and a sample query.</summary>
    FrameworkElement CenterNode(XlTableDoc doc, List<RelGroup> all)
    {
        // Shows the table name as documented, while Render may have set _current from the same
        // document.
        var name = new TextBlock { Text = doc.Name, FontSize = 19, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };

        var titleRow = new DockPanel();
        if (doc.Prefix.Length > 0)
        {
            var badge = Badge(doc.Prefix, "AccentTextBrush", strong: false);
            DockPanel.SetDock(badge, Dock.Right);
            titleRow.Children.Add(badge);
        }
        titleRow.Children.Add(name);

        var stack = new StackPanel();
        stack.Children.Add(titleRow);

        if (doc.Description.Length > 0)
        {
            // The description is flattened to one paragraph and capped at three lines of 17.5
            // (MaxHeight 52.5), ending with a word ellipsis.
            var desc = new TextBlock { Text = doc.Description.Replace(Environment.NewLine, " "), TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Margin = new Thickness(0, 4, 0, 0), MaxHeight = 52.5, LineHeight = 17.5, TextTrimming = TextTrimming.WordEllipsis };
            desc.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            stack.Children.Add(desc);
        }

        // Counts are over all groups, not the filtered ones, matching the status line.
        int parents = all.Count(g => g.IsParent), children = all.Count(g => !g.IsParent);
        int rels = all.Sum(g => g.Relations.Count);
        var relationsText = new TextBlock
        {
            Text = $"{parents} nadrz. · {children} podrz. · {rels} {Plural(rels, "relacja", "relacje", "relacji")}",
            FontSize = 11.5,
            Margin = new Thickness(0, 6, 0, 0)
        };
        relationsText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        stack.Children.Add(relationsText);

        var box = new Border { Child = stack, Width = CenterW, Padding = new Thickness(14, BranchPad, 14, BranchPad), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(2),
                               ToolTip = doc.Description.Length > 0 ? new TextBlock { Text = doc.Name + Environment.NewLine + doc.Description, MaxWidth = 520, TextWrapping = TextWrapping.Wrap } : null };
        box.SetResourceReference(BackgroundProperty, "AccentSoftBrush");
        box.SetResourceReference(Border.BorderBrushProperty, ChildBrushKey);

        var menu = new ContextMenu();
        // Menu actions read _current at click time. Each Render builds a fresh centre box, so they
        // always refer to the table shown.
        menu.Items.Add(MenuItem("Dokumentacja tabeli", "\uE8A5", () => _openDoc(_current)));
        menu.Items.Add(MenuItem("SELECT TOP (100) z tabeli", "\uE721", () => _openQuery(_current,
            $"SELECT TOP (100) *{Environment.NewLine}FROM {XlDocumentation.DocSchema}.{_current}")));
        // Copies the schema-qualified name; clipboard failures are swallowed.
        menu.Items.Add(MenuItem("Kopiuj nazwę tabeli", "\uE8C8", () => { try { Clipboard.SetText(XlDocumentation.DocSchema + "." + _current); } catch { } }));
        box.ContextMenu = menu;
        return box;
    }

    /// <summary>
    /// Builds a fixed-width key: a sample line and arrow in each side's colour, then a note on
    /// label syntax.
    /// </summary>
    FrameworkElement Legend()
    {
        var sp = new StackPanel { Width = CenterW };
        Thickness rowMargin = new(0, 0, 0, 4);
        // Local helper that appends one row: a 34-wide swatch with a 25-long line and an arrowhead
        // to its right, then a wrapping label.
        void Row(string brushKey, string text)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = rowMargin };
            var swatch = new Canvas { Width = 34, Height = 12, VerticalAlignment = VerticalAlignment.Center };
            var line = new Line { X1 = 0, Y1 = 6, X2 = 25, Y2 = 6, StrokeThickness = 1.5 };
            line.SetResourceReference(Shape.StrokeProperty, brushKey);
            // The arrowhead points right from x 34 with its base at 25, matching AddArrow's 9 by 9
            // triangle.
            var arrow = new Polygon { Points = new PointCollection { new Point(34, 6), new Point(25, 1.5), new Point(25, 10.5) } };
            arrow.SetResourceReference(Shape.FillProperty, brushKey);
            swatch.Children.Add(line);
            swatch.Children.Add(arrow);
            row.Children.Add(swatch);
            var label = new TextBlock { Text = text, FontSize = 11.5, Margin = new Thickness(8, 0, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 256 };
            label.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
            row.Children.Add(label);
            sp.Children.Add(row);
        }
        Row(ParentBrushKey, "z tabeli nadrzędnej do bieżącej");
        Row(ChildBrushKey, "z bieżącej do tabeli podrzędnej");
        var gid = new TextBlock { Text = "Etykieta: kolumny złączenia (nadrzędna = podrzędna), „GID” – wspólny identyfikator. ×N – kilka relacji do tej samej tabeli.", FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        gid.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        sp.Children.Add(gid);
        return sp;
    }

    /// <summary>Tooltip listing the group's relations (up to 15) with their join conditions.</summary>
    object RelationsTooltip(RelGroup g)
    {
        // Header line: table name plus first description line; the second line states the
        // relation's side.
        var sb = new StringBuilder();
        sb.Append(g.Table);
        if (g.Description.Length > 0) sb.Append(" – ").Append(FirstLine(g.Description));
        sb.AppendLine();
        sb.Append(g.Self ? $"Relacja tabeli z samą sobą" : g.IsParent ? $"Tabela nadrzędna względem {_current}" : $"Tabela podrzędna względem {_current}");
        sb.Append(g.Relations.Count > 1 ? $" – {g.Relations.Count} relacje:" : ":");
        int shown = 0;
        foreach (var rel in g.Relations)
        {
            // Post-increment means 15 relations are listed; on the 16th the remainder count is
            // appended and the loop stops. For example, 20 relations show 15 and then "… i 5
            // więcej".
            if (shown++ == 15) { sb.AppendLine().Append($"… i {g.Relations.Count - 15} więcej"); break; }
            sb.AppendLine().Append(Describe(rel, g));
        }
        // Self references get no click hint, because clicking them does not navigate.
        if (!g.Self) sb.AppendLine().AppendLine().Append("Kliknij, aby wyśrodkować diagram na tej tabeli. Prawy przycisk – menu.");
        return new TextBlock { Text = sb.ToString(), FontFamily = CodeFont, FontSize = 11.5, MaxWidth = 760, TextWrapping = TextWrapping.Wrap };
    }

    ContextMenu NodeMenu(RelGroup g)
    {
        // Built once per node per Render, so the actions capture this render's group.
        var menu = new ContextMenu();
        if (!g.Self)
            menu.Items.Add(MenuItem("Wyśrodkuj na " + g.Table, "\uE8B3", () => Navigate(g.Table)));
        var doc = MenuItem("Dokumentacja tabeli", "\uE8A5", () => _openDoc(g.Table));
        // The documentation entry is disabled for tables that GroupsFor did not mark as
        // documented.
        doc.IsEnabled = g.Documented;
        menu.Items.Add(doc);
        menu.Items.Add(new Separator());
        // OpenJoinQuery and CopyCondition share one signature, so RelationMenu can wrap either
        // with the same per-relation submenu.
        menu.Items.Add(RelationMenu("SELECT z JOIN do bieżącej", "\uE721", g, OpenJoinQuery));
        menu.Items.Add(RelationMenu("Kopiuj warunek JOIN", "\uE8C8", g, CopyCondition));
        return menu;
    }

    /// <summary>One menu item for a group with a single relation; a submenu with one entry per
    /// relation when the table is linked several times.</summary>
    MenuItem RelationMenu(string text, string glyph, RelGroup g, Action<XlRelationDoc, RelGroup> action)
    {
        // Relations without parseable pairs are left out, because ConditionFor would return null
        // for them.
        var withJoin = g.Relations.Where(r => ParsePairs(r.Join).Count > 0).ToList();
        if (withJoin.Count == 0)
        {
            // A group with no usable joins still shows the entry, disabled, with a note that the
            // documentation lists no columns.
            var dead = MenuItem(text + " (brak kolumn w dokumentacji)", glyph, () => { });
            dead.IsEnabled = false;
            return dead;
        }
        if (withJoin.Count == 1) return MenuItem(text, glyph, () => action(withJoin[0], g));
        // A null click creates a parent item with no handler; its submenu entries do the work.
        var sub = MenuItem(text, glyph, null);
        foreach (var rel in withJoin)
        {
            // Submenu labels show the raw join, cut at 90 characters with an ellipsis, and
            // prefixed by the type when present.
            string label = rel.Join.Length > 90 ? rel.Join[..90] + "…" : rel.Join;
            if (rel.Type.Length > 0) label = "[" + rel.Type + "] " + label;
            // A fresh local per iteration gives each submenu lambda its own relation.
            var r = rel;
            sub.Items.Add(MenuItem(label, null, () => action(r, g)));
        }
        return sub;
    }

    /// <summary>Menu item with a text header and an optional glyph icon drawn as a
    /// <see cref="TextBlock"/>.</summary>
    static MenuItem MenuItem(string text, string glyph, Action click)
    {
        // The header is wrapped in a TextBlock, so underscores in table and column names are shown
        // literally rather than read as access keys.
        var item = new MenuItem { Header = new TextBlock { Text = text } };
        if (glyph != null)
            item.Icon = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        if (click != null)
            item.Click += (_, e) => { e.Handled = true; click(); };
        return item;
    }

    // ---- zoom, pan, export -------------------------------------------------

    void SetZoom(double zoom, Point? anchor = null)
    {
        // Example of anchored zoom: offset 100, anchor x 200 and zoom 1 put canvas x at 300.
        // Moving to zoom 1.5 scrolls to 300 * 1.5 - 200 = 250, so that canvas point stays under
        // the pointer.
        zoom = Math.Clamp(zoom, _zoomSlider.Minimum, _zoomSlider.Maximum);
        // Without an anchor, the viewport's centre stays fixed.
        var a = anchor ?? new Point(_scroll.ViewportWidth / 2, _scroll.ViewportHeight / 2);
        // Computed with the old zoom before _zoom changes, which is why the order of these lines
        // matters.
        double canvasX = (_scroll.HorizontalOffset + a.X) / _zoom, canvasY = (_scroll.VerticalOffset + a.Y) / _zoom;
        _zoom = zoom;
        _scale.ScaleX = _scale.ScaleY = zoom;
        // Guard around the slider write, so its ValueChanged handler ignores this change.
        _syncSlider = true;
        _zoomSlider.Value = zoom;
        _syncSlider = false;
        UpdateZoomText();
        // Forces layout, so the scroll extent reflects the new scale before the offsets are set;
        // otherwise offsets beyond the old extent would be clipped.
        _scroll.UpdateLayout();
        // Offsets are clamped at 0 near the top-left edge; the scroll viewer itself limits the far
        // end.
        _scroll.ScrollToHorizontalOffset(Math.Max(0, canvasX * zoom - a.X));
        _scroll.ScrollToVerticalOffset(Math.Max(0, canvasY * zoom - a.Y));
    }

    void UpdateZoomText() => _zoomText.Text = $"{Math.Round(_zoom * 100)}%";

    /// <summary>
    /// Picks a zoom that shows the whole canvas, never above 100%, and falls back to a width-based
    /// zoom of at least MinReadableZoom when the whole view would be too small.
    /// </summary>
    void Fit()
    {
        // Does nothing while the message card is shown or before Layout has sized the canvas.
        if (_canvas.Width <= 0 || _scroll.Visibility != Visibility.Visible) return;
        // Before the first layout the viewport size can be 0, so the control's actual size is used
        // instead.
        double vw = _scroll.ViewportWidth > 0 ? _scroll.ViewportWidth : _scroll.ActualWidth;
        double vh = _scroll.ViewportHeight > 0 ? _scroll.ViewportHeight : _scroll.ActualHeight;
        if (vw <= 0 || vh <= 0) return;
            // The two extra pixels cover the border around the canvas, so a fitted diagram does
            // not trigger scrollbars.
            double cw = _canvas.Width + 2, ch = _canvas.Height + 2;
            double zoom = Math.Min(vw / cw, vh / ch);
            // When fitting everything would be unreadable, fit the width only,
            // but never below the readable zoom; the user pans the rest.
            if (zoom < MinReadableZoom)
                zoom = Math.Max(Math.Min(vw / cw, 1.0), MinReadableZoom);
            // Caps at 100% even for tiny diagrams, and at the slider minimum from below.
            zoom = Math.Clamp(Math.Min(zoom, 1), _zoomSlider.Minimum, 1.0);
            // The top-left anchor leaves the offsets at 0; the lines below then set the final
            // scroll position.
            SetZoom(zoom, new Point(0, 0));
            _scroll.UpdateLayout();
            // When the scaled canvas is wider than the view, the centre box's middle is placed 40%
            // across the viewport.
            _scroll.ScrollToHorizontalOffset(cw * zoom > vw ? Math.Max(0, _centerMidX * zoom - vw * 0.4) : 0);
            // Vertically, the centre box's middle is placed 40% down (1 / 2.5) when the canvas
            // overflows.
            _scroll.ScrollToVerticalOffset(ch * zoom > vh ? Math.Max(0, _centerMidY * zoom - vh / 2.5) : 0);
        }

    void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (_scroll.Visibility != Visibility.Visible) return;
        // Shift plus wheel scrolls vertically by the raw delta instead of zooming.
        if (Keyboard.Modifiers == ModifierKeys.Shift)
        {
            _scroll.ScrollToVerticalOffset(_scroll.VerticalOffset - e.Delta);
            e.Handled = true;
            return;
        }
        // One standard notch (delta 120) multiplies the zoom by 1.12 and one notch back by about
        // 0.893; high-resolution wheels give fractional steps.
        double factor = Math.Pow(1.12, e.Delta / 120.0);
        // Anchored at the pointer, so the point under the mouse stays put while zooming.
        SetZoom(_zoom * factor, e.GetPosition(_scroll));
        e.Handled = true;
    }

    void OnPress(object sender, MouseButtonEventArgs e)
    {
        // scrollbar interactions are not pans (and would otherwise jump on the next move event)
        if (e.OriginalSource is DependencyObject d && FindParent<System.Windows.Controls.Primitives.ScrollBar>(d) != null) return;
        // Stored relative to the scroll viewer, not the canvas, so scrolling during a pan does not
        // move the reference point.
        _press = e.GetPosition(_scroll);
        _pressOffset = new Point(_scroll.HorizontalOffset, _scroll.VerticalOffset);
        // Records which group, if any, lies under the press, for click-to-centre on release.
        _pressGroup = e.OriginalSource is DependencyObject dp ? GroupOf(dp) : null;
        _panning = false;
    }

    void OnMove(object sender, MouseEventArgs e)
    {
        // Ignores moves with no recorded press, or when the left button is no longer down.
        if (_press is not Point start || e.LeftButton != MouseButtonState.Pressed) return;
        var diff = e.GetPosition(_scroll) - start;
        // Below 4 pixels of movement the gesture is still a click; once panning has started, every
        // move scrolls.
        if (!_panning && diff.Length < 4) return;        // tiny moves are clicks, not pans
        if (!_panning)
        {
            _panning = true;
            // Capture keeps move and release events coming when the pointer leaves the viewer
            // during a drag.
            _scroll.CaptureMouse();
            _scroll.Cursor = Cursors.SizeAll;
        }
        _scroll.ScrollToHorizontalOffset(_pressOffset.X - diff.X);
        _scroll.ScrollToVerticalOffset(_pressOffset.Y - diff.Y);
        // Marking moves handled while panning stops the nodes inside from reacting to the drag.
        e.Handled = true;
    }

    void OnRelease(object sender, MouseButtonEventArgs e)
    {
        bool wasPanning = _panning;
        var group = _pressGroup;
        // Press state is cleared before either branch, so a stray release never acts on an old
        // press.
        _press = null;
        _pressGroup = null;
        if (wasPanning)
        {
            _panning = false;
            _scroll.ReleaseMouseCapture();
            _scroll.Cursor = null;
            // A drag release is handled here and never counts as a click on the node it ended
            // over.
            e.Handled = true;
            return;
        }
        // click on a table box centers the diagram on it
        if (group != null && !group.Self && e.OriginalSource is DependencyObject d && GroupOf(d) == group)
        {
            // Handled before Navigate, because the Render it triggers replaces the node that
            // raised the event.
            e.Handled = true;
            Navigate(group.Table);
        }
    }

    static RelGroup GroupOf(DependencyObject d)
    {
        // Walks the visual tree for visuals and the logical tree for other elements (such as text
        // runs inside a TextBlock), up to the first element whose Tag is a group.
        for (var o = d; o != null; o = o is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o))
            if (o is FrameworkElement fe && fe.Tag is RelGroup g) return g;
        return null;
    }

    // ---- target table lookup ----------------------------------------------

    void UpdateJumpList()
    {
        // Requires a non-empty, trimmed query and a loaded, non-empty index; otherwise the popup
        // closes.
        string text = _jump.Text.Trim();
        if (text.Length == 0 || _indexList.Count == 0) { _jumpPopup.IsOpen = false; return; }
        // Ranks 0 for a name prefix match, 1 for a name containing the text or an exact prefix
        // match, and 2 for a description match. Within a rank, shorter and then alphabetical names
        // come first, and at most 60 results are kept.
        var hits = _indexList
            .Select(e => (E: e, Rank:
                e.Name.StartsWith(text, StringComparison.OrdinalIgnoreCase) ? 0 :
                e.Name.Contains(text, StringComparison.OrdinalIgnoreCase) ? 1 :
                e.Prefix.Equals(text, StringComparison.OrdinalIgnoreCase) ? 1 :
                e.Description.Contains(text, StringComparison.CurrentCultureIgnoreCase) ? 2 : 9))
            .Where(x => x.Rank < 9)
            .OrderBy(x => x.Rank).ThenBy(x => x.E.Name.Length).ThenBy(x => x.E.Name, StringComparer.OrdinalIgnoreCase)
            .Take(60)
            .ToList();
        // Rebuilt from scratch each time, with each item's Tag holding the table name for
        // PickJump.
        _jumpList.Items.Clear();
        foreach (var (e, _) in hits)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new TextBlock { Text = e.Name, FontWeight = FontWeights.SemiBold, MinWidth = 150 });
            var desc = new TextBlock { Text = FirstLine(e.Description), Margin = new Thickness(10, 0, 0, 0), MaxWidth = 420, TextTrimming = TextTrimming.CharacterEllipsis };
            desc.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            row.Children.Add(desc);
            _jumpList.Items.Add(new ListBoxItem { Content = row, Tag = e.Name });
        }
        // The best hit is preselected, so Enter in the text box jumps to it directly.
        if (_jumpList.Items.Count > 0) _jumpList.SelectedIndex = 0;
        _jumpPopup.IsOpen = _jumpList.Items.Count > 0;
    }

    void JumpKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down && _jumpPopup.IsOpen)
        {
            // Down moves the selection one step, stopping at the last item, and focuses that item
            // so the list's own key handler takes over.
            _jumpList.SelectedIndex = Math.Min(_jumpList.Items.Count - 1, _jumpList.SelectedIndex + 1);
            (_jumpList.ItemContainerGenerator.ContainerFromIndex(_jumpList.SelectedIndex) as ListBoxItem)?.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // With suggestions open, Enter takes the selected one; otherwise the typed text goes
            // through Navigate, where Normalize resolves it.
            if (_jumpPopup.IsOpen) PickJump();
            else if (_jump.Text.Trim().Length > 0)
            {
                string typed = _jump.Text.Trim();
                // The box is cleared before navigating, so the TextChanged handler does not reopen
                // the suggestions for the old text.
                _jump.Clear();
                Navigate(typed);
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _jumpPopup.IsOpen)
        {
            // Escape closes only the popup here, and Handled keeps OnWindowKey from also closing
            // the window.
            _jumpPopup.IsOpen = false;
            e.Handled = true;
        }
    }

    void PickJump()
    {
        // Only a ListBoxItem whose Tag is a string counts, which excludes an empty selection.
        if (_jumpList.SelectedItem is ListBoxItem { Tag: string name })
        {
            _jumpPopup.IsOpen = false;
            _jump.Clear();
            Navigate(name);
        }
    }

    // ---- export -----------------------------------------------------------

    void SavePngWithDialog()
    {
        // Zero width means nothing has been laid out yet, so no dialog is shown.
        if (_canvas.Width <= 0) return;
        // The suggested file name embeds the current table name.
        var dialog = new SaveFileDialog { Filter = "Obraz PNG (*.png)|*.png", FileName = "Relacje_" + _current + ".png", DefaultExt = ".png" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Write errors, such as a locked file or a bad path, surface as an error box instead
            // of escaping the click handler.
            SavePng(dialog.FileName);
            _status.Text = "Zapisano diagram: " + dialog.FileName;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Zapis PNG", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Renders the whole diagram (regardless of current zoom/scroll) to a PNG,
    /// scaled up for a crisp image unless the diagram is very large.</summary>
    internal void SavePng(string path, double scale = 0)
    {
        // Brings the canvas layout up to date, so the size and content captured below match what
        // is drawn.
        _canvas.UpdateLayout();
        double w = _canvas.Width, h = _canvas.Height;
        if (scale <= 0)
            scale = w * h * 2.25 <= 60_000_000 ? 1.5 : 1;   // keep large diagrams within plausible RAM
        var size = new Rect(0, 0, w, h);

        // A DrawingVisual paints the canvas through a VisualBrush at its own coordinates, so the
        // current zoom transform and scroll position do not affect the image.
        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            dc.PushTransform(new ScaleTransform(scale, scale));
            // A background is painted first, so a canvas without a brush still exports with an
            // opaque white background.
            dc.DrawRectangle(_canvas.Background ?? Brushes.White, null, size);
            // An absolute viewbox and viewport of the same size map the canvas one to one, with no
            // stretching or centring.
            dc.DrawRectangle(new VisualBrush(_canvas)
            {
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = size,
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = size
            }, null, size);
            dc.Pop();
        }
        // Bitmap size rounds up the scaled extent; at 96 DPI one device-independent unit becomes
        // one pixel before scaling.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(w * scale), (int)Math.Ceiling(h * scale), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites an existing file, and the stream is disposed when the method
        // returns.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    // ---- small wpf helpers -------------------------------------------------

    RadioButton SideRadio(string text, SideFilter side, bool isChecked)
    {
        // All radios share one group name, so checking one unchecks the others in this window.
        var rb = new RadioButton
        {
            Content = new TextBlock { Text = text },
            GroupName = "xlDiagramSide",
            IsChecked = isChecked,
            MinWidth = 0,
            Margin = new Thickness(8, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        rb.Checked += (_, _) =>
        {
            // Ignores a Checked event for the side already chosen, which avoids a redundant
            // render.
            if (_side == side) return;
            _side = side;
            // Before the window has loaded, the side is only recorded; the first Render in
            // InitializeAsync uses it.
            if (IsLoaded) Render(true);
        };
        return rb;
    }

    static Grid SearchBox(TextBox box, string placeholderText, string glyph)
    {
        // The placeholder is offset so it lines up with the text after the 28-wide left padding
        // that leaves room for the icon.
        var placeholder = new TextBlock { Text = placeholderText, Margin = new Thickness(29, 0, 0, 0) };
        placeholder.Style = (Style)Application.Current.FindResource("Placeholder");
        // The placeholder shows only while the box is empty, and follows every edit.
        box.TextChanged += (_, _) => placeholder.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var icon = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 12, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 0, 0) };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        // The TextBox, icon and placeholder share one grid cell and are stacked in that order.
        var grid = new Grid { VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(box);
        grid.Children.Add(icon);
        grid.Children.Add(placeholder);
        return grid;
    }

    /// <summary>
    /// Vertical separator whose look comes entirely from the application's "VSep" style.
    /// </summary>
    static Border VSep() => new Border { Style = (Style)Application.Current.FindResource("VSep") };

    static Button ToolButton(string glyph, string text, string tooltip, Action click)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        if (text != null) content.Children.Add(new TextBlock { Text = text, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        // The look comes from the application's "ToolButton" style, which must exist as a
        // resource, or FindResource throws.
        var button = new Button { Content = content, Style = (Style)Application.Current.FindResource("ToolButton"), ToolTip = tooltip, VerticalAlignment = VerticalAlignment.Center };
        // Button clicks call the given action directly with no arguments.
        button.Click += (_, _) => click();
        return button;
    }

    static string FirstLine(string s)
    {
        // Cuts at the first carriage return or line feed; text without one is returned whole,
        // trimmed.
        int i = s.IndexOfAny(['\r', '\n']);
        return (i < 0 ? s : s[..i]).Trim();
    }

    static string Plural(int n, string one, string few, string many)
    {
        // Picks the form for a count: 1 takes the first form; counts ending in 2 to 4, except 12
        // to 14, take the second; the rest take the third. Examples: 3 and 22 give the second
        // form, 0, 5, 12 and 25 the third.
        if (n == 1) return one;
        int mod10 = n % 10, mod100 = n % 100;
        return mod10 is >= 2 and <= 4 && mod100 is < 12 or > 14 ? few : many;
    }

    sealed class RelGroup
    {
        /// <summary>
        /// The resolved table name on the other end of every relation in the group.
        /// </summary>
        public required string Table;
        /// <summary>
        /// IsParent places the group on the left side; Self marks a reference back to the current
        /// table, drawn on the child side.
        /// </summary>
        public bool IsParent, Self, Documented;
        public string Prefix = "", Description = "";
        /// <summary>
        /// Relations to this table on this side in documentation order, after de-duplication.
        /// </summary>
        public readonly List<XlRelationDoc> Relations = [];
        /// <summary>
        /// Original spellings of the other table's name from the documentation, kept sorted and
        /// unique ignoring case; the text filter matches them.
        /// </summary>
        public readonly SortedSet<string> RawNames = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Branch shapes drawn for this group in the current Render, cleared at the start of each
        /// Render and used by Highlight.
        /// </summary>
        public readonly List<Shape> Shapes = [];
        /// <summary>
        /// Label pill drawn for this group in the current Render, or null when the group is
        /// filtered out or not yet drawn.
        /// </summary>
        public Border Pill;
    }

    /// <summary>
    /// All shows both sides; Parents and Children hide the other side entirely, including its
    /// header and reserved width.
    /// </summary>
    enum SideFilter { All, Parents, Children }
}
