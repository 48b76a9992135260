/*
 * Part of a WPF control that manages the SQL editor tabs. It opens object definitions for ALTER or
 * CREATE, opens CREATE TABLE scripts, hosts the single documentation tab and F1 lookup, builds
 * AvalonEdit editors with their event wiring, closes tabs, shows or hides the results panel,
 * applies themes and settings, inserts text and handles completion keys. Each query tab is a
 * TabItem in EditorTabs whose Tag holds its QueryTab, and CurrentTab, AllTabs and FindTab read
 * that link back. The documentation tab is kept in _docTab and is recreated on demand. Both close
 * paths open an empty query tab when no query tab is left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SqlManager;

public partial class SqlensView : UserControl, IResultHost
{
    /// <summary>
    /// Opens a module definition in a tab keyed by verb, resolved database and object id. For
    /// example, ALTER on object 42 in database Sales gives "ALTER:Sales:42", and asking again only
    /// selects that tab instead of fetching again.
    /// </summary>
    private async Task ModifyObjectAsync(DbObject o, bool alter = true)
    {
        var cs = ConnectionStringFor(o.Database);
        // Without a connection string for the object's database, nothing happens and no message is
        // shown.
        if (cs == null) return;
        // An empty object database falls back to the metadata's database, so the key and script
        // always name a database when metadata is loaded.
        var objectDb = o.Database.Length == 0 ? (_meta?.Database ?? "") : o.Database;
        var key = (alter ? "ALTER" : "CREATE") + ":" + objectDb + ":" + o.ObjectId;

        var existing = FindTab(key);
        if (existing != null)
        {
            EditorTabs.SelectedItem = existing.Tab;
            return;
        }

        try
        {
            // The wait cursor is cleared in finally, so it is also reset after the early return
            // and after errors.
            Cursor = Cursors.Wait;
            var (body, isProcedure, encrypted) = await DbScripter.GetDefinitionAsync(cs, o.ObjectId);
            // A null body means the definition could not be read; the user is told and no tab is
            // opened.
            if (body == null)
            {
                MessageBox.Show(this,
                    "Definicja obiektu " + o.DisplayName + " jest zaszyfrowana lub niedostępna " +
                    "(brak uprawnienia VIEW DEFINITION).",
                    "Brak definicji", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var script = DbScripter.ModuleScript(objectDb, body, isProcedure, encrypted, alter);
            // CREATE tabs get a suffix in their title, and their key differs from the ALTER key,
            // so both can be open for one object.
            var tab = OpenTab(o.Name + (alter ? "" : " (CREATE)"), script, key);
            tab.Object = o;
            // The repository offer is made only for ALTER tabs with a known database.
            if (alter && objectDb.Length > 0) OfferGitHubRepo(objectDb);

            // kursor bezpośrednio za nazwą obiektu, żeby od razu nadpisać nagłówek
            var verb = alter ? "ALTER" : "CREATE";
            // The caret goes to the first case-insensitive match of the verb; with no match it
            // stays where the new editor put it.
            var pos = script.IndexOf(verb, StringComparison.OrdinalIgnoreCase);
            if (pos >= 0)
            {
                tab.Editor.CaretOffset = pos;
                tab.Editor.ScrollToLine(tab.Editor.Document.GetLineByOffset(pos).LineNumber);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Błąd pobierania definicji",
                            MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { Cursor = null; }
    }

    /// <summary>
    /// Each call opens a new untitled tab with the generated script and no key, so repeated calls
    /// give separate tabs, and the script is never executed here.
    /// </summary>
    private async Task ScriptCreateTableAsync(DbObject o)
    {
        var cs = ConnectionStringFor(o.Database);
        if (cs == null) return;
        try
        {
            var title = "CREATE " + o.Name;
            var script = await DbScripter.CreateTableScriptAsync(cs, o);
            OpenTab(title, script, execute: false);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Błąd generowania skryptu",
                            MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ---------------------------------------------------------------- Dokumentacja

    private async void InitXlDocumentation()
    {
        // Przygotowanie dokumentacji przy starcie nie może powstrzymać uruchomienia
        // programu -- błędy są łapane i raportowane.
        string? extracted = null;
        // The extraction outcome is only recorded here and is acted on later in Finish.
        string? extractError = null;
        bool extract = false;
        // A valid configured folder wins, then extraction of embedded documentation, then
        // auto-detection.
        if (XlDocumentation.IsDocFolder(_settings.DocFolder))
        {
            XlDocumentation.SetFolder(_settings.DocFolder);        // wskazany folder
        }
        else if (XlDocumentation.HasEmbedded)
        {
            SetStatus("Przygotowywanie dokumentacji XL...");
            extract = true;
            // The error message is kept for Finish instead of letting the exception leave this
            // async void method.
            try { extracted = await XlDocumentation.ExtractEmbeddedAsync(); }
            catch (Exception ex) { extractError = ex.Message; }
        }
        else
        {
            XlDocumentation.SetFolder(XlDocumentation.AutoDetect()); // brak wbudowanej
        }

        // Finish persists a successfully extracted folder in settings, logs a failed extraction,
        // and in every branch ends with product detection.
        void Finish()
        {
            if (extract)
            {
                if (extracted != null)
                {
                    _settings.DocFolder = extracted;
                    SaveSettings();
                }
                else if (extractError != null)
                {
                    SetStatus(DocStatusText);    // informacja diagnostyczna
                    AppLog.Warn("Dokumentacja: " + extractError);
                }
            }

            ApplyErpProduct();   // rozpoznaj bazę po połączeniu (ustawia folder i różowy przycisk)
        }

        // Finish touches UI state and settings, so it runs on the dispatcher thread: directly when
        // already there, otherwise queued.
        if (Dispatcher.CheckAccess()) Finish();
        else Dispatcher.BeginInvoke((Action)Finish);
    }

    /// <summary>
    /// Rozpoznaj produkt ERP po metadanych połączonej bazy (XL / Optima / BPM),
    /// przełącz dokumentację na ten produkt i pokoloruj przycisk X (sygnalizacja,
    /// że można otworzyć dokumentację bieżącej bazy).
    /// </summary>
    private void ApplyErpProduct()
    {
        // The X button is recoloured on every call, but activation, column info loading and the
        // status text happen only when the detected product differs from the active one.
        var detected = XlDocumentation.Detect(_meta);
        UpdateXRayButton(detected);            // kolor X odpowiada bazie połączenia
        if (detected == XlDocumentation.Product) return;

        XlDocumentation.Activate(detected);    // sam folder / wbudowana dokumentacja
        UpdateDocButton();
        // Column info loading is started without awaiting it.
        XlColumnInfo.EnsureLoadedAsync();      // opisy kolumn + tooltipy / EXPLAIN

        SetStatus("Rozpoznano bazę " + XlDocumentation.ProductName +
                  (XlDocumentation.IsAvailable
                      ? " – dokumentacja przełączona"
                      : " – brak dokumentacji tego produktu"));
    }

    private void UpdateDocButton() { }

    /// <summary>
    /// For XL with no folder set, the user must pick one first; cancelling or picking an invalid
    /// folder aborts. The product is switched only if it differs, then the home page is shown.
    /// </summary>
    private void OpenDocumentation(ErpProduct product)
    {
        if (product == ErpProduct.Xl && XlDocumentation.XlFolder == null && !ChooseDocFolder())
            return;
        if (XlDocumentation.Product != product)
        {
            XlDocumentation.Activate(product);
            XlColumnInfo.EnsureLoadedAsync();
        }
        DocTab().ShowHome();
    }

    /// <summary>
    /// Status text used after a failed extraction: the active source when documentation is
    /// available, otherwise a hint on where to point the XL folder.
    /// </summary>
    private static string DocStatusText => XlDocumentation.IsAvailable
        ? $"Aktywna: {XlDocumentation.ProductName} – {XlDocumentation.SourceText} " +
          "(XL / Optima / BPM rozpoznawane automatycznie po bazie; F1 w edytorze lub " +
          "drzewie – dokumentacja obiektu)"
        : "Dokumentacja XL: wskaż folder (np. Tabele_2025_0); Optima, BPM i tabele WMS są wbudowane w program";

    /// <summary>Okno „O programie”.</summary>
    private void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        var win = new AboutWindow();
        // The host becomes the owner, so the modal dialog belongs to it.
        SqlensHost.SetOwner(win, this);
        win.ShowDialog();
    }

    /// <summary>„Kup mi kawę” – otwiera stronę wsparcia w przeglądarce.</summary>
    private void CoffeeButton_Click(object sender, RoutedEventArgs e) => AppInfo.OpenCoffee();

    /// <summary>Kliknięcie wersji w pasku stanu otwiera okno „O programie”.</summary>
    private void VersionText_Click(object sender, MouseButtonEventArgs e) =>
        AboutButton_Click(sender, e);

    /// <summary>
    /// Okno wyboru folderu z dokumentacją XL (XL_Home_…, Tabele_… / Grafika_…).
    /// Zwraca true, gdy wybrano poprawny folder.
    /// </summary>
    private bool ChooseDocFolder()
    {
        // The dialog starts in the current XL folder or, if none is set, in the application
        // folder.
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Wskaż folder dokumentacji tabel ERP XL (z plikami TraNag.html, TraNag.xml…)",
            InitialDirectory = XlDocumentation.XlFolder ?? AppContext.BaseDirectory
        };
        // ShowDialog returns a nullable bool; anything but true counts as cancelled.
        if (dlg.ShowDialog(OwnerWindow) != true) return false;
        // A folder rejected by IsDocFolder is refused with a warning and changes nothing.
        if (!XlDocumentation.IsDocFolder(dlg.FolderName))
        {
            MessageBox.Show(this,
                "W wybranym folderze nie znaleziono dokumentacji XL (brak pliku TraNag.xml).",
                "Dokumentacja XL", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // Order after a valid choice: activate the folder, persist it, refresh the button, then
        // rebuild the object tree.
        XlDocumentation.SetFolder(dlg.FolderName);
        _settings.DocFolder = dlg.FolderName;
        SaveSettings(false);
        UpdateDocButton();
        BuildTree();
        return true;
    }

    /// <summary>
    /// Order: an XL table with its own table page, then a page path for the object, else only a
    /// status message that depends on whether any documentation is available.
    /// </summary>
    private void ShowXlDoc(DbObject o)
    {
        // tabela XL z dokumentacją → strona opisu tabeli
        if (o.Kind == DbObjectKind.Table && XlDocumentation.IsXlObject(o) &&
            XlDocumentation.HasTable(o.Name))
        {
            DocTab().ShowTable(o.Name);
            return;
        }
        var path = XlDocumentation.PagePath(o);
        if (path != null)
        {
            DocTab().ShowHtml(path);
            return;
        }
        SetStatus(XlDocumentation.IsAvailable
            ? "Brak dokumentacji " + XlDocumentation.ShortName + " dla " + o.DisplayName
            : "Brak dokumentacji " + XlDocumentation.ProductName);
    }

    /// <summary>Kolumny są na stronie tej samej tabeli – przejście tylko przewija do kolumny.</summary>
    private void ShowXlColumnDoc(DbObject table, string column)
    {
        // If ShowXlDoc found no page and no documentation tab exists, _docTab is null and the
        // highlight is skipped.
        ShowXlDoc(table);
        (_docTab?.Content as DocView)?.HighlightColumn(column);
    }

    /// <summary>
    /// Returns the single documentation view, creating a new tab when none exists or the old one
    /// was removed from EditorTabs, and always selects it.
    /// </summary>
    private DocView DocTab()
    {
        if (_docTab == null || !EditorTabs.Items.Contains(_docTab))
        {
            var view = new DocView();
            var (header, title) = TabHeader("\uE82D", ThemeManager.Brush("AccentBrush"),
                                            "Dokumentacja " + XlDocumentation.ShortName, CloseDocTab);
            // The header title follows the displayed page name.
            view.PageChanged += name => title.Text = name;
            // Text with a line break is inserted on its own line; single-line text goes in at the
            // caret.
            view.InsertRequested += text => InsertIntoEditor(text, text.Contains('\n'));
            _docTab = new TabItem { Header = SelectableHeader(header), Content = view };
            InsertEditorTab(_docTab);
        }
        EditorTabs.SelectedItem = _docTab;
        return (DocView)_docTab.Content!;
    }

    private void CloseDocTab()
    {
        if (_docTab == null) return;
        (_docTab.Content as DocView)?.Detach();    // zdjęcia mogą być przeglądane w powiększeniu
        RemoveEditorTab(_docTab);
        // Clearing the field makes the next DocTab call build a fresh tab.
        _docTab = null;
        // AllTabs counts only query tabs, so closing documentation with no query tab open leaves
        // one empty query tab.
        if (!AllTabs.Any()) OpenTab(null, "");
    }

    /// <summary>Nagłówek zakładki: ikona + tytuł + przycisk zamykania.</summary>
    private (StackPanel panel, TextBlock title) TabHeader(string glyph, Brush glyphColor,
                                                          string text, Action close)
    {
        // The title TextBlock is returned with the panel so callers can change the header text
        // later.
        var title = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        var closeBtn = new Button { Style = (Style)FindResource("TabCloseButton"), ToolTip = "Zamknij (Ctrl+W)" };
        closeBtn.Click += (_, _) => close();
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = glyph, FontFamily = IconFont, FontSize = 12, Foreground = glyphColor,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0)
        });
        panel.Children.Add(title);
        panel.Children.Add(closeBtn);
        // środkowy przycisk zamyka zakładkę (jak Firefox)
        panel.MouseDown += (_, e) => { if (e.ChangedButton == MouseButton.Middle) close(); };
        return (panel, title);
    }

    /// <summary>
    /// F1: dokumentacja obiektu słowa pod kursorem – tabele i kolumny XL trafiają
    /// na rozpoznane obiekty metadanych, pozostałe próbują dokumentację innych produktów ERP.
    /// </summary>
    private void ShowDocForWordAtCaret(ICSharpCode.AvalonEdit.TextEditor ed)
    {
        // Dots and brackets count as part of the word, so multi-part and bracketed names are taken
        // whole.
        static bool Part(char c) =>
            SqlCompletionProvider.IsIdentChar(c) || c == '.' || c == '[' || c == ']';
        var text = ed.Text;
        // The word is found by scanning left and right from the caret. With the caret inside
        // "dbo.[TraNag]", the span is the whole name and splits into "dbo" and "[TraNag]" before
        // unquoting.
        int s = ed.CaretOffset, e = s;
        while (s > 0 && Part(text[s - 1])) s--;
        while (e < text.Length && Part(text[e])) e++;
        // RemoveEmptyEntries drops empty pieces from doubled or trailing dots.
        var parts = text[s..e].Split('.', StringSplitOptions.RemoveEmptyEntries)
                               .Select(DbMetadata.Unquote).ToList();
        // With no word or no metadata, the home page opens only when documentation is available.
        if (parts.Count == 0 || _meta == null)
        {
            if (XlDocumentation.IsAvailable) DocTab().ShowHome();       // bez obiektu – ogólna dokumentacja
            return;
        }

        // With two or more parts the last two are tried as schema and name; if that fails, or
        // there is one part, the name alone is tried.
        var obj = parts.Count >= 2 ? _meta.Find(parts[^2], parts[^1]) : null;
        obj ??= _meta.Find(null, parts[^1]);
        if (obj != null) { ShowXlDoc(obj); return; }

        // nie nazwa obiektu – może kolumna tabeli XL (otwiera stronę tabeli, kolumna podświetlona)
        var owner = _meta.Objects.FirstOrDefault(o => o.Kind == DbObjectKind.Table &&
                        XlDocumentation.IsXlObject(o) &&
                        o.Columns.Any(c => c.Name.Equals(parts[^1], StringComparison.OrdinalIgnoreCase)));
        // The last part is searched as a column name, case-insensitively, in XL tables; the first
        // matching table is used.
        if (owner != null)
        {
            ShowXlColumnDoc(owner, parts[^1]);      // strona tabeli z podświetlonym nagłówkiem kolumny
            return;
        }
        SetStatus("Nie rozpoznano obiektu „" + parts[^1] + "”");
    }

    /// <summary>
    /// Null when nothing or the documentation tab is selected, because only query tabs carry a
    /// QueryTab in Tag.
    /// </summary>
    private QueryTab? CurrentTab => (EditorTabs.SelectedItem as TabItem)?.Tag as QueryTab;
    private IEnumerable<QueryTab> AllTabs =>
        EditorTabs.Items.OfType<TabItem>().Select(t => t.Tag).OfType<QueryTab>();

    /// <summary>
    /// Tabs opened without a key are never matched.
    /// </summary>
    private QueryTab? FindTab(string key) => AllTabs.FirstOrDefault(t => t.Key == key);

    /// <summary>
    /// The new tab takes the active profile name and the database chosen in the combo, else the
    /// profile's database. Execution is requested through the Execute handler and only when that
    /// button is enabled.
    /// </summary>
    private QueryTab OpenTab(string? title, string text, string? key = null, bool execute = false)
    {
        var tab = AddTab(title, text, key);
        tab.ProfileName = _active?.Name;
        tab.Database = (DatabaseCombo.SelectedItem as string) ?? _active?.Database;
        EditorTabs.SelectedItem = tab.Tab;
        tab.Editor.Focus();
        if (execute && ExecuteButton.IsEnabled) ExecuteButton_Click(this, new RoutedEventArgs());
        return tab;
    }

    // ------------------------------------------------------------- zarządzanie zakładkami
    private QueryTab AddTab(string? title, string text, string? key = null)
    {
        // Font size is clamped to 8..EditorFontMax. Text is set here, before the TextChanged
        // handler is attached, so the initial text does not mark the tab dirty.
        var editor = new ICSharpCode.AvalonEdit.TextEditor
        {
            FontFamily = CodeFont,
            FontSize = Math.Clamp(_settings.EditorFontSize, 8, EditorFontMax),
            ShowLineNumbers = true,
            Padding = new Thickness(4, 6, 4, 4),
            SyntaxHighlighting = ICSharpCode.AvalonEdit.Highlighting.HighlightingManager.Instance
                                    .GetDefinition("TSQL"),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Text = text
        };
        editor.Options.IndentationSize = 4;
        editor.Options.HighlightCurrentLine = true;
        editor.Options.EnableHyperlinks = false;
        editor.Options.EnableEmailHyperlinks = false;
        editor.TextArea.SelectionBorder = null;
        editor.TextArea.SelectionCornerRadius = 2;
        ApplyEditorTheme(editor);
        // Installs the editor's built-in search panel.
        ICSharpCode.AvalonEdit.Search.SearchPanel.Install(editor);

        // nagłówek z ikoną (zwykłe zapytanie: dokument; obiekt bazy: edycja)
        QueryTab? tabRef = null;
        StackPanel header;
        TextBlock headerText;
        // Keyless tabs are plain queries; keyed tabs come from object definitions and get a
        // different icon and colour.
        if (key == null)
        {
            (header, headerText) = TabHeader("\uE8A5",
                ThemeManager.Brush("MutedBrush"), "", () => CloseTab(tabRef));
        }
        else
        {
            var dirtyBrush = Themed("#B45309", "#FBBF24");
            (header, headerText) = TabHeader("\uE70F", dirtyBrush, "", () => CloseTab(tabRef));
        }
        var tabItem = new TabItem { Header = SelectableHeader(header), Content = editor };

        // An untitled tab gets a default title numbered from a counter that is incremented first,
        // so each one gets the next number.
        var tab = new QueryTab
        {
            Tab = tabItem,
            Editor = editor,
            HeaderText = headerText,
            Title = title ?? $"Zapytanie {++_tabCounter}",
            Key = key
        };
        // This Tag link is what CurrentTab, AllTabs and FindTab rely on.
        tabItem.Tag = tab;
        tabRef = tab;
        tab.UpdateHeader();

        // Every edit marks the session state as changed, but the header is redrawn only on the
        // first edit that sets Dirty and Modified.
        editor.TextChanged += (_, _) =>
        {
            _stateChanged = true;
            if (tab.Dirty && tab.Modified) return;   // już oznaczona – bez odświeżania nagłówka
            tab.Dirty = tab.Modified = true;
            tab.UpdateHeader();
        };
        editor.TextArea.Caret.PositionChanged += (_, _) => UpdateCaretText(editor);
        editor.TextArea.TextEntering += (_, e) => Editor_TextEntering(tab, e);
        editor.TextArea.TextEntered += (_, e) => Editor_TextEntered(tab, e);
        editor.PreviewKeyDown += (_, e) => Editor_PreviewKeyDown(tab, e);
        editor.ContextMenu = new ContextMenu();
        // The context menu starts empty and is rebuilt each time it opens.
        editor.ContextMenuOpening += (_, _) => BuildEditorMenu(tab);

        // walidacja składni SQL
        tab.Syntax = AttachSyntaxCheck(editor);
        AttachEditorZoom(tab);
        AttachTabMenu(tab, header);

        InsertEditorTab(tabItem);
        return tab;
    }

    /// <summary>
    /// Returns false if the user refuses to close. Otherwise it closes the completion window,
    /// disposes the syntax checker, drops results, removes the tab and marks state changed, opening
    /// an empty tab if no query tab is left.
    /// </summary>
    private bool CloseTab(QueryTab? tab)
    {
        if (!ConfirmCloseTab(tab)) return false;
        (tab!.Completion as Window)?.Close();
        tab.Syntax?.Dispose();
        DropResultsOf(tab);
        RemoveEditorTab(tab.Tab);
        _stateChanged = true;
        if (!AllTabs.Any()) OpenTab(null, "");
        return true;
    }

    private void NewTabButton_Click(object sender, RoutedEventArgs e) => NewQueryTab();

    /// <summary>Nowa zakładka zapytania.</summary>
    private QueryTab NewQueryTab(string? title = null, string text = "")
    {
        var tab = OpenTab(title, text);
        // The repository offer is made only when connected and the combo holds a database name.
        if (_conn != null && (DatabaseCombo.SelectedItem is string nb))
            OfferGitHubRepo(nb);
        return tab;
    }

    private void EditorTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.OriginalSource != EditorTabs) return;   // żeby nie reagować na SelectionChanged dzieci
        // When the add-tab handler takes the selection, nothing else is done.
        if (HandleAddTabSelected()) return;

        // dokumentacja zajmuje całe miejsce – wyniki zapytań chowamy
        ToggleResultsPanel(EditorTabs.SelectedItem != null && EditorTabs.SelectedItem == _docTab);

        // wyniki bieżącego edytora
        var cur = CurrentTab;
        // A null current tab means documentation is selected; otherwise this tab is remembered as
        // the last query tab for InsertIntoEditor.
        if (cur != null)
        {
            _lastQueryTab = cur;
            UpdateCaretText(cur.Editor);
            ShowResultsOf(cur);
            // Started without awaiting.
            SyncTabSessionAsync(cur);      // połączenie/baza zakładki → bieżąca sesja
        }
    }

    /// <summary>
    /// Pokaż/ukryj panel wyników i zapamiętaj/przywróć wysokość wiersza wyników w <see cref="WorkGrid"/>.
    /// </summary>
    private void ToggleResultsPanel(bool hide)
    {
        // Row 1 holds the splitter and row 2 the results. The no-change guard stops a second hide
        // from saving a zero height over the remembered one.
        var rows = WorkGrid.RowDefinitions;
        bool collapsed = ResultsPanel.Visibility != Visibility.Visible;
        if (hide == collapsed) return;                // bez zmian
        if (hide)
        {
            _resultsHeight = rows[2].Height;
            rows[1].Height = new GridLength(0);
            rows[2].MinHeight = 0;
            rows[2].Height = new GridLength(0);
        }
        else
        {
            // Showing restores the 8-pixel splitter row, an 80-pixel minimum and the saved results
            // height.
            rows[1].Height = new GridLength(8);
            rows[2].MinHeight = 80;
            rows[2].Height = _resultsHeight;
        }
        ResultsPanel.Visibility = ResultsSplitter.Visibility =
            hide ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Brushes are read from the current theme when this is called, so a theme change needs this to
    /// run again for every editor.
    /// </summary>
    private static void ApplyEditorTheme(ICSharpCode.AvalonEdit.TextEditor editor)
    {
        editor.Background = ThemeManager.Brush("EditorBackgroundBrush");
        editor.Foreground = ThemeManager.Brush("TextBrush");
        editor.LineNumbersForeground = ThemeManager.Brush("EditorLineNumbersBrush");
        editor.TextArea.TextView.CurrentLineBackground = ThemeManager.Brush("EditorCurrentLineBrush");
        editor.TextArea.TextView.CurrentLineBorder =
            new Pen(ThemeManager.Brush("EditorCurrentLineBorderBrush"), 1);
        editor.TextArea.SelectionBrush = ThemeManager.Brush("EditorSelectionBrush");
        editor.TextArea.SelectionForeground = null;   // oryginalny (kolorowy) tekst w zaznaczeniu
        editor.TextArea.Caret.CaretBrush = ThemeManager.Brush("TextBrush");
        // Redraw repaints the current-line visuals with the new brushes.
        editor.TextArea.TextView.Redraw();
    }

    /// <summary>Zmieniono motyw: przemaluj edytory i wszystkie listy obiektów.</summary>
    private void OnThemeChanged()
    {
        // Only query tab editors are themed here; the tree is rebuilt to pick up the new brushes.
        foreach (var t in AllTabs) ApplyEditorTheme(t.Editor);
        BuildTree();
    }

    // ----------------------------------------------------------- ustawienia aplikacji
    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // The window gets ApplyUiZoom for a live preview and may change the active theme itself.
        // OK saves the current theme and the chosen zoom; cancel restores the old zoom and theme.
        var oldTheme = ThemeManager.Current;
        var oldZoom = _settings.UiZoom;
        var win = new SettingsWindow(this, ThemeManager.Current, _settings.UiZoom, ApplyUiZoom);
        if (win.ShowDialog() == true)
        {
            _settings.Theme = ThemeManager.ToSetting(ThemeManager.Current);
            _settings.UiZoom = win.UiZoom;
            ApplyUiZoom(_settings.UiZoom);
            SaveSettings(false);
        }
        else
        {
            // Anulowanie: użytkownik mógł zmienić motyw lub skalę interfejsu.
            // Wycofaj obie wartości.
            ApplyUiZoom(oldZoom);
            if (ThemeManager.Current != oldTheme)
                ThemeManager.Apply(oldTheme);
        }
    }

    private void UpdateCaretText(ICSharpCode.AvalonEdit.TextEditor ed)
    {
        // AvalonEdit caret line and column start at 1.
        CaretText.Text = $"Wiersz {ed.TextArea.Caret.Line}, kol. {ed.TextArea.Caret.Column}";
    }

    // ---------------------------------------------------- wstawianie do edytora
    /// <summary>
    /// Wstaw tekst na pozycji kursora bieżącej zakładki; gdy aktywna jest dokumentacja –
    /// w ostatnio używaną zakładkę zapytania (możliwość „składania” zapytania z fragmentów).
    /// </summary>
    private void InsertIntoEditor(string text, bool newLine = true)
    {
        // Target tab: the current query tab, else the last query tab if still open, else a new
        // empty tab.
        var tab = CurrentTab
                  ?? (_lastQueryTab != null && AllTabs.Contains(_lastQueryTab)
                      ? _lastQueryTab : null)
                  ?? OpenTab(null, "");          // docelowa zakładka zamknięta – otwórz nową
        EditorTabs.SelectedItem = tab.Tab;

        var ed = tab.Editor;
        var pos = ed.CaretOffset;
        // A line break is added first only when newLine is set and the caret is not at the start
        // of the text or right after a '\n'.
        var prefix = newLine && pos > 0 && ed.Document.GetCharAt(pos - 1) != '\n'
            ? Environment.NewLine : "";
        ed.Document.Insert(pos, prefix + text);
        // Only the inserted text is selected, not the added line break. For example, with the
        // caret at 10 after a letter and a two-character line break, selection starts at 12.
        ed.Select(pos + prefix.Length, text.Length);
        ed.Focus();
    }

    // ------------------------------------------------------------------ edytor
    private void Editor_PreviewKeyDown(QueryTab tab, KeyEventArgs e)
    {
        // Keys: Ctrl+Space opens completion, Ctrl+K formats, Tab expands a snippet, and F1 shows
        // documentation for the word at the caret.
        if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.Control)
        {
            ShowCompletion(tab, manual: true);
            e.Handled = true;
        }
        else if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
        {
            FormatSql(tab);
            e.Handled = true;
        }
        else if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None &&
                 tab.Completion == null && tab.Editor.SelectionLength == 0 &&
                 SqlSnippets.TryExpand(tab.Editor))
        {
            e.Handled = true;       // skrót rozwinięty na SQL
        }
        else if (e.Key == Key.F1)
        {
            ShowDocForWordAtCaret(tab.Editor);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Enter closes the completion window when nothing is selected or the selection equals
            // the typed text, ignoring case. Typed "from" with FROM selected closes it and Enter
            // reaches the editor; typed "fr" keeps the window open to take the Enter.
            if (tab.Completion is { } cw)
            {
                var selected = cw.CompletionList.SelectedItem;
                // Math.Max keeps the length at zero when the caret is before the completion start.
                var typed = tab.Editor.Document.GetText(cw.StartOffset,
                                Math.Max(0, tab.Editor.CaretOffset - cw.StartOffset));
                if (selected == null || selected.Text.Equals(typed, StringComparison.OrdinalIgnoreCase))
                    cw.Close();
            }
        }
    }

    private void Editor_TextEntering(QueryTab tab, TextCompositionEventArgs e)
    {
        if (tab.Completion == null || e.Text.Length == 0) return;
        // A non-identifier character closes the window before the character is inserted.
        if (!SqlCompletionProvider.IsIdentChar(e.Text[0])) tab.Completion.Close();
    }

    private void Editor_TextEntered(QueryTab tab, TextCompositionEventArgs e)
    {
        if (e.Text.Length == 0) return;
        // otwarte okno podpowiedzi zamyka się, gdy nic w propozycjach nie pasuje
        if (tab.Completion != null)
        {
            // While a window is open, no new one is started; the window is closed once nothing in
            // it matches.
            if (tab.Completion.CompletionList.SelectedItem == null) tab.Completion.Close();
            return;
        }
        var ch = e.Text[0];
        if (ch == '.')
        {
            DeferCompletion(tab);              // po kropce – podpowiedź kolumn / obiektów schematu
            return;
        }
        // Only letters, '@', '#' and '_' can start automatic completion.
        if (!(char.IsLetter(ch) || ch == '@' || ch == '#' || ch == '_')) return;

        var doc = tab.Editor.Document;
        var caret = tab.Editor.CaretOffset;
        // litera w środku identyfikatora = edycja istniejącego słowa, nie auto-otwieramy
        if (caret > 1 && SqlCompletionProvider.IsIdentChar(doc.GetCharAt(caret - 2))) return;

        // bez auto-otwierania po AS (alias), DECLARE i GO
        int end = caret - 1;
        int sol = end;
        while (sol > 0 && char.IsWhiteSpace(doc.GetCharAt(sol - 1))) sol--;
        int ws = sol;
        while (sol > 0 && SqlCompletionProvider.IsIdentChar(doc.GetCharAt(sol - 1))) sol--;
        string word = doc.GetText(sol, ws - sol).ToUpperInvariant();
        if (word == "AS" || word == "DECLARE" || word == "GO") return;
        DeferCompletion(tab);
    }
}
