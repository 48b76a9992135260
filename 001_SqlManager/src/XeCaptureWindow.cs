/*
 * Builds a WPF window that lets the user pick a connected SQL Server client, start an Extended
 * Events capture for it through XeCapture, and watch captured events arrive once a second. A
 * DispatcherTimer drives PollAsync, which appends each new batch to a single ObservableCollection.
 * That collection feeds a filtered collection view for the flow grid, and RefreshAnalysis derives
 * the tables, objects and errors grids from it through XeAnalysis. StartAsync must run before
 * polling has anything to read. StopAsync stops the timer, drains one last batch and only then
 * stops the capture. Closing the window or exiting the application calls StopNow on a capture left
 * set, and results can be opened as query tabs through the supplied callback or exported to an
 * .xlsx file.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace SqlManager;

/// <summary>
/// Podsłuch operacji użytkownika (Extended Events na serwerze + odczyt z bufora) – pokazuje, co dana osoba
/// robi w XL i które tabele zmienia.
/// </summary>
public sealed class XeCaptureWindow : Window
{
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private static readonly FontFamily CodeFont = new("Cascadia Mono, Consolas");
    /// <summary>
    /// Compared by PollAsync on each regular tick against the capture's Started time. For example,
    /// a capture started 30 minutes and one second earlier is stopped on the next tick.
    /// </summary>
    private static readonly TimeSpan MaxDuration = TimeSpan.FromMinutes(30);   // twardy limit sesji, gdy ktoś zostawi okno otwarte
    /// <summary>
    /// Cap on collected events. PollAsync checks it only after a whole batch has been appended, so
    /// the final count can exceed this value by at most one batch before StopAsync runs.
    /// </summary>
    private const int MaxEvents = 200_000;

    /// <summary>
    /// One entry of the client combo box. A null Client stands for the "all clients" entry, which
    /// StartAsync turns into options with no host, program or login set.
    /// </summary>
    private sealed record ClientChoice(XeClient? Client, string Label, string Details);

    private readonly string _connectionString;
    private readonly string _database;
    private readonly IReadOnlyCollection<DbObject> _objects;
    /// <summary>
    /// Callback taking a tab title and SQL text. Every action in this window that opens a query tab
    /// goes through it: grid double-clicks, Enter, the script buttons and the table menu.
    /// </summary>
    private readonly Action<string, string> _openTab;

    /// <summary>
    /// Single store of captured events in arrival order. The flow grid shows it through _view,
    /// while analysis, counts and the error grid read it directly. Changes happen on the UI thread,
    /// as a bound ObservableCollection requires.
    /// </summary>
    private readonly ObservableCollection<XeEvent> _events = [];
    private readonly ComboBox _clients;
    private readonly Button _refreshClients;
    private readonly CheckBox _dbOnly;
    private readonly CheckBox _statements;
    private readonly Button _startButton;
    private readonly Button _clearButton;
    private readonly Border _livePill;
    private readonly Ellipse _liveDot;
    private readonly TextBlock _liveText;
    private readonly Border _lostBanner;
    private readonly TextBlock _lostText;

    private readonly TabControl _tabs;
    private readonly TabItem _flowTab, _tablesTab, _objectsTab, _errorsTab;
    private readonly DataGrid _flowGrid, _tablesGrid, _objectsGrid, _errorsGrid;
    private readonly TextBox _filter;
    private readonly CheckBox _hideNoise, _onlyWrites;
    private readonly TextBlock _flowCount;
    private readonly TextEditor _sqlView;
    private readonly TextBlock _status;
    private readonly FrameworkElement _setupCard;
    /// <summary>
    /// Default collection view of _events. Its Filter is FilterEvent, and column sorting in the
    /// DataGrid is applied to this view, so enumerating it yields the visible rows in the displayed
    /// order.
    /// </summary>
    private readonly ICollectionView _view;
    /// <summary>
    /// Ticks every second on the dispatcher thread while a capture runs. Each tick calls PollAsync.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Restarted on each keystroke in the filter box, so the view is refreshed once, 250 ms after
    /// typing pauses, instead of on every character.
    /// </summary>
    private readonly DispatcherTimer _filterDebounce;

    /// <summary>
    /// Current capture. It stays assigned after stopping, so Running, Lost and Started of the last
    /// capture remain readable for status texts and the live indicator.
    /// </summary>
    private XeCapture? _capture;
    /// <summary>
    /// Created for each start. Its token goes to XeCapture.StartAsync and to every ReadNewAsync of
    /// that capture, and the Closed handler cancels it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Re-entrancy guard. Timer ticks keep firing while an awaited read is pending, so a tick that
    /// arrives during a read returns at once instead of starting a second concurrent read.
    /// </summary>
    private bool _polling;
    /// <summary>
    /// True while StartAsync awaits the server, so a second click cannot start a second capture.
    /// </summary>
    private bool _starting;
    private string _captureLabel = "";
    /// <summary>
    /// Completed polls of the current capture. Its parity blinks the live dot, and every third
    /// value allows an analysis refresh.
    /// </summary>
    private int _pollNo;

    public XeCaptureWindow(DependencyObject owner, string connectionString, string database, string serverLabel,
        IReadOnlyCollection<DbObject> objects, IResultHost host, Action<string, string> openTab)
    {
        _connectionString = connectionString;
        _database = database;
        _objects = objects;
        _openTab = openTab;

        SqlensHost.SetOwner(this, owner);
        Icon = SqlensHost.IconFor(owner);
        Title = $"Podsłuch operacji – {serverLabel} › {database}";
        Width = 1320;
        Height = 900;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        // Bindings take their culture from Language by default, so the N0 and #,0.### formats in
        // the grids use Polish digit grouping and a decimal comma.
        Language = System.Windows.Markup.XmlLanguage.GetLanguage("pl-PL");
        // Resource references instead of fixed brushes let the window follow theme changes at run
        // time. The same pattern is used for every themed element below.
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        // ---- pasek sterowania ------------------------------------------------------------------
        var ear = new TextBlock { Text = "\uE7F3", FontFamily = IconFont, FontSize = 26, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        ear.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
        var titles = new TextBlock { Text = "Podsłuch operacji", FontSize = 20, FontWeight = FontWeights.SemiBold };
        var hint = new TextBlock
        {
            Text = "Włącz nasłuch, wykonaj operację w ERP XL (np. zatwierdź fakturę), zatrzymaj – zobaczysz, co XL wykonał w bazie i które tabele zmienił.",
            FontSize = 12,
            Margin = new Thickness(0, 2, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titleStack.Children.Add(titles);
        titleStack.Children.Add(hint);

        _liveDot = new Ellipse { Width = 9, Height = 9, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center };
        _liveDot.SetResourceReference(Shape.FillProperty, "IconMutedBrush");
        _liveText = new TextBlock { Text = "Nasłuch wyłączony", VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 };
        var liveRow = new StackPanel { Orientation = Orientation.Horizontal };
        liveRow.Children.Add(_liveDot);
        liveRow.Children.Add(_liveText);
        _livePill = new Border { Child = liveRow, CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 4, 12, 4), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        _livePill.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        _livePill.SetResourceReference(BorderBrushProperty, "BorderSoftBrush");

        _startButton = new Button { Style = Application.Current.TryFindResource("PrimaryButton") as Style, MinWidth = 150, VerticalAlignment = VerticalAlignment.Center };
        _startButton.Click += async (_, _) =>
        {
            // One button toggles both ways. While the capture reports Running it stops; otherwise
            // it starts. UpdateLiveState swaps the caption and tooltip to match.
            if (_capture?.Running == true) await StopAsync("Zatrzymano");
            else await StartAsync();
        };
        _clearButton = ToolButton("\uE74D", "Wyczyść", "Usuń zebrane zdarzenia z okna");
        _clearButton.Click += (_, _) => ClearEvents();

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(_livePill);
        actions.Children.Add(_clearButton);
        actions.Children.Add(_startButton);

        var bar = new DockPanel();
        DockPanel.SetDock(ear, Dock.Left);
        DockPanel.SetDock(actions, Dock.Right);
        bar.Children.Add(ear);
        bar.Children.Add(actions);
        bar.Children.Add(titleStack);

        var header = new Border
        {
            Child = bar,
            Padding = new Thickness(16, 12, 16, 12),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        header.SetResourceReference(BorderBrushProperty, "BorderSoftBrush");

        // ---- konfiguracja podsłuchu ------------------------------------------------------------
        var clientsLabel = new TextBlock { Text = "KOGO SŁUCHAĆ", Margin = new Thickness(0, 0, 0, 6), Style = Application.Current.TryFindResource("SectionTitle") as Style };
        _clients = new ComboBox { MinWidth = 520, VerticalAlignment = VerticalAlignment.Center, ItemTemplate = ClientTemplate() };
        _refreshClients = ToolButton("\uE72C", "Odśwież listę", "Wczytaj ponownie połączonych klientów");
        _refreshClients.Margin = new Thickness(6, 0, 0, 0);
        _refreshClients.Click += async (_, _) => await LoadClientsAsync();
        var clientRow = new StackPanel { Orientation = Orientation.Horizontal };
        clientRow.Children.Add(_clients);
        clientRow.Children.Add(_refreshClients);

        _dbOnly = new CheckBox
        {
            Content = $"Tylko baza {database}",
            IsChecked = true,
            MinWidth = 0,
            Margin = new Thickness(0, 10, 18, 0),
            ToolTip = "Zdarzenia z innych baz (np. konfiguracyjnej) są pomijane"
        };
        _statements = new CheckBox
        {
            Content = "Także instrukcje wewnątrz procedur i wyzwalaczy",
            IsChecked = true,
            MinWidth = 0,
            Margin = new Thickness(0, 10, 0, 0),
            ToolTip = "Pokazuje, co robią procedury i wyzwalacze XL (każda instrukcja osobno) – więcej danych, ale widać pełną logikę operacji"
        };
        // Changing the database scope reloads the list, because ListClientsAsync receives the
        // database name only while this box is checked.
        _dbOnly.Checked += async (_, _) => await LoadClientsAsync();
        _dbOnly.Unchecked += async (_, _) => await LoadClientsAsync();
        var options = new WrapPanel();
        options.Children.Add(_dbOnly);
        options.Children.Add(_statements);

        var setupHint = new TextBlock
        {
            Text = "Wybierz stanowisko z uruchomionym XL (stacja · program · login). Podsłuch używa sesji Extended Events " +
                   $"na serwerze – wymaga uprawnień ALTER ANY EVENT SESSION i VIEW SERVER STATE; jest usuwany po zatrzymaniu i zamknięciu okna, " +
                   $"sam kończy się po {MaxDuration.TotalMinutes:0} minutach.",
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };
        setupHint.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");

        var setupPanel = new StackPanel();
        setupPanel.Children.Add(clientsLabel);
        setupPanel.Children.Add(clientRow);
        setupPanel.Children.Add(options);
        setupPanel.Children.Add(setupHint);
        _setupCard = Card(setupPanel);
        _setupCard.Margin = new Thickness(16, 12, 16, 0);

        // ---- ostrzeżenie o brakach w buforze --------------------------------------------------
        _lostText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        _lostText.SetResourceReference(TextBlock.ForegroundProperty, "WarnFgBrush");
        var warnIcon = new TextBlock { Text = "\uE7BA", FontFamily = IconFont, FontSize = 15, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        warnIcon.SetResourceReference(TextBlock.ForegroundProperty, "WarnFgBrush");
        var warnRow = new DockPanel();
        DockPanel.SetDock(warnIcon, Dock.Left);
        warnRow.Children.Add(warnIcon);
        warnRow.Children.Add(_lostText);
        _lostBanner = new Border { Child = warnRow, Margin = new Thickness(16, 10, 16, 0), Padding = new Thickness(12, 7, 12, 7), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), Visibility = Visibility.Collapsed };
        _lostBanner.SetResourceReference(BackgroundProperty, "WarnBgBrush");
        _lostBanner.SetResourceReference(BorderBrushProperty, "WarnFgBrush");

        // ---- analiza: przebieg / tabele / obiekty / błędy --------------------------------------
        _view = CollectionViewSource.GetDefaultView(_events);
        _view.Filter = FilterEvent;

        _filter = new TextBox { Width = 280, Padding = new Thickness(28, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center };
        var filterPlaceholder = new TextBlock
        {
            Text = "Filtruj (tekst, tabela, procedura)",
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(29, 0, 0, 0)
        };
        filterPlaceholder.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        var filterIcon = new TextBlock { Text = "\uE71C", FontFamily = IconFont, FontSize = 12, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 0, 0) };
        filterIcon.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        var filterHost = new Grid { VerticalAlignment = VerticalAlignment.Center };
        filterHost.Children.Add(_filter);
        filterHost.Children.Add(filterIcon);
        filterHost.Children.Add(filterPlaceholder);
        _filterDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _filterDebounce.Tick += (_, _) => { _filterDebounce.Stop(); RefreshFlow(); };
        // The placeholder is hidden as soon as there is text. Stopping and restarting the debounce
        // timer postpones the refresh on every keystroke.
        _filter.TextChanged += (_, _) => { filterPlaceholder.Visibility = _filter.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; _filterDebounce.Stop(); _filterDebounce.Start(); };

        _hideNoise = new CheckBox { Content = "Ukryj szum sterownika", IsChecked = true, MinWidth = 0, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0), ToolTip = "Pobieranie z kursorów (sp_cursorfetch, sp_cursorclose), sp_reset_connection, same SET-y i sprawdzenia @@TRANCOUNT" };
        // The noise setting is also passed to XeAnalysis.Objects, so both the flow and the
        // analysis are refreshed. The writes-only box below affects only the flow view.
        _hideNoise.Click += (_, _) => { RefreshFlow(); RefreshAnalysis(); };
        _onlyWrites = new CheckBox { Content = "Tylko zmiany danych i błędy", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0), ToolTip = "Instrukcje INSERT / UPDATE / DELETE / MERGE oraz błędy" };
        _onlyWrites.Click += (_, _) => RefreshFlow();
        _flowCount = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        _flowCount.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");

        var flowFilters = new WrapPanel();
        flowFilters.Children.Add(filterHost);
        flowFilters.Children.Add(_hideNoise);
        flowFilters.Children.Add(_onlyWrites);
        flowFilters.Children.Add(_flowCount);

        var openFlow = ToolButton("\uE8A7", "Otwórz w zakładce", "Wybrana instrukcja w nowej zakładce zapytania (Enter / 2× klik)");
        openFlow.Click += (_, _) => OpenSelected();
        var openAll = ToolButton("\uE8A5", "Cały przebieg jako skrypt", "Wszystkie widoczne zdarzenia po kolei – z czasem i rodzajem w komentarzu");
        openAll.Click += (_, _) => OpenAll();
        var export = ToolButton("\uE9F9", "Excel", "Przebieg, tabele i procedury do pliku .xlsx", "SuccessBrush");
        export.Click += (_, _) => ExportExcel();
        var flowActions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        flowActions.Children.Add(openFlow);
        flowActions.Children.Add(openAll);
        flowActions.Children.Add(export);

        var flowToolbar = new DockPanel { Margin = new Thickness(0, 4, 0, 6) };
        DockPanel.SetDock(flowActions, Dock.Right);
        flowToolbar.Children.Add(flowActions);
        flowToolbar.Children.Add(flowFilters);

        _flowGrid = CreateGrid();
        AddColumn(_flowGrid, "Czas", "TimeText", code: true);
        AddColumn(_flowGrid, "Rodzaj", "KindText");
        AddColumn(_flowGrid, "Obiekt", "ObjectName", maxWidth: 280, bold: true);
        // #,0.### shows a grouped whole part and up to three decimals, with 0 kept before the
        // separator: 0.25 shows as 0,25 and 12 shows without decimals.
        AddColumn(_flowGrid, "ms", "DurationMs", numeric: true, format: "#,0.###");
        AddColumn(_flowGrid, "CPU ms", "CpuMs", numeric: true, format: "#,0.###");
        AddColumn(_flowGrid, "Odczyty", "Reads", numeric: true, format: "N0");
        AddColumn(_flowGrid, "Zapisy", "Writes", numeric: true, format: "N0");
        AddColumn(_flowGrid, "Wiersze", "RowCount", numeric: true, format: "N0");
        AddColumn(_flowGrid, "Sesja", "SessionId", numeric: true);
        AddColumn(_flowGrid, "Tekst", "FirstLine", maxWidth: 1200, code: true);
        // Write rows are accented and error rows are shown in the danger colour. The bound
        // property names must exist on XeEvent.
        Highlight(_flowGrid, errorProperty: "IsError", writeProperty: "IsWrite");
        _flowGrid.ItemsSource = _view;
        _flowGrid.SelectionChanged += (_, _) => ShowSelectedSql();
        _flowGrid.MouseDoubleClick += (_, e) =>
        {
            // Only double-clicks whose original source is bound to an XeEvent open a tab. Clicks
            // on headers or empty space carry a different DataContext and are ignored.
            if (e.OriginalSource is FrameworkElement { DataContext: XeEvent }) OpenSelected();
        };
        _flowGrid.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // Enter is handled in the preview phase so the DataGrid does not also move the
            // selection to the next row.
            e.Handled = true;
            OpenSelected();
        };

        _sqlView = new TextEditor
        {
            IsReadOnly = true,
            ShowLineNumbers = true,
            FontFamily = CodeFont,
            FontSize = 12.5,
            WordWrap = true,
            SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("TSQL"),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(4, 6, 4, 4)
        };
        ApplyEditorColors();
        // Editor colours are read once from ThemeManager brushes rather than through resource
        // references, so they are reapplied on every theme change. Closed removes this handler
        // again.
        ThemeManager.Changed += ApplyEditorColors;

        var flowGridHost = new Grid();
        // The grid row takes the remaining height, the auto row holds the 6-pixel splitter, and
        // the SQL preview starts at 220 pixels. The minimum heights stop either part from being
        // dragged away completely.
        flowGridHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 120 });
        flowGridHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        flowGridHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(220), MinHeight = 60 });
        var splitter = new GridSplitter { Height = 6, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent, ResizeDirection = GridResizeDirection.Rows };
        var sqlCard = Card(_sqlView);  // bez zewnętrznego paddingu Card – tekst ma się zaczynać przy spodzie tabeli
        sqlCard.Padding = new Thickness(0);
        Grid.SetRow(_flowGrid, 0);
        Grid.SetRow(splitter, 1);
        Grid.SetRow(sqlCard, 2);
        flowGridHost.Children.Add(_flowGrid);
        flowGridHost.Children.Add(splitter);
        flowGridHost.Children.Add(sqlCard);

        var flowTab = new DockPanel();
        DockPanel.SetDock(flowToolbar, Dock.Top);
        flowTab.Children.Add(flowToolbar);
        flowTab.Children.Add(flowGridHost);

        _tablesGrid = CreateGrid();
        AddColumn(_tablesGrid, "Tabela", "Name", bold: true, code: true);
        AddColumn(_tablesGrid, "Opis (dokumentacja)", "Description", maxWidth: 420);
        // The format #,# renders zero as an empty cell, so a table that was only read shows a
        // blank Zmiany column instead of 0. RowsChanged below behaves the same.
        AddColumn(_tablesGrid, "Zmiany", "Writes", numeric: true, format: "#,#");
        AddColumn(_tablesGrid, "Operacje", "Operations");
        AddColumn(_tablesGrid, "≈ Wierszy zmienionych", "RowsChanged", numeric: true, format: "#,#");
        AddColumn(_tablesGrid, "Odczyty (instrukcje)", "Reads", numeric: true, format: "N0");
        Highlight(_tablesGrid, null, "IsWritten");
        _tablesGrid.MouseDoubleClick += (_, e) =>
        {
            if (e.OriginalSource is FrameworkElement { DataContext: XeAnalysis.TableUse t })
                _openTab(t.Name ?? "", $"SELECT TOP (100) * FROM {QuoteName(t.Name)};");
        };
        _tablesGrid.ContextMenu = TableMenu();

        _objectsGrid = CreateGrid();
        AddColumn(_objectsGrid, "Obiekt", "Name", bold: true, code: true);
        AddColumn(_objectsGrid, "Rodzaj", "Kind");
        AddColumn(_objectsGrid, "Wywołania", "Calls", numeric: true, format: "N0");
        AddColumn(_objectsGrid, "Instrukcje wewnątrz", "Statements", numeric: true, format: "N0");
        AddColumn(_objectsGrid, "Czas łącznie ms", "DurationMs", numeric: true, format: "#,0.###");
        AddColumn(_objectsGrid, "Odczyty", "Reads", numeric: true, format: "N0");
        _objectsGrid.MouseDoubleClick += (_, e) =>
        {
            if (e.OriginalSource is FrameworkElement { DataContext: XeAnalysis.ObjectUse o })
                _openTab("Definicja " + o.Name, $"-- Definicja obiektu wywołanego podczas podsłuchu\r\nEXEC sp_helptext N'{o.Name.Replace("'", "''")}';");
        };

        _errorsGrid = CreateGrid();
        AddColumn(_errorsGrid, "Czas", "TimeText", code: true);
        AddColumn(_errorsGrid, "Numer", "ErrorNumber", numeric: true);
        AddColumn(_errorsGrid, "Poziom", "Severity", numeric: true);
        AddColumn(_errorsGrid, "Komunikat", "Text", maxWidth: 1000);
        AddColumn(_errorsGrid, "Sesja", "SessionId", numeric: true);
        Highlight(_errorsGrid, "IsError", null);

        _tabs = new TabControl { Margin = new Thickness(16, 12, 16, 8) };
        _flowTab = new TabItem { Header = "Przebieg", Content = flowTab };
        _tablesTab = new TabItem { Header = "Tabele", Content = WithHint(_tablesGrid, "Tabele rozpoznane w przechwyconym SQL. Najpierw zmieniane (INSERT / UPDATE / DELETE / MERGE), potem tylko czytane. 2× klik – SELECT z tabeli; prawy klik – więcej.") };
        _objectsTab = new TabItem { Header = "Procedury i funkcje", Content = WithHint(_objectsGrid, "Wywołania procedur (RPC i EXEC) oraz obiekty, w których wykonywały się instrukcje – także wyzwalacze uruchomione przez operację. 2× klik – definicja.") };
        _errorsTab = new TabItem { Header = "Błędy", Content = WithHint(_errorsGrid, "Błędy zgłoszone przez serwer (poziom 11 i wyżej) – także te obsłużone w TRY / CATCH, których użytkownik XL nie widzi.") };
        // Stays hidden until UpdateCounts finds at least one error among the collected events.
        _errorsTab.Visibility = Visibility.Collapsed;
        _tabs.Items.Add(_flowTab);
        _tabs.Items.Add(_tablesTab);
        _tabs.Items.Add(_objectsTab);
        _tabs.Items.Add(_errorsTab);
        // SelectionChanged is a routed event that also bubbles up from the DataGrids inside the
        // tabs. The source check limits the refresh to real tab switches, not row selections.
        _tabs.SelectionChanged += (_, e) => { if (ReferenceEquals(e.Source, _tabs)) RefreshAnalysis(); };

        // ---- pasek stanu -----------------------------------------------------------------------
        _status = new TextBlock { Margin = new Thickness(12, 4, 12, 6), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "StatusTextBrush");
        var statusBar = new Border { Child = _status, BorderThickness = new Thickness(0, 1, 0, 0) };
        statusBar.SetResourceReference(BorderBrushProperty, "BorderSoftBrush");
        statusBar.SetResourceReference(BackgroundProperty, "StatusBarBrush");

        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_setupCard, Dock.Top);
        DockPanel.SetDock(_lostBanner, Dock.Top);
        DockPanel.SetDock(statusBar, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(_setupCard);
        root.Children.Add(_lostBanner);
        root.Children.Add(statusBar);
        // A DockPanel fills its last child, so _tabs, added after all docked parts, takes the
        // remaining space.
        root.Children.Add(_tabs);
        Content = root;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += async (_, _) => await PollAsync();

        UpdateLiveState();
        UpdateCounts();
        SetStatus("Wybierz, kogo słuchać, i kliknij „Włącz nasłuch”.");

        // F5 – odśwież listę klientów, gdy nasłuch nie trwa.
        PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.F5 && _capture?.Running != true) { e.Handled = true; await LoadClientsAsync(); }
        };
        // The client list loads once the window is shown. The same method also serves the refresh
        // button, F5 and the database checkbox.
        Loaded += async (_, _) => await LoadClientsAsync();
        Closed += (_, _) =>
        {
            // Closing does not await StopAsync. The timer stops, any pending read is cancelled
            // through _cts, and StopNow is called synchronously. Removing the handler keeps the
            // static ThemeManager event from holding the closed window.
            _timer.Stop();
            _cts?.Cancel();
            ThemeManager.Changed -= ApplyEditorColors;
            _capture?.StopNow();
        };

        // Przy wyjściu z programu sesja XE nie może zostać na serwerze.
        if (Application.Current is { } app)
            app.Exit += (_, _) => _capture?.StopNow();
    }

    // ---------------------------------------------------------------------
    private async Task LoadClientsAsync()
    {
        // Returns without reloading while a capture runs. The setup card holding the list is
        // disabled at that time as well.
        if (_capture?.Running == true) return;
        var keep = (_clients.SelectedItem as ClientChoice)?.Client;   // zachowaj wybór po odświeżeniu
        _refreshClients.IsEnabled = false;
        SetStatus("Wczytywanie połączonych klientów…");
        try
        {
            // The database name is passed only when the database-only box is checked; otherwise
            // null is passed.
            var clients = await XeCapture.ListClientsAsync(_connectionString, _dbOnly.IsChecked == true ? _database : null, CancellationToken.None);
            var items = clients.Select(c => new ClientChoice(c, c.Label, c.Details)).ToList();
            // The "all clients" entry is appended after the listed clients, so items is never
            // empty and items[0] below cannot fail.
            items.Add(new ClientChoice(null, "Wszyscy klienci",
                _dbOnly.IsChecked == true
                    ? $"każde połączenie z bazą {_database} (oprócz SQLens) – na produkcji może być dużo zdarzeń"
                    : "każde połączenie z serwerem (oprócz SQLens) – zwykle za dużo; zaznacz „Tylko baza”"));
            _clients.ItemsSource = items;
            // Selection priority is: the previously chosen client matched field by field on host,
            // program and login; then the first client accepted by LooksLikeXl; then the first
            // item. The first item is the "all clients" entry only when no client was listed.
            _clients.SelectedItem = items.FirstOrDefault(c => c.Client is { } x && keep is { } k && x.Host == k.Host && x.Program == k.Program && x.Login == k.Login)
                ?? items.FirstOrDefault(c => c.Client is { } x && LooksLikeXl(x))
                ?? items[0];
            SetStatus(clients.Count == 0
                ? "Brak połączonych klientów (poza SQLens). Uruchom XL i odśwież listę."
                : $"Połączeni klienci: {clients.Count}. Wybierz stanowisko i kliknij „Włącz nasłuch”.");
        }
        catch (SqlException ex)
        {
            // Only the first line of the message fits the one-line status bar.
            SetStatus("Nie udało się odczytać sesji: " + XeCapture.FriendlyError(ex).Split('\n')[0], error: true);
        }
        catch (Exception ex)
        {
            SetStatus("Nie udało się odczytać sesji: " + ex.Message, error: true);
        }
        finally
        {
            _refreshClients.IsEnabled = true;
        }
    }

    /// <summary>
    /// Used only to preselect a client. It checks whether the program name contains any of three
    /// fixed substrings, ignoring case, and never restricts what can be captured.
    /// </summary>
    private static bool LooksLikeXl(XeClient c) =>
        c.Program.Contains("XL", StringComparison.OrdinalIgnoreCase) ||
        c.Program.Contains("Comarch", StringComparison.OrdinalIgnoreCase) ||
        c.Program.Contains("CDN", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Built in code with FrameworkElementFactory: a semibold line bound to Label and a smaller,
    /// subtle line bound to Details of each ClientChoice.
    /// </summary>
    private static DataTemplate ClientTemplate()
    {
        var root = new FrameworkElementFactory(typeof(StackPanel));
        root.SetValue(MarginProperty, new Thickness(0, 1, 0, 1));
        var main = new FrameworkElementFactory(typeof(TextBlock));
        main.SetBinding(TextBlock.TextProperty, new Binding("Label"));
        main.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        var detail = new FrameworkElementFactory(typeof(TextBlock));
        detail.SetBinding(TextBlock.TextProperty, new Binding("Details"));
        detail.SetValue(TextBlock.FontSizeProperty, 11.5);
        detail.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        root.AppendChild(main);
        root.AppendChild(detail);
        return new DataTemplate { VisualTree = root };
    }

    // ---- start / stop -------------------------------------------------------------------------
    private async Task StartAsync()
    {
        // _starting covers the await inside this method, and Running covers a capture that is
        // already active.
        if (_starting || _capture?.Running == true) return;
        var choice = _clients.SelectedItem as ClientChoice;
        if (choice is null) { SetStatus("Wybierz, kogo słuchać.", error: true); return; }
        // Confirmation is asked only for the widest scope: all clients without the database
        // filter. No is the default button, and any answer other than Yes returns before anything
        // is started.
        if (choice.Client is null && _dbOnly.IsChecked != true &&
            MessageBox.Show(this, "Bez filtra stanowiska i bazy podsłuch zbiera zapytania wszystkich użytkowników serwera.\n\nKontynuować?",
                "Podsłuch operacji", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        _starting = true;
        _startButton.IsEnabled = false;
        SetStatus("Zakładanie sesji Extended Events na serwerze…");
        try
        {
            // The options mirror the selection and both checkboxes. Host, program and login stay
            // null for the "all clients" entry.
            var options = new XeCaptureOptions
            {
                Host = choice.Client?.Host,
                Program = choice.Client?.Program,
                Login = choice.Client?.Login,
                Database = _dbOnly.IsChecked == true ? _database : null,
                Statements = _statements.IsChecked == true
            };
            _cts = new CancellationTokenSource();
            _capture = await XeCapture.StartAsync(_connectionString, options, _cts.Token);
            // The label is set only after the capture object exists. _pollNo restarts so blinking
            // and the every-third-poll refresh count from this capture's first tick.
            _captureLabel = choice.Client?.Label ?? "wszyscy klienci";
            _pollNo = 0;
            _timer.Start();
            SetStatus($"Nasłuch: {_captureLabel}. Wykonaj teraz operację w XL, potem kliknij „Zatrzymaj”.");
        }
        catch (InvalidOperationException ex)
        {
            ShowError(ex.Message);
        }
        catch (SqlException ex)
        {
            // The handlers differ only in the message. SqlException is passed through
            // FriendlyError, and ShowError shows its full multi-line text in the dialog.
            ShowError(XeCapture.FriendlyError(ex));
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            // Runs on success and on failure, so the button is enabled again and the live
            // indicator reflects whether a capture actually started.
            _starting = false;
            _startButton.IsEnabled = true;
            UpdateLiveState();
        }
    }

    private void ShowError(string message)
    {
        // The status bar gets the first line, and the modal box gets the full message.
        SetStatus(message.Split('\n')[0], error: true);
        MessageBox.Show(this, message, "Podsłuch operacji", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private async Task StopAsync(string reason)
    {
        // A local copy keeps the same capture object across the awaits below.
        var capture = _capture;
        if (capture is null || !capture.Running) return;
        // The timer stops first so no regular tick competes with the final forced read.
        _timer.Stop();
        _startButton.IsEnabled = false;
        try
        {
            await Task.Delay(1100);   // bufor sesji jest aktualizowany sekundę po samym zdarzeniu – poczekaj na ogon
            // force lets PollAsync read even if the capture no longer reports Running, and skips
            // the automatic-stop checks.
            await PollAsync(force: true);
        }
        catch { }
        await capture.StopAsync();
        _startButton.IsEnabled = true;
        UpdateLiveState();
        // Analysis is refreshed here because, during the capture, it updates only every third poll
        // and never while the flow tab is selected.
        RefreshAnalysis();
        // Lost is read after stopping. For example, 1500 lost events appends " · utracono 1 500",
        // grouped by the current culture.
        var lost = capture.Lost > 0 ? $" · utracono {capture.Lost:N0}" : "";
        SetStatus($"{reason}. Zebrano {_events.Count:N0} zdarzeń w {Elapsed(capture)}{lost}. Sesja podsłuchu usunięta z serwera.");
    }

    private async Task PollAsync(bool force = false)
    {
        var capture = _capture;
        // Returns when there is no capture, when the capture has stopped and this is not a forced
        // final read, or when another poll is still awaiting its read.
        if (capture is null || (!capture.Running && !force) || _polling) return;
        _polling = true;
        try
        {
            var batch = await capture.ReadNewAsync(_cts?.Token ?? CancellationToken.None);
            // After the await, execution continues on the UI thread, so the batch is appended
            // where the bound view expects collection changes.
            foreach (var e in batch) _events.Add(e);
            _pollNo++;
            UpdateCounts();
            // RefreshAnalysis rescans every event. While capturing, it runs only on polls 3, 6, 9
            // and so on that brought new events while another tab is showing. The forced final
            // read refreshes whenever it got events.
            if (batch.Count > 0 && !ReferenceEquals(_tabs.SelectedItem, _flowTab) && (_pollNo % 3 == 0 || force))
                RefreshAnalysis();

            // Once shown, the banner stays visible even if later polls lose nothing. Only
            // ClearEvents hides it again.
            if (capture.Lost > 0)
            {
                _lostText.Text = $"Pominięto {capture.Lost:N0} zdarzeń – serwer generował je szybciej, niż okno je odczytywało (bufor nadpisany). " +
                                 "Zawęź podsłuch (jedno stanowisko, wyłącz instrukcje wewnątrz procedur) albo skróć operację.";
                _lostBanner.Visibility = Visibility.Visible;
            }
            UpdateLiveState();

            // The time limit and the event limit are checked only on regular ticks of a running
            // capture.
            if (!force && capture.Running)
            {
                if (DateTime.Now - capture.Started > MaxDuration)
                    await StopAsync($"Zatrzymano automatycznie po {MaxDuration.TotalMinutes:0} minutach");
                else if (_events.Count >= MaxEvents)
                    await StopAsync($"Zatrzymano automatycznie po {MaxEvents:N0} zdarzeniach");
            }
        }
        catch (OperationCanceledException) { }
        catch (SqlException ex)
        {
            SetStatus("Błąd odczytu zdarzeń: " + ex.Message, error: true);
        }
        catch (Exception ex)
        {
            SetStatus("Błąd odczytu zdarzeń: " + ex.Message, error: true);
        }
        finally
        {
            _polling = false;
        }
    }

    /// <summary>
    /// Clears only local data: events, SQL preview, the lost banner, analysis grids and counts. The
    /// capture object itself is left untouched.
    /// </summary>
    private void ClearEvents()
    {
        _events.Clear();
        _sqlView.Text = "";
        _lostBanner.Visibility = Visibility.Collapsed;
        RefreshAnalysis();
        UpdateCounts();
    }

    private static string Elapsed(XeCapture c)
    {
        var span = DateTime.Now - c.Started;
        // The format depends on length: 75 seconds gives 1:15, and 3725 seconds gives 1:02:05.
        return span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");
    }

    // ---- stan i listy -------------------------------------------------------------------------
    private void UpdateLiveState()
    {
        var running = _capture?.Running == true;
        _startButton.Content = running ? IconText("\uE71A", "Zatrzymaj") : IconText("\uE768", "Włącz nasłuch");
        _startButton.ToolTip = running ? "Zakończ podsłuch – sesja zostanie usunięta z serwera" : "Załóż sesję Extended Events i zbieraj zapytania wybranego klienta";
        // The setup card is disabled while running, so the client and the options cannot change
        // under an active capture.
        _setupCard.IsEnabled = !running;
        _clearButton.IsEnabled = _events.Count > 0;

        if (running)
        {
            _liveDot.SetResourceReference(Shape.FillProperty, "DangerBrush");
            _liveText.Text = $"Nasłuch trwa {Elapsed(_capture!)}  ·  {_events.Count:N0} zdarzeń";
            _livePill.SetResourceReference(Border.BorderBrushProperty, "DangerBrush");
            // Opacity alternates with the poll count, so the dot blinks on each one-second tick.
            _liveDot.Opacity = _pollNo % 2 == 0 ? 1.0 : 0.45;
        }
        else
        {
            _liveDot.Opacity = 1.0;
            // Green means events were collected and are still shown; muted means nothing has been
            // collected yet or the list was cleared.
            _liveDot.SetResourceReference(Shape.FillProperty, _events.Count > 0 ? "SuccessBrush" : "IconMutedBrush");
            _liveText.Text = _events.Count > 0 ? $"Zebrano {_events.Count:N0} zdarzeń" : "Nasłuch wyłączony";
            _livePill.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        }
    }

    /// <summary>
    /// Checks run in order: noise, then writes-only (errors always pass it), then text. With filter
    /// "save", an event is hidden unless its SQL text or its object name contains "save" in any
    /// letter case.
    /// </summary>
    private bool FilterEvent(object o)
    {
        if (o is not XeEvent e) return false;
        if (_hideNoise?.IsChecked == true && e.IsNoise) return false;
        if (_onlyWrites?.IsChecked == true && !e.IsWrite && !e.IsError) return false;
        // Leading and trailing spaces are ignored, and an empty filter lets every remaining event
        // through.
        var filter = _filter?.Text.Trim() ?? "";
        if (filter.Length > 0 && !e.Text.Contains(filter, StringComparison.OrdinalIgnoreCase))
            return e.ObjectName?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true;
        return true;
    }

    private void RefreshFlow()
    {
        // Refresh runs FilterEvent again for every event. The counts depend on the view, so they
        // are updated right after.
        _view.Refresh();
        UpdateCounts();
    }

    /// <summary>
    /// Enumerates the view, so it yields the filtered events in the grid's current sort order.
    /// </summary>
    private IEnumerable<XeEvent> VisibleEvents() => _view.Cast<XeEvent>();

    private void UpdateCounts()
    {
        // shown counts the filtered view, while errors counts all events regardless of filters.
        // For example, 1000 events with 250 passing the filters gives "250 z 1 000 zdarzeń" and
        // the tab header "Przebieg (250)".
        var shown = _view.Cast<object>().Count();
        var errors = _events.Count(e => e.IsError);
        _flowCount.Text = _events.Count == 0
            ? "brak zdarzeń"
            : shown == _events.Count ? $"{_events.Count:N0} zdarzeń" : $"{shown:N0} z {_events.Count:N0} zdarzeń";
        _flowTab.Header = _events.Count > 0 ? $"Przebieg ({shown:N0})" : "Przebieg";
        _errorsTab.Visibility = errors > 0 ? Visibility.Visible : Visibility.Collapsed;
        _errorsTab.Header = $"Błędy ({errors})";
        // The clear button stays disabled during a capture and when nothing has been collected.
        _clearButton.IsEnabled = _events.Count > 0 && _capture?.Running != true;
    }

    private void ShowSelectedSql()
    {
        if (_flowGrid.SelectedItem is not XeEvent e) return;
        // Errors get a header with number, severity and session. Other events get timing, I/O, row
        // counts and database, with the object name added only when it is non-empty.
        var header = e.Kind == XeKind.Error
            ? $"-- [{e.TimeText}] błąd {e.ErrorNumber} (poziom {e.Severity}), sesja {e.SessionId}\r\n"
            : $"-- [{e.TimeText}] {e.KindText}{(e.ObjectName is { Length: > 0 } o ? " · " + o : "")} · {e.DurationMs:0.###} ms · CPU {e.CpuMs:0.###} ms · " +
              $"odczyty {e.Reads:N0} · zapisy {e.Writes:N0} · wiersze {e.RowCount:N0} · sesja {e.SessionId} · {e.Database}\r\n";
        _sqlView.Text = header + e.Text;
        // Scrolls back to the top so the header line is visible after switching from a long
        // statement.
        _sqlView.ScrollToHome();
    }

    private void OpenSelected()
    {
        if (_flowGrid.SelectedItem is not XeEvent e) return;
        // The tab is titled by the object name when there is one, otherwise by the event time.
        var title = e.ObjectName is { Length: > 0 } ? "Podsłuch – " + e.ObjectName : "Podsłuch " + e.TimeText;
        _openTab(title, $"-- Podsłuch {e.TimeText} · {e.KindText}{(e.ObjectName is { Length: > 0 } o ? " · " + o : "")} · sesja {e.SessionId}\r\n{e.Text}\r\n");
    }

    private void OpenAll()
    {
        // The script gets events in display order, so with a sort applied, the time range in the
        // header comes from the first and last displayed rows, not the earliest and latest events.
        var rows = VisibleEvents().ToList();
        if (rows.Count == 0) return;
        _openTab("Podsłuch – przebieg", XeAnalysis.Script(rows, $"Podsłuch: {_captureLabel}, baza {_database}, {rows.Count:N0} zdarzeń, {rows[0].Time:yyyy-MM-dd HH:mm:ss}–{rows[^1].Time:HH:mm:ss}"));
    }

    // ---- analiza -------------------------------------------------------------------------------
    private void RefreshAnalysis()
    {
        // Tables are computed from all events without the noise flag, and objects with it. Each
        // grid receives a new list every time instead of being updated in place.
        var noise = _hideNoise?.IsChecked == true;
        var tables = XeAnalysis.Tables(_events, _objects);
        foreach (var t in tables) t.Description = Describe(t.Name);
        _tablesGrid.ItemsSource = tables;
        var written = tables.Count(t => t.IsWritten);
        // For example, 12 tables of which 5 were written give "Tabele (5 zmienianych, 7
        // czytanych)".
        _tablesTab.Header = tables.Count > 0 ? $"Tabele ({written} zmienianych, {tables.Count - written} czytanych)" : "Tabele";

        var objects = XeAnalysis.Objects(_events, noise);
        _objectsGrid.ItemsSource = objects;
        _objectsTab.Header = objects.Count > 0 ? $"Procedury i funkcje ({objects.Count})" : "Procedury i funkcje";

        // The error grid ignores the flow filters and lists every captured error.
        _errorsGrid.ItemsSource = _events.Where(e => e.IsError).ToList();
    }

    // Opisy tabel z dokumentacji XL – zapamiętywane, bo dokumentacja zmienia się rzadko.
    private static readonly Dictionary<string, string> DescCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Looks up only two-part names whose schema is XlDocumentation.DocSchema or WMS, ignoring
    /// case. Other names, missing documentation or a thrown exception yield an empty string.
    /// </summary>
    private static string Describe(string fullName)
    {
        if (DescCache.TryGetValue(fullName, out var cached)) return cached;
        var parts = fullName.Split('.');
        var result = "";
        try
        {
            if (XlDocumentation.IsAvailable && parts.Length == 2 &&
                (parts[0].Equals(XlDocumentation.DocSchema, StringComparison.OrdinalIgnoreCase) ||
                 parts[0].Equals("WMS", StringComparison.OrdinalIgnoreCase)))
                result = XlDocumentation.GetTableDoc(parts[1])?.Description ?? "";
        }
        catch (Exception) { }
        // The empty result is cached too, so each name is looked up at most once. The assignment
        // expression returns the stored value.
        return DescCache[fullName] = result;
    }

    /// <summary>
    /// One menu serves the whole grid. Each item acts on the grid's SelectedItem at click time and
    /// does nothing when no table row is selected.
    /// </summary>
    private ContextMenu TableMenu()
    {
        var menu = new ContextMenu();
        void Item(string header, Func<XeAnalysis.TableUse, (string title, string text)> make)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) =>
            {
                if (_tablesGrid.SelectedItem is not XeAnalysis.TableUse t) return;
                var (title, text) = make(t);
                _openTab(title, text);
            };
            menu.Items.Add(item);
        }

        Item("SELECT TOP (100) z tabeli", t => (t.Name, $"SELECT TOP (100) * FROM {QuoteName(t.Name)};"));
        Item("Instrukcje z tą tabelą (skrypt)", t =>
        {
            // Matching uses the last name part as a case-insensitive substring over all non-error
            // events. dbo.Orders therefore also matches a statement that mentions OrdersArchive.
            var name = t.Name.Split('.')[^1];
            var rows = _events.Where(e => !e.IsError && e.Text.Contains(name, StringComparison.OrdinalIgnoreCase)).ToList();
            return ("Podsłuch – " + name, XeAnalysis.Script(rows, $"Podsłuch: instrukcje z tabelą {t.Name} ({rows.Count:N0})"));
        });
        var sep = new MenuItem { Header = "Pokaż w przebiegu (filtr)" };
        sep.Click += (_, _) =>
        {
            if (_tablesGrid.SelectedItem is not XeAnalysis.TableUse t) return;
            // Setting the text fires TextChanged, so the flow view refreshes through the debounce
            // timer after switching to the flow tab.
            _filter.Text = t.Name.Split('.')[^1];
            _tabs.SelectedItem = _flowTab;
        };
        menu.Items.Add(sep);
        var copy = new MenuItem { Header = "Kopiuj nazwę" };
        copy.Click += (_, _) => { if (_tablesGrid.SelectedItem is XeAnalysis.TableUse t) TrySetClipboard(t.Name); };
        menu.Items.Add(copy);
        return menu;
    }

    /// <summary>
    /// Each dot-separated part is passed to DbObject.Quote and the parts are joined with dots
    /// again. A two-part name yields two quoted parts.
    /// </summary>
    private static string QuoteName(string fullName) => string.Join(".", fullName.Split('.').Select(DbObject.Quote));

    // ---- eksport -------------------------------------------------------------------------------
    private void ExportExcel()
    {
        if (_events.Count == 0) { SetStatus("Brak zdarzeń do eksportu."); return; }
        // The second and third sheets read the ItemsSource of the tables and procedures grids, so
        // these are rebuilt from the current events first.
        RefreshAnalysis();
        var dialog = new SaveFileDialog
        {
            Filter = "Skoroszyt Excel (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            FileName = $"Podsluch_{_database}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
        };
        if (dialog.ShowDialog(this) != true) return;

        // The flow sheet holds only the visible events in grid order. Time is written as a value
        // rather than the formatted TimeText.
        var flow = VisibleEvents().Select(e => new object[]
        {
            e.Time, e.KindText, e.ObjectName, e.DurationMs, e.CpuMs, e.Reads, e.Writes, e.RowCount, e.SessionId, e.Database,
            e.Text.Length > 32000 ? e.Text[..32000] : e.Text
        }).ToList();
        // Falls back to an empty sequence when a grid holds no list of the expected type.
        var tables = (_tablesGrid.ItemsSource as IEnumerable<XeAnalysis.TableUse> ?? []).Select(t => new object[]
        {
            t.Name, t.Description, t.Writes, t.Operations, t.RowsChanged, t.Reads
        }).ToList();
        var objects = (_objectsGrid.ItemsSource as IEnumerable<XeAnalysis.ObjectUse> ?? []).Select(o => new object[]
        {
            o.Name, o.Kind, o.Calls, o.Statements, o.DurationMs, o.Reads
        }).ToList();

        try
        {
            XlsxWriter.Write(dialog.FileName,
                new XlsxSheet("Przebieg", ["Czas", "Rodzaj", "Obiekt", "ms", "CPU ms", "Odczyty", "Zapisy", "Wiersze", "Sesja", "Baza", "Tekst"], flow),
                new XlsxSheet("Tabele", ["Tabela", "Opis", "Zmiany", "Operacje", "≈ Wierszy zmienionych", "Odczyty"], tables),
                new XlsxSheet("Procedury", ["Obiekt", "Rodzaj", "Wywołania", "Instrukcje wewnątrz", "Czas ms", "Odczyty"], objects));
            SetStatus("Zapisano: " + dialog.FileName);
        }
        catch (IOException ex)
        {
            // An IOException usually means the target file is locked, so the message suggests it
            // is open in Excel.
            MessageBox.Show(this, "Nie można zapisać pliku (otwarty w Excelu?).\n\n" + ex.Message, "Excel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (UnauthorizedAccessException ex)
        {
            MessageBox.Show(this, ex.Message, "Excel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ---- helpery -------------------------------------------------------------------------------
    private void SetStatus(string text, bool error = false)
    {
        _status.Text = text;
        // Error messages switch the status text to the danger brush; normal messages switch it
        // back.
        _status.SetResourceReference(TextBlock.ForegroundProperty, error ? "DangerBrush" : "StatusTextBrush");
    }

    private void ApplyEditorColors()
    {
        try
        {
            _sqlView.Background = ThemeManager.Brush("EditorBackgroundBrush");
            _sqlView.Foreground = ThemeManager.Brush("TextBrush");
            _sqlView.LineNumbersForeground = ThemeManager.Brush("EditorLineNumbersBrush");
            _sqlView.TextArea.SelectionBrush = ThemeManager.Brush("EditorSelectionBrush");
            // A null selection foreground keeps the syntax colours visible inside selected text.
            _sqlView.TextArea.SelectionForeground = null;
        }
        catch { }
    }

    /// <summary>
    /// Places a wrapping hint line above the given content; the content fills the rest.
    /// </summary>
    private static FrameworkElement WithHint(UIElement content, string hint)
    {
        var text = new TextBlock { Text = hint, FontSize = 12, Margin = new Thickness(2, 8, 2, 8), TextWrapping = TextWrapping.Wrap };
        text.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        var panel = new DockPanel();
        DockPanel.SetDock(text, Dock.Top);
        panel.Children.Add(text);
        panel.Children.Add(content);
        return panel;
    }

    private static Border Card(UIElement child)
    {
        var border = new Border { Child = child, Padding = new Thickness(14, 10, 14, 12), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
        border.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        border.SetResourceReference(BorderBrushProperty, "BorderSoftBrush");
        return border;
    }

    /// <summary>
    /// Shared settings for all four grids: read-only, single full-row selection, copy with headers,
    /// and row and column virtualisation for long event lists. The colours are theme resource
    /// references.
    /// </summary>
    private static DataGrid CreateGrid()
    {
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            BorderThickness = new Thickness(1),
            FontSize = 12.5,
            EnableRowVirtualization = true,
            EnableColumnVirtualization = true
        };
        grid.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        grid.SetResourceReference(BorderBrushProperty, "BorderSoftBrush");
        grid.SetResourceReference(DataGrid.RowBackgroundProperty, "SurfaceBrush");
        grid.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "GridAltRowBrush");
        grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "GridLineBrush");
        return grid;
    }

    /// <summary>
    /// Builds a one-way text column whose cell style adds right alignment, a semibold weight or the
    /// code font as requested. maxWidth defaults to 400.
    /// </summary>
    private static void AddColumn(DataGrid grid, string header, string path, bool numeric = false, string? format = null,
        double maxWidth = 400, bool bold = false, bool code = false)
    {
        var cellStyle = new Style(typeof(TextBlock));
        cellStyle.Setters.Add(new Setter(MarginProperty, new Thickness(4, 2, 6, 2)));
        cellStyle.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        cellStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        if (numeric) cellStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Right));
        if (bold) cellStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        if (code) cellStyle.Setters.Add(new Setter(TextBlock.FontFamilyProperty, CodeFont));

        grid.Columns.Add(new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(path) { StringFormat = format, Mode = BindingMode.OneWay },
            SortMemberPath = path,
            MaxWidth = maxWidth,
            ElementStyle = cellStyle
        });
    }

    // Wiersze ze zmianą danych i błędy wyróżnione kolorem; zaznaczona komórka ma własne tło.
    private static void Highlight(DataGrid grid, string? errorProperty, string? writeProperty)
    {
        // Based on the application's DataGridCell style so the theme's base look is kept. Later
        // triggers win, so the error colour overrides the write accent when both apply.
        var style = new Style(typeof(DataGridCell), Application.Current.TryFindResource(typeof(DataGridCell)) as Style);
        if (writeProperty is not null)
        {
            var write = new DataTrigger { Binding = new Binding(writeProperty), Value = true };
            write.Setters.Add(new Setter(ForegroundProperty, new DynamicResourceExtension("AccentTextBrush")));
            write.Setters.Add(new Setter(FontWeightProperty, FontWeights.SemiBold));
            style.Triggers.Add(write);
        }
        if (errorProperty is not null)
        {
            var error = new DataTrigger { Binding = new Binding(errorProperty), Value = true };
            error.Setters.Add(new Setter(ForegroundProperty, new DynamicResourceExtension("DangerBrush")));
            style.Triggers.Add(error);
        }
        // Added last, so a selected cell always shows white text on the selection brush, whatever
        // the write or error triggers set.
        var selected = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(BackgroundProperty, new DynamicResourceExtension("SelectedCellBrush")));
        selected.Setters.Add(new Setter(BorderBrushProperty, new DynamicResourceExtension("SelectedCellBrush")));
        selected.Setters.Add(new Setter(ForegroundProperty, Brushes.White));
        style.Triggers.Add(selected);
        grid.CellStyle = style;
    }

    /// <summary>
    /// Start button caption: an icon-font glyph followed by text.
    /// </summary>
    private static StackPanel IconText(string glyph, string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = text, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// glyphBrush is an optional resource key that colours only the icon; the text keeps the
    /// button's foreground.
    /// </summary>
    private static Button ToolButton(string glyph, string text, string tip, string? glyphBrush = null)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        if (glyphBrush is not null) icon.SetResourceReference(TextBlock.ForegroundProperty, glyphBrush);
        content.Children.Add(icon);
        content.Children.Add(new TextBlock { Text = text, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        return new Button
        {
            Content = content,
            ToolTip = tip,
            Style = Application.Current.TryFindResource("ToolButton") as Style,
            Margin = new Thickness(4, 0, 0, 0)
        };
    }

    private static void TrySetClipboard(string text)
    {
        // Clipboard access can fail while another process holds the clipboard open, and that
        // failure is ignored.
        try { Clipboard.SetText(text); } catch (Exception) { }
    }
}
