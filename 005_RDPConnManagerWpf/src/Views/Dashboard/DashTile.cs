/*
 * Renders one dashboard card and turns pointer input into header clicks and drag requests for the
 * board. The view model raises Changed and ChromeChanged, which lead to RefreshLocal and
 * UpdateChrome. UpdateChrome restyles the card, rebuilds the edit tool row and then calls
 * RefreshLocal, which refills the header and calls the subclass's BuildBody again unless an error
 * fallback replaces it. The board positions the tile through Place, and a width change also
 * triggers a re-render. A press captures the mouse, movement past the system drag thresholds hands
 * the tile to the board's drag routines, and release ends the drag or fires the header action.
 * Protected static helpers build the rows, pills, chips and placeholders that concrete bodies are
 * made of.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Dashboard;
using RDPConnManager.Wpf.Views.Help;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>Abstract base tile. Provides the card chrome, header and in-edit tool row; concrete tiles supply only the body via
/// <see cref="BuildBody"/>. Title/badge/error come from the wrapped <see cref="DashTileViewModel"/>, which owns the data and
/// publishes <see cref="DashTileViewModel.Changed"/>; the view just applies it. Layout Grid: row0 46px header, row1 body.</summary>
public abstract class DashTile : Grid
{
    /// <summary>
    /// With this height, Rows fits (154 + 4) / 40 = 3 two-line rows or (158) / 28 = 5 single-line
    /// rows, truncated to whole rows.
    /// </summary>
    protected const double BodyHeight = 154;   // shared body band under the 46px header

    public DashTileViewModel Tile { get; }
    /// <summary>The design-side config (title/size/kind/metric), kept as a pass-through for tile-kind code.</summary>
    public DashboardTile Model => Tile.Model;
    protected DashboardView Board { get; }
    /// <summary>The tile's catalog definition — a pass-through to the view model.</summary>
    public DashTileKind Kind => Tile.Kind;

    /// <summary>Override to give the card a background (e.g. a gradient/soft fill); null uses the theme's card surface.</summary>
    protected virtual Brush? CardBrush => null;

    /// <summary>
    /// Read from the board on every access, so edit mode is board-wide; a tile only restyles for it
    /// when UpdateChrome or RefreshLocal runs.
    /// </summary>
    protected bool Editing => Board.Editing;
    /// <summary>
    /// Plain flag set from outside; it takes effect only when UpdateChrome next runs and dims the
    /// tile to 0.45 opacity.
    /// </summary>
    public bool Dragged { get; set; }
    /// <summary>
    /// When set, UpdateChrome draws a solid 2px accent stroke, and UpdateHoverStroke leaves the
    /// stroke alone.
    /// </summary>
    public bool DropTarget { get; set; }
    /// <summary>
    /// Written only by Place; until then it is an empty Rect with width 0, which is why TileWidth
    /// falls back to 300.
    /// </summary>
    public Rect Bounds { get; private set; }

    /// <summary>This tile's current width, from its bounds; falls back to 300 before the first placement. Drives responsive layout.</summary>
    protected double TileWidth => Bounds.Width > 0 ? Bounds.Width : 300;

    /// <summary>True for the large tile size (bounds wider than 330) — tiles use it to switch to a roomier, multi-column layout.</summary>
    protected bool Wide => TileWidth > 330;

    /// <summary>
    /// The shadow sits under the card and both span the header and body rows; the shadow carries
    /// the surface fill and the effect, while the card's fill and stroke come from UpdateChrome.
    /// </summary>
    readonly Rectangle _card, _shadow;
    readonly TextBlock _icon = new TextBlock { FontSize = 15, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
    readonly TextBlock _title = new TextBlock { FontWeight = FontWeights.SemiBold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    readonly Border _iconChip = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(7), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
    readonly ContentControl _badge = new ContentControl { VerticalAlignment = VerticalAlignment.Center, Focusable = false };
    /// <summary>
    /// ClipToBounds trims whatever a body draws beyond row 1, which is what Rows relies on.
    /// </summary>
    readonly ContentControl _body = new ContentControl { Focusable = false, ClipToBounds = true, Margin = new Thickness(16, 0, 16, 12) };
    readonly StackPanel _tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Press position in tile coordinates, compared against the current pointer to decide when a
    /// drag starts.
    /// </summary>
    Point _downAt;
    /// <summary>
    /// True only between a press this tile captured and the matching release; move and release
    /// handlers ignore input otherwise.
    /// </summary>
    bool _down;
    /// <summary>
    /// Kept so the release handler can hit-test the header strip in its own coordinates.
    /// </summary>
    DockPanel? _header;

    /// <summary>
    /// Called on every RefreshLocal that has no error fallback, so it runs again after each Changed
    /// event, chrome update and width change.
    /// </summary>
    protected abstract UIElement BuildBody();

    protected DashTile(DashboardView board, DashTileViewModel tile)
    {
        Board = board;
        Tile = tile;
        // Owned data → apply. The VM is the single source of truth for title/badge/error/chrome; the view only renders it.
        tile.Changed += (_, _) => RefreshLocal();
        tile.ChromeChanged += (_, _) => UpdateChrome();

        // Row 0 is the fixed 46px header; row 1 takes the remaining height for the body.
        RowDefinitions.Add(new RowDefinition { Height = new GridLength(46) });   // header
        RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        _shadow = new Rectangle { RadiusX = 8, RadiusY = 8 };
        // The shadow gets the card surface fill so its effect has a shape to cast from, even
        // before the card itself is filled.
        _shadow.SetResourceReference(Shape.FillProperty, "Rcm.Surface.Card");
        _shadow.SetResourceReference(EffectProperty, "Rcm.Shadow.Card");
        SetRowSpan(_shadow, 2);
        Children.Add(_shadow);

        // No fill or stroke is set yet; these arrive when UpdateChrome first runs.
        _card = new Rectangle { RadiusX = 8, RadiusY = 8 };
        SetRowSpan(_card, 2);
        Children.Add(_card);

        // Docking follows add order: the icon chip docks left, the tools dock at the far right,
        // the badge docks just left of the tools, and the title (added last) fills the rest and
        // ellipsizes.
        var header = new DockPanel { Margin = new Thickness(12, 10, 10, 0), LastChildFill = true,
               Background = Brushes.Transparent };  // transparent so the whole header strip (not just the glyph/pill) is clickable
        DockPanel.SetDock(_iconChip, Dock.Left);
        DockPanel.SetDock(_tools, Dock.Right);
        DockPanel.SetDock(_badge, Dock.Right);

        _icon.SetResourceReference(FrameworkElement.StyleProperty, "Rcm.Icon");
        _icon.FontSize = 15;
        _iconChip.Child = _icon;
        _title.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.Font.Display");

        header.Children.Add(_iconChip);
        header.Children.Add(_tools);
        header.Children.Add(_badge);
        header.Children.Add(_title);
        // Header click → Tile.HeaderClick (outside edit mode) — but not over the edit tool row.
        header.MouseLeftButtonUp += (_, e) => { if (!Board.Editing && !Board.IsDragging && Tile.HeaderClick is { } hc && !_tools.IsMouseOver) { hc(); e.Handled = true; } };
        // Hover recolours the title only when the header is actually clickable; see
        // UpdateTitleColor.
        header.MouseEnter += (_, _) => UpdateTitleColor(hover: true);
        header.MouseLeave += (_, _) => UpdateTitleColor(hover: false);
        Children.Add(header);
        _header = header;

        Grid.SetRow(_body, 1);
        Children.Add(_body);

        _title.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        // An empty menu is attached once and refilled on each opening, so it reflects the current
        // edit state, size and settings availability.
        ContextMenu = new ContextMenu();
        ContextMenuOpening += (_, _) => BuildMenu();
        // Hover only swaps the card stroke; UpdateHoverStroke ignores it while the tile is a drop
        // target or in edit mode.
        MouseEnter += (_, _) => UpdateHoverStroke();
        MouseLeave += (_, _) => UpdateHoverStroke();
    }

    // ------------------------------------------------------------------ Placement / chrome

    public void Place(Rect bounds)
    {
        // Compared before Bounds is overwritten. The first Place with width 300 against the
        // initial 0 counts as a change, while a height-only move or sub-half-pixel jitter does not
        // re-render.
        bool widthChanged = Math.Abs(bounds.Width - Bounds.Width) > 0.5;
        Bounds = bounds;
        // The tile is positioned through Canvas attached properties, so these take effect when its
        // parent is a Canvas.
        Canvas.SetLeft(this, bounds.X);
        Canvas.SetTop(this, bounds.Y);
        Width = bounds.Width;
        Height = bounds.Height;
        // Width change → re-render, since tiles switch between a compact and a roomier layout.
        if (widthChanged) RefreshLocal();
    }

    /// <summary>Applies the view model's title/badge/error to the UI. Driven by <see cref="DashTileViewModel.Changed"/> and on a size change (same data, new
    /// card layout, which may flip the error fallback in/out of the body).</summary>
    public virtual void RefreshLocal()
    {
        _icon.Text = Kind.Glyph;
        // In the dark theme the glyph uses the kind colour lightened by 0.25 so it stays readable
        // on the tinted chip.
        _icon.Foreground = DashColors.Brush(ThemeService.IsDark ? DashColors.Lighten(Kind.Color, 0.25) : Kind.Color);
        _iconChip.Background = DashColors.Brush(Kind.Color, ThemeService.IsDark ? (byte)46 : (byte)30);
        _title.Text = Tile.Title;
        // The badge is hidden while editing or when the text is null or empty; its colour falls
        // back to the theme accent.
        _badge.Content = Editing || string.IsNullOrEmpty(Tile.Badge) ? null : Pill(Tile.Badge, Tile.BadgeColor ?? AccentColor);
        // The error view replaces the body only when the view model has no data, so a tile with
        // earlier data and a new error keeps showing its data.
        _body.Content = Tile.Error is { } err && !Tile.HasData ? Message(err, DashColors.Err, "\uEA39") : BuildBody();
        // In edit mode the body ignores hit testing, so presses land on the tile and start a drag
        // instead of activating body buttons.
        _body.IsHitTestVisible = !Editing;
        Cursor = Editing ? System.Windows.Input.Cursors.SizeAll : null;
    }

    /// <summary>
    /// Looked up on each access: first the colour of the Rcm.Indicator brush, then a
    /// SystemAccentColor colour resource, and DashColors.Blue if neither exists or there is no
    /// current application.
    /// </summary>
    protected static Color AccentColor =>
        Application.Current?.TryFindResource("Rcm.Indicator") is SolidColorBrush ind
            ? ind.Color
            : (Application.Current?.TryFindResource("SystemAccentColor") is Color accent ? accent : DashColors.Blue);

    /// <summary>
    /// The stroke follows a fixed order of precedence: a drop target gets a solid 2px accent, edit
    /// mode gets a dashed 1.2px accent (4 on, 3 off), and otherwise the stroke is Default or Subtle
    /// depending on hover.
    /// </summary>
    public void UpdateChrome()
    {
        var cardBrush = CardBrush;
        // An overriding brush is set as a local value; without one the dynamic resource keeps the
        // card in step with theme changes.
        if (cardBrush is not null) _card.Fill = cardBrush;
        else _card.SetResourceReference(Shape.FillProperty, "Rcm.Surface.Card");
        if (DropTarget || Editing)
        {
            _card.SetResourceReference(Shape.StrokeProperty, "AccentFillColorDefaultBrush");
            _card.StrokeThickness = DropTarget ? 2.0 : 1.2;
            _card.StrokeDashArray = DropTarget ? null : new DoubleCollection { 4, 3 };
        }
        else
        {
            _card.SetResourceReference(Shape.StrokeProperty, IsMouseOver ? "Rcm.Stroke.Default" : "Rcm.Stroke.Subtle");
            _card.StrokeThickness = 1.0;
            _card.StrokeDashArray = null;
        }
        Opacity = Dragged ? 0.45 : 1.0;

        // Cleared on every call so repeated chrome updates never duplicate buttons; outside edit
        // mode the row stays empty.
        _tools.Children.Clear();
        if (Editing)
        {
            var items = new List<(string Key, string Glyph, string Tip)>
            {
                ("left", "\uE76B", L.T("reports.dashboard.tool.moveEarlier")),
                ("right", "\uE76C", L.T("reports.dashboard.tool.moveLater")),
                ("size", Model.Size.ToUpperInvariant() switch { "S" => "S", "M" => "M", _ => "L" },
                 L.T("reports.dashboard.tool.size")),
            };
            // Settings appears only for tiles that have settings; remove is always the last
            // button.
            if (Tile.HasSettings) items.Add(("settings", "\uE713", L.T("reports.dashboard.tool.settings")));
            items.Add(("remove", "\uE711", L.T("reports.dashboard.tool.remove")));
            // Each key travels unchanged to the board view model's ToolClicked when its button is
            // pressed.
            foreach (var (key, glyph, tip) in items) _tools.Children.Add(ToolButton(key, glyph, tip));
        }
        RefreshLocal();
    }

    /// <summary>
    /// The size button shows its letter in a bold 11px default font; every other key shows an
    /// icon-font glyph at 12px.
    /// </summary>
    Button ToolButton(string key, string text, string tip)
    {
        var content = new TextBlock
        {
            Text = text,
            FontWeight = key == "size" ? FontWeights.Bold : FontWeights.Normal,
            FontSize = key == "size" ? 11 : 12,
        };
        if (key != "size") content.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.IconFont");
        var b = new Button
        {
            Content = content,
            Width = 26,
            Height = 26,
            Padding = new Thickness(0),
            Margin = new Thickness(2, 0, 0, 0),
            ToolTip = tip,
            MinWidth = 0,
            MinHeight = 0,
        };
        b.SetResourceReference(FrameworkElement.StyleProperty, "Rcm.Button.Secondary");
        // The click is marked handled before the board is told, so it goes no further up the tree.
        b.Click += (_, e) => { e.Handled = true; Board.ViewModel.ToolClicked(Tile, key); };
        return b;
    }

    /// <summary>
    /// Applies hover only in normal mode; drop-target and edit strokes set by UpdateChrome are left
    /// as they are.
    /// </summary>
    void UpdateHoverStroke()
    {
        if (DropTarget || Editing) return;
        _card.SetResourceReference(Shape.StrokeProperty, IsMouseOver ? "Rcm.Stroke.Strong" : "Rcm.Stroke.Subtle");
    }

    void UpdateTitleColor(bool hover)
    {
        // The accent colour and hand cursor signal a clickable header, so they apply only when
        // HeaderClick exists and the board is not editing.
        if (hover && Tile.HeaderClick is not null && !Editing)
        {
            _title.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
            _title.Cursor = System.Windows.Input.Cursors.Hand;
        }
        else
        {
            _title.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            _title.Cursor = null;
        }
    }

    void BuildMenu()
    {
        // The items call the board view model directly; no tool key is routed through ToolClicked
        // here.
        var board = Board.ViewModel;
        var m = ContextMenu!;
        m.Items.Clear();
        MenuItem Item(string header, Action click)
        {
            var mi = new MenuItem { Header = header };
            mi.Click += (_, _) => click();
            return mi;
        }
        if (Tile.HasSettings) m.Items.Add(Item(L.T("reports.dashboard.tool.settings") + "…", () => board.EditTileSettings(Tile)));
        var size = new MenuItem { Header = L.T("reports.dashboard.menu.size") };
        // Sizes are offered as lowercase keys, and the check mark uses an exact case-sensitive
        // match against Model.Size.
        foreach (var (key, label) in new[] { ("s", L.T("reports.dashboard.menu.small")), ("m", L.T("reports.dashboard.menu.medium")), ("l", L.T("reports.dashboard.menu.wide")) })
        {
            var mi = Item(label, () => board.ResizeTile(Tile, key));
            mi.IsChecked = Model.Size == key;
            size.Items.Add(mi);
        }
        m.Items.Add(size);
        m.Items.Add(Item(L.T("reports.dashboard.menu.remove"), () => board.RemoveTile(Tile)));
        m.Items.Add(new Separator());
        // A single item toggles edit mode, with its label chosen from the board's current state.
        m.Items.Add(Item(board.Editing ? L.T("reports.dashboard.menu.finishEditing") : L.T("reports.dashboard.menu.edit"),
            () => board.SetEditing(!board.Editing)));
        m.Items.Add(Item(L.T("reports.dashboard.menu.addTile"), board.AddTile));
        // A manual refresh is offered only for tiles that have a refresh interval, and it calls
        // RefreshRemote with true.
        if (Tile.RefreshEvery is not null) m.Items.Add(Item(L.T("common.refresh"), () => Tile.RefreshRemote(true)));
    }

    /// <summary>
    /// Presses on buttons in edit mode are left to the button; any other press starts drag
    /// tracking.
    /// </summary>
    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // In edit mode, buttons (toolbar) keep clicking; otherwise tile body is draggable.
        if (Editing && e.OriginalSource is DependencyObject src && FindButton(src)) return;
        _down = true; _downAt = e.GetPosition(this);
        // Capture keeps move and release events coming to this tile even after the pointer leaves
        // it while dragging.
        CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Walks visual parents from the source upward and returns true at the first Button found.
    /// </summary>
    static bool FindButton(DependencyObject source)
    {
        for (DependencyObject? d = source; d is not null; d = VisualTreeHelper.GetParent(d))
            if (d is System.Windows.Controls.Button) return true;
        return false;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_down) return;
        var p = e.GetPosition(this);
        // A drag starts only once the pointer leaves the system minimum drag distance on either
        // axis; smaller movements still count as a click on release.
        if (!Board.IsDragging && (Math.Abs(p.X - _downAt.X) > SystemParameters.MinimumHorizontalDragDistance
                                   || Math.Abs(p.Y - _downAt.Y) > SystemParameters.MinimumVerticalDragDistance))
            Board.BeginDrag(this);
        // Once the board is dragging, every move is forwarded to it, including the move that
        // started the drag.
        if (Board.IsDragging) Board.DragMove(e);
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        // Releases without a captured press on this tile are ignored.
        if (!_down) return;
        _down = false;
        ReleaseMouseCapture();
        if (Board.IsDragging) Board.EndDrag();
        else if (!Editing && Tile.HeaderClick is { } hc && _header is not null && new Rect(_header.RenderSize).Contains(e.GetPosition(_header))) { hc(); e.Handled = true; }
    }

    // ------------------------------------------------------------------ Shared body helpers -

    /// <summary>Body shown when a tile's action is unavailable (missing provider service, etc.). Centred vertically.</summary>
    protected static FrameworkElement Message(string text, Color? color = null, string glyph = "\uE946")
    {
        // The text is capped at 52px high and 320px wide with word ellipsis, so a long error
        // cannot push the icon out of the fixed body.
        var msgText = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 12,
            Margin = new Thickness(8, 8, 8, 0),
            TextTrimming = TextTrimming.WordEllipsis,
            MaxHeight = 52,
            MaxWidth = 320,
        };
        var msgIcon = new TextBlock { Text = glyph, FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center };
        msgIcon.SetResourceReference(FrameworkElement.StyleProperty, "Rcm.Icon");
        msgIcon.FontSize = 16;
        var badge = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(20),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = msgIcon,
        };

        // With an explicit colour, the text and icon use it and the circle uses a tinted version
        // of it; with no colour, all three follow theme resources.
        if (color is Color c)
        {
            msgText.Foreground = msgIcon.Foreground = DashColors.Brush(c);
            badge.Background = DashColors.Brush(c, 38);
        }
        else
        {
            msgText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            msgIcon.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            badge.SetResourceReference(Border.BackgroundProperty, "Rcm.Neutral.Subtle");
        }

        var panel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12),
            Children = { badge, msgText },
        };

        return panel;
    }

    /// <summary>A pulsing loading skeleton — <paramref name="rows"/> bars of an icon + two text lines, echoing the data rows tiles fill with.</summary>
    protected static FrameworkElement Loading(int rows = 3)
    {
        // Each bar takes the shared skeleton style and the neutral fill, so its pulse comes from
        // the theme.
        Border Bar()
        {
            var r = new Border();
            r.SetResourceReference(FrameworkElement.StyleProperty, "Rcm.Skeleton");
            r.SetResourceReference(Border.BackgroundProperty, "Rcm.Neutral.Subtle");
            return r;
        }
        var stack = new StackPanel { Margin = new Thickness(0, 4, 0, 0), ToolTip = L.T("reports.dashboard.loading") };
        for (int i = 0; i < rows; i++)
        {
            // Rows are 40px high, the same height as two-line Rows, so the placeholder takes the
            // space that real rows will fill.
            var row = new Grid { Height = 40 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var marker = Bar(); marker.Width = marker.Height = 26; marker.Margin = new Thickness(0, 0, 12, 0); marker.CornerRadius = new CornerRadius(13);
            row.Children.Add(marker);
            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // Widths shrink on each row: with the default three rows the first line is 150, 126
            // and 102 wide and the second is 220, 190 and 160.
            var l1 = Bar(); l1.HorizontalAlignment = HorizontalAlignment.Left; l1.Width = 150 - i * 24; l1.Height = 10;
            var l2 = Bar(); l2.HorizontalAlignment = HorizontalAlignment.Left; l2.Width = 220 - i * 30; l2.Height = 8;
            texts.Children.Add(l1); texts.Children.Add(l2);
            SetColumn(texts, 1);
            row.Children.Add(texts);
            stack.Children.Add(row);
        }
        return stack;
    }

    protected static FrameworkElement Chip(string glyph, Brush brush, double size = 30)
    {
        var chipIcon = new TextBlock
        {
            Text = glyph,
            Foreground = brush,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        chipIcon.SetResourceReference(FrameworkElement.StyleProperty, "Rcm.Icon");
        // The glyph and corner scale with the chip: at the default size of 30 the glyph is 15.6
        // and the corner radius 7.5.
        chipIcon.FontSize = size * 0.52;

        var iconChip = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 4),
            Background = (brush as SolidColorBrush) is { } sb ? DashColors.Brush(sb.Color, (byte)(ThemeService.IsDark ? 46 : 34)) : null,
            Child = chipIcon,
        };

        return iconChip;
    }

    protected static TextBlock Text(string text, double size, string brushKey = "TextFillColorPrimaryBrush", bool bold = false)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The foreground is a dynamic resource key, so text built here follows theme switches
        // without being rebuilt.
        tb.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return tb;
    }

    protected static TextBlock Big(string text, double size, Color? color = null)
    {
        var tb = new TextBlock { Text = text, FontSize = size, TextTrimming = TextTrimming.CharacterEllipsis };
        tb.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.Font.Brand");
        // An explicit colour is fixed as a local value; without one the text follows the theme's
        // primary text brush.
        if (color is Color c) tb.Foreground = DashColors.Brush(c);
        else tb.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        return tb;
    }

    /// <summary>A small state badge (status text on a translucent tint of its colour).</summary>
    protected static Border Pill(string text, Color color)
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 1, 8, 2),
            Background = DashColors.Brush(color, 40),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = DashColors.Brush(DashColors.Lighten(color, ThemeService.IsDark ? 0.30 : -0.10)),
            },
        };

        return border;
    }

    /// <summary>A small coloured LED marker with a soft halo — used for status rows.</summary>
    protected static FrameworkElement Led(Color color, double size = 10)
    {
        // The halo has no size of its own and stretches to fill the grid, while the core is
        // centred: a size of 10 gives a 16px grid with a 3px halo ring.
        var ledHalo = new Ellipse { Fill = DashColors.Brush(color, 55) };
        var ledCore = new Ellipse { Fill = DashColors.Brush(color), Width = size, Height = size };
        return new Grid { Width = size + 6, Height = size + 6, VerticalAlignment = VerticalAlignment.Center, Children = { ledHalo, ledCore } };
    }

    /// <summary>A person's avatar (presence tile) with an optional online status dot.</summary>
    protected static FrameworkElement Person(string key, string name, bool online, double size = 28)
    {
        var avatar = new AvatarCircle
        {
            Login = key,
            DisplayName = name,
            Width = size,
            Height = size,
            Fill = DashColors.Brush(DashColors.Person(key)),
        };
        // Offline people get the bare avatar; online people get a grid with a dot a third of the
        // avatar's size at the bottom-right.
        if (!online) return avatar;
        var onlineDot = new Ellipse
        {
            Width = size / 3, Height = size / 3,
            Fill = DashColors.Brush(DashColors.Ok),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            StrokeThickness = 2,
        };
        // The dot's 2px stroke uses the card background colour so it appears cut out of the
        // avatar.
        onlineDot.SetResourceReference(Shape.StrokeProperty, "CardBackgroundFillColorDefaultBrush");
        return new Grid { Width = size, Height = size, Children = { avatar, onlineDot } };
    }

    /// <summary>Lays out as many whole rows as fit the tile body (the body is non-scrolling, so overflow is trimmed):
    /// marker | title+subtitle | trailing pill. <paramref name="text"/>
    /// maps an item to (title, subtitle, trailing, trailingColour). Items may be structs/records.</summary>
    protected UIElement Rows<T>(IReadOnlyList<T> items, Func<T, (string title, string? subtitle, string? trailing, Color? trailingColor)> text,
        Func<T, FrameworkElement>? marker, Func<T, Action>? click, Func<T, string?>? tip = null, bool twoLines = true)
    {
        // Row height sets the count: Take keeps (int)(158 / 40) = 3 two-line rows or (int)(158 /
        // 28) = 5 single-line rows, and any further items are dropped.
        double rh = twoLines ? 40 : 28;
        // The -6 margin is balanced by 6px padding or margin on each row, so text lines up with
        // the body edge while hover areas reach 6px beyond it.
        var stack = new StackPanel { Margin = new Thickness(-6, 0, -6, 0) };   // hot-zone slack
        foreach (var item in items.Take((int)((BodyHeight + 4) / rh)))   // whole rows only, so no half-visible row leaks past the body
        {
            var row = new Grid { Height = rh };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var mk = marker?.Invoke(item);
            // The marker is optional; when present it gets a 12px gap before the text column.
            if (mk is not null) { mk.Margin = new Thickness(0, 0, 12, 0); mk.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(mk); }

            var (title, subtitle, trailing, trailingColor) = text(item);
            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // Title/subtitle are fixed 12.7/11.3px.
            texts.Children.Add(Text(title, twoLines ? 12.7 : 12.7, "TextFillColorPrimaryBrush", bold: twoLines));
            // Subtitles appear only in two-line mode and only when non-empty, so single-line rows
            // ignore them.
            if (twoLines && !string.IsNullOrEmpty(subtitle)) texts.Children.Add(Text(subtitle!, 11.3, "TextFillColorSecondaryBrush"));
            SetColumn(texts, 1);
            row.Children.Add(texts);

            // A trailing pill with no colour uses DashColors.Off.
            if (trailing is not null) { var p = Pill(trailing, trailingColor ?? DashColors.Off); SetColumn(p, 2); row.Children.Add(p); }

            FrameworkElement content = row;
            // Clickable rows become tool-style buttons with 6px side padding, and other rows get
            // the same 6px as margin so both kinds line up.
            if (click is not null)
            {
                var btn = new Button { Content = row, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(6, 0, 6, 0), ToolTip = tip?.Invoke(item) };
                btn.SetResourceReference(FrameworkElement.StyleProperty, "Rcm.ToolButton");
                // The action is taken once while the row is built and reused on every click of
                // that row.
                var act = click(item);
                btn.Click += (_, _) => act();
                content = btn;
            }
            else row.Margin = new Thickness(6, 0, 6, 0);
            stack.Children.Add(content);
        }
        return stack;              // caller clips the body (ClipToBounds)
    }

    /// <summary>Wraps content (with horizontal slack so the strip stays clickable) in a hover button firing <paramref name="click"/>; drag still works,
    /// since the body doesn't capture the mouse. Used for whole-tile navigation.</summary>
    protected static UIElement Clickable(UIElement content, Action click, string tip)
    {
        // The -6 margin paired with 6px padding widens the hover area without shifting the
        // content; the button stretches the content in both directions.
        var b = new Button
        {
            Content = content,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(-6, 0, -6, 0),
            ToolTip = tip,
        };
        b.SetResourceReference(FrameworkElement.StyleProperty, "Rcm.ToolButton");
        b.Click += (_, _) => click();
        return b;
    }
}
