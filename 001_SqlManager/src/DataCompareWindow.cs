/*
 * Compares the data of chosen tables between a source database, taken as the pattern, and a target
 * database, and turns the differences into an INSERT/UPDATE/DELETE script or a text report.
 * Choosing a connection loads that side's database list. Choosing databases on both sides loads
 * the tables present in both. Selecting one table loads both sides' column metadata into a
 * settings panel whose edits go into per-table specs. CompareAsync runs DataCompare.CompareTable
 * for each ticked table in turn on the thread pool and fills the results grid, whose selection
 * drives the row grid. Version counters and a shared cancellation source discard results of
 * superseded requests.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>
/// "Porównanie danych tabel" – DataCompare: porównuje dane między dwiema bazami
/// (Źródło = wzorzec, Cel = do zmiany), pokazuje różnice w kolumnach i generuje
/// skrypt T-SQL (INSERT/UPDATE/DELETE) upodabniający Cel do Źródła.
/// </summary>
public sealed class DataCompareWindow : Window
{
    /// <summary>
    /// Controls of one side of the comparison. Each database-list load of this side bumps
    /// LoadVersion, so a list that arrives after a newer load has started is thrown away instead of
    /// replacing the newer one.
    /// </summary>
    private sealed class Side
    {
        public required ComboBox Profile { get; init; }
        public required ComboBox Database { get; init; }
        public required TextBlock Info { get; init; }
        public int LoadVersion;
    }

    /// <summary>
    /// One row of the column-settings grid, wrapping a source or target column. User edits through
    /// IsKey and Compare raise Changed, which BuildColumnRows wires to OnColumnRowChanged so the
    /// table's spec is rewritten. SetSilently sets both flags without raising Changed, so filling
    /// or refreshing the grid never writes back into the spec.
    /// </summary>
    private sealed class ColumnRow : INotifyPropertyChanged
    {
        public required DcColumn Column { get; init; }
        public string Name => Column.Name;
        public string TypeText => Column.TypeText;
        public required string Note { get; init; }
        public bool InBoth { get; init; } = true;
        public Action? Changed;

        private bool _isKey;
        private bool _compare;
        /// <summary>
        /// Raises CompareEnabled as well, because ticking a column as key disables its Compare
        /// checkbox in the grid.
        /// </summary>
        public bool IsKey
        {
            get => _isKey;
            set
            {
                if (_isKey == value) return;
                _isKey = value;
                On(nameof(IsKey));
                On(nameof(CompareEnabled));
                Changed?.Invoke();
            }
        }

        public bool Compare
        {
            get => _compare;
            set
            {
                if (_compare == value) return;
                _compare = value;
                On(nameof(Compare));
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// A column missing from the target (InBoth false) or used as key cannot be toggled for
        /// comparison. For example, a key column Id shows a greyed Compare box.
        /// </summary>
        public bool CompareEnabled => InBoth && !_isKey;

        public void SetSilently(bool isKey, bool compare)
        {
            _isKey = isKey;
            _compare = compare;
            On(nameof(IsKey));
            On(nameof(Compare));
            On(nameof(CompareEnabled));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void On([CallerMemberName] string? p = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    /// <summary>
    /// Display row of the difference grid. Cells and Hi are indexed by the column's position in the
    /// grid, not by its index in the table, and the grid binds them as Cells[p] and Hi[p]. When
    /// Hi[p] is true, that cell is tinted as changed.
    /// </summary>
    public sealed class RowView
    {
        public required DcDiffRow Row { get; init; }
        public DcRowStatus Kind => Row.Status;
        public string Status => Row.StatusText;
        public required string[] Cells { get; init; }
        public required bool[] Hi { get; init; }
    }

    /// <summary>
    /// Upper bound on rows turned into RowView objects for one table. A result with more stored
    /// rows shows only the first ones, and UpdateRowInfo says so.
    /// </summary>
    private const int MaxDisplayRows = 50000;
    private static readonly FontFamily CodeFont = new("Cascadia Mono, Consolas");
    /// <summary>
    /// Frozen brushes are immutable, so the shared static instances can be reused by every grid and
    /// read from any thread.
    /// </summary>
    private static Brush Frozen(Color c) { SolidColorBrush b = new(c); b.Freeze(); return b; }
    /// <summary>
    /// Alpha values of 48 and 85 out of 255 keep the tints translucent over the theme's row
    /// background. AddedBg marks rows only in the source, RemovedBg rows only in the target, and
    /// ChangedBg changed cells, matching the legend.
    /// </summary>
    private static readonly Brush AddedBg = Frozen(Color.FromArgb(48, 34, 197, 94));
    private static readonly Brush RemovedBg = Frozen(Color.FromArgb(48, 239, 68, 68));
    private static readonly Brush ChangedBg = Frozen(Color.FromArgb(85, 245, 158, 11));

    private static CheckBox Check(string text, bool isChecked, string? tip) => new()
    {
        Content = new TextBlock { Text = text },
        IsChecked = isChecked,
        MinWidth = 0,
        Margin = new Thickness(0, 0, 14, 0),
        VerticalAlignment = VerticalAlignment.Center,
        ToolTip = tip
    };

    /// <summary>
    /// Wraps a grid in the rounded frame used by every panel. The brushes are resource references,
    /// so they follow theme changes at run time.
    /// </summary>
    private static Border Framed(UIElement child)
    {
        Border border = new()
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = child,
            ClipToBounds = true
        };
        border.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        return border;
    }

    private readonly IReadOnlyList<ConnectionProfile> _profiles;
    /// <summary>
    /// Called only when a non-integrated profile has no cached password. A null answer means no
    /// password was given, and callers then stop with a message.
    /// </summary>
    private readonly Func<ConnectionProfile, string?> _passwordFor;
    private readonly Action<string, string> _openScript;
    private readonly string? _defaultTable;
    /// <summary>
    /// Passwords obtained through _passwordFor, keyed by profile. LoadDatabasesAsync and
    /// CompareAsync remove entries after a connection error, so the next attempt asks again.
    /// </summary>
    private readonly Dictionary<ConnectionProfile, string> _passwords = [];
    private readonly Side _source;
    private readonly Side _target;
    private readonly TabControl _tabs;
    private readonly TabItem _resultsTab;
    private readonly ObservableCollection<DcTableEntry> _tables = [];
    private readonly ListCollectionView _tablesView;
    private readonly DataGrid _tableGrid;
    private readonly TextBox _tableFilter;
    private readonly CheckBox _onlySelected;
    private readonly TextBlock _tablesInfo;
    /// <summary>
    /// Per-table settings (key, excluded and force-included columns, WHERE), keyed
    /// case-insensitively by the entry's DisplayName. It is not cleared when the table list is
    /// reloaded, so settings made for a table name survive a change of databases.
    /// </summary>
    private readonly Dictionary<string, DcTableSpec> _specs = new(StringComparer.OrdinalIgnoreCase);
    // tabele, dla których wczytano metadane obu stron: klucz = "schemat.tabela"; wartość: (źródło, cel)
    private readonly Dictionary<string, (DcTableInfo? Src, DcTableInfo? Tgt)> _meta = new(StringComparer.OrdinalIgnoreCase);
    private readonly ObservableCollection<ColumnRow> _columns = [];
    private readonly TextBlock _settingsTitle;
    private readonly TextBlock _settingsInfo;
    private readonly TextBox _where;
    private readonly Button _resetSettings;
    private readonly FrameworkElement _settingsBody;
    private DcTableEntry? _settingsEntry;
    /// <summary>
    /// Every ShowSettings call increments _settingsVersion and every table load increments
    /// _tablesVersion. An awaited load compares its captured value with the current one and drops
    /// its result if a newer call has started.
    /// </summary>
    private int _settingsVersion;
    private int _tablesVersion;
    /// <summary>
    /// CurrentSidesKey of the databases whose common tables are in _tables. It is set before
    /// loading starts and reset to empty on failure, so the next trigger retries.
    /// </summary>
    private string _tablesKey = "";
    /// <summary>
    /// While true, _where's TextChanged handler does not copy the text into a spec, which lets code
    /// fill the box without touching the stored WHERE.
    /// </summary>
    private bool _loadingSettings;
    private readonly CheckBox _chkTechnical;
    private readonly CheckBox _chkIgnoreCase;
    private readonly CheckBox _chkNoLock;
    private readonly TextBox _limit;
    private readonly Button _compare;
    private readonly Button _cancel;
    private readonly Button _loadTables;
    private readonly ProgressBar _progress;
    private readonly ObservableCollection<DcTableResult> _results = [];
    private readonly DataGrid _resultGrid;
    private readonly DataGrid _rowGrid;
    private readonly TextBlock _resultSummary;
    private readonly TextBlock _rowInfo;
    private readonly TextBlock _status;
    private readonly ComboBox _statusFilter;
    private readonly CheckBox _onlyChangedCols;
    private readonly CheckBox _chkInsert, _chkUpdate, _chkDelete;
    private readonly Button _script;
    private readonly Button _copy;
    private ListCollectionView? _rowsView;
    private string _srcServer = "", _srcDb = "", _tgtServer = "", _tgtDb = "";
    private bool _tgtProduction;
    /// <summary>
    /// Maps each data column position in the row grid to the column index in the selected result.
    /// ShowRows builds it and MakeRowView reads it, so both work from the same array.
    /// </summary>
    private int[] _rowColumns = [];
    /// <summary>
    /// Cancellation source of the running comparison, or null when idle. The Cancel button and
    /// closing the window both signal it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Numbers of tables found in only one of the two databases. They are left out of the list and
    /// reported by UpdateTablesInfo.
    /// </summary>
    private int _onlyInSourceTables, _onlyInTargetTables;
    /// <summary>
    /// Ensures the table named at opening is ticked once, after the first successful table load,
    /// and not again on later reloads.
    /// </summary>
    private bool _defaultApplied;

    public DataCompareWindow(
        DependencyObject? owner,
        IReadOnlyList<ConnectionProfile> profiles,
        Func<ConnectionProfile, string?> passwordFor,
        Action<string, string> openScript,
        ConnectionProfile? defaultProfile,
        string? defaultDatabase,
        string? defaultTable = null)
    {
        _profiles = profiles;
        _passwordFor = passwordFor;
        _openScript = openScript;
        // Blank default table names become null, so ApplyDefaultTable can skip them with a single
        // check.
        _defaultTable = string.IsNullOrWhiteSpace(defaultTable) ? null : defaultTable.Trim();
        SqlensHost.SetOwner(this, owner); Title = "Porównanie danych tabel"; Icon = SqlensHost.IconFor(owner);
        Width = 1350; Height = 860; MinWidth = 980; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        Grid content = new() { Margin = new Thickness(14, 12, 14, 0) };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });    // połączenia
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });    // opcje
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // tabele / wyniki
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });    // postęp
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });    // status

        // --- Połączenia ---
        Grid sides = new();
        sides.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        sides.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        sides.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _source = CreateSide("ŹRÓDŁO (WZORZEC)", out Border srcCard);
        _target = CreateSide("CEL (DO ZMIANY)", out Border tgtCard);
        sides.Children.Add(srcCard);
        Button swap = new()
        {
            Content = IconText("\uE8AB", null),
            ToolTip = "Zamień strony",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
            Style = (Style)FindResource("ToolButton")
        };
        swap.Click += (_, _) => SwapSides();
        Grid.SetColumn(swap, 1);
        sides.Children.Add(swap);
        Grid.SetColumn(tgtCard, 2);
        sides.Children.Add(tgtCard);
        content.Children.Add(sides);

        // --- Opcje ---
        DockPanel options = new() { Margin = new Thickness(0, 10, 0, 8), LastChildFill = true };
        _compare = new Button { Content = IconText("\uE768", "Porównaj"), IsDefault = true, MinWidth = 120, Margin = new Thickness(8, 0, 0, 0), Style = (Style)FindResource("PrimaryButton"), ToolTip = "Porównaj dane zaznaczonych tabel", VerticalAlignment = VerticalAlignment.Center };
        _compare.Click += (_, _) => CompareAsync();
        _cancel = new Button { Content = IconText("\uE711", "Przerwij"), IsEnabled = false, Margin = new Thickness(4, 0, 0, 0), Style = (Style)FindResource("ToolButton") };
        // Only signals the token. CompareAsync notices it before the next table or through
        // CompareTable, and then finishes in its own catch and finally blocks.
        _cancel.Click += (_, _) => _cts?.Cancel();
        DockPanel.SetDock(_cancel, Dock.Right);
        DockPanel.SetDock(_compare, Dock.Right);
        options.Children.Add(_cancel);
        options.Children.Add(_compare);

        WrapPanel flags = new() { VerticalAlignment = VerticalAlignment.Center };
        _chkTechnical = Check("Pomiń kolumny techniczne (rowversion, *_LastMod, *_TS…)", true,
            "Nie porównuj kolumn rowversion/timestamp, wyliczanych oraz znaczników czasu modyfikacji (*_LastMod, *_TS, *_UpdateTS, *_TStamp, *_TimeStamp, *_CzasModyfikacji…).\nINSERT nadal kopiuje ich wartości.");
        // Refreshes the open table's Compare checkboxes, because which columns count as skipped
        // depends on this box.
        _chkTechnical.Click += (_, _) => RefreshColumnRows();
        _chkIgnoreCase = Check("Ignoruj wielkość liter i końcowe spacje", false,
            "Teksty porównywane bez rozróżniania wielkości liter i bez końcowych spacji (domyślnie – dokładnie).");
        _chkNoLock = Check("Odczyt bez blokad (NOLOCK)", false,
            "READ UNCOMMITTED – nie blokuje pracy użytkowników (np. na produkcji), ale może czytać niezatwierdzone zmiany.");
        flags.Children.Add(_chkTechnical);
        flags.Children.Add(_chkIgnoreCase);
        flags.Children.Add(_chkNoLock);
        StackPanel limit = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        TextBlock limitLabel = new() { Text = "Limit wierszy na stronę:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        limitLabel.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        limit.Children.Add(limitLabel);
        // The text may contain spaces or other separators, since ParseLimit keeps only its digits.
        _limit = new TextBox { Text = "1 000 000", Width = 100, VerticalContentAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right, ToolTip = "Maksymalna liczba wierszy czytanych z każdej strony (0 = bez limitu). Po przekroczeniu wynik jest częściowy." };
        limit.Children.Add(_limit);
        flags.Children.Add(limit);
        options.Children.Add(flags);
        Grid.SetRow(options, 1);
        content.Children.Add(options);

        // --- Zakładki: tabele / wyniki ---
        _tabs = new TabControl();
        Grid.SetRow(_tabs, 2);
        content.Children.Add(_tabs);

        // Zakładka 1 – tabele wspólne + ustawienia tabeli
        Grid setup = new();
        setup.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star), MinWidth = 320 });
        setup.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        setup.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star), MinWidth = 340 });

        DockPanel tablePanel = new() { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel filterRow = new() { Margin = new Thickness(0, 0, 0, 6), LastChildFill = true };
        _loadTables = new Button { Content = IconText("\uE72C", "Wczytaj tabele"), Style = (Style)FindResource("ToolButton"), Margin = new Thickness(6, 0, 0, 0), ToolTip = "Wczytaj listę tabel istniejących w obu bazach" };
        _loadTables.Click += (_, _) => LoadTablesAsync();
        DockPanel.SetDock(_loadTables, Dock.Right);
        filterRow.Children.Add(_loadTables);
        _onlySelected = Check("Tylko zaznaczone", false, null);
        _onlySelected.Margin = new Thickness(10, 0, 0, 0);
        // Re-runs MatchesTable for every entry, so the Only ticked filter follows the box at once.
        _onlySelected.Click += (_, _) => _tablesView.Refresh();
        DockPanel.SetDock(_onlySelected, Dock.Right);
        filterRow.Children.Add(_onlySelected);
        Grid filterHost = new() { VerticalAlignment = VerticalAlignment.Center };
        _tableFilter = new TextBox { VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Filtr nazwy tabeli (schemat.nazwa)" };
        TextBlock filterHint = new() { Text = "Szukaj tabeli…", Margin = new Thickness(12, 0, 0, 0), Style = (Style)FindResource("Placeholder") };
        // The hint TextBlock overlays the text box and shows only while the filter is empty. Each
        // keystroke re-filters the table list.
        _tableFilter.TextChanged += (_, _) => { filterHint.Visibility = _tableFilter.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; _tablesView.Refresh(); };
        _tableFilter.PreviewKeyDown += (_, e) =>
        {
            // Down arrow in the filter moves focus into the table list and, if nothing is
            // selected, selects its first visible row, so a table can be picked without the mouse.
            if (e.Key == Key.Down && _tablesView.Count > 0)
            {
                _tableGrid.Focus();
                if (_tableGrid.SelectedIndex < 0) _tableGrid.SelectedIndex = 0;
                e.Handled = true;
            }
        };
        filterHost.Children.Add(_tableFilter);
        filterHost.Children.Add(filterHint);
        filterRow.Children.Add(filterHost);
        DockPanel.SetDock(filterRow, Dock.Top);
        tablePanel.Children.Add(filterRow);
        _tablesInfo = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12 };
        _tablesInfo.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        DockPanel.SetDock(_tablesInfo, Dock.Bottom);
        tablePanel.Children.Add(_tablesInfo);
        _tablesView = new ListCollectionView(_tables) { Filter = o => MatchesTable((DcTableEntry)o) };
        _tableGrid = CreateTableGrid();
        tablePanel.Children.Add(Framed(_tableGrid));
        setup.Children.Add(tablePanel);

        GridSplitter setupSplitter = new() { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetColumn(setupSplitter, 1);
        setup.Children.Add(setupSplitter);

        DockPanel settingsPanel = new() { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel settingsHeader = new() { Margin = new Thickness(0, 0, 0, 6) };
        _resetSettings = new Button { Content = IconText("\uE777", "Przywróć domyślne"), Style = (Style)FindResource("ToolButton"), IsEnabled = false, ToolTip = "Klucz, kolumny i filtr tej tabeli – ustawienia domyślne" };
        _resetSettings.Click += (_, _) => ResetSettings();
        DockPanel.SetDock(_resetSettings, Dock.Right);
        settingsHeader.Children.Add(_resetSettings);
        _settingsTitle = new TextBlock { Text = "Ustawienia tabeli", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        settingsHeader.Children.Add(_settingsTitle);
        DockPanel.SetDock(settingsHeader, Dock.Top);
        settingsPanel.Children.Add(settingsHeader);
        _settingsInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6), FontSize = 12, Text = "Wybierz tabelę z listy, aby ustawić klucz, kolumny i filtr." };
        _settingsInfo.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        DockPanel.SetDock(_settingsInfo, Dock.Top);
        settingsPanel.Children.Add(_settingsInfo);
        DockPanel whereRow = new() { Margin = new Thickness(0, 8, 0, 0) };
        TextBlock whereLabel = new() { Text = "WHERE", FontFamily = CodeFont, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 8, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(whereLabel, Dock.Left);
        whereRow.Children.Add(whereLabel);
        _where = new TextBox { FontFamily = CodeFont, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 52, MaxHeight = 120, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, ToolTip = "Opcjonalny filtr stosowany po obu stronach (bez słowa WHERE), np. TrN_Data2 >= 81000" };
        _where.TextChanged += (_, _) =>
        {
            // Ignored while ShowSettings fills the box or when no single table is selected.
            // Whitespace-only text is stored as null, so the table shows no WHERE marker.
            if (_loadingSettings || _settingsEntry is null) return;
            GetSpec(_settingsEntry).Where = string.IsNullOrWhiteSpace(_where.Text) ? null : _where.Text;
            UpdateSettingsText(_settingsEntry);
        };
        whereRow.Children.Add(_where);
        DockPanel.SetDock(whereRow, Dock.Bottom);
        settingsPanel.Children.Add(whereRow);
        Border settingsFrame = Framed(CreateColumnGrid());
        // The column grid stays disabled until BuildColumnRows has filled it for the selected
        // table.
        _settingsBody = settingsFrame;
        settingsFrame.IsEnabled = false;
        settingsPanel.Children.Add(settingsFrame);
        Grid.SetColumn(settingsPanel, 2);
        setup.Children.Add(settingsPanel);

        _tabs.Items.Add(new TabItem { Header = "Tabele i ustawienia", Content = setup });

        // Zakładka 2 – wyniki porównania
        Grid box = new() { Margin = new Thickness(0, 8, 0, 0) };
        box.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        box.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star), MinHeight = 90 });
        box.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6) });
        box.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        box.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5, GridUnitType.Star), MinHeight = 120 });

        DockPanel resultActions = new() { Margin = new Thickness(0, 0, 0, 8), LastChildFill = true };
        _script = new Button { Content = IconText("\uE943", "Generuj skrypt synchronizacji"), IsEnabled = false, Margin = new Thickness(4, 0, 0, 0), Style = (Style)FindResource("PrimaryButton"), ToolTip = "Skrypt T-SQL upodabniający dane CELU do ŹRÓDŁA (zaznaczone tabele). Otwiera się w nowej karcie – nie jest wykonywany." };
        _script.Click += (_, _) => GenerateScript();
        _copy = new Button { Content = IconText("\uE8C8", "Kopiuj raport"), IsEnabled = false, Margin = new Thickness(4, 0, 0, 0), Style = (Style)FindResource("ToolButton") };
        _copy.Click += (_, _) => CopyReport();
        DockPanel.SetDock(_script, Dock.Right);
        DockPanel.SetDock(_copy, Dock.Right);
        resultActions.Children.Add(_script);
        resultActions.Children.Add(_copy);
        StackPanel flags2 = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 4, 0) };
        _chkInsert = Check("INSERT brakujących", true, "Wstaw wiersze istniejące tylko w źródle");
        _chkUpdate = Check("UPDATE różnych", true, "Zaktualizuj zmienione kolumny wierszy różniących się");
        _chkDelete = Check("Generuj DELETE", false, "Usuń wiersze istniejące tylko w celu. Gdy niezaznaczone – instrukcje DELETE są w skrypcie zakomentowane.");
        flags2.Children.Add(_chkInsert);
        flags2.Children.Add(_chkUpdate);
        flags2.Children.Add(_chkDelete);
        DockPanel.SetDock(flags2, Dock.Right);
        resultActions.Children.Add(flags2);
        _resultSummary = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        _resultSummary.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        resultActions.Children.Add(_resultSummary);
        box.Children.Add(resultActions);

        _resultGrid = CreateResultGrid();
        Border resultsFrame = Framed(_resultGrid);
        Grid.SetRow(resultsFrame, 1);
        box.Children.Add(resultsFrame);

        GridSplitter resultSplitter = new() { Height = 6, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent, ResizeDirection = GridResizeDirection.Rows };
        Grid.SetRow(resultSplitter, 2);
        box.Children.Add(resultSplitter);

        DockPanel rowHeader = new() { Margin = new Thickness(0, 2, 0, 6), LastChildFill = true };
        TextBlock filterLabel = new() { Text = "Pokaż:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        filterLabel.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        DockPanel.SetDock(filterLabel, Dock.Left);
        rowHeader.Children.Add(filterLabel);
        _statusFilter = new ComboBox { Width = 170, VerticalAlignment = VerticalAlignment.Center };
        // The order of these entries is the index MatchesStatus switches on: 1 is only in source,
        // 2 is only in target, 3 is different, and anything else shows all rows.
        foreach (string s in new[] { "Wszystkie różnice", "Tylko w źródle", "Tylko w celu", "Różni się" })
            _statusFilter.Items.Add(s);
        _statusFilter.SelectedIndex = 0;
        // _rowsView is null before any result is shown, hence the null-conditional refresh.
        _statusFilter.SelectionChanged += (_, _) => { _rowsView?.Refresh(); UpdateRowInfo(); };
        DockPanel.SetDock(_statusFilter, Dock.Left);
        rowHeader.Children.Add(_statusFilter);
        _onlyChangedCols = Check("Tylko kolumny z różnicami", true, "Ukryj kolumny, w których żaden wiersz „Różni się” nie ma zmian");
        _onlyChangedCols.Margin = new Thickness(14, 0, 0, 0);
        // Rebuilds the row grid's columns, since hiding unchanged columns changes which columns
        // exist.
        _onlyChangedCols.Click += (_, _) => ShowRows();
        DockPanel.SetDock(_onlyChangedCols, Dock.Left);
        rowHeader.Children.Add(_onlyChangedCols);
        StackPanel legend = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        legend.Children.Add(LegendItem(AddedBg, "tylko w źródle"));
        legend.Children.Add(LegendItem(RemovedBg, "tylko w celu"));
        legend.Children.Add(LegendItem(ChangedBg, "źródło → cel"));
        DockPanel.SetDock(legend, Dock.Right);
        rowHeader.Children.Add(legend);
        _rowInfo = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        _rowInfo.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        rowHeader.Children.Add(_rowInfo);
        Grid.SetRow(rowHeader, 3);
        box.Children.Add(rowHeader);

        _rowGrid = CreateRowGrid();
        Border rowsFrame = Framed(_rowGrid);
        Grid.SetRow(rowsFrame, 4);
        box.Children.Add(rowsFrame);

        TabItem resultsTab = new() { Header = "Wyniki", Content = box };
        _resultsTab = resultsTab;
        _tabs.Items.Add(resultsTab);

        // --- Postęp / status ---
        _progress = new ProgressBar { Height = 4, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed, Minimum = 0, Maximum = 1 };
        Grid.SetRow(_progress, 3);
        content.Children.Add(_progress);
        _status = new TextBlock { Margin = new Thickness(0, 6, 0, 8), TextTrimming = TextTrimming.CharacterEllipsis, Text = "Wybierz bazę źródłową (wzorzec) i docelową, zaznacz tabele i kliknij „Porównaj”." };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        Grid.SetRow(_status, 4);
        content.Children.Add(_status);

        Content = content;

        // --- Domyślnie: aktywne połączenie + bieżąca baza (obie strony) ---
        ConnectionProfile? def = defaultProfile is null ? null
            : profiles.FirstOrDefault(p => ReferenceEquals(p, defaultProfile))
              ?? profiles.FirstOrDefault(p => p.Name == defaultProfile.Name && p.Server == defaultProfile.Server);
        // Both database boxes get the default name before any profile is selected, so
        // LoadDatabasesAsync takes it as the wanted database when the Loaded handler selects the
        // profile. The default profile lookup above prefers the same instance and falls back to
        // matching Name and Server.
        _source.Database.Text = defaultDatabase ?? "";
        _target.Database.Text = defaultDatabase ?? "";
        Loaded += (_, _) =>
        {
            // Selecting the profiles raises each side's SelectionChanged, which starts
            // LoadDatabasesAsync for both sides.
            if (def is not null)
            {
                _source.Profile.SelectedItem = def;
                _target.Profile.SelectedItem = def;
            }
        };
        // Closing the window stops a running comparison.
        Closed += (_, _) => _cts?.Cancel();
    }

    // ----------------------------------------------------------------- helpers

    private Side CreateSide(string title, out Border card)
    {
        // Four columns: a label and the profile box, then a label and the database box, with each
        // box taking half of the spare width.
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        TextBlock heading = new() { Text = title, Style = (Style)FindResource("SectionTitle"), Margin = new Thickness(0, 0, 0, 6) };
        Grid.SetColumnSpan(heading, 4);
        grid.Children.Add(heading);

        TextBlock profileLabel = new() { Text = "Połączenie", Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        ComboBox profile = new() { ItemsSource = _profiles, DisplayMemberPath = "DisplayName", MinWidth = 140 };
        TextBlock databaseLabel = new() { Text = "Baza", Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        ComboBox database = new() { IsEditable = true, MinWidth = 140, IsTextSearchEnabled = true };
        TextBlock info = new() { Margin = new Thickness(0, 6, 0, 0), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        info.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");

        Grid.SetRow(profileLabel, 1);
        Grid.SetRow(profile, 1);
        Grid.SetColumn(profile, 1);
        Grid.SetRow(databaseLabel, 1);
        Grid.SetColumn(databaseLabel, 2);
        Grid.SetRow(database, 1);
        Grid.SetColumn(database, 3);
        Grid.SetRow(info, 2);
        Grid.SetColumnSpan(info, 4);
        grid.Children.Add(profileLabel);
        grid.Children.Add(profile);
        grid.Children.Add(databaseLabel);
        grid.Children.Add(database);
        grid.Children.Add(info);

        card = new Border
        {
            Child = grid,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10)
        };
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");

        Side side = new() { Profile = profile, Database = database, Info = info };
        // Each profile change reloads this side's database list.
        profile.SelectionChanged += (_, _) => LoadDatabasesAsync(side);
        // Queued at background priority, so LoadTablesAsync runs after the selection change has
        // been fully processed and the editable box's Text shows the chosen name.
        database.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(new Action(LoadTablesAsync), DispatcherPriority.Background);
        // A typed database name is picked up when focus leaves the whole combo box. Focus moving
        // between the box's own parts raises this event too, but then IsKeyboardFocusWithin stays
        // true.
        database.LostKeyboardFocus += (_, _) =>
        {
            if (!database.IsKeyboardFocusWithin) MaybeReloadTables();
        };
        return side;
    }

    private UIElement IconText(string glyph, string? text)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal };
        // The icon keeps a right margin only when a label follows.
        panel.Children.Add(new TextBlock { Text = glyph, Style = (Style)FindResource("Icon"), Margin = new Thickness(0, 0, text is null ? 0 : 6, 0) });
        if (text is not null) panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    private static UIElement LegendItem(Brush bg, string text)
    {
        StackPanel item = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0) };
        item.Children.Add(new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 5, 0), Background = bg });
        TextBlock label = new() { Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        label.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        item.Children.Add(label);
        return item;
    }

    /// <summary>
    /// Shared setup of all four grids: read-only, full-row selection and recycling virtualization,
    /// which keeps long difference lists cheap to scroll.
    /// </summary>
    private static DataGrid NewGrid(bool readOnly = true)
    {
        DataGrid g = new()
        {
            AutoGenerateColumns = false,
            IsReadOnly = readOnly,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserResizeRows = false,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            BorderThickness = new Thickness(0),
            RowHeight = 26,
            EnableRowVirtualization = true,
            EnableColumnVirtualization = true,
            IsSynchronizedWithCurrentItem = false
        };
        g.CellStyle = GridCellStyle(null);
        VirtualizingPanel.SetIsVirtualizing(g, true);
        VirtualizingPanel.SetVirtualizationMode(g, VirtualizationMode.Recycling);
        g.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        g.SetResourceReference(DataGrid.RowBackgroundProperty, "SurfaceBrush");
        g.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "GridAltRowBrush");
        g.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "GridLineBrush");
        g.SetResourceReference(DataGrid.VerticalGridLinesBrushProperty, "GridLineBrush");
        return g;
    }

    private static Style CellText(bool right = false, bool mono = false)
    {
        Style s = new(typeof(TextBlock));
        s.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        s.Setters.Add(new Setter(MarginProperty, new Thickness(6, 0, 6, 0)));
        s.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        if (right) s.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        if (mono) s.Setters.Add(new Setter(TextBlock.FontFamilyProperty, CodeFont));
        SelectedForeground(s);
        return s;
    }

    /// <summary>Styl komórki siatki wyników: bloki zmienionych komórek oraz kolor
    /// błękitny (SelectedCellBrush z motywu) dla komórek zaznaczonych.</summary>
    private static Style GridCellStyle(string? highlightPath)
    {
        // When highlightPath is given, a data trigger tints cells whose bound flag is true. The
        // selection trigger is added after it, and the later trigger wins, so a selected changed
        // cell shows the selection colour.
        Style cell = new(typeof(DataGridCell));
        if (highlightPath is not null)
        {
            DataTrigger changed = new()
            {
                Binding = new Binding(highlightPath),
                Value = true
            };
            changed.Setters.Add(new Setter(BackgroundProperty, ChangedBg));
            cell.Triggers.Add(changed);
        }
        Trigger selected = new() { Property = DataGridCell.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(BackgroundProperty, new DynamicResourceExtension("SelectedCellBrush")));
        selected.Setters.Add(new Setter(BorderBrushProperty, new DynamicResourceExtension("SelectedCellBrush")));
        selected.Setters.Add(new Setter(ForegroundProperty, Brushes.White));
        cell.Triggers.Add(selected);
        return cell;
    }

    /// <summary>Na niebieskim tle zaznaczonej komórki tekst ma być biały.</summary>
    private static void SelectedForeground(Style textStyle)
    {
        // The binding climbs to the enclosing DataGridCell. This lets text styles react to
        // selection, even though the TextBlock has no IsSelected property of its own.
        DataTrigger selected = new()
        {
            Binding = new Binding("IsSelected") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridCell), 1) },
            Value = true
        };
        selected.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
        textStyle.Triggers.Add(selected);
    }

    private static DataGridTemplateColumn CheckColumn(object header, string path, string tip, string? enabledPath = null)
    {
        FrameworkElementFactory factory = new(typeof(CheckBox));
        // Two-way binding written on each change, so the bound property and any handler behind it,
        // such as ColumnRow.Changed, run at the click rather than when the row is committed.
        factory.SetBinding(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        // When enabledPath is given, the checkbox is disabled while that property is false.
        if (enabledPath is not null)
            factory.SetBinding(UIElement.IsEnabledProperty, new Binding(enabledPath));
        factory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        factory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        factory.SetValue(MinWidthProperty, 0.0);
        factory.SetValue(MarginProperty, new Thickness(8, 0, 0, 0));
        factory.SetValue(ToolTipProperty, tip);
        return new DataGridTemplateColumn
        {
            Header = header,
            CellTemplate = new DataTemplate { VisualTree = factory },
            Width = 56,
            CanUserSort = false,
            CanUserResize = false
        };
    }

    // ----------------------------------------------------------- grid builders

    private DataGrid CreateTableGrid()
    {
        DataGrid grid = NewGrid();
        grid.ItemsSource = _tablesView;
        grid.SelectionMode = DataGridSelectionMode.Extended;
        CheckBox header = new()
        {
            ToolTip = "Zaznacz / odznacz wszystkie widoczne",
            MinWidth = 0,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The header box ticks or unticks only the entries currently passing the filter, since it
        // walks _tablesView rather than _tables.
        header.Click += (_, _) =>
        {
            foreach (object o in _tablesView)
                ((DcTableEntry)o).Selected = header.IsChecked == true;
            UpdateTablesInfo();
        };
        grid.Columns.Add(CheckColumn(header, nameof(DcTableEntry.Selected), "Porównaj tę tabelę"));
        grid.Columns.Add(new DataGridTextColumn { Header = "Tabela", Binding = new Binding(nameof(DcTableEntry.DisplayName)), ElementStyle = CellText(), Width = new DataGridLength(3, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Wiersze (źr. / cel)", Binding = new Binding(nameof(DcTableEntry.RowsText)), ElementStyle = CellText(right: true), Width = 130, SortMemberPath = nameof(DcTableEntry.SourceRows) });
        Style warn = CellText();
        warn.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("WarnFgBrush")));
        grid.Columns.Add(new DataGridTextColumn { Header = "Ustawienia", Binding = new Binding(nameof(DcTableEntry.SettingsText)), ElementStyle = warn, Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        // The settings panel shows a table only when exactly one row is highlighted. With none or
        // several highlighted, it is cleared.
        grid.SelectionChanged += (_, _) => ShowSettings(grid.SelectedItems.Count == 1 ? grid.SelectedItem as DcTableEntry : null);
        grid.PreviewKeyDown += (_, e) =>
        {
            // Space toggles all highlighted rows together. If every one is already ticked, they
            // are all unticked; otherwise all are ticked. For example, two ticked rows and one
            // unticked become three ticked.
            if (e.Key != Key.Space || grid.SelectedItems.Count <= 0) return;
            List<DcTableEntry> selected = grid.SelectedItems.Cast<DcTableEntry>().ToList();
            bool target = !selected.All(i => i.Selected);
            foreach (DcTableEntry item in selected) item.Selected = target;
            UpdateTablesInfo();
            e.Handled = true;
        };
        // Deferred, so the count is updated after the clicked checkbox has written its new value.
        grid.PreviewMouseLeftButtonUp += (_, _) => Dispatcher.BeginInvoke(UpdateTablesInfo);
        return grid;
    }

    private DataGrid CreateColumnGrid()
    {
        DataGrid grid = NewGrid();
        grid.ItemsSource = _columns;
        grid.SelectionMode = DataGridSelectionMode.Single;
        // Klucz is enabled only for columns present in both tables. Porównuj is enabled only for
        // those that are also not keys.
        grid.Columns.Add(CheckColumn("Klucz", nameof(ColumnRow.IsKey), "Kolumna klucza porównania (dopasowanie wierszy)", nameof(ColumnRow.InBoth)));
        grid.Columns.Add(CheckColumn("Porównuj", nameof(ColumnRow.Compare), "Porównuj wartości tej kolumny", nameof(ColumnRow.CompareEnabled)));
        grid.Columns[1].Width = 84;
        grid.Columns.Add(new DataGridTextColumn { Header = "Kolumna", Binding = new Binding(nameof(ColumnRow.Name)), ElementStyle = CellText(), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Typ", Binding = new Binding(nameof(ColumnRow.TypeText)), ElementStyle = CellText(mono: true), Width = 130 });
        Style muted = CellText();
        muted.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedBrush")));
        grid.Columns.Add(new DataGridTextColumn { Header = "Uwagi", Binding = new Binding(nameof(ColumnRow.Note)), ElementStyle = muted, Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        return grid;
    }

    private DataGrid CreateResultGrid()
    {
        DataGrid grid = NewGrid();
        grid.ItemsSource = _results;
        grid.SelectionMode = DataGridSelectionMode.Single;
        CheckBox header = new()
        {
            ToolTip = "Zaznacz / odznacz wszystkie",
            MinWidth = 0,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Include decides which results GenerateScript takes.
        header.Click += (_, _) => { foreach (DcTableResult r in _results) r.Include = header.IsChecked == true; };
        grid.Columns.Add(CheckColumn(header, nameof(DcTableResult.Include), "Uwzględnij w skrypcie"));
        grid.Columns.Add(new DataGridTextColumn { Header = "Tabela", Binding = new Binding(nameof(DcTableResult.DisplayName)), ElementStyle = CellText(), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        Style status = CellText();
        status.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        // Status colours are chosen by exact StatusText strings, so a status text not in this list
        // gets no colour.
        foreach ((string text, string brush) in new[] { ("Identyczne", "SuccessBrush"), ("Błąd", "DangerBrush"), ("Różnice", "WarnFgBrush"), ("Różnice (częściowo)", "WarnFgBrush"), ("Przerwano", "DangerBrush") })
        {
            DataTrigger t = new() { Binding = new Binding(nameof(DcTableResult.StatusText)), Value = text };
            t.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(brush)));
            status.Triggers.Add(t);
        }
        SelectedForeground(status);
        grid.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new Binding(nameof(DcTableResult.StatusText)), ElementStyle = status, Width = 140 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Źródło", Binding = new Binding(nameof(DcTableResult.SourceRows)) { StringFormat = "N0", ConverterCulture = DataCompare.Pl }, ElementStyle = CellText(right: true), Width = 108 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Cel", Binding = new Binding(nameof(DcTableResult.TargetRows)) { StringFormat = "N0", ConverterCulture = DataCompare.Pl }, ElementStyle = CellText(right: true), Width = 108 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Identyczne", Binding = new Binding(nameof(DcTableResult.Identical)) { StringFormat = "N0", ConverterCulture = DataCompare.Pl }, ElementStyle = CellText(right: true), Width = 108 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Tylko w źródle", Binding = new Binding(nameof(DcTableResult.OnlyInSource)) { StringFormat = "N0", ConverterCulture = DataCompare.Pl }, ElementStyle = CellText(right: true), Width = 108 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Tylko w celu", Binding = new Binding(nameof(DcTableResult.OnlyInTarget)) { StringFormat = "N0", ConverterCulture = DataCompare.Pl }, ElementStyle = CellText(right: true), Width = 108 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Różni się", Binding = new Binding(nameof(DcTableResult.Different)) { StringFormat = "N0", ConverterCulture = DataCompare.Pl }, ElementStyle = CellText(right: true), Width = 108 });
        // Elapsed is shown as minutes, seconds and tenths, for example 1:05.3.
        grid.Columns.Add(new DataGridTextColumn { Header = "Czas", Binding = new Binding(nameof(DcTableResult.Elapsed)) { StringFormat = "m\\:ss\\.f" }, ElementStyle = CellText(right: true), Width = 65 });
        Style notes = CellText();
        notes.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedBrush")));
        notes.Setters.Add(new Setter(ToolTipProperty, new Binding(nameof(DcTableResult.NoteText))));
        grid.Columns.Add(new DataGridTextColumn { Header = "Uwagi", Binding = new Binding(nameof(DcTableResult.NoteText)), ElementStyle = notes, Width = new DataGridLength(3, DataGridLengthUnitType.Star) });
        grid.SelectionChanged += (_, _) => ShowRows();
        return grid;
    }

    private DataGrid CreateRowGrid()
    {
        DataGrid grid = NewGrid();
        grid.SelectionMode = DataGridSelectionMode.Extended;
        grid.FontFamily = CodeFont;
        grid.FontSize = 12.5;
        grid.ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader;
        // Whole rows are tinted when they exist on one side only. Rows that differ keep the normal
        // background, and their changed cells are tinted through the per-column cell style that
        // ShowRows adds.
        Style rowStyle = new(typeof(DataGridRow));
        foreach ((DcRowStatus status, Brush bg) in new[] { (DcRowStatus.OnlyInSource, AddedBg), (DcRowStatus.OnlyInTarget, RemovedBg) })
        {
            DataTrigger t = new() { Binding = new Binding(nameof(RowView.Kind)), Value = status };
            t.Setters.Add(new Setter(BackgroundProperty, bg));
            rowStyle.Triggers.Add(t);
        }
        grid.RowStyle = rowStyle;
        return grid;
    }

    // --------------------------------------------------------------- opcje

    private string? PasswordFor(ConnectionProfile p)
    {
        // Integrated authentication needs no password.
        if (p.Auth == DbAuth.Integrated) return null;
        if (_passwords.TryGetValue(p, out string? pwd)) return pwd;
        // A null result is not cached, so the next call asks again.
        pwd = _passwordFor(p);
        if (pwd is not null) _passwords[p] = pwd;
        return pwd;
    }

    private bool TryGetConnection(ConnectionProfile p, string? database, out string connectionString)
    {
        // Returns false only when a password is needed and none was given; connectionString is
        // then empty. A null database gives the server-level connection used for listing
        // databases.
        connectionString = "";
        string? password = null;
        if (p.Auth != DbAuth.Integrated)
        {
            password = PasswordFor(p);
            if (password is null) return false;
        }
        connectionString = p.BuildConnectionString(password, database);
        return true;
    }

    private async void LoadDatabasesAsync(Side side)
    {
        if (side.Profile.SelectedItem is not ConnectionProfile p) return;
        // Capturing the new version lets the code after the await tell whether another load for
        // this side began in the meantime, for example after a quick second profile change.
        int version = ++side.LoadVersion;
        side.Info.Text = p.Description;
        // The database to reselect is whatever the box already shows, falling back to the
        // profile's own database.
        string wanted = side.Database.Text;
        if (string.IsNullOrWhiteSpace(wanted)) wanted = p.Database ?? "";
        if (!TryGetConnection(p, null, out string cs)) { side.Info.Text = p.Description + " – nie podano hasła"; return; }
        side.Info.Text = p.Description + " – wczytywanie listy baz…";
        try
        {
            List<string> names = await Task.Run(async () =>
            {
                List<string> list = [];
                await using SqlConnection conn = new(cs);
                await conn.OpenAsync();
                // Lists only online databases (state 0) that the login can access, sorted by name.
                await using SqlCommand cmd = new("SELECT name FROM sys.databases WHERE HAS_DBACCESS(name) = 1 AND state = 0 ORDER BY name", conn);
                await using SqlDataReader r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync()) list.Add(r.GetString(0));
                return list;
            });
            if (version != side.LoadVersion) return;
            side.Database.ItemsSource = names;
            // Reselects the wanted name case-insensitively. If it is absent, the first database is
            // picked only when the box is empty, so a typed name that is not in the list stays as
            // typed.
            string? match = names.FirstOrDefault(n => n.Equals(wanted, StringComparison.OrdinalIgnoreCase));
            if (match is not null) side.Database.SelectedItem = match;
            else if (string.IsNullOrWhiteSpace(side.Database.Text) && names.Count > 0) side.Database.SelectedIndex = 0;
            side.Info.Text = $"{p.Description}{(p.IsProduction ? " · PRODUKCJA" : "")} – baz: {names.Count}";
            // The selected database may have changed, so the table list is reloaded if the sides
            // no longer match it.
            MaybeReloadTables();
        }
        catch (Exception ex)
        {
            if (version != side.LoadVersion) return;
            // Forgetting the cached password makes the next attempt ask for it again.
            _passwords.Remove(p);
            side.Database.ItemsSource = null;
            side.Info.Text = p.Description + " – błąd: " + DataCompare.FirstLine(ex.Message);
        }
    }

    private void SwapSides()
    {
        // Database names are swapped before the profiles, so the LoadDatabasesAsync started by the
        // profile change takes the swapped name as the database to reselect. With the same profile
        // on both sides, only the names change and no database list is reloaded.
        object? sp = _source.Profile.SelectedItem, tp = _target.Profile.SelectedItem;
        string sdb = _source.Database.Text, tdb = _target.Database.Text;
        _source.Database.Text = tdb;
        _target.Database.Text = sdb;
        if (!ReferenceEquals(sp, tp))
        {
            _source.Profile.SelectedItem = tp;
            _target.Profile.SelectedItem = sp;
        }
        // zmiana połączenia może nadpisać nazwy baz – przywróć
        _source.Database.Text = tdb;
        _target.Database.Text = sdb;
        // Old results describe the previous direction, so they, the row grid and the summary are
        // cleared.
        _results.Clear();
        ShowRows();
        UpdateResultSummary();
        // Called directly because the profiles may not have changed at all. Since the swapped key
        // differs, it reloads the common tables.
        LoadTablesAsync();
        _status.Text = "Strony zamienione – kliknij „Porównaj”.";
    }

    private bool TryGetSides(out ConnectionProfile sp, out string sdb, out string scs, out ConnectionProfile tp, out string tdb, out string tcs, bool quiet)
    {
        // Checks in order: both profiles, both database names, that the two sides are not one
        // database, and that passwords are available. The first failed check returns false and,
        // unless quiet, explains why in the status line.
        sp = tp = null!;
        sdb = tdb = scs = tcs = "";
        if (_source.Profile.SelectedItem is not ConnectionProfile a || _target.Profile.SelectedItem is not ConnectionProfile b)
        {
            if (!quiet) _status.Text = "Wybierz połączenie po obu stronach.";
            return false;
        }
        sp = a; tp = b;
        sdb = _source.Database.Text.Trim();
        tdb = _target.Database.Text.Trim();
        if (sdb.Length == 0 || tdb.Length == 0)
        {
            if (!quiet) _status.Text = "Wybierz bazę po obu stronach.";
            return false;
        }
        // Server names are compared trimmed and case-insensitively, as are database names.
        if (a.Server.Trim().Equals(b.Server.Trim(), StringComparison.OrdinalIgnoreCase) && sdb.Equals(tdb, StringComparison.OrdinalIgnoreCase))
        {
            if (!quiet) _status.Text = "Źródło i cel wskazują tę samą bazę – wybierz inną bazę docelową.";
            return false;
        }
        if (!TryGetConnection(a, sdb, out scs) || !TryGetConnection(b, tdb, out tcs))
        {
            if (!quiet) _status.Text = "Anulowano – nie podano hasła.";
            return false;
        }
        return true;
    }

    private void MaybeReloadTables()
    {
        // Reloads only when the chosen servers or databases differ from those the current list was
        // loaded for.
        if (CurrentSidesKey() != _tablesKey) LoadTablesAsync();
    }

    /// <summary>
    /// Joins both servers and both databases with '|' into one string, which changes whenever any
    /// of the four does.
    /// </summary>
    private string CurrentSidesKey() => (_source.Profile.SelectedItem as ConnectionProfile)?.Server + "|" + _source.Database.Text.Trim() + "|"
        + ((_target.Profile.SelectedItem as ConnectionProfile)?.Server + "|" + _target.Database.Text.Trim()).ToUpperInvariant();

    private async void LoadTablesAsync()
    {
        // Quiet because it runs on every selection change; an incomplete choice just leaves the
        // list as it is.
        if (!TryGetSides(out ConnectionProfile sp, out string sdb, out string scs, out _, out string tdb, out string tcs, quiet: true))
            return;
        string key = CurrentSidesKey();
        // Skips the load when this pair is already listed. An empty list for the same key is
        // loaded again.
        if (key == _tablesKey && _tables.Count > 0) return;
        // The key is recorded before loading, so MaybeReloadTables does not start a second load
        // for the same pair while this one runs.
        _tablesKey = key;
        int version = ++_tablesVersion;

        // Ticks are kept by name across reloads, so tables ticked before a database change stay
        // ticked when they also exist in the new pair.
        HashSet<string> previouslySelected = new(_tables.Where(t => t.Selected).Select(t => t.DisplayName), StringComparer.OrdinalIgnoreCase);
        _tablesInfo.Text = "Wczytywanie listy tabel…";
        try
        {
            // Both sides are listed concurrently on the thread pool, and this listing cannot be
            // cancelled.
            Task<List<(string Schema, string Name, long Rows)>> srcTask = Task.Run(() => DataCompare.LoadTablesAsync(scs, CancellationToken.None));
            Task<List<(string Schema, string Name, long Rows)>> tgtTask = Task.Run(() => DataCompare.LoadTablesAsync(tcs, CancellationToken.None));
            List<(string Schema, string Name, long Rows)> src = await srcTask;
            List<(string Schema, string Name, long Rows)> tgt = await tgtTask;
            if (version != _tablesVersion) return;

            // Target tables are keyed by schema.name. Names differing only in letter case collapse
            // to the first one.
            Dictionary<string, (string Schema, string Name, long Rows)> tgtMap = tgt
                .GroupBy(t => t.Schema + "." + t.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // Cached metadata belongs to the previous databases and is dropped, while _specs is
            // kept.
            _meta.Clear();
            _tables.Clear();
            HashSet<string> srcNames = new(StringComparer.OrdinalIgnoreCase);
            foreach ((string Schema, string Name, long SrcRows) s in src)
            {
                string full = s.Schema + "." + s.Name;
                srcNames.Add(full);
                // Tables that exist only in the source are skipped here and counted below.
                if (!tgtMap.TryGetValue(full, out (string Schema, string Name, long Rows) tgtInfo)) continue;
                DcTableEntry e = new()
                {
                    Schema = s.Schema,
                    Name = s.Name,
                    SourceRows = s.SrcRows,
                    TargetRows = tgtInfo.Rows
                };
                e.Selected = previouslySelected.Contains(full);
                // Ticking a table in the grid updates the count line through this handler.
                e.PropertyChanged += (_, a) => { if (a.PropertyName == nameof(DcTableEntry.Selected)) UpdateTablesInfo(); };
                UpdateSettingsText(e);
                _tables.Add(e);
            }
            // Example: source tables A, B, C and target tables B, C, D give common tables B and C,
            // one table only in the source and one only in the target.
            _onlyInSourceTables = src.Count(s => !tgtMap.ContainsKey(s.Schema + "." + s.Name));
            _onlyInTargetTables = tgt.Count(t => !srcNames.Contains(t.Schema + "." + t.Name));
            ApplyDefaultTable();
            UpdateTablesInfo();
            _status.Text = $"Tabele wspólne dla {sdb} i {tdb}: {_tables.Count}. Zaznacz tabele do porównania.";
        }
        catch (Exception ex)
        {
            if (version != _tablesVersion) return;
            // Clearing the key lets the next selection change or MaybeReloadTables retry.
            _tablesKey = "";
            _tablesInfo.Text = "Błąd wczytywania tabel: " + DataCompare.FirstLine(ex.Message);
        }
    }

    /// <summary>Zaznacza (raz, po pierwszym wczytaniu tabel) tabelę wskazaną przy otwarciu.</summary>
    private void ApplyDefaultTable()
    {
        // The flag is set before searching, so a name that is not among the common tables is not
        // looked for again after later reloads.
        if (_defaultApplied || _defaultTable is null) return;
        _defaultApplied = true;
        // Brackets are removed. The last dot-separated part is the table name and the one before
        // it the schema, so '[dbo].[Orders]' and 'db.dbo.Orders' both give dbo and Orders. A bare
        // 'Orders' matches the first common table of that name in any schema.
        string[] parts = _defaultTable.Replace("[", "").Replace("]", "").Split('.');
        string name = parts[^1], schema = parts.Length > 1 ? parts[^2] : null!;
        DcTableEntry? e = _tables.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
            && (schema is null || t.Schema.Equals(schema, StringComparison.OrdinalIgnoreCase)));
        if (e is null) return;
        e.Selected = true;
        // Highlighting the entry also opens its settings through the grid's SelectionChanged.
        _tableGrid.SelectedItem = e;
        _tableGrid.ScrollIntoView(e);
    }

    private bool MatchesTable(DcTableEntry e)
    {
        // Both conditions must hold: when the Only ticked box is on, unticked entries are hidden,
        // and a non-empty filter must occur somewhere in DisplayName, ignoring case.
        if (_onlySelected?.IsChecked == true && !e.Selected) return false;
        string filter = _tableFilter?.Text.Trim() ?? "";
        return filter.Length == 0 || e.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }

    private void UpdateTablesInfo()
    {
        if (_tablesInfo is null) return;
        int selected = _tables.Count(t => t.Selected);
        int extra = _onlyInSourceTables + _onlyInTargetTables;
        _tablesInfo.Text = $"Tabel wspólnych: {_tables.Count}  ·  zaznaczonych: {selected}"
            + (extra > 0 ? $"  ·  tylko w źródle: {_onlyInSourceTables}, tylko w celu: {_onlyInTargetTables} (pominięte)" : "");
    }

    /// <summary>Uzgodnione ustawienia tabeli (domyślne tworzone przy pierwszym użyciu).</summary>
    private DcTableSpec GetSpec(DcTableEntry e)
    {
        // Every table that is compared or opened in the settings panel gets its spec here.
        // CompareAsync passes these same objects to the comparison, so the panel's edits take
        // effect on the next run.
        if (!_specs.TryGetValue(e.DisplayName, out DcTableSpec? s))
        {
            s = new DcTableSpec { Schema = e.Schema, Name = e.Name };
            _specs[e.DisplayName] = s;
        }
        return s;
    }

    private void UpdateSettingsText(DcTableEntry e)
    {
        // Summary for the table list's settings column. A table without a spec, or with a spec
        // holding no overrides, shows nothing. For a key of Id and Code, two excluded columns and
        // a WHERE, it reads 'klucz: Id, Code · pominięte: 2 · WHERE'.
        if (!_specs.TryGetValue(e.DisplayName, out DcTableSpec? s)) { e.SettingsText = ""; return; }
        List<string> parts = [];
        if (s.KeyColumns is { Count: > 0 }) parts.Add("klucz: " + string.Join(", ", s.KeyColumns));
        if (s.Excluded.Count > 0) parts.Add("pominięte: " + s.Excluded.Count);
        if (s.ForceIncluded.Count > 0) parts.Add("włączone techn.: " + s.ForceIncluded.Count);
        if (!string.IsNullOrWhiteSpace(s.Where)) parts.Add("WHERE");
        e.SettingsText = string.Join(" · ", parts);
    }

    /// <summary>Wczytuje metadane obu stron i buduje panel ustawień tabeli. Metadane tabeli są
    /// wczytywane raz i zapamiętywane (zmiana połączenia/bazy czyści pamięć podręczną).</summary>
    private async void ShowSettings(DcTableEntry? e)
    {
        // The entry is recorded first, so the _where handler would write into this table's spec.
        // The flag around clearing the box stops that from erasing the table's saved WHERE.
        _settingsEntry = e;
        int version = ++_settingsVersion;
        _columns.Clear();
        _loadingSettings = true;
        _where.Text = "";
        _loadingSettings = false;
        // The panel stays disabled until BuildColumnRows has built the columns for this table.
        _settingsBody.IsEnabled = false;
        _resetSettings.IsEnabled = false;
        _where.IsEnabled = e is not null;
        if (e is null)
        {
            _settingsTitle.Text = "Ustawienia tabeli";
            _settingsInfo.Text = "Wybierz jedną tabelę z listy, aby ustawić klucz, kolumny i filtr WHERE.";
            return;
        }
        _settingsTitle.Text = "Ustawienia: " + e.DisplayName;

        {
            // The saved WHERE is shown at once, before the column metadata arrives.
            DcTableSpec spec = GetSpec(e);
            _loadingSettings = true;
            _where.Text = spec.Where ?? "";
            _loadingSettings = false;
            _settingsInfo.Text = "Wczytywanie kolumn…";
        }
        try
        {
            // Metadata is loaded only on a cache miss. A later selection of the same table reuses
            // it without a query.
            if (!_meta.TryGetValue(e.DisplayName, out (DcTableInfo? Src, DcTableInfo? Tgt) meta))
            {
                if (!TryGetSides(out ConnectionProfile _, out string _, out string scs, out _, out _, out string tcs, quiet: true))
                {
                    _settingsInfo.Text = "Wybierz połączenia i bazy po obu stronach.";
                    return;
                }
                // Source and target metadata are read concurrently. A null result is treated by
                // BuildColumnRows as the table missing on that side.
                Task<DcTableInfo?> srcTask = Task.Run(() => DataCompare.LoadTableAsync(scs, e.Schema, e.Name, CancellationToken.None));
                Task<DcTableInfo?> tgtTask = Task.Run(() => DataCompare.LoadTableAsync(tcs, e.Schema, e.Name, CancellationToken.None));
                DcTableInfo? srcInfo = await srcTask;
                DcTableInfo? tgtInfo = await tgtTask;
                meta = (srcInfo, tgtInfo);
                // The cache is filled before the version check, so a superseded load still serves
                // a later selection of the same table.
                _meta[e.DisplayName] = meta;
            }
            if (version != _settingsVersion) return;
            DcTableSpec spec = GetSpec(e);
            BuildColumnRows(e, spec, meta.Src, meta.Tgt);
        }
        catch (Exception ex)
        {
            if (version != _settingsVersion) return;
            _settingsInfo.Text = "Błąd: " + DataCompare.FirstLine(ex.Message);
        }
    }

    private void BuildColumnRows(DcTableEntry e, DcTableSpec spec, DcTableInfo? src, DcTableInfo? tgt)
    {
        _columns.Clear();
        // Without metadata on both sides, no rows are built and the panel stays disabled, leaving
        // only the message.
        if (src is null || tgt is null)
        {
            _settingsInfo.Text = src is null ? "Tabela nie istnieje w źródle." : "Tabela nie istnieje w celu.";
            return;
        }
        // DataCompare.ResolveKey gives the key in use for this spec and source table, plus its
        // name for the message. Its columns start ticked as keys.
        IReadOnlyList<string>? effectiveKey = DataCompare.ResolveKey(spec, src, out string keyName);
        HashSet<string> keySet = new(effectiveKey ?? [], StringComparer.OrdinalIgnoreCase);
        bool skipTechnical = _chkTechnical.IsChecked == true;
        foreach (DcColumn col in src.Columns)
        {
            // Columns are matched by name. A differing type text is noted with the target's type.
            DcColumn? tgtCol = tgt.Column(col.Name);
            List<string> notes = [];
            if (tgtCol is null) notes.Add("tylko w źródle");
            else if (!tgtCol.TypeText.Equals(col.TypeText, StringComparison.OrdinalIgnoreCase)) notes.Add("w celu: " + tgtCol.TypeText);
            if (col.IsIdentity) notes.Add("IDENTITY");
            if (col.IsComputed) notes.Add("wyliczana");
            // Rowversion columns are noted only as rowversion. Other technical columns get the
            // technical note unless they are computed, which already has its own note.
            if (col.IsRowVersion) notes.Add("rowversion");
            else if (DataCompare.IsTechnical(col) && !col.IsComputed) notes.Add("techniczna");
            ColumnRow row = new()
            {
                Column = col,
                Note = string.Join(", ", notes),
                InBoth = tgtCol is not null
            };
            // Compare starts ticked only for columns present in the target that the spec does not
            // exclude under the current technical-column setting.
            row.SetSilently(keySet.Contains(col.Name), tgtCol is not null && !spec.IsExcluded(col, skipTechnical));
            // The callback captures this entry, spec and source metadata. OnColumnRowChanged
            // ignores it once another table is shown.
            row.Changed = () => OnColumnRowChanged(e, spec, src);
            _columns.Add(row);
        }
        // kolumny istniejące tylko w celu (tylko do wglądu – nie biorą udziału w porównaniu)
        foreach (DcColumn col in tgt.Columns.Where(c => src.Column(c.Name) is null))
        {
            // Target-only columns get no Changed callback and have InBoth false, so both their
            // checkboxes are disabled and they never enter the spec.
            ColumnRow row = new()
            {
                Column = col,
                Note = "tylko w celu (pomijana)",
                InBoth = false
            };
            _columns.Add(row);
        }
        _settingsBody.IsEnabled = true;
        _resetSettings.IsEnabled = true;
        _settingsInfo.Text = DescribeKey(spec, src, tgt, keyName, effectiveKey);
    }

    private static string DescribeKey(DcTableSpec spec, DcTableInfo src, DcTableInfo tgt, string? keyName, IReadOnlyList<string>? key)
    {
        // With no key, the message asks the user to tick key columns. When the spec has no key of
        // its own and the source's default key is not a primary key, it adds that a unique index
        // is used. Row counts appear as estimates for both sides, and target triggers are
        // mentioned when there are any.
        string msg = key is { Count: > 0 }
            ? $"Klucz porównania: {keyName} [{string.Join(", ", key!)}]."
            : "⚠ Brak klucza głównego i indeksu unikalnego – zaznacz w kolumnie „Klucz” kolumny jednoznacznie identyfikujące wiersz.";
        if (spec.KeyColumns is null && src.DefaultKey is { IsPrimaryKey: false } alt)
            msg += $" Tabela nie ma PK – użyto indeksu unikalnego {alt.Name}.";
        msg += $"  Wiersze: ~{src.RowEstimate:N0} / ~{tgt.RowEstimate:N0}.";
        if (tgt.TriggerCount > 0) msg += $"  Wyzwalacze w celu: {tgt.TriggerCount}.";
        return msg;
    }

    /// <summary>Kolumna klucza lub flaga kolumny zmieniona w panelu – aktualizuje specyfikację.</summary>
    private void OnColumnRowChanged(DcTableEntry e, DcTableSpec spec, DcTableInfo src)
    {
        // Stale rows of a previously shown table must not rewrite that table's spec.
        if (!ReferenceEquals(_settingsEntry, e)) return;
        // Only columns present in both tables can be keys.
        List<string> selected = _columns.Where(c => c.IsKey && c.InBoth).Select(c => c.Name).ToList();
        IReadOnlyList<string>? def = src.DefaultKey?.Columns;
        // KeyColumns stays null when the ticked keys equal the default key in any order or letter
        // case, so the spec keeps following the default. Example: with default [Id], ticking Code
        // as well stores [Id, Code], and unticking Code again stores null. When nothing is ticked,
        // the result is empty or null, and the next line makes it null either way.
        spec.KeyColumns = def is not null && selected.Count == def.Count && selected.All(k => def.Contains(k, StringComparer.OrdinalIgnoreCase))
            ? null
            : selected.Count > 0 ? selected : def is not null ? [] : null;
        if (spec.KeyColumns is { Count: 0 }) spec.KeyColumns = null;
        bool skipTechnical = _chkTechnical.IsChecked == true;
        // Excluded and ForceIncluded record only deviations from the technical-column rule
        // currently in effect. With skipping on, a ticked technical column is force-included and
        // an unticked ordinary column is excluded; columns that follow the rule are not stored.
        spec.Excluded.Clear();
        spec.ForceIncluded.Clear();
        foreach (ColumnRow row in _columns.Where(c => c.InBoth && !c.IsKey))
        {
            bool technical = DataCompare.IsTechnical(row.Column);
            bool shouldCompare = !(skipTechnical && technical);
            if (row.Compare == shouldCompare) continue;
            if (!row.Compare) spec.Excluded.Add(row.Name);
            else spec.ForceIncluded.Add(row.Name);
        }
        UpdateSettingsText(e);
        if (_meta.TryGetValue(e.DisplayName, out (DcTableInfo? Src, DcTableInfo? Tgt) m) && m.Src is not null && m.Tgt is not null)
        {
            IReadOnlyList<string>? effective = DataCompare.ResolveKey(spec, m.Src, out string keyName);
            // With no key ticked, the message is built without a key, so it shows the no-key
            // warning.
            if (selected.Count == 0 && def is not null) effective = null;
            _settingsInfo.Text = DescribeKey(spec, m.Src, m.Tgt, keyName, selected.Count == 0 ? null : effective);
        }
    }

    /// <summary>Odświeża kolumnę „Porównuj” według reguł kolumn technicznych.</summary>
    private void RefreshColumnRows()
    {
        // Runs only when the shown table's metadata is cached; otherwise the panel is still
        // loading and BuildColumnRows will read the box itself.
        if (_settingsEntry is null || !_meta.TryGetValue(_settingsEntry.DisplayName, out (DcTableInfo? Src, DcTableInfo? Tgt) m))
            return;
        DcTableSpec spec = GetSpec(_settingsEntry);
        bool skipTechnical = _chkTechnical.IsChecked == true;
        // Compare flags are recomputed silently from the unchanged spec, so the spec's stored
        // deviations stay as they were.
        foreach (ColumnRow row in _columns.Where(c => c.InBoth))
            row.SetSilently(row.IsKey, !spec.IsExcluded(row.Column, skipTechnical));
    }

    private void ResetSettings()
    {
        if (_settingsEntry is null) return;
        // Dropping the spec and reopening the panel makes GetSpec create a default one, and the
        // rows are rebuilt from the cached metadata.
        _specs.Remove(_settingsEntry.DisplayName);
        UpdateSettingsText(_settingsEntry);
        ShowSettings(_settingsEntry);
    }

    private long ParseLimit()
    {
        // All non-digit characters are dropped: '1 000 000' gives 1000000 and '2,5k' gives 25.
        // Text with no digits, or with too many to fit a long, falls back to 1000000.
        string digits = new(_limit.Text.Where(char.IsDigit).ToArray());
        return long.TryParse(digits, out long n) ? n : 1_000_000;
    }

    private void SetBusy(bool busy)
    {
        // _cancel is set before UpdateResultSummary runs, because that method treats a disabled
        // Cancel button as idle when it enables the script and report buttons.
        _compare.IsEnabled = _loadTables.IsEnabled = !busy;
        _cancel.IsEnabled = busy;
        _progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        UpdateResultSummary();
        Cursor = busy ? Cursors.AppStarting : null;
    }

    private async void CompareAsync()
    {
        // Not quiet, because a click should explain why nothing starts.
        if (!TryGetSides(out ConnectionProfile sp, out string sdb, out string scs, out ConnectionProfile tp, out string tdb, out string tcs, quiet: false))
            return;
        List<DcTableEntry> selected = _tables.Where(t => t.Selected).ToList();
        // With nothing ticked, the table highlighted in the list is ticked and compared.
        if (selected.Count == 0)
        {
            DcTableEntry? current = _tableGrid.SelectedItem as DcTableEntry;
            if (current is not null) { current.Selected = true; selected.Add(current); }
        }
        if (selected.Count == 0)
        {
            _status.Text = _tables.Count == 0 ? "Najpierw wczytaj listę tabel." : "Zaznacz co najmniej jedną tabelę do porównania.";
            return;
        }
        // Options are read once here, so changing the boxes during the run does not affect it.
        DcOptions opt = new()
        {
            IgnoreCaseAndTrailingSpaces = _chkIgnoreCase.IsChecked == true,
            SkipTechnical = _chkTechnical.IsChecked == true,
            NoLock = _chkNoLock.IsChecked == true,
            RowLimit = ParseLimit()
        };
        List<DcTableSpec> specs = selected.Select(GetSpec).ToList();

        // Any earlier comparison is cancelled. Its late progress reports are then ignored because
        // _cts no longer refers to its source.
        _cts?.Cancel();
        CancellationTokenSource cts = _cts = new CancellationTokenSource();
        CancellationToken token = cts.Token;
        _results.Clear();
        ShowRows();
        // Servers and databases are remembered for the script and report, which may be generated
        // after the boxes have changed.
        _srcServer = sp.Server.Trim(); _srcDb = sdb; _tgtServer = tp.Server.Trim(); _tgtDb = tdb; _tgtProduction = tp.IsProduction;

        SetBusy(true);
        _tabs.SelectedItem = _resultsTab;
        _progress.IsIndeterminate = true;
        DateTime start = DateTime.Now;

        // A Progress<T> created on the UI thread posts each report back to that thread, so the
        // handler can update controls.
        IProgress<DcProgress> rep = new Progress<DcProgress>(p =>
        {
            if (!ReferenceEquals(_cts, cts)) return; // raport z porównania uprzednio przerwanego
            // Progress follows the larger side. With table index 1 of 4 and 500 of an estimated
            // 1,000 rows read, the bar shows (1 + 0.5) / 4 = 0.375. The Min stops an
            // underestimated table from passing the next table's start, and without an estimate
            // the bar stays indeterminate.
            double estimate = Math.Max(p.SourceEstimate, p.TargetEstimate);
            long done = Math.Max(p.SourceRows, p.TargetRows);
            if (estimate > 0)
            {
                _progress.IsIndeterminate = false;
                _progress.Value = (p.TableIndex + Math.Min(1, done / estimate)) / p.TableCount;
            }
            _status.Text = $"Tabela {p.TableIndex + 1}/{p.TableCount} {p.Table}: źródło {p.SourceRows:N0}" +
                (p.SourceEstimate > 0 ? $" / ~{p.SourceEstimate:N0}" : "") +
                $", cel {p.TargetRows:N0}" +
                (p.TargetEstimate > 0 ? $" / ~{p.TargetEstimate:N0}" : "") +
                $", różnic: {p.Differences:N0}";
        });

        try
        {
            // One budget of stored differences is shared by all tables. Each CompareTable call
            // receives what is left by ref, and the remainder feeds the next table.
            int maxStored = new DcOptions().MaxStoredDiffs;
            for (int i = 0; i < specs.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                DcTableSpec spec = specs[i];
                int idx = i;
                rep.Report(new DcProgress(idx, specs.Count, spec.Schema + "." + spec.Name, 0, 0, 0, 0, 0));
                int budget = maxStored;
                (DcTableResult result, int used) = await Task.Run(() =>
                {
                    // A lambda cannot capture a ref variable, so the budget is copied into b
                    // inside it and returned with the result.
                    int b = budget;
                    DcTableResult r = DataCompare.CompareTable(scs, tcs, spec, opt,
                        (sr, tr, se, te, d) => rep.Report(new DcProgress(idx, specs.Count, spec.Schema + "." + spec.Name, sr, tr, se, te, d)),
                        ref b, token);
                    return (r, b);
                });
                maxStored = used;
                // A table starts included in the script only if it compared without error and has
                // differences.
                result.Include = result.Ok && result.HasDifferences;
                _results.Add(result);
                DcTableResult? cur = _resultGrid.SelectedItem as DcTableResult;
                // The first result is selected, and later the first differing result replaces a
                // selection without differences, so the row grid tends to show a table that has
                // rows to see.
                if (_results.Count == 1 || (cur is null || !cur.HasDifferences) && result.HasDifferences)
                    _resultGrid.SelectedItem = result;
                UpdateResultSummary();
                // A table that CompareTable reports as cancelled ends the loop, and the remaining
                // tables are not started.
                if (result.Cancelled) break;
            }
            List<DcTableResult> partial = _results.Where(r => r.Partial).ToList();
            int failed = _results.Count(r => r.Error is not null);
            // The status line notes cancellation, errors, tables that hit the row limit, and
            // results whose stored differences were cut short.
            _status.Text = (token.IsCancellationRequested ? "Przerwano porównanie. " : "")
                + $"Porównano {_results.Count} tab. ({_srcServer} / {_srcDb} → {_tgtServer} / {_tgtDb}) "
                + $"w {(DateTime.Now - start).TotalSeconds:0.0} s."
                + (failed > 0 ? $"  Błędy: {failed}." : "")
                + (partial.Count > 0 ? $"  ⚠ Limit wierszy osiągnięty: {string.Join(", ", partial.Select(r => r.DisplayName))} – wynik częściowy." : "")
                + (_results.Any(r => r.RowsTruncated) ? "  ⚠ Zbyt wiele różnic – nie wszystkie zapamiętano." : "");
            // The limit dialog is not shown after a cancel.
            if (partial.Count > 0 && !token.IsCancellationRequested)
                MessageBox.Show(this, $"Osiągnięto limit {opt.RowLimit:N0} wierszy na stronę dla: {string.Join(", ", partial.Select(r => r.DisplayName))}.\n\n" +
                    "Wynik (i skrypt) obejmuje tylko wiersze do ostatniego porównanego klucza. " +
                    "Zwiększ limit (0 = bez limitu) albo zawęź porównanie filtrem WHERE.",
                    Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (OperationCanceledException) { _status.Text = "Przerwano porównanie."; }
        catch (Exception ex)
        {
            _status.Text = "Błąd: " + DataCompare.FirstLine(ex.Message);
            // After a SQL error, both cached passwords are forgotten so the next run asks again.
            if (ex is SqlException) { _passwords.Remove(sp); _passwords.Remove(tp); }
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Only the run that still owns _cts clears it, so a finishing older run cannot detach
            // a newer one.
            if (ReferenceEquals(_cts, cts)) _cts = null;
            SetBusy(false);
        }
    }

    private void UpdateResultSummary()
    {
        if (_resultSummary is null) return;
        // Totals cover all listed results, including failed and partial ones.
        if (_results.Count == 0)
        {
            _resultSummary.Text = "";
            _script.IsEnabled = _copy.IsEnabled = false;
            return;
        }
        long onlySrc = _results.Sum(r => r.OnlyInSource), onlyTgt = _results.Sum(r => r.OnlyInTarget), different = _results.Sum(r => r.Different), identical = _results.Sum(r => r.Identical);
        _resultSummary.Text = $"Tabel: {_results.Count}  ·  identyczne wiersze: {identical:N0}  ·  tylko w źródle: {onlySrc:N0}  ·  " +
            $"tylko w celu: {onlyTgt:N0}  ·  różni się: {different:N0}";
        _resultSummary.ToolTip = _resultSummary.Text;
        // Busy state is read from the Cancel button, which SetBusy enables only while comparing.
        bool ready = !_cancel.IsEnabled;
        _script.IsEnabled = ready && _results.Any(r => r.Ok && r.HasDifferences);
        _copy.IsEnabled = ready;
    }

    // ------------------------------------------------------- wyniki / szczegół

    private void ShowRows()
    {
        // The row grid is rebuilt from scratch each time, because its columns depend on the
        // selected table and on the changed-columns box.
        if (_rowGrid is null) return;
        _rowGrid.ItemsSource = null;
        _rowGrid.Columns.Clear();
        _rowsView = null;
        // A result with no columns shows its error text, if it has one.
        if (_resultGrid.SelectedItem is not DcTableResult t || t.Columns.Count == 0)
        {
            _rowInfo.Text = (_resultGrid.SelectedItem as DcTableResult)?.Error is { } e ? "Błąd: " + e : "";
            return;
        }
        int keyCount = t.KeyCount;
        HashSet<int> changedSet = [];
        // Union of the column indexes changed in any stored row.
        foreach (DcDiffRow r in t.Rows)
            if (r.Changed is not null)
                foreach (int i in r.Changed) changedSet.Add(i);
        // Hiding unchanged columns applies only when some row has changes. A table whose
        // differences are all missing rows shows every column.
        bool onlyChanged = _onlyChangedCols.IsChecked == true && changedSet.Count > 0;
        // Key columns, the first keyCount indexes, are always kept. Example: six columns, one key,
        // and changes in columns 3 and 5 give [0, 3, 5].
        _rowColumns = [.. Enumerable.Range(0, t.Columns.Count).Where(i => i < keyCount || !onlyChanged || changedSet.Contains(i))];

        Style cell = CellText(mono: false);
        cell.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        // The status column uses the window's regular font instead of the grid's code font.
        cell.Setters.Add(new Setter(TextBlock.FontFamilyProperty, base.FontFamily));
        foreach ((DcRowStatus status, string brush) in new[] { (DcRowStatus.OnlyInSource, "SuccessBrush"), (DcRowStatus.OnlyInTarget, "DangerBrush"), (DcRowStatus.Different, "WarnFgBrush") })
        {
            DataTrigger tg = new() { Binding = new Binding(nameof(RowView.Kind)), Value = status };
            tg.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(brush)));
            cell.Triggers.Add(tg);
        }
        SelectedForeground(cell);
        _rowGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Status",
            Binding = new Binding(nameof(RowView.Status)),
            ElementStyle = cell,
            Width = 110,
            SortMemberPath = nameof(RowView.Kind)
        });
        for (int p = 0; p < _rowColumns.Length; p++)
        {
            int i = _rowColumns[p];
            DcColumn col = t.Columns[i];
            TextBlock header = new() { Text = col.Name };
            // Key headers are bold, and columns left out of the comparison are dimmed and given a
            // tooltip.
            if (i < keyCount) header.FontWeight = FontWeights.Bold;
            else if (!t.Compared[i])
            {
                header.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
                header.ToolTip = "Kolumna wyłączona z porównania";
            }
            // The binding paths use the grid position p, matching how MakeRowView fills Cells and
            // Hi.
            Style highlight = GridCellStyle($"Hi[{p}]");
            _rowGrid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding($"Cells[{p}]"),
                ElementStyle = CellText(mono: false),
                CellStyle = highlight,
                Width = new DataGridLength(1, DataGridLengthUnitType.Auto),
                MaxWidth = 420,
                MinWidth = 60
            });
        }
        // At most MaxDisplayRows views are built, and the status filter then works on that subset.
        List<RowView> shown = new(Math.Min(t.Rows.Count, MaxDisplayRows));
        foreach (DcDiffRow r in t.Rows.Take(MaxDisplayRows)) shown.Add(MakeRowView(t, r));
        _rowsView = new ListCollectionView(shown) { Filter = o => MatchesStatus((RowView)o) };
        _rowGrid.ItemsSource = _rowsView;
        UpdateRowInfo();
    }

    private RowView MakeRowView(DcTableResult t, DcDiffRow r)
    {
        string[] cells = new string[_rowColumns.Length];
        bool[] hi = new bool[_rowColumns.Length];
        for (int p = 0; p < _rowColumns.Length; p++)
        {
            int i = _rowColumns[p];
            // Changed cells of differing rows show both values as 'source  →  target', each cut to
            // 80 characters by DataCompare.Display, and are flagged for tinting. Other cells show
            // the source value, or the target value for target-only rows, cut to 160 characters.
            if (r.Status == DcRowStatus.Different && Array.IndexOf(r.Changed!, i) >= 0)
            {
                cells[p] = DataCompare.Display(r.Source![i], 80) + "  →  " + DataCompare.Display(r.Target![i], 80);
                hi[p] = true;
            }
            else cells[p] = DataCompare.Display((r.Source ?? r.Target)![i], 160);
        }
        return new RowView { Row = r, Cells = cells, Hi = hi };
    }

    /// <summary>
    /// Index 0 and any unknown index show every row.
    /// </summary>
    private bool MatchesStatus(RowView v) => _statusFilter.SelectedIndex switch
    {
        1 => v.Kind == DcRowStatus.OnlyInSource,
        2 => v.Kind == DcRowStatus.OnlyInTarget,
        3 => v.Kind == DcRowStatus.Different,
        _ => true
    };

    private void UpdateRowInfo()
    {
        DcTableResult? t = _resultGrid.SelectedItem as DcTableResult;
        if (t is null || _rowsView is null) { _rowInfo.Text = ""; return; }
        // The total comes from the result's counters, not the stored rows. It can therefore exceed
        // what the grid shows when stored differences were cut or the MaxDisplayRows cap applies.
        long total = t.OnlyInSource + t.OnlyInTarget + t.Different;
        string info = $"{t.DisplayName}: widoczne {_rowsView.Count:N0} z {total:N0} różnic";
        if (t.Rows.Count > MaxDisplayRows) info += $" (siatka pokazuje pierwsze {MaxDisplayRows:N0})";
        if (t.RowsTruncated) info += " – nie wszystkie różnice zapamiętano";
        if (t.ExcludedColumns.Count > 0) info += $"  ·  pominięte kolumny: {t.ExcludedColumns.Count}";
        _rowInfo.Text = info;
    }

    // ------------------------------------------------------------- akcje

    private void GenerateScript()
    {
        // Only included, successful results with differences go into the script.
        List<DcTableResult> chosen = _results.Where(r => r.Include && r.Ok && r.HasDifferences).ToList();
        if (chosen.Count == 0) { _status.Text = "Brak zaznaczonych tabel z różnicami (kolumna „Uwzględnij w skrypcie”)."; return; }
        // Having all three categories unticked stops generation only when no chosen table has
        // target-only rows. Otherwise the script is still built, and the DELETE box's tooltip says
        // the deletes then appear commented out.
        if (_chkInsert.IsChecked != true && _chkUpdate.IsChecked != true && _chkDelete.IsChecked != true && chosen.All(t => t.OnlyInTarget == 0))
        { _status.Text = "Zaznacz co najmniej jedną kategorię (INSERT / UPDATE / DELETE)."; return; }
        List<string> warnings = [];
        if (chosen.Any(t => t.RowsTruncated)) warnings.Add("Nie zapamiętano wszystkich różnic (zbyt wiele) – skrypt będzie NIEPEŁNY.");
        if (chosen.Any(t => t.Partial)) warnings.Add("Porównanie części tabel było częściowe (limit wierszy).");
        // Incomplete comparisons need a Yes from the user before a script is built from them.
        if (warnings.Count > 0 && MessageBox.Show(this, string.Join("\n", warnings) + "\n\nWygenerować skrypt mimo to?", Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            DataCompare.ScriptOptions opt = new()
            {
                Inserts = _chkInsert.IsChecked == true,
                Updates = _chkUpdate.IsChecked == true,
                Deletes = _chkDelete.IsChecked == true
            };
            string script = DataCompare.BuildScript(chosen, _srcServer, _srcDb, _tgtServer, _tgtDb, opt, AppInfo.NameWithVersion, out int statements);
            // A target marked as production gets a warning comment at the top of the script.
            if (_tgtProduction) script = "-- UWAGA: baza docelowa jest oznaczona jako PRODUKCYJNA.\n" + script;
            string objectName = chosen.Count == 1 ? chosen[0].DisplayName : $"{chosen.Count} tabel";
            // When both databases share a name, the servers are added to the tab title so the
            // sides can be told apart, as in 'srvA/Shop → srvB/Shop'. Otherwise only database
            // names are used.
            string from = _srcDb.Equals(_tgtDb, StringComparison.OrdinalIgnoreCase) ? _srcServer + "/" + _srcDb : _srcDb;
            string to = _srcDb.Equals(_tgtDb, StringComparison.OrdinalIgnoreCase) ? _tgtServer + "/" + _tgtDb : _tgtDb;
            // The script is handed to _openScript together with a title; it is not run here.
            _openScript($"Dane {objectName}: {from} → {to}", script);
            _status.Text = $"Wygenerowano skrypt synchronizacji ({statements:N0} instrukcji) – otwarto w nowej karcie (nie został wykonany).";
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Generowanie skryptu", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void CopyReport()
    {
        if (_results.Count == 0) return;
        try
        {
            // The report covers every result, not only the included ones, and uses the servers and
            // databases remembered when the comparison started. Clipboard errors are shown in the
            // status line.
            Clipboard.SetText(DataCompare.Report(_results.ToList(), _srcServer, _srcDb, _tgtServer, _tgtDb, 1000));
            _status.Text = "Raport skopiowany do schowka.";
        }
        catch (Exception ex) { _status.Text = "Nie udało się skopiować raportu: " + DataCompare.FirstLine(ex.Message); }
    }
}
