/*
 * Compares two already-fetched DataTables and shows their row-level differences in one WPF grid,
 * without re-running any query. The constructor matches columns and suggests a key through
 * ResultCompare, lays out the controls, and starts Run once the window has loaded. Run computes
 * the diff on a thread-pool task and hands the result back to the UI thread through Finish, which
 * stores it and calls ShowResult. ShowResult fills the summary and warnings and then calls
 * BuildColumns, which rebuilds the grid columns and ends in ApplyFilter. ApplyFilter is the one
 * step that turns the result's rows into the filtered, sorted _view that the grid displays and
 * CopyTsv copies; the option boxes, key menu, filter boxes and header sorting each re-enter this
 * chain at the step they affect.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace SqlManager;

/// <summary>
/// Diff of two result grids: matches rows by a chosen key (or row order), shows an annotated
/// superset of both result sets (added / removed / changed - with the changed cells marked) and
/// can copy the visible rows as TSV (paste into Excel/Notepad to see the exact differences).
/// Non-modal, works on the two fetched grids - no re-running of the queries.
/// </summary>
public sealed class ResultCompareWindow : Window
{
    /// <summary>
    /// Glyph font for every icon TextBlock in the window. WPF uses the first family in the list
    /// that is installed.
    /// </summary>
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private static readonly FontFamily CodeFont = new("Cascadia Mono, Consolas");

    /// <summary>
    /// Length limit passed to ResultCompare.CellText for grid cell text; the tooltip of a changed
    /// cell applies its own 2000-character cut instead.
    /// </summary>
    private const int MaxCellText = 300;

    /// <summary>
    /// Both tables are only read, never modified. Run's background task reads them on a pool
    /// thread, while SideCard, the key menu and ApplyFilter's row counts read them on the UI
    /// thread.
    /// </summary>
    private readonly DataTable _left;
    private readonly DataTable _right;
    /// <summary>
    /// Computed once in the constructor and never refreshed. The key menu lists _match.Common, and
    /// SuggestKey takes it as input.
    /// </summary>
    private readonly ColumnMatch _match;
    /// <summary>
    /// Captions of the key columns. After the menu closes they are kept in _match.Common order. An
    /// empty list means rows are paired by position, as UpdateKeyText's label states.
    /// </summary>
    private List<string> _key;
    /// <summary>
    /// Stays null until the first successful Finish. BuildColumns, ApplyFilter and CopyTsv return
    /// early while it is null. ShowResult assumes it is set.
    /// </summary>
    private CompareResult? _result;
    /// <summary>
    /// Run counter. Each Run increments it and captures the new value, and Finish ignores any
    /// completion whose captured value is no longer current. Example: ticking two options quickly
    /// starts runs 1 and 2; if run 1 completes after run 2 began, 1 ≠ 2 and it is dropped.
    /// </summary>
    private int _version;

    // controls
    private readonly Button _keyButton;
    private readonly TextBlock _keyText;
    private readonly CheckBox _ignoreCase;
    private readonly CheckBox _ignoreTrailing;
    private readonly CheckBox _onlyChangedColumns;
    /// <summary>
    /// One check box per DiffStatus, filled by the constructor loop. ApplyFilter shows the statuses
    /// whose box is ticked, and ShowResult rewrites the box labels with counts.
    /// </summary>
    private readonly Dictionary<DiffStatus, CheckBox> _filters = [];
    private readonly TextBlock _summary;
    private readonly Border _warnBar;
    private readonly TextBlock _warnText;
    private readonly DataGrid _grid;
    private readonly TextBlock _status;
    private readonly Button _copy;

    /// <summary>
    /// Filtered and sorted rows currently bound to the grid. ApplyFilter replaces the whole list
    /// rather than editing it, and CopyTsv and VisibleRows read the same list.
    /// </summary>
    private List<DiffRow> _view = [];
    /// <summary>
    /// Indices into _result.Columns that have a grid column, set by BuildColumns. CopyTsv passes
    /// the same list so the copied columns match the grid.
    /// </summary>
    private List<int> _visibleColumns = [];
    /// <summary>
    /// Null means the rows stay in result order. Otherwise it holds the SortPath encoding (-1
    /// status, -2 row number, else a column index) and a direction. Finish resets it for every new
    /// result.
    /// </summary>
    private (int Column, ListSortDirection Direction)? _sort;

    public ResultCompareWindow(DependencyObject? owner, DataTable left, string leftTitle, DataTable right, string rightTitle)
    {
        SqlensHost.SetOwner(this, owner);
        _left = left;
        _right = right;
        Title = "Porównanie wyników";
        Icon = SqlensHost.IconFor(owner);
        Width = 1250;
        Height = 760;
        // The window is centred over the owner only when one is given; otherwise it is centred on
        // screen.
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        // Resource references are looked up dynamically, so the window follows later changes of
        // these theme brushes.
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        // Column matching and the initial key are computed before any control is built, because
        // the key label, the key menu and Run all depend on them.
        _match = ResultCompare.MatchColumns(left, right);
        _key = ResultCompare.SuggestKey(left, right, _match);

        // --- sides header ---
        var sides = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        // Three columns: the two side cards share the free width equally, and the arrow column in
        // the middle takes only what it needs.
        sides.ColumnDefinitions.Add(new ColumnDefinition());
        sides.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        sides.ColumnDefinitions.Add(new ColumnDefinition());
        // The accent brushes match the row colours used for OnlyLeft (DangerBrush) and OnlyRight
        // (SuccessBrush), so each side's colour is the colour of rows found only on that side.
        var leftCard = SideCard("LEWA", leftTitle, left, "DangerBrush");
        var arrow = new TextBlock { Text = "\uE8AB", FontFamily = IconFont, FontSize = 16, Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        arrow.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        var rightCard = SideCard("PRAWA", rightTitle, right, "SuccessBrush");
        // The left card needs no SetColumn call because column 0 is the default.
        Grid.SetColumn(arrow, 1);
        Grid.SetColumn(rightCard, 2);
        sides.Children.Add(leftCard);
        sides.Children.Add(arrow);
        sides.Children.Add(rightCard);

        // --- key selector: the key columns are part of the grid itself (marked with a key icon) ---
        var keyIcon = new TextBlock { Text = "\uE8D7", FontFamily = IconFont, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        keyIcon.SetResourceReference(TextBlock.ForegroundProperty, "KeyIconBrush");
        // The width limit with ellipsis keeps a long composite key from widening the toolbar.
        // UpdateKeyText fills the text on every Run.
        _keyText = new TextBlock { Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, MaxWidth = 420, TextTrimming = TextTrimming.CharacterEllipsis };
        var drop = new TextBlock { Text = "\uE70D", FontFamily = IconFont, FontSize = 9, Margin = new Thickness(8, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var keyPanel = new StackPanel { Orientation = Orientation.Horizontal };
        keyPanel.Children.Add(keyIcon);
        keyPanel.Children.Add(_keyText);
        keyPanel.Children.Add(drop);
        _keyButton = new Button
        {
            Content = keyPanel,
            Style = (Style)Application.Current.FindResource("ToolButton"),
            ToolTip = "Kolumny klucza – według nich parowane są wiersze obu wyników"
        };
        _keyButton.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        // A new menu is built on every click, so it always reflects the current _key.
        _keyButton.Click += (_, _) => OpenKeyMenu();

        // --- options ---
        _ignoreCase = Check("Ignoruj wielkość liter", false, "Teksty różniące się tylko wielkością liter uznawane są za równe (także w kluczu)");
        _ignoreTrailing = Check("Ignoruj spacje na końcu", false, "Spacje na końcu tekstu nie są różnicą (np. char(n) vs varchar)");
        _onlyChangedColumns = Check("Tylko kolumny ze zmianami", false, "Ukryj kolumny, w których żaden sparowany wiersz się nie różni");
        // The two ignore options change how values compare, so they start a full new Run. The
        // changed-columns option only hides columns of the existing result, so rebuilding the
        // columns is enough.
        _ignoreCase.Click += (_, _) => Run();
        _ignoreTrailing.Click += (_, _) => Run();
        _onlyChangedColumns.Click += (_, _) => BuildColumns();

        var toolbar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        toolbar.Children.Add(Label("Klucz:"));
        toolbar.Children.Add(_keyButton);
        toolbar.Children.Add(Sep());
        toolbar.Children.Add(_ignoreCase);
        toolbar.Children.Add(_ignoreTrailing);
        toolbar.Children.Add(Sep());
        toolbar.Children.Add(_onlyChangedColumns);

        // --- results ---
        _summary = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) };
        var filterBar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        filterBar.Children.Add(_summary);
        filterBar.Children.Add(Label("Pokaż:"));
        // Each tuple holds a status, its dot brush and whether the box starts ticked. Unchanged
        // starts unticked, so the grid opens showing only differences.
        foreach (var (status, brushKey, on) in new[]
        {
            (DiffStatus.Changed, "WarnFgBrush", true), (DiffStatus.OnlyLeft, "DangerBrush", true),
            (DiffStatus.OnlyRight, "SuccessBrush", true), (DiffStatus.Unchanged, "MutedBrush", false)
        })
        {
            var box = new CheckBox { MinWidth = 0, IsChecked = on, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            var dot = new TextBlock { Text = "●", Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
            dot.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
            sp.Children.Add(dot);
            sp.Children.Add(new TextBlock { Text = ResultCompare.StatusText(status), VerticalAlignment = VerticalAlignment.Center });
            box.Content = sp;
            // Toggling a filter only re-filters the existing result; it neither recomputes nor
            // rebuilds the columns.
            box.Click += (_, _) => ApplyFilter();
            // The box content is a StackPanel holding the dot and then the label. ShowResult
            // relies on the label being Children[1] when it writes the counts, so this order must
            // be kept.
            _filters[status] = box;
            filterBar.Children.Add(box);
        }

        _warnText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        _warnText.SetResourceReference(TextBlock.ForegroundProperty, "WarnFgBrush");
        var warnIcon = new TextBlock { Text = "\uE7BA", FontFamily = IconFont, FontSize = 14, Margin = new Thickness(0, 1, 10, 0), VerticalAlignment = VerticalAlignment.Top };
        warnIcon.SetResourceReference(TextBlock.ForegroundProperty, "WarnFgBrush");
        var warnInner = new DockPanel();
        DockPanel.SetDock(warnIcon, Dock.Left);
        warnInner.Children.Add(warnIcon);
        warnInner.Children.Add(_warnText);
        // Stays collapsed until ShowResult finds at least one warning.
        _warnBar = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 0, 0, 8),
            Visibility = Visibility.Collapsed,
            BorderThickness = new Thickness(1),
            Child = warnInner
        };
        _warnBar.SetResourceReference(Border.BackgroundProperty, "WarnBgBrush");
        _warnBar.SetResourceReference(Border.BorderBrushProperty, "WarnBgBrush");

        // Built-in sorting is replaced by Grid_Sorting. CanUserSortColumns stays true so that
        // header clicks still raise the Sorting event.
        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.Cell,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.None,
            BorderThickness = new Thickness(0),
            EnableRowVirtualization = true,
            EnableColumnVirtualization = true,
            FontFamily = CodeFont,
            FontSize = 12.5,
            CanUserReorderColumns = true,
            CanUserSortColumns = true
        };
        VirtualizingPanel.SetIsVirtualizing(_grid, true);
        // Recycling reuses row containers for other items. Every cell's text, colour and tooltip
        // is bound to the DiffRow, so a reused cell takes its look from its new row.
        VirtualizingPanel.SetVirtualizationMode(_grid, VirtualizationMode.Recycling);
        _grid.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        _grid.SetResourceReference(DataGrid.RowBackgroundProperty, "SurfaceBrush");
        _grid.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "GridAltRowBrush");
        _grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "GridLineBrush");
        _grid.SetResourceReference(DataGrid.VerticalGridLinesBrushProperty, "GridLineBrush");
        // ItemsSource is a plain List of DiffRow, and sorting must follow CompareRows, so the
        // handler sorts _view itself instead of letting the grid sort.
        _grid.Sorting += Grid_Sorting;

        var gridBorder = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(2), Child = _grid };
        gridBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        gridBorder.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");

        // --- footer ---
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = true };
        // IsCancel lets the Escape key trigger this button.
        var close = new Button { Content = "Zamknij", MinWidth = 90, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        close.Click += (_, _) => Close();
        _copy = new Button
        {
            Content = "Kopiuj jako tekst (TSV)",
            MinWidth = 170,
            Style = (Style)Application.Current.FindResource("PrimaryButton"),
            ToolTip = "Kopiuje widoczne wiersze i kolumny (zmienione komórki jako „lewa → prawa”) – do wklejenia np. w Excelu"
        };
        _copy.Click += (_, _) => CopyTsv();
        // Right-docked children are placed from the right edge in the order added: close is
        // outermost and copy sits to its left. The status text, added last, fills the remaining
        // space because LastChildFill is true.
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(_copy, Dock.Right);
        footer.Children.Add(close);
        footer.Children.Add(_copy);
        _status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        footer.Children.Add(_status);

        // The order of Children.Add matters here: the top bars dock one below another, the footer
        // docks to the bottom, and the grid border is added last so it fills the remaining area.
        var root = new DockPanel { Margin = new Thickness(14) };
        // header bars stack at the top, each on its own row (nothing hidden)
        foreach (var bar in new FrameworkElement[] { sides, toolbar, filterBar, _warnBar })
        {
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);
        }
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(gridBorder);
        Content = root;

        // The first comparison starts only after the window has loaded, so the window is shown
        // before the work begins.
        Loaded += (_, _) => Run();
    }

    /// <summary>The latest computed result (null until the analysis finishes).</summary>
    public CompareResult? Result => _result;

    /// <summary>Rows visible now (after filter and sort) – what "Copy" copies.</summary>
    public IReadOnlyList<DiffRow> VisibleRows => _view;

    // ------------------------------------------------------------------------------------- compare

    public void Run()
    {
        // The captured number identifies this run when Finish is called.
        var version = ++_version;
        // The options are read on the UI thread now. The key is copied into a new list, so the
        // background task neither touches controls nor sees later changes to _key.
        var opts = new CompareOptions
        {
            KeyColumns = [.. _key],
            IgnoreCase = _ignoreCase.IsChecked == true,
            IgnoreTrailingSpaces = _ignoreTrailing.IsChecked == true
        };
        UpdateKeyText();
        _status.Text = "Porównywanie…";
        // Copy stays disabled while a run is pending. Only a current, successful Finish enables it
        // again; after a failure it stays off.
        _copy.IsEnabled = false;
        // Only the current run's Finish clears the wait cursor.
        Cursor = System.Windows.Input.Cursors.Wait;
        // ContinueWith fires whether the task succeeded or faulted. BeginInvoke moves Finish onto
        // the UI thread, and Finish receives the task itself so it can check for a fault.
        Task.Run(() => ResultCompare.Compare(_left, _right, opts))
            .ContinueWith(t => Dispatcher.BeginInvoke(() => Finish(t, version)), TaskScheduler.Default);
    }

    /// <summary>
    /// Runs on the UI thread. The stale-version check comes first, so an older run's error or
    /// result never overwrites the outcome of a newer run.
    /// </summary>
    private void Finish(Task<CompareResult> task, int version)
    {
        if (version != _version) return; // superseded by a newer run
        Cursor = null;
        if (task.IsFaulted)
        {
            // GetBaseException unwraps the task's AggregateException to the innermost message. The
            // previous _result and grid stay as they were.
            _status.Text = "Błąd porównania: " + task.Exception!.GetBaseException().Message;
            return;
        }
        _copy.IsEnabled = true;
        _result = task.Result;
        // A new result can order its columns differently, because key columns lead r.Columns (see
        // Take(KeyCount) in ApplyFilter). An old sort index could therefore point at another
        // column, so the sort is cleared.
        _sort = null;
        ShowResult();
    }

    private void ShowResult()
    {
        // Called only after Finish has stored a result.
        var r = _result!;
        _summary.Text = string.Format(CultureInfo.CurrentCulture, "Zmienionych: {0:N0}, tylko po lewej: {1:N0}, tylko po prawej: {2:N0}, bez zmian: {3:N0}",
            r.Changed, r.OnlyLeft, r.OnlyRight, r.Unchanged);
        // Appends each status's count to its filter label, for example "(12)". This depends on the
        // label being Children[1] of the box content.
        foreach (var (status, box) in _filters)
            ((TextBlock)((StackPanel)box.Content!).Children[1]).Text = $"{ResultCompare.StatusText(status)} ({r.Count(status):N0})";

        var warn = new List<string>();
        if (r.OnlyLeftColumns.Count > 0)
            warn.Add("Kolumny tylko po lewej (pominięte): " + string.Join(", ", r.OnlyLeftColumns));
        if (r.OnlyRightColumns.Count > 0)
            warn.Add("Kolumny tylko po prawej (pominięte): " + string.Join(", ", r.OnlyRightColumns));
        if (r.Columns.Count == 0)
            warn.Add("Wyniki nie mają wspólnych kolumn – porównanie dotyczy wyłącznie liczby wierszy.");
        if (r.DuplicateKeysLeft + r.DuplicateKeysRight > 0)
            warn.Add($"Klucz nie jest unikalny (powtórzone wartości: po lewej {r.DuplicateKeysLeft:N0}, po prawej {r.DuplicateKeysRight:N0}) – " +
                     "wiersze o tym samym kluczu sparowano w kolejności wystąpienia. Np.: " + string.Join("; ", r.DuplicateExamples));
        // Lists columns whose .NET types differ between the two sides. Numeric columns are
        // excluded; the warning text states that the other mismatched columns are compared as
        // text.
        var typeMismatch = r.Columns.Where(c => c.Left.DataType != c.Right.DataType && !c.IsNumeric).Select(c => c.Caption).ToList();
        if (typeMismatch.Count > 0)
            warn.Add("Różne typy danych (porównanie tekstowe): " + string.Join(", ", typeMismatch));
        // One warning per line. When there are none, the bar collapses instead of showing an empty
        // band.
        _warnText.Text = string.Join("\n", warn);
        _warnBar.Visibility = warn.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Columns are rebuilt for every result because the column set, key markers and change
        // counts can all differ.
        BuildColumns();
    }

    // --------------------------------------------------------------------------------- key button

    private void UpdateKeyText()
    {
        // An empty key is shown as the no-key text, matching the positional comparison Run then
        // performs.
        _keyText.Text = _key.Count == 0 ? "Bez klucza – porównuj wiersze w kolejności" : string.Join(" + ", _key);
    }

    /// <summary>
    /// The menu edits a local copy, selected. _key changes only when the menu closes with a
    /// different selection, and that change then starts Run. Items with StaysOpenOnClick let the
    /// user tick several columns in one visit.
    /// </summary>
    private void OpenKeyMenu()
    {
        var menu = new ContextMenu { PlacementTarget = _keyButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, MaxHeight = 520 };
        var selected = new List<string>(_key);
        var items = new List<(MenuItem item, string name)>();

        var none = new MenuItem
        {
            Header = MenuText("Bez klucza – porównuj wiersze w kolejności"),
            IsCheckable = true,
            IsChecked = selected.Count == 0,
            StaysOpenOnClick = true
        };
        // Clearing the selection means no key, so rows are compared by position.
        none.Click += (_, _) => { selected.Clear(); RefreshMenu(); };

        var suggest = new MenuItem { Header = MenuText("Zaproponuj automatycznie") };
        suggest.Click += (_, _) =>
        {
            // Replaces the whole selection with a fresh suggestion. Reassigning the captured local
            // is safe because RefreshMenu and the Closed handler read the variable, not the old
            // list.
            selected = ResultCompare.SuggestKey(_left, _right, _match);
            RefreshMenu();
        };

        menu.Items.Add(none);
        menu.Items.Add(suggest);
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = MenuText("Kolumny klucza (można wybrać kilka):"), IsEnabled = false });

        foreach (var c in _match.Common)
        {
            var cap = c.Caption;
            var item = new MenuItem { Header = MenuText(cap), IsCheckable = true, StaysOpenOnClick = true };
            item.Click += (_, _) =>
            {
                if (item.IsChecked == true)
                {
                    // Matching ignores case, so the same caption is never added twice in another
                    // spelling.
                    if (!selected.Contains(cap, StringComparer.OrdinalIgnoreCase)) selected.Add(cap);
                }
                else
                {
                    selected.RemoveAll(x => x.Equals(cap, StringComparison.OrdinalIgnoreCase));
                }
                RefreshMenu();
            };
            items.Add((item, cap));
            menu.Items.Add(item);
        }

        // This item closes the menu on click, so its suggestion is applied and compared at once
        // through the Closed handler.
        suggest.StaysOpenOnClick = false;

        void RefreshMenu()
        {
            // Resyncs every check mark from selected after each change. The no-key item is checked
            // only when the selection is empty.
            foreach (var (item, name) in items) item.IsChecked = selected.Contains(name, StringComparer.OrdinalIgnoreCase);
            none.IsChecked = selected.Count == 0;
        }

        RefreshMenu();

        menu.Closed += (_, _) =>
        {
            // SequenceEqual is order-sensitive, but selected grows in click order. Example: _key
            // is [A, B] and the user unticks A and ticks it again, giving [B, A]. That differs, so
            // _key is rebuilt as [A, B] and Run runs once more.
            if (selected.SequenceEqual(_key, StringComparer.OrdinalIgnoreCase)) return;
            // The key is rebuilt in _match.Common order using Common's captions, so its order is
            // column order rather than click order.
            _key = _match.Common.Select(c => c.Caption).Where(c => selected.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
            Run();
        };
        menu.IsOpen = true;
    }

    /// <summary>
    /// A TextBlock header shows the text literally; a plain string header would treat an underscore
    /// in a column name as an access-key marker.
    /// </summary>
    private static TextBlock MenuText(string text) => new() { Text = text };

    // ------------------------------------------------------------------------------------ grid

    private void BuildColumns()
    {
        // Does nothing until a result exists. The grid is emptied here, and ApplyFilter at the end
        // binds it again.
        var r = _result;
        if (r == null) return;
        _grid.ItemsSource = null;
        _grid.Columns.Clear();

        _grid.Columns.Add(StatusColumn());
        // The row-number column exists only for positional comparisons.
        if (r.Positional) _grid.Columns.Add(PositionColumn());

        var onlyChanged = _onlyChangedColumns.IsChecked == true;
        // Key columns always stay visible. Example: with the option ticked, five columns with
        // ChangedCount [0, 0, 3, 0, 1] and column 0 as the key give visible indices [0, 2, 4].
        _visibleColumns = Enumerable.Range(0, r.Columns.Count)
            .Where(i => !onlyChanged || r.Columns[i].IsKey || r.Columns[i].ChangedCount > 0)
            .ToList();
        foreach (var i in _visibleColumns)
            _grid.Columns.Add(ValueColumn(r.Columns[i], i));

        // Recreated columns have no sort glyph, so the glyph is restored from _sort. If the sorted
        // column is now hidden, no glyph is shown, but ApplyFilter still sorts by it.
        if (_sort != null)
        {
            var (col, dir) = _sort.Value;
            var column = _grid.Columns.FirstOrDefault(c => Equals(c.SortMemberPath, SortPath(col)));
            if (column != null) column.SortDirection = dir;
        }

        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var r = _result;
        if (r == null) return;
        // The set of statuses whose filter box is ticked.
        var show = _filters.Where(f => f.Value.IsChecked == true).Select(f => f.Key).ToHashSet();
        IEnumerable<DiffRow> rows = r.Rows.Where(x => show.Contains(x.Status));
        if (_sort is (var col, var dir))
        {
            // Ties fall back to Order, which keeps the sort deterministic. The descending branch
            // reverses the whole comparison, tiebreak included.
            var cmp = Comparer<DiffRow>.Create((a, b) => CompareRows(a, b, col));
            rows = dir == ListSortDirection.Ascending ? rows.Order(cmp) : rows.OrderDescending(cmp);
        }
        // Materialised into a new list, so the grid and CopyTsv see exactly this snapshot.
        _view = [.. rows];
        _grid.ItemsSource = _view;
        // Counts columns left out by the changed-columns option.
        var hiddenColumns = r.Columns.Count - _visibleColumns.Count;
        // The compared-column count excludes key columns (Columns.Count - KeyCount), and the key
        // names come from the leading KeyCount entries of r.Columns.
        _status.Text = string.Format(CultureInfo.CurrentCulture,
            "Wyświetlono {0:N0} z {1:N0} wierszy · wierszy: lewa {2:N0}, prawa {3:N0} · kolumn porównanych: {4}{5} · {6} · czas: {7:0.00} s",
            _view.Count, r.Rows.Count, _left.Rows.Count, _right.Rows.Count,
            r.Columns.Count - r.KeyCount, hiddenColumns > 0 ? $" (ukryto bez zmian: {hiddenColumns})" : "",
            r.Positional ? "porównanie w kolejności wierszy" : "klucz: " + string.Join(" + ", r.Columns.Take(r.KeyCount).Select(c => c.Caption)),
            r.Elapsed.TotalSeconds);
        // The status line is trimmed with an ellipsis, so the tooltip carries the full text.
        _status.ToolTip = _status.Text;
    }

    // sort keys: -1 = status, -2 = row number, otherwise the index within _result.Columns
    private static string SortPath(int column) => column == -1 ? "Status" : column == -2 ? "Order" : "v" + column;

    /// <summary>
    /// -2 compares the larger of the two row numbers, the same number the row column shows; for
    /// example, LeftNo 3 and RightNo 5 sort as 5. -1 compares Status by enum value. Any other value
    /// compares the row's values through ResultCompare.CompareValues.
    /// </summary>
    private int CompareRows(DiffRow a, DiffRow b, int column)
    {
        var cmp = column == -2 ? Math.Max(a.LeftNo, a.RightNo).CompareTo(Math.Max(b.LeftNo, b.RightNo))
                : column == -1 ? a.Status.CompareTo(b.Status)
                : ResultCompare.CompareValues(a.Value(_result!.Columns[column]), b.Value(_result!.Columns[column]));
        return cmp != 0 ? cmp : a.Order.CompareTo(b.Order);
    }

    private void Grid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        e.Handled = true;
        var path = e.Column.SortMemberPath;
        // Reverses SortPath, for example "v12" → 12, so the two must stay in sync.
        int col = path == "Status" ? -1 : path == "Order" ? -2 : int.Parse(path[1..], CultureInfo.InvariantCulture);
        // Each header cycles through unsorted → ascending → descending → unsorted.
        var dir = e.Column.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        if (e.Column.SortDirection == ListSortDirection.Descending)
        {
            _sort = null;
            e.Column.SortDirection = null;
        }
        else
        {
            _sort = (col, dir);
            // Only one column is sorted at a time, so glyphs on the other columns are cleared.
            foreach (var c in _grid.Columns) if (c != e.Column) c.SortDirection = null;
            e.Column.SortDirection = dir;
        }
        ApplyFilter();
    }

    /// <summary>
    /// Builds the cell template: a status glyph, the status text and a duplicate-key marker. Their
    /// colour comes from style triggers on the panel.
    /// </summary>
    private DataGridTemplateColumn StatusColumn()
    {
        var icon = new FrameworkElementFactory(typeof(TextBlock));
        icon.SetValue(TextBlock.FontFamilyProperty, IconFont);
        icon.SetValue(TextBlock.FontSizeProperty, 11.0);
        icon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        icon.SetBinding(TextBlock.TextProperty, new Binding(nameof(DiffRow.Status)) { Converter = StatusGlyphConverter.Instance });

        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty, new Binding(nameof(DiffRow.Status)) { Converter = StatusTextConverter.Instance });
        label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The grid uses the code font, so the label is given the window's current UI font instead.
        label.SetValue(TextBlock.FontFamilyProperty, FontFamily);

        // flags a non-unique key: rows with the same key cannot be paired 1:1
        var dupWarn = new FrameworkElementFactory(typeof(TextBlock));
        dupWarn.SetValue(TextBlock.TextProperty, " \uE7BA");
        dupWarn.SetValue(TextBlock.FontFamilyProperty, IconFont);
        dupWarn.SetValue(TextBlock.FontSizeProperty, 11.0);
        dupWarn.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        dupWarn.SetValue(FrameworkElement.ToolTipProperty, "Klucz zduplikowany – wiersz sparowany w kolejności wystąpienia");
        dupWarn.SetResourceReference(TextBlock.ForegroundProperty, "WarnFgBrush");
        // Collapsed unless the row's DuplicateKey is true.
        dupWarn.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(DiffRow.DuplicateKey)) { Converter = new BooleanToVisibilityConverter() });

        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 6, 0));
        panel.AppendChild(icon);
        panel.AppendChild(label);
        panel.AppendChild(dupWarn);

        var style = new Style(typeof(StackPanel));
        foreach (var (status, brushKey) in new[]
        {
            (DiffStatus.Unchanged, "MutedBrush"), (DiffStatus.Changed, "WarnFgBrush"),
            (DiffStatus.OnlyLeft, "DangerBrush"), (DiffStatus.OnlyRight, "SuccessBrush")
        })
        {
            // One trigger per status sets the panel's text colour.
            var trigger = new DataTrigger { Binding = new Binding(nameof(DiffRow.Status)), Value = status };
            // TextElement.Foreground is inherited by the glyph and the label. The duplicate marker
            // sets its own brush, so it keeps the warning colour.
            trigger.Setters.Add(new Setter(System.Windows.Documents.TextElement.ForegroundProperty, new DynamicResourceExtension(brushKey)));
            style.Triggers.Add(trigger);
        }
        panel.SetValue(FrameworkElement.StyleProperty, style);

        // The SortMemberPath is what Grid_Sorting parses to identify this column.
        return new DataGridTemplateColumn
        {
            Header = "Status",
            Width = new DataGridLength(150),
            SortMemberPath = SortPath(-1),
            CanUserSort = true,
            CellTemplate = new DataTemplate { VisualTree = panel }
        };
    }

    /// <summary>
    /// Binds to the whole row because the shown number is computed by PositionConverter; the number
    /// is right-aligned.
    /// </summary>
    private static DataGridTextColumn PositionColumn()
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4, 0, 6, 0)));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        return new DataGridTextColumn
        {
            Header = "Wiersz",
            Width = new DataGridLength(70),
            SortMemberPath = SortPath(-2),
            ElementStyle = style,
            Binding = new Binding(".") { Converter = PositionConverter.Instance }
        };
    }

    /// <summary>
    /// The header shows a key icon for key columns and the changed-row count when it is non-zero.
    /// Cells bind to the whole row because a DiffRow has no property per column; CellTextConverter
    /// picks the value by index.
    /// </summary>
    private DataGridTextColumn ValueColumn(CompareColumn col, int index)
    {
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        if (col.IsKey)
        {
            var key = new TextBlock { Text = "\uE8D7", FontFamily = IconFont, FontSize = 11, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
            key.SetResourceReference(TextBlock.ForegroundProperty, "KeyIconBrush");
            header.Children.Add(key);
        }
        header.Children.Add(new TextBlock { Text = col.Caption, VerticalAlignment = VerticalAlignment.Center });
        if (col.ChangedCount > 0)
        {
            var changed = new TextBlock { Text = $" ({col.ChangedCount:N0})", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.Normal };
            changed.SetResourceReference(TextBlock.ForegroundProperty, "WarnFgBrush");
            header.Children.Add(changed);
        }
        header.ToolTip = col.ChangedCount > 0 ? $"{col.Caption}: różnice w {col.ChangedCount:N0} wierszach" : col.Caption;

        // The "v" + index path is used only by Grid_Sorting and BuildColumns to identify the
        // column; the binding never reads that path.
        var column = new DataGridTextColumn
        {
            Header = header,
            SortMemberPath = SortPath(index),
            MaxWidth = 600,
            MinWidth = 50,
            Binding = new Binding(".") { Converter = new CellTextConverter(col, index), Mode = BindingMode.OneWay }
        };

        var cellStyle = new Style(typeof(TextBlock));
        // Numeric columns are right-aligned.
        if (col.IsNumeric) cellStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        cellStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4, 0, 6, 0)));
        cellStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        cellStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        column.ElementStyle = cellStyle;

        // per-cell: row status colours, change highlight with tooltip (non-key columns) and selection
        var cell = new Style(typeof(DataGridCell), _grid.TryFindResource(typeof(DataGridCell)) as Style);
        var onlyLeftRow = new DataTrigger { Binding = new Binding(nameof(DiffRow.Status)), Value = DiffStatus.OnlyLeft };
        onlyLeftRow.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("DangerBrush")));
        var onlyRightRow = new DataTrigger { Binding = new Binding(nameof(DiffRow.Status)), Value = DiffStatus.OnlyRight };
        onlyRightRow.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("SuccessBrush")));
        var unchangedRow = new DataTrigger { Binding = new Binding(nameof(DiffRow.Status)), Value = DiffStatus.Unchanged };
        unchangedRow.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("SecondaryTextBrush")));
        // When several triggers match, the one added later wins. The status colours come first,
        // the change highlight overrides them, and the selection trigger, added last, overrides
        // everything.
        cell.Triggers.Add(unchangedRow);
        cell.Triggers.Add(onlyLeftRow);
        cell.Triggers.Add(onlyRightRow);
        // Change highlighting applies only to non-key columns. In a keyed comparison, key cells
        // are shown bold instead.
        if (!col.IsKey)
        {
            var changedCell = new DataTrigger
            {
                Binding = new Binding(".") { Converter = new ChangedConverter(index) },
                Value = true
            };
            changedCell.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("WarnBgBrush")));
            changedCell.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("WarnBgBrush")));
            changedCell.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("WarnFgBrush")));
            changedCell.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            changedCell.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding(".") { Converter = new ChangeTipConverter(col) }));
            cell.Triggers.Add(changedCell);
        }
        else if (!_result!.Positional)
        {
            cell.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        }
        var selected = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("SelectedCellBrush")));
        selected.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("SelectedCellBrush")));
        // Selected cells always use white text, whatever the row status or change state.
        selected.Setters.Add(new Setter(Control.ForegroundProperty, System.Windows.Media.Brushes.White));
        cell.Triggers.Add(selected);
        column.CellStyle = cell;

        return column;
    }

    // --------------------------------------------------------------------------------- export

    private void CopyTsv()
    {
        var r = _result;
        if (r == null) return;
        // Uses the same _view and visible-column list as the grid, so the copy matches what is
        // shown, including filter and sort.
        string text = ResultCompare.ToTsv(_view, r.Columns, _visibleColumns, r.Positional);
        try
        {
            // Clipboard errors are reported in a message box instead of escaping the click
            // handler.
            Clipboard.SetText(text);
            _status.Text = $"Skopiowano {_view.Count:N0} wierszy do schowka.";
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ------------------------------------------------------------------------------------- misc

    private static Border SideCard(string side, string title, DataTable table, string accentBrush)
    {
        // Narrow coloured stripe on the card's left edge, in the side's accent colour.
        var stripe = new Border { Width = 3, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 10, 0) };
        stripe.SetResourceReference(Border.BackgroundProperty, accentBrush);

        var left = new StackPanel();
        left.Children.Add(new TextBlock { Text = side, Style = (Style)Application.Current.FindResource("SectionTitle") });
        left.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = title, Margin = new Thickness(0, 1, 0, 0) });
        // Columns whose name starts with "__" are left out of the column count shown.
        int columns = table.Columns.Cast<DataColumn>().Count(c => !c.ColumnName.StartsWith("__", StringComparison.Ordinal));
        var stats = new TextBlock { Text = $"{table.Rows.Count:N0} wierszy · {columns} kolumn", FontSize = 12 };
        stats.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        left.Children.Add(stats);

        var inner = new DockPanel();
        DockPanel.SetDock(stripe, Dock.Left);
        inner.Children.Add(stripe);
        inner.Children.Add(left);

        var card = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8), Child = inner };
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        return card;
    }

    /// <summary>
    /// Option check box with its tooltip; each caller attaches its own Click handler.
    /// </summary>
    private static CheckBox Check(string text, bool on, string tip) => new()
    {
        Content = new TextBlock { Text = text },
        IsChecked = on,
        MinWidth = 0,
        ToolTip = tip,
        Margin = new Thickness(12, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Muted caption placed before a toolbar group.
    /// </summary>
    private static TextBlock Label(string text)
    {
        var t = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        return t;
    }

    /// <summary>
    /// Vertical separator styled by the application's VSep resource.
    /// </summary>
    private static Border Sep() => new() { Style = (Style)Application.Current.FindResource("VSep") };

    // ------------------------------------------------------------------------------ converters

    private sealed class CellTextConverter(CompareColumn col, int index) : IValueConverter
    {
        /// <summary>
        /// One instance per column, holding the column and its index. Any value other than a
        /// DiffRow gives empty text.
        /// </summary>
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
            => value is DiffRow row ? ResultCompare.CellText(row, col, index, MaxCellText) : "";

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
            => throw new System.NotSupportedException();
    }

    private sealed class ChangedConverter(int index) : IValueConverter
    {
        /// <summary>
        /// Yields true only for a DiffRow that reports a change at this index. This feeds the
        /// changed-cell trigger.
        /// </summary>
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
            => value is DiffRow row && row.IsChanged(index);

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
            => throw new System.NotSupportedException();
    }

    private sealed class ChangeTipConverter(CompareColumn col) : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // Returning null leaves the cell without a tooltip.
            if (value is not DiffRow row) return null;
            var l = Shown(row.LeftValue(col));
            var r = Shown(row.RightValue(col));
            // Each side is cut to 2000 characters with an ellipsis, so the tooltip stays
            // manageable.
            if (l.Length > 2000) l = l[..2000] + "…";
            if (r.Length > 2000) r = r[..2000] + "…";
            return new TextBlock
            {
                Text = $"{col.Caption}\nLewa:  {l}\nPrawa: {r}",
                MaxWidth = 700,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = CodeFont
            };
        }

        /// <summary>
        /// Byte arrays are shown as hex with a 0x prefix; other values go through
        /// ResultCompare.Format.
        /// </summary>
        private static string Shown(object v) => v is byte[] b ? "0x" + System.Convert.ToHexString(b) : ResultCompare.Format(v);

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
            => throw new System.NotSupportedException();
    }

    private sealed class PositionConverter : IValueConverter
    {
        /// <summary>
        /// Shared instance because the converter holds no state.
        /// </summary>
        public static readonly PositionConverter Instance = new();
        /// <summary>
        /// Shows the same maximum of the two row numbers that CompareRows uses when sorting by row
        /// number.
        /// </summary>
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
            => value is DiffRow row ? Math.Max(row.LeftNo, row.RightNo).ToString(CultureInfo.CurrentCulture) : "";

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
            => throw new System.NotSupportedException();
    }

    private sealed class StatusTextConverter : IValueConverter
    {
        public static readonly StatusTextConverter Instance = new();
        /// <summary>
        /// A non-status value gives empty text.
        /// </summary>
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
            => value is DiffStatus s ? ResultCompare.StatusText(s) : "";

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
            => throw new System.NotSupportedException();
    }

    private sealed class StatusGlyphConverter : IValueConverter
    {
        public static readonly StatusGlyphConverter Instance = new();

        /// <summary>
        /// Any value that is not a DiffStatus gets the same glyph as Unchanged.
        /// </summary>
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture) => value is DiffStatus s
            ? s switch
            {
                DiffStatus.Changed => "\uE70F",   // edit
                DiffStatus.OnlyLeft => "\uE738",  // remove
                DiffStatus.OnlyRight => "\uE710", // add
                _ => "\uE73E"                     // checkmark
            }
            : "\uE73E";

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
            => throw new System.NotSupportedException();
    }
}
