/*
 * Shows database documentation in one of three panels: a welcome panel, a table schema panel
 * filled from the XLS documentation, or an embedded WebBrowser showing an HTML page. All
 * navigation goes through Go, which records a Page in a back/forward history and calls Render.
 * Render switches the panels, looks the table up in XlDocumentation, falls back to the table's
 * HTML page when needed, raises PageChanged and refreshes the navigation buttons. The table index
 * loads asynchronously and is filtered and ranked as the user types, and _syncingList stops list
 * selection from triggering navigation while the code itself changes the list. A documentation
 * change resets the history and the index and then reloads them.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Win32;

namespace SqlManager;

/// <summary>
/// Przeglądarka dokumentacji cdn.xls:
///  - Tabele: schemat kolumn / indeksów / relacji, zakładkami (dane z XLS).
///  - HTML:   cała dokumentacja offline, osadzona WebBrowserem (IE 11).
/// Klik w nazwę tabeli w relacjach + strzałki ◀ ▶ dają historię (przeglądarkowe linki).
/// </summary>
public partial class DocView
{
    /// <summary>
    /// Back/forward stack. _historyPos is the index of the current page, and -1 means nothing has
    /// been shown yet.
    /// </summary>
    private readonly List<Page> _history = [];
    private int _historyPos = -1;
    /// <summary>
    /// An empty list means the index is not loaded. LoadIndexAsync fetches only while this is
    /// empty, so clearing it forces a reload.
    /// </summary>
    private List<XlTableEntry> _index = [];
    /// <summary>
    /// Set only while a table found in the XLS data is displayed. The SELECT button, the column
    /// filter and HighlightColumn read it.
    /// </summary>
    private XlTableDoc? _table;
    /// <summary>
    /// While true, IndexList_SelectionChanged ignores selection changes made by code, so refilling
    /// or syncing the list does not navigate.
    /// </summary>
    private bool _syncingList;
    private const int FEATURE_LOCAL_MACHINE_LOCKDOWN = 8;
    private const int SET_FEATURE_ON_PROCESS = 0x0002;

    /// <summary>
    /// Raised on every Render with the title of the page now shown.
    /// </summary>
    public event Action<string>? PageChanged;
    /// <summary>Żądanie wstawienia tekstu (kolumny/SELECT) do edytora SQL.</summary>
    public event Action<string>? InsertRequested;

    /// <summary>
    /// Runs once per process before the first instance, so the registry emulation value exists
    /// before any WebBrowser is created.
    /// </summary>
    static DocView() => ConfigureBrowserEngine();

    public DocView()
    {
        InitializeComponent();

        // Wyłączamy w tym procesie blokadę strefy komputera lokalnego (FEATURE_LOCALMACHINE_LOCKDOWN=8),
        // żeby skrypty lokalnych stron dokumentacji mogły działać — trzeba przed pierwszą stroną.
        try { CoInternetSetFeatureEnabled(FEATURE_LOCAL_MACHINE_LOCKDOWN, SET_FEATURE_ON_PROCESS, false); }
        catch { }

        // Silent mode is applied again after each navigation.
        Browser.Navigated += (_, _) => HideScriptErrors();

        // Loaded can fire more than once, and LoadIndexAsync returns early once the index is
        // filled.
        Loaded += async (_, _) => await LoadIndexAsync();

        // The handler is on a static event, so Detach must be called to release this view.
        XlDocumentation.Changed += OnDocumentationChanged;
        UpdateProductLabels();
        UpdateNav();
    }

    public void Detach() => XlDocumentation.Changed -= OnDocumentationChanged;

    /// <summary>
    /// The work is queued on the Dispatcher so it runs on the UI thread.
    /// </summary>
    private void OnDocumentationChanged()
    {
        _ = Dispatcher.InvokeAsync(async () =>
        {
            // The index is emptied first so that LoadIndexAsync below does not skip the reload.
            _index = [];
            // The history is cleared before ShowHome, so the home page becomes the only entry.
            _history.Clear();
            _historyPos = -1;
            IndexFilter.Text = "";
            UpdateProductLabels();
            ShowHome();
            await LoadIndexAsync();
        });
    }

    private void UpdateProductLabels()
    {
        IndexTitle.Text = $"TABELE {XlDocumentation.ProductName.ToUpperInvariant()}";
        // When BuiltInVersion is null, the title ends with the product name and no trailing space.
        WelcomeTitle.Text = $"Dokumentacja struktury bazy {XlDocumentation.ProductName}{(XlDocumentation.BuiltInVersion != null ? " " + XlDocumentation.BuiltInVersion : "")}";
    }

    // -------------------- Nawigacja / public API --------------------

    public void ShowHome() => Go(new Page("home", ""));
    public void ShowTable(string name) => Go(new Page("table", name));
    public void ShowHtml(string path) => Go(new Page("html", path));

    /// <summary>
    /// Page is a record, so an equal current page is only rendered again and adds no entry.
    /// Otherwise forward entries are cut off. Example: with history [A,B,C] at position 0, Go(D)
    /// gives [A,D] at position 1.
    /// </summary>
    private void Go(Page page)
    {
        if (_historyPos >= 0 && _history[_historyPos] == page) { Render(page); return; }
        if (_historyPos < _history.Count - 1) _history.RemoveRange(_historyPos + 1, _history.Count - _historyPos - 1);
        _history.Add(page);
        _historyPos = _history.Count - 1;
        Render(page);
    }

    private void Render(Page page)
    {
        WelcomePanel.Visibility = page.Kind == "home" ? Visibility.Visible : Visibility.Collapsed;
        TablePanel.Visibility = page.Kind == "table" ? Visibility.Visible : Visibility.Collapsed;
        Browser.Visibility = page.Kind == "html" ? Visibility.Visible : Visibility.Collapsed;
        // _table is cleared first so that it is set only when a table render succeeds.
        _table = null;

        switch (page.Kind)
        {
            case "table":
                _table = XlDocumentation.GetTableDoc(page.Target);
                // The table is not in the XLS data. Its HTML page is shown if one exists,
                // otherwise the welcome panel is shown, and _table stays null.
                if (_table is null)
                {
                    // brak w XLS → pokaż dokumentację HTML tabeli, jeśli istnieje
                    TablePanel.Visibility = Visibility.Collapsed;
                    var tablePage = XlDocumentation.PagePath(page.Target);
                    if (tablePage != null)
                    {
                        Browser.Visibility = Visibility.Visible;
                        Browser.Navigate(new Uri(tablePage));
                    }
                    else
                    {
                        WelcomePanel.Visibility = Visibility.Visible;
                    }
                    CrumbText.Text = $"Dokumentacja  ›  {page.Target}";
                    PageChanged?.Invoke(page.Target);
                    break;
                }
                RenderTable(_table);
                CrumbText.Text = $"Tabele  ›  {_table.Name}";
                PageChanged?.Invoke(_table.Name);
                // Keeps the index list selection in step with the displayed table, including after
                // Back and Forward.
                SelectInIndex(_table.Name);
                break;
            case "html":
                Browser.Navigate(new Uri(page.Target));
                var title = Path.GetFileNameWithoutExtension(page.Target);
                CrumbText.Text = $"Dokumentacja  ›  {title}";
                PageChanged?.Invoke(title);
                break;
            // Covers the "home" kind.
            default:
                CrumbText.Text = $"Dokumentacja {XlDocumentation.ProductName}";
                PageChanged?.Invoke($"Dokumentacja {XlDocumentation.ShortName}");
                break;
        }
        // Called after _table is set so the SELECT button visibility matches the page.
        UpdateNav();
    }

    private void RenderTable(XlTableDoc t)
    {
        TitleText.Text = t.Name;
        PrefixText.Text = t.Prefix;
        DescText.Text = t.Description;
        // The long description is shown only when it adds something beyond the short one.
        LongDescText.Text = t.LongDescription != t.Description ? t.LongDescription : "";
        LongDescText.Visibility = LongDescText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        var meta = new List<string> { $"Schemat CDN · {t.ColumnList.Count} kolumn · {t.Indexes.Count} indeksów · {t.Relations.Count} relacji" };
        if (t.Aliases.Length > 0) meta.Add("Aliasy: " + t.Aliases);
        MetaText.Text = string.Join("     ", meta);

        ColumnFilter.Text = "";
        ColumnsGrid.ItemsSource = t.ColumnList;
        IndexesGrid.ItemsSource = t.Indexes;
        // Relations are grouped by direction and then ordered by the other table's name.
        RelationsGrid.ItemsSource = t.Relations.OrderBy(r => r.Outgoing).ThenBy(r => r.Other).ToList();

        ColumnsTab.Header = $"Kolumny ({t.ColumnList.Count})";
        IndexesTab.Header = $"Indeksy ({t.Indexes.Count})";
        RelationsTab.Header = $"Relacje ({t.Relations.Count})";
        DetailTabs.SelectedIndex = 0;
        // Resets the scroll position to the first column for the newly shown table.
        if (ColumnsGrid.Items.Count > 0) ColumnsGrid.ScrollIntoView(ColumnsGrid.Items[0]);
    }

    private void UpdateNav()
    {
        BackButton.IsEnabled = _historyPos > 0;
        ForwardButton.IsEnabled = _historyPos < _history.Count - 1;
        var current = _historyPos >= 0 ? _history[_historyPos] : null;
        SelectButton.Visibility = _table != null ? Visibility.Visible : Visibility.Collapsed;
        // The HTML button appears for any "table" page with an HTML document, including fallback
        // pages.
        HtmlButton.Visibility = current?.Kind == "table" && XlDocumentation.PagePath(current.Target) != null
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Back and Forward call Render directly and move only the cursor, so the history itself
        // stays unchanged.
        if (_historyPos > 0) Render(_history[--_historyPos]);
    }

    private void ForwardButton_Click(object sender, RoutedEventArgs e)
    {
        if (_historyPos < _history.Count - 1) Render(_history[++_historyPos]);
    }

    private void HtmlButton_Click(object sender, RoutedEventArgs e)
    {
        if (_historyPos < 0) return;
        var path = XlDocumentation.PagePath(_history[_historyPos].Target);
        if (path != null) ShowHtml(path);
    }

    private void SelectButton_Click(object sender, RoutedEventArgs e)
    {
        if (_table is null) return;
        var nl = Environment.NewLine;
        // Example: columns A and B of table T with an empty Owner produce "SELECT TOP (100) A,"
        // then a line with B indented, then "FROM <DocSchema>.T;".
        var columns = string.Join("," + nl + "       ", _table.ColumnList.Select(c => c.SqlName));
        var owner = _table.Owner.Length > 0 ? _table.Owner : XlDocumentation.DocSchema;
        InsertRequested?.Invoke($"SELECT TOP (100) {columns}{nl}FROM {owner}.{_table.Name};{nl}");
    }

    // -------------------- Spis tabel --------------------

    private async Task LoadIndexAsync()
    {
        // The index loads only once, until OnDocumentationChanged empties it.
        if (_index.Count > 0) return;
        IndexCount.Text = "…";
        _index = await XlDocumentation.GetIndexAsync();
        IndexCount.Text = _index.Count.ToString();
        ApplyIndexFilter();
        // A table opened before the index finished loading is selected once the list exists.
        if (_table is not null) SelectInIndex(_table.Name);
    }

    private void IndexFilter_TextChanged(object sender, TextChangedEventArgs e) => ApplyIndexFilter();

    /// <summary>
    /// Example for filter "kon": names starting with "kon" or a prefix equal to it rank 0, other
    /// names containing it rank 1, and matches only in the description rank 2. Ties are ordered
    /// alphabetically, ignoring case.
    /// </summary>
    private void ApplyIndexFilter()
    {
        var filter = IndexFilter.Text.Trim();
        IEnumerable<XlTableEntry> items = _index;
        if (filter.Length > 0)
        {
            items = _index
                .Where(x => x.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || x.Prefix.Equals(filter, StringComparison.OrdinalIgnoreCase)
                    || x.Description.Contains(filter, StringComparison.OrdinalIgnoreCase))
                // od najlepszych dopasowań: zaczyna się od filtra lub prefiks → zawiera → opis
                .OrderBy(x => x.Name.StartsWith(filter, StringComparison.OrdinalIgnoreCase)
                    || x.Prefix.Equals(filter, StringComparison.OrdinalIgnoreCase) ? 0 : x.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ? 1 : 2)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase);
        }
        // Replacing ItemsSource can change the selection and raise SelectionChanged, which must
        // not navigate.
        _syncingList = true;
        IndexList.ItemsSource = items.ToList();
        _syncingList = false;
        // While filtering, the count shows visible over total, for example "12 / 340".
        IndexCount.Text = filter.Length > 0 ? $"{IndexList.Items.Count} / {_index.Count}" : _index.Count.ToString();
    }

    // Enter lub strzałka w dół w filtrze = zaznacz pierwszą tabelę z listy
    private void IndexFilter_KeyDown(object sender, KeyEventArgs e)
    {
        if ((e.Key is Key.Enter or Key.Down) && IndexList.Items.Count > 0)
        {
            // Setting SelectedIndex raises SelectionChanged, which opens the first table.
            IndexList.SelectedIndex = 0;
            // strzałka w dół przenosi fokus na pierwszą pozycję listy
            if (e.Key == Key.Down)
                (IndexList.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
            // Marked handled so Enter or Down does nothing else in the text box.
            e.Handled = true;
        }
    }

    private void IndexList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingList) return;
        if (IndexList.SelectedItem is not XlTableEntry entry) return;
        // Skips navigation when the selected entry is already the displayed table.
        if (_table?.Name == entry.Name) return;
        ShowTable(entry.Name);
    }

    /// <summary>
    /// Matches names ignoring case, and only among the items the current filter shows. With no
    /// match the selection is cleared.
    /// </summary>
    private void SelectInIndex(string name)
    {
        _syncingList = true;
        var item = IndexList.Items.OfType<XlTableEntry>()
            .FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        IndexList.SelectedItem = item;
        if (item != null) IndexList.ScrollIntoView(item);
        _syncingList = false;
    }

    // -------------------- Kolumny / relacje / HTML --------------------

    private void ColumnFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_table is null) return;
        var filter = ColumnFilter.Text.Trim();
        // An empty filter restores the table's full column list. Otherwise a column matches on its
        // SQL name, full text or group.
        ColumnsGrid.ItemsSource = filter.Length == 0
            ? _table.ColumnList
            : _table.ColumnList
                .Where(c => c.SqlName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || c.FullText.Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || c.Group.Contains(filter, StringComparison.OrdinalIgnoreCase))
                .ToList();
    }

    // dwuklik kolumny → wstaw jej nazwę do edytora SQL
    private void ColumnsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ColumnsGrid.SelectedItem is XlColumnDoc column)
            InsertRequested?.Invoke(column.SqlName);
    }

    /// <summary>Przełącza na zakładkę Kolumny tabeli i zaznacza podaną kolumnę.</summary>
    public void HighlightColumn(string column)
    {
        // Does nothing when no XLS table is shown or the column name is not in its Columns lookup.
        if (_table is null || !_table.Columns.TryGetValue(column, out var col)) return;
        DetailTabs.SelectedIndex = 0;
        ColumnsGrid.SelectedItem = col;
        ColumnsGrid.ScrollIntoView(col);
    }

    private void RelationLink_Click(object sender, RoutedEventArgs e)
    {
        // The hyperlink's Tag carries the target table name.
        if (sender is Hyperlink { Tag: string name }) ShowTable(name);
    }

    private void RelationsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (RelationsGrid.SelectedItem is XlRelationDoc rel) ShowTable(rel.Other);
    }

    private void Browser_LoadCompleted(object sender, NavigationEventArgs e)
    {
        // po załadowaniu strony wywołujemy jej funkcję divsql
        _ = Dispatcher.InvokeAsync(async () =>
        {
            // Waits 150 ms at application-idle priority before calling the page's divsql function.
            // Failures are ignored.
            await Task.Delay(150);
            try { Browser.InvokeScript("divsql"); }
            catch { /* strona bez funkcji divsql / skrypty wyłączone */ }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    // WebBrowser = IE. Tryb dokumentów podnosimy do IE11 Edge przez rejestr HKCU
    // (FEATURE_BROWSER_EMULATION), wpis per nazwa procesu.
    private static void ConfigureBrowserEngine()
    {
        try
        {
            // The registry value is named after the running executable, with a fixed file name
            // used when ProcessPath is null.
            var exe = Path.GetFileName(Environment.ProcessPath ?? "SQLens.exe");
            using var key = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION");
            key.SetValue(exe, 11001, RegistryValueKind.DWord); // IE11 Edge Mode
        }
        catch { /* brak rejestru → działa domyślny IE7 */ }
    }

    // WebBrowser (ActiveX) wyświetla dialog script-error przy błędach skryptów strony; wyłączamy przez IE.Silent.
    private void HideScriptErrors()
    {
        try
        {
            // Reads the private ActiveX object field of the WPF WebBrowser by reflection and sets
            // its Silent property through late binding. Any failure leaves the default dialogs in
            // place.
            var ax = typeof(WebBrowser).GetField("_axIWebBrowser2",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(Browser);
            ax?.GetType().InvokeMember("Silent", System.Reflection.BindingFlags.SetProperty, null, ax, [true]);
        }
        catch { }
    }

    /// <summary>
    /// Used in the constructor to switch off the local machine lockdown for this process.
    /// </summary>
    [DllImport("urlmon.dll", EntryPoint = "CoInternetSetFeatureEnabled")]
    private static extern int CoInternetSetFeatureEnabled(int feature, int flags, bool enable);

    /// <summary>
    /// Kind is "home", "table" or "html". Target is a table name, a file path, or empty for home.
    /// Record equality drives the duplicate check in Go.
    /// </summary>
    private sealed record Page(string Kind, string Target);
}
