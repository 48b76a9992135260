using System.Data;
using System.Globalization;
using System.Text;
using System.Windows.Data;
using System.Windows.Input;

namespace SqlManager;

/// <summary>
/// Jeden wynik zapytania w siatce: daty XL jako daty, nazwy obiektów przy GID, kopiowanie,
/// „Wczytaj kolejne”, prześwietlenie dokumentu i edycja komórek zapisywana jako UPDATE przez hosta.
/// </summary>
public sealed class ResultView : UserControl
{
    public static bool XlDates { get; set; } = true;
    public static bool XlDatesRaw { get; set; }
    public static bool ObjectNames { get; set; } = true;

    private readonly Func<List<ResultView>>? _allViews;
    private readonly IResultHost? _host;
    private readonly DataGrid _grid;
    private readonly TextBlock _status = new() { Margin = new Thickness(6, 2, 6, 2), VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _save = new() { Content = "Zapisz zmiany", Visibility = Visibility.Collapsed, Margin = new Thickness(4, 2, 0, 2), Padding = new Thickness(8, 1, 8, 1) };
    private readonly Dictionary<(int, int), string> _names = [];
    private EditTarget? _edit;

    public ResultView(DataTable table, Func<List<ResultView>>? allViews, IResultHost? host)
    {
        Table = table;
        _allViews = allViews;
        _host = host;
        _grid = new DataGrid
        {
            ItemsSource = table.DefaultView, IsReadOnly = true, AutoGenerateColumns = true, CanUserAddRows = false,
            CanUserDeleteRows = false, SelectionUnit = DataGridSelectionUnit.CellOrRowHeader,
            ClipboardCopyMode = DataGridClipboardCopyMode.ExcludeHeader, EnableColumnVirtualization = true,
            EnableRowVirtualization = true, HeadersVisibility = DataGridHeadersVisibility.All,
        };
        VirtualizingPanel.SetVirtualizationMode(_grid, VirtualizationMode.Recycling);
        _grid.AutoGeneratingColumn += Grid_AutoGeneratingColumn;
        _grid.ContextMenu = BuildMenu();
        _save.Click += async (_, _) => await SaveAsync();

        var more = new Button { Content = "Wczytaj kolejne", Margin = new Thickness(4, 2, 0, 2), Padding = new Thickness(8, 1, 8, 1),
                                Visibility = table.ExtendedProperties["more"] is true && host != null ? Visibility.Visible : Visibility.Collapsed };
        more.Click += async (_, _) => await _host!.LoadMoreAsync(this, Math.Max(1000, Table.Rows.Count * 2));
        _status.Text = $"{table.Rows.Count:N0} wierszy" + (table.ExtendedProperties["more"] is true ? " (są dalsze)" : "");
        var bar = new DockPanel();
        bar.Children.Add(more);
        bar.Children.Add(_save);
        bar.Children.Add(_status);
        DockPanel.SetDock(bar, Dock.Bottom);
        var root = new DockPanel();
        root.Children.Add(bar);
        root.Children.Add(_grid);
        Content = root;
        if (ObjectNames && host != null) Loaded += async (_, _) => await LoadObjectNamesAsync();
    }

    public DataTable Table { get; }

    /// <summary>Wartość jako literał T-SQL (do skryptów UPDATE i opisów kluczy).</summary>
    public static string SqlLiteral(object? value) => value switch
    {
        null or DBNull => "NULL",
        string s => "N'" + s.Replace("'", "''") + "'",
        bool b => b ? "1" : "0",
        DateTime d => "'" + d.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'",
        DateTimeOffset d => "'" + d.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture) + "'",
        Guid g => "'" + g.ToString("D") + "'",
        byte[] bytes => "0x" + Convert.ToHexString(bytes),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => "N'" + value.ToString()!.Replace("'", "''") + "'",
    };

    /// <summary>Wykres z bieżącego wyniku.</summary>
    public void ShowChart() => new ChartWindow(Table) { Owner = Window.GetWindow(this) }.Show();

    private string Database => Table.ExtendedProperties["db"] as string ?? "";

    /// <summary>Para GID kolumny szukana po nagłówkach (prawdziwych nazwach); zwraca nazwy kolumn tabeli (c0, c1, …).</summary>
    private (string TypColumn, string NumerColumn)? GidPair(string columnName)
    {
        var captions = Table.Columns.Cast<DataColumn>().Select(c => c.Caption).ToList();
        if (XlTypes.FindGidPair(captions, Table.Columns[columnName]?.Caption ?? "") is not { } pair) return null;
        return (Table.Columns[captions.IndexOf(pair.TypColumn)].ColumnName, Table.Columns[captions.IndexOf(pair.NumerColumn)].ColumnName);
    }

