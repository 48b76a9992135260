/*
 * Builds a window that lists saved history entries, filters them in memory and shows the SQL of
 * the selected entry in a read-only AvalonEdit preview. When `audit` is true, entries come from
 * `AuditLog`; otherwise they come from `QueryHistory`. The window subscribes to that store's
 * `Changed` event until it closes. On `Loaded` and on each `Changed`, `Reload` replaces `_all`,
 * then `ApplyFilter` builds a new list for the grid, restores the previous selection if it can and
 * refreshes the preview. Search typing is debounced through `_debounce`, while the two checkboxes
 * filter at once. Open and insert hand the selected entry to caller-supplied callbacks. Delete and
 * clear call `QueryHistory` and do not reload the list themselves.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;

namespace SqlManager;

/// <summary>
/// Okno historii zapytań: lista (filtr, sortowanie, wielokrotny wybór, usuwanie klawiszem Delete),
/// podgląd SQL-a zaznaczonego wpisu i akcje: „otwórz w nowej zakładce" (2x klik / Enter),
/// wstaw do edytora, kopiuj, usuń zaznaczone i wyczyść całość.
/// </summary>
public sealed partial class HistoryWindow : Window
{
    /// <summary>Etykieta aktualnego połączenia do filtra „tylko bieżące połączenie".</summary>
    private readonly Func<string?> _currentProfile;
    /// <summary>
    /// Caller-supplied actions that receive the single `Selected` entry. Opening in a tab is
    /// reached by double-click, Enter or the primary button.
    /// </summary>
    private readonly Action<HistoryEntry> _openInTab;
    private readonly Action<HistoryEntry> _insert;

    /// <summary>True dla dziennika zmian na produkcji (tylko do odczytu). Przy false – klasyczna historia zapytań.</summary>
    private readonly bool _audit;

    /// <summary>
    /// Filter inputs that `ApplyFilter` reads afresh on every run; none of their values are cached.
    /// </summary>
    private readonly TextBox _search;
    private readonly CheckBox _onlyCurrent;
    private readonly CheckBox _onlyErrors;

    /// <summary>Sortowanie po klikniętym nagłówku kolumny (DataGrid obsługuje nagłówki natywnie).</summary>
    private readonly DataGrid _grid;
    private readonly TextEditor _preview;
    private readonly TextBlock _count;

    /// <summary>Debounce filtra wyszukiwania – 250 ms.</summary>
    private readonly System.Windows.Threading.DispatcherTimer _debounce;

    /// <summary>
    /// Zakres historii przekazywany przy wczytywaniu i czyszczeniu. Wpisy wczytywane przy otwarciu
    /// i po każdej zmianie; filtr działa w pamięci.
    /// </summary>
    private readonly object _scope;

    /// <summary>
    /// Unfiltered entries from the last `Reload`. The whole list is replaced there and never edited
    /// in place; the grid only ever gets a filtered copy.
    /// </summary>
    private List<HistoryEntry> _all = new();

    /// <summary>
    /// Builds the whole visual tree in code. `audit` changes the title, adds the Kind and User
    /// columns, replaces the delete and clear buttons with a file note, and selects which store's
    /// `Changed` event to follow.
    /// </summary>
    public HistoryWindow(DependencyObject owner, object scope,
                         Func<string?> currentProfile, Action<HistoryEntry> openInTab, Action<HistoryEntry> insert,
                         bool audit = false)
    {
        SqlensHost.SetOwner(this, owner);
        _scope = scope;
        _currentProfile = currentProfile;
        _openInTab = openInTab;
        _insert = insert;
        _audit = audit;

        Title = audit ? "Dziennik zmian na produkcji" : "Historia zapytań";
        Icon = SqlensHost.IconFor(owner);
        Width = 1150;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        // Resource references keep these brushes tied to the current theme resources rather than
        // fixed values.
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        // Pasek filtra
        _search = new TextBox { Width = 340, Padding = new Thickness(28, 5, 8, 5), VerticalAlignment = VerticalAlignment.Center };
        // The text box, search glyph and placeholder share one Grid cell, added in that order, so
        // the glyph and placeholder draw over the box. The box's 28-pixel left padding leaves room
        // for the glyph.
        var placeholder = new TextBlock
        {
            Text = "Szukaj w treści, bazie, połączeniu…",
            Margin = new Thickness(29, 0, 0, 0),
            Style = (Style)Application.Current.FindResource("Placeholder")
        };

        // The placeholder toggles at once, but filtering is debounced: Stop followed by Start
        // restarts the 250 ms interval. Typing six letters quickly therefore runs `ApplyFilter`
        // once, 250 ms after the last key. `_debounce` is assigned near the end of the
        // constructor, which works because no text is set before then.
        _search.TextChanged += (_, _) =>
        {
            placeholder.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            _debounce.Stop();
            _debounce.Start();
        };
        var searchGlyph = new TextBlock
        {
            Text = "\uE721",
            FontFamily = IconFont,
            FontSize = 12,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(9, 0, 0, 0)
        };
        searchGlyph.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        var searchBox = new Grid();
        searchBox.Children.Add(_search);
        searchBox.Children.Add(searchGlyph);
        searchBox.Children.Add(placeholder);
        _onlyCurrent = new CheckBox
        {
            Content = "Tylko bieżące połączenie",
            MinWidth = 0,
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        _onlyErrors = new CheckBox
        {
            Content = "Tylko z błędami",
            MinWidth = 0,
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Checkbox clicks filter immediately, without the debounce used for typing.
        _onlyCurrent.Click += (_, _) => ApplyFilter();
        _onlyErrors.Click += (_, _) => ApplyFilter();
        _count = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        _count.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        var filterBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        filterBar.Children.Add(searchBox);
        filterBar.Children.Add(_onlyCurrent);
        filterBar.Children.Add(_onlyErrors);
        filterBar.Children.Add(_count);

        // Lista z nagłówkami kolumn – klik w nagłówek sortuje.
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
            EnableRowVirtualization = true,
        };
        _grid.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        _grid.SetResourceReference(DataGrid.RowBackgroundProperty, "SurfaceBrush");
        _grid.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "GridAltRowBrush");
        _grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "GridLineBrush");
        // Column order here is Time, Profile, Database, Duration, Rows, Status; the audit branch
        // and the SQL column below extend it.
        _grid.Columns.Add(TextCol("Czas", nameof(HistoryEntry.TimeText), 140));
        _grid.Columns.Add(TextCol("Połączenie", nameof(HistoryEntry.Profile), 140));
        _grid.Columns.Add(TextCol("Baza", nameof(HistoryEntry.Database), 130));
        // The cell shows `DurationText` but sorts by `DurationMs`, so header sorting follows the
        // numeric duration rather than text order.
        _grid.Columns.Add(TextCol("Czas wyk.", nameof(HistoryEntry.DurationText), 80,
            sortPath: nameof(HistoryEntry.DurationMs)));
        _grid.Columns.Add(TextCol("Wiersze", nameof(HistoryEntry.Rows), 70));
        _grid.Columns.Add(StatusCol());
        // Dziennik zmian: dodatkowo rodzaj zapytania i użytkownik, który je uruchomił.
        if (audit)
        {
            // Inserting at index 1 puts Kind right after Time. User is appended after Status,
            // which keeps both ahead of the SQL column added below.
            _grid.Columns.Insert(1, TextCol("Rodzaj", nameof(HistoryEntry.Kind), 110));
            _grid.Columns.Add(TextCol("Użytkownik", nameof(HistoryEntry.User), 200));
        }

        // A width of 0 makes `TextCol` leave the width unset; the star width then lets this column
        // take all remaining space.
        var colSql = TextCol("Zapytanie", nameof(HistoryEntry.Preview), 0);
        colSql.Width = new DataGridLength(1.0, DataGridLengthUnitType.Star);
        colSql.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        _grid.Columns.Add(colSql);
        _grid.SelectionChanged += (_, _) => ShowPreview();
        // Opens only when the double-click started inside a `DataGridRow`, so double-clicking a
        // column header or empty grid area does nothing.
        _grid.MouseDoubleClick += (_, e) => { if (e.OriginalSource is DependencyObject src && FindParent<DataGridRow>(src) != null) Open(); };
        // Enter otwiera, Delete usuwa zaznaczone.
        _grid.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Open();
                e.Handled = true;
            }
            else if (e.Key == Key.Delete && !_audit)
            {
                DeleteSelected();
                e.Handled = true;
            }
        };
        var gridCard = Card(_grid);

        // Podgląd SQL-a (tylko do odczytu, ze składnią T-SQL)
        _preview = new TextEditor
        {
            IsReadOnly = true,
            ShowLineNumbers = true,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 13,
            SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("TSQL"),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(4, 6, 4, 4)
        };
        // These brushes are read once and assigned as values, unlike the `SetResourceReference`
        // calls elsewhere.
        _preview.Background = ThemeManager.Brush("EditorBackgroundBrush");
        _preview.Foreground = ThemeManager.Brush("TextBrush");
        _preview.LineNumbersForeground = ThemeManager.Brush("EditorLineNumbersBrush");
        _preview.TextArea.SelectionBrush = ThemeManager.Brush("EditorSelectionBrush");
        _preview.TextArea.SelectionForeground = null;
        var previewCard = Card(_preview);

        // Three rows: grid and preview split 3:2 with minimum heights of 120 and 80, and an
        // 8-pixel middle row holding the splitter that resizes them.
        var split = new Grid();
        split.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star), MinHeight = 120 });
        split.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
        split.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star), MinHeight = 80 });
        split.Children.Add(gridCard);
        var splitter = new GridSplitter
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent
        };
        Grid.SetRow(splitter, 1);
        split.Children.Add(splitter);
        Grid.SetRow(previewCard, 2);
        split.Children.Add(previewCard);

        // Przyciski akcji na zaznaczonym wpisie
        var bar = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
        // Both buttons are created in every mode but added to the bar only outside audit mode.
        var btnClear = ToolButton("\uE74D", "Wyczyść historię", ClearAll, danger: true);
        var btnDelete = ToolButton("\uE711", "Usuń zaznaczone (Delete)", DeleteSelected);
        DockPanel.SetDock(btnClear, Dock.Left);
        DockPanel.SetDock(btnDelete, Dock.Left);
        if (!audit)
        {
            bar.Children.Add(btnDelete);
            bar.Children.Add(btnClear);
        }
        else
        {
            // Dziennik produkcyjny: tylko do odczytu – zamiast usuwania informacja, skąd czytany jest plik.
            var auditInfo = new TextBlock
            {
                Text = "Dziennik tylko do odczytu – plik: " + AuditLog.FilePath,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 520
            };
            auditInfo.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
            DockPanel.SetDock(auditInfo, Dock.Left);
            bar.Children.Add(auditInfo);
        }
        // `IsCancel` lets Escape close the window.
        var btnClose = new Button { Content = "Zamknij", MinWidth = 90, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        btnClose.Click += (_, _) => Close();
        var btnCopy = new Button { Content = "Kopiuj", MinWidth = 90, Margin = new Thickness(8, 0, 0, 0) };
        // `Clipboard.SetText` can throw `ExternalException` when the clipboard cannot be opened;
        // the exception is swallowed, so the click then has no effect.
        btnCopy.Click += (_, _) => { if (Selected is { } e) try { Clipboard.SetText(e.Sql); } catch (System.Runtime.InteropServices.ExternalException) { } };
        var btnInsert = new Button { Content = "Wstaw do edytora", MinWidth = 120, Margin = new Thickness(8, 0, 0, 0) };
        btnInsert.Click += (_, _) => { if (Selected is { } e) _insert(e); };
        var btnOpen = new Button
        {
            Content = "Otwórz w nowej zakładce",
            MinWidth = 150,
            Style = (Style)Application.Current.FindResource("PrimaryButton"),
            ToolTip = "2× klik lub Enter"
        };
        btnOpen.Click += (_, _) => Open();
        // With `Dock.Right`, each child takes the rightmost free space, so Close ends up far right
        // and Copy, Insert and Open appear to its left. `LastChildFill` is false, so none of them
        // stretch.
        foreach (var b in new[] { btnClose, btnCopy, btnInsert, btnOpen })
        {
            DockPanel.SetDock(b, Dock.Right);
            bar.Children.Add(b);
        }

        // Top and bottom bars are added first, so the split area, as last child, fills the
        // remaining space.
        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(filterBar, Dock.Top);
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(filterBar);
        root.Children.Add(bar);
        root.Children.Add(split);
        Content = root;

        _debounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // The tick stops the timer before filtering, so each restart produces exactly one
        // `ApplyFilter` call.
        _debounce.Tick += (_, _) => { _debounce.Stop(); ApplyFilter(); };

        // Na żywo: każda zmiana w historii odświeża listę
        if (audit)
        {
            // The handler is removed on `Closed`, so the static event no longer holds the closed
            // window or triggers its `Reload`.
            AuditLog.Changed += OnHistoryChanged;
            Closed += (_, _) => AuditLog.Changed -= OnHistoryChanged;
        }
        else
        {
            QueryHistory.Changed += OnHistoryChanged;
            Closed += (_, _) => QueryHistory.Changed -= OnHistoryChanged;
        }
        // Loading waits for `Loaded`, then focus moves to the search box so typing filters
        // straight away.
        Loaded += (_, _) => { Reload(); _search.Focus(); };
    }

    /// <summary>
    /// With extended selection, `SelectedItem` is one of the selected rows. Preview, open, copy and
    /// insert act on that one row, while delete uses every selected row.
    /// </summary>
    private HistoryEntry? Selected => _grid.SelectedItem as HistoryEntry;

    /// <summary>
    /// `BeginInvoke` queues `Reload` on the window's dispatcher, so it runs on the UI thread after
    /// the code that raised `Changed` returns.
    /// </summary>
    private void OnHistoryChanged() => Dispatcher.BeginInvoke(Reload);

    private void Reload()
    {
        _all = _audit ? AuditLog.Load(_scope) : QueryHistory.Load(_scope);
        ApplyFilter();
    }

    /// <summary>
    /// All conditions must hold. With "only current" checked and the current profile "Prod", an
    /// entry with profile "Test" is dropped; if the current profile is null, only entries whose
    /// `Profile` is null pass. The search is trimmed, so whitespace alone matches everything.
    /// Otherwise it matches case-insensitively in `Sql`, `Database` or `Profile`, with a null
    /// `Database` or `Profile` treated as empty.
    /// </summary>
    private void ApplyFilter()
    {
        var text = _search.Text.Trim();
        var current = _currentProfile();
        // The selection is captured before `ItemsSource` is replaced, because the new source
        // resets the grid's selection.
        var previous = Selected;

        var filtered = _all.Where(e =>
            (_onlyCurrent.IsChecked != true || e.Profile == current) &&
            (_onlyErrors.IsChecked != true || e.Error) &&
            (text.Length == 0 ||
             e.Sql.Contains(text, StringComparison.CurrentCultureIgnoreCase) ||
             (e.Database ?? "").Contains(text, StringComparison.CurrentCultureIgnoreCase) ||
             (e.Profile ?? "").Contains(text, StringComparison.CurrentCultureIgnoreCase))).ToList();

        _grid.ItemsSource = filtered;
        // For example, 120 loaded and 15 matching gives "15 z 120 wpisów"; when all match, only
        // the total is shown.
        _count.Text = filtered.Count == _all.Count ? $"{_all.Count} wpisów" : $"{filtered.Count} z {_all.Count} wpisów";

        // Keeps the previous entry selected if the new list still contains it, by `List.Contains`.
        // Otherwise the first row is selected, or nothing when the list is empty.
        _grid.SelectedItem = previous != null && filtered.Contains(previous) ? previous : filtered.FirstOrDefault();
        // Called explicitly so the preview also follows this step, including clearing it when
        // nothing is selected.
        ShowPreview();
    }

    private void ShowPreview()
    {
        var e = Selected;
        // Without a selection the preview is emptied; each new text scrolls back to the top.
        _preview.Text = e?.Sql ?? "";
        _preview.ScrollToHome();
    }

    private void Open()
    {
        // Does nothing when no row is selected.
        if (Selected is { } e) _openInTab(e);
    }

    /// <summary>Usuwa tylko zaznaczone wpisy (po potwierdzeniu), reszta pozostaje.</summary>
    private void DeleteSelected()
    {
        // Collects every selected row and returns before asking anything when there are none. The
        // list is not reloaded here; it updates only through `OnHistoryChanged`.
        var selected = _grid.SelectedItems.OfType<HistoryEntry>().ToList();
        if (selected.Count == 0) return;
        if (MessageBox.Show(this,
                $"Usunąć z historii zaznaczone wpisy ({selected.Count})?",
                "Historia zapytań", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try { QueryHistory.Remove(selected); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void ClearAll()
    {
        // `MessageBoxResult.No` is the default, so pressing Enter on the dialog cancels.
        if (MessageBox.Show(this, "Usunąć całą historię zapytań? Tej operacji nie można cofnąć.",
                "Historia zapytań", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // Clears only the scope this window was opened with. Any exception is shown in a message
        // box instead of escaping the click handler.
        try { QueryHistory.Clear(_scope); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Sorting defaults to the bound property unless `sortPath` is given; a width of zero or less
    /// keeps the column's default width.
    /// </summary>
    private static DataGridTextColumn TextCol(string header, string path, double width, string? sortPath = null)
    {
        var col = new DataGridTextColumn { Header = header, Binding = new Binding(path), SortMemberPath = sortPath ?? path };
        if (width > 0) col.Width = width;
        return col;
    }

    /// <summary>Kolumna statusu z kolorem: OK / błąd, lub Przerwane przy anulowaniu.</summary>
    private static DataGridTemplateColumn StatusCol()
    {
        // The status cell is built with `FrameworkElementFactory` because the template is made in
        // code. Text is green by default; Error switches it to `DangerBrush` and semibold, and
        // Cancelled switches it to `WarnFgBrush`.
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(HistoryEntry.Status)));
        text.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("SuccessBrush")));
        var errTrigger = new DataTrigger { Binding = new Binding(nameof(HistoryEntry.Error)), Value = true };
        errTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("DangerBrush")));
        errTrigger.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        var cancelTrigger = new DataTrigger { Binding = new Binding(nameof(HistoryEntry.Cancelled)), Value = true };
        cancelTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("WarnFgBrush")));
        // Both triggers are added in order, and the later one wins on a shared property. An entry
        // that is both Error and Cancelled therefore gets the warning color but keeps the semibold
        // weight from the error trigger.
        style.Triggers.Add(errTrigger);
        style.Triggers.Add(cancelTrigger);
        text.SetValue(FrameworkElement.StyleProperty, style);
        // Sorts by the `Status` text, since a template column has no binding to sort by.
        return new DataGridTemplateColumn { Header = "Status", Width = 80, CellTemplate = new DataTemplate { VisualTree = text }, SortMemberPath = nameof(HistoryEntry.Status) };
    }

    /// <summary>Ramka (obramowanie+zaokrąglenie) wokół grida/edytora.</summary>
    private static Border Card(UIElement child)
    {
        // Background and border come from theme resources; the 2-pixel padding keeps the child
        // inside the 8-pixel rounded corners.
        var b = new Border
        {
            Child = child,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(2)
        };
        b.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        b.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        return b;
    }

    /// <summary>Mały przycisk paska akcji z glifem + opisem, w stylu „ToolButton".</summary>
    private static Button ToolButton(string glyph, string text, Action click, bool danger = false)
    {
        var icon = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        // `danger` colors only the glyph; the label keeps the normal text color.
        if (danger) icon.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        var body = new StackPanel { Orientation = Orientation.Horizontal };
        body.Children.Add(icon);
        body.Children.Add(new TextBlock { Text = text, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        var b = new Button
        {
            Content = body,
            Style = (Style)Application.Current.FindResource("ToolButton")
        };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Shared by all glyph `TextBlock`s in the window; the second family name is a fallback when
    /// the first is not installed.
    /// </summary>
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
}
