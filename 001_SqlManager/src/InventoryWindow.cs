/*
 * Inventories the customisations made to a database and shows them in one window. The window runs
 * Inventory.LoadAsync, keeps the resulting InventoryResult and renders it three ways: a health
 * banner of issues, a row of summary tiles and one read-only DataGrid per tab. BuildDefs returns a
 * list of TabDef entries, each giving the columns, a row selector and optional open and copy
 * delegates. The constructor, Render, ApplyFilter, OpenSelected and ExportAsync all walk that same
 * list. The Loaded event starts the first refresh, and the export buttons are enabled only once a
 * result exists. The "show all" checkbox re-renders the cached result without querying the
 * database again.
 */
#nullable enable

using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SqlManager;

/// <summary>
/// Inwentaryzacja modyfikacji wdrożeniowych bazy – wszystko, co nie pochodzi od producenta
/// systemu: własne obiekty, wyzwalacze na tabelach CDN, indeksy, kolumny, tabele w schemacie
/// standardowym, obiekty CDN/WMS spoza dokumentacji ERP XL (w tym zestawy obiektów utworzone
/// razem w paczkach aktualizacji) oraz odwołania do kolumn, których nie ma w dokumentacji
/// (zagrożone zgodnością przy aktualizacji XL).
/// </summary>
public sealed partial class InventoryWindow : Window
{
    /// <summary>
    /// The connection string, server and database are passed unchanged to Inventory.LoadAsync on
    /// every refresh; the server and database also appear in the window title and the export file
    /// name.
    /// </summary>
    private readonly string _connectionString;
    private readonly string _server;
    private readonly string _database;
    /// <summary>
    /// Callback that takes a tab name and a script text. OpenSelected calls it to show the selected
    /// row's definition outside this window.
    /// </summary>
    private readonly Action<string, string> _openTab;

    private readonly TextBlock _info;
    private readonly TextBlock _status;
    private readonly Button _refreshButton, _excelButton, _markdownButton;
    private readonly CheckBox _showComarch;
    private readonly TextBox _filter;
    private readonly Border _banner;
    private readonly WrapPanel _tiles;
    private readonly TabControl _tabs;
    /// <summary>
    /// The order of this list sets the order of the tabs, the tiles and the workbook sheets.
    /// </summary>
    private readonly List<TabDef> _defs;

    /// <summary>
    /// Stays null until the first load succeeds. A failed or cancelled refresh does not clear it,
    /// so the previous result stays available for re-rendering and export.
    /// </summary>
    private InventoryResult? _result;
    /// <summary>
    /// A new source is created for each refresh. Escape during a load and closing the window both
    /// cancel it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Reentrancy guard. F5 and the refresh button are ignored while a load runs, and Escape
    /// cancels only while this is set.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Path names a property of the row type. The same name drives the cell binding, the sort
    /// member, the text filter and the export columns, so it must match the row class exactly.
    /// Format becomes the binding's StringFormat, Numeric right-aligns the cell and MaxWidth caps
    /// the column width.
    /// </summary>
    private sealed record Col(string Header, string Path,
        bool Numeric = false, string? Format = null, double MaxWidth = 400, bool Bold = false);

    /// <summary>
    /// zakładka: <paramref name="Rows"/> zwraca elementy przekazywane do siatki (z filtrem „pokaż
    /// wszystko” jako argumentem), <paramref name="Open"/> – nazwa i skrypt do zakładki zapytania
    /// dla zaznaczonego elementu, <paramref name="CopyName"/> – co pytane „Kopiuj nazwę”.
    /// </summary>
    private sealed class TabDef
    {
        /// <summary>
        /// Render and TileText branch on this value: "schemas" gets no tile, and each other key
        /// selects its own tile summary.
        /// </summary>
        public required string Key { get; init; }
        public required string Title { get; init; }
        /// <summary>
        /// Optional shorter label for the tile; Render falls back to Title when it is null.
        /// </summary>
        public string? Short { get; init; }
        /// <summary>
        /// Character from the icon font, drawn at the top-left of the tile.
        /// </summary>
        public required string Glyph { get; init; }
        public required string Hint { get; init; }
        public required Col[] Columns { get; init; }
        public required Func<InventoryResult, bool, IList> Rows { get; init; }
        public Func<InventoryResult, object, (string Name, string Script)?>? Open { get; init; }
        public Func<object, string>? CopyName { get; init; }
        public string? Empty { get; init; }
        /// <summary>
        /// Grid and Tab are assigned once in the constructor loop. Render dereferences them with
        /// the null-forgiving operator, so every entry must pass through that loop before the first
        /// render.
        /// </summary>
        public DataGrid? Grid { get; set; }
        public TabItem? Tab { get; set; }
    }

    /// <summary>
    /// Comma-separated font fallback list: WPF uses the first family that is installed.
    /// </summary>
    private static readonly FontFamily IconFont =
        new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Hides only rows judged InvOrigin.LikelyComarch, and only when "show all" is off. With
    /// all=false, a LikelyModified or Unknown row passes and a LikelyComarch row is dropped. With
    /// all=true, every row passes.
    /// </summary>
    internal static bool IsShown(bool all, InvOrigin o) => all || o != InvOrigin.LikelyComarch;

    /// <summary>
    /// Builds the whole UI in code. _defs is built first because the tab loop further down iterates
    /// it and stores the grids and tabs back into its entries.
    /// </summary>
    public InventoryWindow(DependencyObject owner, string connectionString,
        string server, string database, DbMetadata meta, Action<string, string> openTab)
    {
        _connectionString = connectionString;
        _server = server;
        _database = database;
        _openTab = openTab;
        _defs = BuildDefs();

        SqlensHost.SetOwner(this, owner);
        Icon = SqlensHost.IconFor(owner);
        Title = "Inwentaryzacja modyfikacji – " + server + " › " + database;
        Width = 1340; Height = 900; MinWidth = 900; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        // The culture's language tag is set on the window so that binding StringFormats such as N0
        // and yyyy-MM-dd in the grids use local separators and month names.
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);
        // Resource references instead of fixed brushes let the theme dictionaries change colours
        // while the window is open.
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        var icon = new TextBlock
        {
            Text = "\uE9F9", FontFamily = IconFont, FontSize = 26,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0)
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
        var header = new TextBlock
        {
            Text = "Modyfikacje wdrożenia – " + database,
            FontSize = 20, FontWeight = FontWeights.SemiBold
        };
        _info = new TextBlock
        {
            Text = "Co w bazie nie pochodzi od producenta systemu: własne obiekty, wyzwalacze, indeksy " +
                "i kolumny dodane do tabel XL",
            FontSize = 12, Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        _info.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(header);
        titles.Children.Add(_info);

        _showComarch = new CheckBox
        {
            Content = "Pokaż też „prawdopodobnie standardowe”",
            MinWidth = 0, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0),
            ToolTip = "Obiekty, indeksy, kolumny i tabele spoza dokumentacji XL, które wyglądają na nowsze " +
                "od niej obiekty standardowe" + Environment.NewLine +
                "(utworzone razem z wieloma obiektami CDN podczas aktualizacji albo nazwane z prefiksem tabeli)."
        };
        // Re-renders from the cached result only, with no new database query. Before the first
        // successful load a click does nothing except flip the checkbox.
        _showComarch.Click += (_, _) => { if (_result != null) Render(_result); };

