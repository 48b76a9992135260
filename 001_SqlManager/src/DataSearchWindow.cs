namespace SqlManager;

/// <summary>
/// Szukaj wartości w danych: wpisana wartość (liczba, data, GUID, tekst) szukana we wszystkich
/// pasujących kolumnach tabel wybranej bazy; trafienie otwiera zapytanie z wierszami w karcie.
/// </summary>
public sealed class DataSearchWindow : Window
{
    private readonly Func<string, string?> _connectionStringFor;
    private readonly Action<string, string, bool> _open;
    private readonly TextBox _value = new() { MinWidth = 260, Margin = new Thickness(0, 0, 6, 0) };
    private readonly ComboBox _database = new() { MinWidth = 160, Margin = new Thickness(0, 0, 6, 0) };
    private readonly ComboBox _mode = new() { ItemsSource = new[] { "zawiera", "równe", "zaczyna się od" }, SelectedIndex = 0, Margin = new Thickness(0, 0, 6, 0) };
    private readonly CheckBox _numbersInText = new() { Content = "liczby także w tekście", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
    private readonly CheckBox _max = new() { Content = "także pola (max)", VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _search = new() { Content = "Szukaj", IsDefault = true, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
    private readonly DataGrid _hits = new() { AutoGenerateColumns = false, IsReadOnly = true, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 6, 0, 0) };
    private CancellationTokenSource? _cts;
    private (DataSearchValue Value, DataSearchOptions Options)? _last;

    public DataSearchWindow(DependencyObject owner, string profileName, IReadOnlyList<string> databases, string? currentDatabase,
                            Func<string, string?> connectionStringFor, Action<string, string, bool> open, string? text)
    {
        _connectionStringFor = connectionStringFor;
        _open = open;
        SqlensHost.SetOwner(this, owner);
        Icon = SqlensHost.IconFor(owner);
        Title = "Szukaj wartości w danych – " + profileName;
        Width = 900;
        Height = 600;
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        _value.Text = text ?? "";
        _database.ItemsSource = databases;
        _database.SelectedItem = currentDatabase ?? databases.FirstOrDefault();

        var bar = new WrapPanel();
        bar.Children.Add(_value);
        bar.Children.Add(_database);
        bar.Children.Add(_mode);
        bar.Children.Add(_numbersInText);
        bar.Children.Add(_max);
        bar.Children.Add(_search);
        _hits.Columns.Add(new DataGridTextColumn { Header = "Tabela", Binding = new Binding(nameof(DataSearchTableHit.TableDisplay)), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        _hits.Columns.Add(new DataGridTextColumn { Header = "Wiersze z wartością", Binding = new Binding(nameof(DataSearchTableHit.Hits)) { StringFormat = "N0" } });
        _hits.Columns.Add(new DataGridTextColumn { Header = "Kolumny", Binding = new Binding(nameof(DataSearchTableHit.ColumnsText)), Width = new DataGridLength(3, DataGridLengthUnitType.Star) });
        _hits.MouseDoubleClick += (_, e) => { if (e.OriginalSource is DependencyObject d && FindParent<DataGridRow>(d) != null) OpenSelected(); };
        _search.Click += async (_, _) => await SearchAsync();
        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(_status);
        root.Children.Add(_hits);
        Content = root;
        Closed += (_, _) => _cts?.Cancel();
        Loaded += (_, _) => _value.Focus();
    }

    private async Task SearchAsync()
    {
        if (_cts != null) { _cts.Cancel(); return; }
        var value = DataSearchValue.Parse(_value.Text, 0, out var error);
        if (value is null) { _status.Text = error; return; }
        if (_database.SelectedItem is not string db || _connectionStringFor(db) is not { } cs) return;
        var options = new DataSearchOptions
        {
            Mode = _mode.SelectedIndex switch { 1 => DataSearchMode.Exact, 2 => DataSearchMode.StartsWith, _ => DataSearchMode.Contains },
            NumbersInText = _numbersInText.IsChecked == true,
            IncludeMax = _max.IsChecked == true,
        };
        _last = (value, options);
        var hits = new System.Collections.ObjectModel.ObservableCollection<DataSearchTableHit>();
        _hits.ItemsSource = hits;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _search.Content = "Przerwij";
        try
        {
            await using var cn = await DataSearchEngine.OpenAsync(cs, ct);
            var tables = await DataSearchEngine.LoadTablesAsync(cs, db, new DataSearchTableFilter(), ct);
            int done = 0;
            foreach (var table in tables)
            {
                ct.ThrowIfCancellationRequested();
                _status.Text = $"{value.KindText}: tabela {++done} z {tables.Count} – {table.Schema}.{table.Name}";
                var preds = DataSearchEngine.BuildPredicates(table, value, options);
                if (await DataSearchEngine.SearchTableAsync(cn, table, preds, value, options.Mode, 120, ct) is { } hit) hits.Add(hit);
            }
            _status.Text = $"Przeszukano {tables.Count} tabel – tabele z wartością: {hits.Count}. Dwuklik otwiera wiersze.";
        }
        catch (OperationCanceledException) { _status.Text = $"Przerwano – tabele z wartością: {hits.Count}."; }
        catch (Microsoft.Data.SqlClient.SqlException ex) { _status.Text = "Błąd: " + ex.Message; }
        finally
        {
            _cts.Dispose();
            _cts = null;
            _search.Content = "Szukaj";
        }
    }

    private void OpenSelected()
    {
        if (_hits.SelectedItem is not DataSearchTableHit hit || _last is not { } last) return;
        _open($"Wartość w {hit.TableDisplay}", DataSearchEngine.BuildRowsSql(hit, hit.Columns, last.Value, last.Options), true);
    }
}
