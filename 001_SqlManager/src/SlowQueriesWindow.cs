/*
 * Lists the most expensive SQL Server statements or objects, read either from the plan-cache
 * statistics views or from one database's Query Store, in a grid with a details pane and an
 * optional execution-plan tab. A refresh starts on Loaded, F5, Enter in the filter box or any
 * option change. It runs through RefreshAsync: a one-time InitializeAsync, a Query Store
 * availability check when that source is chosen, and then LoadAsync. LoadAsync runs one of three
 * generated T-SQL batches, all returning the same 22-column row shape, and maps each row to a
 * SlowQueryRow. The _busy, _pending and _cts fields let only one refresh run at a time, and a
 * request that arrives during a refresh cancels it and queues a rerun. Scripts built from the rows
 * (EXEC or statement text, GRANT, Query Store enable) are only passed to the openScript callback
 * and are not run here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>
/// "Najwolniejsze zapytania": statystyki z pamięci planów (sys.dm_exec_query_stats / procedure_stats /
/// trigger_stats / function_stats), opcjonalnie ze źródłem Query Store (sys.query_store_*).
/// Odczyt READ UNCOMMITTED + LOCK_TIMEOUT 10 s; tekst zapytania w AvalonEdit z podświetlaniem T-SQL.
/// </summary>
public sealed partial class SlowQueriesWindow : Window
{
    /// <summary>
    /// Prepended to the batches that read data, plans and parameters; its text contains the prefix
    /// that OwnQueriesFilter excludes, so with "skip system" checked the window's own statements do
    /// not show up among the results.
    /// </summary>
    internal const string Marker = "/* SQLens:slowq */";

    /// <summary>
    /// Sentinel first item of the database combo; SelectedDatabase maps it to null, which the SQL
    /// treats as "no database filter".
    /// </summary>
    private const string AllDatabases = "(Wszystkie bazy)";

    /// <summary>
    /// Holds the caller's connection string with the application name replaced by
    /// PrepareConnectionString, or the unchanged string if the builder rejected it.
    /// </summary>
    private readonly string _connectionString;   // przygotowane przez PrepareConnectionString (AppName)
    private readonly string _serverLabel;
    /// <summary>
    /// Receives a tab title and script text; when the caller passes null, a do-nothing lambda is
    /// used so every invocation site can call it unconditionally.
    /// </summary>
    private readonly Action<string, string> _openScript;

    // pasek opcji
    private readonly ComboBox _source, _sort, _top, _database, _range;
    private readonly CheckBox _byProcedure;
    private readonly FrameworkElement _rangePanel;
    private readonly CheckBox _skipSystem;
    private readonly TextBox _filter;
    private readonly Button _refreshButton, _cancelButton;

    // podsumowanie + uwagi
    private readonly TextBlock _summary, _note;
    /// <summary>
    /// Shown while the plan-cache source is selected; OnOptionChanged swaps it with QueryStoreNote
    /// when the source combo changes.
    /// </summary>
    private const string CacheNote = "Statystyki pamięci planów zerują się po restarcie serwera, wyczyszczeniu pamięci planów lub usunięciu planu (rekompilacja, presja pamięci). Zapytania z OPTION (RECOMPILE) mogą nie być widoczne. Okno nie czyści statystyk.";
    /// <summary>
    /// Describes the Query Store aggregation, including that grouped-by-object executions are a
    /// maximum over statements, which matches the g CTE in BuildQueryStoreSql.
    /// </summary>
    private const string QueryStoreNote = "Query Store: historia zapisana w bazie (agregaty w interwałach – zakres obejmuje interwały kończące się w wybranym czasie). W trybie „grupuj wg procedury” czasy są sumą instrukcji obiektu, a liczba wykonań – maksimum wykonań jego instrukcji.";
    private readonly Border _hintBar;
    private readonly TextBlock _hintText;
    private readonly Button _hintButton;
    /// <summary>
    /// Set by ShowHint together with the button caption and cleared by HideHint, so a stale action
    /// cannot fire after the hint bar is hidden.
    /// </summary>
    private Action? _hintAction;

    // siatka + filtrowanie
    private readonly DataGrid _grid;
    /// <summary>
    /// Kept so OnOptionChanged can rename the header between cache creation time and Query Store
    /// first execution; the bound property stays FirstSeen either way.
    /// </summary>
    private readonly DataGridTextColumn _firstSeenColumn;
    /// <summary>
    /// Restarted on every keystroke, so the local filter runs once typing pauses for 200 ms instead
    /// of once per character.
    /// </summary>
    private readonly DispatcherTimer _filterDebounce;
    /// <summary>
    /// Unfiltered result of the last successful refresh; ApplyFilter derives the grid's item list
    /// from it without another server round trip.
    /// </summary>
    private List<SlowQueryRow> _rows = new();
    /// <summary>
    /// Zero until InitializeAsync reads the major version, and stays zero if the server returns
    /// NULL; zero makes CheckQueryStoreAsync skip its version test, and BuildProcedureSql adds
    /// function statistics only when it is 13 or higher.
    /// </summary>
    private int _serverMajor;

    // szczegóły
    private readonly TabControl _detailTabs;
    private readonly TabItem _planTab;
    private readonly TextEditor _sqlView;
    private readonly Grid _metrics;
    private readonly Button _planButton, _openButton, _copyButton;
    private readonly TextBlock _status;

    /// <summary>
    /// _suppressEvents starts true so selection changes made while the constructor fills the combos
    /// do not trigger refreshes; Loaded clears it. _pending records a refresh requested while _busy
    /// was set, and _closed stops all UI updates after the window closes.
    /// </summary>
    private bool _initialized, _busy, _pending, _closed, _suppressEvents = true;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Caches the Query Store state per database name, case-insensitively, including null after a
    /// failed read; entries are not removed in this file, so a state is read once per window.
    /// </summary>
    private readonly Dictionary<string, string?> _qsState = new(StringComparer.OrdinalIgnoreCase);  // actual_state_desc per baza
    /// <summary>
    /// Row whose plans fill the plan tab; UpdateDetails compares it with the new selection to
    /// decide whether the tab must be cleared.
    /// </summary>
    private SlowQueryRow? _planRow;

    public SlowQueriesWindow(DependencyObject? owner, string connectionString, string serverLabel,
        string? currentDb, Action<string, string> openScript)
    {
        // Done once here so every connection the window opens carries the same application name.
        _connectionString = PrepareConnectionString(connectionString);
        _serverLabel = serverLabel;
        // Discards-only lambda used as the fallback callback.
        _openScript = openScript ?? (static (_, _) => { });

        SqlensHost.SetOwner(this, owner);
        Icon = SqlensHost.IconFor(owner);
        Title = "Najwolniejsze zapytania – " + serverLabel;
        Width = 1280;
        Height = 800;
        MinWidth = 760;
        MinHeight = 460;
        // Centers on the owner only when one was passed; otherwise the screen is used.
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        // Sets the default culture for bindings inside the window; the grid columns also set
        // ConverterCulture explicitly.
        Language = System.Windows.Markup.XmlLanguage.GetLanguage("pl-PL");
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        // ---- paski narzędzi ------------------------------------------------

        _refreshButton = ToolButton("\uE72C", "Odśwież", "Odśwież (F5)");
        // RequestRefresh, not RefreshAsync, so a click during a running load cancels it and queues
        // a new one.
        _refreshButton.Click += (_, _) => RequestRefresh();
        _cancelButton = ToolButton("\uE71A", "Anuluj", "Przerwij pobieranie danych");
        _cancelButton.IsEnabled = false;
        // Clearing _pending first means the cancelled refresh's finally block does not start
        // another load.
        _cancelButton.Click += (_, _) => { _pending = false; _cts?.Cancel(); };

        // Index 1 is what IsQueryStore checks, so the item order here is significant.
        _source = Combo(new[] { "Pamięć planów (od restartu)", "Query Store (historia)" }, 0, 230,
            "Pamięć planów: sys.dm_exec_query_stats – tylko plany obecne w pamięci podręcznej.\n" +
            "Query Store: historia zapisana w bazie (wymaga włączonego Query Store i wybrania bazy).");
        _byProcedure = new CheckBox
        {
            Content = "Grupuj wg procedury",
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            ToolTip = "Sumy dla procedur, wyzwalaczy i funkcji (sys.dm_exec_procedure_stats / trigger_stats / function_stats)\nzamiast pojedynczych instrukcji"
        };
        // CurrentOptions casts the selected index directly to SlowQuerySort, so this item order is
        // tied to that enum's member order; SortExpression turns the value into the SQL ORDER BY
        // expression.
        _sort = Combo(new[] { "Łączny czas", "Średni czas", "CPU", "Odczyty logiczne", "Liczba wykonań" }, 0, 140, "Kolejność i wybór TOP N");
        // Preselects index 1, the "50" item; CurrentOptions also falls back to 50 if parsing
        // fails.
        _top = Combo(new[] { "25", "50", "100", "200", "500" }, 1, 64, "Liczba pozycji (TOP N)");
        _database = Combo(new[] { AllDatabases }, 0, 190, "Filtr bazy danych (baza kontekstu planu)");
        // Index 0, 1 and 2 become 1, 24 and 168 hours in CurrentOptions; the default is index 1,
        // 24 hours.
        _range = Combo(new[] { "Ostatnia godzina", "Ostatnie 24 h", "Ostatnie 7 dni" }, 1, 130, "Zakres czasu dla Query Store");
        _skipSystem = new CheckBox
        {
            Content = "Pomiń zapytania systemowe / SQLens",
            MinWidth = 0,
            IsChecked = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            ToolTip = "Pomija bazy master, model, msdb i bazę zasobów oraz zapytania monitorujące (widoki sys.dm_*, Query Store, SQLens)"
        };
        _filter = new TextBox
        {
            Width = 230,
            Padding = new Thickness(28, 4, 8, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        var placeholder = new TextBlock
        {
            Text = "Filtruj (Enter – szukaj na serwerze)",
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(29, 0, 0, 0)
        };
        placeholder.SetResourceReference(ForegroundProperty, "SubtleBrush");
        var funnel = new TextBlock { Text = "\uE721", FontFamily = IconFont, FontSize = 12, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 0, 0) };
        funnel.SetResourceReference(ForegroundProperty, "MutedBrush");

        // The tick stops the timer before filtering, so it acts as a one-shot until the next
        // TextChanged restarts it.
        _filterDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _filterDebounce.Tick += (_, _) => { _filterDebounce.Stop(); ApplyFilter(); };
        _filter.TextChanged += (_, _) =>
        {
            // The placeholder is a separate TextBlock overlaid on the box, so its visibility has
            // to follow the text length by hand.
            placeholder.Visibility = _filter.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            _filterDebounce.Stop();
            _filterDebounce.Start();
        };
        _filter.KeyDown += (_, e) =>
        {
            // Enter marks the key handled and reloads with the trimmed text passed as the
            // server-side LIKE filter, while plain typing only filters the rows already loaded.
            if (e.Key == Key.Enter) { e.Handled = true; RequestRefresh(); }  // wyszukiwanie po stronie serwera
        };
        // Stacks the text box, the icon and the placeholder in one cell; the icon and placeholder
        // are not hit-test visible, so clicks fall through to the text box, whose left padding
        // leaves room for the icon.
        var filterBox = new Grid { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 3, 0, 3) };
        filterBox.Children.Add(_filter);
        filterBox.Children.Add(funnel);
        filterBox.Children.Add(placeholder);

        var bar = new WrapPanel { Orientation = Orientation.Horizontal };
        bar.Children.Add(_refreshButton);
        bar.Children.Add(_cancelButton);
        bar.Children.Add(VSep());
        bar.Children.Add(Labeled("Źródło", _source));
        bar.Children.Add(_byProcedure);
        bar.Children.Add(VSep());
        bar.Children.Add(Labeled("Sortuj wg", _sort));
        bar.Children.Add(Labeled("TOP", _top));
        bar.Children.Add(Labeled("Baza", _database));
        // Hidden at startup because the plan-cache source is selected; only the source combo shows
        // it.
        _rangePanel = Labeled("Zakres", _range);
        _rangePanel.Visibility = Visibility.Collapsed;
        bar.Children.Add(_rangePanel);
        bar.Children.Add(_skipSystem);
        bar.Children.Add(filterBox);

        var toolbarBar = new Border
        {
            Child = bar,
            Padding = new Thickness(8, 4, 8, 4),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        toolbarBar.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");

        // Each handler captures its own combo as the sender, which lets OnOptionChanged detect a
        // source change by reference.
        foreach (var combo in new[] { _source, _sort, _top, _database, _range })
        {
            combo.SelectionChanged += (_, _) => OnOptionChanged(combo);
        }
        // Both Checked and Unchecked are wired because a toggle in either direction changes the
        // query.
        foreach (var check in new[] { _byProcedure, _skipSystem })
        {
            check.Checked += (_, _) => OnOptionChanged(check);
            check.Unchecked += (_, _) => OnOptionChanged(check);
        }

        // ---- podsumowanie + uwagi -----------------------------------------

        _summary = new TextBlock { FontWeight = FontWeights.SemiBold, Text = "Wczytywanie…", VerticalAlignment = VerticalAlignment.Center };
        _note = new TextBlock
        {
            Text = CacheNote,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
            FontSize = 12
        };
        _note.SetResourceReference(ForegroundProperty, "SubtleBrush");

        _hintText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        _hintText.SetResourceReference(ForegroundProperty, "WarnFgBrush");
        _hintButton = new Button { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 3, 10, 3) };
        // Invokes whatever action ShowHint stored; the null-conditional keeps a click after
        // HideHint harmless.
        _hintButton.Click += (_, _) => _hintAction?.Invoke();
        var hintIcon = new TextBlock { Text = "\uE7BA", FontFamily = IconFont, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        hintIcon.SetResourceReference(ForegroundProperty, "WarnFgBrush");
        var hintPanel = new DockPanel();
        DockPanel.SetDock(hintIcon, Dock.Left);
        DockPanel.SetDock(_hintButton, Dock.Right);
        hintPanel.Children.Add(hintIcon);
        hintPanel.Children.Add(_hintButton);
        hintPanel.Children.Add(_hintText);
        _hintBar = new Border
        {
            Child = hintPanel,
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 6, 0, 0),
            CornerRadius = new CornerRadius(6),
            Visibility = Visibility.Collapsed
        };
        _hintBar.SetResourceReference(Border.BackgroundProperty, "WarnBgBrush");

        var topArea = new StackPanel { Margin = new Thickness(12, 8, 12, 6) };
        topArea.Children.Add(_summary);
        topArea.Children.Add(_note);
        topArea.Children.Add(_hintBar);

        // ---- siatka wyników -----------------------------------------------

        _grid = CreateGrid();
        // Paths come from nameof, so renaming a SlowQueryRow property keeps the binding and the
        // SortMemberPath in step.
        AddColumn(_grid, "#", nameof(SlowQueryRow.Rank), numeric: true, maxWidth: 400);
        AddColumn(_grid, "Baza", nameof(SlowQueryRow.Database), maxWidth: 180);
        AddColumn(_grid, "Obiekt", nameof(SlowQueryRow.ObjectName), maxWidth: 240);
        AddColumn(_grid, "Zapytanie", nameof(SlowQueryRow.TextOneLine), maxWidth: 520);
        AddColumn(_grid, "Wykonań", nameof(SlowQueryRow.Executions), numeric: true, format: "N0");
        AddColumn(_grid, "Łączny czas [s]", nameof(SlowQueryRow.TotalSec), numeric: true, format: "N2", maxWidth: 400);
        AddColumn(_grid, "Średni czas [ms]", nameof(SlowQueryRow.AvgMs), numeric: true, format: "N1");
        AddColumn(_grid, "Max czas [ms]", nameof(SlowQueryRow.MaxMs), numeric: true, format: "N1");
        AddColumn(_grid, "CPU łącznie [s]", nameof(SlowQueryRow.CpuTotalSec), numeric: true, format: "N2", maxWidth: 400);
        AddColumn(_grid, "CPU średnio [ms]", nameof(SlowQueryRow.CpuAvgMs), numeric: true, format: "N1");
        AddColumn(_grid, "Odczyty log. łącznie", nameof(SlowQueryRow.ReadsTotal), numeric: true, format: "N0", maxWidth: 400);
        AddColumn(_grid, "Odczyty log. średnio", nameof(SlowQueryRow.ReadsAvg), numeric: true, format: "N0");
        AddColumn(_grid, "Zapisy", nameof(SlowQueryRow.WritesTotal), numeric: true, format: "N0");
        AddColumn(_grid, "Wiersze średnio", nameof(SlowQueryRow.RowsAvg), numeric: true, format: "N1");
        AddColumn(_grid, "Ostatnie wykonanie", nameof(SlowQueryRow.LastExecution), format: "yyyy-MM-dd HH:mm:ss");
        // Only this column is kept in a field, because its header depends on the selected source.
        _firstSeenColumn = AddColumn(_grid, "W pamięci od", nameof(SlowQueryRow.FirstSeen), format: "yyyy-MM-dd HH:mm:ss");
        AddColumn(_grid, "Liczba planów", nameof(SlowQueryRow.PlanCount), numeric: true);

        // Every selection change rebuilds the SQL preview and metrics and may clear the plan tab.
        _grid.SelectionChanged += (_, _) => UpdateDetails();
        _grid.MouseDoubleClick += (_, e) =>
        {
            // Walks up from the clicked element so that double-clicks on headers or empty grid
            // space do not open the editor.
            if (e.OriginalSource is DependencyObject d && FindParent<DataGridRow>(d) != null)
            {
                OpenInEditor();
            }
        };
        // The menu enables its row commands on Opened, depending on whether a row is selected.
        _grid.ContextMenu = GridContextMenu();

        // ---- panel szczegółów ----------------------------------------------

        _planButton = ToolButton("\uE9D9", "Plan wykonania", "Wczytaj plan wykonania z pamięci serwera / Query Store");
        // Awaited inside an async lambda; LoadPlanAsync catches its own exceptions and reports
        // them in the status bar.
        _planButton.Click += async (_, _) => await LoadPlanAsync();
        _openButton = ToolButton("\uE8A7", "Otwórz w edytorze", "Otwórz tekst (z nagłówkiem metryk) w nowej zakładce – bez wykonywania");
        _openButton.Click += (_, _) => OpenInEditor();
        _copyButton = ToolButton("\uE8C8", "Kopiuj", "Kopiuj tekst zapytania do schowka");
        _copyButton.Click += (_, _) => CopySelected();
        var detailBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        detailBar.Children.Add(_planButton);
        detailBar.Children.Add(_openButton);
        detailBar.Children.Add(_copyButton);

        _sqlView = new TextEditor
        {
            IsReadOnly = true,
            ShowLineNumbers = true,
            FontFamily = CodeFont,
            FontSize = 12.5,
            SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("TSQL"),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(4, 6, 4, 4)
        };
        // Applied once now and again on every theme change; the Closed handler detaches the
        // subscription so the theme event stops reaching this window.
        ApplyEditorColors();
        ThemeManager.Changed += ApplyEditorColors;

        _metrics = new Grid { Margin = new Thickness(10, 2, 4, 2) };
        _metrics.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _metrics.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var metricsScroll = new ScrollViewer
        {
            Content = _metrics,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Width = 370
        };
        var detailBody = new DockPanel();
        DockPanel.SetDock(metricsScroll, Dock.Right);
        detailBody.Children.Add(metricsScroll);
        detailBody.Children.Add(Card(_sqlView));

        var detailPanel = new DockPanel { Margin = new Thickness(6, 6, 6, 6) };
        DockPanel.SetDock(detailBar, Dock.Top);
        detailPanel.Children.Add(detailBar);
        detailPanel.Children.Add(detailBody);

        _detailTabs = new TabControl();
        _detailTabs.Items.Add(new TabItem { Header = "Szczegóły", Content = detailPanel });
        // Stays collapsed until LoadPlanAsync finds at least one plan.
        _planTab = new TabItem { Header = "Plan wykonania", Visibility = Visibility.Collapsed };
        _detailTabs.Items.Add(_planTab);

        // ---- siatka + szczegóły (pionowy podział) --------------------------

        var gridArea = new Grid { Margin = new Thickness(8, 0, 8, 0) };
        // Both panes share the remaining height equally and keep at least 120 units, and the
        // splitter in the Auto row resizes the rows above and below it.
        gridArea.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 120 });
        gridArea.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        gridArea.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 120 });
        var splitter = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
        splitter.SetResourceReference(BackgroundProperty, "BorderSoftBrush");
        var gridCard = Card(_grid);
        Grid.SetRow(gridCard, 0);
        Grid.SetRow(splitter, 1);
        Grid.SetRow(_detailTabs, 2);
        gridArea.Children.Add(gridCard);
        gridArea.Children.Add(splitter);
        gridArea.Children.Add(_detailTabs);

        // ---- pasek stanu ----------------------------------------------------

        _status = new TextBlock { Margin = new Thickness(12, 4, 12, 4), TextTrimming = TextTrimming.CharacterEllipsis };
        _status.SetResourceReference(ForegroundProperty, "MutedBrush");
        var statusBar = new Border
        {
            Child = _status,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(0, 6, 0, 0)
        };
        statusBar.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");

        // The grid area is added last so it fills whatever the docked toolbar, summary and status
        // bar leave.
        var root = new DockPanel();
        DockPanel.SetDock(toolbarBar, Dock.Top);
        DockPanel.SetDock(topArea, Dock.Top);
        DockPanel.SetDock(statusBar, Dock.Bottom);
        root.Children.Add(toolbarBar);
        root.Children.Add(topArea);
        root.Children.Add(statusBar);
        root.Children.Add(gridArea);
        Content = root;

        // ---- dane startowe i wczytanie po pokazaniu okna --------------------

        if (!string.IsNullOrWhiteSpace(currentDb))
        {
            // Lets the first refresh start filtered to the caller's current database;
            // InitializeAsync later rebuilds the list and keeps this choice if the server still
            // lists that name. No refresh fires here because _suppressEvents is still true.
            _database.Items.Add(currentDb);
            _database.SelectedIndex = 1;
        }
        // Puts the details pane into its empty state (buttons disabled, no text) before any data
        // exists.
        UpdateDetails();

        // Handled in the preview phase so F5 and Escape work even when a child control has focus;
        // Escape is consumed only while a refresh is running.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                RequestRefresh();
            }
            else if (e.Key == Key.Escape && _busy)
            {
                e.Handled = true;
                _pending = false;
                _cts?.Cancel();
            }
        };
        // The first load waits for Loaded so the window is visible before the connection is
        // opened.
        Loaded += (_, _) =>
        {
            _suppressEvents = false;
            RequestRefresh();
        };
        // Cancels any running refresh and blocks the queued rerun; the async continuations check
        // _closed before touching controls.
        Closed += (_, _) =>
        {
            _closed = true;
            _pending = false;
            _cts?.Cancel();
            ThemeManager.Changed -= ApplyEditorColors;
        };
    }

    // ---- opcje i odświeżanie -------------------------------------------------

    private bool IsQueryStore => _source.SelectedIndex == 1;

    /// <summary>
    /// Returns null both for the sentinel item and when nothing is selected.
    /// </summary>
    private string? SelectedDatabase => _database.SelectedItem is string s && s != AllDatabases ? s : null;

    /// <summary>
    /// Ignores changes made while options are being set in code or after closing; a source change
    /// also updates the range box, the column header and the explanatory note before reloading.
    /// </summary>
    private void OnOptionChanged(object sender)
    {
        if (_suppressEvents || _closed)
        {
            return;
        }
        if (ReferenceEquals(sender, _source))
        {
            _rangePanel.Visibility = IsQueryStore ? Visibility.Visible : Visibility.Collapsed;
            _firstSeenColumn.Header = IsQueryStore ? "Pierwsze wykonanie" : "W pamięci od";
            _note.Text = IsQueryStore ? QueryStoreNote : CacheNote;
        }
        RequestRefresh();
    }

    /// <summary>
    /// Starts a refresh immediately when idle. When one is running it cancels it and sets _pending,
    /// and RefreshAsync's finally block then starts the new load. Several requests during one load
    /// therefore still give a single rerun.
    /// </summary>
    private void RequestRefresh()
    {
        if (_closed)
        {
            return;
        }
        if (_busy)
        {
            _pending = true;
            _cts?.Cancel();
            return;
        }
        // Fire-and-forget; RefreshAsync catches everything and reports through the status text.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Snapshots the toolbar state into one options value so that the SQL builders and LoadAsync do
    /// not read controls.
    /// </summary>
    internal SlowQueryOptions CurrentOptions()
    {
        var qs = IsQueryStore;
        var byProcedure = _byProcedure.IsChecked == true;
        // A selected index of -1, meaning nothing selected, is clamped to 0, the total-elapsed
        // sort.
        var sort = (SlowQuerySort)Math.Max(0, _sort.SelectedIndex);
        var top = int.TryParse(_top.SelectedItem as string, out var t) ? t : 50;
        var db = SelectedDatabase;
        // Whitespace-only text counts as no filter; otherwise the trimmed text goes to @filter.
        var text = string.IsNullOrWhiteSpace(_filter.Text) ? null : _filter.Text.Trim();
        var skip = _skipSystem.IsChecked == true;
        // Any index other than 0 or 2, including -1, gives 24 hours.
        var hours = _range.SelectedIndex switch { 0 => 1, 2 => 168, _ => 24 };
        return new SlowQueryOptions(qs, byProcedure, sort, top, db, text, skip, hours, _serverMajor);
    }

    /// <summary>
    /// Runs one load on the UI thread and awaits the database calls. The local cts keeps a handle
    /// on this run's source even though the field is nulled at the end, so the source that gets
    /// disposed is always the one this run created.
    /// </summary>
    internal async Task RefreshAsync()
    {
        if (_busy || _closed)
        {
            return;
        }
        _busy = true;
        var cts = _cts = new CancellationTokenSource();
        var token = cts.Token;
        _refreshButton.IsEnabled = false;
        _cancelButton.IsEnabled = true;
        _status.Text = "Pobieranie statystyk…";
        var sw = Stopwatch.StartNew();
        try
        {
            // _initialized is set only after InitializeAsync completes, so a failed or cancelled
            // initialization is retried on the next refresh.
            if (!_initialized)
            {
                await InitializeAsync(token);
                _initialized = true;
            }
            var opt = CurrentOptions();
            // Any earlier hint (missing permission, Query Store off) is removed before the new
            // attempt; the failure paths show a fresh one.
            HideHint();

            // When Query Store is unusable the grid is emptied and a hint is shown instead of
            // running the statistics query, which would fail or return nothing.
            if (opt.QueryStore && await CheckQueryStoreAsync(opt.Database, token) is { } problem)
            {
                _rows = new List<SlowQueryRow>();
                ApplyFilter();
                _summary.Text = "Query Store niedostępny";
                _status.Text = problem.Message;
                ShowHint(problem.Message, problem.Button, problem.Action);
                return;
            }

            // Static and independent of the controls; it only receives the options snapshot and
            // the token.
            var rows = await LoadAsync(_connectionString, opt, token);
            // The window can close while the query runs; in that case the results are dropped
            // without touching the controls.
            if (_closed)
            {
                return;
            }
            _rows = rows;
            ApplyFilter();

            var grain = opt.ByProcedure ? "obiektów (procedury, wyzwalacze, funkcje)" : "instrukcji";
            var source = opt.QueryStore ? $"Query Store bazy {opt.Database}, {_range.SelectedItem}" : "pamięć planów";
            // Example: TOP 50 by total time from the plan cache for database Sales with filter
            // "orders" gives "TOP 50 instrukcji wg: Łączny czas · źródło: pamięć planów · baza:
            // Sales · filtr na serwerze: „orders”". For Query Store the database appears in the
            // source part instead.
            _summary.Text = $"TOP {opt.Top} {grain} wg: {_sort.SelectedItem} · źródło: {source}"
                + (opt.Database != null && !opt.QueryStore ? " · baza: " + opt.Database : "")
                + (opt.Text != null ? " · filtr na serwerze: „" + opt.Text + "”" : "");
            _status.Text = $"Odświeżono {DateTime.Now:HH:mm:ss} · pozycji: {rows.Count} · czas: {sw.ElapsedMilliseconds:N0} ms";
        }
        catch when (token.IsCancellationRequested)
        {
            // Any exception raised after cancellation was requested ends up here, whether it came
            // from the token itself or from the provider aborting the command.
            if (!_closed)
            {
                _status.Text = $"Anulowano ({DateTime.Now:HH:mm:ss}).";
            }
        }
        catch (Exception ex)
        {
            if (_closed)
            {
                return;
            }
            // Permission failures get an empty grid, a hint naming the permission needed for the
            // current source, and a button that opens a GRANT script built for the current login.
            if (IsPermissionError(ex))
            {
                _rows = new List<SlowQueryRow>();
                ApplyFilter();
                _summary.Text = "Brak uprawnień do widoków DMV";
                // Uses a fresh connection without the cancellation token; a generic placeholder
                // name comes back if the lookup fails.
                var login = await CurrentLoginAsync();
                var qs = IsQueryStore;
                var needed = qs
                    ? "Do odczytu Query Store potrzebne jest uprawnienie VIEW DATABASE STATE w bazie " + SelectedDatabase + " (SQL Server 2022: VIEW DATABASE PERFORMANCE STATE)."
                    : "Do odczytu statystyk zapytań potrzebne jest uprawnienie serwera VIEW SERVER STATE (SQL Server 2022: wystarczy VIEW SERVER PERFORMANCE STATE).";
                // The lambda reads IsQueryStore's captured value and SelectedDatabase when
                // clicked, so the script targets the database selected at that moment.
                ShowHint(needed + " Poproś administratora o nadanie uprawnienia.", "Skrypt GRANT…", () =>
                    _openScript("Uprawnienia – najwolniejsze zapytania", BuildGrantScript(login, qs ? SelectedDatabase : null)));
                _status.Text = "Błąd uprawnień: " + OneLine(ex.Message, 300);
                return;
            }
            _status.Text = $"Błąd odświeżania ({DateTime.Now:HH:mm:ss}): {OneLine(ex.Message, 400)}";
        }
        finally
        {
            // Runs on every exit path, including the early returns in the Query Store and
            // permission branches, so the buttons and _busy cannot stay stuck.
            _busy = false;
            cts.Dispose();
            _cts = null;
            if (!_closed)
            {
                _refreshButton.IsEnabled = true;
                _cancelButton.IsEnabled = false;
                // The queued rerun is posted at Background priority instead of being called
                // directly, so it starts after this call has fully unwound and pending input and
                // layout have been processed.
                if (_pending)
                {
                    _pending = false;
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() => _ = RefreshAsync()));
                }
            }
        }
    }

    /// <summary>
    /// Reads the server's major version and the databases this login can enter, then rebuilds the
    /// database combo. Events are suppressed while the combo is rebuilt, so the selection change
    /// does not start a nested refresh.
    /// </summary>
    private async Task InitializeAsync(CancellationToken token)
    {
        // wersja serwera + bazy, do których login może się połączyć
        var names = new List<string>();
        await using (var conn = new SqlConnection(_connectionString))
        {
            await conn.OpenAsync(token);
            // PARSENAME with part 4 returns the leftmost of four dot-separated parts, so a version
            // a.b.c.d yields a. The second result set lists online databases (state 0) for which
            // HAS_DBACCESS reports access.
            await using var cmd = new SqlCommand(Marker + @"SET NOCOUNT ON;
SELECT CONVERT(int, PARSENAME(CONVERT(varchar(32), SERVERPROPERTY('ProductVersion')), 4));
SELECT name FROM sys.databases WHERE state = 0 AND HAS_DBACCESS(name) = 1 ORDER BY name;", conn)
            { CommandTimeout = 30 };
            await using var rd = await cmd.ExecuteReaderAsync(token);
            if (await rd.ReadAsync(token))
            {
                // A NULL version leaves 0, which later code treats as "unknown".
                _serverMajor = rd.IsDBNull(0) ? 0 : rd.GetInt32(0);
            }
            // The database list is the second result set; if it is missing the combo ends up
            // holding only the sentinel item.
            if (await rd.NextResultAsync(token))
            {
                while (await rd.ReadAsync(token))
                {
                    names.Add(rd.GetString(0));
                }
            }
        }
        // Captured before Items.Clear, which drops the current selection.
        var selected = SelectedDatabase;
        _suppressEvents = true;
        try
        {
            _database.Items.Clear();
            _database.Items.Add(AllDatabases);
            foreach (var n in names)
            {
                _database.Items.Add(n);
            }
            // The name is matched case-insensitively so the preselected database survives
            // differences in case; if it is no longer listed, the selection falls back to all
            // databases.
            var pick = selected == null ? null : names.FirstOrDefault(n => string.Equals(n, selected, StringComparison.OrdinalIgnoreCase));
            _database.SelectedItem = pick ?? AllDatabases;
        }
        finally
        {
            _suppressEvents = false;
        }
    }

    /// <summary>null gdy Query Store jest dostępny; inaczej komunikat (+ przycisk i akcja).</summary>
    private async Task<(string Message, string? Button, Action? Action)?> CheckQueryStoreAsync(string? db, CancellationToken token)
    {
        // Only a known major version below 13 is rejected; 0 means the version could not be read,
        // and the check is skipped.
        if (_serverMajor > 0 && _serverMajor < 13)
        {
            return ("Query Store jest dostępny od SQL Server 2016 – na tym serwerze użyj źródła „Pamięć planów”.", null, null);
        }
        if (db == null)
        {
            return ("Query Store działa w obrębie bazy – wybierz bazę w polu „Baza”.", null, null);
        }
        // These two are ruled out by name before any query is sent.
        if (db.Equals("master", StringComparison.OrdinalIgnoreCase) || db.Equals("tempdb", StringComparison.OrdinalIgnoreCase))
        {
            return ("Query Store nie jest obsługiwany w bazie " + db + " – wybierz bazę użytkownika.", null, null);
        }
        // Only the first check for a database goes to the server; later refreshes reuse the cached
        // state.
        if (!_qsState.TryGetValue(db, out var state))
        {
            try
            {
                await using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync(token);
                // The database name is bracket-quoted, which allows a three-part name without
                // switching the connection's database.
                await using var cmd = new SqlCommand(Marker + "SELECT actual_state_desc FROM " + QuoteName(db)
                    + ".sys.database_query_store_options;", conn)
                { CommandTimeout = 30 };
                state = Convert.ToString(await cmd.ExecuteScalarAsync(token));
            }
            catch when (!token.IsCancellationRequested)
            {
                // Errors other than cancellation become a null state, which is shown as "nie można
                // odczytać stanu"; a cancelled read propagates so RefreshAsync reports it as
                // cancelled.
                state = null;
            }
            // Stored even when null, so an unreadable state is not queried again during this
            // window's life.
            _qsState[db] = state;
        }
        // Both readable states allow querying history; any other state, such as OFF or ERROR, or
        // null, produces a message with an enable-script button.
        if (string.Equals(state, "READ_WRITE", StringComparison.OrdinalIgnoreCase)
            || string.Equals(state, "READ_ONLY", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var shown = string.IsNullOrEmpty(state) ? "nie można odczytać stanu" : state;
        return ($"Query Store w bazie {db} nie jest włączony ({shown}). Można go włączyć skryptem – zbiera historię od chwili włączenia.",
            "Jak włączyć Query Store…", () => _openScript("Włączenie Query Store – " + db, BuildEnableQueryStoreScript(db)));
    }

    /// <summary>
    /// The button is shown only when both a caption and an action are given, so message-only hints
    /// have no dead button.
    /// </summary>
    private void ShowHint(string text, string? button, Action? action)
    {
        _hintText.Text = text;
        _hintAction = action;
        _hintButton.Content = button;
        _hintButton.Visibility = button != null && action != null ? Visibility.Visible : Visibility.Collapsed;
        _hintBar.Visibility = Visibility.Visible;
    }

    private void HideHint()
    {
        _hintBar.Visibility = Visibility.Collapsed;
        _hintAction = null;
    }

    /// <summary>
    /// Used only to fill the GRANT script, so every failure is swallowed and the placeholder login
    /// name is returned.
    /// </summary>
    private async Task<string> CurrentLoginAsync()
    {
        try
        {
            await using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand("SELECT SUSER_SNAME();", conn) { CommandTimeout = 10 };
            return Convert.ToString(await cmd.ExecuteScalarAsync()) ?? "nazwa_loginu";
        }
        catch
        {
            return "nazwa_loginu";
        }
    }

    /// <summary>
    /// A fixed set of error numbers is treated as permission failures, and only a SqlException
    /// whose error collection contains one of them counts.
    /// </summary>
    internal static bool IsPermissionError(Exception ex) =>
        ex is SqlException sx && sx.Errors.Cast<SqlError>().Any(e => e.Number is 229 or 297 or 300 or 916);

    // ---- zapytania T-SQL -----------------------------------------------------

    internal static async Task<List<SlowQueryRow>> LoadAsync(string connectionString, SlowQueryOptions o, CancellationToken token)
    {
        // The Query Store builder handles the by-object mode itself, so ByProcedure selects
        // between the two plan-cache builders only.
        var sql = o.QueryStore
            ? BuildQueryStoreSql(o)
            : o.ByProcedure
                ? BuildProcedureSql(o)
                : BuildStatementSql(o);
        var rows = new List<SlowQueryRow>();
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(token);
        // Query Store views and functions such as DB_NAME() and OBJECT_NAME() resolve in the
        // connection's current database, hence the switch; the plan-cache batches are server-wide
        // and stay in the default database.
        if (o.QueryStore && o.Database != null)
        {
            await conn.ChangeDatabaseAsync(o.Database, token);
        }
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 180 };
        // Values outside 1 to 5000 are clamped before being sent.
        cmd.Parameters.Add("@top", SqlDbType.Int).Value = Math.Clamp(o.Top, 1, 5000);
        // @pre caps the pre-sorted groups before the text and own-query filters remove rows. For
        // example TOP 50 gives 50 × 3 + 100 = 250 candidates. With a text filter every group is
        // kept, so matches ranked beyond 250 are still found.
        cmd.Parameters.Add("@pre", SqlDbType.Int).Value = o.Text != null ? int.MaxValue : Math.Clamp(o.Top, 1, 5000) * 3 + 100;
        // NULL means all databases; a name the server does not recognise makes the batch set @dbid
        // to -2, which no row matches.
        cmd.Parameters.Add("@db", SqlDbType.NVarChar, 128).Value = (object?)o.Database ?? DBNull.Value;
        cmd.Parameters.Add("@skipSys", SqlDbType.Bit).Value = o.SkipSystem;
        // The user text is LIKE-escaped and wrapped in wildcards, so "50%" searches for the
        // literal characters "50%" anywhere in the text.
        cmd.Parameters.Add("@filter", SqlDbType.NVarChar, 4000).Value = o.Text == null ? DBNull.Value : "%" + EscapeLike(o.Text) + "%";
        // Bound for every source, though only the Query Store batch reads it.
        cmd.Parameters.Add("@hours", SqlDbType.Int).Value = o.QsHours;
        await using var rd = await cmd.ExecuteReaderAsync(token);
        var rank = 0;
        while (await rd.ReadAsync(token))
        {
            // Columns are read by position. All three builders must return the same 22-column
            // order: database, schema, name, type, text, parameter prefix, executions, elapsed,
            // max elapsed, CPU, reads, writes, rows, last execution, first seen, plan count, hash,
            // plan handle, start offset, end offset, database id, object id.
            var schema = Str(rd, 1);
            var name = Str(rd, 2);
            var text = Str(rd, 4);
            // Column 5 holds up to 4000 characters of text that starts with "(@"; the balanced
            // parenthesised prefix is cut from it and removed from the displayed text when that
            // text starts with it.
            var prefix = rd.IsDBNull(5) ? null : ParseParameterPrefix(rd.GetString(5));
            if (prefix != null && text.StartsWith(prefix, StringComparison.Ordinal))
            {
                text = text[prefix.Length..];
            }
            var execs = rd.IsDBNull(6) ? 0L : Convert.ToInt64(rd.GetValue(6));
            var elapsed = Dbl(rd, 7) ?? 0;
            var cpu = Dbl(rd, 9) ?? 0;
            var reads = Dbl(rd, 10) ?? 0;
            var rows_ = Dbl(rd, 12);
            // Divisor for the averages; zero executions is treated as one to avoid division by
            // zero. Example: elapsed 3,500,000 µs over 7 executions gives TotalSec 3.5 and AvgMs
            // 500, while with 0 executions AvgMs equals the total in milliseconds.
            var e = Math.Max(1L, execs);
            // Rank follows the reader order, which is the batch's final ORDER BY, so rank 1 is the
            // top row for the chosen sort.
            rows.Add(new SlowQueryRow
            {
                Rank = ++rank,
                Database = Str(rd, 0),
                Schema = schema,
                Name = name,
                ObjectType = Str(rd, 3).Trim(),
                Text = text,
                ParameterPrefix = prefix,
                QueryStore = o.QueryStore,
                ByProcedure = o.ByProcedure,
                Executions = execs,
                TotalSec = elapsed / 1_000_000.0,
                AvgMs = elapsed / e / 1000.0,
                MaxMs = (Dbl(rd, 8) ?? 0) / 1000.0,
                CpuTotalSec = cpu / 1_000_000.0,
                CpuAvgMs = cpu / e / 1000.0,
                ReadsTotal = reads,
                ReadsAvg = reads / e,
                WritesTotal = Dbl(rd, 11) ?? 0,
                RowsAvg = rows_ is { } rr ? rr / e : null,
                LastExecution = rd.IsDBNull(13) ? null : rd.GetDateTime(13),
                FirstSeen = rd.IsDBNull(14) ? null : rd.GetDateTime(14),
                PlanCount = rd.IsDBNull(15) ? 0 : Convert.ToInt32(rd.GetValue(15)),
                QueryHash = rd.IsDBNull(16) ? null : (byte[])rd.GetValue(16),
                PlanHandle = rd.IsDBNull(17) ? null : (byte[])rd.GetValue(17),
                StatementStart = rd.IsDBNull(18) ? 0 : Convert.ToInt32(rd.GetValue(18)),
                StatementEnd = rd.IsDBNull(19) ? -1 : Convert.ToInt32(rd.GetValue(19)),
                DatabaseId = rd.IsDBNull(20) ? 0 : Convert.ToInt32(rd.GetValue(20)),
                ObjectId = rd.IsDBNull(21) ? 0 : Convert.ToInt32(rd.GetValue(21))
            });
        }
        // Rows are returned in server order; the grid may re-sort the display without changing
        // Rank.
        return rows;
    }

    /// <summary>
    /// The expressions name the aggregate aliases (elapsed, cpu, reads, execs) that all three
    /// batches define in their g CTE and carry into t. For the average sort, NULLIF turns zero
    /// executions into NULL, and NULL sorts last in a descending order.
    /// </summary>
    private static string SortExpression(SlowQuerySort sort) => sort switch
    {
        SlowQuerySort.AvgTime => "CAST(elapsed AS float) / NULLIF(execs, 0)",
        SlowQuerySort.Cpu => "cpu",
        SlowQuerySort.Reads => "reads",
        SlowQuerySort.Executions => "execs",
        _ => "elapsed"
    };

    /// <summary>Wykluczenie własnych zapytań (SQLens) oraz monitorujących widoków DMV i Query Store – niezależne od wybranej bazy.</summary>
    private static string OwnQueriesFilter(string textExpr) => $@"(@skipSys = 0 OR (ISNULL({textExpr}, N'') NOT LIKE N'%SQLens:%'
                  AND ISNULL({textExpr}, N'') NOT LIKE N'%sys.dm[_]%'
                  AND ISNULL({textExpr}, N'') NOT LIKE N'%sys.query[_]store%'
                  AND ISNULL({textExpr}, N'') NOT LIKE N'%sys.database[_]query[_]store%'))";

    /// <summary>
    /// Builds the per-statement plan-cache batch; the sort expression is spliced in as text, and
    /// every user value goes through parameters.
    /// </summary>
    internal static string BuildStatementSql(SlowQueryOptions o)
    {
        var sortExpr = SortExpression(o.Sort);
        // s tags each cached statement with the plan's dbid attribute, f drops the unwanted
        // databases, g sums per (dbid, query_hash), and r chooses the statement with the highest
        // elapsed time in each group for text and plan handle. t pre-sorts and keeps @pre groups,
        // and the final SELECT applies the own-query and text filters, then TOP @top. Offsets are
        // UTF-16 byte positions: start 20 and end 58 take bytes 21 through 60, i.e. characters 10
        // through 29, while end -1 reads to the end of the text.
        return Marker + $@"
SET NOCOUNT ON;
SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
SET LOCK_TIMEOUT 10000;
DECLARE @dbid int = DB_ID(@db);
IF @db IS NOT NULL AND @dbid IS NULL SET @dbid = -2;

WITH s AS (
    SELECT q.query_hash, q.sql_handle, q.plan_handle, q.statement_start_offset, q.statement_end_offset,
           q.execution_count, q.total_elapsed_time, q.max_elapsed_time, q.total_worker_time,
           q.total_logical_reads, q.total_logical_writes, q.total_rows, q.last_execution_time, q.creation_time,
           ISNULL(pa.dbid, 0) AS dbid
    FROM sys.dm_exec_query_stats q
    OUTER APPLY (SELECT TOP (1) CONVERT(int, a.value) AS dbid
                 FROM sys.dm_exec_plan_attributes(q.plan_handle) a WHERE a.attribute = N'dbid') pa
),
f AS (
    SELECT * FROM s
    WHERE (@dbid IS NULL OR s.dbid = @dbid)
      AND (@skipSys = 0 OR s.dbid NOT IN (1, 3, 4, 32767))
),
g AS (
    SELECT dbid, query_hash,
           SUM(execution_count) AS execs, SUM(total_elapsed_time) AS elapsed, MAX(max_elapsed_time) AS max_elapsed,
           SUM(total_worker_time) AS cpu, SUM(total_logical_reads) AS reads, SUM(total_logical_writes) AS writes,
           SUM(total_rows) AS rows_, MAX(last_execution_time) AS last_exec, MIN(creation_time) AS created,
           COUNT(DISTINCT plan_handle) AS plans
    FROM f
    GROUP BY dbid, query_hash
),
r AS (
    SELECT dbid, query_hash, sql_handle, plan_handle, statement_start_offset, statement_end_offset,
           ROW_NUMBER() OVER (PARTITION BY dbid, query_hash ORDER BY total_elapsed_time DESC) AS rn
    FROM f
),
t AS (
    SELECT TOP (@pre) g.*, r.sql_handle, r.plan_handle, r.statement_start_offset, r.statement_end_offset
    FROM g
    JOIN r ON r.dbid = g.dbid AND r.query_hash = g.query_hash AND r.rn = 1
    ORDER BY {sortExpr} DESC
)
SELECT TOP (@top)
       DB_NAME(t.dbid) AS database_name,
       OBJECT_SCHEMA_NAME(st.objectid, st.dbid) AS schema_name,
       OBJECT_NAME(st.objectid, st.dbid) AS object_name,
       CAST(NULL AS nvarchar(10)) AS object_type,
       x.stmt,
       CASE WHEN st.text LIKE N'(@%' THEN LEFT(st.text, 4000) END AS param_prefix,
       t.execs, CAST(t.elapsed AS float), CAST(t.max_elapsed AS float), CAST(t.cpu AS float),
       CAST(t.reads AS float), CAST(t.writes AS float), CAST(t.rows_ AS float),
       t.last_exec, t.created, t.plans,
       t.query_hash, t.plan_handle, t.statement_start_offset, t.statement_end_offset,
       t.dbid, st.objectid
FROM t
OUTER APPLY sys.dm_exec_sql_text(t.sql_handle) st
OUTER APPLY (SELECT CAST(SUBSTRING(CAST(st.text AS varbinary(max)), t.statement_start_offset + 1,
                        CASE WHEN t.statement_end_offset = -1 THEN DATALENGTH(st.text)
                             ELSE t.statement_end_offset - t.statement_start_offset + 2 END) AS nvarchar(max)) AS stmt) x
WHERE {OwnQueriesFilter("st.text")}
  AND (@filter IS NULL OR x.stmt LIKE @filter OR OBJECT_NAME(st.objectid, st.dbid) LIKE @filter)
ORDER BY {sortExpr} DESC;";
    }

    /// <summary>
    /// Builds the per-object batch from the procedure and trigger statistics views, plus function
    /// statistics when the server's major version is 13 or higher. Rows are grouped by
    /// (database_id, object_id).
    /// </summary>
    internal static string BuildProcedureSql(SlowQueryOptions o)
    {
        var sortExpr = SortExpression(o.Sort);
        // Spliced into the s CTE as an extra UNION ALL branch with the same column list; on older
        // or unknown versions it is an empty string.
        var functions = o.ServerMajor >= 13 ? @"
    UNION ALL
    SELECT database_id, object_id, type, sql_handle, plan_handle, execution_count, total_elapsed_time, max_elapsed_time,
           total_worker_time, total_logical_reads, total_logical_writes, last_execution_time, cached_time
    FROM sys.dm_exec_function_stats" : "";
        // The filler columns keep the shared 22-column shape: NULL prefix, NULL rows, NULL hash,
        // offsets 0 and -1, so the whole object text is returned. In this mode @skipSys is applied
        // only as the system database id exclusion in f, and @filter matches the object name,
        // schema.name or the text.
        return Marker + $@"
SET NOCOUNT ON;
SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
SET LOCK_TIMEOUT 10000;
DECLARE @dbid int = DB_ID(@db);
IF @db IS NOT NULL AND @dbid IS NULL SET @dbid = -2;

WITH s AS (
    SELECT database_id, object_id, type, sql_handle, plan_handle, execution_count, total_elapsed_time, max_elapsed_time,
           total_worker_time, total_logical_reads, total_logical_writes, last_execution_time, cached_time
    FROM sys.dm_exec_procedure_stats
    UNION ALL
    SELECT database_id, object_id, type, sql_handle, plan_handle, execution_count, total_elapsed_time, max_elapsed_time,
           total_worker_time, total_logical_reads, total_logical_writes, last_execution_time, cached_time
    FROM sys.dm_exec_trigger_stats{functions}
),
f AS (
    SELECT * FROM s
    WHERE (@dbid IS NULL OR s.database_id = @dbid)
      AND (@skipSys = 0 OR s.database_id NOT IN (1, 3, 4, 32767))
),
g AS (
    SELECT database_id, object_id, MAX(type) AS type,
           SUM(execution_count) AS execs, SUM(total_elapsed_time) AS elapsed, MAX(max_elapsed_time) AS max_elapsed,
           SUM(total_worker_time) AS cpu, SUM(total_logical_reads) AS reads, SUM(total_logical_writes) AS writes,
           MAX(last_execution_time) AS last_exec, MIN(cached_time) AS created, COUNT(DISTINCT plan_handle) AS plans
    FROM f
    GROUP BY database_id, object_id
),
r AS (
    SELECT database_id, object_id, sql_handle, plan_handle,
           ROW_NUMBER() OVER (PARTITION BY database_id, object_id ORDER BY total_elapsed_time DESC) AS rn
    FROM f
),
t AS (
    SELECT TOP (@pre) g.*, r.sql_handle, r.plan_handle
    FROM g
    JOIN r ON r.database_id = g.database_id AND r.object_id = g.object_id AND r.rn = 1
    ORDER BY {sortExpr} DESC
)
SELECT TOP (@top)
       DB_NAME(t.database_id), OBJECT_SCHEMA_NAME(t.object_id, t.database_id), OBJECT_NAME(t.object_id, t.database_id),
       CAST(t.type AS nvarchar(10)), st.text, CAST(NULL AS nvarchar(4000)),
       t.execs, CAST(t.elapsed AS float), CAST(t.max_elapsed AS float), CAST(t.cpu AS float),
       CAST(t.reads AS float), CAST(t.writes AS float), CAST(NULL AS float),
       t.last_exec, t.created, t.plans,
       CAST(NULL AS binary(8)), t.plan_handle, 0, -1,
       t.database_id, t.object_id
FROM t
OUTER APPLY sys.dm_exec_sql_text(t.sql_handle) st
WHERE (@filter IS NULL OR OBJECT_NAME(t.object_id, t.database_id) LIKE @filter
       OR OBJECT_SCHEMA_NAME(t.object_id, t.database_id) + N'.' + OBJECT_NAME(t.object_id, t.database_id) LIKE @filter
       OR st.text LIKE @filter)
ORDER BY {sortExpr} DESC;";
    }

    /// <summary>
    /// Builds the Query Store batch for the connection's current database, grouped by query_hash
    /// or, in by-object mode, by object_id.
    /// </summary>
    internal static string BuildQueryStoreSql(SlowQueryOptions o)
    {
        var sortExpr = SortExpression(o.Sort);
        // W trybie procedur pomijane są zapytania bez obiektu (ad hoc).
        var where = o.ByProcedure ? "WHERE object_id > 0" : "";
        var groupKey = o.ByProcedure ? "object_id" : "query_hash";
        // By object the displayed text is the module definition; by statement it is the stored
        // query text.
        var textExpr = o.ByProcedure ? "OBJECT_DEFINITION(t.object_id)" : "qt.query_sql_text";
        // W trybie „grupuj wg procedury" liczba wykonań to maksimum wykonań pojedynczej instrukcji obiektu,
        // a prefiks parametrów nie jest zwracany.
        var procGuard = o.ByProcedure ? "1 = 0" : "1 = 1";
        // Query Store stores averages per interval, so each total is average × count; for example
        // avg_duration 2,000 µs over 5 executions adds 10,000 µs. Intervals whose end_time falls
        // after @from count, so an interval that began before the range is included whole. In
        // by-object mode, execs is the largest per-query execution count inside the object, with
        // the statement sum as fallback. Times are shifted to the server's current offset and
        // converted to datetime for the grid.
        return Marker + $@"
SET NOCOUNT ON;
SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
SET LOCK_TIMEOUT 10000;
DECLARE @from datetimeoffset = DATEADD(HOUR, -@hours, SYSDATETIMEOFFSET());
DECLARE @tz int = DATEPART(TZOFFSET, SYSDATETIMEOFFSET());

WITH s AS (
    SELECT q.query_id, q.query_hash, q.object_id, q.query_text_id, p.plan_id,
           SUM(rs.count_executions) AS execs,
           SUM(rs.avg_duration * rs.count_executions) AS elapsed,
           MAX(rs.max_duration) AS max_elapsed,
           SUM(rs.avg_cpu_time * rs.count_executions) AS cpu,
           SUM(rs.avg_logical_io_reads * rs.count_executions) AS reads,
           SUM(rs.avg_logical_io_writes * rs.count_executions) AS writes,
           SUM(rs.avg_rowcount * rs.count_executions) AS rows_,
           MAX(rs.last_execution_time) AS last_exec,
           MIN(rs.first_execution_time) AS first_exec
    FROM sys.query_store_runtime_stats rs
    JOIN sys.query_store_runtime_stats_interval i ON i.runtime_stats_interval_id = rs.runtime_stats_interval_id
    JOIN sys.query_store_plan p ON p.plan_id = rs.plan_id
    JOIN sys.query_store_query q ON q.query_id = p.query_id
    WHERE i.end_time > @from
    GROUP BY q.query_id, q.query_hash, q.object_id, q.query_text_id, p.plan_id
),
g0 AS (
    SELECT {groupKey} AS k,
           SUM(execs) AS stmt_execs, SUM(elapsed) AS elapsed, MAX(max_elapsed) AS max_elapsed, SUM(cpu) AS cpu,
           SUM(reads) AS reads, SUM(writes) AS writes, SUM(rows_) AS rows_,
           MAX(last_exec) AS last_exec, MIN(first_exec) AS first_exec, COUNT(DISTINCT plan_id) AS plans
    FROM s {where}
    GROUP BY {groupKey}
),
g AS (
    SELECT g0.*, {(o.ByProcedure ? "ISNULL((SELECT MAX(x.qe) FROM (SELECT SUM(s2.execs) AS qe FROM s s2 WHERE s2.object_id = g0.k GROUP BY s2.query_id) x), g0.stmt_execs)" : "g0.stmt_execs")} AS execs
    FROM g0
),
r AS (
    SELECT {groupKey} AS k, query_hash, object_id, query_text_id, plan_id,
           ROW_NUMBER() OVER (PARTITION BY {groupKey} ORDER BY elapsed DESC) AS rn
    FROM s {where}
),
t AS (
    SELECT TOP (@pre) g.*, r.query_hash, r.object_id, r.query_text_id, r.plan_id
    FROM g
    JOIN r ON r.k = g.k AND r.rn = 1
    ORDER BY {sortExpr} DESC
)
SELECT TOP (@top)
       DB_NAME(),
       CASE WHEN t.object_id > 0 THEN OBJECT_SCHEMA_NAME(t.object_id) END,
       CASE WHEN t.object_id > 0 THEN OBJECT_NAME(t.object_id) END,
       CAST(o.type AS nvarchar(10)),
       {textExpr},
       CASE WHEN qt.query_sql_text LIKE N'(@%' AND {procGuard} THEN LEFT(qt.query_sql_text, 4000) END,
       t.execs, CAST(t.elapsed AS float), CAST(t.max_elapsed AS float), CAST(t.cpu AS float),
       CAST(t.reads AS float), CAST(t.writes AS float), CAST(t.rows_ AS float),
       CONVERT(datetime, SWITCHOFFSET(t.last_exec, @tz)), CONVERT(datetime, SWITCHOFFSET(t.first_exec, @tz)), t.plans,
       t.query_hash, CAST(NULL AS varbinary(64)), 0, -1,
       DB_ID(), t.object_id
FROM t
JOIN sys.query_store_query_text qt ON qt.query_text_id = t.query_text_id
LEFT JOIN sys.objects o ON o.object_id = t.object_id
WHERE {OwnQueriesFilter("qt.query_sql_text")}
  AND (@filter IS NULL OR qt.query_sql_text LIKE @filter OR OBJECT_NAME(t.object_id) LIKE @filter)
ORDER BY {sortExpr} DESC;";
    }

    /// <summary>Plany wykonania grupy (z pamięci serwera lub Query Store); pusta lista – planu nie ma już w pamięci.</summary>
    internal static async Task<List<string>> LoadPlansAsync(string connectionString, SlowQueryRow row, CancellationToken token)
    {
        // Builds one of four plan lookups from the row's source and grain; an empty result list
        // means no plan text was found.
        string sql;
        if (row.QueryStore)
        {
            // By object, up to 30 stored plans of the object's queries are read, and by statement
            // up to 5 plans sharing the hash; the most recently used come first in both cases.
            sql = row.ByProcedure
                ? Marker + @"SELECT TOP (30) p.query_plan
FROM sys.query_store_plan p JOIN sys.query_store_query q ON q.query_id = p.query_id
WHERE q.object_id = @obj AND p.query_plan IS NOT NULL
ORDER BY p.last_execution_time DESC;"
                : Marker + @"SELECT TOP (5) p.query_plan
FROM sys.query_store_plan p JOIN sys.query_store_query q ON q.query_id = p.query_id
WHERE q.query_hash = @hash AND p.query_plan IS NOT NULL
ORDER BY p.last_execution_time DESC;";
        }
        else if (row.ByProcedure)
        {
            // The whole plan of the object's heaviest cached entry; offsets 0 and -1 mean the full
            // batch rather than one statement.
            sql = Marker + @"SELECT tqp.query_plan FROM sys.dm_exec_text_query_plan(@plan, 0, -1) tqp WHERE tqp.query_plan IS NOT NULL;";
        }
        else
        {
            // Up to 5 statement plans with the same query_hash whose plan dbid attribute equals
            // the row's database id, heaviest first, which mirrors the grouping in
            // BuildStatementSql.
            sql = Marker + @"SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
SELECT TOP (5) tqp.query_plan
FROM sys.dm_exec_query_stats q
CROSS APPLY sys.dm_exec_text_query_plan(q.plan_handle, q.statement_start_offset, q.statement_end_offset) tqp
WHERE q.query_hash = @hash AND tqp.query_plan IS NOT NULL
  AND EXISTS (SELECT 1 FROM sys.dm_exec_plan_attributes(q.plan_handle) a
              WHERE a.attribute = N'dbid' AND CONVERT(int, a.value) = @dbid)
ORDER BY q.total_elapsed_time DESC;";
        }
        var plans = new List<string>();
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(token);
        // Same reason as in LoadAsync: the Query Store views resolve in the current database.
        if (row.QueryStore && !string.IsNullOrEmpty(row.Database))
        {
            await conn.ChangeDatabaseAsync(row.Database, token);
        }
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 120 };
        // All four parameters are bound for every variant, and each batch reads only those it
        // mentions. Null hashes or handles go over as DBNull.
        cmd.Parameters.Add("@hash", SqlDbType.Binary, 8).Value = (object?)row.QueryHash ?? DBNull.Value;
        cmd.Parameters.Add("@plan", SqlDbType.VarBinary, 64).Value = (object?)row.PlanHandle ?? DBNull.Value;
        cmd.Parameters.Add("@obj", SqlDbType.Int).Value = row.ObjectId;
        cmd.Parameters.Add("@dbid", SqlDbType.Int).Value = row.DatabaseId;
        await using var rd = await cmd.ExecuteReaderAsync(token);
        while (await rd.ReadAsync(token))
        {
            if (!rd.IsDBNull(0))
            {
                var plan = rd.GetString(0);
                // Identical plan XML from different rows is kept once, so the tab count reflects
                // distinct plans.
                if (plan.Length > 0 && !plans.Contains(plan))
                {
                    plans.Add(plan);
                }
            }
        }
        return plans;
    }

    // ---- filtr lokalny i szczegóły -------------------------------------------

    private void ApplyFilter()
    {
        // Case-insensitive substring match on text, object name or database in the current
        // culture, applied to the rows already loaded.
        var text = _filter.Text.Trim();
        var keep = _grid.SelectedItem as SlowQueryRow;
        var rows = text.Length == 0
            ? _rows
            : _rows.Where(r => Contains(r.Text, text) || Contains(r.ObjectName, text) || Contains(r.Database, text)).ToList();
        // Column sort state is captured before ItemsSource is replaced and re-applied afterwards,
        // so the user's header sorting survives both refreshes and filter changes.
        var sorts = _grid.Columns
            .Where(c => c.SortDirection != null)
            .Select(c => (Column: c, Direction: c.SortDirection!.Value))
            .ToList();
        _grid.ItemsSource = rows;
        foreach (var (column, direction) in sorts)
        {
            _grid.Items.SortDescriptions.Add(new SortDescription(column.SortMemberPath, direction));
            column.SortDirection = direction;
        }
        // Selection is restored by Key rather than by reference, because a refresh creates new row
        // objects; if the row is gone, the first row is selected.
        var match = keep == null ? null : rows.FirstOrDefault(r => r.Key == keep.Key);
        _grid.SelectedItem = match ?? rows.FirstOrDefault();
        UpdateDetails();
    }

    /// <summary>
    /// A null value never matches.
    /// </summary>
    private static bool Contains(string? value, string text) =>
        value != null && value.Contains(text, StringComparison.CurrentCultureIgnoreCase);

    private SlowQueryRow? Selected => _grid.SelectedItem as SlowQueryRow;

    /// <summary>
    /// Refreshes the SQL preview, the button states and the metrics list for the current row; with
    /// no row it clears them and stops.
    /// </summary>
    private void UpdateDetails()
    {
        var row = Selected;
        _planButton.IsEnabled = _openButton.IsEnabled = _copyButton.IsEnabled = row != null;
        _sqlView.Text = row?.Text ?? "";
        _sqlView.ScrollToHome();
        // The plan tab is dropped only when the selection moves to a row with a different Key;
        // reselecting the same query after a refresh keeps the loaded plan.
        if (_planRow != null && !ReferenceEquals(_planRow, row) && _planRow.Key != row?.Key)
        {
            _planTab.Content = null;
            _planTab.Visibility = Visibility.Collapsed;
            _planRow = null;
            _detailTabs.SelectedIndex = 0;
        }
        _metrics.Children.Clear();
        _metrics.RowDefinitions.Clear();
        if (row == null)
        {
            return;
        }
        // The same label/value sequence feeds the header of the editor script, so both show
        // identical metrics.
        foreach (var (label, value) in row.MetricLines())
        {
            var index = _metrics.RowDefinitions.Count;
            _metrics.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var caption = new TextBlock { Text = label, Margin = new Thickness(0, 1, 12, 1) };
            caption.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            var box = new TextBox
            {
                Text = value,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 1, 0, 1),
                MinHeight = 0,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold
            };
            box.SetResourceReference(ForegroundProperty, "TextBrush");
            Grid.SetRow(caption, index);
            Grid.SetRow(box, index);
            Grid.SetColumn(box, 1);
            _metrics.Children.Add(caption);
            _metrics.Children.Add(box);
        }
    }

    /// <summary>
    /// Loads plans for the selected row under its own two-minute timeout, separate from the refresh
    /// token, so Escape and the cancel button do not stop it.
    /// </summary>
    private async Task LoadPlanAsync()
    {
        if (Selected is not { } row)
        {
            return;
        }
        _planButton.IsEnabled = false;
        _status.Text = "Wczytywanie planu wykonania…";
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            var plans = await LoadPlansAsync(_connectionString, row, cts.Token);
            if (_closed)
            {
                return;
            }
            if (plans.Count == 0)
            {
                _status.Text = "Planu nie ma już w pamięci serwera (usunięty z pamięci, rekompilacja lub plan zbyt duży do zwrócenia).";
                return;
            }
            // Remembered so UpdateDetails can keep or drop the tab as the selection changes.
            _planRow = row;
            _planTab.Header = plans.Count > 1 ? $"Plan wykonania ({plans.Count})" : "Plan wykonania";
            _planTab.Content = new PlanView(plans, false, _openScript);
            _planTab.Visibility = Visibility.Visible;
            _detailTabs.SelectedItem = _planTab;
            _status.Text = $"Wczytano plan wykonania ({plans.Count}) · plan szacowany z pamięci – bez danych z wykonania.";
        }
        catch (Exception ex)
        {
            if (!_closed)
            {
                _status.Text = "Nie udało się wczytać planu: " + OneLine(ex.Message, 300);
            }
        }
        finally
        {
            if (!_closed)
            {
                // Re-enabled from the current selection, which may have changed while the plan was
                // loading.
                _planButton.IsEnabled = Selected != null;
            }
        }
    }

    /// <summary>
    /// Clipboard access can throw when another process holds the clipboard, so the failure is
    /// reported in the status bar instead.
    /// </summary>
    private void CopySelected()
    {
        if (Selected is not { } row)
        {
            return;
        }
        try
        {
            Clipboard.SetText(row.Text);
            _status.Text = "Skopiowano tekst zapytania do schowka.";
        }
        catch (Exception ex)
        {
            _status.Text = "Nie udało się skopiować: " + ex.Message;
        }
    }

    /// <summary>
    /// Async void because it is a UI event target; the body catches its own exceptions, so nothing
    /// escapes to the dispatcher.
    /// </summary>
    private async void OpenInEditor()
    {
        if (Selected is not { } row)
        {
            return;
        }
        try
        {
            // Parametry procedur z sys.parameters – do wygenerowanego „EXEC schemat.procedura …" (P, PC, X, RF).
            List<(string Name, string TypeName, bool IsOutput)>? parameters = null;
            // Parameters are read only for procedure-type objects shown by object, with a known
            // object id and database.
            if (row.ByProcedure && row.IsProcedure && row.ObjectId != 0 && !string.IsNullOrEmpty(row.Database))
            {
                try
                {
                    // A failed metadata read leaves parameters null, and the script then has a
                    // bare EXEC.
                    parameters = await LoadParametersAsync(_connectionString, row.Database!, row.ObjectId, CancellationToken.None);
                }
                catch
                {
                    parameters = null;  // best-effort; skrypt powstanie bez argumentów
                }
            }
            // Falls back to the rank for ad hoc statements without an object.
            var title = !string.IsNullOrEmpty(row.ObjectName) ? row.ObjectName : $"Wolne zapytanie #{row.Rank}";
            _openScript(title, BuildEditorScript(row, _serverLabel, parameters));
        }
        catch (Exception ex)
        {
            _status.Text = "Nie udało się otworzyć w edytorze: " + OneLine(ex.Message, 300);
        }
    }

    /// <summary>Metadane parametrów obiektu z sys.parameters: nazwa (z @), typ z sufiksem dla znakowych/dziesiętnych – do nagłówka skryptu „EXEC …".</summary>
    internal static async Task<List<(string Name, string TypeName, bool IsOutput)>> LoadParametersAsync(string connectionString, string db, int objectId, CancellationToken token)
    {
        // Reads the object's parameters in order and formats each type for an EXEC template.
        // Character lengths are turned from bytes into characters, and decimals get precision and
        // scale.
        var list = new List<(string, string, bool)>();
        var quotedDb = QuoteName(db);
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(token);
        // parameter_id 0 is a function's return value, so the filter keeps only real parameters,
        // in declaration order.
        var sql = Marker + $@"SELECT p.name, t.name, p.max_length, p.precision, p.scale, p.is_output
FROM {quotedDb}.sys.parameters p
JOIN {quotedDb}.sys.types t ON t.user_type_id = p.user_type_id
WHERE p.object_id = @id AND p.parameter_id > 0
ORDER BY p.parameter_id;";
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 30 };
        cmd.Parameters.AddWithValue("@id", objectId);
        await using var rd = await cmd.ExecuteReaderAsync(token);
        while (await rd.ReadAsync(token))
        {
            var type = rd.GetString(1);                         // sys.types.name: "datetime2", "nvarchar", "decimal", …
            var maxLen = Convert.ToInt32(rd.GetValue(2));       // bajty; -1 = MAX; dla nchar/nvarchar = 2×znaki
            var precision = Convert.ToInt32(rd.GetValue(3));
            var scale = Convert.ToInt32(rd.GetValue(4));
            string typeName;
            switch (type.ToLowerInvariant())
            {
                // max_length is in bytes for Unicode types, so 200 becomes nvarchar(100), and -1
                // becomes nvarchar(max).
                case "nvarchar" or "nchar": typeName = type + "(" + (maxLen == -1 ? "max" : (maxLen / 2).ToString()) + ")"; break;
                case "varchar" or "char" or "varbinary" or "binary": typeName = type + "(" + (maxLen == -1 ? "max" : maxLen.ToString()) + ")"; break;
                // For example precision 18 and scale 2 give decimal(18,2); other types, such as
                // int or datetime2, keep the bare name.
                case "decimal" or "numeric": typeName = $"{type}({precision},{scale})"; break;
                default: typeName = type; break;
            }
            list.Add((rd.GetString(0), typeName, rd.GetBoolean(5)));
        }
        return list;
    }

    /// <summary>Skrypt w nowej zakładce: metryki w komentarzu + tekst (z prefiksem parametrów sp_executesql/prepare odciętym).</summary>
    internal static string BuildEditorScript(SlowQueryRow row, string serverLabel, IReadOnlyList<(string Name, string TypeName, bool IsOutput)>? parameters)
    {
        // Starts with commented metrics, adds a USE line when the database is known, and then one
        // of three bodies: an EXEC template for procedures, the definition for other objects, or
        // DECLAREs plus the statement text.
        var sb = new StringBuilder();
        sb.AppendLine("-- Najwolniejsze zapytania (SQLens) – serwer: " + serverLabel + (string.IsNullOrEmpty(row.Database) ? "" : ", baza: " + row.Database));
        sb.AppendLine($"-- Źródło: {(row.QueryStore ? "Query Store" : "pamięć planów (sys.dm_exec_query_stats)")}, stan na {DateTime.Now:yyyy-MM-dd HH:mm}");
        foreach (var (label, value) in row.MetricLines())
        {
            // Line breaks in a value are flattened to spaces so each metric stays inside one "--"
            // comment line.
            sb.AppendLine($"-- {label}: {value.Replace("\r", " ").Replace("\n", " ")}");
        }
        sb.AppendLine("-- Tekst otwarty do analizy – NIE został wykonany.");
        sb.AppendLine();
        if (!string.IsNullOrEmpty(row.Database))
        {
            // Bracket-quoted, so a database name containing "]" still forms a valid USE statement.
            sb.AppendLine($"USE {QuoteName(row.Database!)};").AppendLine();
        }
        if (row.ByProcedure && row.IsProcedure && !string.IsNullOrEmpty(row.Name))
        {
            // Procedury: EXEC [schemat].[procedura] z parametrami (wartości NULL do wypełnienia).
            sb.Append("EXEC ").Append(QuoteName(row.Schema.Length > 0 ? row.Schema : "dbo")).Append('.').Append(QuoteName(row.Name!));
            if (parameters != null && parameters.Count > 0)
            {
                sb.AppendLine();
                for (var i = 0; i < parameters.Count; i++)
                {
                    var (name, typeName, isOut) = parameters[i];
                    // The first parameter is indented five spaces and later ones start with "
                    // ,", so the names line up; every value is NULL, and each line carries the
                    // type as a trailing comment.
                    sb.Append(i == 0 ? "     " : "    ,").Append(name).Append(" = NULL");
                    if (isOut)
                        sb.Append(" OUTPUT");
                    sb.Append("  -- ").AppendLine(typeName);
                }
                sb.AppendLine(";");
            }
            else
            {
                sb.AppendLine(";");
            }
            return sb.ToString();
        }
        if (row.ByProcedure)
        {
            // Wyzwalacze / funkcje: sama definicja.
            sb.AppendLine("-- definicja obiektu:");
            sb.AppendLine(row.Text);
            return sb.ToString();
        }
        // Instrukcje: parametry z prefiksu sp_executesql/prepare jako DECLARE z wartością NULL do uzupełnienia.
        if (row.ParameterPrefix != null)
        {
            // The prefix "(@a int, @b nvarchar(10))" becomes "DECLARE @a int = NULL;" and "DECLARE
            // @b nvarchar(10) = NULL;", so the statement's parameter references resolve when run.
            var decls = SplitParameters(row.ParameterPrefix);
            if (decls.Count > 0)
            {
                sb.AppendLine("-- parametry zapytania (sp_executesql / prepare) – uzupełnij wartości:");
                foreach (var d in decls)
                {
                    sb.AppendLine($"DECLARE {d} = NULL;");
                }
                sb.AppendLine();
            }
        }
        // Trimmed so the script does not carry the leading and trailing whitespace that statement
        // offsets often include.
        sb.AppendLine(row.Text.Trim());
        return sb.ToString();
    }

    /// <summary>Skrypt włączenia Query Store na bazie (SQL Server 2016+) z rekomendowanymi ustawieniami dla ERP – jako nowa zakładka, sam NIE wykonuje.</summary>
    internal static string BuildEnableQueryStoreScript(string db)
    {
        // Builds text only; the database name is bracket-quoted in the SQL and left raw only in
        // the comment lines.
        var quoted = QuoteName(db);
        return $@"-- Włączenie Query Store w bazie {db} (SQL Server 2016 lub nowszy).
-- Skrypt NIE został wykonany – przejrzyj ustawienia i uruchom ręcznie (wymaga ALTER DATABASE).
-- Query Store zapisuje historię wykonań w bazie (domyślnie co 60 min); dane są dostępne od chwili włączenia.
-- Rekomendacje dla ERP: QUERY_CAPTURE_MODE = AUTO (pomija jednorazowe, tanie zapytania), limit miejsca 1–2 GB.

ALTER DATABASE {quoted} SET QUERY_STORE = ON;
ALTER DATABASE {quoted} SET QUERY_STORE (
    OPERATION_MODE = READ_WRITE,
    QUERY_CAPTURE_MODE = AUTO,
    MAX_STORAGE_SIZE_MB = 1024,
    INTERVAL_LENGTH_MINUTES = 60,
    CLEANUP_POLICY = (STALE_QUERY_THRESHOLD_DAYS = 30),
    SIZE_BASED_CLEANUP_MODE = AUTO
);

-- kontrola stanu:
-- SELECT actual_state_desc, readonly_reason, current_storage_size_mb, max_storage_size_mb
-- FROM {quoted}.sys.database_query_store_options;";
    }

    /// <summary>Skrypt GRANT-ów dla DBA – jako nowa zakładka, sam NIE wykonuje.</summary>
    internal static string BuildGrantScript(string login, string? db)
    {
        // With a database, the script grants the database-level permission after switching to that
        // database; without one, it grants the server-level permission from master. Login and
        // database names are bracket-quoted.
        var quotedLogin = QuoteName(login);
        if (db != null)
        {
            var quoted = QuoteName(db);
            return $@"-- Uprawnienia do odczytu Query Store w bazie {db}. Skrypt NIE został wykonany – uruchamia administrator.
USE {quoted};
GRANT VIEW DATABASE STATE TO {quotedLogin};                  -- użytkownik bazy powiązany z loginem
-- SQL Server 2022+: wystarczy węższe uprawnienie
-- GRANT VIEW DATABASE PERFORMANCE STATE TO {quotedLogin};";
        }
        return $@"-- Uprawnienie do odczytu statystyk zapytań (sys.dm_exec_query_stats i inne DMV).
-- Skrypt NIE został wykonany – uruchamia administrator (sysadmin / CONTROL SERVER).
USE master;
GRANT VIEW SERVER STATE TO {quotedLogin};
-- SQL Server 2022+: wystarczy węższe uprawnienie
-- GRANT VIEW SERVER PERFORMANCE STATE TO {quotedLogin};";
    }

    /// <summary>Prefiks parametrów sp_executesql: „(@p1 int, @p2 nvarchar(4000))".</summary>
    internal static string? ParseParameterPrefix(string text)
    {
        // Returns the leading parenthesised parameter list, or null when the text does not start
        // with "(@".
        if (string.IsNullOrEmpty(text) || !text.StartsWith("(@", StringComparison.Ordinal))
        {
            return null;
        }
        var depth = 0;
        var inString = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (inString)
            {
                if (c == '\'')
                {
                    inString = false;
                }
                continue;
            }
            // Inside a quoted literal parentheses are ignored; a doubled quote closes and
            // immediately reopens the literal, which gives the same result.
            if (c == '\'')
            {
                inString = true;
            }
            else if (c == '(')
            {
                depth++;
            }
            else if (c == ')')
            {
                depth--;
                if (depth == 0)
                {
                    // The prefix ends at the parenthesis that brings depth back to 0. In "(@p
                    // nvarchar(10))SELECT 1", depth goes 1, 2, 1, 0 and the first 17 characters
                    // are returned.
                    return text[..(i + 1)];
                }
            }
        }
        // Unbalanced parentheses give null, and the caller then keeps the full text.
        return null;
    }

    /// <summary>
    /// Lista deklaracji „@p1 int" z prefiksu parametrów SQL Servera „(@p1 int, @p2 nvarchar(4000) OUTPUT)":
    /// dzieli po przecinkach na poziomie zerowym (ignoruje przecinki w nawiasach typów) i zostawia sam
    /// „@nazwa typ"; każdy fragment trimowany.
    /// </summary>
    internal static List<string> SplitParameters(string prefix)
    {
        // The outer parentheses are removed first, so only commas inside type arguments such as
        // decimal(10,2) remain nested.
        var text = prefix.Trim();
        if (text.StartsWith('(') && text.EndsWith(')'))
            text = text[1..^1];
        var parts = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i <= text.Length; i++)
        {
            // A virtual comma past the end flushes the last declaration without a separate step
            // after the loop.
            var c = i < text.Length ? text[i] : ',';
            if (c == '(')
                depth++;
            else if (c == ')')
                depth--;
            else if (c == ',' && depth == 0)
            {
                var part = text.Substring(start, i - start).Trim();
                // Example: "@b int OUTPUT" becomes "@b int", since the direction keywords are not
                // valid in a DECLARE.
                part = Regex.Replace(part, @"\s+(OUTPUT|OUT|READONLY)\s*$", "", RegexOptions.IgnoreCase);
                // Example: "@c int = 5" becomes "@c int".
                part = Regex.Replace(part, @"\s*=\s*.+$", "");   // wartość domyślna – w skrypcie zastępuje ją NULL
                // Fragments not starting with "@", such as an empty list, are skipped.
                if (part.StartsWith('@'))
                {
                    parts.Add(part);
                }
                start = i + 1;
            }
        }
        return parts;
    }

    /// <summary>Wyciągnięcie instrukcji ze zbatchowanego tekstu: offsety statement_start/end_offset są w bajtach UTF-16.</summary>
    internal static string ExtractStatement(string text, int startOffset, int endOffset)
    {
        // Offsets are in bytes and halved into character positions. Start 20 and end 58 give
        // characters 10 through 29, and end -1 reads to the end; both bounds are clamped to the
        // text.
        var start = Math.Clamp(startOffset / 2, 0, text.Length);
        var end = endOffset == -1 ? text.Length : Math.Clamp(endOffset / 2 + 1, start, text.Length);
        return text[start..end];
    }

    /// <summary>
    /// "[" is escaped first; escaping it after "%" or "_" would also rewrite the brackets just
    /// inserted. Example: "50%_x" becomes "50[%][_]x".
    /// </summary>
    internal static string EscapeLike(string s) => s
        .Replace("[", "[[]")
        .Replace("%", "[%]")
        .Replace("_", "[_]");

    /// <summary>
    /// A closing bracket is doubled, so "a]b" becomes "[a]]b]".
    /// </summary>
    internal static string QuoteName(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// If the builder rejects the string, it is returned unchanged and connections simply lack the
    /// custom application name.
    /// </summary>
    private static string PrepareConnectionString(string cs)
    {
        try
        {
            // AppName, żeby narzędzie rozpoznać po nazwie w sp_who/Activity Monitor.
            return new SqlConnectionStringBuilder(cs)
            {
                ApplicationName = "SQLens – najwolniejsze zapytania"
            }.ConnectionString;
        }
        catch
        {
            return cs;
        }
    }

    /// <summary>
    /// NULL becomes an empty string, so the row's string properties never hold null.
    /// </summary>
    private static string Str(SqlDataReader rd, int i) =>
        rd.IsDBNull(i) ? "" : Convert.ToString(rd.GetValue(i)) ?? "";

    /// <summary>
    /// NULL stays null, so callers choose either a zero default or a "no value" state, as RowsAvg
    /// does.
    /// </summary>
    private static double? Dbl(SqlDataReader rd, int i) =>
        rd.IsDBNull(i) ? null : Convert.ToDouble(rd.GetValue(i));

    /// <summary>Jednolinijkowy podgląd tekstu (whitespace zwinięty), ucięty do <paramref name="max"/> znaków.</summary>
    internal static string OneLine(string text, int max)
    {
        // Example: "SELECT\n   1" becomes "SELECT 1". When the flattened text exceeds max, the
        // first max characters are kept and an ellipsis appended.
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }
        var flat = Whitespace.Replace(text, " ").Trim();
        return flat.Length <= max ? flat : flat[..max] + "…";
    }

    /// <summary>
    /// SelectionForeground null lets selected text keep its highlighting colors; if the theme
    /// brushes cannot be read, the catch leaves the editor's defaults.
    /// </summary>
    private void ApplyEditorColors()
    {
        try
        {
            _sqlView.Background = ThemeManager.Brush("EditorBackgroundBrush");
            _sqlView.Foreground = ThemeManager.Brush("TextBrush");
            _sqlView.LineNumbersForeground = ThemeManager.Brush("EditorLineNumbersBrush");
            _sqlView.TextArea.SelectionBrush = ThemeManager.Brush("EditorSelectionBrush");
            _sqlView.TextArea.SelectionForeground = null;
        }
        catch
        {
            // poza aplikacją brak zasobów motywu – zostają domyślne kolory AvalonEdit
        }
    }

    // ---- menu kontekstowe siatki ----------------------------------------------

    private ContextMenu GridContextMenu()
    {
        // Reuses the same handlers as the detail buttons; the plan load is discarded as a task
        // because it handles its own errors.
        var plan = MenuItem("Plan wykonania", "\uE9D9", () => _ = LoadPlanAsync());
        var open = MenuItem("Otwórz w edytorze", "\uE8A7", OpenInEditor);
        var copy = MenuItem("Kopiuj tekst", "\uE8C8", CopySelected);
        var refresh = MenuItem("Odśwież", "\uE72C", RequestRefresh, gesture: "F5");
        var menu = new ContextMenu();
        menu.Items.Add(plan);
        menu.Items.Add(open);
        menu.Items.Add(copy);
        menu.Items.Add(new Separator());
        menu.Items.Add(refresh);
        // Row commands are enabled each time the menu opens, since the selection may have changed
        // since the last time.
        menu.Opened += (_, _) =>
        {
            var hasRow = Selected != null;
            plan.IsEnabled = open.IsEnabled = copy.IsEnabled = hasRow;
        };
        return menu;
    }

    /// <summary>
    /// Shared helper; the gesture text is display only, while F5 itself is handled in
    /// PreviewKeyDown.
    /// </summary>
    internal static MenuItem MenuItem(string header, string glyph, Action click, string? gesture = null)
    {
        var item = new MenuItem { Header = header, InputGestureText = gesture ?? "" };
        item.Icon = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 12 };
        item.Click += (_, _) => click();
        return item;
    }

    // ---- siatka ----------------------------------------------------------------

    private static DataGrid CreateGrid()
    {
        // Read-only single-row grid with virtualization, so even the 500-row TOP stays light to
        // render.
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader,
            EnableRowVirtualization = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            BorderThickness = new Thickness(0),
            FontFamily = CodeFont,
            FontSize = 12.5
        };
        grid.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        grid.SetResourceReference(DataGrid.RowBackgroundProperty, "SurfaceBrush");
        grid.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "GridAltRowBrush");
        grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "GridLineBrush");
        grid.SetResourceReference(DataGrid.VerticalGridLinesBrushProperty, "GridLineBrush");

        // Based on the application's DataGridCell style when one exists, so the selection trigger
        // adds to the theme instead of replacing it.
        var cellStyle = new Style(typeof(DataGridCell), Application.Current?.TryFindResource(typeof(DataGridCell)) as Style);
        var trigger = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
        trigger.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("SelectedCellBrush")));
        trigger.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("SelectedCellBrush")));
        // Selected cells get the theme's selection brush through a dynamic reference and white
        // text.
        trigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        cellStyle.Triggers.Add(trigger);
        grid.CellStyle = cellStyle;
        return grid;
    }

    /// <summary>
    /// One style shared by all numeric columns, created when the class is first used.
    /// </summary>
    private static readonly Style NumericCellStyle = CreateNumericCellStyle();

    /// <summary>
    /// Right-aligns the numbers and stretches the TextBlock across the cell, so the alignment takes
    /// effect.
    /// </summary>
    private static Style CreateNumericCellStyle()
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        style.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(MarginProperty, new Thickness(4, 0, 6, 0)));
        style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        return style;
    }

    private static DataGridTextColumn AddColumn(DataGrid grid, string header, string path, bool numeric = false, string? format = null, double maxWidth = 400)
    {
        // OneWay because the row properties are init-only; ConverterCulture pl-PL formats "N2"
        // with Polish separators, e.g. 1234.5 shows as "1 234,50".
        var column = new DataGridTextColumn { Header = header, Binding = new Binding(path) { StringFormat = format, Mode = BindingMode.OneWay, ConverterCulture = Pl }, SortMemberPath = path, MaxWidth = maxWidth };
        if (numeric)
        {
            column.ElementStyle = NumericCellStyle;
        }
        grid.Columns.Add(column);
        return column;
    }

    // ---- fabryczki elementów UI ------------------------------------------------

    private static ComboBox Combo(string[] items, int selected, double width, string tip)
    {
        // Adds the given strings, selects the given index and sets a fixed width and tooltip.
        var combo = new ComboBox
        {
            Width = width,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = tip,
            Margin = new Thickness(0, 3, 0, 3)
        };
        // Each string item is displayed through a TextBlock bound to the item itself.
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding());
        combo.ItemTemplate = new DataTemplate { VisualTree = text };
        foreach (var item in items)
        {
            combo.Items.Add(item);
        }
        // Setting the index here, before any handler is attached, raises no OnOptionChanged.
        combo.SelectedIndex = selected;
        return combo;
    }

    /// <summary>
    /// Returns the panel, so callers such as the range option can hide the label and its control
    /// together.
    /// </summary>
    private static FrameworkElement Labeled(string label, Control control)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        text.SetResourceReference(ForegroundProperty, "MutedBrush");
        panel.Children.Add(text);
        panel.Children.Add(control);
        return panel;
    }

    /// <summary>
    /// The style lookup yields null when the resource or the application is missing, and the button
    /// then keeps the default look.
    /// </summary>
    private static Button ToolButton(string glyph, string text, string tip)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock { Text = text, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        var button = new Button { Content = content, ToolTip = tip };
        button.Style = Application.Current?.TryFindResource("ToolButton") as Style;
        return button;
    }

    /// <summary>
    /// Separator border whose look comes entirely from the application's VSep style.
    /// </summary>
    private static Border VSep() => new()
    {
        Style = Application.Current?.TryFindResource("VSep") as Style
    };

    /// <summary>
    /// Wraps the grid and the SQL editor in the same rounded, theme-colored frame.
    /// </summary>
    private static Border Card(UIElement child)
    {
        var border = new Border
        {
            Child = child,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(1)
        };
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        return border;
    }

    /// <summary>
    /// Font fallback lists: the icon glyphs used across this class and the monospace font for grid
    /// and SQL text.
    /// </summary>
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private static readonly FontFamily CodeFont = new("Cascadia Mono, Consolas");
    /// <summary>
    /// Single culture for grid bindings, metric values and Hf, so numbers look the same everywhere.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);

    // ---- wiersz i metryki -------------------------------------------------------

    public sealed class SlowQueryRow
    {
        /// <summary>
        /// Backing cache for TextOneLine; the properties it depends on are init-only, so the first
        /// computed value stays valid.
        /// </summary>
        private string? _oneLine;
        public int Rank { get; init; }
        public string Database { get; init; } = "";
        public string Schema { get; init; } = "";
        public string Name { get; init; } = "";
        /// <summary>Typ obiektu (P/PC/FN/TR/IF …) lub pusty, gdy wiersz nie dotyczy obiektu.</summary>
        public string ObjectType { get; init; } = "";
        public string Text { get; init; } = "";
        public string? ParameterPrefix { get; init; }
        public bool QueryStore { get; init; }
        public bool ByProcedure { get; init; }
        public long Executions { get; init; }
        public double TotalSec { get; init; }
        public double AvgMs { get; init; }
        public double MaxMs { get; init; }
        public double CpuTotalSec { get; init; }
        public double CpuAvgMs { get; init; }
        public double ReadsTotal { get; init; }
        public double ReadsAvg { get; init; }
        public double WritesTotal { get; init; }
        public double? RowsAvg { get; init; }
        public DateTime? LastExecution { get; init; }
        public DateTime? FirstSeen { get; init; }
        public int PlanCount { get; init; }
        public byte[]? QueryHash { get; init; }
        public byte[]? PlanHandle { get; init; }
        public int StatementStart { get; init; }
        public int StatementEnd { get; init; }
        public int DatabaseId { get; init; }
        public int ObjectId { get; init; }

        /// <summary>
        /// Schema and name joined, e.g. "dbo.GetOrders"; empty when there is no object name, and
        /// just the name when the schema is empty.
        /// </summary>
        public string ObjectName => Name.Length == 0 ? "" : Schema.Length > 0 ? Schema + "." + Name : Name;

        /// <summary>
        /// By object, this shows the type label, the name and a comment-free 200-character preview
        /// of the definition; by statement, the text flattened to 300 characters.
        /// </summary>
        public string TextOneLine => _oneLine ??= ByProcedure && ObjectName.Length > 0
            ? TypeLabel(ObjectType) + " " + ObjectName + (Text.Length > 0 ? " · " + OneLine(StripComments(Text), 200) : "")
            : OneLine(Text, 300);

        /// <summary>Procedura (P/PC/X/RF) – dla niej skrypt edytora to EXEC z listą parametrów.</summary>
        public bool IsProcedure => ObjectType is "P" or "PC" or "X" or "RF";

        /// <summary>
        /// Uppercase hex with a 0x prefix, or empty for rows without a hash, such as object rows
        /// from the plan cache.
        /// </summary>
        public string QueryHashHex => QueryHash == null ? "" : "0x" + Convert.ToHexString(QueryHash);

        /// <summary>
        /// Identity used to restore the selection and to keep the plan tab across refreshes.
        /// Statement rows without a hash fall back to Rank so they stay distinct, while rows with a
        /// hash use 0 so their key survives a change in rank.
        /// </summary>
        internal string Key => ByProcedure ? $"{DatabaseId}:{ObjectId}" : $"{DatabaseId}:{QueryHashHex}:{ObjectId}:{(QueryHash == null ? Rank : 0)}";

        /// <summary>
        /// Unlisted type codes are shown as the raw code.
        /// </summary>
        internal static string TypeLabel(string type) => type switch
        {
            "P" or "PC" or "RF" or "X" => "procedura",
            "TR" or "TA" => "wyzwalacz",
            "FN" or "IF" or "TF" or "FS" or "FT" => "funkcja",
            "" => "obiekt",
            _ => type
        };

        /// <summary>
        /// Block comments are removed first, so a "--" inside a block comment cannot cut off the
        /// text that follows it; both kinds are replaced by a space.
        /// </summary>
        private static string StripComments(string s) =>
            Regex.Replace(Regex.Replace(s, @"/\*.*?\*/", " ", RegexOptions.Singleline), @"--[^\r\n]*", " ");

        /// <summary>
        /// Optional lines appear only when they have a value: database, object, rows, last
        /// execution, first seen and hash.
        /// </summary>
        internal IEnumerable<(string Label, string Value)> MetricLines()
        {
            if (Database.Length > 0)
            {
                yield return ("Baza", Database);
            }
            if (ObjectName.Length > 0)
            {
                yield return ("Obiekt", ObjectType.Length > 0 ? ObjectName + " (" + TypeLabel(ObjectType) + ")" : ObjectName);
            }
            yield return ("Wykonań", Executions.ToString("N0", Pl));
            yield return ("Łączny czas", Hf(TotalSec, "N2") + " s");
            yield return ("Średni czas", Hf(AvgMs, "N1") + " ms");
            yield return ("Max czas", Hf(MaxMs, "N1") + " ms");
            yield return ("CPU łącznie / średnio", Hf(CpuTotalSec, "N2") + " s / " + Hf(CpuAvgMs, "N1") + " ms");
            yield return ("Odczyty log. łącznie / średnio", Hf(ReadsTotal, "N0") + " / " + Hf(ReadsAvg, "N0"));
            yield return ("Zapisy log. łącznie", Hf(WritesTotal, "N0"));
            if (RowsAvg != null)
            {
                yield return ("Wiersze średnio", Hf(RowsAvg.Value, "N1"));
            }
            if (LastExecution != null)
            {
                yield return ("Ostatnie wykonanie", LastExecution.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            if (FirstSeen != null)
            {
                // The label follows the source, because the same property holds first execution in
                // range for Query Store and cache time for the plan cache.
                yield return (QueryStore ? "Pierwsze wykonanie (w zakresie)" : "W pamięci od", FirstSeen.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            yield return ("Liczba planów", PlanCount.ToString(Pl));
            if (QueryHash != null)
            {
                yield return ("query_hash", QueryHashHex);
            }
        }

        /// <summary>
        /// Formats with the Polish culture, e.g. Hf(1500.25, "N1") gives "1 500,3".
        /// </summary>
        internal static string Hf(double v, string f) => v.ToString(f, Pl);
    }
}