        _markdownButton = new Button
        {
            Content = IconText("\uE8C8", "Raport Markdown"),
            Style = Application.Current.TryFindResource("ToolButton") as Style,
            IsEnabled = false, ToolTip = "Skopiuj raport z inwentaryzacji (Markdown) do schowka – np. do dokumentacji wdrożenia"
        };
        _markdownButton.Click += (_, _) => CopyMarkdown();

        _excelButton = new Button
        {
            Content = IconText("\uE9F9", "Excel"),
            Style = Application.Current.TryFindResource("ToolButton") as Style,
            IsEnabled = false, ToolTip = "Eksport wszystkich kategorii do Excela – każda jako osobny arkusz"
        };
        // The lambdas are async void event handlers. ExportAsync returns early when no result
        // exists, which matters only if the button is enabled some other way.
        _excelButton.Click += async (_, _) => await ExportAsync();

        _refreshButton = new Button
        {
            Content = IconText("\uE72C", "Odśwież"),
            Style = Application.Current.TryFindResource("PrimaryButton") as Style,
            Margin = new Thickness(6, 0, 0, 0), ToolTip = "Przeprowadź inwentaryzację ponownie (F5)"
        };
        _refreshButton.Click += async (_, _) => await RefreshAsync();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        buttons.Children.Add(_showComarch);
        buttons.Children.Add(_markdownButton);
        buttons.Children.Add(_excelButton);
        buttons.Children.Add(_refreshButton);

        var strip = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        DockPanel.SetDock(buttons, Dock.Right);
        strip.Children.Add(icon);
        strip.Children.Add(buttons);
        strip.Children.Add(titles);
        var stripBorder = new Border
        {
            Child = strip, Padding = new Thickness(16, 12, 16, 12),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        stripBorder.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");

        _banner = new Border
        {
            Margin = new Thickness(16, 12, 16, 0), Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1)
        };
        _banner.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        _banner.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        // Placeholder banner with an empty issue list, shown until RefreshAsync replaces it with
        // the result or an error.
        _banner.Child = BannerText("\uE895", "AccentBrush", "Inwentaryzacja w toku…", new List<HealthIssue>());

        _tiles = new WrapPanel { Margin = new Thickness(16, 12, 4, 0) };

        // The 28-unit left padding leaves room for the magnifier glyph and the placeholder text,
        // which sit in the same grid cell with left margins of 9 and 29.
        _filter = new TextBox { Width = 320, Padding = new Thickness(28, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center };
        var placeholder = new TextBlock
        {
            Text = "Filtruj bieżącą listę (nazwa, tabela, opis…)", IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(29, 0, 0, 0)
        };
        placeholder.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        var glyph = new TextBlock
        {
            Text = "\uE721", FontFamily = IconFont, FontSize = 12,
            IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 0, 0)
        };
        glyph.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        // Each keystroke re-filters the current tab. The placeholder shows only while the box is
        // empty.
        _filter.TextChanged += (_, _) => { placeholder.Visibility = _filter.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; ApplyFilter(); };
        // The window's PreviewKeyDown tunnels first, so while a load runs Escape cancels it and is
        // marked handled before it reaches this handler. Otherwise a non-empty filter is cleared,
        // and an empty one lets Escape through.
        _filter.KeyDown += (_, e) => { if (e.Key == Key.Escape && _filter.Text.Length > 0) { _filter.Text = ""; e.Handled = true; } };
        // The three children overlap in one cell. The glyph and placeholder are added after the
        // text box so they draw on top, and IsHitTestVisible=false lets clicks through to the box.
        var fieldGrid = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
        fieldGrid.Children.Add(_filter);
        fieldGrid.Children.Add(glyph);
        fieldGrid.Children.Add(placeholder);

        var open = new Button
        {
            Content = IconText("\uE8A7", "Otwórz w zakładce"),
            Style = Application.Current.TryFindResource("ToolButton") as Style,
            Margin = new Thickness(10, 0, 0, 0),
            ToolTip = "Definicja / skrypt zaznaczonej pozycji w nowej zakładce zapytania (2× klik, Enter)"
        };
        open.Click += (_, _) => OpenSelected();

