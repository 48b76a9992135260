/*
 * Runs one T-SQL script, split into batches on lines that hold only GO, against each checked user
 * database of one server, and shows the combined output. The constructor builds the whole UI in
 * code: a filterable database list on the left, and a script editor with result tabs on the right.
 * RunAsync confirms risky scripts and drives Execute per database, sequentially or through a
 * four-slot gate. Execute works off the UI thread and returns tables and messages, which
 * ShowResults orders by the database list and, optionally, merges by column shape. DbRun rows
 * carry per-database selection and status, and raise their change notifications through the
 * dispatcher so worker threads can update them.
 */
using ICSharpCode.AvalonEdit;
using Microsoft.Data.SqlClient;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace SqlManager;

/// <summary>
/// Performs one T-SQL script in every selected user database of one server.
/// </summary>
public sealed class MultiDbWindow : Window
{
    /// <summary>
    /// Comma-separated font lists let WPF fall back to the second family when the first is not
    /// installed; the same applies to CodeFont.
    /// </summary>
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private static readonly FontFamily CodeFont = new("Cascadia Mono, Consolas");
    /// <summary>
    /// Matches a whole line holding only GO, with optional surrounding whitespace and an optional
    /// trailing -- comment, in any case. Multiline makes ^ and $ work per line, so "SELECT
    /// 1\nGO\nSELECT 2" splits into two batches. "GO 5" does not match and stays inside its batch.
    /// </summary>
    private static readonly Regex GoLine = new(@"^\s*GO\s*(?:--.*)?$",
        RegexOptions.Multiline | RegexOptions.IgnoreCase);
    /// <summary>
    /// Cap per result set per database. Rows past it are still read from the server, but only
    /// counted.
    /// </summary>
    private const int RowLimitPerDb = 10_000;

    /// <summary>
    /// Maps a database name to a connection string; it is called with "master" for XL detection and
    /// with each target name in Execute.
    /// </summary>
    private readonly Func<string, string> _connectionStringFor;
    private readonly string _server;
    private readonly string? _profileName;
    private readonly ConnectionEnv _env;
    private readonly IResultHost? _host;
    private readonly ObservableCollection<DbRun> _dbs = [];
    private readonly ICollectionView _dbView;
    private readonly TextBox _filter;
    private readonly TextEditor _editor;
    private readonly CheckBox _parallel;
    private readonly CheckBox _merge;
    private readonly Button _runButton;
    private readonly Button _cancelButton;
    private readonly TextBlock _selectedText;
    private readonly TabControl _results;
    private readonly TextBlock _status;
    /// <summary>
    /// A new source is created for every run; Cancel from the button, Esc or window closing reaches
    /// the running Execute calls through its token.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Reentrancy guard: RunAsync and SelectXlAsync return at once while it is set, and Esc and
    /// Closing consult it.
    /// </summary>
    private bool _busy;

