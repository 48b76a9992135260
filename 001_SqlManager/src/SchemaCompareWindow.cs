/*
 * Builds a WPF window that compares the structure of two SQL Server databases, a source used as
 * the pattern and a target to be changed, and shows how they differ. Picking a connection profile
 * on either side loads that server's database list in the background. Compare loads both schema
 * snapshots in parallel, compares them off the UI thread and fills an observable collection that
 * the grid shows through a filtered ListCollectionView. The last pair of snapshots is kept, so
 * changing an option re-runs only the comparison, while the type checkboxes and the name filter
 * only refilter the view. The sync script and the text report are both built from the rows that
 * are currently visible, and the script is handed to a callback rather than run here.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>
/// Porównuje strukturę dwóch baz SQL Server i pokazuje różnice. Opcjonalnie generuje
/// skrypt synchronizacji bazy docelowej.
/// Tylko odczyt – skrypt jest jedynie generowany, nic nie wykonuje się na nie.
/// </summary>
public sealed class SchemaCompareWindow : Window
{
    public SchemaCompareWindow(DependencyObject owner, IReadOnlyList<ConnectionProfile> profiles,
        Func<ConnectionProfile, string?> passwordFor, Action<string, string> openScript,
        ConnectionProfile? defaultProfile, string? defaultDatabase)
    {
        // _profiles has to be assigned before CreateSide runs, because the profile combo boxes
        // built there use it as their ItemsSource.
        _profiles = profiles;
        _passwordFor = passwordFor;
        _openScript = openScript;
        SqlensHost.SetOwner(this, owner);
        Title = "Porównanie struktury baz";
        Icon = SqlensHost.IconFor(owner);
        Width = 1300;
        Height = 800;
        MinWidth = 900;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        // Five rows, top to bottom: the two side cards, the options and Compare bar, the filter
        // and report bar, the list and detail split (the only row that stretches), and the status
        // line.
        var grid = new Grid { Margin = new Thickness(14, 12, 14, 0) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // źródło/cel
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // opcje + przyciski
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // filtr + akcje raportu
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // komunikat

        // Źródło / cel.
        var sides = new Grid();
        sides.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        sides.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        sides.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Each side keeps its combo boxes and info line in a Side object, and its visual card is
        // returned through the out parameter so the card can be placed in the layout.
        _source = CreateSide("ŹRÓDŁO (WZORZEC)", out var sourceCard);
        _target = CreateSide("CEL (DO ZMIANY)", out var targetCard);
        sides.Children.Add(sourceCard);
        var swap = new Button
        {
            Content = IconText("\uE8AB", null),
            ToolTip = "Zamień strony",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
            Style = (Style)FindResource("ToolButton")
        };
        // Swapping clears any existing result. The user has to run Compare again.
        swap.Click += (_, _) => SwapSides();
        Grid.SetColumn(swap, 1);
        sides.Children.Add(swap);
        Grid.SetColumn(targetCard, 2);
        sides.Children.Add(targetCard);
        grid.Children.Add(sides);

        // Opcje + przyciski akcji.
        var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var typesLabel = new TextBlock { Text = "Obiekty:", Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        typesLabel.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        actions.Children.Add(typesLabel);

        // There are five checkboxes. Each maps one object type to a checkbox in _typeFilters.
        // Toggling a box only refilters the existing rows and does not query the servers.
        // Table-valued functions have no box of their own; Matches folds them into the "Funkcje"
        // box.
        foreach (var (type, label) in new[]
        {
            (SchemaObjectType.Table, "Tabele"), (SchemaObjectType.View, "Widoki"),
            (SchemaObjectType.Procedure, "Procedury"), (SchemaObjectType.ScalarFunction, "Funkcje"),
            (SchemaObjectType.Trigger, "Wyzwalacze")
        })
        {
            var cb = new CheckBox { Content = label, IsChecked = true, MinWidth = 0, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
            cb.Click += (_, _) => RefreshView();
            _typeFilters[type] = cb;
            actions.Children.Add(cb);
        }
        actions.Children.Add(new Border { Style = (Style)FindResource("VSep") });
        _chkOrder = new CheckBox { Content = "Uwzględnij kolejność kolumn", MinWidth = 0, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        _chkWhitespace = new CheckBox { Content = "Ignoruj białe znaki i wielkość liter", MinWidth = 0, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        // These two options change how objects are compared, not which rows are shown. So they
        // re-run the comparison on the stored snapshots, and the view is not just refiltered.
        _chkOrder.Click += (_, _) => Recompare();
        _chkWhitespace.Click += (_, _) => Recompare();
        actions.Children.Add(_chkOrder);
        actions.Children.Add(_chkWhitespace);

        var actionsBar = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = true };
        // IsDefault makes Enter start a comparison. SetBusy disables the button while a comparison
        // runs.
        _compare = new Button { Content = IconText("\uE72C", "Porównaj"), IsDefault = true, MinWidth = 120, Margin = new Thickness(8, 0, 0, 0), Style = (Style)FindResource("PrimaryButton") };
        _compare.Click += (_, _) => CompareAsync();
        _cancel = new Button { Content = IconText("\uE711", "Przerwij"), IsEnabled = false, Margin = new Thickness(4, 0, 0, 0), Style = (Style)FindResource("ToolButton") };
        // Cancels whichever comparison currently owns _cts. The button is enabled only while
        // SetBusy(true) is in effect.
        _cancel.Click += (_, _) => _cts?.Cancel();
        // In a DockPanel, right-docked children are placed in the order they are added. _cancel
        // ends up at the far right with _compare to its left, and the options WrapPanel, added
        // last, fills the space that is left.
        DockPanel.SetDock(_cancel, Dock.Right);
        DockPanel.SetDock(_compare, Dock.Right);
        actionsBar.Children.Add(_cancel);
        actionsBar.Children.Add(_compare);
        // The options panel's own top margin is dropped because the surrounding bar already
        // provides that spacing.
        actions.Margin = new Thickness(0);
        actionsBar.Children.Add(actions);
        Grid.SetRow(actionsBar, 1);
        grid.Children.Add(actionsBar);

        // Filtr nazwy + akcje raportu.
        var filterBar = new DockPanel { Margin = new Thickness(0, 10, 0, 8), LastChildFill = true };
        // Starts disabled. SetBusy and UpdateSummary enable it only when a comparison result with
        // at least one item exists.
        _script = new Button { Content = IconText("\uE943", "Generuj skrypt synchronizacji"), IsEnabled = false, Margin = new Thickness(4, 0, 0, 0), Style = (Style)FindResource("PrimaryButton"), ToolTip = "Skrypt T-SQL upodabniający bazę docelową do źródłowej (zaznaczone i widoczne pozycje). Otwiera się w nowej karcie – nie jest wykonywany." };
        _script.Click += (_, _) => GenerateScript();
        _copy = new Button { Content = IconText("\uE8C8", "Kopiuj raport"), IsEnabled = false, Margin = new Thickness(4, 0, 0, 0), Style = (Style)FindResource("ToolButton") };
        _copy.Click += (_, _) => CopyReport();
        DockPanel.SetDock(_script, Dock.Right);
        DockPanel.SetDock(_copy, Dock.Right);
        filterBar.Children.Add(_script);
        filterBar.Children.Add(_copy);
        var filterBox = new Grid { Width = 240, Margin = new Thickness(12, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
        _filter = new TextBox { VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Filtr nazwy obiektu (schemat.nazwa)" };
        var filterHint = new TextBlock { Text = "Filtruj obiekty…", Margin = new Thickness(12, 0, 0, 0), Style = (Style)FindResource("Placeholder") };
        // The hint text sits over the empty TextBox in the same grid cell and is hidden as soon as
        // anything is typed. Each keystroke refilters the list and recounts the summary.
        _filter.TextChanged += (_, _) => { filterHint.Visibility = _filter.Text.Length == 0 ? Visibility.Visible : Visibility.Hidden; RefreshView(); };
        filterBox.Children.Add(_filter);
        filterBox.Children.Add(filterHint);
        DockPanel.SetDock(filterBox, Dock.Right);
        filterBar.Children.Add(filterBox);
        _summary = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        _summary.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        filterBar.Children.Add(_summary);
        Grid.SetRow(filterBar, 2);
        grid.Children.Add(filterBar);

        // Lista + podgląd różnic.
        var split = new Grid();
        // The list and detail panes start in an 11:10 width ratio with a 6-pixel splitter between
        // them. The minimum widths stop either pane from being dragged out of sight.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(11, GridUnitType.Star), MinWidth = 300 });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10, GridUnitType.Star), MinWidth = 260 });

        // Every row of _items passes through Matches. Refresh() has to be called after any filter
        // input changes, because the view does not watch the checkboxes or the text box.
        _view = new ListCollectionView(_items) { Filter = o => Matches((SchemaDiffItem)o) };
        _headerCheck = new CheckBox { ToolTip = "Zaznacz / odznacz wszystkie widoczne", IsThreeState = false, Margin = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 0 };
        // Enumerating _view yields only the rows that pass the filter, so the header checkbox sets
        // Include only on visible rows and leaves hidden rows untouched.
        _headerCheck.Click += (_, _) => { var v = _headerCheck.IsChecked == true; foreach (SchemaDiffItem i in _view) i.Include = v; };
        _grid = CreateGrid();
        var listBorder = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = _grid, ClipToBounds = true };
        listBorder.SetResourceReference(BorderBrushProperty, "BorderSoftBrush");
        listBorder.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        split.Children.Add(listBorder);

        var splitter = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch, Background = System.Windows.Media.Brushes.Transparent };
        Grid.SetColumn(splitter, 1);
        split.Children.Add(splitter);

        var detailPanel = new DockPanel();
        _detailTitle = new TextBlock { Margin = new Thickness(10, 7, 10, 7), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, Text = "Szczegóły" };
        var legend = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        // The legend uses the same brushes as the detail-line backgrounds. Removed lines are the
        // ones present only in the target, and Added lines are the ones present only in the
        // source.
        legend.Children.Add(LegendItem(DiffKind.Removed, "tylko w celu"));
        legend.Children.Add(LegendItem(DiffKind.Added, "tylko w źródle"));
        var header = new DockPanel();
        DockPanel.SetDock(legend, Dock.Right);
        header.Children.Add(legend);
        header.Children.Add(_detailTitle);
        var headerBorder = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Child = header };
        headerBorder.SetResourceReference(BorderBrushProperty, "BorderSoftBrush");
        headerBorder.SetResourceReference(BackgroundProperty, "PanelBrush");
        DockPanel.SetDock(headerBorder, Dock.Top);
        detailPanel.Children.Add(headerBorder);
        var detailHost = new Grid();
        _detail = CreateDetailList();
        // The placeholder and the detail list share one grid cell, and ShowDetail switches which
        // of the two can be seen.
        _detailPlaceholder = new TextBlock { Text = "Wybierz obiekt z listy, aby zobaczyć różnice.", Margin = new Thickness(16), TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _detailPlaceholder.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        detailHost.Children.Add(_detail);
        detailHost.Children.Add(_detailPlaceholder);
        detailPanel.Children.Add(detailHost);
        var detailBorder = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = detailPanel, ClipToBounds = true };
        detailBorder.SetResourceReference(BorderBrushProperty, "BorderSoftBrush");
        detailBorder.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        Grid.SetColumn(detailBorder, 2);
        split.Children.Add(detailBorder);

        Grid.SetRow(split, 3);
        grid.Children.Add(split);

        // Stopka: komunikat.
        _status = new TextBlock { Margin = new Thickness(0, 6, 0, 8), TextTrimming = TextTrimming.CharacterEllipsis, Text = "Wybierz bazę źródłową (wzorzec) i docelową, a następnie kliknij „Porównaj”." };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        Grid.SetRow(_status, 4);
        grid.Children.Add(_status);

        Content = grid;

        // The default profile is first matched by reference. If that fails, it is matched by Name
        // plus Server, so a separate instance describing the same connection still selects the
        // matching list entry.
        var def = defaultProfile is null ? null
                  : profiles.FirstOrDefault(p => ReferenceEquals(p, defaultProfile))
                    ?? profiles.FirstOrDefault(p => p.Name == defaultProfile.Name && p.Server == defaultProfile.Server);
        // The database text is filled in before any profile is selected. LoadDatabasesAsync reads
        // this text as the name it should select once the list arrives.
        _source.Database.Text = defaultDatabase ?? "";
        _target.Database.Text = defaultDatabase ?? "";
        // The selection is applied once the window has loaded. Each assignment raises
        // SelectionChanged, which starts the database-list load for that side.
        Loaded += (_, _) =>
        {
            if (def is not null)
            {
                _source.Profile.SelectedItem = def;
                _target.Profile.SelectedItem = def;
            }
        };
        // ThemeManager.Changed is a static event, so it would keep this window referenced. Closing
        // the window unsubscribes it and also cancels any comparison still running.
        ThemeManager.Changed += OnThemeChanged;
        Closed += (_, _) => { ThemeManager.Changed -= OnThemeChanged; _cts?.Cancel(); };
    }

    private readonly IReadOnlyList<ConnectionProfile> _profiles;
    private readonly Func<ConnectionProfile, string?> _passwordFor;
    private readonly Action<string, string> _openScript;
    /// <summary>
    /// Passwords already entered, cached per profile for the life of the window. An entry is
    /// removed when a connection for that profile fails, so the next attempt asks again.
    /// </summary>
    private readonly Dictionary<ConnectionProfile, string> _passwords = new();
    private readonly Side _source;
    private readonly Side _target;
    private readonly CheckBox _chkOrder;
    private readonly CheckBox _chkWhitespace;
    private readonly TextBox _filter;
    private readonly Button _compare;
    private readonly Button _cancel;
    private readonly Button _script;
    private readonly Button _copy;
    private readonly TextBlock _summary;
    private readonly TextBlock _status;
    private readonly TextBlock _detailTitle;
    private readonly TextBlock _detailPlaceholder;
    private readonly CheckBox _headerCheck;
    private readonly DataGrid _grid;
    private readonly ListBox _detail;
    private readonly ObservableCollection<SchemaDiffItem> _items = new();
    private readonly ListCollectionView _view;
    private readonly Dictionary<SchemaObjectType, CheckBox> _typeFilters = new();
    /// <summary>
    /// Snapshots from the last successful comparison. Null means there is no current result, and
    /// the script, report and Recompare paths then do nothing.
    /// </summary>
    private SchemaSnapshot? _src, _tgt;
    /// <summary>
    /// The count of identical objects from the last result. It is used only in the summary text,
    /// because identical objects produce no rows.
    /// </summary>
    private int _identical;
    /// <summary>
    /// Source for the comparison that is running, or null when idle. It is shared by the Cancel
    /// button, the Closed handler and any newer comparison that supersedes this one.
    /// </summary>
    private CancellationTokenSource? _cts;
    private static readonly FontFamily CodeFont = new("Cascadia Mono, Consolas");

    /// <summary>
    /// Holds the controls of one side (source or target) together with that side's database-list
    /// load counter.
    /// </summary>
    private sealed class Side
    {
        public required ComboBox Profile { get; init; }
        public required ComboBox Database { get; init; }
        public required TextBlock Info { get; init; }
        /// <summary>
        /// Incremented on every database-list load. A load whose captured number no longer matches
        /// has been superseded, and its result or error is dropped.
        /// </summary>
        public int LoadVersion;
    }

    /// <summary>
    /// Lays out the heading on row 0 across all four columns, then the connection and database
    /// pickers on row 1, then the info line on row 2. It wires the profile selection to reload the
    /// database list.
    /// </summary>
    private Side CreateSide(string title, out Border card)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var heading = new TextBlock { Text = title, Style = (Style)FindResource("SectionTitle"), Margin = new Thickness(0, 0, 0, 6) };
        Grid.SetColumnSpan(heading, 4);
        g.Children.Add(heading);

        var connLabel = new TextBlock { Text = "Połączenie", Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        var profile = new ComboBox { ItemsSource = _profiles, DisplayMemberPath = nameof(ConnectionProfile.DisplayName), MinWidth = 140 };
        var dbLabel = new TextBlock { Text = "Baza", Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        var database = new ComboBox { IsEditable = true, MinWidth = 140, IsTextSearchEnabled = true };
        var info = new TextBlock { Margin = new Thickness(0, 6, 0, 0), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        info.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        Grid.SetRow(connLabel, 1); Grid.SetRow(profile, 1); Grid.SetColumn(profile, 1);
        Grid.SetRow(dbLabel, 1); Grid.SetColumn(dbLabel, 2); Grid.SetRow(database, 1); Grid.SetColumn(database, 3);
        Grid.SetRow(info, 2); Grid.SetColumnSpan(info, 4);
        g.Children.Add(connLabel); g.Children.Add(profile); g.Children.Add(dbLabel); g.Children.Add(database); g.Children.Add(info);

        var side = new Side { Profile = profile, Database = database, Info = info };
        // The lambda captures the Side object created just above, so each card reloads only its
        // own database list.
        profile.SelectionChanged += (_, _) => LoadDatabasesAsync(side);
        card = new Border { Child = g, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10, 12, 10) };
        card.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        card.SetResourceReference(BorderBrushProperty, "BorderSoftBrush");
        return side;
    }

    /// <summary>
    /// Builds button content from an icon-font glyph and optional text. The glyph gets a 6-pixel
    /// right margin only when text follows it.
    /// </summary>
    private UIElement IconText(string glyph, string? text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock { Text = glyph, Style = (Style)FindResource("Icon"), Margin = new Thickness(0, 0, text is null ? 0 : 6, 0) });
        if (text is not null)
            panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// A small colour square plus a caption. The square uses DiffConverter.Background, so the
    /// legend always matches the detail-line colours.
    /// </summary>
    private static UIElement LegendItem(DiffKind kind, string text)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0) };
        sp.Children.Add(new Border
        {
            Width = 12, Height = 12, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 5, 0),
            Background = DiffConverter.Background(kind)
        });
        var l = new TextBlock { Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        l.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        sp.Children.Add(l);
        return sp;
    }

    // ---------------------------------------------------------------------
    // Lista obiektów (z włączaniem do skryptu)
    // ---------------------------------------------------------------------

    private DataGrid CreateGrid()
    {
        // A read-only grid with single-row selection. Include is changed only through the checkbox
        // column, the header checkbox and the Space key.
        var grid = new DataGrid
        {
            ItemsSource = _view,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserResizeRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            BorderThickness = new Thickness(0),
            RowHeight = 28
        };
        // Recycling virtualization keeps large difference lists cheap by reusing row containers as
        // the user scrolls.
        VirtualizingPanel.SetIsVirtualizing(grid, true);
        VirtualizingPanel.SetVirtualizationMode(grid, VirtualizationMode.Recycling);
        grid.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        grid.SetResourceReference(DataGrid.RowBackgroundProperty, "SurfaceBrush");
        grid.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "GridAltRowBrush");
        grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "GridLineBrush");
        grid.SetResourceReference(DataGrid.VerticalGridLinesBrushProperty, "GridLineBrush");

        // Kolumna wyboru z polem wyboru w nagłówku zamiast tekstu.
        // Szerokość wystarcza na samo pole wyboru.
        var includeCell = new FrameworkElementFactory(typeof(CheckBox));
        // The binding is TwoWay with PropertyChanged, so a click writes Include straight to the
        // item. GenerateScript later reads that flag.
        includeCell.SetBinding(CheckBox.IsCheckedProperty, new Binding(nameof(SchemaDiffItem.Include))
        {
            Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        includeCell.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        includeCell.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        includeCell.SetValue(MinWidthProperty, 0.0);
        includeCell.SetValue(MarginProperty, new Thickness(8, 0, 0, 0));
        includeCell.SetValue(ToolTipProperty, "Uwzględnij w skrypcie");
        // The header is the shared _headerCheck instance instead of text. The fixed width of 48
        // only needs to fit the checkbox.
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = _headerCheck,
            CellTemplate = new DataTemplate { VisualTree = includeCell },
            Width = 48,
            CanUserSort = false,
            CanUserResize = false
        });

        var statusCell = new FrameworkElementFactory(typeof(TextBlock));
        var statusStyle = new Style(typeof(TextBlock));
        statusStyle.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        statusStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        statusStyle.Setters.Add(new Setter(MarginProperty, new Thickness(6, 0, 6, 0)));
        // Colours the status text by status value. Rows only in the source are shown green, rows
        // only in the target red, and changed rows in the warning colour. Any other status keeps
        // the default foreground.
        foreach (var (status, key) in new[]
        {
            (SchemaDiffStatus.OnlyInSource, "SuccessBrush"),
            (SchemaDiffStatus.OnlyInTarget, "DangerBrush"),
            (SchemaDiffStatus.Different, "WarnFgBrush")
        })
        {
            var trigger = new DataTrigger { Binding = new Binding(nameof(SchemaDiffItem.Status)), Value = status };
            trigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(key)));
            statusStyle.Triggers.Add(trigger);
        }
        statusCell.SetBinding(TextBlock.TextProperty, new Binding(nameof(SchemaDiffItem.StatusText)));
        statusCell.SetValue(StyleProperty, statusStyle);
        // Sorting uses the Status enum value rather than the displayed text, so the sort order
        // follows the enum declaration and not the Polish wording.
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Status",
            CellTemplate = new DataTemplate { VisualTree = statusCell },
            Width = 120,
            SortMemberPath = nameof(SchemaDiffItem.Status),
            CanUserSort = true
        });
        var cellStyle = new Style(typeof(TextBlock));
        cellStyle.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        cellStyle.Setters.Add(new Setter(MarginProperty, new Thickness(6, 0, 6, 0)));
        cellStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        // Sorting uses the Type enum value, not the displayed TypeText.
        grid.Columns.Add(new DataGridTextColumn { Header = "Typ", Binding = new Binding(nameof(SchemaDiffItem.TypeText)), Width = 130, ElementStyle = cellStyle, SortMemberPath = nameof(SchemaDiffItem.Type) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Obiekt", Binding = new Binding(nameof(SchemaDiffItem.DisplayName)), ElementStyle = cellStyle, Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Szczegóły", Binding = new Binding(nameof(SchemaDiffItem.Summary)), ElementStyle = cellStyle, Width = new DataGridLength(3, DataGridLengthUnitType.Star) });
        // Any selection change, including clearing the selection when _items is emptied, rebuilds
        // the detail pane.
        grid.SelectionChanged += (_, _) => ShowDetail();
        grid.PreviewKeyDown += (_, e) =>
        {
            // Spacja przełącza włączenie do skryptu.
            if (e.Key == Key.Space && grid.SelectedItem is SchemaDiffItem item)
            {
                // Toggling the flag updates the row's checkbox through its binding. Marking the
                // key handled keeps the DataGrid from processing Space itself.
                item.Include = !item.Include;
                e.Handled = true;
            }
        };
        return grid;
    }

    /// <summary>
    /// Each DiffLine becomes a four-column row: a target line number (44 px), a source line number
    /// (44 px), a marker (18 px), and an auto-width text column that can scroll horizontally.
    /// Colours and weight come from DiffConverter according to the line's Kind.
    /// </summary>
    private ListBox CreateDetailList()
    {
        var grid = new FrameworkElementFactory(typeof(Grid));
        // A Binding with no path binds to the whole DiffLine, so the converter receives the line
        // and picks the background from its Kind.
        grid.SetBinding(BackgroundProperty, new Binding
        {
            Converter = DiffConverter.Instance,
            ConverterParameter = "bg"
        });
        foreach (var w in new[] { 44.0, 44, 18 })
        {
            var col = new FrameworkElementFactory(typeof(ColumnDefinition));
            col.SetValue(ColumnDefinition.WidthProperty, new GridLength(w));
            grid.AppendChild(col);
        }
        var auto = new FrameworkElementFactory(typeof(ColumnDefinition));
        auto.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
        grid.AppendChild(auto);

        // Target numbers come first and source numbers second, matching the legend where Removed
        // means "only in the target".
        grid.AppendChild(DetailCell("TargetNoText", 0, muted: true, align: TextAlignment.Right));
        grid.AppendChild(DetailCell("SourceNoText", 1, muted: true, align: TextAlignment.Right));
        grid.AppendChild(DetailCell("Marker", 2, muted: false, align: TextAlignment.Center, converter: "fg"));
        var text = DetailCell("Text", 3, muted: false, align: TextAlignment.Left);
        // Header lines are shown semibold and muted, and all other lines use the normal text
        // brush.
        text.SetBinding(TextBlock.FontWeightProperty, new Binding
        {
            Converter = DiffConverter.Instance,
            ConverterParameter = "weight"
        });
        text.SetBinding(TextBlock.ForegroundProperty, new Binding
        {
            Converter = DiffConverter.Instance,
            ConverterParameter = "textfg"
        });
        grid.AppendChild(text);

        // The item container is replaced with a bare Border, which removes the default padding,
        // minimum height and hover chrome. That lets the coloured diff rows sit flush against each
        // other. The only highlight left is the selection.
        var container = new Style(typeof(ListBoxItem));
        container.Setters.Add(new Setter(PaddingProperty, new Thickness(0)));
        container.Setters.Add(new Setter(MarginProperty, new Thickness(0)));
        container.Setters.Add(new Setter(MinHeightProperty, 0.0));
        container.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        container.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0)));
        var itemBorder = new FrameworkElementFactory(typeof(Border), "Bd");
        itemBorder.SetValue(BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        itemBorder.AppendChild(presenter);
        var template = new ControlTemplate(typeof(ListBoxItem)) { VisualTree = itemBorder };
        // Selected lines get AccentSoftBrush on the Border named "Bd". The diff colour of the
        // row's inner grid still draws on top of it.
        var selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AccentSoftBrush"), "Bd"));
        template.Triggers.Add(selected);
        container.Setters.Add(new Setter(TemplateProperty, template));

        // Extended selection lets the user select a range of lines and copy them with the Copy
        // command.
        var list = new ListBox
        {
            ItemTemplate = new DataTemplate { VisualTree = grid },
            ItemContainerStyle = container,
            FontFamily = CodeFont,
            FontSize = 12.5,
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            SelectionMode = SelectionMode.Extended,
            Padding = new Thickness(0, 2, 0, 2)
        };
        VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        list.SetResourceReference(ForegroundProperty, "TextBrush");
        // Handles Ctrl+C on the list, replacing the default copy.
        list.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, (_, _) =>
        {
            // SelectedItems comes in click order, so the lines are re-sorted by their position in
            // the list. Each line is prefixed with its marker, or a space when there is none. For
            // example, marker "+" and text "id int" become "+ id int".
            var lines = list.SelectedItems.Cast<DiffLine>().OrderBy(l => list.Items.IndexOf(l))
                .Select(l => (l.Marker.Length > 0 ? l.Marker : " ") + " " + l.Text);
            // Errors from the clipboard are swallowed, so a failed copy does nothing.
            try { Clipboard.SetText(string.Join(Environment.NewLine, lines)); }
            catch { }
        }));
        return list;
    }

    /// <summary>
    /// Creates one TextBlock bound to a DiffLine property and placed in the given grid column.
    /// </summary>
    internal static FrameworkElementFactory DetailCell(string path, int col, bool muted, TextAlignment align, string? converter = null)
    {
        var tb = new FrameworkElementFactory(typeof(TextBlock));
        tb.SetBinding(TextBlock.TextProperty, new Binding(path));
        tb.SetValue(Grid.ColumnProperty, col);
        tb.SetValue(TextBlock.TextAlignmentProperty, align);
        tb.SetValue(TextBlock.PaddingProperty, new Thickness(4, 0, 4, 0));
        // A muted cell uses the SubtleBrush resource. If a converter key is also given, the
        // converter binding set next replaces that Foreground.
        if (muted)
            tb.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        if (converter is not null)
            tb.SetBinding(TextBlock.ForegroundProperty, new Binding { Converter = DiffConverter.Instance, ConverterParameter = converter });
        return tb;
    }

    /// <summary>
    /// Maps a DiffLine to a background, foreground or font weight, chosen by the ConverterParameter
    /// key. It is used one way only.
    /// </summary>
    private sealed class DiffConverter : System.Windows.Data.IValueConverter
    {
        public static readonly DiffConverter Instance = new();

        /// <summary>
        /// These are semi-transparent tints, with alpha around 48–58 out of 255, so the text drawn
        /// over them stays readable in both light and dark themes.
        /// </summary>
        private static readonly System.Windows.Media.Brush AddedBg = Frozen(System.Windows.Media.Color.FromArgb(56, 34, 197, 94));
        private static readonly System.Windows.Media.Brush RemovedBg = Frozen(System.Windows.Media.Color.FromArgb(58, 239, 68, 68));
        private static readonly System.Windows.Media.Brush ChangedBg = Frozen(System.Windows.Media.Color.FromArgb(48, 245, 158, 11));

        private static System.Windows.Media.Brush Frozen(System.Windows.Media.Color c)
        {
            var b = new System.Windows.Media.SolidColorBrush(c);
            // A frozen brush cannot be modified, so one static instance can be shared by every
            // row.
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Kinds other than Added, Removed and Changed, such as Same or Header, get a transparent
        /// background.
        /// </summary>
        public static System.Windows.Media.Brush Background(DiffKind kind) => kind switch
        {
            DiffKind.Added => AddedBg,
            DiffKind.Removed => RemovedBg,
            DiffKind.Changed => ChangedBg,
            _ => System.Windows.Media.Brushes.Transparent
        };

        /// <summary>
        /// Brushes are looked up in application resources at conversion time, so they do not follow
        /// a theme change by themselves. OnThemeChanged rebuilds the detail items for that reason.
        /// A missing key falls back to Gray.
        /// </summary>
        private static System.Windows.Media.Brush Res(string key)
            => Application.Current.TryFindResource(key) as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;

        public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Returning UnsetValue for anything that is not a DiffLine, or for an unknown key,
            // lets the target property keep its default value.
            if (value is not DiffLine line) return System.Windows.DependencyProperty.UnsetValue;
            return (parameter as string) switch
            {
                "bg" => Background(line.Kind),
                "weight" => line.Kind == DiffKind.Header ? FontWeights.SemiBold : FontWeights.Normal,
                "fg" => line.Kind switch
                {
                    DiffKind.Added => Res("SuccessBrush"),
                    DiffKind.Removed => Res("DangerBrush"),
                    DiffKind.Changed => Res("WarnFgBrush"),
                    _ => Res("MutedBrush"),
                },
                "textfg" => line.Kind == DiffKind.Header ? Res("MutedBrush") : Res("TextBrush"),
                _ => System.Windows.DependencyProperty.UnsetValue,
            };
        }

        /// <summary>
        /// Every binding that uses this converter is one-way, so converting back is never needed.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    // ---------------------------------------------------------------------
    // Profile / bazy
    // ---------------------------------------------------------------------

    private string? PasswordFor(ConnectionProfile p)
    {
        // Windows authentication needs no password, so no callback is made.
        if (p.Auth == SqlAuthMode.Windows) return null;
        // A password entered earlier for this profile is reused without asking again.
        if (_passwords.TryGetValue(p, out var cached)) return cached;
        var pwd = _passwordFor(p);
        // Only non-null passwords are cached. A null result, such as a cancelled prompt, leads to
        // a new request next time.
        if (pwd is not null) _passwords[p] = pwd;
        return pwd;
    }

    /// <summary>
    /// Returns false only when SQL authentication is used and no password was obtained. The out
    /// string is then empty and must not be used.
    /// </summary>
    private bool TryGetConnection(ConnectionProfile p, string? database, out string connectionString)
    {
        connectionString = "";
        string? password = null;
        if (p.Auth != SqlAuthMode.Windows)
        {
            password = PasswordFor(p);
            if (password is null) return false;
        }
        // A null database builds a server-level connection string. LoadDatabasesAsync uses that
        // form to list the databases.
        connectionString = p.BuildConnectionString(password, database);
        return true;
    }

    /// <summary>
    /// Loads the databases that the profile's login can access, then tries to keep or restore the
    /// name the user wanted. The version check drops the result of a load that was superseded, for
    /// example by a quick second selection or by SwapSides.
    /// </summary>
    private async void LoadDatabasesAsync(Side side)
    {
        if (side.Profile.SelectedItem is not ConnectionProfile p) return;
        // Taking the version before the first await means any later call raises LoadVersion and
        // makes this call's result stale.
        var version = ++side.LoadVersion;
        side.Info.Text = p.Description;
        var wanted = side.Database.Text;
        // The text typed or set on this side wins. When it is blank, the profile's own default
        // database is used.
        if (string.IsNullOrWhiteSpace(wanted)) wanted = p.Database ?? "";
        // Without a password the list is not loaded. The info line explains why.
        if (!TryGetConnection(p, null, out var cs)) { side.Info.Text = p.Description + " – nie podano hasła"; return; }
        side.Info.Text = p.Description + " – wczytywanie listy baz…";
        try
        {
            // The query runs on a thread-pool thread so the window stays responsive. Only
            // databases that the login can access and that are in the ONLINE state (state 0) are
            // listed, in name order.
            var dbs = await Task.Run(async () =>
            {
                var list = new List<string>();
                await using var conn = new SqlConnection(cs);
                await conn.OpenAsync();
                await using var cmd = new SqlCommand(
                    "SELECT name FROM sys.databases WHERE HAS_DBACCESS(name) = 1 AND state = 0 ORDER BY name", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync()) list.Add(r.GetString(0));
                return list;
            });
            // Another load for this side has started since this one began, so this list is
            // discarded.
            if (version != side.LoadVersion) return;
            side.Database.ItemsSource = dbs;
            // The wanted name is matched case-insensitively. If nothing matches and the text is
            // empty, the first database is picked. A non-matching name the user typed is left as
            // it is.
            var match = dbs.FirstOrDefault(d => d.Equals(wanted, StringComparison.OrdinalIgnoreCase));
            if (match is not null) side.Database.SelectedItem = match;
            else if (string.IsNullOrWhiteSpace(side.Database.Text) && dbs.Count > 0) side.Database.SelectedIndex = 0;
            side.Info.Text = $"{p.Description} – baz: {dbs.Count}";
        }
        catch (Exception ex)
        {
            if (version != side.LoadVersion) return;
            // The cached password is forgotten so that the next selection prompts again. A wrong
            // password is the usual reason a login fails.
            _passwords.Remove(p);
            side.Database.ItemsSource = null;
            side.Info.Text = p.Description + " – błąd: " + FirstLine(ex.Message);
        }
    }

    /// <summary>
    /// Exchanges the profiles and database names of the two sides and discards the current result,
    /// because it described the opposite direction.
    /// </summary>
    private void SwapSides()
    {
        var sourceProfile = _source.Profile.SelectedItem;
        var sourceDb = _source.Database.Text;
        var targetProfile = _target.Profile.SelectedItem;
        var targetDb = _target.Database.Text;
        // The names are written before the profile change. Each profile change runs
        // LoadDatabasesAsync, which reads the Database text synchronously as the name to select.
        _source.Database.Text = targetDb;
        _target.Database.Text = sourceDb;
        // If both sides share a profile, changing the selection would raise no event, so it is
        // left alone and only the names are exchanged.
        if (sourceProfile != targetProfile)
        {
            _source.Profile.SelectedItem = targetProfile;
            _target.Profile.SelectedItem = sourceProfile;
        }
        // The names are written again after the selection handlers have run, so each field ends up
        // holding the swapped name.
        _source.Database.Text = targetDb;
        _target.Database.Text = sourceDb;
        // Clearing the snapshots disables Recompare, script generation and the report until
        // Compare is run again.
        _src = null; _tgt = null;
        _items.Clear();
        UpdateSummary();
        ShowDetail();
        _status.Text = "Strony zamienione – kliknij „Porównaj”.";
    }

    /// <summary>
    /// A new options object is built from the checkboxes on each read. It has to be read on the UI
    /// thread, before Task.Run, because WPF controls cannot be accessed from other threads.
    /// </summary>
    private SchemaCompareOptions Options => new()
    {
        ColumnOrder = _chkOrder.IsChecked == true,
        IgnoreWhitespaceAndCase = _chkWhitespace.IsChecked == true
    };

    /// <summary>
    /// Switches the buttons between the idle state and the running state and shows the busy cursor.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _compare.IsEnabled = !busy;
        _cancel.IsEnabled = busy;
        _chkOrder.IsEnabled = _chkWhitespace.IsEnabled = !busy;
        // Script and report actions are available only when idle and when a result with at least
        // one item exists.
        _script.IsEnabled = _copy.IsEnabled = !busy && _src is not null && _items.Count > 0;
        Cursor = busy ? Cursors.AppStarting : null;
    }

    /// <summary>
    /// Validates both sides, then loads the two snapshots concurrently and compares them on the
    /// thread pool. It keeps the snapshots for Recompare and fills the list. Cancellation, an error
    /// and a superseding run each leave the window idle through the finally block.
    /// </summary>
    private async void CompareAsync()
    {
        if (_source.Profile.SelectedItem is not ConnectionProfile sp || _target.Profile.SelectedItem is not ConnectionProfile tp)
        { _status.Text = "Wybierz połączenie po obu stronach."; return; }
        var sdb = _source.Database.Text.Trim();
        var tdb = _target.Database.Text.Trim();
        if (sdb.Length == 0 || tdb.Length == 0)
        { _status.Text = "Wybierz bazę po obu stronach."; return; }
        // The servers are compared after trimming and ignoring case, and the database names
        // ignoring case. Two different profiles pointing at the same database are therefore also
        // refused.
        if (sp.Server.Trim().Equals(tp.Server.Trim(), StringComparison.OrdinalIgnoreCase)
            && sdb.Equals(tdb, StringComparison.OrdinalIgnoreCase))
        { _status.Text = "Źródło i cel wskazują tę samą bazę – wybierz inną bazę docelową."; return; }
        // Both passwords are obtained before any work starts, so a cancelled prompt stops the
        // comparison with nothing changed.
        if (!TryGetConnection(sp, sdb, out var scs) || !TryGetConnection(tp, tdb, out var tcs))
        { _status.Text = "Anulowano – nie podano hasła."; return; }

        // Any earlier comparison is cancelled, and the new source becomes the current one. The
        // local cts is what the finally block compares against.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        var token = cts.Token;
        // The old result is cleared at once, so the list never shows rows from a previous
        // comparison while the new one loads.
        _src = _tgt = null;
        _items.Clear();
        ShowDetail();
        SetBusy(true);
        var started = DateTime.Now;
        try
        {
            _status.Text = $"Wczytywanie struktury: {sp.Server} / {sdb} oraz {tp.Server} / {tdb}…";
            // Both loads share one token, so Cancel, closing the window or a newer comparison
            // stops both of them.
            var srcTask = Task.Run(() => SchemaSnapshot.LoadAsync(scs, sp.Server.Trim(), sdb, token), token);
            var tgtTask = Task.Run(() => SchemaSnapshot.LoadAsync(tcs, tp.Server.Trim(), tdb, token), token);
            // Only the first snapshot that loads successfully updates the progress text. A faulted
            // first task is left to the awaits below.
            var first = await Task.WhenAny(srcTask, tgtTask);
            if (first.IsCompletedSuccessfully)
                _status.Text = (first == srcTask
                    ? "Wczytano źródło (" + Count(srcTask.Result) + "), trwa wczytywanie celu…"
                    : "Wczytano cel (" + Count(tgtTask.Result) + "), trwa wczytywanie źródła…");
            // Awaiting the source first means that its error, if any, is the one reported, even
            // when the target also fails.
            var src = await srcTask;
            var tgt = await tgtTask;
            _status.Text = "Porównywanie…";
            var opt = Options;
            var result = await Task.Run(() => SchemaCompare.Compare(src, tgt, opt), token);
            // If cancellation was requested while comparing, the result is dropped without
            // touching _src, _tgt or the list.
            if (token.IsCancellationRequested) return;
            _src = src;
            _tgt = tgt;
            Show(result);
            _status.Text = $"Porównano {sp.Server} / {sdb} → {tp.Server} / {tdb} "
                           + $"({Count(src)} / {Count(tgt)}) w {(DateTime.Now - started).TotalSeconds:0.0} s.";
        }
        catch (OperationCanceledException) { _status.Text = "Przerwano porównanie."; }
        catch (Exception) when (token.IsCancellationRequested) { _status.Text = "Przerwano porównanie."; }
        catch (Exception ex)
        {
            _status.Text = "Błąd: " + FirstLine(ex.Message);
            // After a SQL error the cached passwords of both profiles are dropped, since either
            // login may be the one that failed.
            if (ex is SqlException) { _passwords.Remove(sp); _passwords.Remove(tp); }
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The current source is cleared only if it is still this run's. A newer comparison may
            // already have replaced it, and that one must stay cancellable.
            if (ReferenceEquals(_cts, cts)) _cts = null;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Text for progress messages, for example "tabel: 12, modułów: 40".
    /// </summary>
    private static string Count(SchemaSnapshot s) => $"tabel: {s.Tables.Count}, modułów: {s.Modules.Count}";

    /// <summary>Ponowne porównanie z nowymi opcjami bez wczytywania struktury od nowa.</summary>
    private async void Recompare()
    {
        // There is nothing to re-run until a successful Compare has stored both snapshots.
        if (_src is null || _tgt is null) return;
        var src = _src;
        var tgt = _tgt;
        // Options are captured on the UI thread before the work moves to the thread pool.
        var opt = Options;
        SetBusy(true);
        _status.Text = "Porównywanie…";
        try
        {
            var result = await Task.Run(() => SchemaCompare.Compare(src, tgt, opt));
            // If Compare or SwapSides replaced or cleared the snapshots during this run, the
            // result belongs to stale data and is not shown.
            if (!ReferenceEquals(src, _src)) return;
            Show(result);
            _status.Text = "Porównano ponownie z nowymi opcjami (bez ponownego wczytywania struktury).";
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Replaces the list with the new result and refreshes the filter and summary.
    /// </summary>
    private void Show(SchemaCompareResult result)
    {
        _identical = result.Identical;
        _items.Clear();
        foreach (var i in result.Items) _items.Add(i);
        RefreshView();
        // Selecting the first visible row fires SelectionChanged, which fills the detail pane at
        // once.
        if (_view.Count > 0) _grid.SelectedIndex = 0;
    }

    /// <summary>
    /// The view filter: a row must belong to a checked object type and contain the filter text.
    /// </summary>
    private bool Matches(SchemaDiffItem i)
    {
        // Table-valued functions share the checkbox of scalar functions. A type with no checkbox
        // at all always passes this check.
        var type = i.Type == SchemaObjectType.TableFunction ? SchemaObjectType.ScalarFunction : i.Type;
        if (_typeFilters.TryGetValue(type, out var cb) && cb.IsChecked != true) return false;
        var f = _filter.Text.Trim();
        // The filter text is matched as a case-insensitive substring of the display name. For
        // example, "dbo.ord" matches "dbo.Orders".
        return f.Length == 0 || i.DisplayName.Contains(f, StringComparison.OrdinalIgnoreCase);
    }

    private void RefreshView()
    {
        // The null-conditional allows a call before the constructor has assigned _view.
        _view?.Refresh();
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // The guard allows calls made before the constructor has created _summary.
        if (_summary is null) return;
        if (_src is null) { _summary.Text = ""; return; }
        var visible = _view.Cast<SchemaDiffItem>().ToList();
        var onlyS = visible.Count(i => i.Status == SchemaDiffStatus.OnlyInSource);
        var onlyT = visible.Count(i => i.Status == SchemaDiffStatus.OnlyInTarget);
        var diff = visible.Count(i => i.Status == SchemaDiffStatus.Different);
        // "No differences" is shown only when the comparison produced no rows at all. When rows
        // are hidden by the filter, the counts are followed by "visible X of Y", for example
        // "(widoczne 3 z 10)".
        _summary.Text = visible.Count == 0 && _items.Count == 0
            ? $"Brak różnic – identycznych obiektów: {_identical}"
            : $"Tylko w źródle: {onlyS}   ·   Tylko w celu: {onlyT}   ·   Różni się: {diff}   ·   Identyczne: {_identical}"
              + (visible.Count != _items.Count ? $"   (widoczne {visible.Count} z {_items.Count})" : "");
        // An enabled Cancel button means a comparison is running. This repeats the rule from
        // SetBusy without needing _src.
        _script.IsEnabled = _copy.IsEnabled = !_cancel.IsEnabled && _items.Count > 0;
    }

    /// <summary>
    /// The call is queued through the dispatcher so that it runs on the UI thread after the theme
    /// change. Rebuilding the items makes DiffConverter look up the new brushes.
    /// </summary>
    private void OnThemeChanged() => Dispatcher.BeginInvoke(ShowDetail);

    /// <summary>
    /// Rebuilds the diff lines for the selected row, or shows the placeholder when nothing is
    /// selected.
    /// </summary>
    private void ShowDetail()
    {
        if (_grid.SelectedItem is not SchemaDiffItem item)
        {
            _detail.ItemsSource = null;
            _detailTitle.Text = "Szczegóły";
            _detailPlaceholder.Visibility = Visibility.Visible;
            return;
        }
        _detailPlaceholder.Visibility = Visibility.Hidden;
        _detailTitle.Text = $"{item.TypeText} {item.DisplayName} – {item.StatusText.ToLowerInvariant()}";
        // DetailLines receives the whitespace/case option so that the preview ignores the same
        // differences as the comparison.
        try { _detail.ItemsSource = SchemaCompare.DetailLines(item, _chkWhitespace.IsChecked == true); }
        catch (Exception ex) { _detail.ItemsSource = new[] { new DiffLine(DiffKind.Changed, null, null, "Błąd podglądu: " + ex.Message) }; }
        if (_detail.Items.Count > 0)
        {
            // The first line that is neither unchanged nor a header is the first real difference.
            var firstChange = _detail.Items.Cast<DiffLine>().FirstOrDefault(l => l.Kind is not (DiffKind.Same or DiffKind.Header));
            // Scrolling to the first line resets the position left by the previous object. For
            // changed modules, the second scroll then brings the first difference into view.
            _detail.ScrollIntoView(_detail.Items[0]);
            // Dla istniejących modułów z różnicami (ALTER) – przewinięcie do pierwszej zmienionej linii.
            if (firstChange is not null && item.Status == SchemaDiffStatus.Different && !item.IsTable)
                _detail.ScrollIntoView(firstChange);
        }
    }

    // ---------------------------------------------------------------------
    // Skrypt synchronizacji / raport
    // ---------------------------------------------------------------------

    /// <summary>
    /// Generuje skrypt synchronizacji celu do źródła i otwiera go w nowej karcie edytora.
    /// </summary>
    private void GenerateScript()
    {
        // A script can only be built from the snapshots of a completed comparison.
        if (_src is null || _tgt is null) return;
        // Only rows that are both visible through the filter and marked Include go into the
        // script. Checked rows hidden by a filter are left out.
        var selected = _view.Cast<SchemaDiffItem>().Where(i => i.Include).ToList();
        if (selected.Count == 0)
        {
            _status.Text = "Nie zaznaczono żadnej pozycji do skryptu (kolumna „Uwzględnij w skrypcie”).";
            return;
        }
        try
        {
            // The script is built from both snapshots plus the selected rows, and then handed to
            // _openScript together with a tab title.
            var script = SchemaSyncScript.Build(_src, _tgt, selected, AppInfo.NameWithVersion);
            _openScript($"Synchronizacja {_src.Database} → {_tgt.Database}", script);
            _status.Text = $"Wygenerowano skrypt synchronizacji dla {selected.Count} poz. – otwarto w nowej karcie (nie został wykonany).";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Generowanie skryptu", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Copies a text report of the visible rows, built from both snapshots. A clipboard failure is
    /// shown in the status line instead of being raised.
    /// </summary>
    private void CopyReport()
    {
        if (_src is null || _tgt is null) return;
        try
        {
            Clipboard.SetText(SchemaCompare.Report(_src, _tgt, _view.Cast<SchemaDiffItem>()));
            _status.Text = "Raport skopiowany do schowka.";
        }
        catch (Exception ex) { _status.Text = "Nie udało się skopiować raportu: " + FirstLine(ex.Message); }
    }

    private static string FirstLine(string s)
    {
        // Cuts a multi-line message at the first CR or LF, so it fits the one-line status text.
        // For example, "Login failed.\r\nDetails" becomes "Login failed.".
        var i = s.IndexOfAny(new[] { '\r', '\n' });
        return i >= 0 ? s[..i] : s;
    }
}