        var filterLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 4, 16, 0) };
        filterLine.Children.Add(fieldGrid);
        filterLine.Children.Add(open);

        _tabs = new TabControl { Margin = new Thickness(16, 8, 16, 8) };
        // SelectionChanged also bubbles up from the DataGrids inside the tabs when a row is
        // selected. The source check limits re-filtering to actual tab switches.
        _tabs.SelectionChanged += (_, e) => { if (ReferenceEquals(e.Source, _tabs)) ApplyFilter(); };

        // For each definition: create its grid, put the hint text above it, and wrap both in a tab
        // whose Tag holds the definition so CurrentDef can recover it.
        foreach (var def in _defs)
        {
            def.Grid = CreateGrid(def);
            var hint = new TextBlock
            {
                Text = def.Hint, FontSize = 12, Margin = new Thickness(2, 8, 2, 8), TextWrapping = TextWrapping.Wrap
            };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
            var inner = new DockPanel();
            DockPanel.SetDock(hint, Dock.Top);
            inner.Children.Add(hint);
            inner.Children.Add(def.Grid);
            def.Tab = new TabItem { Header = def.Title, Content = inner, Tag = def };
            _tabs.Items.Add(def.Tab);
        }

        _status = new TextBlock
        {
            Margin = new Thickness(12, 4, 12, 6), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis
        };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "StatusTextBrush");
        var statusBar = new Border
        {
            Child = _status, BorderThickness = new Thickness(0, 1, 0, 0)
        };
        statusBar.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        statusBar.SetResourceReference(Border.BackgroundProperty, "StatusBarBrush");

        // Six rows: header strip, banner, tiles, filter line, tabs and status bar. Only the tabs
        // row is star-sized; it takes the remaining height with a floor of 200.
        var dock = new Grid();
        dock.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        dock.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        dock.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        dock.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        dock.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 200 });
        dock.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Caps the banner at 170 units, so a long issue list scrolls instead of pushing the tabs
        // down.
        var bannerScroll = new ScrollViewer
        {
            Content = _banner, MaxHeight = 170, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetRow(stripBorder, 0); Grid.SetRow(bannerScroll, 1); Grid.SetRow(_tiles, 2);
        Grid.SetRow(filterLine, 3); Grid.SetRow(_tabs, 4); Grid.SetRow(statusBar, 5);
        dock.Children.Add(stripBorder); dock.Children.Add(bannerScroll); dock.Children.Add(_tiles);
        dock.Children.Add(filterLine); dock.Children.Add(_tabs); dock.Children.Add(statusBar);
        Content = dock;

        // Window-wide shortcuts. Ctrl+F requires exactly Control, so Ctrl+Shift+F does not match.
        // Escape is claimed here only while a load runs.
        PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.F5) { e.Handled = true; await RefreshAsync(); }
            else if (e.Key == Key.Escape && _busy) { e.Handled = true; _cts?.Cancel(); }
            else if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control) { e.Handled = true; _filter.Focus(); _filter.SelectAll(); }
        };
        // The first inventory starts when the window is loaded, not in the constructor. Closing
        // the window cancels any load still running.
        Loaded += async (_, _) => await RefreshAsync();
        Closed += (_, _) => _cts?.Cancel();
    }

    /// <summary>
    /// Row selectors get the result and the "show all" flag. The compat, jobs and schemas entries
    /// ignore the flag and return the result's lists as they are. Triggers are sorted by table and
    /// then by name. Schemas has no Open delegate, so its grid has no double-click, Enter or "open"
    /// menu item. The tables entry copies the name with "CDN." in front. The compat entry looks up
    /// its object by FullName and may pass null to CompatScript when no object matches.
    /// </summary>
    private List<TabDef> BuildDefs() =>
    [
        new()
        {
            // Objects whose Purpose contains @PAR, @CDN_GUID or @filtrSQL are the ones TileText
            // counts as printouts and actions. Open uses an empty tab name when Name is null.
            Key = "objects", Title = "Własne obiekty", Glyph = "\uE943",
            Hint = "Procedury, funkcje, widoki, wyzwalacze i typy w schematach innych niż CDN / WMS oraz " +
                "obiekty schematu CDN spoza dokumentacji XL (konwencje tr_gc_*, WDR_* albo utworzone " +
                "pojedynczo). „Przeznaczenie” rozpoznane po @PAR, @CDN_GUID, @filtrSQL. " +
                "2× klik – definicja w zakładce.",
            Columns =
            [
                new("Schemat", "Schema"), new("Nazwa", "Name", Bold: true), new("Rodzaj", "Kind"),
                new("Przeznaczenie", "Purpose", MaxWidth: 420),
                new("Ocena", "OriginText"), new("Utworzony", "Created", false, "yyyy-MM-dd"),
                new("Zmieniony", "Modified", false, "yyyy-MM-dd HH:mm"), new("Linii", "Lines", true, "N0"),
                new("GitHub", "Git"), new("Dlaczego", "Reason", MaxWidth: 460)
            ],
            Rows = (r, all) => r.Objects.Where(o => IsShown(all, o.Origin)).ToList(),
            Open = (r, x) => x is InvObject o ? (o.Name ?? "", Inventory.DefinitionScript(r, o)) : null,
            CopyName = x => ((InvObject)x).FullName,
            Empty = "Brak własnych obiektów."
        },
        new()
        {
            Key = "triggers", Short = "Wyzwalacze CDN", Title = "Wyzwalacze na tabelach CDN", Glyph = "\uE945",
            Hint = "Wyzwalacze spoza standardu systemu podpięte do tabel XL – wykonują się przy każdej " +
                "operacji XL na tabeli. Wyłączony wyzwalacz oznaczono kolorem.",
            Columns =
            [
                new("Tabela", "Parent", Bold: true), new("Wyzwalacz", "FullName", Bold: true),
                new("Zdarzenia", "Events"), new("Stan", "DisabledText"), new("Ocena", "OriginText"),
                new("Zmieniony", "Modified", false, "yyyy-MM-dd HH:mm"), new("Linii", "Lines", true, "N0"),
                new("Przeznaczenie", "Purpose", MaxWidth: 420)
            ],
            Rows = (r, all) => r.Triggers.Where(o => IsShown(all, o.Origin)).OrderBy(o => o.Parent).ThenBy(o => o.Name).ToList(),
            Open = (r, x) => x is InvObject o ? (o.Name ?? "", Inventory.DefinitionScript(r, o)) : null,
            CopyName = x => ((InvObject)x).FullName,
            Empty = "Brak własnych wyzwalaczy na tabelach CDN."
        },
        new()
        {
            Key = "indexes", Title = "Indeksy", Glyph = "\uE9D2",
            Hint = "Indeksy na tabelach CDN, których nie ma w dokumentacji tabeli. Użycie liczone od " +
                "startu serwera – „nieużywany” to indeks tylko spowalniający zapisy. Klucze główne i " +
                "ograniczenia UNIQUE pominięte.",
            Columns =
            [
                new("Tabela", "Table", Bold: true), new("Indeks", "Name", MaxWidth: 320, Bold: true),
                new("Kolumny", "Columns", MaxWidth: 260), new("INCLUDE", "Included", MaxWidth: 200),
                new("MB", "SizeMb", true, "N1"),
                new("Odczyty", "Reads", true, "N0"), new("Zapisy", "Writes", true, "N0"),
                new("Użycie", "UsageText"), new("Unikalny", "UniqueText"), new("Filtr", "Filter", MaxWidth: 200),
                new("Ocena", "OriginText")
            ],
            Rows = (r, all) => r.Indexes.Where(i => IsShown(all, i.Origin)).ToList(),
            Open = (_, x) => x is InvIndex i ? ("Indeks " + i.Name, Inventory.IndexScript(i)) : null,
            CopyName = x => ((InvIndex)x).Name,
            Empty = "Wszystkie indeksy tabel CDN są opisane w dokumentacji XL."
        },
        new()
        {
            Key = "columns", Title = "Kolumny", Glyph = "\uE8EC",
            Hint = "Kolumny tabel CDN nieopisane w dokumentacji tabeli. Kolumna z prefiksem tabeli (np. " +
                "TrN_) zwykle pochodzi z nowszej wersji XL, inna – raczej z modyfikacji.",
            Columns =
            [
                new("Tabela", "Table", Bold: true), new("Kolumna", "Name", Bold: true),
                new("Typ", "Type"), new("NULL", "NullableText"), new("Domyślna", "Default"),
                new("Ocena", "OriginText")
            ],
            Rows = (r, all) => r.Columns.Where(c => IsShown(all, c.Origin)).ToList(),
            Open = (_, x) => x is InvColumn c ? (c.Name ?? "", Inventory.ColumnScript(c)) : null,
            CopyName = x => ((InvColumn)x).Name,
            Empty = "Brak kolumn spoza dokumentacji."
        },
        new()
        {
            Key = "tables", Title = "Tabele CDN", Glyph = "\uE80A",
            Hint = "Tabele w schemacie CDN, których nie ma w dokumentacji XL – własne tabele w schemacie " +
                "standardowym albo tabele nowsze niż dokumentacja.",
            Columns =
            [
                new("Tabela", "Name", Bold: true), new("Wierszy", "Rows", true, "N0"),
                new("MB", "SizeMb", true, "N1"), new("Utworzona", "Created", false, "yyyy-MM-dd"),
                new("Ocena", "OriginText"), new("Dlaczego", "Reason", MaxWidth: 520)
            ],
            Rows = (r, all) => r.Tables.Where(t => IsShown(all, t.Origin)).ToList(),
            Open = (_, x) => x is InvTable t ? (t.Name ?? "", Inventory.TableScript(t)) : null,
            CopyName = x => "CDN." + ((InvTable)x).Name,
            Empty = "Wszystkie tabele CDN są w dokumentacji XL."
        },
        new()
        {
            Key = "compat", Short = "Zgodność z XL", Title = "Zgodność z dokumentacją", Glyph = "\uE7BA",
            Hint = "Kod własny (bez komentarzy) odwołujący się do kolumn z prefiksem tabeli XL, których nie " +
                "ma w dokumentacji – przed aktualizacją XL sprawdź, czy kolumna nadal istnieje. " +
                "„Brak w bazie i w dokumentacji” – najpewniej błąd lub kod martwy. Pomijane: zmienne, " +
                "aliasy kolumn (AS x, x =) i kolumny tabel tymczasowych.",
            Columns =
            [
                new("Obiekt", "Object", Bold: true), new("Linia", "Line", Numeric: true),
                new("Kolumna", "Token", Bold: true), new("Wystąpień", "Count", Numeric: true),
                new("Stan", "StatusText"), new("Tabele z prefiksem", "Tables", MaxWidth: 260),
                new("Kod", "LineText", MaxWidth: 620)
            ],
            Rows = (r, _) => r.Compat,
            Open = (r, x) => x is InvCompat c
                ? (c.Name + " – " + c.Token,
                   Inventory.CompatScript(r, c, r.Objects.FirstOrDefault(o => o.FullName == c.Object)))
                : null,
            CopyName = x => ((InvCompat)x).Token,
            Empty = "Nie znaleziono odwołań do kolumn nieznanych dokumentacji."
        },
        new()
        {
            Key = "jobs", Short = "Zadania Agenta", Title = "Zadania SQL Agenta", Glyph = "\uE823",
            Hint = "Kroki zadań SQL Server Agenta wykonywane w tej bazie albo wymieniające ją w poleceniu (msdb).",
            Columns =
            [
                new("Zadanie", "Job", Bold: true), new("Włączone", "EnabledText"),
                new("Krok", "StepId", Numeric: true), new("Nazwa kroku", "Step"),
                new("Rodzaj", "Subsystem"), new("Baza", "Database"),
                new("Ostatnio", "LastRun", false, "yyyy-MM-dd HH:mm"), new("Wynik", "LastOutcome"),
                new("Polecenie", "CommandPreview", MaxWidth: 620)
            ],
            Rows = (r, _) => r.Jobs,
            Open = (_, x) => x is InvJob j ? ("Zadanie " + j.Job, Inventory.JobScript(j)) : null,
            CopyName = x => ((InvJob)x).Job,
            Empty = "Brak zadań SQL Agenta związanych z tą bazą (albo brak dostępu do msdb)."
        },
        new()
        {
            Key = "schemas", Title = "Schematy", Glyph = "\uE8B7",
            Hint = "Schematy spoza standardu (CDN i WMS to schematy XL i WMS) z liczbą obiektów. Część " +
                "schematów zakładają dodatki – sprawdź „Uwagi”.",
            Columns =
            [
                new("Schemat", "Schema", Bold: true), new("Procedury", "Procedures", Numeric: true),
                new("Funkcje", "Functions", Numeric: true), new("Widoki", "Views", Numeric: true),
                new("Wyzwalacze", "Triggers", Numeric: true), new("Tabele", "Tables", Numeric: true),
                new("Razem", "Total", Numeric: true), new("Uwagi", "Hint", MaxWidth: 520)
            ],
            Rows = (r, _) => r.Schemas,
            CopyName = x => ((InvSchema)x).Schema,
            Empty = "Brak schematów spoza standardu."
        }
    ];

    // ----- wczytywanie -----

    private async Task RefreshAsync()
    {
        // A second call while a load runs returns at once instead of starting a parallel load.
        if (_busy) return;
        _busy = true; _refreshButton.IsEnabled = false;
        // The busy guard means any earlier source has already finished, so the cancel is a no-op
        // in practice. The new source is the one Escape and Closed will cancel.
        _cts?.Cancel(); _cts = new CancellationTokenSource();
        // Progress<T> is created on the UI thread and posts its callbacks back there, so the
        // loader can report from any thread and SetStatus still touches the TextBlock safely.
        var progress = new Progress<string>(s => SetStatus(s + "   (Esc – przerwij)"));
        try
        {
            // The result is stored before rendering so the checkbox can re-render it later. It is
            // stored only when LoadAsync returns normally.
            var result = await Inventory.LoadAsync(_connectionString, _server, _database, progress, _cts.Token);
            _result = result;
            Render(result);
            // Example: a 3.47-second run with two failed parts gives "… 3.5 s · nieodczytane
            // części: 2" in the danger colour. With no errors the suffix is omitted and the normal
            // colour is used.
            SetStatus($"Inwentaryzacja: {result.Taken:HH:mm:ss}, {result.Elapsed.TotalSeconds:0.0} s"
                + (result.Errors.Count > 0 ? $" · nieodczytane części: {result.Errors.Count}" : ""),
                result.Errors.Count > 0);
        }
        catch (OperationCanceledException) { SetStatus("Przerwano."); }
        catch (Exception ex)
        {
            // Load failures replace the banner with a single critical "Połączenie" issue. The
            // grids and tiles keep whatever the last successful render put there.
            SetStatus("Błąd: " + ex.Message, true);
            _banner.Child = BannerText("\uEA39", "DangerBrush", "Nie udało się przeprowadzić inwentaryzacji",
                [new HealthIssue(HealthLevel.Crit, "Połączenie", ex.Message)]);
            _banner.SetResourceReference(Border.BorderBrushProperty, "DangerBrush");
        }
        finally
        {
            // Runs after success, cancellation and failure alike. The export and Markdown buttons
            // depend only on whether any result has ever been loaded.
            _busy = false; _refreshButton.IsEnabled = true;
            _excelButton.IsEnabled = _markdownButton.IsEnabled = _result != null;
        }
    }

    /// <summary>
    /// Colour is reset on every call, so an error colour lasts only until the next status message.
    /// </summary>
    private void SetStatus(string text, bool error = false)
    {
        _status.Text = text;
        _status.SetResourceReference(TextBlock.ForegroundProperty, error ? "DangerBrush" : "StatusTextBrush");
    }

    /// <summary>
    /// Rebuilds everything derived from a result: the info line, the issue list and banner, the
    /// tile row, each grid's items and tab header, and finally the text filter. It reads the
    /// checkbox on every call, which is why the checkbox handler can simply call it again.
    /// </summary>
    private void Render(InventoryResult r)
    {
        var all = _showComarch.IsChecked == true;
        // Null parts are dropped before joining. The date part appears only when LastComarchUpdate
        // has a value, and the docs part switches to an explanation when no documentation was
        // loaded.
        _info.Text = string.Join("   ·   ", new[]
        {
            (string?)("Serwer " + r.Server),
            r.DocsAvailable ? "dokumentacja XL " + r.DocVersion : "bez dokumentacji XL (porównanie tabel, indeksów i kolumn pominięte)",
            r is { LastComarchUpdate: { } t } ? $"ostatnia zbiorcza zmiana obiektów standardowych: {t:yyyy-MM-dd}" : null
        }.Where(x => x != null));

        // Compat rows split in two. Columns missing from both the database and the docs are
        // critical. The rest (staleColumns below) exist in the database and are only warnings.
        // Example: 7 compat rows, 2 missing, gives one critical issue for 2 references and one
        // warning for 5.
        var compat = r.Compat.Where(c => !c.InDatabase).ToList();
        var issues = new List<HealthIssue>();
        if (!r.DocsAvailable)
            issues.Add(new HealthIssue(HealthLevel.Warn, "Dokumentacja",
                "Brak dokumentacji ERP XL – oceniono tylko schematy spoza CDN.", "Wskaż folder dokumentacji XL (Narzędzia › Dokumentacja), aby porównać tabele, indeksy, kolumny i wyzwalacze CDN."));
        if (compat.Count > 0)
            issues.Add(new HealthIssue(HealthLevel.Crit, "Zgodność",
                $"{compat.Count} {Plural(compat.Count, "odwołanie", "odwołania", "odwołań")} do kolumn, których nie ma " +
                $"ani w bazie, ani w dokumentacji XL (obiektów: {compat.Select(c => c.Object).Distinct().Count()}).",
                "Najpewniej błąd albo kod martwy – takie obiekty kończą się błędem przy wykonaniu. " +
                "Zakładka „Zgodność z dokumentacją”."));
        var staleColumns = r.Compat.Count - compat.Count;
        if (staleColumns > 0)
            issues.Add(new HealthIssue(HealthLevel.Warn, "Aktualizacja XL",
                $"{staleColumns} {Plural(staleColumns, "odwołanie", "odwołania", "odwołań")} do kolumn spoza dokumentacji XL {r.DocVersion} " +
                "(są w bazie).",
                "Przed aktualizacją XL sprawdź, czy kolumny nadal istnieją w nowej wersji."));
        // Disabled triggers honour the same origin filter as the grids. Only the first five names
        // are listed, followed by an ellipsis when there are more.
        var disabled = r.Triggers.Where(t => t.Disabled && (all || t.Origin != InvOrigin.LikelyComarch)).ToList();
        if (disabled.Count > 0)
            issues.Add(new HealthIssue(HealthLevel.Warn, "Wyzwalacze",
                "Wyłączone własne wyzwalacze: " + string.Join(", ", disabled.Take(5).Select(t => t.FullName)) +
                (disabled.Count > 5 ? "…" : "") + ".", "Wyłączony wyzwalacz nie działa – upewnij się, że to zamierzone."));
        // An index counts as unused when it has zero reads but some writes. A null Reads (no usage
        // statistics) never equals 0, so such indexes are left out.
        var unused = r.Indexes.Where(i => i.Reads == 0 && i.Writes > 0
                                          && (all || i.Origin != InvOrigin.LikelyComarch)).ToList();
        if (unused.Count > 0)
            issues.Add(new HealthIssue(HealthLevel.Warn, "Indeksy",
                $"Indeksy bez odczytów: {unused.Count} od startu serwera " +
                $"({unused.Sum(i => i.SizeMb):N0} MB) – tylko spowalniają zapisy.",
                "Przed usunięciem sprawdź, czy serwer działa wystarczająco długo (raporty miesięczne, zamknięcia okresu)."));
        // Counts CDN-schema objects classified LikelyModified or Unknown, regardless of the
        // checkbox. The pattern's "or" sits inside the "is", so both origins are matched.
        var core = r.Objects.Count(o => o.Schema.Equals("CDN", StringComparison.OrdinalIgnoreCase)
                                        && o.Origin is InvOrigin.LikelyModified or InvOrigin.Unknown);
        if (core > 0)
            issues.Add(new HealthIssue(HealthLevel.Info, "Schemat CDN",
                $"Własne obiekty w schemacie standardowym (CDN): {core}.",
                "Aktualizacja XL może je nadpisać lub usunąć – zachowaj ich kopię (Historia wersji / GitHub)."));
        // The repository check runs only when a repository is linked. It counts module objects
        // whose Git column holds the literal "brak w repozytorium" text.
        if (r.GitLinked)
        {
            var notTracked = r.Objects.Count(o => o.IsModule && o.Git == "brak w repozytorium"
                                                  && (all || o.Origin != InvOrigin.LikelyComarch));
            if (notTracked > 0)
                issues.Add(new HealthIssue(HealthLevel.Info, "GitHub",
                    $"Własne obiekty spoza repozytorium bazy: {notTracked}.",
                    "Trafią tam przy najbliższej zmianie w SQLens."));
        }
        // Each part the loader could not read becomes its own warning issue.
        foreach (var e in r.Errors)
            issues.Add(new HealthIssue(HealthLevel.Warn, "Nieodczytane", e));

        var shown = r.Objects.Count(o => all || o.Origin != InvOrigin.LikelyComarch);
        // The banner level is the highest issue level in the enum's ordering, or Ok when there are
        // no issues.
        var level = issues.Count == 0 ? HealthLevel.Ok : issues.Max(i => i.Level);
        // The trigger test uses all triggers, not the filtered ones. The schema count adds one for
        // CDN when it holds custom objects. Example: 2 non-standard schemas and core = 3 give "w
        // schematach: 3".
        var text = shown == 0 && r.Triggers.Count == 0
            ? "Baza bez modyfikacji – same obiekty standardowe"
            : $"Modyfikacje wdrożenia: {shown:N0} {Plural(shown, "własny obiekt", "własne obiekty", "własnych obiektów")} "
              + $"w schematach: {r.Schemas.Count + (core > 0 ? 1 : 0)}" + (level >= HealthLevel.Warn ? " – są rzeczy do sprawdzenia" : "");
        // Glyph, border and background follow the level: critical and warning get the level brush
        // and warning background, anything lower keeps the neutral surface.
        _banner.Child = BannerText(level >= HealthLevel.Crit ? "\uEA39" : level >= HealthLevel.Warn ? "\uE7BA" : "\uE930",
            LevelBrush(level), text, issues);
        _banner.SetResourceReference(Border.BorderBrushProperty, level >= HealthLevel.Warn ? LevelBrush(level) : "BorderSoftBrush");
        _banner.SetResourceReference(Border.BackgroundProperty, level >= HealthLevel.Warn ? "WarnBgBrush" : "SurfaceBrush");

        // Tiles are rebuilt from scratch on every render, so switching the checkbox never leaves
        // stale tiles behind.
        _tiles.Children.Clear();
        foreach (var def in _defs)
        {
            // The same row list feeds the grid, the count in the tab header and the tile summary,
            // so all three always agree.
            var rows = def.Rows(r, all);
            def.Grid!.ItemsSource = rows;
            def.Tab!.Header = def.Title + " (" + rows.Count.ToString("N0") + ")";
            if (def.Key == "schemas") continue;
            var (value, sub, vlevel) = TileText(def.Key, r, rows, all);
            // Clicking a tile switches to its tab and moves keyboard focus into the grid.
            _tiles.Children.Add(Tile(def.Glyph, def.Short ?? def.Title, value, sub, vlevel, () =>
            {
                _tabs.SelectedItem = def.Tab;
                def.Grid!.Focus();
            }));
        }
        // Each grid now has a new list and so a new default view without a filter. The current
        // filter text must be applied again.
        ApplyFilter();
    }

    /// <summary>
    /// Polish plural forms. 1 gives "one". Numbers ending in 2–4 give "few", except those ending in
    /// 12–14. Everything else gives "many". Examples: 3 and 22 give few; 12, 112, 0 and 25 give
    /// many. The "or" belongs to the second "is" pattern, so the condition reads as (last digit
    /// 2–4) and (last two digits not 12–14).
    /// </summary>
    private static string Plural(int n, string one, string few, string many) =>
        n == 1 ? one
        : n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14 ? few : many;

    /// <summary>
    /// Returns the big number, the subtitle and the colour level for one tile. Most keys count the
    /// visible rows. Jobs counts distinct job names instead of steps.
    /// </summary>
    private static (string Value, string Sub, HealthLevel Level) TileText(string key, InventoryResult r, IList rows, bool all)
    {
        var n = rows.Count;
        switch (key)
        {
            case "objects":
            {
                var objs = rows.Cast<InvObject>().ToList();
                // Purpose markers are matched as case-sensitive substrings. An object containing
                // both @PAR and @filtrSQL is counted in both groups.
                var withPar = objs.Count(o => o.Purpose.Contains("@PAR") || o.Purpose.Contains("@CDN_GUID"));
                var actions = objs.Count(o => o.Purpose.Contains("@filtrSQL"));
                return (n.ToString("N0"), $"wydruki / raporty: {withPar} · akcje: {actions} · w CDN: {objs.Count(o => o.Schema.Equals("CDN", StringComparison.OrdinalIgnoreCase))}", HealthLevel.Info);
            }
            case "triggers":
            {
                var dis = rows.Cast<InvObject>().Count(t => t.Disabled);
                return (n.ToString("N0"), $"wyłączone: {dis} · tabel: {rows.Cast<InvObject>().Select(t => t.Parent).Distinct().Count()}", dis > 0 ? HealthLevel.Warn : HealthLevel.Info);
            }
            case "indexes":
            {
                var idx = rows.Cast<InvIndex>().ToList();
                var unused = idx.Count(i => i.Reads == 0 && i.Writes > 0);
                // The dash replaces the unused count when no index has usage statistics at all.
                // The tile turns to warning only when at least one index has zero reads with
                // writes.
                return (n.ToString("N0"), $"{idx.Sum(i => i.SizeMb):N0} MB · nieużywane: {(idx.Any(i => i.Reads != null) ? unused.ToString() : "—")}", unused > 0 ? HealthLevel.Warn : HealthLevel.Info);
            }
            case "columns":
                return (n.ToString("N0"), $"w {rows.Cast<InvColumn>().Select(c => c.Table).Distinct().Count()} tabelach", HealthLevel.Info);
            case "tables":
                return (n.ToString("N0"), $"wierszy razem: {rows.Cast<InvTable>().Sum(t => t.Rows):N0}", HealthLevel.Info);
            case "compat":
            {
                // Reads r.Compat directly rather than the rows. The compat selector ignores the
                // filter, so both hold the same items. The level is critical with any missing
                // column, warning with any compat row, otherwise Ok.
                var broken = r.Compat.Count(c => !c.InDatabase);
                return (n.ToString("N0"), $"nieistniejące w bazie: {broken} · obiektów: {r.Compat.Select(c => c.Object).Distinct().Count()}",
                     broken > 0 ? HealthLevel.Crit : n > 0 ? HealthLevel.Warn : HealthLevel.Ok);
            }
            case "jobs":
            {
                // Example: three steps belonging to two jobs, one of whose steps is flagged
                // IsCrit, show "2" with "kroków: 3 · ostatnio z błędem: 1".
                var jobs = r.Jobs.Select(j => j.Job).Distinct().Count();
                var crit = r.Jobs.Where(j => j.IsCrit).Select(j => j.Job).Distinct().Count();
                return (jobs.ToString("N0"), $"kroków: {n} · ostatnio z błędem: {crit}", crit > 0 ? HealthLevel.Warn : HealthLevel.Info);
            }
            default:
                return (n.ToString("N0"), "", HealthLevel.Info);
        }
    }

    /// <summary>
    /// Recovers the definition from the Tag set in the constructor. It is null when no tab is
    /// selected.
    /// </summary>
    private TabDef? CurrentDef => (_tabs.SelectedItem as TabItem)?.Tag as TabDef;

    /// <summary>filtr używa tych samych kolumn siatki – po Path z zakładki.</summary>
    private void ApplyFilter()
    {
        // Does nothing until the current grid has a list, for example before the first load
        // finishes.
        if (CurrentDef is not { Grid.ItemsSource: IList source } def) return;
        // The grid displays this shared default view of its list, so setting the view's Filter
        // filters the grid directly. Other tabs keep whatever filter they last had until they are
        // selected again.
        var view = CollectionViewSource.GetDefaultView(source);
        var text = _filter.Text.Trim();
        if (text.Length == 0) { view.Filter = null; return; }
        // Property descriptors are taken from the first row's type, one per column Path. Paths
        // that do not exist on that type are dropped, and an empty list yields no properties and
        // so matches nothing.
        var props = def.Columns.Select(c => source.Count > 0
            ? TypeDescriptor.GetProperties(source[0])[c.Path] : null).OfType<PropertyDescriptor>().ToList();
        // Matches a row when any column's raw value, converted with ToString, contains the text
        // case-insensitively. Column StringFormats are not applied here, so a date is matched in
        // its default text form, not in the format shown in the grid.
        view.Filter = item => props.Any(p => p.GetValue(item)?.ToString()?.Contains(text, StringComparison.OrdinalIgnoreCase) == true);
    }

    private void OpenSelected()
    {
        // Opens only when a result exists, the current tab defines Open, a row is selected and the
        // delegate returns a target. A null target from a type mismatch is silently ignored.
        if (_result != null && CurrentDef is { Open: { } open, Grid.SelectedItem: { } item }
            && open(_result, item) is { } target)
            _openTab(target.Name, target.Script);
    }

    private void CopyMarkdown()
    {
        if (_result == null) return;
        try
        {
            // The report uses the checkbox state, so it lists the same rows as the grids, but
            // ignores the text filter. Clipboard failures end up in the status bar.
            Clipboard.SetText(Inventory.Markdown(_result, _showComarch.IsChecked == true));
            SetStatus("Raport (Markdown) skopiowany do schowka.");
        }
        catch (Exception ex) { SetStatus("Schowek: " + ex.Message, true); }
    }

    private async Task ExportAsync()
    {
        if (_result == null) return;
        // The suggested file name includes the database and today's date.
        var dialog = new SaveFileDialog
        {
            Title = "Eksport inwentaryzacji do Excela", Filter = "Skoroszyt Excel (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx", FileName = $"SQLens_modyfikacje_{_database}_{DateTime.Now:yyyy-MM-dd}.xlsx"
        };
        if (dialog.ShowDialog(this) != true) return;

        // Every tab is exported, not only the current one. Rows are rebuilt from the definitions
        // with the checkbox state, and the text filter is not applied.
        var all = _showComarch.IsChecked == true;
        var sheets = new List<XlsxSheet>();
        foreach (var def in _defs)
        {
            var rows = def.Rows(_result, all);
            // For an empty tab the property array is empty, so its sheet gets only the header row.
            // Otherwise each column Path is resolved on the first row's type, and a missing
            // property yields null cells.
            var props = rows.Count == 0 ? Array.Empty<PropertyDescriptor>()
                : def.Columns.Select(c => TypeDescriptor.GetProperties(rows[0])[c.Path]!).ToArray();
            var data = rows.Cast<object>()
                .Select(x => props.Select(p => p == null ? (object?)null : p.GetValue(x)).ToArray()).ToList();
            // Titles are cut to 31 characters, the longest sheet name the xlsx format allows.
            sheets.Add(new XlsxSheet(def.Title.Length > 31 ? def.Title[..31] : def.Title,
                def.Columns.Select(c => c.Header).ToList(), data));
        }
        try
        {
            // The file is written on a thread-pool thread so the window stays responsive, and the
            // wait cursor covers that time.
            Mouse.OverrideCursor = Cursors.Wait;
            var path = dialog.FileName;
            await Task.Run(() => XlsxWriter.Write(path, sheets));
            Mouse.OverrideCursor = null;
            // UseShellExecute hands the path to the shell, which opens it in the application
            // associated with .xlsx.
            if (MessageBox.Show(this, $"Zapisano {sheets.Count} arkuszy:{Environment.NewLine}{path}{Environment.NewLine}{Environment.NewLine}Otworzyć plik?",
                    "Eksport do Excela", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The cursor override is cleared on failure too; otherwise the wait cursor would stay
            // on for the whole application.
            Mouse.OverrideCursor = null;
            MessageBox.Show(this, "Nie udało się zapisać pliku:" + Environment.NewLine + ex.Message,
                "Eksport do Excela", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ----- siatka -----

    private DataGrid CreateGrid(TabDef d)
    {
        // Read-only, single full-row selection. Copying includes the header row, and row
        // virtualization keeps large result lists cheap to scroll.
        var grid = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false,
            CanUserDeleteRows = false, SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow, ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader,
            HeadersVisibility = DataGridHeadersVisibility.Column, EnableRowVirtualization = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, BorderThickness = new Thickness(1),
            FontSize = 12.5
        };
        grid.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        grid.SetResourceReference(BorderBrushProperty, "BorderSoftBrush");
        grid.SetResourceReference(DataGrid.RowBackgroundProperty, "SurfaceBrush");
        grid.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "GridAltRowBrush");
        grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "GridLineBrush");

        // Each column gets its own TextBlock style for alignment and weight. SortMemberPath is the
        // raw property, so sorting compares values, not formatted text.
        foreach (var column in d.Columns)
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(MarginProperty, new Thickness(4, 2, 6, 2)));
            style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            if (column.Numeric) style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
            if (column.Bold) style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = column.Header,
                Binding = new Binding(column.Path) { Mode = BindingMode.OneWay, StringFormat = column.Format },
                SortMemberPath = column.Path, MaxWidth = column.MaxWidth, ElementStyle = style
            });
        }

        // The cell style is based on the application's DataGridCell style, so theme padding and
        // templates are kept while the triggers are added.
        var cellStyle = new Style(typeof(DataGridCell), Application.Current.TryFindResource(typeof(DataGridCell)) as Style);
        // Row types are expected to expose IsCrit and IsWarn. On items without them the bindings
        // resolve to nothing and the triggers never fire.
        var crit = new DataTrigger { Binding = new Binding("IsCrit"), Value = true };
        crit.Setters.Add(new Setter(ForegroundProperty, new DynamicResourceExtension("DangerBrush")));
        var warn = new DataTrigger { Binding = new Binding("IsWarn"), Value = true };
        warn.Setters.Add(new Setter(ForegroundProperty, new DynamicResourceExtension("WarnFgBrush")));
        var selected = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(BackgroundProperty, new DynamicResourceExtension("SelectedCellBrush")));
        selected.Setters.Add(new Setter(BorderBrushProperty, new DynamicResourceExtension("SelectedCellBrush")));
        selected.Setters.Add(new Setter(ForegroundProperty, System.Windows.Media.Brushes.White));
        // Later triggers win when several apply. Critical overrides warning, and selection's white
        // text overrides both.
        cellStyle.Triggers.Add(warn);
        cellStyle.Triggers.Add(crit);
        cellStyle.Triggers.Add(selected);
        grid.CellStyle = cellStyle;

        // Opening by double-click or Enter is wired only for tabs that define Open.
        if (d.Open != null)
        {
            grid.MouseDoubleClick += (_, e) =>
            {
                // Only double-clicks that land inside a row open it; clicks on headers or the
                // empty area below the rows are ignored.
                if (e.OriginalSource is DependencyObject src
                    && FindParent<DataGridRow>(src) != null) OpenSelected();
            };
            // Enter is marked handled so the grid does not also move the selection to the next
            // row.
            grid.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; OpenSelected(); } };
        }

        // Menu items depend on the definition. The schemas tab, which has no Open delegate, gets
        // only "Kopiuj nazwę".
        var menu = new ContextMenu();
        if (d.Open != null)
        {
            var open = new MenuItem { Header = "Otwórz w zakładce", InputGestureText = "Enter", FontWeight = FontWeights.SemiBold };
            open.Click += (_, _) => OpenSelected();
            menu.Items.Add(open);
        }
        if (d.CopyName != null)
        {
            var copy = new MenuItem { Header = "Kopiuj nazwę" };
            copy.Click += (_, _) =>
            {
                // Copies nothing when no row is selected. Clipboard exceptions are swallowed with
                // no status message.
                if (grid.SelectedItem is { } item) try { Clipboard.SetText(d.CopyName(item)); } catch (Exception) { }
            };
            menu.Items.Add(copy);
        }
        grid.ContextMenu = menu;
        return grid;
    }

    // ----- drobne elementy -----

    private static FrameworkElement BannerText(string glyph, string brush, string title, List<HealthIssue> issues)
    {
        // Builds a title row with an icon, then one indented line per issue with a coloured badge,
        // the issue text and, when present, a smaller advice line.
        var panel = new StackPanel();
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = new TextBlock
        {
            Text = glyph, FontFamily = IconFont, FontSize = 18, Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, brush);
        titleRow.Children.Add(icon);
        titleRow.Children.Add(new TextBlock
        {
            Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(titleRow);
        foreach (var issue in issues)
        {
            var line = new DockPanel { Margin = new Thickness(28, 6, 0, 0) };
            var badge = new Border
            {
                CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(0, 1, 10, 0), VerticalAlignment = VerticalAlignment.Top, MinWidth = 78,
                Child = new TextBlock
                {
                    Text = issue.Level == HealthLevel.Crit ? "Błąd" : issue.Level == HealthLevel.Warn ? "Uwaga" : "Informacja",
                    Foreground = System.Windows.Media.Brushes.White, FontSize = 11, FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };
            badge.SetResourceReference(Border.BackgroundProperty, LevelBrush(issue.Level));
            DockPanel.SetDock(badge, Dock.Left);
            line.Children.Add(badge);
            var messages = new StackPanel();
            messages.Children.Add(new TextBlock { Text = issue.Area + ": " + issue.Text, TextWrapping = TextWrapping.Wrap });
            if (issue.Advice != null)
            {
                var advice = new TextBlock
                {
                    Text = issue.Advice, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 1, 0, 0)
                };
                advice.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
                messages.Children.Add(advice);
            }
            line.Children.Add(messages);
            panel.Children.Add(line);
        }
        return panel;
    }

    /// <summary>
    /// Maps a level to a resource key. Info and any other value fall back to the accent brush.
    /// </summary>
    private static string LevelBrush(HealthLevel l) => l switch
    { HealthLevel.Crit => "DangerBrush", HealthLevel.Warn => "WarnFgBrush", HealthLevel.Ok => "SuccessBrush", _ => "AccentBrush" };

    /// <summary>
    /// A fixed-width clickable card: an upper-case label with icon, a large value and a trimmed
    /// subtitle whose full text is in its tooltip.
    /// </summary>
    private static FrameworkElement Tile(string glyph, string title, string value, string sub, HealthLevel level, Action click)
    {
        var head = new DockPanel();
        var icon = new TextBlock
        {
            Text = glyph, FontFamily = IconFont, FontSize = 14, Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "IconMutedBrush");
        var label = new TextBlock
        {
            Text = title.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        DockPanel.SetDock(icon, Dock.Left);
        head.Children.Add(icon);
        head.Children.Add(label);

        var valueText = new TextBlock
        {
            Text = value, FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0)
        };
        // Only warning and critical tiles colour the value and border; other levels keep the
        // default text and soft border.
        if (level is HealthLevel.Warn or HealthLevel.Crit) valueText.SetResourceReference(TextBlock.ForegroundProperty, LevelBrush(level));
        var subText = new TextBlock
        {
            Text = sub, FontSize = 11.5, Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = sub
        };
        subText.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");

        var body = new StackPanel();
        body.Children.Add(head);
        body.Children.Add(valueText);
        body.Children.Add(subText);
        // The 3-unit left border acts as a coloured stripe that carries the level colour.
        var tile = new Border
        {
            Child = body, Width = 172, Padding = new Thickness(14, 10, 14, 12),
            Margin = new Thickness(0, 0, 12, 12), CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(3, 1, 1, 1), Cursor = Cursors.Hand,
            ToolTip = "Pokaż listę: " + title
        };
        tile.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        tile.SetResourceReference(Border.BorderBrushProperty, level is HealthLevel.Warn or HealthLevel.Crit ? LevelBrush(level) : "BorderSoftBrush");
        // The action runs on left-button release anywhere on the card.
        tile.MouseLeftButtonUp += (_, _) => click();
        return tile;
    }

    /// <summary>
    /// Button content: an icon-font glyph followed by a text label, vertically centred side by
    /// side.
    /// </summary>
    private static StackPanel IconText(string glyph, string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = glyph, FontFamily = IconFont, FontSize = 14, VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(new TextBlock
        {
            Text = text, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        });
        return panel;
    }
}
