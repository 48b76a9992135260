/*
 * Lays out a scrollable calendar time grid with a day header row, an all-day band and a 24-hour
 * body, and turns mouse gestures into calendar actions. The view model supplies the days, bars and
 * blocks. Each view-model event or theme change runs Rebuild, which rebuilds the header, the
 * all-day panel and the body in that order. The all-day panel and the day body each run their own
 * press, threshold, drag and drop state machine, holding a live preview until the view model
 * saves. Clicks or drags on empty space raise QuickAddRequested with a rectangle and then call
 * BeginQuickAdd on the view model.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Calendar;
namespace RDPConnManager.Wpf.Views.Calendar;
public sealed class CalendarTimeGrid : Grid
{
    /// <summary>
    /// All values are device-independent pixels. HourHeight 52 makes the body 24 × 52 = 1248 px
    /// tall, ResizeEdge is the band above a block's bottom edge that starts a resize, and
    /// DragThreshold is how far the pointer must travel before a press becomes a drag.
    /// </summary>
    public const double GutterWidth = 58, HourHeight = 52, ResizeEdge = 7, DragThreshold = 5;
    private readonly AllDayPanel _allDay;
    private readonly DayBody _body;
    private readonly ScrollViewer _scroll;
    private readonly Border _allDayBorder; private readonly TextBlock _allDayLabel;
    /// <summary>
    /// _scrolledOnce makes the automatic scroll to working hours happen only once, unless
    /// ScrollToWorkingHours is called with force.
    /// </summary>
    private CalendarViewModel? _vm; private bool _scrolledOnce;

    public event Action<UIElement, Rect>? QuickAddRequested;

    public CalendarTimeGrid()
    {
        // Both panels keep a back reference to this grid so they can read the view model, the day
        // count and the scroller.
        _allDay = new(this); _body = new(this);
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        var head = new DockPanel { Margin = new(0) };
        var corner = new Border { Width = GutterWidth };
        // _header and _gutter are field initializers declared lower in the class, and they already
        // exist here because field initializers run before the constructor body.
        DockPanel.SetDock(corner, Dock.Left); head.Children.Add(corner); head.Children.Add(_header);
        Children.Add(head);
        _allDayLabel = new() { Text = L.T("calendar.text.allDayShort"), FontSize = 10.5, TextAlignment = TextAlignment.Right,
            Margin = new(0, 6, 8, 0), TextWrapping = TextWrapping.Wrap, Width = GutterWidth };
        _allDayLabel.SetResourceReference(TextBlock.ForegroundProperty, "Rcm.Text.Tertiary");
        var far = new DockPanel();
        DockPanel.SetDock(_allDayLabel, Dock.Left); far.Children.Add(_allDayLabel); far.Children.Add(_allDay);
        _allDayBorder = new Border { Child = far, BorderThickness = new(0, 0, 0, 1) };
        _allDayBorder.SetResourceReference(Border.BorderBrushProperty, "Rcm.Stroke.Default");
        SetRow(_allDayBorder, 1); Children.Add(_allDayBorder);
        // The body host has a fixed height of one HourHeight per hour, so the scroll viewer sees a
        // 1248 px extent.
        var bodyHost = new DockPanel { Height = 24 * HourHeight };
        _gutter.Width = GutterWidth; DockPanel.SetDock(_gutter, Dock.Left);
        bodyHost.Children.Add(_gutter); bodyHost.Children.Add(_body);
        _scroll = new() { Content = bodyHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false, PanningMode = PanningMode.VerticalOnly };
        SetRow(_scroll, 2); Children.Add(_scroll);
        _scroll.SizeChanged += (_, _) => AlignHeader();
        // The first scroll event that grows the extent means the body has been laid out, so that
        // is the earliest point where scrolling to working hours can have an effect.
        _scroll.ScrollChanged += (_, e) => { AlignHeader(); if (!_scrolledOnce && e.ExtentHeightChange > 0) ScrollToWorkingHours(); };
        ThemeService.Changed += Rebuild;
        Unloaded += (_, _) => ThemeService.Changed -= Rebuild;
        // Removing the handler before adding it keeps a single subscription when the control is
        // loaded again after an unload, and also on the first load, when the constructor has
        // already subscribed.
        Loaded += (_, _) => { ThemeService.Changed -= Rebuild; ThemeService.Changed += Rebuild; };
    }

    public CalendarViewModel? Model
    {
        get => _vm;
        set
        {
            // Handlers are moved from the old model to the new one, so a replaced model no longer
            // drives this grid.
            if (_vm != null) { _vm.LayoutChanged -= Rebuild; _vm.NowTick -= OnNowTick; _vm.SelectionChanged -= OnSelectionChanged; }
            _vm = value;
            if (_vm != null) { _vm.LayoutChanged += Rebuild; _vm.NowTick += OnNowTick; _vm.SelectionChanged += OnSelectionChanged; }
            Rebuild();
        }
    }

    internal CalendarViewModel? Vm => _vm;
    /// <summary>
    /// The count is clamped to at least 1 so that every width divided by DayCount stays finite,
    /// even with no model or an empty day list.
    /// </summary>
    internal int DayCount => Math.Max(1, _vm?.Days.Count ?? 1);
    internal ScrollViewer Scroller => _scroll;
    internal DayBody Hours => _body;
    internal Panel AllDay => _allDay;
    public bool IsDragging => _body.IsDragging || _allDay.IsDragging;
    /// <summary>
    /// The non-short-circuiting | makes sure both panels are cancelled. The result is true if
    /// either one had a drag to cancel.
    /// </summary>
    public bool CancelDrag() => _body.CancelDrag() | _allDay.CancelDrag();

    private void OnNowTick() => _body.UpdateNowLine();
    private void OnSelectionChanged() { _body.ApplySelection(); _allDay.ApplySelection(); }

    /// <summary>
    /// The all-day band and the day header are siblings, but only the body scrolls.
    /// Shift the band by exactly the visible body scrollbar width, so each column
    /// stays centered under its day switch.
    /// </summary>
    private void AlignHeader()
    {
        // The difference between the outer width and the viewport width is the width of the
        // visible vertical scrollbar. For example, 800 − 783 gives a 17 px right margin, and 0
        // when no scrollbar is shown.
        var scrollbar = Math.Max(0, _scroll.ActualWidth - _scroll.ViewportWidth);
        var margin = new Thickness(0, 0, scrollbar, 0);
        // Returning early when nothing changed avoids setting margins, which would trigger another
        // layout pass and then more ScrollChanged and SizeChanged calls.
        if (_header.Margin == margin) return;
        _header.Margin = margin;
        _allDay.Margin = margin;
    }

    public void ScrollToWorkingHours(bool force = false)
    {
        // The scroll is skipped until the extent exists and there are days. Without force it runs
        // at most once per control.
        if (_vm == null || (_scrolledOnce && !force) || _scroll.ExtentHeight <= 0 || _vm.Days.Count == 0) return;
        _scrolledOnce = true;
        // When today is visible and it is already 08:00 or later, the view opens two hours before
        // now. For example, at 10:xx the anchor is 8. Otherwise it opens at 07:00.
        var local = _vm.Service.LocalNow; var anchor = _vm.Days.Any(d => d.IsToday) && local.Hour >= 8 ? Math.Max(0, local.Hour - 2) : 7;
        // The anchor hour is converted to pixels with 14 px of headroom. Anchor 8 gives 8 × 52 −
        // 14 = 402, and anchor 7 gives 350.
        _scroll.ScrollToVerticalOffset(Math.Max(0, anchor * HourHeight - 14));
    }

    public void Rebuild()
    {
        // Nothing is rebuilt for a model that is not in a time-grid mode or that has no days, so
        // the last built visuals stay in place.
        if (_vm == null || !_vm.IsTimeGrid || _vm.Days.Count == 0) return;
        BuildHeader();
        _allDay.Build();
        _body.Build();
        _allDayBorder.Visibility = Visibility.Visible;
        // The scroll is queued at Loaded priority so that it runs after the new content has been
        // measured. Once _scrolledOnce is set it does nothing.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() => ScrollToWorkingHours()));
    }

    private void BuildHeader()
    {
        // The header is rebuilt from scratch, one stacked weekday and number cell per day, in the
        // same order as the body columns.
        _header.Children.Clear();
        foreach (var day in _vm!.Days)
        {
            var weekday = new TextBlock { Text = day.Weekday.ToUpper(L.Culture), FontSize = 11, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center };
            weekday.SetResourceReference(TextBlock.ForegroundProperty, day.IsToday ? "AccentTextFillColorPrimaryBrush" : "Rcm.Text.Secondary");
            var number = new TextBlock { Text = day.DayText, FontSize = 20, FontWeight = day.IsToday ? FontWeights.SemiBold : FontWeights.Normal,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            number.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.Font.Display");
            var ring = new Border { Width = 38, Height = 38, CornerRadius = new(19), Child = number, Margin = new(0, 2, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center, Cursor = Cursors.Hand, ToolTip = L.T("calendar.window.openDay") };
            if (day.IsToday)
            {
                ring.SetResourceReference(Border.BackgroundProperty, "AccentFillColorDefaultBrush");
                number.SetResourceReference(TextBlock.ForegroundProperty, "TextOnAccentFillColorPrimaryBrush");
            }
            else number.SetResourceReference(TextBlock.ForegroundProperty, "Rcm.Text.Primary");
            // The date is copied into a local so each ring's handler keeps its own day rather than
            // a shared loop variable.
            var date = day.Date;
            ring.MouseLeftButtonUp += (_, e) =>
            {
                // A click on the ring only switches into day view. When already in day view it
                // does nothing and leaves the event unhandled.
                if (_vm!.Mode == CalendarViewMode.Day) return;
                // Anchor is set before Mode, so the switch to day view already has the clicked
                // date.
                _vm.Anchor = date;
                _vm.Mode = CalendarViewMode.Day;
                e.Handled = true;
            };
            _header.Children.Add(new StackPanel { Margin = new(0, 6, 0, 8), Children = { weekday, ring } });
        }
    }

    internal void RequestQuickAdd(UIElement anchor, Rect rect) => QuickAddRequested?.Invoke(anchor, rect);

    public void ClearSelection() => _body.ClearSelection();

    private readonly ColumnsPanel _header = new();
    private readonly HourGutter _gutter = new();

    /// <summary>
    /// The weekday head, one cell per day column, width-for-width, so the per-day
    /// switch ring sits centered above its own column instead of floating alone.
    /// </summary>
    private sealed class ColumnsPanel : Panel
    {
        /// <summary>
        /// With unbounded width the panel assumes 700 px so cells still get a finite size. Its
        /// height is that of the tallest cell.
        /// </summary>
        protected override Size MeasureOverride(Size available)
        {
            var width = double.IsInfinity(available.Width) ? 700 : available.Width;
            var cell = Children.Count == 0 ? width : width / Children.Count;
            var height = 0.0;
            foreach (UIElement child in Children)
            {
                child.Measure(new(cell, available.Height));
                height = Math.Max(height, child.DesiredSize.Height);
            }
            return new(width, height);
        }

        protected override Size ArrangeOverride(Size final)
        {
            // Children are placed left to right in equal widths. For example, 7 days across 700 px
            // gives 100 px cells, the same split the body uses.
            var cell = Children.Count == 0 ? final.Width : final.Width / Children.Count;
            for (var i = 0; i < Children.Count; i++)
                Children[i].Arrange(new(i * cell, 0, cell, final.Height));
            return final;
        }
    }

    private sealed class HourGutter : FrameworkElement
    {
        /// <summary>
        /// The gutter is drawn directly, with no child elements. Because it has no resource
        /// references it picks up theme brushes only when it renders again.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            var brush = TryFindResource("Rcm.Text.Tertiary") as Brush ?? Brushes.Gray;
            var typeface = new Typeface("Segoe UI Variable Text, Segoe UI");
            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Hours 1 to 23 are labelled. Each label is vertically centred on its grid line at h ×
            // 52 and right-aligned 10 px from the gutter's edge, so 01:00 sits around y = 52.
            for (var h = 1; h < 24; h++)
            {
                var text = new FormattedText(CalendarText.Time(DateTime.Today.AddHours(h)), L.Culture,
                    FlowDirection.LeftToRight, typeface, 11, brush, dpi);
                dc.DrawText(text, new(ActualWidth - text.Width - 10, h * HourHeight - text.Height / 2));
            }
        }
    }

    // ---------- all-day ----------

    private sealed class AllDayPanel : Panel
    {
        private readonly CalendarTimeGrid _owner;
        /// <summary>
        /// Each built bar element is paired with its WeekBar so selection and arrange can find the
        /// occurrence and the lane for an element.
        /// </summary>
        private readonly List<(Border Element, WeekBar Bar)> _bars = [];
        /// <summary>
        /// _drag holds the pressed bar, the press point in panel coordinates, whether the threshold
        /// has been crossed, and whether the occurrence may be modified. It is null when no bar is
        /// pressed.
        /// </summary>
        private (Border Element, WeekBar Bar, Point Start, bool Moved, bool ReadOnly)? _drag;
        /// <summary>
        /// _dropping stays set from a committed move until Build runs again. While it is set,
        /// pointer moves are ignored and the next button-up only releases capture.
        /// </summary>
        private bool _dropping;

        public AllDayPanel(CalendarTimeGrid owner) { _owner = owner; }
        /// <summary>
        /// A press alone does not count as dragging. The drag only counts once the pointer has
        /// passed the threshold, or while a drop is pending.
        /// </summary>
        public bool IsDragging => _drag is { Moved: true } || _dropping;

        public void Build()
        {
            // Rebuilding throws away any drag or pending drop, because the stored elements no
            // longer exist.
            Children.Clear(); _bars.Clear(); _drag = null; _dropping = false;
            var vm = _owner.Vm!;
            foreach (var bar in vm.AllDayBars)
            {
                var element = CalendarVisuals.Bar(vm, bar, false);
                var captured = bar;
                // Copying bar into captured gives each handler its own WeekBar.
                element.MouseLeftButtonDown += (s, e) => OnBarDown((Border)s, captured, e);
                element.MouseRightButtonUp += (s, e) => CalendarVisuals.ShowMenu(vm, captured.Occurrence, (FrameworkElement)s, e);
                _bars.Add((element, bar));
                Children.Add(element);
            }
            // The transparent background makes empty space hit-testable, so clicks between bars
            // reach OnMouseLeftButtonUp.
            Background = Brushes.Transparent; MinHeight = 30;
            ApplySelection();
            InvalidateMeasure();
        }

        public void ApplySelection()
        {
            var vm = _owner.Vm;
            if (vm == null) return;
            foreach (var (element, bar) in _bars)
            {
                CalendarVisuals.SetSelected(element, vm.IsSelected(bar.Occurrence));
            }
        }

        public bool CancelDrag()
        {
            if (_drag == null) return false;
            _drag = null;
            // Capture is released only if this panel holds it. The release raises
            // OnLostMouseCapture, but _drag is already null then, so that handler does nothing.
            if (IsMouseCaptured) ReleaseMouseCapture();
            InvalidateArrange(); return true;
        }

        private double Column => ActualWidth / _owner.DayCount;

        protected override Size MeasureOverride(Size available)
        {
            // The height fits every lane: 24 px per lane plus 8 px of padding, and at least 30.
            // For example, 2 lanes give 56 px.
            var lanes = _owner.Vm?.AllDayLanes ?? 0;
            var width = (double.IsInfinity(available.Width) ? 700 : available.Width) / _owner.DayCount;
            foreach (var (element, bar) in _bars)
                element.Measure(new(Math.Max(10, bar.Span * width - 4), 22));
            return new(double.IsInfinity(available.Width) ? 0 : available.Width, Math.Max(30, lanes * 24 + 8));
        }

        protected override Size ArrangeOverride(Size final)
        {
            var column = final.Width / _owner.DayCount;
            foreach (var (element, bar) in _bars)
            {
                // Only the pressed bar, once past the threshold and editable, is shifted, by whole
                // columns toward the pointer. Read-only bars stay where they are.
                var offset = _drag is { Moved: true, ReadOnly: false } b && b.Element == element ? DayOffset(b.Start) * column : 0;
                // Bars start 2 px into their first column and stack 24 px apart per lane, below a
                // 4 px top margin.
                var rect = new Rect(bar.StartColumn * column + 2 + offset, 4 + bar.Lane * 24,
                    Math.Max(10, bar.Span * column - 4), 22);
                element.Arrange(rect);
            }
            return final;
        }

        /// <summary>
        /// The pointer's horizontal travel is rounded to whole days. With 100 px columns, 160 px of
        /// travel gives 2 and 40 px gives 0. A non-positive column width yields 0.
        /// </summary>
        private int DayOffset(Point start) => Column <= 0 ? 0 : (int)Math.Round((Mouse.GetPosition(this).X - start.X) / Column);

        protected override void OnRender(DrawingContext dc)
        {
            var brush = TryFindResource("Rcm.Stroke.Subtle") as Brush ?? Brushes.LightGray;
            var pen = new Pen(brush, 1); pen.Freeze();
            var column = ActualWidth / _owner.DayCount;
            // DayCount + 1 vertical separators are drawn, including both outer edges. The +0.5
            // centres each 1 px line on a pixel so it stays sharp.
            for (var i = 0; i <= _owner.DayCount; i++) dc.DrawLine(pen, new(Math.Round(i * column) + .5, 0), new(Math.Round(i * column) + .5, ActualHeight));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            var vm = _owner.Vm;
            if (vm == null) return;
            // While a drop is pending, any further button-up only gives back the mouse capture.
            if (_dropping) { if (IsMouseCaptured) ReleaseMouseCapture(); return; }
            if (_drag is { } drag)
            {
                // _drag is cleared before the capture is released, so OnLostMouseCapture sees no
                // drag and does not cancel.
                _drag = null;
                if (IsMouseCaptured) ReleaseMouseCapture();
                e.Handled = true;
                // A press without movement, or a drag on a read-only occurrence, ends here. The
                // selection made on press stays.
                if (!drag.Moved || drag.ReadOnly) return;
                var dayOffset = (int)Math.Round((e.GetPosition(this).X - drag.Start.X) / Column);
                // A drag that ends in the same column just re-arranges, so the bar snaps back to
                // its own position.
                if (dayOffset == 0) { InvalidateArrange(); return; }
                // _drag is put back and _dropping is set, so the bar keeps its dragged offset
                // while the move runs. The returned task is not awaited here.
                _drag = drag; _dropping = true;
                // Start and end are shifted by the same number of days, so the event keeps its
                // length.
                vm.MoveAsync(drag.Bar.Occurrence, drag.Bar.Occurrence.Start.AddDays(dayOffset), drag.Bar.Occurrence.End.AddDays(dayOffset));
                return;
            }
            // Empty space: start a new all-day event on the clicked column.
            if (vm.Days.Count == 0) return;
            vm.Selected = null;
            // The click is mapped to a column and clamped into range. For example, x = 250 with
            // 100 px columns selects day 2.
            var day = (int)Math.Clamp(Math.Floor(e.GetPosition(this).X / Column), 0, vm.Days.Count - 1);
            var date = vm.Days[day].Date;
            _owner.RequestQuickAdd(this, new(day * Column, 0, Column, ActualHeight));
            // An all-day quick add covers the clicked date up to the next midnight, and the final
            // true marks it as all-day.
            vm.BeginQuickAdd(date, date.AddDays(1), true);
        }

        private void OnBarDown(Border element, WeekBar bar, MouseButtonEventArgs e)
        {
            // Marking the press as handled keeps it from bubbling up as an empty-space click on
            // the panel.
            var vm = _owner.Vm!; e.Handled = true;
            vm.Selected = bar.Occurrence;
            // On a double-click any pending drag is dropped and the occurrence opens instead.
            if (e.ClickCount >= 2) { CancelDrag(); vm.OpenEvent(bar.Occurrence); return; }
            // Whether the occurrence is read-only is fixed at press time, so the threshold and
            // arrange checks do not ask the view model again.
            _drag = (element, bar, e.GetPosition(this), false, !vm.CanModify(bar.Occurrence));
            // The panel takes the capture, so moves and the release arrive here even when the
            // pointer leaves the bar.
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_drag is not { } drag || _dropping || e.LeftButton != MouseButtonState.Pressed) return;
            // Only horizontal travel counts, because all-day bars can only move between days.
            if (!drag.Moved && Math.Abs(e.GetPosition(this).X - drag.Start.X) > DragThreshold)
            {
                _drag = drag with { Moved = true };
                // A read-only bar shows its hint once, on the move that crosses the threshold. It
                // never moves.
                if (drag.ReadOnly) _owner.Vm?.ShowReadOnlyHint(drag.Bar.Occurrence);
            }
            if (_drag is { Moved: true, ReadOnly: false }) InvalidateArrange();
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // An outside loss of capture, such as another window taking it, aborts the drag. It is
            // skipped while a drop is pending, so the held preview survives.
            if (!_dropping && _drag != null) CancelDrag();
        }
    }

    // ---------- day body ----------

    internal sealed class DayBody : Panel
    {
        /// <summary>
        /// Select paints a new time range. Move and Resize change an existing block. ReadOnly
        /// tracks a press on an occurrence that cannot be modified.
        /// </summary>
        private enum DragMode { None, Select, Move, Resize, ReadOnly }
        private readonly CalendarTimeGrid _owner;
        private readonly List<(Border Element, TimedBlock Block)> _blocks = [];
        private readonly Border _selection; private readonly TextBlock _selectionText;
        private DragMode _mode;
        /// <summary>
        /// _start is the press point in panel pixels. The minute fields are minutes since midnight:
        /// _startMinutes is snapped to 15 for Select and raw for block presses.
        /// </summary>
        private Point _start; private double _startMinutes, _currentMinutes;
        private int _startDay, _currentDay;
        /// <summary>
        /// _target is the pressed block, if any. _moved records that the threshold was passed, and
        /// _dropping holds the preview while a save runs.
        /// </summary>
        private (Border Element, TimedBlock Block)? _target; private bool _moved, _dropping;

        public DayBody(CalendarTimeGrid owner)
        {
            _owner = owner;
            Background = Brushes.Transparent; ClipToBounds = true;
            _selection = new Border { CornerRadius = new(6), IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            _selectionText = new() { FontSize = 11.5, FontWeight = FontWeights.SemiBold, Margin = new(8, 4, 6, 0) };
            _selection.Child = _selectionText;
            _selection.SetResourceReference(Border.BackgroundProperty, "Rcm.Accent.Subtle");
            _selection.SetResourceReference(Border.BorderBrushProperty, "Rcm.Indicator"); _selection.BorderThickness = new(1.5);
            _selectionText.SetResourceReference(TextBlock.ForegroundProperty, "Rcm.Text.Primary");
            _nowLine = new Grid { IsHitTestVisible = false, Height = 12 };
            var line = new Border { Height = 2, VerticalAlignment = VerticalAlignment.Center, CornerRadius = new(1) };
            line.SetResourceReference(Border.BackgroundProperty, "Rcm.Danger");
            var dot = new Ellipse { Width = 12, Height = 12, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(-6, 0, 0, 0) };
            dot.SetResourceReference(Ellipse.FillProperty, "Rcm.Danger");
            _nowLine.Children.Add(line); _nowLine.Children.Add(dot);
        }

        private int Days => _owner.DayCount;
        private double Column => ActualWidth / Days;

        /// <summary>
        /// Selecting and read-only presses do not count. Only a moving or resizing drag past the
        /// threshold, or a pending drop, reports as dragging.
        /// </summary>
        public bool IsDragging => _mode is DragMode.Move or DragMode.Resize && _moved || _dropping;

        internal IReadOnlyList<(Border Element, TimedBlock Block)> Blocks => _blocks;

        public void Build()
        {
            Children.Clear(); _blocks.Clear(); ResetDrag();
            var vm = _owner.Vm!;
            foreach (var block in vm.Blocks)
            {
                // A block's height comes from its duration with a 22 minute floor and a 2 px gap.
                // A 30 minute block is 30 / 60 × 52 − 2 = 24 px.
                var height = Math.Max(22, block.EndMinutes - block.StartMinutes) / 60 * HourHeight - 2;
                var element = CalendarVisuals.Block(vm, block, height);
                var captured = block;
                element.MouseLeftButtonDown += (s, e) => OnBlockDown((Border)s, captured, e);
                element.MouseMove += (s, e) => OnBlockHover((Border)s, captured, e);
                element.MouseRightButtonUp += (s, e) => CalendarVisuals.ShowMenu(vm, captured.Occurrence, (FrameworkElement)s, e);
                _blocks.Add((element, block));
                Children.Add(element);
            }
            // The selection and the now line are added after all blocks, so among equal z-indices
            // they are drawn on top.
            Children.Add(_selection); Children.Add(_nowLine);
            ApplySelection(); UpdateNowLine(); InvalidateMeasure(); InvalidateVisual();
        }

        public void ApplySelection()
        {
            var vm = _owner.Vm;
            if (vm == null) return;
            foreach (var (element, block) in _blocks)
            {
                var selected = vm.IsSelected(block.Occurrence);
                CalendarVisuals.SetSelected(element, selected);
                // Selected blocks are raised to z 5, but the block being dragged keeps the 10 it
                // got on press.
                if (_target?.Element != element) Panel.SetZIndex(element, selected ? 5 : 0);
            }
        }

        private void ResetDrag() { _mode = DragMode.None; _target = null; _moved = false; _dropping = false; }

        public bool CancelDrag()
        {
            // Only an active Select, Move or Resize can be cancelled. Idle and read-only presses
            // return false.
            if (_mode is not (DragMode.Select or DragMode.Move or DragMode.Resize)) return false;
            // A pending drop is not cancelled here. The drop's state is cleared by Build or by a
            // rejected save.
            if (_dropping) return false;
            var selecting = _mode == DragMode.Select; ResetDrag();
            if (IsMouseCaptured) ReleaseMouseCapture();
            // Cancelling a selection also hides the painted range. The block z-order is then
            // restored.
            if (selecting) ClearSelection(); ApplySelection();
            InvalidateMeasure(); return true;
        }

        public void UpdateNowLine()
        {
            var vm = _owner.Vm;
            // The line is shown only when one of the visible days is today.
            _nowLine.Visibility = vm?.Days.Any(d => d.IsToday) == true ? Visibility.Visible : Visibility.Collapsed;
            InvalidateArrange(); InvalidateVisual();
        }

        protected override Size MeasureOverride(Size available)
        {
            double width = double.IsInfinity(available.Width) ? 700 : available.Width, column = width / Days;
            foreach (var (element, block) in _blocks) element.Measure(BlockRect(element, block, column).Size);
            _selection.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
            _nowLine.Measure(new(double.PositiveInfinity, 12));
            // The body always claims the full 24 × 52 px height, so the scroll viewer gets a fixed
            // extent.
            return new(double.IsInfinity(available.Width) ? 0 : available.Width, 24 * HourHeight);
        }

        protected override Size ArrangeOverride(Size final)
        {
            var column = final.Width / Days;
            foreach (var (element, block) in _blocks) element.Arrange(BlockRect(element, block, column));
            // The selection box uses the same insets as blocks: 2 px from the column's left, a 1
            // px top gap, and at least 8 × 10 px.
            if (_selectionVisible) _selection.Arrange(new(_selectionDay * column + 2, _selectionFrom / 60 * HourHeight + 1, Math.Max(8, column - 5), Math.Max(10, (_selectionTo - _selectionFrom) / 60 * HourHeight - 2)));
            else _selection.Arrange(new(0, 0, 0, 0));
            var vm = _owner.Vm;
            var todayIndex = vm?.Days.ToList().FindIndex(d => d.IsToday) ?? -1;
            if (vm != null && todayIndex >= 0)
            {
                var now = vm.Service.LocalNow;
                // The line's y position is the minutes since local midnight. 13:30 is 810 minutes,
                // so y = 810 / 60 × 52 = 702.
                var y = (now - now.Date).TotalMinutes / 60 * HourHeight;
                // The 12 px strip is centred on that y and spans only today's column.
                _nowLine.Arrange(new(todayIndex * column, y - 6, column, 12));
            }
            else _nowLine.Arrange(new(0, 0, 0, 0));
            return final;
        }

        // Live drag preview writes these three; arrange draws the block at them.
        private int _previewDay; private double _previewStart, _previewEnd;
        private bool _selectionVisible; private int _selectionDay; private double _selectionFrom, _selectionTo;
        private readonly Grid _nowLine;

        /// <summary>
        /// The result is the block's rectangle in body pixels. Left and Width are fractions of a
        /// column, so with 120 px columns a block at Left 0.5 and Width 0.5 gets x = day × 120 + 62
        /// and w = 55.
        /// </summary>
        private Rect BlockRect(Border element, TimedBlock block, double column)
        {
            var day = block.Day; var from = block.StartMinutes;
            // Short blocks are drawn at least 22 minutes tall so they stay clickable.
            var end = Math.Max(block.EndMinutes, block.StartMinutes + 22);
            var left = block.Left; var width = block.Width;
            // Only the dragged block follows the pointer; it spans the full column.
            if (_target?.Element == element && _moved && (_dropping || _mode is DragMode.Move or DragMode.Resize))
            { day = _previewDay; from = _previewStart; end = Math.Max(_previewEnd, _previewStart + 22); left = 0; width = 1; }
            var x = day * column + left * column + 2;
            var w = Math.Max(8, width * column - 5);
            // The height also has a 14 px floor after the 2 px gap is taken off.
            return new(x, from / 60 * HourHeight + 1, w, Math.Max(14, (end - from) / 60 * HourHeight - 2));
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            var vm = _owner.Vm;
            if (vm == null || vm.Days.Count == 0) return;
            var column = ActualWidth / Days;
            var lineBrush = TryFindResource("Rcm.Stroke.Subtle") as Brush ?? Brushes.LightGray;
            // Hour lines are solid. A dashed line is drawn halfway between each pair of hours.
            var halfPen = new Pen(lineBrush, 1); var quarterPen = new Pen(TryFindResource("Rcm.Stroke.Subtle") as Brush ?? Brushes.LightGray, 1) { DashStyle = new(new[] { 2.0, 3 }, 0) };
            halfPen.Freeze(); quarterPen.Freeze();
            var weekendBrush = TryFindResource("Rcm.Fill.Hover") as Brush;
            var todayBrush = TryFindResource("Rcm.Accent.Subtle") as Brush;
            for (var day = 0; day < Days; day++)
            {
                var cell = vm.Days[day]; var rect = new Rect(Math.Round(day * column), 0, Math.Round(column), ActualHeight);
                // Today's column gets the accent tint at 55% opacity. Weekend columns get the
                // hover fill, and today's tint takes precedence when both apply.
                if (cell.IsToday && todayBrush != null) { dc.PushOpacity(.55); dc.DrawRectangle(todayBrush, null, rect); dc.Pop(); }
                else if (cell.IsWeekend && weekendBrush != null) dc.DrawRectangle(weekendBrush, null, rect);
            }
            var offHours = TryFindResource("Rcm.Fill.Hover") as Brush;
            if (offHours != null)
            {
                dc.PushOpacity(.6);
                // The hours before 07:00 and from 19:00 onward are shaded across all columns at
                // 60% opacity.
                dc.DrawRectangle(offHours, null, new(0, 0, ActualWidth, 7 * HourHeight));
                dc.DrawRectangle(offHours, null, new(0, 19 * HourHeight, ActualWidth, 5 * HourHeight));
                dc.Pop();
            }
            for (var hour = 1; hour < 24; hour++)
            {
                var y = Math.Round(hour * HourHeight) + .5;
                dc.DrawLine(halfPen, new(0, y), new(ActualWidth, y));
                var quarter = Math.Round((hour - .5) * HourHeight) + .5;
                dc.DrawLine(quarterPen, new(0, quarter), new(ActualWidth, quarter));
            }
            for (var day = 0; day <= Days; day++)
                dc.DrawLine(halfPen, new(Math.Round(day * column) + .5, 0), new(Math.Round(day * column) + .5, ActualHeight));
        }

        private (int Day, double Minute) Hit(Point p) => (
            (int)Math.Clamp(Math.Floor(p.X / Math.Max(1, Column)), 0, Days - 1),
            Math.Clamp(p.Y / HourHeight * 60, 0, 1440));

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // A block press has already set Handled, and such presses and pending drops do not
            // start an empty-space selection.
            if (e.Handled || _owner.Vm == null || _dropping) return;
            _owner.Vm.Selected = null; // clicking empty space
            var hit = Hit(e.GetPosition(this));
            _mode = DragMode.Select; _target = null; _start = e.GetPosition(this);
            _startDay = _currentDay = hit.Day;
            // The start is floored to its 15-minute cell, so 157 becomes 150.
            _startMinutes = _currentMinutes = Math.Floor(hit.Minute / 15) * 15;
            _moved = false; CaptureMouse(); e.Handled = true;
        }

        private void OnBlockHover(Border element, TimedBlock block, MouseEventArgs e)
        {
            // The cursor is only updated while idle, so a drag keeps the cursor it started with.
            if (_mode != DragMode.None) return;
            var vm = _owner.Vm!;
            var editable = vm.CanModify(block.Occurrence);
            // The bottom ResizeEdge px of an editable block resizes it, except when the block
            // continues past this day, so an end in another day cannot be changed here.
            var resizeEdge = editable && !block.ContinuesAfter && element.ActualHeight - e.GetPosition(element).Y <= ResizeEdge;
            element.Cursor = !editable ? Cursors.Hand : resizeEdge ? Cursors.SizeNS : Cursors.SizeAll;
        }

        internal void OnBlockDown(Border element, TimedBlock block, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (_dropping) return;
            var vm = _owner.Vm!; vm.Selected = block.Occurrence;
            if (e.ClickCount >= 2) { CancelDrag(); vm.OpenEvent(block.Occurrence); return; }
            var hit = Hit(e.GetPosition(this)); _target = (element, block);
            // The mode comes from the press: ReadOnly when the occurrence may not be modified,
            // Resize near the bottom edge, and Move anywhere else.
            _mode = !vm.CanModify(block.Occurrence) ? DragMode.ReadOnly
                : element.ActualHeight - e.GetPosition(element).Y <= ResizeEdge && !block.ContinuesAfter ? DragMode.Resize : DragMode.Move;
            _start = e.GetPosition(this); _startDay = _currentDay = hit.Day; _startMinutes = _currentMinutes = hit.Minute;
            // The preview starts as the block's own position, so arrange shows it unchanged until
            // the first real move.
            _previewDay = block.Day; _previewStart = block.StartMinutes; _previewEnd = block.EndMinutes; _moved = false;
            // The pressed block is raised above selected ones (z 5), so it is drawn over others
            // while dragged.
            Panel.SetZIndex(element, 10); CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_mode == DragMode.None || _dropping || e.LeftButton != MouseButtonState.Pressed) return;
            DragTo(e.GetPosition(this));
            AutoScroll(e);
        }

        /// <summary>Pointer position in the body's coordinates: drives the snapped preview.</summary>
        internal void DragTo(Point p)
        {
            // Movement under 5 px in any direction is ignored, so plain clicks are not turned into
            // drags.
            if (!_moved && (p - _start).Length < DragThreshold) return;
            // A read-only press shows its hint once, when the threshold is first crossed, and
            // moves nothing.
            if (!_moved && _mode == DragMode.ReadOnly && _target is { } resolved) _owner.Vm?.ShowReadOnlyHint(resolved.Block.Occurrence);
            _moved = true;
            // Selection stays in its starting column, while move and resize follow the hovered
            // day.
            var hit = Hit(p); _currentDay = _mode == DragMode.Select ? _startDay : hit.Day; _currentMinutes = hit.Minute;
            switch (_mode)
            {
                case DragMode.Select:
                    // Full 15-minute cells: any contact with a cell selects it (floor the
                    // top, ceiling the bottom); the quick add adjusts from there.
                    var to = Math.Ceiling(hit.Minute / 15) * 15;
                    var from = Math.Min(_startMinutes, to);
                    to = Math.Max(_startMinutes, to);
                    ShowSelection(_startDay, from, Math.Max(to, from + 15));
                    break;
                case DragMode.Move when _target is { } blockTarget:
                    // The length is kept constant at a minimum of 15 minutes, so the moved block
                    // always has a positive height.
                    var height = Math.Max(blockTarget.Block.EndMinutes, blockTarget.Block.StartMinutes + 15) - blockTarget.Block.StartMinutes;
                    // The block's start is shifted by the pointer's minute delta since the press,
                    // then snapped.
                    var rawStart = blockTarget.Block.StartMinutes + (hit.Minute - _startMinutes);
                    var snapped = CalendarLayout.Snap(rawStart, 15);
                    // The start is clamped so the whole block fits before midnight. A 60 minute
                    // block can start no later than 1380.
                    _previewStart = Math.Clamp(snapped, 0, Math.Max(0, 1440 - height));
                    _previewEnd = _previewStart + height;
                    // Days are moved by the pointer's column delta and clamped to the visible
                    // days.
                    _previewDay = Math.Clamp(blockTarget.Block.Day + hit.Day - _startDay, 0, Days - 1);
                    break;
                case DragMode.Resize when _target is { } resizeTarget:
                    _previewDay = resizeTarget.Block.Day; _previewStart = resizeTarget.Block.StartMinutes;
                    // The end snaps to 15 minutes, at least 15 past the start where midnight
                    // allows, and never beyond midnight.
                    _previewEnd = Math.Clamp(CalendarLayout.Snap(hit.Minute, 15), Math.Min(resizeTarget.Block.StartMinutes + 15, 1440), 1440);
                    break;
            }
            // A new measure also re-arranges, which moves the dragged block to its preview
            // rectangle.
            InvalidateMeasure();
        }

        private void AutoScroll(MouseEventArgs e)
        {
            var scroller = _owner._scroll; var y = e.GetPosition(scroller).Y;
            // Within 24 px of the viewport's top or bottom, each pointer move scrolls 18 px in
            // that direction.
            if (y < 24) scroller.ScrollToVerticalOffset(scroller.VerticalOffset - 18);
            else if (y > scroller.ViewportHeight - 24) scroller.ScrollToVerticalOffset(scroller.VerticalOffset + 18);
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // If capture is lost before release, the drag is cancelled. A pending drop keeps its
            // preview.
            if (_mode != DragMode.None && !_dropping) CancelDrag();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            Release(e.GetPosition(this));
        }

        /// <summary>Finishes the drag at a pointer position (real or synthetic).</summary>
        internal void Release(Point p)
        {
            var vm = _owner.Vm;
            // State is copied and the mode cleared before the capture is released, so the
            // OnLostMouseCapture raised by the release sees no drag to cancel.
            var mode = _mode; var target = _target; var moved = _moved;
            _mode = DragMode.None;
            if (IsMouseCaptured) ReleaseMouseCapture();
            // With no model, no active gesture, or a start column beyond the current days, only
            // the target is cleared.
            if (vm == null || mode == DragMode.None || _startDay >= vm.Days.Count) { _target = null; return; }
            switch (mode)
            {
                case DragMode.Select:
                    var selectedDate = vm.Days[_startDay].Date;
                    double from, to;
                    // A click is a one-hour quick add; any drag is an explicit time-range selection.
                    if (!moved) { from = _startMinutes; to = _startMinutes + 60; }
                    else
                    {
                        // Dragging ends on the ceiling of the hovered cell, the same rule as the
                        // live preview, so the final range matches what was shown.
                        from = Math.Min(_startMinutes, Math.Ceiling(_currentMinutes / 15) * 15);
                        to = Math.Max(_startMinutes, Math.Ceiling(_currentMinutes / 15) * 15);
                    }
                    // The range is kept within the day and at least 15 minutes long. A click at
                    // 1410 first gives 1470, which is cut to 1440, so the range becomes 1410–1440.
                    to = Math.Min(24 * 60.0, Math.Max(to, from + 15));
                    from = Math.Min(from, to - 15);
                    // The selection stays painted while the quick add is open, and it is
                    // positioned by the same rectangle passed to QuickAddRequested.
                    _moved = false; ShowSelection(_startDay, from, to);
                    var column = Column;
                    _owner.RequestQuickAdd(this, new(_startDay * column, from / 60 * HourHeight, column, (to - from) / 60 * HourHeight));
                    vm.BeginQuickAdd(selectedDate.AddMinutes(from), selectedDate.AddMinutes(to), false);
                    break;
                case DragMode.Move when moved && target != null:
                    var item = target.Value.Block.Occurrence;
                    var localOffset = TimeSpan.FromMinutes(_previewStart - target.Value.Block.StartMinutes);
                    // The day and minute changes add up to one offset. Moving from 540 to 600 on
                    // the next day gives 1 day and 1 hour.
                    var movedOffset = localOffset + TimeSpan.FromDays(_previewDay - target.Value.Block.Day);
                    // If there is no net change, no save is made and Drop snaps the block back.
                    Drop(movedOffset != TimeSpan.Zero
                        ? vm.MoveAsync(item, item.Start + movedOffset, item.End + movedOffset)
                        : null);
                    break;
                case DragMode.Resize when moved && target != null:
                    var resizeItem = target.Value.Block.Occurrence;
                    var resizedDay = vm.Days[target.Value.Block.Day].Date;
                    // The new end is built from the block's own day plus the preview minutes, so
                    // 1440 becomes midnight of the next day.
                    var end = resizedDay.AddMinutes(_previewEnd);
                    // A save is only made when the end is after the start and differs from the
                    // current end.
                    Drop(end > resizeItem.Start && end != resizeItem.End
                        ? vm.MoveAsync(resizeItem, resizeItem.Start, end) : null);
                    break;
                default:
                    // A press without movement and a read-only press end here: the target is
                    // cleared and the z-order restored.
                    _target = null; _moved = false; ApplySelection(); InvalidateMeasure(); break;
            }
        }

        /// <summary>
        /// Holds the preview at the dropped position while the save runs; a missing
        /// or already rejected save snaps straight back.
        /// </summary>
        private void Drop(System.Threading.Tasks.Task<bool>? save)
        {
            // If there is no save, or the save has already finished and returned false, the
            // preview is dropped at once.
            if (save == null || (save.IsCompleted && !save.Result))
            {
                ResetDrag(); ApplySelection(); InvalidateMeasure();
                return;
            }
            // Otherwise the target and preview are kept and _dropping blocks new gestures until
            // Build or a cancel clears them.
            _dropping = true; _mode = DragMode.None;
        }

        // ------------------------------------------------------ selection preview
        private void ShowSelection(int day, double from, double to)
        {
            _selectionVisible = true; _selectionDay = day; _selectionFrom = from; _selectionTo = to;
            _selection.Visibility = Visibility.Visible;
            // The end label stops just before midnight, so a range that ends at 24:00 stays on the
            // same day.
            _selectionText.Text = CalendarText.Time(DateTime.Today.AddMinutes(from)) + " – " + CalendarText.Time(DateTime.Today.AddMinutes(Math.Min(to, 23 * 60 + 59.99)));
            InvalidateArrange();
        }

        public void ClearSelection()
        {
            _selectionVisible = false; _selection.Visibility = Visibility.Collapsed; InvalidateArrange();
        }

        // ------------------------------------------------------ injection points

        internal bool SelectionShown => _selectionVisible;
        /// <summary>Mouse-down in empty space: selection starts on the pressed cell.</summary>
        internal void PressSlot(Point p)
        {
            if (_owner.Vm == null) return;
            _owner.Vm.Selected = null;
            var hit = Hit(p);
            _mode = DragMode.Select; _target = null; _start = p;
            _startDay = _currentDay = hit.Day;
            _startMinutes = _currentMinutes = Math.Floor(hit.Minute / 15) * 15;
            _moved = false;
        }

        /// <summary>Mouse-down on a block: move, resize by the bottom edge, or ReadOnly.</summary>
        internal void PressBlock(Border element, TimedBlock block, Point p, int clicks = 1)
        {
            var vm = _owner.Vm!; vm.Selected = block.Occurrence;
            if (clicks >= 2) { vm.OpenEvent(block.Occurrence); return; }
            var hit = Hit(p); _target = (element, block);
            // The y position is made relative to the block's top using its start minute, because
            // there is no real pointer event to ask the element.
            var localY = p.Y - block.StartMinutes / 60 * HourHeight;
            _mode = !vm.CanModify(block.Occurrence) ? DragMode.ReadOnly
                : element.ActualHeight - localY <= ResizeEdge && !block.ContinuesAfter ? DragMode.Resize : DragMode.Move;
            _start = p; _startDay = _currentDay = hit.Day; _startMinutes = _currentMinutes = hit.Minute;
            _previewDay = block.Day; _previewStart = block.StartMinutes; _previewEnd = block.EndMinutes; _moved = false;
        }

        /// <summary>
        /// Returns the current drag preview as day index, start minute and end minute.
        /// </summary>
        internal (int Day, double Start, double End) Preview => (_previewDay, _previewStart, _previewEnd);
    }
}
