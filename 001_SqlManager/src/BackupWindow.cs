/*
 * Lists the row copies that BackupStore saved before changes, filters them with a delayed search,
 * previews the selected copy and builds restore scripts. Reload pulls the full list into _all, and
 * ApplyFilter narrows it into the grid and restores the selection. Every selection change runs
 * ShowDetail, which loads the copy's rows on a worker task and shows them only if no newer preview
 * has started since. RestoreAsync loads the rows again and reads table metadata when the supplied
 * connection-string function gives a connection. It then passes the script built by BackupRestore
 * to the openScript callback without running it. Store and theme changes arrive through static
 * events that the constructor attaches and that are detached when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;

namespace SqlManager;

/// <summary>
/// Okno „Kopie wierszy przed zmianą”: lista wszystkich kopii z filtrem oraz podgląd wybranej kopii
/// (nagłówek, SQL instrukcji, zapisane wiersze w siatce wyników). Z poziomu okna można usunąć kopię,
/// otworzyć folder z kopiami na dysku albo przywrócić wiersze – wygenerować skrypt (INSERT / UPDATE po
/// kluczu) i otworzyć go w nowej, niezapisanej zakładce. NIE wykonuje niczego automatycznie.
/// </summary>
public sealed partial class BackupWindow : Window
{
    /// <summary>
    /// Shared by every glyph text block; the comma-separated list gives WPF a second family to fall
    /// back on when the first is not installed.
    /// </summary>
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Takes (server, database) and returns a connection string; RestoreAsync treats both a null
    /// result and a thrown exception as having no connection and then offers a limited script.
    /// </summary>
    private readonly Func<string, string, string> _connectionStringFor;
    /// <summary>
    /// Receives (tab title, script text) for each generated restore script; this window never
    /// executes the script itself.
    /// </summary>
    private readonly Action<string, string> _openScript;
    private readonly TextBox _search;
    private readonly TextBlock _count, _usage, _detailTitle;
    private readonly DataGrid _grid;
    private readonly TextEditor _sql;
    private readonly Border _partialBar;
    private readonly ContentControl _rowsHost;
    private readonly Button _restore;
    private readonly DispatcherTimer _debounce;
    /// <summary>
    /// Unfiltered list from the last Reload; ApplyFilter, the item count and the empty-store
    /// message all read from it.
    /// </summary>
    private List<RowBackup> _all = new();
    /// <summary>
    /// Generation counter for row previews. ShowDetail increments it and captures the value, and
    /// the load continuation drops its result if the counter has moved on. Closing the window bumps
    /// it too, so a load still pending at close does nothing.
    /// </summary>
    private int _previewVersion;
    /// <summary>
    /// True while RestoreAsync runs; it blocks a second restore and keeps the restore button
    /// disabled even when ShowDetail refreshes the button on a selection change.
    /// </summary>
    private bool _busy;

    public BackupWindow(DependencyObject owner, Func<string, string, string> connectionStringFor, Action<string, string> openScript)
    {
        SqlensHost.SetOwner(this, owner);
        _connectionStringFor = connectionStringFor;
        _openScript = openScript;
        Title = "Kopie wierszy przed zmianą";
        Icon = SqlensHost.IconFor(owner);
        Width = 1200; Height = 760; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        // Resource references rather than fixed brushes, so the colours follow theme resource
        // swaps without rebuilding the window.
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        // ---- wyszukiwarka ----
        _search = new TextBox { Width = 340, Padding = new Thickness(28, 5, 8, 5), VerticalAlignment = VerticalAlignment.Center };
        var ph = new TextBlock { Text = "Szukaj: tabela, baza, połączenie, treść…", Margin = new Thickness(29, 0, 0, 0), Style = (Style)Application.Current.FindResource("Placeholder") };
        // The placeholder hides once any text is present. Each keystroke restarts the timer, so
        // filtering runs only 250 ms after the last change. _debounce is assigned near the end of
        // the constructor, so no text may be set on _search before that point.
        _search.TextChanged += (_, _) => { ph.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; _debounce.Stop(); _debounce.Start(); };
        var searchIcon = new TextBlock { Text = "\uE721", FontFamily = IconFont, FontSize = 12, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 0, 0) };
        searchIcon.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        var searchBox = new Grid();
        searchBox.Children.Add(_search);
        searchBox.Children.Add(searchIcon);
        // Children stack in the order added, so the icon and placeholder draw over the text box;
        // the icon is not hit-testable, so clicks on it still reach the box.
        searchBox.Children.Add(ph);
        _count = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        _count.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        _usage = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right, TextWrapping = TextWrapping.Wrap };
        _usage.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        // The row limit is formatted with N0, so it shows thousands separators and no decimals.
        _usage.ToolTip = $"Przed wykonaniem instrukcji UPDATE, DELETE lub TRUNCATE program zapisuje wiersze, które zostaną zmienione (stan sprzed zmiany).{Environment.NewLine}Jedna kopia obejmuje najwyżej {BackupStore.MaxRowsPerBackup:N0} wierszy – większa jest oznaczana jako niepełna.{Environment.NewLine}Starsze kopie są usuwane automatycznie przy uruchomieniu programu.";
        var searchBar = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var searchLeft = new StackPanel { Orientation = Orientation.Horizontal };
        searchLeft.Children.Add(searchBox);
        searchLeft.Children.Add(_count);
        DockPanel.SetDock(searchLeft, Dock.Left);
        searchBar.Children.Add(searchLeft);
        _usage.Margin = new Thickness(14, 0, 0, 0);
        // _usage is the last child of a DockPanel with the default LastChildFill, so it takes all
        // width to the right of the search box and wraps there.
        searchBar.Children.Add(_usage);

        // ---- lista kopii ----
        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            SelectionMode = DataGridSelectionMode.Extended,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            BorderThickness = new Thickness(0),
            EnableRowVirtualization = true
        };
        _grid.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        _grid.SetResourceReference(DataGrid.RowBackgroundProperty, "SurfaceBrush");
        _grid.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "GridAltRowBrush");
        _grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "GridLineBrush");
        // Extended row selection lets Delete remove several copies at once, while the preview and
        // restore use only SelectedItem.
        _grid.Columns.Add(TextCol("Czas", nameof(RowBackup.TimeText), 140, sortPath: null));
        _grid.Columns.Add(TextCol("Połączenie", nameof(RowBackup.ProfileText), 130));
        _grid.Columns.Add(TextCol("Baza", nameof(RowBackup.Database), 120));
        _grid.Columns.Add(TextCol("Tabela", nameof(RowBackup.Table), 190));
        _grid.Columns.Add(TextCol("Instrukcja", nameof(RowBackup.Statement), 82));
        var colRows = TextCol("Wiersze", nameof(RowBackup.Rows), 70);
        colRows.ElementStyle = RightAligned();
        _grid.Columns.Add(colRows);
        _grid.Columns.Add(CompleteCol());
        // Shows SizeText but sorts on the raw Bytes value, so sizes order numerically instead of
        // as text.
        var colSize = TextCol("Rozmiar", nameof(RowBackup.SizeText), 75, sortPath: nameof(RowBackup.Bytes));
        colSize.ElementStyle = RightAligned();
        _grid.Columns.Add(colSize);
        var colSql = TextCol("Zapytanie", nameof(RowBackup.SqlPreview), 0);
        // A star width makes the query column take the leftover width; TextCol sets no width when
        // given 0.
        colSql.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        colSql.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        _grid.Columns.Add(colSql);
        _grid.SelectionChanged += (_, _) => ShowDetail();
        _grid.MouseDoubleClick += (_, e) =>
        {
            // Only double-clicks that land inside a DataGridRow start a restore, so clicks on
            // headers or empty space are ignored. The task is not awaited because RestoreAsync
            // reports its own errors.
            if (e.OriginalSource is DependencyObject d && FindParent<DataGridRow>(d) is not null) _ = RestoreAsync();
        };
        _grid.PreviewKeyDown += (_, e) =>
        {
            // Preview phase plus Handled stops the DataGrid's own Enter handling, which would
            // otherwise move the selection to the next row.
            if (e.Key == Key.Enter) { _ = RestoreAsync(); e.Handled = true; }
            else if (e.Key == Key.Delete) { DeleteSelected(); e.Handled = true; }
        };

        // ---- podgląd kopii ----
        _detailTitle = new TextBlock { FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(2, 0, 0, 6) };
        // Shown through _partialBar only for a copy whose Complete flag is false.
        var partial = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = $"Kopia niepełna – instrukcja zmieniła więcej niż {BackupStore.MaxRowsPerBackup:N0} wierszy; zapisano tylko pierwsze z nich." };
        partial.SetResourceReference(TextBlock.ForegroundProperty, "WarnFgBrush");
        _partialBar = new Border { Padding = new Thickness(10, 5, 10, 5), CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 0, 6), Visibility = Visibility.Collapsed, Child = partial };
        _partialBar.SetResourceReference(Border.BackgroundProperty, "WarnBgBrush");
        var monoObj = new FontFamily("Cascadia Mono, Consolas");
        _sql = new TextEditor
        {
            IsReadOnly = true, ShowLineNumbers = true, FontFamily = monoObj, FontSize = 13,
            SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("TSQL"),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(4, 6, 4, 4)
        };
        // Colours are applied now and again on each theme change; the handler is removed in
        // Closed.
        ApplyEditorColors();
        ThemeManager.Changed += ApplyEditorColors;
        var sqlCard = Card(_sql);
        _rowsHost = new ContentControl();
        var rowsCard = Card(_rowsHost);
        var sideBySide = new Grid();
        // SQL and rows share the width 2:3 with an 8-pixel splitter column between them; the
        // minimum widths keep either side from being dragged away.
        sideBySide.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 160 });
        sideBySide.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        sideBySide.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star), MinWidth = 200 });
        sideBySide.Children.Add(sqlCard);
        var sideSplitter = new GridSplitter { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetColumn(sideSplitter, 1);
        sideBySide.Children.Add(sideSplitter);
        Grid.SetColumn(rowsCard, 2);
        sideBySide.Children.Add(rowsCard);
        // szczegóły zawsze widoczne (bez rozwijania): nagłówek + SQL obok wierszy; SQL jest sam przewijalny
        var detail = new DockPanel();
        DockPanel.SetDock(_detailTitle, Dock.Top);
        DockPanel.SetDock(_partialBar, Dock.Top);
        detail.Children.Add(_detailTitle);
        detail.Children.Add(_partialBar);
        // The title and warning bar are docked to the top, so sideBySide, added last, fills the
        // remaining height.
        detail.Children.Add(sideBySide);

        var split = new Grid();
        // Copy list and details split the height 2:3 around a 10-pixel splitter row.
        split.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star), MinHeight = 120 });
        split.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
        split.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star), MinHeight = 140 });
        split.Children.Add(Card(_grid));
        var rowSplitter = new GridSplitter { HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetRow(rowSplitter, 1);
        split.Children.Add(rowSplitter);
        Grid.SetRow(detail, 2);
        split.Children.Add(detail);

        // ---- przyciski ----
        var delBtn = ToolButton("\uE74D", "Usuń", "Usuń zaznaczone kopie (Delete)", DeleteSelected, danger: true);
        // The tooltip shows the folder path itself.
        var folderBtn = ToolButton("\uE838", "Otwórz folder kopii", BackupStore.Folder, OpenFolder);
        // LastChildFill is off, so the last button keeps its natural width. Close is docked right
        // first and ends at the far right, with the restore button placed to its left.
        var buttons = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
        DockPanel.SetDock(delBtn, Dock.Left);
        DockPanel.SetDock(folderBtn, Dock.Left);
        buttons.Children.Add(delBtn);
        buttons.Children.Add(folderBtn);
        // IsCancel makes Escape click this button and close the window.
        var close = new Button { Content = "Zamknij", MinWidth = 90, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        close.Click += (_, _) => Close();
        _restore = new Button
        {
            Content = "Skrypt przywracania", MinWidth = 150,
            Style = (Style)Application.Current.FindResource("PrimaryButton"),
            ToolTip = "Generuje skrypt przywracający wiersze z kopii i otwiera go w nowej zakładce (bez wykonywania)." + Environment.NewLine +
                      "UPDATE → UPDATE po kluczu tabeli; DELETE / TRUNCATE → INSERT. Skrypt działa w transakcji, COMMIT jest zakomentowany." + Environment.NewLine +
                      "2× klik lub Enter"
        };
        _restore.Click += (_, _) => _ = RestoreAsync();
        foreach (var b in new Button[] { close, _restore })
        {
            DockPanel.SetDock(b, Dock.Right);
            buttons.Children.Add(b);
        }

        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(searchBar, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(searchBar);
        root.Children.Add(buttons);
        // The list area is added after the top and bottom bars, so it fills the space between
        // them.
        root.Children.Add(split);
        Content = root;

        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _debounce.Tick += (_, _) => { _debounce.Stop(); ApplyFilter(); };
        BackupStore.Changed += OnStoreChanged;
        // Static events keep this window reachable until they are detached, so closing removes
        // both handlers and bumps the preview counter.
        Closed += (_, _) => { BackupStore.Changed -= OnStoreChanged; ThemeManager.Changed -= ApplyEditorColors; _previewVersion++; };
        // The first Reload waits for Loaded, once the window and its controls exist.
        Loaded += (_, _) => { Reload(); _search.Focus(); };
    }

    /// <summary>
    /// With several rows selected, SelectedItem is the first of them; this is the only copy that
    /// preview and restore use.
    /// </summary>
    private RowBackup? Selected => _grid.SelectedItem as RowBackup;

    /// <summary>
    /// BeginInvoke queues Reload on this window's dispatcher, so it runs on the UI thread whichever
    /// thread raised Changed.
    /// </summary>
    private void OnStoreChanged() => Dispatcher.BeginInvoke(Reload);

    // ---------------------------------------------------------- wygląd

    private void ApplyEditorColors()
    {
        _sql.Background = ThemeManager.Brush("EditorBackgroundBrush");
        _sql.Foreground = ThemeManager.Brush("TextBrush");
        _sql.LineNumbersForeground = ThemeManager.Brush("EditorLineNumbersBrush");
        _sql.TextArea.SelectionBrush = ThemeManager.Brush("EditorSelectionBrush");
        // A null selection foreground leaves syntax colours visible inside selected text.
        _sql.TextArea.SelectionForeground = null;
    }

    // ---------------------------------------------------------- dane

    private void Reload()
    {
        // The selection is remembered by Id, not by reference, so it survives even when the
        // reloaded list holds different instances.
        var keep = Selected?.Id;
        _all = BackupStore.List();
        // Summed over every copy, not just the filtered ones.
        long total = _all.Sum(b => b.Bytes);
        // DefaultMaxAge is printed as a whole number of days; for example, a 14-day span shows
        // "14".
        _usage.Text = $"Zajęte: {BackupStore.FormatSize(total)}  ·  kopie są przechowywane {BackupStore.DefaultMaxAge.TotalDays:0} dni, " +
                      $"łącznie do {BackupStore.FormatSize(1073741824L)} (najstarsze są usuwane)";
        ApplyFilter(keepId: keep);
    }

    /// <summary>
    /// Used by the debounce tick; it keeps whatever copy is selected now.
    /// </summary>
    private void ApplyFilter() => ApplyFilter(Selected?.Id);

    private void ApplyFilter(string? keepId)
    {
        // Trimmed, so a search of only spaces shows every copy.
        var text = _search.Text.Trim();
        // Current-culture, case-insensitive substring match; a null field counts as empty and so
        // never matches non-empty text.
        bool Match(string? s) => (s ?? "").Contains(text, StringComparison.CurrentCultureIgnoreCase);
        var visible = _all.Where(b => text.Length == 0 || Match(b.Table) || Match(b.Database)
            || Match(b.Profile) || Match(b.Server) || Match(b.Statement) || Match(b.Sql)).ToList();
        _grid.ItemsSource = visible;
        // For example, 3 matches out of 12 copies gives "3 z 12 kopii".
        _count.Text = visible.Count == _all.Count ? $"{_all.Count} kopii" : $"{visible.Count} z {_all.Count} kopii";
        // Falls back to the first visible copy; the selection is null only when nothing matches.
        _grid.SelectedItem = visible.FirstOrDefault(b => b.Id == keepId) ?? visible.FirstOrDefault();
        if (_grid.SelectedItem is not null) _grid.ScrollIntoView(_grid.SelectedItem);
        // Called explicitly because swapping ItemsSource may leave the selection unchanged and
        // raise no SelectionChanged. If the event did fire, this newer call bumps the counter, so
        // the earlier load is discarded.
        ShowDetail();
    }

    // ---------------------------------------------------------- szczegóły kopii

    private void ShowDetail()
    {
        var b = Selected;
        // Captured before the load starts so its continuation can tell whether it is still
        // current.
        var version = ++_previewVersion;
        _restore.IsEnabled = b is not null && !_busy;
        if (b is null)
        {
            // Tells an empty store ("Brak kopii") apart from a filter or selection that left
            // nothing chosen.
            _detailTitle.Text = _all.Count == 0 ? "Brak kopii" : "Nie wybrano kopii";
            _partialBar.Visibility = Visibility.Collapsed;
            _sql.Text = "";
            _rowsHost.Content = Message(_all.Count == 0
                ? "Kopie powstają automatycznie przed wykonaniem instrukcji UPDATE, DELETE i TRUNCATE."
                : "Wybierz kopię z listy.");
            return;
        }
        // Builds a title of the form statement, database.table, row count, time; the editor line
        // is added only when Line is positive, followed by the connection text.
        _detailTitle.Text = $"{b.Statement}  {b.Database}.{b.Table}  ·  {b.Rows:N0} wierszy  ·  {b.TimeText}" +
                            (b.Line > 0 ? $"  ·  wiersz {b.Line} w edytorze" : "") + $"  ·  {b.ProfileText}";
        _partialBar.Visibility = b.Complete ? Visibility.Collapsed : Visibility.Visible;
        _sql.Text = b.Sql;
        _sql.ScrollToHome();
        _rowsHost.Content = Message("Wczytywanie wierszy…");
        // Rows load on the thread pool. The continuation runs on the synchronization context
        // captured here, the UI dispatcher, because ShowDetail is called from UI events.
        _ = Task.Run(() => BackupStore.LoadRows(b)).ContinueWith(t =>
        {
            if (version != _previewVersion) return;
            if (t.IsFaulted)
            {
                // GetBaseException unwraps the AggregateException of the faulted task to show the
                // real message.
                _rowsHost.Content = Message($"Nie udało się wczytać wierszy kopii: {t.Exception!.GetBaseException().Message}", error: true);
                return;
            }
            try
            {
                var table = t.Result;
                // Renaming takes two passes. Every column first gets a unique "__tmpN" name, then
                // becomes "cN". In a single pass, renaming column 0 to "c1" while column 1 is
                // still named "c1" would throw a duplicate-name exception. The caption keeps the
                // earlier caption or column name.
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    var c = table.Columns[i];
                    var caption = string.IsNullOrEmpty(c.Caption) ? c.ColumnName : c.Caption;
                    c.ColumnName = "__tmp" + i;
                    c.Caption = caption;
                }
                for (int i = 0; i < table.Columns.Count; i++)
                    table.Columns[i].ColumnName = "c" + i;
                table.TableName = b.Table;
                _rowsHost.Content = new ResultView(table, null, null);
            }
            catch (Exception ex)
            {
                _rowsHost.Content = Message($"Nie udało się pokazać wierszy: {ex.Message}", error: true);
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private static UIElement Message(string text, bool error = false)
    {
        var block = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center
        };
        // Errors use DangerBrush and other messages use MutedBrush, both as theme resource
        // references.
        block.SetResourceReference(TextBlock.ForegroundProperty, error ? "DangerBrush" : "MutedBrush");
        return block;
    }

    // ---------------------------------------------------------- przywracanie (skrypt, nie wykonanie)

    private async Task RestoreAsync()
    {
        // The selection is read once, so changing the selection during the awaits does not change
        // which copy is restored.
        var b = Selected;
        if (b is null || _busy) return;
        string? cs = null;
        // Any exception from the lookup is swallowed and treated like a null connection string.
        try { cs = _connectionStringFor(b.Server, b.Database); } catch { }
        if (cs is null)
        {
            if (!AskLimited($"Program nie jest teraz połączony z serwerem „{b.Server}”.\n\n" +
                "Bez połączenia nie da się odczytać klucza tabeli, kolumny IDENTITY, kolumn wyliczanych i rowversion " +
                "– skrypt będzie ograniczony (dla UPDATE tylko załadowanie kopii do tabeli tymczasowej i szablon do uzupełnienia).\n\n" +
                "Najlepiej połącz się z tym serwerem i wygeneruj skrypt ponownie.\n\nWygenerować skrypt ograniczony teraz?"))
                return;
        }
        // Set before the first await. The finally below clears it even when the metadata prompt is
        // declined and the method returns early.
        SetBusy(true);
        try
        {
            try
            {
                // Rows are loaded again here rather than taken from the preview, so restore does
                // not depend on the preview having finished.
                DataTable rows = await Task.Run(() => BackupStore.LoadRows(b));
                RestoreTableInfo? info = null;
                if (cs is not null)
                {
                    // If reading metadata fails, the user is asked; answering Yes leaves info null
                    // and continues with the limited script.
                    try { info = await BackupRestore.ReadTableInfoAsync(cs, b, CancellationToken.None); }
                    catch (Exception ex)
                    {
                        if (!AskLimited($"Nie udało się odczytać metadanych tabeli {b.Table} w bazie {b.Database}:\n{ex.Message}\n\n" +
                            "Wygenerować skrypt ograniczony (bez metadanych)?")) return;
                    }
                }
                // Generation runs off the UI thread; info is null when there was no connection or
                // the metadata could not be read.
                string script = await Task.Run(() => BackupRestore.Generate(b, rows, info));
                // The tab title is the table name plus the copy time, formatted as year-month-day
                // hour:minute.
                _openScript($"Przywracanie {b.Table} ({b.Time:yyyy-MM-dd HH:mm})", script);
            }
            catch (Exception ex) { MessageBox.Show(this, $"Nie udało się wygenerować skryptu przywracania:\n{ex.Message}", "Kopie wierszy", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// No is the default result, so pressing Enter or closing the box declines the limited script.
    /// </summary>
    private bool AskLimited(string message) =>
        MessageBox.Show(this, message, "Skrypt przywracania", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // Uses the same rule as ShowDetail, so the button is enabled again only if a copy is still
        // selected.
        _restore.IsEnabled = !busy && Selected is not null;
        Cursor = busy ? Cursors.Wait : null;
    }

    // ---------------------------------------------------------- usuwanie / folder

    private void DeleteSelected()
    {
        // Takes every selected copy, unlike restore and preview, which use only Selected.
        var items = _grid.SelectedItems.OfType<RowBackup>().ToList();
        if (items.Count == 0) return;
        // One copy is named by statement, table and time; several are summarised by their count.
        string question = items.Count == 1
            ? $"Usunąć kopię {items[0].Statement} {items[0].Table} z {items[0].TimeText}?\n\nPo usunięciu nie będzie można przywrócić tych wierszy."
            : $"Usunąć zaznaczone kopie ({items.Count})?\n\nPo usunięciu nie będzie można przywrócić tych wierszy.";
        if (MessageBox.Show(this, question, "Kopie wierszy", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // Copies are deleted one by one; if one throws, the loop stops, earlier copies stay
        // deleted, later ones are not attempted, and the error is shown.
        try { foreach (var b in items) BackupStore.Delete(b); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void OpenFolder()
    {
        try
        {
            // Creates the folder if it is missing, so Explorer opens it instead of failing on a
            // path that does not exist.
            Directory.CreateDirectory(BackupStore.Folder);
            // The path is quoted so that spaces in it are not split into separate arguments.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{BackupStore.Folder}\"") { UseShellExecute = true });
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    // ---------------------------------------------------------- pomocnicze

    private static DataGridTextColumn TextCol(string header, string path, double width, string? sortPath = null)
    {
        // Without sortPath, the column sorts on the same property it displays.
        var col = new DataGridTextColumn { Header = header, Binding = new Binding(path), SortMemberPath = sortPath ?? path };
        // Zero or negative means no width is set here; the caller sets the width itself, for
        // example to a star width.
        if (width > 0) col.Width = width;
        return col;
    }

    private static Style RightAligned()
    {
        // A new Style is built on every call, so each column gets its own instance.
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4, 0, 6, 0)));
        return style;
    }

    private static DataGridTemplateColumn CompleteCol()
    {
        // kopia niepełna (zapisano tylko część wierszy) – wyróżnienie barwne w siatce
        var text = new FrameworkElementFactory(typeof(TextBlock));
        // The cell shows CompleteText, while the column sorts on the boolean Complete.
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(RowBackup.CompleteText)));
        text.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var style = new Style(typeof(TextBlock));
        // SuccessBrush by default; when Complete is false, the trigger switches to the warning
        // brush and semi-bold weight. The dynamic resource lookups follow theme changes.
        style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("SuccessBrush")));
        var partial = new DataTrigger { Binding = new Binding(nameof(RowBackup.Complete)), Value = false };
        partial.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("WarnFgBrush")));
        partial.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        style.Triggers.Add(partial);
        text.SetValue(FrameworkElement.StyleProperty, style);
        return new DataGridTemplateColumn
        {
            Header = "Kompletna", Width = 110, SortMemberPath = nameof(RowBackup.Complete),
            CellTemplate = new DataTemplate { VisualTree = text }
        };
    }

    private static Border Card(UIElement child)
    {
        // The rounded, bordered frame is used for the list, the SQL editor and the rows area.
        var border = new Border { Child = child, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(2) };
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        return border;
    }

    private static Button ToolButton(string glyph, string text, string tooltip, Action click, bool danger = false)
    {
        var icon = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        // danger colours only the icon, not the button text.
        if (danger) icon.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(icon);
        panel.Children.Add(new TextBlock { Text = text, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        var btn = new Button { Content = panel, ToolTip = tooltip };
        btn.Style = (Style)Application.Current.FindResource("ToolButton");
        // The Click handler wraps the Action, so callers pass plain methods such as
        // DeleteSelected.
        btn.Click += (_, _) => click();
        return btn;
    }
}
