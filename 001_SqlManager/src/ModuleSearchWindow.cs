/*
 * Implements a WPF window that searches the T-SQL definitions of procedures, views, functions and
 * triggers across one or more databases and previews where the text occurs. The constructor builds
 * the whole layout in code and wires its events. RunSearchAsync checks the options, builds one
 * Regex and one SQL query, and then runs SearchDatabaseAsync for each selected database, at most
 * MaxParallel at a time. Each database's hits are appended to _results on the UI thread, and the
 * counters shown by UpdateProgress are updated there too. Selecting a row renders BuildPreview for
 * it, and Enter or a double-click on a row passes that object to the _openObject callback.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace SqlManager;

/// <summary>
/// Szukanie tekstu w kodzie (definicje modułów: procedury, widoki, funkcje, wyzwalacze) w wielu bazach naraz.
/// </summary>
#pragma warning disable CS0108, CS0114, CS0169, CS0414, CS0649, MVVMTK0034
public sealed partial class ModuleSearchWindow : Window
{
    private const int MaxParallel = 4; // ilość baz przeszukiwanych jednocześnie
    private const int ContextLines = 2; // linie kontekstu przed/po trafieniu w podglądzie
    private const int MaxPreviewLines = 3000; // sufit renderu podglądu (żeby nie zwiesić przy ogromnych plikach)

    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private static readonly FontFamily CodeFont = new("Cascadia Mono, Consolas");

    /// <summary>Wiersz wyniku — jeden obiekt (moduł) w jednej bazie.</summary>
    public sealed class ModuleHit
    {
        /// <summary>
        /// Name of the database the object was read from. OpenSelected passes it back to
        /// _openObject with ObjectId.
        /// </summary>
        public string Database { get; init; } = "";
        /// <summary>
        /// object_id from sys.objects. It is unique only within Database.
        /// </summary>
        public int ObjectId { get; init; }
        public string Schema { get; init; } = "";
        public string Name { get; init; } = "";
        /// <summary>
        /// Already trimmed in SearchDatabaseAsync, because sys.objects.type is char(2) and a
        /// procedure arrives as "P " with a trailing space. Without the trim, TypeLabel would not
        /// match its cases.
        /// </summary>
        public string TypeCode { get; init; } = ""; // P / V / FN / IF / TF / TR
        /// <summary>
        /// modify_date from sys.objects. It is shown in the grid and in the copied list.
        /// </summary>
        public DateTime Modified { get; init; }
        /// <summary>
        /// Full module text. Every index in Matches refers to this string as read, before Tabs
        /// expands any tab.
        /// </summary>
        public string Definition { get; init; } = "";
        public List<(int Index, int Length)> Matches { get; init; } = new(); // dopasowania w Definition
        /// <summary>
        /// Shown as schema.name, for example "dbo.GetOrders". The same string goes to _openObject
        /// as the display name.
        /// </summary>
        public string Display => Schema + "." + Name;
        /// <summary>
        /// Counts only the non-empty matches, because SearchDatabaseAsync drops matches of zero
        /// length.
        /// </summary>
        public int HitCount => Matches.Count;
        /// <summary>
        /// Labels for the six type codes the query can return. Any other code is shown raw.
        /// </summary>
        public string TypeLabel => TypeCode switch
        {
            "P" => "Procedura",
            "V" => "Widok",
            "FN" => "Funkcja skalarna",
            "IF" => "Funkcja inline",
            "TF" => "Funkcja tabelaryczna",
            "TR" => "Wyzwalacz",
            _ => TypeCode,
        };
    }

    /// <summary>
    /// Full list of databases offered by the caller. It is used for the "all" scope and to build
    /// one checkbox per database.
    /// </summary>
    private readonly IReadOnlyList<string> _databases;
    /// <summary>
    /// Null when no current database was given. Empty strings are normalised to null in the
    /// constructor, so the "current" scope is then disabled.
    /// </summary>
    private readonly string? _currentDb;
    /// <summary>
    /// Maps a database name to the connection string used by SearchDatabaseAsync. It is called on a
    /// thread-pool thread.
    /// </summary>
    private readonly Func<string, string> _connectionStringFor;
    /// <summary>
    /// Caller's handler for opening an object. A failure inside it is caught by OpenSelected and
    /// shown in the status line.
    /// </summary>
    private readonly Action<string, int, string, string> _openObject; // (db, objectId, display, searchText)
    private readonly TextBox _searchBox;
    private readonly CheckBox _matchCase, _wholeWord, _useRegex;
    private readonly CheckBox _typeProc, _typeView, _typeFunc, _typeTrig;
    private readonly RadioButton _scopeCurrent, _scopeAll, _scopeCustom;
    /// <summary>
    /// One checkbox per entry of _databases, in the same order. Each Tag holds the database name
    /// that SelectedDatabases reads back.
    /// </summary>
    private readonly List<CheckBox> _dbChecks = new();
    /// <summary>
    /// Grid source. It is changed only on the UI thread, in RunSearchAsync after each database's
    /// await resumes there.
    /// </summary>
    private readonly ObservableCollection<ModuleHit> _results = new();
    private readonly ListBox _dbList;
    private readonly Button _searchButton, _cancelButton, _openButton, _copyButton;
    private readonly DataGrid _grid;
    private readonly RichTextBox _preview;
    private readonly TextBlock _previewHeader;
    private readonly TextBlock _status;
    private readonly TextBox _log;
    private readonly Border _logBorder;
    /// <summary>
    /// Belongs to the running or last search. It is disposed and replaced at the start of each
    /// search, and cancelled by the Cancel button, Esc and window close.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Progress counters for the status line. They are reset per search and changed only on
    /// UI-thread continuations, so the concurrent per-database tasks need no locking.
    /// </summary>
    private int _dbDone, _dbTotal, _encrypted, _errors;
    /// <summary>
    /// Blocks a second search from starting while one runs. It also makes Esc cancel the search
    /// instead of closing the window.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Text as it was when the last search started, not the current box text. OpenSelected passes
    /// it on, so editing the box afterwards does not change what is sent.
    /// </summary>
    private string _lastSearchText = "";

    /// <summary>
    /// Builds the layout in code in five root rows: search box, options, main area, error log and
    /// status. The main area holds the database scope on the left and results over the preview on
    /// the right, with splitters between them. The owner only supplies the owner window and icon
    /// through SqlensHost, and initialText pre-fills the search box.
    /// </summary>
    public ModuleSearchWindow(
        DependencyObject? owner,
        string serverLabel,
        IReadOnlyList<string> databases,
        string? currentDb,
        Func<string, string> connectionStringFor,
        Action<string, int, string, string> openObject,
        string? initialText = null)
    {
        _databases = databases;
        // An empty current database is treated like none, so the "current" radio button is
        // disabled and "all" is checked instead.
        _currentDb = string.IsNullOrEmpty(currentDb) ? null : currentDb;
        _connectionStringFor = connectionStringFor;
        _openObject = openObject;

        SqlensHost.SetOwner(this, owner);
        Icon = SqlensHost.IconFor(owner);
        Title = "Szukaj w kodzie obiektów – " + serverLabel;
        Width = 1100;
        Height = 720;
        MinWidth = 700;
        MinHeight = 450;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        var root = new Grid { Margin = new Thickness(14, 12, 14, 10) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // szukanie
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // opcje
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // baza + wyniki
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // log błędów
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // status

        // ---- Wiersz szukania ----
        var searchRow = new DockPanel { LastChildFill = true };
        _searchButton = new Button
        {
            Content = IconText("\uE721", "Szukaj"),
            IsDefault = false,
            MinWidth = 100,
            Margin = new Thickness(8, 0, 0, 0),
            Style = FindStyle("PrimaryButton"),
            ToolTip = "Szukaj (Enter)",
        };
        // The Task is discarded on purpose. RunSearchAsync reports its own problems through the
        // status line and the log.
        _searchButton.Click += (_, _) => _ = RunSearchAsync();
        _cancelButton = new Button
        {
            Content = IconText("\uE711", "Przerwij"),
            IsEnabled = false,
            Margin = new Thickness(4, 0, 0, 0),
            Style = FindStyle("ToolButton"),
            ToolTip = "Przerwij wyszukiwanie",
        };
        // Only requests cancellation. RunSearchAsync notices it, finishes its awaits and resets
        // the buttons itself.
        _cancelButton.Click += (_, _) => _cts?.Cancel();
        DockPanel.SetDock(_cancelButton, Dock.Right);
        DockPanel.SetDock(_searchButton, Dock.Right);
        searchRow.Children.Add(_cancelButton);
        searchRow.Children.Add(_searchButton);

        _searchBox = new TextBox
        {
            Text = initialText ?? "",
            FontFamily = CodeFont,
            FontSize = 13.5,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 4, 6, 4),
        };
        // Enter starts a search from the box. The search button is not a default button, so Enter
        // in the results grid can open an object instead.
        _searchBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                _ = RunSearchAsync();
            }
        };
        var placeholder = new TextBlock
        {
            Text = "Szukany tekst w definicjach procedur, widoków, funkcji i wyzwalaczy…",
            Margin = new Thickness(10, 0, 0, 0),
            Style = FindStyle("Placeholder"),
        };
        // Shows the placeholder only while the box is empty. The placeholder is layered over the
        // TextBox in the same Grid cell.
        void UpdatePlaceholder() => placeholder.Visibility =
            _searchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _searchBox.TextChanged += (_, _) => UpdatePlaceholder();
        // Called once here so that an empty initialText shows the placeholder from the start.
        UpdatePlaceholder();
        var searchHost = new Grid();
        searchHost.Children.Add(_searchBox);
        searchHost.Children.Add(placeholder);
        searchRow.Children.Add(searchHost);
        root.Children.Add(searchRow);

        // ---- Wiersz opcji ----
        var optionsRow = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
        // Case, whole-word and regex options are all off by default. They are read only when a
        // search starts.
        _matchCase = Check("Uwzględnij wielkość liter", isChecked: false);
        _wholeWord = Check("Całe słowo", isChecked: false);
        _useRegex = Check("Wyrażenie regularne", isChecked: false);
        optionsRow.Children.Add(_matchCase);
        optionsRow.Children.Add(_wholeWord);
        optionsRow.Children.Add(_useRegex);
        optionsRow.Children.Add(new Border { Style = FindStyle("VSep"), Margin = new Thickness(4, 0, 14, 0) });
        var typesLabel = new TextBlock
        {
            Text = "Typy:",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        typesLabel.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        optionsRow.Children.Add(typesLabel);
        // All four type filters start checked. The function filter covers the three codes FN, IF
        // and TF.
        _typeProc = Check("Procedury", isChecked: true);
        _typeView = Check("Widoki", isChecked: true);
        _typeFunc = Check("Funkcje", isChecked: true);
        _typeTrig = Check("Wyzwalacze", isChecked: true);
        optionsRow.Children.Add(_typeProc);
        optionsRow.Children.Add(_typeView);
        optionsRow.Children.Add(_typeFunc);
        optionsRow.Children.Add(_typeTrig);
        Grid.SetRow(optionsRow, 1);
        root.Children.Add(optionsRow);

        // ---- Środek: zakres baz | wyniki + podgląd ----
        var mainGrid = new Grid();
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220), MinWidth = 150 });
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 300 });
        Grid.SetRow(mainGrid, 2);
        root.Children.Add(mainGrid);

        // lewa: zakres
        var scopePanel = new DockPanel();
        var scopeHeader = new StackPanel();
        scopeHeader.Children.Add(new TextBlock { Text = "ZAKRES BAZ", Style = FindStyle("SectionTitle"), Margin = new Thickness(0, 0, 0, 6) });
        // The label shows the current database name. The option is disabled when there is none.
        _scopeCurrent = new RadioButton { GroupName = "scope", MinWidth = 0, Content = new TextBlock { Text = _currentDb == null ? "Bieżąca baza (brak)" : "Bieżąca baza (" + _currentDb + ")" }, IsEnabled = _currentDb != null, Margin = new Thickness(0, 2, 0, 2) };
        _scopeAll = new RadioButton { GroupName = "scope", MinWidth = 0, Content = $"Wszystkie bazy ({databases.Count})", Margin = new Thickness(0, 2, 0, 2) };
        _scopeCustom = new RadioButton { GroupName = "scope", MinWidth = 0, Content = "Wybrane bazy:", Margin = new Thickness(0, 2, 0, 4) };
        (_currentDb != null ? _scopeCurrent : _scopeAll).IsChecked = true;
        scopeHeader.Children.Add(_scopeCurrent);
        scopeHeader.Children.Add(_scopeAll);
        scopeHeader.Children.Add(_scopeCustom);
        DockPanel.SetDock(scopeHeader, Dock.Top);
        scopePanel.Children.Add(scopeHeader);

        var scopeButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        var selectAll = new Button { Content = "Zaznacz wszystkie", Style = FindStyle("ToolButton"), FontSize = 12, Padding = new Thickness(6, 3, 6, 3) };
        // Selects every database checkbox. Unlike a click on a single checkbox, it does not switch
        // the scope to "Wybrane bazy".
        selectAll.Click += (_, _) => { foreach (var c in _dbChecks) c.IsChecked = true; };
        var selectNone = new Button { Content = "Odznacz", Style = FindStyle("ToolButton"), FontSize = 12, Padding = new Thickness(6, 3, 6, 3) };
        selectNone.Click += (_, _) => { foreach (var c in _dbChecks) c.IsChecked = false; };
        scopeButtons.Children.Add(selectAll);
        scopeButtons.Children.Add(selectNone);
        DockPanel.SetDock(scopeButtons, Dock.Bottom);
        scopePanel.Children.Add(scopeButtons);

        _dbList = new ListBox { BorderThickness = new Thickness(1) };
        _dbList.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        _dbList.SetResourceReference(BorderBrushProperty, "BorderSoftBrush");
        ScrollViewer.SetHorizontalScrollBarVisibility(_dbList, ScrollBarVisibility.Disabled);
        foreach (var db in databases)
        {
            // The box for the current database starts checked, compared case-insensitively.
            // Switching to the custom scope then starts from that database.
            var check = new CheckBox
            {
                Content = new TextBlock { Text = db },
                Tag = db,
                MinWidth = 0,
                IsChecked = string.Equals(db, _currentDb, StringComparison.OrdinalIgnoreCase),
                Margin = new Thickness(0),
                Padding = new Thickness(4, 0, 0, 0),
                MinHeight = 0,
            };
            // Clicking any database checkbox selects the custom scope, so the list is what gets
            // searched.
            check.Click += (_, _) => _scopeCustom.IsChecked = true;
            _dbChecks.Add(check);
            _dbList.Items.Add(check);
        }
        scopePanel.Children.Add(_dbList);
        mainGrid.Children.Add(scopePanel);

        // PreviousAndNext resizes the scope column and the results column together.
        var splitter = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
        Grid.SetColumn(splitter, 1);
        mainGrid.Children.Add(splitter);

        // prawa: wyniki (góra) + podgląd (dół)
        var rightGrid = new Grid();
        // Right side rows: results header, grid, splitter, preview header and preview. The grid
        // and the preview share the free height, each with a minimum of 80.
        rightGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rightGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 80 });
        rightGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6) });
        rightGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rightGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 80 });
        Grid.SetColumn(rightGrid, 2);
        mainGrid.Children.Add(rightGrid);

        var resultsHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        _copyButton = new Button
        {
            Content = IconText("\uE8C8", "Kopiuj listę"),
            Style = FindStyle("ToolButton"),
            IsEnabled = false,
            ToolTip = "Kopiuj wyniki do schowka (tekst rozdzielany tabulatorami)",
        };
        _copyButton.Click += (_, _) => CopyList();
        _openButton = new Button
        {
            Content = IconText("\uE70F", "Otwórz (ALTER)"),
            Style = FindStyle("ToolButton"),
            IsEnabled = false,
            ToolTip = "Otwórz skrypt ALTER obiektu w nowej zakładce (dwuklik / Enter)",
        };
        _openButton.Click += (_, _) => OpenSelected();
        DockPanel.SetDock(_copyButton, Dock.Right);
        DockPanel.SetDock(_openButton, Dock.Right);
        resultsHeader.Children.Add(_copyButton);
        resultsHeader.Children.Add(_openButton);
        resultsHeader.Children.Add(new TextBlock { Text = "WYNIKI", Style = FindStyle("SectionTitle") });
        rightGrid.Children.Add(resultsHeader);

        _grid = CreateGrid();
        // The grid is bound to the live collection, so rows appear as each database finishes.
        _grid.ItemsSource = _results;
        _grid.SelectionChanged += (_, _) => OnSelectionChanged();
        _grid.MouseDoubleClick += (_, e) =>
        {
            // Only double-clicks for which FindAncestor<DataGridRow> returns non-null for the
            // clicked element open the object. Any other double-click is left unhandled.
            if (FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject) != null)
            {
                e.Handled = true;
                OpenSelected();
            }
        };
        // PreviewKeyDown handles Enter before the DataGrid's own Enter handling, which would move
        // the selection to the next row.
        _grid.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && _grid.SelectedItem != null)
            {
                e.Handled = true;
                OpenSelected();
            }
        };
        var gridHost = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Child = _grid, ClipToBounds = true };
        gridHost.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        Grid.SetRow(gridHost, 1);
        rightGrid.Children.Add(gridHost);

        var previewSplitter = new GridSplitter { Height = 6, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent, ResizeBehavior = GridResizeBehavior.PreviousAndNext, ResizeDirection = GridResizeDirection.Rows };
        Grid.SetRow(previewSplitter, 2);
        rightGrid.Children.Add(previewSplitter);

        _previewHeader = new TextBlock { Text = "Podgląd – wybierz obiekt z listy", Margin = new Thickness(0, 2, 0, 6), TextTrimming = TextTrimming.CharacterEllipsis };
        _previewHeader.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        Grid.SetRow(_previewHeader, 3);
        rightGrid.Children.Add(_previewHeader);

        _preview = new RichTextBox
        {
            IsReadOnly = true,
            IsReadOnlyCaretVisible = true,
            FontFamily = CodeFont,
            FontSize = 12.5,
            BorderThickness = new Thickness(1),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(4),
            AcceptsTab = false,
        };
        _preview.SetResourceReference(BackgroundProperty, "EditorBackgroundBrush");
        _preview.SetResourceReference(ForegroundProperty, "TextBrush");
        _preview.SetResourceReference(BorderBrushProperty, "BorderSoftBrush");
        // Starts with an empty one-paragraph document, the same one used whenever nothing is
        // selected.
        _preview.Document = EmptyDocument();
        Grid.SetRow(_preview, 4);
        rightGrid.Children.Add(_preview);

        // ---- Log błędów odczytu baz ----
        _log = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 90,
            FontFamily = CodeFont,
            FontSize = 12,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
        };
        _log.SetResourceReference(ForegroundProperty, "DangerBrush");
        _logBorder = new Border
        {
            Child = _log,
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(4),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Visibility = Visibility.Collapsed,
        };
        _logBorder.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        _logBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        Grid.SetRow(_logBorder, 3);
        root.Children.Add(_logBorder);

        // ---- Status ----
        _status = new TextBlock { Text = "Wpisz tekst i naciśnij Enter.", Margin = new Thickness(0, 8, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        Grid.SetRow(_status, 4);
        root.Children.Add(_status);

        Content = root;

        // Esc na poziomie okna
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                if (_running)
                    _cts?.Cancel();
                else
                    Close();
            }
        };
        // Selects any initial text, so that typing replaces it.
        Loaded += (_, _) =>
        {
            _searchBox.Focus();
            _searchBox.SelectAll();
        };
        // Cancels a search still running when the window closes, so pending queries stop reading.
        Closed += (_, _) => _cts?.Cancel();
    }

    // ---------- wyszukiwanie ----------

    private async Task RunSearchAsync()
    {
        // Runs one search from start to finish. It validates input and options, resets the view,
        // then starts one task per database, limited by a semaphore. Each task awaits
        // SearchDatabaseAsync on the thread pool and resumes on the UI thread to merge its hits
        // and counters. The first hit that arrives is selected automatically. When all tasks end,
        // it sets the final status to finished or cancelled.
        if (_running)
            return;
        var text = _searchBox.Text;
        // Whitespace-only text is rejected here. This also guarantees that BuildRegex sees a
        // non-empty string when it reads text[0].
        if (string.IsNullOrWhiteSpace(text))
        {
            SetStatus("Podaj szukany tekst.");
            _searchBox.Focus();
            return;
        }
        bool regexMode = _useRegex.IsChecked == true;
        bool matchCase = _matchCase.IsChecked == true;
        bool wholeWord = _wholeWord.IsChecked == true;

        Regex regex;
        try
        {
            // BuildRegex throws ArgumentException for an invalid pattern. That only happens in
            // regex mode, because plain text is escaped first.
            regex = BuildRegex(text, regexMode, matchCase, wholeWord);
        }
        catch (ArgumentException ex)
        {
            SetStatus("Nieprawidłowe wyrażenie regularne: " + ex.Message);
            return;
        }

        // typy obiektów
        var typeList = new List<string>();
        // The codes are added with their quotes, ready to be joined into the SQL IN list, for
        // example "'P','V','FN','IF','TF','TR'" when all four boxes are checked.
        if (_typeProc.IsChecked == true)
            typeList.Add("'P'");
        if (_typeView.IsChecked == true)
            typeList.Add("'V'");
        if (_typeFunc.IsChecked == true)
            typeList.AddRange(new[] { "'FN'", "'IF'", "'TF'" });
        if (_typeTrig.IsChecked == true)
            typeList.Add("'TR'");
        if (typeList.Count == 0)
        {
            SetStatus("Zaznacz co najmniej jeden typ obiektu.");
            return;
        }

        var dbs = SelectedDatabases();
        if (dbs.Count == 0)
        {
            SetStatus("Nie wybrano żadnej bazy.");
            return;
        }

        // filtr serwerowy przed testem regex (LIKE zwraca kandydatów, trafienia potwierdza .NET)
        string? likePattern = regexMode ? null : "%" + EscapeLike(text) + "%";
        // In regex mode there is no server filter, so every module of the chosen types is read and
        // tested in .NET. For plain text, "50%_a" is escaped to "50\%\_a" and becomes the pattern
        // "%50\%\_a%".
        var sql = BuildSql(string.Join(",", typeList), withLike: likePattern != null);

        // reset widoku
        _results.Clear();
        _preview.Document = EmptyDocument();
        _previewHeader.Text = "Podgląd – wybierz obiekt z listy";
        _log.Clear();
        _logBorder.Visibility = Visibility.Collapsed;
        _lastSearchText = text;
        _dbDone = 0;
        _dbTotal = dbs.Count;
        _encrypted = 0;
        _errors = 0;
        // Disposes the source of the previous search, which has finished because of the _running
        // guard, before creating a new one.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        SetRunning(true);
        UpdateProgress();

        // Allows MaxParallel databases at once, so with 10 databases the first 4 run and each
        // release lets the next one in. The using block disposes it only after WhenAll has
        // completed.
        using var gate = new SemaphoreSlim(MaxParallel);
        // ToList starts every lambda at once. Each one then waits on the gate, so there is no
        // ordering between databases.
        var tasks = dbs.Select(async db =>
        {
            try
            {
                // ConfigureAwait(true) returns to the UI thread, so _results, the counters and the
                // grid below are touched only there.
                await gate.WaitAsync(ct).ConfigureAwait(true);
                try
                {
                    // SearchDatabaseAsync is wrapped in Task.Run, so that connecting, reading and
                    // regex matching all stay off the UI thread.
                    var outcome = await Task.Run(() => SearchDatabaseAsync(db, sql, likePattern, regex, ct), ct)
                        .ConfigureAwait(true);
                    _encrypted += outcome.Encrypted;
                    foreach (var hit in outcome.Hits)
                        _results.Add(hit);
                    // Selects the first row as soon as any hit arrives, which fills the preview
                    // without waiting for the rest.
                    if (_grid.SelectedItem == null && _results.Count > 0)
                        _grid.SelectedIndex = 0;
                }
                finally
                {
                    // Released in finally, so a failed or cancelled database still frees its slot
                    // for the next one.
                    gate.Release();
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // przerwane
                return;
            }
            catch (Exception ex)
            {
                // Other exceptions that arrive after cancellation, for example from a connection
                // aborted by the token, are not logged as errors.
                if (ct.IsCancellationRequested)
                    return;
                // Only the first line of the message is logged, prefixed with the database name,
                // so one failure takes one log line.
                _errors++;
                AppendLog(db + ": " + FirstLine(ex.Message));
            }
            // A database that failed with an error still counts as done. A cancelled one returns
            // above and does not.
            _dbDone++;
            UpdateProgress();
        }).ToList();
        try
        {
            await Task.WhenAll(tasks).ConfigureAwait(true);
        }
        catch
        {
            // pojedyncze bazy rejestrowane w _errors powyżej
        }

        // Read before SetRunning(false), so the final status says whether this search was
        // interrupted.
        var cancelled = ct.IsCancellationRequested;
        SetRunning(false);
        UpdateProgress(cancelled ? "przerwano" : "zakończono");
        _copyButton.IsEnabled = _results.Count > 0;
    }

    /// <summary>
    /// Result of one database: its confirmed hits and the count of modules whose definition came
    /// back NULL.
    /// </summary>
    private sealed record DbOutcome(List<ModuleHit> Hits, int Encrypted);

    /// <summary>
    /// Runs on a thread-pool thread. It opens its own connection, streams the query rows in order
    /// and confirms each definition with the regex. It returns only the objects that have at least
    /// one non-empty match and does not touch the UI.
    /// </summary>
    private async Task<DbOutcome> SearchDatabaseAsync(string db, string sql, string? likePattern, Regex regex, CancellationToken ct)
    {
        var hits = new List<ModuleHit>();
        int encrypted = 0;
        await using var cn = new SqlConnection(_connectionStringFor(db));
        await cn.OpenAsync(ct).ConfigureAwait(false);
        // The timeout is 300 seconds, because reading every module of a large database can be
        // slow. Cancellation still works through ct.
        await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 300 };
        if (likePattern != null)
            cmd.Parameters.Add(new SqlParameter("@p", SqlDbType.NVarChar, -1) { Value = likePattern });
        // SequentialAccess streams the columns, so they must be read in increasing ordinal order,
        // 0 to 5 as below. Reading an earlier column after a later one fails.
        await using var rd = await cmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess, ct).ConfigureAwait(false);
        while (await rd.ReadAsync(ct).ConfigureAwait(false))
        {
            var objectId = rd.GetInt32(0);
            var schema = rd.GetString(1);
            var name = rd.GetString(2);
            var type = rd.GetString(3).Trim();
            var modified = rd.GetDateTime(4);
            // The query keeps NULL definitions (the IS NULL branch, and every row in regex mode),
            // so unreadable modules can be counted instead of silently dropped.
            if (await rd.IsDBNullAsync(5, ct).ConfigureAwait(false))
            {
                encrypted++; // zaszyfrowane – definicja nieodczytalna
                continue;
            }
            var definition = rd.GetString(5);

            var matches = new List<(int Index, int Length)>();
            try
            {
                // Scans the whole definition. Matches come in increasing Index order, which
                // BuildPreview depends on.
                for (var m = regex.Match(definition); m.Success; m = m.NextMatch())
                {
                    // Zero-length matches, for example from a pattern like "a*", are skipped. They
                    // would give empty highlights and inflate HitCount.
                    if (m.Length > 0)
                        matches.Add((m.Index, m.Length));
                    // Checked per match, so a definition with many matches still stops promptly
                    // when cancelled.
                    ct.ThrowIfCancellationRequested();
                }
            }
            catch (RegexMatchTimeoutException)
            {
                // brak potwierdzonych trafień w tym obiekcie
            }
            if (matches.Count == 0)
                continue; // kandydat z LIKE bez prawdziwego trafienia .NET

            // Definition is kept whole in the hit, because the preview needs it to render context
            // lines.
            hits.Add(new ModuleHit
            {
                Database = db,
                ObjectId = objectId,
                Schema = schema,
                Name = name,
                TypeCode = type,
                Modified = modified,
                Definition = definition,
                Matches = matches,
            });
        }
        return new DbOutcome(hits, encrypted);
    }

    private static string BuildSql(string typeList, bool withLike) => $"""
        SELECT o.object_id, s.name, o.name, o.type, o.modify_date, m.definition
        FROM sys.sql_modules m
        JOIN sys.objects o ON o.object_id = m.object_id
        JOIN sys.schemas s ON s.schema_id = o.schema_id
        WHERE o.type IN ({typeList}) AND o.is_ms_shipped = 0
        {(withLike ? "AND (m.definition IS NULL OR m.definition COLLATE Latin1_General_100_CI_AI LIKE @p ESCAPE '\\')" : "")}
        ORDER BY s.name, o.name
        """;

    /// <summary>Escape znaków specjalnych T-SQL LIKE (escape char '\').</summary>
    private static string EscapeLike(string s)
    {
        // Prefixes %, _, [ and \ with a backslash, so they match literally under ESCAPE '\'. For
        // example "a_b[1]" becomes "a\_b\[1]". A closing ] needs no escape once [ is escaped.
        var sb = new StringBuilder(s.Length + 8);
        foreach (var c in s)
        {
            if (c is '%' or '[' or '\\' or '_')
                sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Builds the matcher that confirms hits and supplies their positions. Plain text is escaped
    /// with Regex.Escape, so it matches literally. Multiline makes ^ and $ work per line in regex
    /// mode.
    /// </summary>
    private static Regex BuildRegex(string text, bool regexMode, bool matchCase, bool wholeWord)
    {
        var pattern = regexMode ? text : Regex.Escape(text);
        if (wholeWord)
        {
            if (regexMode)
            {
                // In regex mode the user's pattern is grouped first, so alternations like "a|b"
                // get the boundaries on the whole expression, not on its ends only.
                pattern = "(?<!\\w)(?:" + pattern + ")(?!\\w)";
            }
            else
            {
                // granice słów tylko przy brzegowych znakach wyrazowych tekstu
                if (IsWordChar(text[0]))
                    pattern = "(?<!\\w)" + pattern;
                // Plain text gets a boundary only at an end that is a word character. For "@id"
                // that gives "@id(?!\w)": the @ end has no lookbehind, so "x@id" still matches,
                // but "@idx" does not.
                if (IsWordChar(text[^1]))
                    pattern += "(?!\\w)";
            }
        }
        // CultureInvariant keeps case-insensitive matching independent of the user's culture. The
        // 2-second timeout guards against slow patterns on huge definitions.
        var options = RegexOptions.Multiline | RegexOptions.CultureInvariant;
        if (!matchCase)
            options |= RegexOptions.IgnoreCase;
        return new Regex(pattern, options, TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Same idea of a word character as the \w boundaries above, covering letters, digits and
    /// underscore.
    /// </summary>
    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// Picks the databases for the checked scope. A checked "current" option with no current
    /// database falls through, and the custom scope returns the checked boxes in list order, which
    /// can be empty.
    /// </summary>
    private List<string> SelectedDatabases()
    {
        if (_scopeCurrent.IsChecked == true && _currentDb != null)
            return new List<string> { _currentDb };
        if (_scopeAll.IsChecked == true)
            return _databases.ToList();
        return _dbChecks.Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();
    }

    /// <summary>
    /// Switches the buttons and the cursor between running and idle. Copy is available only when
    /// idle and when there are results.
    /// </summary>
    private void SetRunning(bool running)
    {
        _running = running;
        _searchButton.IsEnabled = !running;
        _cancelButton.IsEnabled = running;
        _copyButton.IsEnabled = !running && _results.Count > 0;
        Cursor = running ? Cursors.AppStarting : null;
    }

    /// <summary>
    /// Rebuilds the status line from the counters, for example "Przeszukano 3/10 baz, znaleziono 5
    /// obiektów (12 trafień), pominięto zaszyfrowane: 1…". The hit total is summed over all results
    /// on every call, and the suffix replaces the trailing ellipsis at the end.
    /// </summary>
    private void UpdateProgress(string? suffix = null)
    {
        var sb = new StringBuilder();
        sb.Append($"Przeszukano {_dbDone}/{_dbTotal} baz, znaleziono {_results.Count} obiektów");
        var totalHits = _results.Sum(r => r.HitCount);
        if (totalHits > 0)
            sb.Append($" ({totalHits} trafień)");
        if (_encrypted > 0)
            sb.Append($", pominięto zaszyfrowane: {_encrypted}");
        if (_errors > 0)
            sb.Append($", błędy: {_errors}");
        if (suffix != null)
            sb.Append(" – ").Append(suffix);
        else if (_running)
            sb.Append('…');
        SetStatus(sb.ToString());
    }

    private void SetStatus(string text) => _status.Text = text;

    /// <summary>
    /// Appends one line, adding a newline only between lines, and reveals the log box on the first
    /// write.
    /// </summary>
    private void AppendLog(string line)
    {
        if (_log.Text.Length > 0)
            _log.AppendText(Environment.NewLine);
        _log.AppendText(line);
        _logBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Cuts at the first CR or LF, so "Timeout.\r\nDetails" gives "Timeout.". A message without a
    /// line break is returned whole.
    /// </summary>
    private static string FirstLine(string s)
    {
        var i = s.IndexOfAny(new[] { '\r', '\n' });
        return i < 0 ? s : s[..i];
    }

    // ---------- wyniki + podgląd ----------

    private DataGrid CreateGrid()
    {
        // Read-only, single full-row selection. Columns are declared by hand and bound to
        // ModuleHit properties. Row virtualization keeps large result sets responsive.
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            BorderThickness = new Thickness(0),
            EnableRowVirtualization = true,
            FontSize = 12.5,
        };
        grid.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        grid.SetResourceReference(DataGrid.RowBackgroundProperty, "SurfaceBrush");
        grid.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "GridAltRowBrush");
        grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "GridLineBrush");
        grid.SetResourceReference(DataGrid.VerticalGridLinesBrushProperty, "GridLineBrush");

        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Baza",
            Binding = new Binding(nameof(ModuleHit.Database)),
            Width = new DataGridLength(160),
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Obiekt",
            Binding = new Binding(nameof(ModuleHit.Display)),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            ElementStyle = CodeCellStyle(),
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Typ",
            Binding = new Binding(nameof(ModuleHit.TypeLabel)),
            Width = new DataGridLength(150),
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Liczba trafień",
            Binding = new Binding(nameof(ModuleHit.HitCount)),
            Width = new DataGridLength(100),
            ElementStyle = NumericCellStyle(),
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Zmodyfikowano",
            Binding = new Binding(nameof(ModuleHit.Modified)) { StringFormat = "yyyy-MM-dd HH:mm" },
            Width = new DataGridLength(140),
        });
        return grid;
    }

    /// <summary>
    /// A new Style is built for each call, because a column takes its ElementStyle instance as its
    /// own.
    /// </summary>
    private static Style CodeCellStyle()
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, CodeFont));
        style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        return style;
    }

    private static Style NumericCellStyle()
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        style.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(MarginProperty, new Thickness(4, 0, 8, 0)));
        style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        return style;
    }

    /// <summary>
    /// Keeps the Open button and the preview in step with the selection. A cleared selection, for
    /// example when a new search empties _results, restores the empty preview and its prompt.
    /// </summary>
    private void OnSelectionChanged()
    {
        var hit = _grid.SelectedItem as ModuleHit;
        _openButton.IsEnabled = hit != null;
        if (hit == null)
        {
            _preview.Document = EmptyDocument();
            _previewHeader.Text = "Podgląd – wybierz obiekt z listy";
            return;
        }
        _previewHeader.Text = $"{hit.Database} · {hit.Display} ({hit.TypeLabel}) · trafień: {hit.HitCount}";
        _preview.Document = BuildPreview(hit);
        // A new document is assigned, so the preview is scrolled to the top instead of keeping the
        // previous object's position.
        _preview.ScrollToHome();
    }

    private void OpenSelected()
    {
        if (_grid.SelectedItem is not ModuleHit hit)
            return;
        try
        {
            // Sends the search text captured when the search started, together with the object's
            // database, id and display name.
            _openObject(hit.Database, hit.ObjectId, hit.Display, _lastSearchText);
        }
        catch (Exception ex)
        {
            SetStatus("Nie udało się otworzyć obiektu: " + ex.Message);
        }
    }

    /// <summary>
    /// Copies the results as tab-separated text with a header row. It walks _grid.Items rather than
    /// _results, so the copied order follows any column sort the user applied.
    /// </summary>
    private void CopyList()
    {
        if (_results.Count == 0)
            return;
        var sb = new StringBuilder();
        sb.Append("Baza\tObiekt\tTyp\tLiczba trafień\tZmodyfikowano").AppendLine();
        foreach (var hit in _grid.Items.Cast<object>().OfType<ModuleHit>())
            sb.Append(hit.Database).Append('\t')
              .Append(hit.Display).Append('\t')
              .Append(hit.TypeLabel).Append('\t')
              .Append(hit.HitCount).Append('\t')
              .Append(hit.Modified.ToString("yyyy-MM-dd HH:mm:ss")).AppendLine();
        try
        {
            // Clipboard.SetText can throw when the clipboard is in use by another process. The
            // failure is shown in the status line instead.
            Clipboard.SetText(sb.ToString());
            SetStatus($"Skopiowano do schowka: {_results.Count} pozycji.");
        }
        catch (Exception ex)
        {
            SetStatus("Nie udało się skopiować do schowka: " + ex.Message);
        }
    }

    /// <summary>
    /// One empty paragraph with the same font settings as BuildPreview, used whenever there is
    /// nothing to show.
    /// </summary>
    private static FlowDocument EmptyDocument() => new()
    {
        PagePadding = new Thickness(0),
        FontFamily = CodeFont,
        FontSize = 12.5,
        Blocks = { new Paragraph() },
    };

    /// <summary>
    /// Podgląd: fragmenty wokół dopasowań z numerami linii; dopasowania podświetlone marker-brushami z tematu.
    /// </summary>
    private static FlowDocument BuildPreview(ModuleHit hit)
    {
        // Renders only the lines within ContextLines of a match, each with a line number. Gaps are
        // shown as a ⋯ row and matched text is highlighted. Match ranges are converted to line
        // numbers by a binary search over the line starts. One forward pass over the sorted lines
        // and the sorted matches then builds the runs.
        var def = hit.Definition;
        var lines = SplitLines(def); // (początek, długość) każdej linii
        var lineStarts = lines.Select(l => l.Start).ToArray();
        int LineOf(int pos)
        {
            var idx = Array.BinarySearch(lineStarts, pos);
            return idx >= 0 ? idx : Math.Max(0, ~idx - 1);
        }

        // linie zawierające dopasowanie + kontekst linii dookoła
        var matchLines = new HashSet<int>();
        var showLines = new SortedSet<int>();
        foreach (var (mIndex, mLength) in hit.Matches)
        {
            var firstLine = LineOf(mIndex);
            // Uses the last character of the match, so a match ending exactly at a line break does
            // not pull in the following line.
            var lastLine = LineOf(mIndex + mLength - 1);
            for (int l = firstLine; l <= lastLine; l++)
                matchLines.Add(l);
            for (int l = Math.Max(0, firstLine - ContextLines); l <= Math.Min(lines.Count - 1, lastLine + ContextLines); l++)
                showLines.Add(l);
        }

        var doc = new FlowDocument
        {
            PagePadding = new Thickness(0),
            FontFamily = CodeFont,
            FontSize = 12.5,
            PageWidth = 6000, // bez zawijania – poziomy pasek przewijania
        };
        var para = new Paragraph { Margin = new Thickness(0), LineHeight = 17 };
        doc.Blocks.Add(para);
        // Width of the largest line number. 120 lines give 3, so every number is padded to 3
        // columns.
        var numWidth = lines.Count.ToString().Length;
        // Starts at -2, so the gap test never inserts a separator before the first shown line.
        int lastShown = -2;
        int rendered = 0;
        int matchIdx = 0; // monotonicznie rosnący wskaźnik na hit.Matches

        foreach (var l in showLines)
        {
            // Stops after MaxPreviewLines rendered lines and adds a note in muted text instead of
            // the rest.
            if (rendered >= MaxPreviewLines)
            {
                var more = new Run($"… (podgląd ograniczony do {MaxPreviewLines} linii)");
                more.SetResourceReference(TextElement.ForegroundProperty, "MutedBrush");
                para.Inlines.Add(more);
                break;
            }
            // A jump of more than one line between shown lines means hidden lines, so a ⋯ row is
            // inserted aligned under the line numbers.
            if (lastShown >= 0 && l > lastShown + 1)
            {
                var sep = new Run(new string(' ', numWidth) + "  ⋯");
                sep.SetResourceReference(TextElement.ForegroundProperty, "IconMutedBrush");
                para.Inlines.Add(sep);
                para.Inlines.Add(new LineBreak());
            }
            lastShown = l;
            rendered++;

            // Line numbers are 1-based for display. Lines that contain a match get the accent
            // color.
            var num = new Run((l + 1).ToString().PadLeft(numWidth) + "  ");
            num.SetResourceReference(TextElement.ForegroundProperty,
                matchLines.Contains(l) ? "AccentTextBrush" : "EditorLineNumbersBrush");
            para.Inlines.Add(num);

            // Both showLines and hit.Matches are ascending, so matchIdx only moves forward across
            // the whole preview. A match that spans several lines is not skipped until a line
            // starts at or after its end.
            var (start, len) = lines[l];
            var end = start + len;
            // pomiń dopasowania zakończone przed początkiem linii
            while (matchIdx < hit.Matches.Count && hit.Matches[matchIdx].Index + hit.Matches[matchIdx].Length <= start)
                matchIdx++;
            // pos tracks how much of the line has been emitted. The text between highlights is
            // written as plain runs.
            int pos = start;
            for (int k = matchIdx; k < hit.Matches.Count && hit.Matches[k].Index < end; k++)
            {
                var (mIndex, mLength) = hit.Matches[k];
                var s = Math.Max(mIndex, start);
                var e = Math.Min(mIndex + mLength, end);
                if (e <= s)
                    continue;
                // Text before the highlight is emitted only if there is any, so a match at the
                // line start adds no empty run.
                if (s > pos)
                    para.Inlines.Add(new Run(Tabs(def[pos..s])));
                var h = new Run(Tabs(def[s..e]));
                h.SetResourceReference(TextElement.BackgroundProperty, "MatchBrush");
                h.SetResourceReference(TextElement.ForegroundProperty, "MatchTextBrush");
                para.Inlines.Add(h);
                pos = e;
            }
            // Emits whatever follows the last highlight, or the whole line when it has no match.
            if (pos < end)
                para.Inlines.Add(new Run(Tabs(def[pos..end])));
            para.Inlines.Add(new LineBreak());
        }
        return doc;
    }

    /// <summary>
    /// Tabs become four spaces in the displayed text only. Indexes are taken from def before this,
    /// so the highlight positions are not affected.
    /// </summary>
    private static string Tabs(string s) => s.Replace("\t", "    ");

    /// <summary>
    /// Splits on CR, LF or CRLF and returns each line's start and length without its terminator.
    /// "a\r\nbc\nd" gives (0,1), (3,2), (6,1). A trailing line break yields a final empty line, and
    /// an empty string yields one empty line.
    /// </summary>
    private static List<(int Start, int Length)> SplitLines(string s)
    {
        var lines = new List<(int, int)>();
        int start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c == '\r' || c == '\n')
            {
                lines.Add((start, i - start));
                // A CR followed by LF counts as one line break. The LF is skipped so no empty line
                // appears between them.
                if (c == '\r' && i + 1 < s.Length && s[i + 1] == '\n')
                    i++;
                start = i + 1;
            }
        }
        lines.Add((start, s.Length - start));
        return lines;
    }

    /// <summary>
    /// Returns null when the key is missing or is not a Style. The control then keeps its default
    /// style.
    /// </summary>
    private static Style? FindStyle(string key) => Application.Current.TryFindResource(key) as Style;

    /// <summary>
    /// Shared checkbox factory for the option row. It uses a right margin for spacing and vertical
    /// centering in the WrapPanel.
    /// </summary>
    private static CheckBox Check(string text, bool isChecked) => new()
    {
        Content = text,
        IsChecked = isChecked,
        MinWidth = 0,
        Margin = new Thickness(0, 0, 16, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Builds button content from an icon glyph and a label. The optional brush is applied to both.
    /// Without it they inherit the button's foreground.
    /// </summary>
    private static StackPanel IconText(string glyph, string text, Brush? foreground = null)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = new TextBlock
        {
            Text = glyph,
            FontFamily = IconFont,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        };
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        if (foreground != null)
        {
            icon.Foreground = foreground;
            label.Foreground = foreground;
        }
        panel.Children.Add(icon);
        panel.Children.Add(label);
        return panel;
    }
}
#pragma warning restore CS0108, CS0114, CS0169, CS0414, CS0649, MVVMTK0034
