/*
 * Shows the dashboard board. The DashboardViewModel owns the tile list, and this view mirrors it
 * into DashTile controls held in _tiles and on Board. Whenever the view model raises LayoutChanged
 * or the scroller resizes, a first-fit masonry pass places every tile in 4, 2 or 1 columns.
 * Dragging works through shared _drag and _target fields: BeginDrag marks the source, DragMove
 * tracks the tile under the pointer, and EndDrag asks the view model to move the source to the
 * target.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Dashboard;

namespace RDPConnManager.Wpf.Views.Dashboard;

public partial class DashboardView : UserControl
{
    public DashboardViewModel ViewModel { get; }
    public IDashboardHost? Host => ViewModel.Host;
    public StartPageData? Start => ViewModel.Start;
    public bool Editing => ViewModel.Editing;
    public bool IsDragging => _drag is not null;

    public void Attach(IDashboardHost host) => ViewModel.Attach(host);

    public void Show(StartPageData data)
    {
        // A host is created only when none is attached and the containing window implements
        // IMainHost. It is attached before Show so that the view model has its host when the data
        // arrives.
        if (ViewModel.Host == null && Window.GetWindow(this) is IMainHost mh)
            ViewModel.Attach(new MainDashboardHost(mh));
        ViewModel.Show(data);
    }

    public void Apply(DashboardLayout layout) => ViewModel.Apply(layout);

    public void SetEditing(bool on) => ViewModel.SetEditing(on);

    public void AddTile() => ViewModel.AddTile();

    public DashboardView()
    {
        InitializeComponent();
        ViewModel = ViewBinding.Bind(Scroller, new DashboardViewModel());
        ViewModel.Tiles.CollectionChanged += Tiles_CollectionChanged;
        ViewModel.LayoutChanged += (_, _) => LayoutBoard();
        // Maps the model back to its DashTile control. If no control exists for that model yet,
        // the request does nothing.
        ViewModel.BringIntoViewRequested += tile => _tiles.FirstOrDefault(t => t.Tile == tile)?.BringIntoView();
        ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        Scroller.SizeChanged += (_, _) => LayoutBoard();
        IsVisibleChanged += (_, _) => ViewModel.VisibilityChanged(IsVisible);
        Unloaded += (_, _) => ViewModel.Unloaded();
    }

    // Reconcile only the changed tiles; switching views must not tear the board down and rebuild it.
    private void Tiles_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Rebuilds the order from ViewModel.Tiles rather than from the event args. Example:
        // controls [A,B,C] with models now [C,A,D] reuse C and A, create D, remove B, and leave
        // _tiles as [C,A,D]. ToDictionary throws if two controls share a model.
        var byModel = _tiles.ToDictionary(t => t.Tile);
        var ordered = new List<DashTile>();
        foreach (var model in ViewModel.Tiles)
        {
            if (!byModel.Remove(model, out var tile))
            {
                tile = DashTiles.Create(this, model);
                Board.Children.Add(tile);
                tile.UpdateChrome();
            }
            ordered.Add(tile);
        }
        // Whatever is left in byModel had no matching model, so those controls are removed from
        // Board.
        foreach (var gone in byModel.Values) Board.Children.Remove(gone);
        _tiles.Clear();
        // Board.Children keeps insertion order. Only _tiles carries the model order that
        // LayoutBoard uses.
        _tiles.AddRange(ordered);
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DashboardViewModel.Editing)) return;
        // FindResource resolves the style once at this moment, so the edit button's look depends
        // only on the current Editing value.
        EditButton.Style = (Style)FindResource(ViewModel.Editing ? "Rcm.Button.Primary" : "Rcm.Button.Secondary");
        foreach (var t in _tiles) t.UpdateChrome();
    }

    public void BeginDrag(DashTile tile)
    {
        _drag = tile;
        tile.Dragged = true;
        tile.UpdateChrome();
    }

    public void DragMove(System.Windows.Input.MouseEventArgs e)
    {
        if (_drag is null) return;
        var p = e.GetPosition(Board);
        // The hit test uses each other tile's Bounds in Board coordinates, so the dragged tile
        // never targets itself.
        var over = _tiles.FirstOrDefault(t => t != _drag && t.Bounds.Contains(p));
        // Chrome is refreshed only when the hovered tile changes, not on every mouse move.
        if (over != _target)
        {
            if (_target != null) { _target.DropTarget = false; _target.UpdateChrome(); }
            _target = over;
            if (over != null) { over.DropTarget = true; over.UpdateChrome(); }
        }
        // Auto-scroll at viewport edges
        var vp = e.GetPosition(Scroller);
        // Within 30 units of the scroller's top or bottom edge, each mouse move scrolls 24 units
        // toward that edge.
        if (vp.Y < 30) Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset - 24);
        else if (vp.Y > Scroller.ActualHeight - 30) Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset + 24);
    }

    public void EndDrag()
    {
        var d = _drag;
        var t = _target;
        // Both fields are cleared first, so a second EndDrag call, or one made without a drag,
        // only finds nulls and returns.
        _drag = _target = null;
        if (d is not null) { d.Dragged = false; d.UpdateChrome(); }
        if (t is not null) { t.DropTarget = false; t.UpdateChrome(); }
        // A drop outside any other tile restores the dragged tile's chrome and does not reorder
        // anything.
        if (d is null || t is null) return;
        ViewModel.MoveTo(d.Model, t.Model);
    }

    // ---- Responsive masonry (4, 2 or 1 columns) ----

    private const double RowHeight = 212, Gap = 14;
    private readonly List<DashTile> _tiles = [];
    private DashTile? _drag, _target;

    /// <summary>
    /// Example: an inner width of 1036 gives 4 columns, 700 gives 2, and 400 gives 1.
    /// </summary>
    private static int Columns(double width) => width >= 1000 ? 4 : width >= 520 ? 2 : 1;

    /// <summary>
    /// "s" spans 1 column. "m" spans 2 only with 4 columns and 1 otherwise. Any other size asks for
    /// 4. The result is clamped to the column count, so "l" with 2 columns spans 2.
    /// </summary>
    private static int Span(string size, int columns) => Math.Min(columns, size switch { "s" => 1, "m" => columns < 4 ? 1 : 2, _ => 4 });

    private void LayoutBoard()
    {
        // ViewportWidth excludes the vertical scrollbar. ActualWidth covers the case before the
        // viewport is measured, and a width of 0 means nothing can be laid out yet.
        var width = Scroller.ViewportWidth > 0 ? Scroller.ViewportWidth : Scroller.ActualWidth;
        if (width <= 0) return;
        var margin = width < 700 ? 14 : 32;
        // Example: width 1100 gives margin 32 and inner 1036. Inner never drops below 260, even in
        // a very narrow window.
        var inner = Math.Max(260, width - 2 * margin);
        Header.Margin = new Thickness(margin, 24, margin, 0);
        Hint.Margin = new Thickness(margin + 2, 10, margin, 0);

        // Below an inner width of 860, the header buttons move into column 0 of a second row under
        // the title.
        var narrow = inner < 860;
        Grid.SetColumn(HeaderButtons, narrow ? 0 : 1);
        Grid.SetRow(HeaderButtons, 0);
        HeaderButtons.Margin = narrow ? new Thickness(-8, 0, 0, 0) : new Thickness(16, 6, 0, 0);
        HeaderButtons.VerticalAlignment = narrow ? VerticalAlignment.Center : VerticalAlignment.Top;
        // The two auto rows are added only on the first pass, so repeated layouts don't keep
        // growing the Header grid.
        if (Header.RowDefinitions.Count == 0)
        {
            Header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        Grid.SetRow(HeaderButtons, narrow ? 1 : 0);

        var columns = Columns(inner);
        // Example: inner 1036 with 4 columns gives (1036 − 3·14) / 4 = 248.5.
        var colWidth = (inner - Gap * (columns - 1)) / columns;
        var rows = new List<bool[]>();
        foreach (var tile in _tiles)
        {
            var span = Span(tile.Model.Size, columns);
            int placeRow = 0, placeCol = 0;
            // First-fit placement scans from the top row each time, so a later small tile can fill
            // a gap left by an earlier wide one. Span never exceeds columns, so a fresh empty row
            // always fits and the loop ends.
            for (var row = 0; ; row++)
            {
                if (rows.Count <= row) rows.Add(new bool[columns]);
                var col = Enumerable.Range(0, columns - span + 1)
                                    .FirstOrDefault(c => Enumerable.Range(c, span).All(i => !rows[row][i]), -1);
                if (col < 0) continue;
                placeRow = row; placeCol = col; break;
            }
            for (var j = placeCol; j < placeCol + span; j++) rows[placeRow][j] = true;

            // Example: span 2 at column 2, row 1, with colWidth 248.5 gives x = 32 + 2·262.5 =
            // 557, y = 226 and width 511. The width includes the one inner gap.
            tile.Place(new Rect(
                margin + placeCol * (colWidth + Gap),
                placeRow * (RowHeight + Gap),
                colWidth * span + Gap * (span - 1),
                RowHeight));
        }
        Board.Width = width;
        // Height covers every used row plus 20 units, or 60 units when the board is empty.
        Board.Height = _tiles.Count == 0 ? 60 : rows.Count * (RowHeight + Gap) + 20;
        // The empty-board text stays hidden until the view model reports the layout loaded.
        EmptyText.Visibility = _tiles.Count == 0 && ViewModel.IsLayoutLoaded ? Visibility.Visible : Visibility.Collapsed;
    }
}
