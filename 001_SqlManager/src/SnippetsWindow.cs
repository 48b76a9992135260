/*
 * A dialog for browsing and editing SQL snippets, built entirely in code. It loads the built-in
 * and user snippets into one observable list of Row objects, and the grid shows that list through
 * a filtered, sorted collection view. Selecting a row fills the key, description and body editors,
 * and edits to a user row go straight into that Row and set a dirty flag. Save validates every
 * user row and writes them all back through SqlSnippets.SaveUser, then reloads from the store.
 * Import and Export work on JSON files, and closing with unsaved changes asks whether to save
 * first.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataObject = System.Windows.DataObject;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using DataGridTemplateColumn = System.Windows.Controls.DataGridTemplateColumn;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Windows.Threading.DispatcherTimer;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace SqlManager;

/// <summary>Okno wstawek SQL: przeglądanie, przeszukiwanie, dodawanie/duplikowanie/usuwanie, edycja z podglądem po rozwinięciu,
/// import/eksport. Wbudowane są tylko do odczytu; „Duplikuj” tworzy własną kopię o tym samym kluczu, która je zastępuje.</summary>
public sealed class SnippetsWindow : Window
{
    /// <summary>
    /// One filter string shared by the import (open) and export (save) dialogs, so both show the
    /// same file types.
    /// </summary>
    private const string FileFilter = "Wstawki SQL (*.json)|*.json|Wszystkie pliki (*.*)|*.*";

    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private static readonly FontFamily CodeFont = new("Cascadia Mono, Consolas");

    /// <summary>
    /// Working copy of every snippet: built-in rows are added first, then user rows. User rows are
    /// changed in place and reach the store only when Save runs.
    /// </summary>
    private readonly ObservableCollection<Row> _rows = new();
    /// <summary>
    /// Default view over _rows. Its Filter re-reads the search box on each Refresh, and it sorts by
    /// key and then by source.
    /// </summary>
    private readonly ICollectionView _view;
    private readonly TextBox _search;
    private readonly DataGrid _grid;
    private readonly TextBlock _count;
    private readonly TextBox _key, _description;
    private readonly TextEditor _body, _preview;
    private readonly TextBlock _info, _error;
    private readonly Button _deleteButton, _saveButton;
    /// <summary>
    /// Restarted on each search keystroke, so the view is filtered once typing pauses instead of on
    /// every character.
    /// </summary>
    private readonly Timer _debounce;
    /// <summary>
    /// _loading mutes OnFieldChanged while ShowSelected fills the editors from code. _dirty marks
    /// unsaved edits: it drives the Save button, the title asterisk, whether store reloads are
    /// skipped, and the prompt shown on closing.
    /// </summary>
    private bool _loading, _dirty;

    /// <summary>
    /// The constructor builds the whole layout, then attaches the view, the debounce timer, the
    /// keyboard shortcuts and the store and theme handlers. Rows are loaded only once the window is
    /// Loaded.
    /// </summary>
    public SnippetsWindow(DependencyObject owner)
    {
        SqlensHost.SetOwner(this, owner);
        Title = "Skróty-wstawki SQL";
        Icon = SqlensHost.IconFor(owner);
        Width = 1200;
        Height = 760;
        MinWidth = 760;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        // Wyszukiwanie + licznik.
        _search = new TextBox { Width = 300, Padding = new Thickness(28, 5, 8, 5), VerticalAlignment = VerticalAlignment.Center };
        // The placeholder sits in the same grid cell as the search box and is shown only while the
        // box is empty.
        var placeholder = new TextBlock
        {
            Text = "Szukaj w kluczu, opisie, treści…",
            Margin = new Thickness(29, 0, 0, 0),
            Style = (Style)Application.Current.FindResource("Placeholder"),
        };
        // Each change stops and restarts the timer, so RefreshView runs 200 ms after the last
        // keystroke. The placeholder toggles at once.
        _search.TextChanged += (_, _) =>
        {
            placeholder.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            _debounce.Stop();
            _debounce.Start();
        };
        var searchIcon = new TextBlock
        {
            Text = "\uE721",
            FontFamily = IconFont,
            FontSize = 12,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(9, 0, 0, 0),
        };
        searchIcon.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        // The three children overlap in one cell. The icon sits inside the box's 28-pixel left
        // padding and ignores hit testing, so clicks reach the text box.
        var searchBox = new Grid();
        searchBox.Children.Add(_search);
        searchBox.Children.Add(searchIcon);
        searchBox.Children.Add(placeholder);

        _count = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        _count.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        var hint = new TextBlock // informacja o skrócie składni – wciśnij Tab przy kluczu.
        {
            Text = "W edytorze: wpisz klucz i naciśnij Tab. Tab / Shift+Tab – kolejne pola, Esc – koniec.",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");

        // In the DockPanel the last child, the hint, fills the remaining width and is cut off with
        // an ellipsis when space runs short.
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(searchBox, Dock.Left);
        DockPanel.SetDock(_count, Dock.Left);
        top.Children.Add(searchBox);
        top.Children.Add(_count);
        top.Children.Add(hint);

        // Lista wstawek: klucz, opis, źródło.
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
        // The grid itself is read-only, and editing happens in the fields on the right. The
        // columns bind to Row properties, which raise change notifications.
        _grid.Columns.Add(new DataGridTextColumn { Header = "Klucz", Binding = new Binding(nameof(Row.Key)), Width = 95, FontFamily = CodeFont });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Opis", Binding = new Binding(nameof(Row.Description)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(SourceCol());
        // Any selection change, whether by mouse, keyboard or SelectRow, reloads the editor panel
        // from the new selection.
        _grid.SelectionChanged += (_, _) => ShowSelected();
        // Delete pressed in the grid removes the selected user rows. Handling it here keeps the
        // key from reaching the grid's own handling.
        _grid.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Delete) { DeleteSelected(); e.Handled = true; }
        };

        var listBorder = Card(_grid);

        // Edytor wstawki.
        _key = new TextBox { FontFamily = CodeFont, Padding = new Thickness(6, 4, 6, 4), VerticalContentAlignment = VerticalAlignment.Center };
        _description = new TextBox { Padding = new Thickness(6, 4, 6, 4), VerticalContentAlignment = VerticalAlignment.Center };
        // Edits to the key, description or body all go through OnFieldChanged. That method ignores
        // them while loading or when a built-in row is selected.
        _key.TextChanged += (_, _) => OnFieldChanged();
        _description.TextChanged += (_, _) => OnFieldChanged();

        var meta = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        meta.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        meta.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var keyLabel = Section("KLUCZ");
        var descLabel = Section("OPIS");
        Grid.SetColumn(descLabel, 2);
        Grid.SetRow(_key, 1);
        Grid.SetRow(_description, 1);
        Grid.SetColumn(_description, 2);
        meta.Children.Add(keyLabel);
        meta.Children.Add(descLabel);
        meta.Children.Add(_key);
        meta.Children.Add(_description);

        _body = CreateEditor(false);
        _body.TextChanged += (_, _) => OnFieldChanged();

        // The read-only preview shows the current body after expansion and is rebuilt on every
        // edit.
        _preview = CreateEditor(true);

        _info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        _info.SetResourceReference(TextBlock.ForegroundProperty, "WarnFgBrush");
        _error = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
        _error.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");

        var legend = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
            FontSize = 12,
            Text = "$CURSOR$ – kursor po rozwinięciu  ·  ${1:tekst} – pole do uzupełnienia (Tab przechodzi dalej, powtórzenia tego samego numeru dostają jego wartość)  ·  $1$ – puste pole  ·  $DATE$ – dzisiejsza data  ·  $XLDATE$ – data XL (dni od 1800-12-28)  ·  $TS$ – TimeStamp XL (sekundy od 1990-01-01)  ·  $TIME$  ·  $USER$  ·  $$ – znak $. Klucz rozróżnia wielkość liter; nie rozwija się w komentarzu ani w tekście w apostrofach.",
        };
        legend.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");

        var bodyLabel = Section("TREŚĆ");
        bodyLabel.Margin = new Thickness(0, 0, 0, 4);
        var previewLabel = Section("PODGLĄD PO ROZWINIĘCIU");
        previewLabel.Margin = new Thickness(0, 0, 0, 4);

        // Body and preview share the spare height in a 3:2 ratio. The zero-height info and error
        // rows collapse when their text is empty.
        var editor = new Grid();
        editor.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // metadane
        editor.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // info
        editor.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // błąd
        editor.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // „TREŚĆ”
        editor.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star), MinHeight = 100 });
        editor.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
        editor.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // „PODGLĄD”
        editor.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star), MinHeight = 70 });
        editor.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // legenda

        var bodyCard = Card(_body);
        var previewCard = Card(_preview);
        // Lies in the 8-pixel row between the two editor cards and lets the user move the boundary
        // between body and preview.
        var split = new GridSplitter { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Background = Brushes.Transparent };

        Place(editor, meta, 0);
        Place(editor, _info, 1);
        Place(editor, _error, 2);
        Place(editor, bodyLabel, 3);
        Place(editor, bodyCard, 4);
        Place(editor, split, 5);
        Place(editor, previewLabel, 6);
        Place(editor, previewCard, 7);
        Place(editor, legend, 8);

        var splitPanel = new Grid();
        // The list column starts at 430 pixels and cannot shrink below 260. The editor takes the
        // rest, at least 300.
        splitPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(430), MinWidth = 260 });
        splitPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        splitPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 300 });
        splitPanel.Children.Add(listBorder);
        var colSplit = new GridSplitter { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetColumn(colSplit, 1);
        splitPanel.Children.Add(colSplit);
        Grid.SetColumn(editor, 2);
        splitPanel.Children.Add(editor);

        // Przyciski.
        var toolbar = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
        var addButton = ToolButton("\uE710", "Nowa", AddNew, "Nowa wstawka (Ctrl+N)");
        var copyButton = ToolButton("\uE8C8", "Duplikuj", Duplicate, "Kopia zaznaczonej wstawki jako własna (Ctrl+D); kopia wbudowanej z tym samym kluczem ją zastępuje");
        _deleteButton = ToolButton("\uE74D", "Usuń", DeleteSelected, "Usuń zaznaczone własne wstawki (Delete)", danger: true);
        var importButton = ToolButton("\uE8B5", "Import…", Import, "Wczytaj wstawki z pliku JSON");
        var exportButton = ToolButton("\uEDE1", "Eksport…", Export, "Zapisz własne (lub zaznaczone) wstawki do pliku JSON");
        foreach (var b in new[] { addButton, copyButton, _deleteButton, importButton, exportButton })
        {
            DockPanel.SetDock(b, Dock.Left);
            toolbar.Children.Add(b);
        }

        // IsCancel makes Esc act as this button. Both paths close the window, so OnClosing can
        // still ask about unsaved changes.
        var close = new Button { Content = "Zamknij", MinWidth = 90, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        close.Click += (_, _) => Close();
        // Starts disabled, and only SetDirty turns it on or off.
        _saveButton = new Button { Content = "Zapisz", MinWidth = 110, Style = (Style)Application.Current.FindResource("PrimaryButton"), ToolTip = "Ctrl+S", IsEnabled = false };
        _saveButton.Click += (_, _) => Save();
        // With Dock.Right, Close is placed at the far right and Save just to its left.
        foreach (var b in new[] { close, _saveButton })
        {
            DockPanel.SetDock(b, Dock.Right);
            toolbar.Children.Add(b);
        }

        var outer = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(toolbar, Dock.Bottom);
        outer.Children.Add(top);
        outer.Children.Add(toolbar);
        outer.Children.Add(splitPanel);
        Content = outer;

        _view = CollectionViewSource.GetDefaultView(_rows);
        // The trimmed search text is read each time the view refreshes, so the filter never holds
        // stale text.
        _view.Filter = o => o is Row r && Matches(r, _search.Text.Trim());
        _view.SortDescriptions.Add(new SortDescription(nameof(Row.Key), ListSortDirection.Ascending));
        // A user copy and the built-in with the same key sort next to each other, with the user
        // copy first (SortSource 0 before 1).
        _view.SortDescriptions.Add(new SortDescription(nameof(Row.SortSource), ListSortDirection.Ascending));
        _grid.ItemsSource = _view;

        // Tick stops the timer before refreshing, so one pause gives exactly one refresh.
        _debounce = new Timer { Interval = TimeSpan.FromMilliseconds(200) };
        _debounce.Tick += (_, _) =>
        {
            _debounce.Stop();
            RefreshView();
        };

        // The shortcuts fire only when Control is the sole modifier. Ctrl+Shift+S, for example,
        // falls through unhandled.
        PreviewKeyDown += (_, e) =>
        {
            if (Keyboard.Modifiers != ModifierKeys.Control) return;
            if (e.Key == Key.S) { Save(); e.Handled = true; }
            else if (e.Key == Key.N) { AddNew(); e.Handled = true; }
            else if (e.Key == Key.D) { Duplicate(); e.Handled = true; }
            else if (e.Key == Key.F) { _search.Focus(); _search.SelectAll(); e.Handled = true; }
        };

        // Store changes and theme changes reach this window through these handlers. Closed removes
        // both, so a closed window stops reacting.
        SqlSnippets.Changed += OnStoreChanged;
        ThemeManager.Changed += ApplyEditorTheme;
        Closing += OnClosing;
        Closed += (_, _) =>
        {
            SqlSnippets.Changed -= OnStoreChanged;
            ThemeManager.Changed -= ApplyEditorTheme;
        };
        // Rows are first loaded here, not in the constructor. At that point nothing is selected,
        // so the first visible row gets selected.
        Loaded += (_, _) =>
        {
            Reload(selectUser: true);
            _search.Focus();
        };
    }

    /// <summary>
    /// With several rows selected this is the first selected one. It is null when the selection is
    /// empty.
    /// </summary>
    private Row? Selected => _grid.SelectedItem as Row;

    /// <summary>Przeładowuje wstawki (wbudowane i własne), zachowując zaznaczenie (domyślnie – tego samego klucza).</summary>
    private void Reload(string? selectKey = null, bool selectUser = true)
    {
        // With no explicit key, the current selection's key and kind are kept. The selectUser
        // argument counts only when selectKey is given.
        var keep = selectKey ?? Selected?.Key;
        var keepUser = selectKey != null ? selectUser : Selected is { BuiltIn: false };
        // Rebuilding from the store throws away in-memory edits, so SetDirty(false) below matches
        // that.
        _rows.Clear();
        foreach (var s in SqlSnippets.BuiltIn) _rows.Add(new Row(s.Key, s.Description, s.Body, builtIn: true));
        foreach (var s in SqlSnippets.User) _rows.Add(new Row(s.Key, s.Description, s.Body, builtIn: false));

        UpdateOverrides();
        SetDirty(false);

        RefreshView();
        // Preference order: the same key of the preferred kind, then the same key of either kind,
        // then the first visible row. With keepUser true, a user "sel" is chosen over the built-in
        // "sel".
        SelectRow(_rows.FirstOrDefault(r => r.Key == keep && r.BuiltIn != keepUser) ?? _rows.FirstOrDefault(r => r.Key == keep)
                  ?? _view.Cast<Row>().FirstOrDefault());
    }

    /// <summary>
    /// The change may be reported off the UI thread, so it is queued on the dispatcher. While there
    /// are unsaved edits the reload is skipped, so it cannot overwrite them.
    /// </summary>
    private void OnStoreChanged() => Dispatcher.BeginInvoke(new Action(() =>
    {
        if (!_dirty)
            Reload(selectUser: true);
    }));

    /// <summary>
    /// An empty search matches everything. Otherwise a case-insensitive substring match in the key,
    /// the description or the body is enough.
    /// </summary>
    private static bool Matches(Row r, string text) =>
        text.Length == 0 || r.Key.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                         || r.Description.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                         || r.Body.Contains(text, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Filtr + licznik wierszy + przywrócenie zaznaczenia.</summary>
    private void RefreshView()
    {
        // The selection is taken before Refresh, because refreshing may drop the selected row from
        // the view.
        var prev = Selected;
        _view.Refresh();
        var visible = _view.Cast<object>().Count();
        var own = _rows.Count(r => !r.BuiltIn);
        var total = $"{_rows.Count} wstawek (własne: {own})";
        // With 40 rows, 5 of them user rows, and 12 matching, this shows "12 z 40 wstawek (własne:
        // 5)". With no filter it shows only the total.
        _count.Text = visible == _rows.Count ? total : $"{visible} z {total}";

        // The earlier row is reselected if it still passes the filter. Otherwise the first visible
        // row is selected, but only when nothing is selected any more.
        if (prev != null && _view.Contains(prev)) _grid.SelectedItem = prev;
        else if (_grid.SelectedItem == null) SelectRow(_view.Cast<Row>().FirstOrDefault());
    }

    /// <summary>
    /// Must run after every change to the set of user keys (add, delete, import, key edit), so the
    /// Source column and info text stay correct.
    /// </summary>
    private void UpdateOverrides()
    {
        // Wbudowana jest „przesłonięta”, jeśli istnieje własna o tym samym kluczu.
        var users = _rows.Where(r => !r.BuiltIn).Select(r => r.Key).ToHashSet(StringComparer.Ordinal);
        // Keys are compared ordinally, so a user "Sel" does not override a built-in "sel".
        foreach (var b in _rows.Where(r => r.BuiltIn)) b.Overridden = users.Contains(b.Key);
    }

    private void SelectRow(Row? row)
    {
        // Goes through the grid, which raises SelectionChanged. ShowSelected still runs directly
        // so that a null row or an unchanged selection also refreshes the editors.
        _grid.SelectedItem = row;
        if (row != null) _grid.ScrollIntoView(row);
        ShowSelected();
    }

    /// <summary>Pokazuje zaznaczoną wstawkę w edytorze (wbudowane tylko do odczytu).</summary>
    private void ShowSelected()
    {
        var r = Selected;
        // Filling the fields from code raises TextChanged. This flag makes OnFieldChanged ignore
        // those events, so just selecting a row never marks the window dirty.
        _loading = true;
        try
        {
            _key.Text = r?.Key ?? "";
            _description.Text = r?.Description ?? "";
            _body.Text = r?.Body ?? "";
            // Only a selected user row can be edited. With nothing selected the key and
            // description boxes are also disabled.
            var editable = r is { BuiltIn: false };
            _key.IsReadOnly = _description.IsReadOnly = _body.IsReadOnly = !editable;
            _description.IsEnabled = _key.IsEnabled = r != null;
            // Delete is enabled when at least one user row is in the whole selection, not only in
            // the primary row.
            _deleteButton.IsEnabled = _grid.SelectedItems.OfType<Row>().Any(x => !x.BuiltIn);
            // Built-in rows get one of two notices, depending on whether a user row with the same
            // key overrides them. User rows and an empty selection get no notice.
            _info.Text = r == null ? "" : r.BuiltIn
                ? r.Overridden ? "Wstawka wbudowana – zastąpiona własną o tym samym kluczu (w edytorze działa własna)."
                               : "Wstawka wbudowana – tylko do odczytu. „Duplikuj” tworzy własną kopię o tym samym kluczu, która ją zastępuje."
                : "";
            _info.Visibility = _info.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            _body.ScrollToHome();
        }
        finally { _loading = false; }

        // Runs after the finally block, so the error and the preview reflect the row that was just
        // loaded.
        Validate();
        UpdatePreview();
    }

    /// <summary>Zmiana w edytorze → od razu do modelu; podgląd według wpisanej treści.</summary>
    private void OnFieldChanged()
    {
        // Only a selected user row takes edits, and the changes go straight into the Row, which
        // the grid shows at once.
        if (_loading || Selected is not { BuiltIn: false } r) return;
        // The key is stored trimmed, so " sel " becomes "sel". Overrides are recomputed only when
        // the trimmed key actually changes.
        var keyChanged = r.Key != _key.Text.Trim();
        r.Key = _key.Text.Trim();
        r.Description = _description.Text;
        r.Body = _body.Text;
        if (keyChanged) UpdateOverrides();
        // Each accepted edit marks the window dirty, even one that puts the text back as it was.
        SetDirty(true);
        Validate();
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // Reads the Row's body, which OnFieldChanged has already updated, so the preview follows
        // the typed text.
        var body = Selected?.Body ?? "";
        try
        {
            // An expansion error does not escape. The preview shows it as a SQL comment line
            // instead.
            _preview.Text = SqlSnippets.Expand(body, "", "\n", "    ", null).Text;
        }
        catch (Exception ex) { _preview.Text = "-- błąd rozwinięcia: " + ex.Message; }
        // Each refresh scrolls the preview back to the top.
        _preview.ScrollToHome();
    }

    /// <summary>Sprawdza, czy wiersz da się zapisać. Dotyczy tylko własnych (wbudowane są nie do edycji).</summary>
    private string? ErrorFor(Row r)
    {
        // Checks run in order and the first failure wins: empty key, key not matching KeyPattern,
        // key repeated among user rows, blank body.
        if (r.BuiltIn) return null;
        if (r.Key.Length == 0) return "Podaj klucz wstawki.";
        if (!SqlSnippets.KeyPattern.IsMatch(r.Key))
            return "Klucz może zawierać tylko litery, cyfry i podkreślenie oraz nie może zaczynać się cyfrą.";
        // The count includes the row itself, so more than one means another user row has the same
        // key. Both rows then show this error.
        if (_rows.Count(x => !x.BuiltIn && x.Key == r.Key) > 1) return "Klucz „" + r.Key + "” jest już użyty przez inną własną wstawkę.";
        if (r.Body.Trim().Length == 0) return "Treść wstawki jest pusta.";
        return null;
    }

    /// <summary>Pokazuje błąd dla zaznaczonej wstawki.</summary>
    private void Validate()
    {
        // Only the selected row's error is shown. Save checks all user rows separately.
        var r = Selected;
        var error = r != null ? ErrorFor(r) : null;
        _error.Text = error ?? "";
        _error.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SetDirty(bool dirty)
    {
        _dirty = dirty;
        _saveButton.IsEnabled = dirty;
        // The asterisk in the title marks unsaved changes.
        Title = dirty ? "Skróty-wstawki SQL *" : "Skróty-wstawki SQL";
    }

    /// <summary>Pierwszy wolny klucz na bazie <paramref name="baseKey"/>: „nowa”, „nowa2”, „nowa3"…</summary>
    private string UniqueKey(string baseKey)
    {
        // Only user keys count. Duplicating a built-in therefore keeps its key, which is what
        // makes the copy override it.
        var taken = _rows.Where(r => !r.BuiltIn).Select(r => r.Key).ToHashSet(StringComparer.Ordinal);
        if (!taken.Contains(baseKey)) return baseKey;
        // The loop counts up from 2 until a free key is found: with "nowa" and "nowa2" taken it
        // returns "nowa3".
        for (var n = 2; ; n++)
        {
            var candidate = baseKey + n;
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    private void AddNew()
    {
        // A new row starts with a non-empty body, so it passes the blank-body check before the
        // user edits it.
        var row = new Row(UniqueKey("nowa"), "", "SELECT $CURSOR$", builtIn: false);
        _rows.Add(row);
        AfterAdd(row);
    }

    /// <summary>Kopiuje zaznaczoną wstawkę jako własną: kopia wbudowanej dostaje ten sam klucz (zastępuje ją po zapisie),
    /// kopia własnej – klucz z dopiskiem „2”.</summary>
    private void Duplicate()
    {
        if (Selected is not { } src) return;
        // A copy of built-in "sel" gets "sel" if no user row has it. A copy of user "sel" asks for
        // "sel2", and if that is taken too, UniqueKey appends a number, giving "sel22".
        var row = new Row(UniqueKey(src.BuiltIn ? src.Key : src.Key + "2"), src.Description, src.Body, builtIn: false);
        _rows.Add(row);
        AfterAdd(row);
    }

    /// <summary>
    /// Shared by AddNew and Duplicate. The row is already in _rows, so overrides are recomputed
    /// before the view refreshes.
    /// </summary>
    private void AfterAdd(Row row)
    {
        UpdateOverrides();
        SetDirty(true);
        // The search is cleared so the new row cannot be hidden by the filter before SelectRow.
        if (_search.Text.Length > 0) _search.Text = "";
        RefreshView();
        SelectRow(row);

        // The key is selected so typing replaces it straight away.
        _key.Focus();
        _key.SelectAll();
    }

    private void DeleteSelected()
    {
        // Built-in rows in a mixed selection are left out silently. If no user row is selected,
        // nothing happens and no prompt appears.
        var removed = _grid.SelectedItems.OfType<Row>().Where(r => !r.BuiltIn).ToList();
        if (removed.Count == 0) return;
        var what = removed.Count == 1 ? "wstawkę „" + removed[0].Key + "”" : $"zaznaczone własne wstawki ({removed.Count})";
        if (MessageBox.Show(this, "Usunąć " + what + "?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Removal is in memory only, marked dirty, and written to the store when Save runs.
        foreach (var r in removed) _rows.Remove(r);
        UpdateOverrides();
        SetDirty(true);
        RefreshView();
        // The previous selection was deleted, so the first visible row is selected.
        SelectRow(_view.Cast<Row>().FirstOrDefault());
    }

    /// <summary>Zapisuje zmiany. <c>false</c>, gdy nie udało się zapisać (zostają w edycji).</summary>
    private bool Save()
    {
        // With nothing changed, Save succeeds at once. OnClosing relies on this result.
        if (!_dirty) return true;

        // Pierwsza wstawka z błędem – zaznacz ją, żeby było widać, czego dotyczy komunikat.
        var invalid = _rows.Where(r => !r.BuiltIn)
            .Select(r => (Row: r, Error: ErrorFor(r)))
            .FirstOrDefault(x => x.Error != null);
        // Rows are checked in list order, and the first one that fails is selected and explained.
        // Nothing is written while any user row is invalid.
        if (invalid.Row != null)
        {
            // If the filter hides the invalid row, the search is cleared first so the row can be
            // selected.
            if (!_view.Contains(invalid.Row))
            {
                _search.Text = "";
                RefreshView();
            }
            SelectRow(invalid.Row);
            MessageBox.Show(this, invalid.Error, "Skróty-wstawki", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // The selection's key and kind are captured before the reload, so the same snippet stays
        // selected afterwards.
        var keep = Selected?.Key;
        var keepUser = Selected is { BuiltIn: false };
        try
        {
            // The dirty flag is cleared before the write. The catch turns it back on, so a failed
            // write leaves Save enabled and the edits in memory.
            SetDirty(false);
            // The whole set of user rows is passed as the new user collection, and built-in rows
            // are never written.
            SqlSnippets.SaveUser(_rows.Where(r => !r.BuiltIn).Select(r => new SqlSnippet { Key = r.Key, Description = r.Description, Body = r.Body }));
            // The reload rebuilds the rows from the store, so the list shows what was actually
            // saved.
            Reload(keep, keepUser);
            return true;
        }
        catch (Exception ex)
        {
            SetDirty(true);
            MessageBox.Show(this, "Nie udało się zapisać wstawek: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>Wczytuje wstawki z pliku JSON: istniejące klucze zostają nadpisane, nowe – dodane.</summary>
    private void Import()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Import wstawek SQL", Filter = FileFilter };
        if (dialog.ShowDialog(this) != true) return;

        List<SqlSnippet> incoming;
        // An unreadable or malformed file stops the import with a message, and no row is changed.
        try { incoming = SqlSnippets.ReadFile(dialog.FileName); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Nieprawidłowy plik wstawek: " + ex.Message, "Import", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var added = 0;
        var replaced = 0;
        var skipped = 0;
        Row? last = null;
        foreach (var s in incoming)
        {
            // Entries with a key that fails KeyPattern or a blank body are counted as skipped.
            // Duplicate keys are not rejected, and a later entry with the same key replaces the
            // earlier one.
            if (!SqlSnippets.KeyPattern.IsMatch(s.Key) || s.Body.Trim().Length == 0)
            {
                skipped++;
                continue;
            }
            // Only user rows are matched. An incoming key equal to a built-in's key becomes a new
            // user row that overrides it.
            var existing = _rows.FirstOrDefault(r => !r.BuiltIn && r.Key == s.Key);
            if (existing != null)
            {
                existing.Description = s.Description;
                existing.Body = s.Body;
                replaced++;
                last = existing;
            }
            else
            {
                last = new Row(s.Key, s.Description, s.Body, builtIn: false);
                _rows.Add(last);
                added++;
            }
        }

        // If anything was added or replaced, the last affected row is selected. The changes stay
        // unsaved until Save.
        if (added + replaced > 0)
        {
            UpdateOverrides();
            SetDirty(true);
            RefreshView();
            if (last != null) SelectRow(last);
        }
        // For example, one new, one replaced and one rejected entry give "Nowe: 1, zastąpione: 1,
        // pominięte (...): 1."
        var summary = $"Nowe: {added}, zastąpione: {replaced}" + (skipped > 0 ? $", pominięte (zły klucz lub pusta treść): {skipped}" : "") + ".";
        if (added + replaced > 0) summary += "\n\nKliknij „Zapisz”, aby zachować zmiany.";
        MessageBox.Show(this, summary, "Import wstawek", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Zapisuje do pliku JSON własne wstawki (lub zaznaczone, gdy więcej niż jedna jest zaznaczona – także wbudowane).</summary>
    private void Export()
    {
        var selected = _grid.SelectedItems.OfType<Row>().ToList();
        // With more than one row selected, exactly the selection is exported, built-ins included.
        // With one or no row selected, every user row is exported.
        var exported = selected.Count > 1 ? selected : _rows.Where(r => !r.BuiltIn).ToList();
        if (exported.Count == 0)
        {
            MessageBox.Show(this, "Brak własnych wstawek do eksportu. Zaznacz kilka wstawek (także wbudowanych), aby wyeksportować wybrane.",
                "Eksport wstawek", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Eksport wstawek SQL",
            Filter = FileFilter,
            FileName = "snippets.json",
            AddExtension = true,
            DefaultExt = ".json",
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // Entries are written sorted by key, ignoring case.
            SqlSnippets.WriteFile(dialog.FileName, exported.OrderBy(r => r.Key, StringComparer.OrdinalIgnoreCase)
                .Select(r => new SqlSnippet { Key = r.Key, Description = r.Description, Body = r.Body }));
            MessageBox.Show(this, $"Zapisano wstawek: {exported.Count}.", "Eksport wstawek", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(this, "Nie udało się zapisać pliku: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Cancel keeps the window open, and so does Yes when Save fails. No closes and discards the
    /// changes.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!_dirty) return;
        var result = MessageBox.Show(this, "Zapisać zmiany we wstawkach?", "Skróty-wstawki",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (result == MessageBoxResult.Cancel) e.Cancel = true;
        else if (result == MessageBoxResult.Yes && !Save()) e.Cancel = true;
    }

    private TextEditor CreateEditor(bool readOnly)
    {
        // Only the editable body shows line numbers, while the read-only preview does not.
        var e = new TextEditor { IsReadOnly = readOnly, ShowLineNumbers = !readOnly };
        e.FontFamily = CodeFont;
        e.FontSize = 13;
        e.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("TSQL");
        e.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        e.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        e.Padding = new Thickness(4, 6, 4, 4);
        // Tab inserts four spaces instead of a tab character.
        e.Options.ConvertTabsToSpaces = true;
        e.Options.IndentationSize = 4;
        ApplyEditorTheme(e);
        return e;
    }

    /// <summary>
    /// Runs on ThemeManager.Changed. The editor colours are plain values rather than resource
    /// references, so they must be set again whenever the theme changes.
    /// </summary>
    private void ApplyEditorTheme() { ApplyEditorTheme(_body); ApplyEditorTheme(_preview); }

    private static void ApplyEditorTheme(TextEditor ed)
    {
        ed.Background = ThemeManager.Brush("EditorBackgroundBrush");
        ed.Foreground = ThemeManager.Brush("TextBrush");
        ed.LineNumbersForeground = ThemeManager.Brush("EditorLineNumbersBrush");
        ed.TextArea.SelectionBrush = ThemeManager.Brush("EditorSelectionBrush");
        // A null selection foreground keeps the syntax colours visible inside a selection.
        ed.TextArea.SelectionForeground = null;
    }

    /// <summary>
    /// Sets the row and adds the child to the grid.
    /// </summary>
    private static void Place(Grid grid, UIElement child, int row)
    {
        Grid.SetRow(child, row);
        grid.Children.Add(child);
    }

    private static TextBlock Section(string text) => new()
    {
        Text = text,
        Margin = new Thickness(0, 0, 0, 3),
        Style = (Style)Application.Current.FindResource("SectionTitle"),
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    /// <summary>Kolumna „Źródło": „wbudowana" (szara), „wbudowana (zastąpiona)" (kursywa), „własna" (akcent).</summary>
    private static DataGridTemplateColumn SourceCol()
    {
        // The cell template is built from a factory in code: a TextBlock bound to Row.Source.
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(Row.Source)));
        text.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        // By default a user row uses the accent colour. BuiltIn turns it muted, and Overridden
        // turns it subtle italic. Overridden is listed last, so it wins when both are true.
        var own = new Style(typeof(TextBlock));
        own.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentTextBrush")));
        var builtIn = new DataTrigger { Binding = new Binding(nameof(Row.BuiltIn)), Value = true };
        builtIn.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedBrush")));
        var overridden = new DataTrigger { Binding = new Binding(nameof(Row.Overridden)), Value = true };
        overridden.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("SubtleBrush")));
        overridden.Setters.Add(new Setter(TextBlock.FontStyleProperty, FontStyles.Italic));
        own.Triggers.Add(builtIn);
        own.Triggers.Add(overridden);
        text.SetValue(FrameworkElement.StyleProperty, own);

        return new DataGridTemplateColumn
        {
            Header = "Źródło",
            Width = 110,
            SortMemberPath = nameof(Row.SortSource),
            CellTemplate = new DataTemplate { VisualTree = text },
        };
    }

    private static Border Card(UIElement child)
    {
        // Wraps a control in a rounded, themed border, used for the list and both editors.
        var border = new Border
        {
            Child = child,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(2),
        };
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        return border;
    }

    /// <summary>Przycisk dolnego paska: ikona Fluent + podpis, styl „narzędzie" (spójny z resztą okien).</summary>
    private static Button ToolButton(string glyph, string text, Action click, string tooltip, bool danger = false)
    {
        // A danger button gets its icon in the danger colour, and only the icon, not the label.
        var icon = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        if (danger) icon.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(icon);
        content.Children.Add(new TextBlock { Text = text, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        var button = new Button { Content = content, Style = (Style)Application.Current.FindResource("ToolButton"), ToolTip = tooltip };
        // The click only calls the given action. Any extra behaviour belongs in that action.
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Wbudowane są tylko do odczytu; „Duplikuj" tworzy ich własną kopię o tym samym kluczu, która je zastępuje.</summary>
    private sealed class Row(string key, string description, string body, bool builtIn) : INotifyPropertyChanged
    {
        /// <summary>
        /// Key and Description keep backing fields so their setters can skip unchanged values and
        /// raise PropertyChanged.
        /// </summary>
        private string _key = key;
        private string _description = description;

        public string Key { get => _key; set { if (_key != value) { _key = value; OnChanged(); } } }
        public string Description { get => _description; set { if (_description != value) { _description = value; OnChanged(); } } }
        /// <summary>
        /// Body raises no change notification. Nothing else is notified when it changes;
        /// UpdatePreview and Matches read it directly.
        /// </summary>
        public string Body { get; set; } = body;
        /// <summary>
        /// Fixed when the row is created. Only rows with BuiltIn false ever take edits.
        /// </summary>
        public bool BuiltIn { get; } = builtIn;

        public bool Overridden
        {
            get => _overridden;
            // Also notifies Source, because the "Źródło" column text depends on Overridden.
            set { if (_overridden != value) { _overridden = value; OnChanged(); OnChanged(nameof(Source)); } }
        }
        private bool _overridden;

        /// <summary>Źródło wstawki: „wbudowana", „wbudowana (zastąpiona)" (wstawka o tym samym kluczu w Twoich), „własna".</summary>
        public string Source => BuiltIn ? (Overridden ? "wbudowana (zastąpiona)" : "wbudowana") : "własna";

        /// <summary>Do sortowania: własne najpierw, potem wbudowane (alfabetycznie po kluczu we wszystkich przypadkach).</summary>
        public int SortSource => BuiltIn ? 1 : 0;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// With CallerMemberName, a call from a setter sends that property's name. Overridden
        /// passes nameof(Source) explicitly.
        /// </summary>
        private void OnChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
