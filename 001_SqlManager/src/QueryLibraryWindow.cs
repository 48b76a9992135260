using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;

namespace SqlManager;

/// <summary>
/// Biblioteka zapytań: wbudowane szablony i własne zapytania w folderach, wyszukiwanie, podgląd SQL,
/// otwarcie w edytorze lub wykonanie (z oknem parametrów), usuwanie własnych, eksport i import.
/// </summary>
public sealed class QueryLibraryWindow : Window
{
    private readonly Action<LibraryQuery, bool> _open;
    private readonly TextBox _search = new() { Margin = new Thickness(0, 0, 0, 6) };
    private readonly ListBox _list = new() { DisplayMemberPath = nameof(Item.Text) };
    private readonly TextEditor _preview = new() { IsReadOnly = true, ShowLineNumbers = true, WordWrap = true };
    private readonly TextBlock _description = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };

    private sealed record Item(LibraryQuery Query, string Text);

    /// <param name="open">Otwiera zapytanie w edytorze; drugi argument – od razu wykonać.</param>
    /// <param name="sqlToSave">Tekst z edytora do zapisania w bibliotece pod nazwą wpisaną w oknie.</param>
    public QueryLibraryWindow(DependencyObject owner, Action<LibraryQuery, bool> open, string? sqlToSave = null)
    {
        _open = open;
        SqlensHost.SetOwner(this, owner);
        Icon = SqlensHost.IconFor(owner);
        Title = "Biblioteka zapytań";
        Width = 980;
        Height = 620;
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        _preview.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("TSQL");
        ApplyEditorTheme(_preview);

        var left = new DockPanel { Margin = new Thickness(10) };
        if (sqlToSave != null)
        {
            var name = new TextBox { ToolTip = "Nazwa zapisywanego zapytania" };
            var save = new Button { Content = "Zapisz w bibliotece", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
            save.Click += (_, _) => { if (name.Text.Trim() is { Length: > 0 } n) QueryLibrary.SaveUser(new LibraryQuery { Name = n, Sql = sqlToSave }); };
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(save, Dock.Right);
            row.Children.Add(save);
            row.Children.Add(name);
            DockPanel.SetDock(row, Dock.Top);
            left.Children.Add(row);
        }
        DockPanel.SetDock(_search, Dock.Top);
        left.Children.Add(_search);
        left.Children.Add(_list);
        var buttons = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        Button B(string text, Action action)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(8, 2, 8, 2) };
            b.Click += (_, _) => action();
            buttons.Children.Add(b);
            return b;
        }
        B("Wstaw do edytora", () => Open(false));
        B("Wykonaj", () => Open(true));
        var delete = B("Usuń", Delete);
        B("Eksport…", Export);
        B("Import…", Import);
        var right = new DockPanel { Margin = new Thickness(0, 10, 10, 10) };
        DockPanel.SetDock(_description, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        right.Children.Add(_description);
        right.Children.Add(buttons);
        right.Children.Add(_preview);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        Content = grid;

        _search.TextChanged += (_, _) => Reload();
        _list.SelectionChanged += (_, _) =>
        {
            var q = (_list.SelectedItem as Item)?.Query;
            _preview.Text = q?.Sql ?? "";
            _description.Text = q?.Description ?? "";
            delete.IsEnabled = q is { BuiltIn: false };
        };
        _list.MouseDoubleClick += (_, _) => Open(false);
        QueryLibrary.Changed += Reload;
        ThemeManager.Changed += OnThemeChanged;
        Closed += (_, _) => { QueryLibrary.Changed -= Reload; ThemeManager.Changed -= OnThemeChanged; };
        Reload();
    }

    /// <summary>Kolory edytora SQL z bieżącego motywu.</summary>
    public static void ApplyEditorTheme(TextEditor editor)
    {
        editor.Background = ThemeManager.Brush("EditorBackgroundBrush");
        editor.Foreground = ThemeManager.Brush("TextBrush");
        editor.LineNumbersForeground = ThemeManager.Brush("EditorLineNumbersBrush");
        editor.TextArea.SelectionBrush = ThemeManager.Brush("EditorSelectionBrush");
        editor.TextArea.Caret.CaretBrush = ThemeManager.Brush("TextBrush");
        editor.TextArea.TextView.Redraw();
    }

    private void OnThemeChanged() => ApplyEditorTheme(_preview);

    private void Reload()
    {
        var text = _search.Text.Trim();
        var keep = (_list.SelectedItem as Item)?.Query.Id;
        var items = QueryLibrary.All()
            .Where(q => text.Length == 0 || q.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                        || q.Folder.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                        || (q.Description ?? "").Contains(text, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(q => q.Folder, StringComparer.CurrentCultureIgnoreCase).ThenBy(q => q.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(q => new Item(q, (q.Folder.Length > 0 ? q.Folder + " › " : "") + q.Name + (q.BuiltIn ? "" : "  ★"))).ToList();
        _list.ItemsSource = items;
        _list.SelectedItem = items.FirstOrDefault(i => i.Query.Id == keep) ?? items.FirstOrDefault();
    }

    private void Open(bool execute)
    {
        if (_list.SelectedItem is Item item) _open(item.Query, execute);
    }

    private void Delete()
    {
        if (_list.SelectedItem is not Item { Query.BuiltIn: false } item) return;
        if (MessageBox.Show(this, $"Usunąć zapytanie „{item.Query.Name}”?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            QueryLibrary.DeleteUser([item.Query.Id]);
    }

    private void Export()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Biblioteka zapytań (*.json)|*.json", FileName = "biblioteka.json" };
        if (dlg.ShowDialog(this) == true) QueryLibrary.Export(dlg.FileName, QueryLibrary.LoadUser());
    }

    private void Import()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Biblioteka zapytań (*.json)|*.json" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var (imported, skipped) = QueryLibrary.Import(dlg.FileName);
            MessageBox.Show(this, $"Zaimportowano: {imported}, pominięto: {skipped}.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