    private void Grid_AutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        var column = Table.Columns[e.PropertyName];
        if (column is null || e.Column is not DataGridBoundColumn bound) return;
        if (column.ColumnName.StartsWith("__")) { e.Cancel = true; return; }
        e.Column.Header = column.Caption.Replace("_", "__");
        var kind = XlTypes.GetDateKind(column.Caption);
        bool integer = column.DataType == typeof(int) || column.DataType == typeof(long) || column.DataType == typeof(short);
        if (XlDates && kind != XlDateKind.None && integer)
            bound.Binding = new Binding($"[{e.PropertyName}]") { Converter = new XlDateConverter(kind) };
        else if (ObjectNames && integer && GidPair(column.ColumnName) is { } pair
                 && column.ColumnName.Equals(pair.NumerColumn, StringComparison.OrdinalIgnoreCase))
            bound.Binding = new Binding(".") { Converter = new GidNameConverter(this, pair.TypColumn, pair.NumerColumn) };
        else if (column.DataType == typeof(DateTime))
            bound.Binding = new Binding($"[{e.PropertyName}]") { StringFormat = "yyyy-MM-dd HH:mm:ss.fff" };
    }

    private async Task LoadObjectNamesAsync()
    {
        var keys = new HashSet<(int, int)>();
        foreach (DataColumn c in Table.Columns)
        {
            if (GidPair(c.ColumnName) is not { } pair || !c.ColumnName.Equals(pair.NumerColumn, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (DataRow row in Table.Rows.Cast<DataRow>().Take(5000))
                if (row[pair.TypColumn] is IConvertible t && row[pair.NumerColumn] is IConvertible n and not DBNull)
                    keys.Add((Convert.ToInt32(t, CultureInfo.InvariantCulture), Convert.ToInt32(n, CultureInfo.InvariantCulture)));
        }
        if (keys.Count == 0) return;
        try
        {
            foreach (var kv in await _host!.ResolveObjectNamesAsync(Database, keys)) _names[kv.Key] = kv.Value;
            _grid.Items.Refresh();
        }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.SqlClient.SqlException) { }
    }

    private ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();
        MenuItem Item(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
            return item;
        }
        Item("Kopiuj", () => Copy(false));
        Item("Kopiuj z nagłówkami", () => Copy(true));
        Item("Kopiuj jako IN (…)", CopyAsIn);
        menu.Items.Add(new Separator());
        var xray = Item("Prześwietl dokument", OpenXRay);
        var edit = Item("Edytuj wartości…", async () => await BeginEditAsync());
        var chart = Item("Wykres…", ShowChart);
        var compare = new MenuItem { Header = "Porównaj z" };
        menu.Items.Add(compare);
        menu.Opened += (_, _) =>
        {
            compare.Items.Clear();
            foreach (var other in _allViews?.Invoke().Where(v => v != this) ?? [])
            {
                var item = new MenuItem { Header = other.Table.TableName };
                item.Click += (_, _) => new ResultCompareWindow(this, Table, Table.TableName, other.Table, other.Table.TableName).Show();
                compare.Items.Add(item);
            }
            compare.IsEnabled = compare.Items.Count > 0;
            xray.IsEnabled = _host != null && CurrentGid() != null;
            edit.IsEnabled = _host != null && _edit == null;
            chart.IsEnabled = Table.Rows.Count > 0;
        };
        return menu;
    }

    private void Copy(bool headers)
    {
        _grid.ClipboardCopyMode = headers ? DataGridClipboardCopyMode.IncludeHeader : DataGridClipboardCopyMode.ExcludeHeader;
        ApplicationCommands.Copy.Execute(null, _grid);
        _grid.ClipboardCopyMode = DataGridClipboardCopyMode.ExcludeHeader;
    }

    private void CopyAsIn()
    {
        var values = _grid.SelectedCells.Select(c => c.Item is DataRowView r && c.Column?.SortMemberPath is { } p ? r[p] : null)
            .Where(v => v is not null and not DBNull).Distinct().Select(SqlLiteral).ToList();
        if (values.Count > 0) try { Clipboard.SetText("IN (" + string.Join(", ", values) + ")"); } catch (System.Runtime.InteropServices.ExternalException) { }
    }

    /// <summary>GID (typ, numer) z wiersza i kolumny zaznaczonej komórki.</summary>
    private (int Typ, int Numer)? CurrentGid()
    {
        if (_grid.CurrentCell.Item is not DataRowView row || _grid.CurrentCell.Column?.SortMemberPath is not { } column) return null;
        if (GidPair(column) is not { } pair) return null;
        if (row[pair.TypColumn] is not IConvertible t || row[pair.NumerColumn] is not IConvertible n || t is DBNull || n is DBNull) return null;
        return (Convert.ToInt32(t, CultureInfo.InvariantCulture), Convert.ToInt32(n, CultureInfo.InvariantCulture));
    }

    private void OpenXRay()
    {
        if (CurrentGid() is { } gid) _host!.OpenXRay(Database, gid.Typ, gid.Numer);
    }

    private async Task BeginEditAsync()
    {
        var target = await _host!.ResolveEditTargetAsync(Table);
        if (target.Error != null)
        {
            MessageBox.Show(Window.GetWindow(this)!, target.Error, "Edycja wyniku", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _edit = target;
        Table.AcceptChanges();
        foreach (var c in _grid.Columns)
            c.IsReadOnly = c.SortMemberPath is { } p && (target.KeyColumns.Contains(Table.Columns[p]!.Caption) || target.ReadOnlyColumns.Contains(Table.Columns[p]!.Caption));
        _grid.IsReadOnly = false;
        _save.Visibility = Visibility.Visible;
        _status.Text = "Edycja: " + target.FullName + " – zmienione komórki zapisz przyciskiem „Zapisz zmiany”.";
    }

    private async Task SaveAsync()
    {
        if (_edit is not { } target) return;
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        var updates = new List<RowUpdate>();
        var script = new StringBuilder();
        foreach (DataRow row in Table.Rows)
        {
            if (row.RowState != DataRowState.Modified) continue;
            var set = Table.Columns.Cast<DataColumn>()
                .Where(c => !Equals(row[c, DataRowVersion.Original], row[c, DataRowVersion.Current]))
                .Select(c => (c.Caption, (object?)(row[c] is DBNull ? null : row[c]))).ToList();
            if (set.Count == 0) continue;
            var key = target.KeyColumns.Select(k => (k, (object?)row[Table.Columns.Cast<DataColumn>().First(c => c.Caption == k), DataRowVersion.Original])).ToList();
            updates.Add(new RowUpdate(set, key));
            script.AppendLine($"UPDATE {target.FullName} SET {string.Join(", ", set.Select(s => $"[{s.Item1}] = {SqlLiteral(s.Item2)}"))}")
                  .AppendLine($"WHERE {string.Join(" AND ", key.Select(k => $"[{k.Item1}] = {SqlLiteral(k.Item2)}"))};");
        }
        if (updates.Count == 0) { _status.Text = "Brak zmian do zapisania."; return; }
        if (!await _host!.SaveEditsAsync(target, updates, script.ToString())) return;
        Table.AcceptChanges();
        _status.Text = $"Zapisano zmiany w {updates.Count} wierszach.";
    }

    /// <summary>Liczba dni / sekund XL pokazana jako data (z liczbą, gdy <see cref="XlDatesRaw"/>).</summary>
    private sealed class XlDateConverter(XlDateKind kind) : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not IConvertible c || value is DBNull) return value;
            long raw = c.ToInt64(CultureInfo.InvariantCulture);
            if (XlTypes.ToDateTime(kind, raw) is not { } date) return value;
            var text = date.TimeOfDay == TimeSpan.Zero ? date.ToString("yyyy-MM-dd") : date.ToString("yyyy-MM-dd HH:mm:ss");
            return XlDatesRaw ? $"{text} ({raw})" : text;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
    }

    /// <summary>Numer GID z nazwą obiektu odczytaną przez hosta.</summary>
    private sealed class GidNameConverter(ResultView view, string typColumn, string numerColumn) : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not DataRowView row || row[numerColumn] is DBNull) return null;
            var numer = row[numerColumn];
            if (row[typColumn] is IConvertible t && t is not DBNull && numer is IConvertible n
                && view._names.TryGetValue((t.ToInt32(CultureInfo.InvariantCulture), n.ToInt32(CultureInfo.InvariantCulture)), out var name))
                return $"{numer}  ({name})";
            return numer;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