    public MultiDbWindow(DependencyObject? owner, Func<string, string> connectionStringFor, string server,
        string? profileName, ConnectionEnv env, IEnumerable<string> databases, string? currentDatabase,
        string script, IResultHost? host)
    {
        _connectionStringFor = connectionStringFor;
        _server = server;
        _profileName = profileName;
        _env = env;
        _host = host;

        // Every user database of the server, the currently used one pre-selected — except for
        // the system ones, which a script only enters on purpose.
        foreach (var d in databases.Where(d => !IsSystemDb(d)).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            _dbs.Add(new DbRun(d) { Selected = d.Equals(currentDatabase, StringComparison.OrdinalIgnoreCase) });

        // The brushes below are dynamic resource references, so a theme switch recolours the
        // window without rebuilding it.
        SqlensHost.SetOwner(this, owner);
        Icon = SqlensHost.IconFor(owner);
        Title = "Skrypt na wielu bazach – " + (profileName ?? server);
        Width = 1340;
        Height = 900;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        this.SetResourceReference(BackgroundProperty, "PanelBrush");
        this.SetResourceReference(ForegroundProperty, "TextBrush");

        var icon = new TextBlock { Text = "\uE8F1", FontFamily = IconFont, FontSize = 26, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
        var title = new TextBlock { Text = "Skrypt na wielu bazach", FontSize = 20, FontWeight = FontWeights.SemiBold };
        var subtitle = new TextBlock
        {
            Text = $"Serwer {server}{(env != ConnectionEnv.Standard ? " · " + EnvInfo.Label(env) : "")} · ten sam skrypt w każdej zaznaczonej bazie, wyniki połączone z kolumną „Baza”",
            FontSize = 12, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
        };
        subtitle.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titleStack.Children.Add(title);
        titleStack.Children.Add(subtitle);

        _runButton = new Button { Content = IconText("\uE768", "Wykonaj"), Style = Application.Current.TryFindResource("PrimaryButton") as Style,
            ToolTip = "Wykonaj skrypt w zaznaczonych bazach (F5)" };
        // The async lambda awaits RunAsync, so the button and F5 share the same entry point and
        // its busy check.
        _runButton.Click += async (_, _) => await RunAsync();
        _cancelButton = new Button { Content = IconText("\uE71A", "Przerwij"), Style = Application.Current.TryFindResource("ToolButton") as Style,
            IsEnabled = false, ToolTip = "Przerwij wykonywanie (Esc)", Margin = new Thickness(6, 0, 0, 0) };
        // Only signals the token. Workers notice it between batches or rows, or through cmd.Cancel
        // registered in Execute.
        _cancelButton.Click += (_, _) => _cts?.Cancel();

        // Parallel execution checkbox. The degree of parallelism stays modest (4 concurrent SQL
        // connections). Result collection is protected by a lock and the output is re-ordered by
        // the database list afterwards, so the grids always come out alphabetical regardless of
        // which query finished first.
        _parallel = new CheckBox { Content = "Równolegle (4 bazy naraz)", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0),
            ToolTip = "Szybciej przy wielu bazach; kolejność wyników i tak jest wg nazw baz" };
        // Checked by default; ShowResults reads it after each run, so toggling it affects only the
        // next run's presentation.
        _merge = new CheckBox { Content = "Łącz wyniki", IsChecked = true, MinWidth = 0, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0),
            ToolTip = "Wyniki o tych samych kolumnach ze wszystkich baz w jednej siatce (kolumna „Baza” na początku)" };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        buttons.Children.Add(_parallel);
        buttons.Children.Add(_merge);
        buttons.Children.Add(_runButton);
        buttons.Children.Add(_cancelButton);

        var top = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        DockPanel.SetDock(buttons, Dock.Right);
        top.Children.Add(icon);
        top.Children.Add(buttons);
        top.Children.Add(titleStack);
        var header = new Border { Child = top, Padding = new Thickness(16, 12, 16, 12), BorderThickness = new Thickness(0, 0, 0, 1) };
        header.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        var envBrush = EnvInfo.Brush(env);
        // For any environment other than Standard, the header's bottom border takes the
        // environment brush (when one exists), replacing the soft theme brush.
        if (envBrush is not null && env != ConnectionEnv.Standard) header.BorderBrush = envBrush;

        // ---- left panel: databases --------------------------------------
        _filter = new TextBox { Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 6), ToolTip = "Filtr nazw baz" };
        // The default view of _dbs is filtered, so SetVisible and the grid see only matching rows,
        // while _dbs itself keeps every database.
        _dbView = CollectionViewSource.GetDefaultView(_dbs);
        // The empty test uses the untrimmed text. A filter of only spaces trims to "", and
        // Contains("") is true, so every row stays visible.
        _dbView.Filter = o => o is DbRun d && (_filter.Text.Length == 0 || d.Name.Contains(_filter.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        var filterHint = new TextBlock { Text = "Filtruj bazy…", IsHitTestVisible = false, Margin = new Thickness(9, 0, 0, 6), VerticalAlignment = VerticalAlignment.Center };
        filterHint.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        // The hint overlays the text box and only hides once text exists; Refresh re-applies the
        // filter on each keystroke.
        _filter.TextChanged += (_, _) => { filterHint.Visibility = _filter.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; _dbView.Refresh(); };
        var filterHost = new Grid();
        filterHost.Children.Add(_filter);
        filterHost.Children.Add(filterHint);

        var dbGrid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            BorderThickness = new Thickness(1),
            FontSize = 12.5,
            SelectionMode = DataGridSelectionMode.Extended,
            ItemsSource = _dbView,
        };
        dbGrid.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        dbGrid.SetResourceReference(BorderBrushProperty, "BorderSoftBrush");
        dbGrid.SetResourceReference(DataGrid.RowBackgroundProperty, "SurfaceBrush");
        dbGrid.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "GridAltRowBrush");
        dbGrid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "GridLineBrush");
        var checkCell = new FrameworkElementFactory(typeof(CheckBox));
        // TwoWay with PropertyChanged pushes each click straight into DbRun.Selected, which in
        // turn updates the "Zaznaczone" counter.
        checkCell.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
            new System.Windows.Data.Binding("Selected") { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
        checkCell.SetValue(FrameworkElement.MinWidthProperty, 0.0);
        checkCell.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        checkCell.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        dbGrid.Columns.Add(new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = checkCell }, Width = 38 });
        // The check box sits in a cell template rather than an editing template, so it stays
        // clickable even though the grid blocks cell editing.
        dbGrid.IsReadOnly = true;
        dbGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Baza", Binding = new System.Windows.Data.Binding("Name"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
        });
        var statusColumn = new DataGridTextColumn
        {
            Header = "Stan", Binding = new System.Windows.Data.Binding("StatusText"), IsReadOnly = true,
            Width = 150,
        };
        var statusStyle = new Style(typeof(TextBlock));
        statusStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        // Colours the status text with DangerBrush while DbRun.Failed is true; it relies on DbRun
        // raising Failed change notifications.
        var failedTrigger = new DataTrigger { Binding = new System.Windows.Data.Binding("Failed"), Value = true };
        failedTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("DangerBrush")));
        statusStyle.Triggers.Add(failedTrigger);
        statusColumn.ElementStyle = statusStyle;
        dbGrid.Columns.Add(statusColumn);
        // Space toggles the selected rows' check boxes.
        dbGrid.PreviewKeyDown += (_, e) =>
        {
            // Space toggles by majority: if every highlighted row is already checked, all become
            // unchecked; otherwise all become checked. With three rows highlighted and two
            // checked, all three end up checked.
            if (e.Key != Key.Space || dbGrid.SelectedItems.Count == 0) return;
            var selected = dbGrid.SelectedItems.OfType<DbRun>().ToList();
            var target = !selected.All(i => i.Selected);
            foreach (var i in selected) i.Selected = target;
            e.Handled = true;
        };
        dbGrid.ToolTip = "Zaznacz bazy (spacja – zaznaczone wiersze, Shift / Ctrl – wiele naraz)";

        var all = SmallButton("Wszystkie", "Zaznacz wszystkie widoczne bazy", () => SetVisible(true));
        var none = SmallButton("Żadna", "Odznacz wszystkie widoczne bazy", () => SetVisible(false));
        // Fire-and-forget: SelectXlAsync catches its own failures and reports them in the status
        // bar.
        var xl = SmallButton("Bazy XL", "Zaznacz tylko bazy ERP XL (z tabelami CDN.TraNag i CDN.KntKarty)", () => _ = SelectXlAsync());
        var selectionButtons = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        selectionButtons.Children.Add(all);
        selectionButtons.Children.Add(none);
        selectionButtons.Children.Add(xl);

        _selectedText = new TextBlock { FontSize = 12, Margin = new Thickness(0, 6, 0, 0) };
        _selectedText.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        // Each database row notifies on Selected changes, which keeps the counter current whether
        // the change comes from a click, Space, a button or XL detection.
        foreach (var d in _dbs) d.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(DbRun.Selected)) UpdateSelectedText(); };
        UpdateSelectedText();

        var leftTitle = SectionTitle("BAZY DANYCH");
        var left = new DockPanel { Margin = new Thickness(16, 12, 8, 12) };
        DockPanel.SetDock(leftTitle, Dock.Top);
        DockPanel.SetDock(filterHost, Dock.Top);
        DockPanel.SetDock(_selectedText, Dock.Bottom);     // greyed-out “Zaznaczone” count
        DockPanel.SetDock(selectionButtons, Dock.Bottom);
        left.Children.Add(leftTitle);
        left.Children.Add(filterHost);
        left.Children.Add(_selectedText);
        left.Children.Add(selectionButtons);
        left.Children.Add(dbGrid);

        // ---- right panel: script + results ------------------------------
        _editor = new TextEditor
        {
            Text = script,
            FontFamily = CodeFont,
            FontSize = 13,
            ShowLineNumbers = true,
            SyntaxHighlighting = ICSharpCode.AvalonEdit.Highlighting.HighlightingManager.Instance.GetDefinition("TSQL"),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(4, 6, 4, 4),
        };
        // Applies the current theme to the editor once; later theme changes arrive through
        // ApplyTheme.
        QueryLibraryWindow.ApplyEditorTheme(_editor);
        // Theme handler detached once this non-modal window closes.
        ThemeManager.Changed += ApplyTheme;
        // Detaching matters because ThemeManager.Changed is static: its handler list would
        // otherwise keep this window and its editor alive after close.
        Closed += (_, _) => ThemeManager.Changed -= ApplyTheme;
        var editorBorder = new Border { Child = _editor, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(2) };
        editorBorder.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        editorBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        var scriptTitle = SectionTitle("SKRYPT (PACZKI ROZDZIELANE GO; USE NIE JEST POTRZEBNE – POŁĄCZENIE OTWIERA SIĘ W KAŻDEJ BAZIE)");
        var scriptHost = new DockPanel { Margin = new Thickness(8, 12, 16, 8) };
        DockPanel.SetDock(scriptTitle, Dock.Top);
        scriptHost.Children.Add(scriptTitle);
        scriptHost.Children.Add(editorBorder);

        _results = new TabControl { Margin = new Thickness(8, 4, 16, 12) };
        // Placeholder tab until the first run; ShowResults clears all tabs and rebuilds them.
        _results.Items.Add(new TabItem { Header = "Wyniki", Content = Placeholder("Zaznacz bazy, sprawdź skrypt i naciśnij „Wykonaj” (F5).") });
        var right = new Grid();
        // Script and results share the height 2:3 with minimum heights, and the splitter row
        // between them is auto-sized.
        right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star), MinHeight = 120 });
        right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star), MinHeight = 160 });
        var split = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetRow(scriptHost, 0);
        Grid.SetRow(split, 1);
        Grid.SetRow(_results, 2);
        right.Children.Add(scriptHost);
        right.Children.Add(split);
        right.Children.Add(_results);

        var main = new Grid();
        // The left list starts 360 px wide (at least 240), and the vertical splitter in column 1
        // resizes it against the right panel.
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360), MinWidth = 240 });
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var vSplit = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetColumn(left, 0);
        Grid.SetColumn(vSplit, 1);
        Grid.SetColumn(right, 2);
        main.Children.Add(left);
        main.Children.Add(vSplit);
        main.Children.Add(right);

        _status = new TextBlock { Margin = new Thickness(12, 4, 12, 6), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "StatusTextBrush");
        var statusBar = new Border { Child = _status, BorderThickness = new Thickness(0, 1, 0, 0) };
        statusBar.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        statusBar.SetResourceReference(Border.BackgroundProperty, "StatusBarBrush");

        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(statusBar, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(statusBar);
        root.Children.Add(main);
        Content = root;

        // Startup status reports the database count after system databases were removed, plus the
        // per-result row cap.
        SetStatus($"{_dbs.Count} baz użytkownika na serwerze. Wyniki: do {RowLimitPerDb:N0} wierszy z każdej bazy na wynik.");
        // F5 runs even when the editor has focus, because Preview events tunnel from the window
        // down first. Esc only cancels while a run is in progress.
        PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.F5) { e.Handled = true; await RunAsync(); }
            else if (e.Key == Key.Escape && _busy) { e.Handled = true; _cts?.Cancel(); }
        };
        Closing += (_, e) =>
        {
            // Answering No cancels the close. Otherwise the token is cancelled and the window
            // closes without waiting for the workers to stop.
            if (_busy && MessageBox.Show(this, "Skrypt jest jeszcze wykonywany. Przerwać i zamknąć okno?",
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { e.Cancel = true; return; }
            _cts?.Cancel();
        };
    }

    /// <summary>
    /// String patterns compare exactly, so only these five names in lower case are treated as
    /// system databases.
    /// </summary>
    private static bool IsSystemDb(string name) =>
        name is "master" or "model" or "msdb" or "tempdb" or "distribution";

    /// <summary>
    /// Enumerates the filtered view, so "Wszystkie" and "Żadna" change only the rows that the
    /// current filter shows.
    /// </summary>
    private void SetVisible(bool value)
    {
        foreach (DbRun d in _dbView) d.Selected = value;
    }

    /// <summary>
    /// Counts over all of _dbs, not the filtered view, so hidden but checked databases are included
    /// in the count.
    /// </summary>
    private void UpdateSelectedText()
    {
        var selected = _dbs.Count(d => d.Selected);
        _selectedText.Text = $"Zaznaczone: {selected} z {_dbs.Count}";
    }

    /// <summary>
    /// Uses one connection to master and asks, per database, whether it is online, accessible and
    /// has both CDN.TraNag and CDN.KntKarty user tables; the matching names then become the exact
    /// selection.
    /// </summary>
    private async Task SelectXlAsync()
    {
        // A running script owns the status bar and the selection, so detection is skipped during a
        // run.
        if (_busy) return;
        SetStatus("Rozpoznawanie baz ERP XL…");
        var cs = _connectionStringFor("master");
        if (cs is null) return;
        var xl = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();
            foreach (var db in _dbs)
            {
                // The quoted name sits inside an N'...' literal, so its single quotes are doubled;
                // the same name also goes in as @db for the property and access checks.
                var q = DbObject.Quote(db.Name);
                await using var cmd = new SqlCommand(
                    $"SELECT CASE WHEN DATABASEPROPERTYEX(@db, 'Status') = 'ONLINE' AND HAS_DBACCESS(@db) = 1 " +
                    $"AND OBJECT_ID(N'{q.Replace("'", "''")}.CDN.TraNag', 'U') IS NOT NULL AND OBJECT_ID(N'{q.Replace("'", "''")}.CDN.KntKarty', 'U') IS NOT NULL THEN 1 ELSE 0 END", conn)
                { CommandTimeout = 15 };
                cmd.Parameters.AddWithValue("@db", db.Name);
                // A per-database SqlException only leaves that database unselected, so one broken
                // database does not stop the scan; connection failures fall to the outer catch.
                try { if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 1) xl.Add(db.Name); }
                catch (SqlException) { }
            }
        }
        catch (Exception ex) { SetStatus("Nie udało się rozpoznać baz: " + ex.Message, true); return; }

        // Clears the filter first so that the new selection, which unchecks every non-matching
        // database, is visible in full.
        _filter.Text = "";
        foreach (var db in _dbs) db.Selected = xl.Contains(db.Name);
        SetStatus(xl.Count == 0 ? "Nie znaleziono baz ERP XL." : $"Zaznaczono {xl.Count} baz ERP XL.");
    }

    // ------------------------------------------------------------------
    // execution
    // ------------------------------------------------------------------
    private async Task RunAsync()
    {
        // Snapshots the checked targets and script text, splits the script into non-blank batches,
        // and validates them before any prompt. Scripts that change data or structure, or hold
        // statements without WHERE, need an explicit Yes, with No as the default button.
        if (_busy) return;
        var targets = _dbs.Where(d => d.Selected).ToList();
        var script = _editor.Text;
        var batches = GoLine.Split(script).Where(b => !string.IsNullOrWhiteSpace(b)).ToList();
        if (targets.Count == 0) { SetStatus("Zaznacz co najmniej jedną bazę.", true); return; }
        if (batches.Count == 0) { SetStatus("Skrypt jest pusty.", true); return; }

        var risk = SqlSafety.Analyze(script, 1);
        bool modifies = risk.ModifiesData || risk.HasDdl;
        if (modifies || risk.Unfiltered.Count > 0)
        {
            // At most 12 names are listed. With 15 targets, the first 12 appear followed by " i 3
            // innych".
            var names = string.Join(", ", targets.Take(12).Select(t => t.Name)) + (targets.Count > 12 ? $" i {targets.Count - 12} innych" : "");
            var what = risk.ModifiesData && risk.HasDdl ? "zmienia dane i strukturę" : risk.ModifiesData ? "zmienia dane" : "zmienia strukturę bazy";
            string warning = (_env == ConnectionEnv.Production ? "UWAGA – SERWER PRODUKCYJNY.\n\n" : "") +
                             $"Skrypt {what} i zostanie wykonany w {targets.Count} bazach:\n{names}\n\n" +
                             (risk.Unfiltered.Count > 0 ? "Instrukcje bez WHERE (cała tabela):\n" + string.Join("\n", risk.Unfiltered.Select(u => "• " + u)) + "\n\n" : "") +
                             "Kopie wierszy przed zmianą NIE są robione w tym oknie. Wykonać?";
            if (MessageBox.Show(this, warning, "Skrypt na wielu bazach", MessageBoxButton.YesNo,
                 _env == ConnectionEnv.Production ? MessageBoxImage.Warning : MessageBoxImage.Question,
                 MessageBoxResult.No) != MessageBoxResult.Yes) return;
        }

        // Every row is reset, not only targets, so statuses from an earlier run do not linger on
        // databases that are now unchecked.
        foreach (var d in _dbs) d.Reset();
        foreach (var t in targets) t.Status = "czeka";
        _busy = true;
        _runButton.IsEnabled = false;
        _cancelButton.IsEnabled = true;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        var results = new List<DbResult>();
        var messages = new List<(string Db, string Text, bool Error)>();
        var sw = Stopwatch.StartNew();
        int done = 0;
        SetStatus($"Wykonywanie w {targets.Count} bazach…   (Esc – przerwij)");

        // Per-database worker. The token check at entry lets databases still waiting in the
        // sequential loop or at the parallel gate end as "przerwano" without connecting.
        async Task RunOne(DbRun d)
        {
            if (token.IsCancellationRequested) { d.Status = "przerwano"; return; }
            d.Status = "wykonuje…";
            var runSw = Stopwatch.StartNew();
            // off the UI thread
            (List<DataTable> tables, List<(string Text, bool Error)> msg, string? error, long changed) =
                await Task.Run(() => Execute(d.Name, batches, token), CancellationToken.None);
            // Both shared lists are guarded, because in parallel mode several RunOne calls append
            // to them.
            lock (results)
            {
                for (int i = 0; i < tables.Count; i++)
                    results.Add(new DbResult(d.Name, i, tables[i]));
                messages.AddRange(msg.Select(m => (d.Name, m.Text, m.Error)));
            }
            // Failed is set for any error, including cancellation inside Execute, which reports
            // "przerwano" as its error.
            d.Failed = error is not null;
            d.Status = error is null
                ? $"OK · {tables.Sum(t => t.Rows.Count):N0} wierszy" + (changed > 0 ? $" · zmieniono {changed:N0}" : "") + $" · {runSw.Elapsed.TotalSeconds:0.0} s"
                : "błąd: " + error;
            // Interlocked keeps the count exact when parallel workers finish together; the status
            // text is posted to the UI dispatcher.
            Interlocked.Increment(ref done);
            await Dispatcher.InvokeAsync(() => SetStatus($"Wykonano {done} z {targets.Count} baz…   (Esc – przerwij)"));
        }

        try
        {
            if (_parallel.IsChecked == true)
            {
                // A modest degree of parallelism: enough to use idle CPU/IO on a server with a
                // dozen tenant databases, not enough to turn this tool into its own incident.
                using var gate = new SemaphoreSlim(4);
                // Every target starts at once but waits on the four-slot semaphore, so at most
                // four RunOne bodies run at the same time.
                await Task.WhenAll(targets.Select(async t => { await gate.WaitAsync(); try { await RunOne(t); } finally { gate.Release(); } }));
            }
            else
                foreach (var t in targets) await RunOne(t);
        }
        finally
        {
            // Runs even if a worker throws, so the buttons and the busy flag never stay stuck in
            // the running state.
            _busy = false;
            _runButton.IsEnabled = true;
            _cancelButton.IsEnabled = false;
        }

        // Counts targets with Failed set; databases skipped at RunOne's entry check keep Failed
        // false after Reset.
        int errors = targets.Count(t => t.Failed);
        // The audit entry is written only for production connections and only when the analysis
        // found data or structure changes. It records all target names, the full script, and
        // whether the run failed or was cancelled.
        if (_env == ConnectionEnv.Production && modifies)
            AuditLog.Append(new HistoryEntry
            {
                Time = DateTime.Now, Profile = _profileName, Server = _server,
                Database = string.Join(", ", targets.Select(t => t.Name)), Sql = script,
                DurationMs = sw.ElapsedMilliseconds, Kind = "Skrypt na wielu bazach",
                Error = errors > 0, Cancelled = token.IsCancellationRequested,
            });
        // Results go in target order, which follows the alphabetical _dbs list, whatever order the
        // databases finished in.
        ShowResults(results, messages, targets.Select(t => t.Name).ToList());
        SetStatus($"{(token.IsCancellationRequested ? "Przerwano" : "Zakończono")}: {targets.Count - errors} baz OK" +
                  (errors > 0 ? $", błędy w {errors}" : "") + $" · {sw.Elapsed.TotalSeconds:0.0} s", errors > 0);
    }

    /// <summary>
    /// Opens a fresh connection to the given database and runs the batches in order on it,
    /// collecting every result set with columns plus all server messages. Any exception ends the
    /// remaining batches and is returned as an error string alongside whatever was already
    /// collected, so partial results still reach the grid.
    /// </summary>
    private (List<DataTable> Tables, List<(string Text, bool Error)> Messages, string? Error, long Changed) Execute(
        string db, List<string> batches, CancellationToken token)
    {
        var tables = new List<DataTable>();
        var messages = new List<(string, bool)>();
        long changed = 0;
        try
        {
            using var conn = new SqlConnection(_connectionStringFor(db) ?? throw new InvalidOperationException("Brak połączenia z serwerem."));
            // InfoMessage collects PRINT and informational output from the server as non-error
            // messages.
            conn.InfoMessage += (_, e) => { lock (messages) messages.Add((e.Message, false)); };
            conn.Open();
            foreach (var batch in batches)
            {
                // Checked before each batch, so a cancel between batches stops the script before
                // the next batch starts.
                token.ThrowIfCancellationRequested();
                // CommandTimeout 0 means no client-side timeout, so long scripts run until they
                // finish or are cancelled.
                using var cmd = new SqlCommand(batch, conn) { CommandTimeout = 0 };
                // Ties the token to cmd.Cancel so a running statement is aborted on the server
                // side; exceptions from Cancel are swallowed because the command may already have
                // completed.
                using var registration = token.Register(() => { try { cmd.Cancel(); } catch { } });
                using var reader = cmd.ExecuteReader();
                do
                {
                    // Result sets without columns, such as those from plain DML, produce no table.
                    if (reader.FieldCount == 0) continue;
                    var t = new DataTable($"Wynik {tables.Count + 1}");
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        Type columnType;
                        try { columnType = reader.GetFieldType(i) ?? typeof(object); }
                        catch { columnType = typeof(object); }
                        // Internal column names are positional ("c0", "c1"…) because result sets
                        // can repeat or omit column names, which DataTable does not allow; the
                        // real name lives in Caption, with a placeholder when it is empty.
                        var col = t.Columns.Add("c" + i, columnType);
                        var name = reader.GetName(i);
                        col.Caption = string.IsNullOrEmpty(name) ? "(Brak nazwy kolumny)" : name;
                    }
                    var values = new object[reader.FieldCount];
                    int hidden = 0;
                    t.BeginLoadData();
                    while (reader.Read())
                    {
                        if (token.IsCancellationRequested) break;
                        // Past the cap, rows are counted but not loaded; reading continues to the
                        // end of the set so hidden can be reported and NextResult can proceed.
                        if (t.Rows.Count >= RowLimitPerDb) { hidden++; continue; }
                        reader.GetValues(values);
                        t.LoadDataRow(values, true);
                    }
                    t.EndLoadData();
                    if (hidden > 0) messages.Add(($"Wynik {tables.Count + 1}: pokazano {RowLimitPerDb:N0} wierszy, pominięto {hidden:N0}.", false));
                    tables.Add(t);
                }
                while (reader.NextResult());
                // RecordsAffected is -1 when no rows were changed by the batch, hence the > 0 test
                // before adding it to the running total.
                if (reader.RecordsAffected > 0) changed += reader.RecordsAffected;
            }
            if (changed > 0) messages.Add(($"Zmienione wiersze: {changed:N0}", false));
            return (tables, messages, null, changed);
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            messages.Add(("Przerwano.", true));
            return (tables, messages, "przerwano", changed);
        }
        catch (Exception ex)
        {
            messages.Add((ex.Message, true));
            // SQL errors carry their line number, which is counted within the failing batch, not
            // within the whole script.
            return (tables, messages, ex is SqlException se ? $"{se.Message} (linia {se.LineNumber})" : ex.Message, changed);
        }
    }

    // ------------------------------------------------------------------
    // results
    // ------------------------------------------------------------------
    private sealed record DbResult(string Database, int Index, DataTable Table);

    /// <summary>
    /// Connects the rows of results generated by the same script in different databases: tables
    /// with the same shape (same column captions and types, in the same order) are joined into
    /// one grid with a leading “Baza” column, while anything different gets its own tab.
    /// </summary>
    private void ShowResults(List<DbResult> results, List<(string Db, string Text, bool Error)> messages,
        List<string> order)
    {
        // rank maps each target name to its position. Results and messages are ordered by it, and
        // then by result index within one database.
        _results.Items.Clear();
        var rank = order.Select((n, i) => (n, i)).ToDictionary(x => x.n, x => x.i, StringComparer.OrdinalIgnoreCase);
        var sorted = results.OrderBy(r => rank.GetValueOrDefault(r.Database)).ThenBy(r => r.Index).ToList();
        if (_merge.IsChecked == true)
        {
            // GroupBy keeps the order of first appearance, so the group tabs follow the first
            // database that produced each shape.
            var groups = sorted.GroupBy(r => Signature(r.Table)).ToList();
            int index = 0;
            foreach (var group in groups)
            {
                index++;
                var table = Merge(group.ToList());
                var bases = group.Select(x => x.Database).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                // With a single shape the tab reads "Wynik (n)"; with several, they are numbered.
                // The hint shows the database count and up to six column captions.
                AddResultTab(groups.Count == 1 ? $"Wynik ({table.Rows.Count:N0})" : $"Wynik {index} ({table.Rows.Count:N0})",
                    table, $"{bases} {Plural(bases, "baza", "bazy", "baz")} · kolumny: {string.Join(", ", group.First().Table.Columns.Cast<DataColumn>().Take(6).Select(c => c.Caption))}{(group.First().Table.Columns.Count > 6 ? "…" : "")}");
            }
        }
        else
            foreach (var r in sorted)
                AddResultTab($"{r.Database} · {r.Index + 1} ({r.Table.Rows.Count:N0})", r.Table, null);

        var messageBox = new TextBox
        {
            IsReadOnly = true, FontFamily = CodeFont, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(6),
        };
        messageBox.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        // OrderBy is stable, so each database's messages keep the order in which they were
        // produced, while the databases follow the list order.
        messageBox.Text = messages.Count == 0 ? "Brak komunikatów." : string.Join(Environment.NewLine,
            messages.OrderBy(m => rank.GetValueOrDefault(m.Db)).Select(m => $"[{m.Db}] {(m.Error ? "BŁĄD: " : "")}{m.Text}"));
        var errors = messages.Count(m => m.Error);
        _results.Items.Add(new TabItem { Header = errors > 0 ? $"Komunikaty ({errors} błędów)" : "Komunikaty", Content = messageBox });
        // With no result sets at all, a placeholder tab is inserted ahead of the messages tab.
        if (results.Count == 0)
            _results.Items.Insert(0, new TabItem { Header = "Wyniki", Content = Placeholder("Skrypt nie zwrócił żadnego wyniku – szczegóły w „Komunikatach”.") });
        // When nothing was returned and errors occurred, the messages tab, which is always last,
        // opens; otherwise the first tab opens.
        _results.SelectedIndex = results.Count == 0 && errors > 0 ? _results.Items.Count - 1 : 0;
    }

    private void AddResultTab(string header, DataTable table, string? hint)
    {
        // Each tab gets its own ResultView over the table, sharing the host passed to the window.
        var view = new ResultView(table, null, _host);
        UIElement content = view;
        if (hint is not null)
        {
            var info = new TextBlock { Text = hint, FontSize = 12, Margin = new Thickness(4, 4, 4, 6), TextTrimming = TextTrimming.CharacterEllipsis };
            info.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
            var stack = new DockPanel();
            DockPanel.SetDock(info, Dock.Top);
            stack.Children.Add(info);
            stack.Children.Add(view);
            content = stack;
        }
        _results.Items.Add(new TabItem { Header = header, Content = content });
    }

    /// <summary>Column names + value types – the “shape” used to decide whether tables can share a grid.</summary>
    private static string Signature(DataTable t) =>
        string.Join("|", t.Columns.Cast<DataColumn>().Select(c => c.Caption + ":" + c.DataType.Name));

    /// <summary>All rows under one leading “Baza” column. Merging materialises everything;
    /// there is no cap beyond the per-database row limit.</summary>
    private static DataTable Merge(List<DbResult> parts)
    {
        // The first part fixes the columns; every part in a group shares its Signature, so the
        // same caption and type sit at each position. Column "c0" holds the database name, and
        // each source ordinal n moves to "c"+(n+1).
        var first = parts[0].Table;
        var t = new DataTable(first.TableName);
        t.Columns.Add("c0", typeof(string)).Caption = "Baza";
        foreach (DataColumn c in first.Columns) t.Columns.Add("c" + (c.Ordinal + 1), c.DataType).Caption = c.Caption;
        // One bulk load instead of per-row notifications.
        t.BeginLoadData();
        var values = new object?[first.Columns.Count + 1];
        foreach (var p in parts)
            foreach (DataRow row in p.Table.Rows)
            {
                values[0] = p.Database;
                // Copies the row's values after the database name, shifting them one slot to the
                // right.
                Array.Copy(row.ItemArray, 0, values, 1, first.Columns.Count);
                t.LoadDataRow(values, true);
            }
        t.EndLoadData();
        return t;
    }

    // ------------------------------------------------------------------
    // small helpers
    // ------------------------------------------------------------------
    private void SetStatus(string text, bool error = false)
    {
        // The colour is a dynamic reference, so error and normal status both follow theme changes.
        _status.Text = text;
        _status.SetResourceReference(TextBlock.ForegroundProperty, error ? "DangerBrush" : "StatusTextBrush");
    }

    /// <summary>
    /// Polish plural selection. 1 gives one; endings 2–4, except 12–14, give few; everything else
    /// gives many. For example, 3 gives few, 13 many, 22 few and 5 many.
    /// </summary>
    private static string Plural(int n, string one, string few, string many) =>
        n == 1 ? one : (n % 10 is >= 2 and <= 4 && n % 100 is not (>= 12 and <= 14) ? few : many);

    private static TextBlock SectionTitle(string text) => new() { Text = text,
        Margin = new Thickness(0, 0, 0, 6), TextTrimming = TextTrimming.CharacterEllipsis,
        Style = Application.Current.TryFindResource("SectionTitle") as Style };

    private static FrameworkElement Placeholder(string text)
    {
        var t = new TextBlock { Text = text, Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        return t;
    }

    /// <summary>
    /// Builds a ToolButton-styled button that runs the given action on click.
    /// </summary>
    private static Button SmallButton(string text, string tip, Action click)
    {
        var b = new Button { Content = text, ToolTip = tip, Style = Application.Current.TryFindResource("ToolButton") as Style,
            Margin = new Thickness(0, 0, 6, 0) };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Button content: an icon glyph in IconFont followed by a caption.
    /// </summary>
    private static StackPanel IconText(string glyph, string text)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        p.Children.Add(new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        p.Children.Add(new TextBlock { Text = text, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        return p;
    }

    /// <summary>
    /// Queues the editor re-theme on this window's dispatcher rather than running it inside the
    /// Changed callback.
    /// </summary>
    private void ApplyTheme() => Dispatcher.BeginInvoke(() => QueryLibraryWindow.ApplyEditorTheme(_editor));

    /// <summary>One database row: its selection and the state of the last run.</summary>
    private sealed class DbRun : INotifyPropertyChanged
    {
        public DbRun(string name) => Name = name;
        public string Name { get; }
        private string _status = "";
        /// <summary>
        /// Raises both names because the status column binds to StatusText, which mirrors _status.
        /// </summary>
        public string Status { get => _status; set { _status = value; On(nameof(Status)); On(nameof(StatusText)); } }
        public string StatusText => _status;
        private bool _selected;
        /// <summary>
        /// Returns early when the value is unchanged, so repeated assignments do not fire change
        /// events that would recount the selection.
        /// </summary>
        public bool Selected { get => _selected; set { if (_selected == value) return; _selected = value; On(nameof(Selected)); } }
        /// <summary>Set when the last run ended with an error, so the status cell can be coloured.</summary>
        private bool _failed;
        public bool Failed { get => _failed; set { _failed = value; On(nameof(Failed)); } }
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Notifications are posted to the application dispatcher with BeginInvoke, so setters may
        /// run on worker threads; bindings see each change only after the UI thread processes the
        /// queued call.
        /// </summary>
        private void On(string p) => Application.Current?.Dispatcher.BeginInvoke(() => PropertyChanged?.Invoke(this, new(p)));

        /// <summary>Clears the per-database run outcome before a new run.</summary>
        public void Reset()
        {
            // Both setters notify, so the status cell and its error colour clear in the grid
            // before the new run starts.
            Failed = false;
            Status = "";
        }
    }
}
