using System.Data;
using System.Globalization;

namespace SqlManager;

/// <summary>
/// Wykres z wyniku zapytania: kategoria (tekst lub data grupowana dniem/miesiącem/rokiem),
/// wartości liczbowe agregowane, rodzaj wykresu, najwyżej N kategorii z resztą jako „Pozostałe”.
/// </summary>
internal sealed class ChartWindow : Window
{
    public static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    private readonly DataTable _table;
    private readonly ChartOptions _options = new() { Limit = true };
    private readonly ChartView _view = new();

    public ChartWindow(DataTable table)
    {
        _table = table;
        Title = "Wykres – " + table.TableName;
        Width = 900;
        Height = 560;
        var columns = table.Columns.Cast<DataColumn>().Where(c => !c.ColumnName.StartsWith("__")).ToList();
        var numeric = columns.Where(c => IsNumeric(c.DataType)).ToList();
        _options.Category = columns.FirstOrDefault(c => !IsNumeric(c.DataType))?.ColumnName ?? columns.FirstOrDefault()?.ColumnName;
        _options.Values = numeric.Select(c => c.ColumnName).Where(n => n != _options.Category).Take(1).ToList();
        if (_options.Values.Count > 0) _options.Agg = Agg.Sum;

        var bar = new WrapPanel { Margin = new Thickness(6) };
        ComboBox Combo(string label, IEnumerable<object> items, object? selected, Action<object?> set, string? display = null)
        {
            bar.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) });
            var combo = new ComboBox { ItemsSource = items.ToList(), SelectedItem = selected, DisplayMemberPath = display, MinWidth = 110 };
            combo.SelectionChanged += (_, _) => { set(combo.SelectedItem); Rebuild(); };
            bar.Children.Add(combo);
            return combo;
        }
        Combo("Kategoria", columns, columns.FirstOrDefault(c => c.ColumnName == _options.Category), v => _options.Category = (v as DataColumn)?.ColumnName, nameof(DataColumn.Caption));
        var rows = new DataColumn("(liczba wierszy)");
        Combo("Wartość", numeric.Prepend(rows), numeric.FirstOrDefault(c => _options.Values.Contains(c.ColumnName)) ?? rows,
              v => { _options.Values = v is DataColumn c && numeric.Contains(c) ? [c.ColumnName] : []; if (_options.Values.Count == 0) _options.Agg = Agg.Count; }, nameof(DataColumn.Caption));
        Combo("Funkcja", Enum.GetValues<Agg>().Cast<object>(), _options.Agg, v => _options.Agg = v is Agg a ? a : Agg.Count);
        Combo("Rodzaj", Enum.GetValues<ChartKind>().Distinct().Cast<object>(), _options.Kind, v => _options.Kind = v is ChartKind k ? k : ChartKind.Column);
        Combo("Daty wg", Enum.GetValues<DateGroup>().Cast<object>(), _options.Group, v => _options.Group = v is DateGroup g ? g : DateGroup.Month);

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(_view);
        Content = root;
        Rebuild();
    }

    private static bool IsNumeric(Type t) => t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)
                                          || t == typeof(decimal) || t == typeof(double) || t == typeof(float);

    private void Rebuild() => _view.Data = Build(_table, _options);

    /// <summary>Dane wykresu: wiersze pogrupowane po kategorii, wartości zagregowane; kolumny wskazane nazwami (ColumnName), opisane nagłówkami (Caption).</summary>
    internal static ChartData Build(DataTable table, ChartOptions o)
    {
        DataColumn? Column(string? name) => name is null ? null : table.Columns[name];
        var d = new ChartData { Kind = o.Kind, Title = table.TableName, Group = o.Group };
        if (Column(o.Category) is not { } category) { d.Empty = "Brak kolumny kategorii."; return d; }
        d.TimeAxis = category.DataType == typeof(DateTime);
        var valueName = o.Values.FirstOrDefault();
        var valueColumn = Column(valueName);
        var groups = new Dictionary<string, (long Time, List<double> Values)>();
        foreach (DataRow row in table.Rows)
        {
            var key = row[category];
            string label;
            long time = 0;
            if (key is DateTime dt)
            {
                var start = o.Group switch { DateGroup.Year => new DateTime(dt.Year, 1, 1), DateGroup.Month => new DateTime(dt.Year, dt.Month, 1), _ => dt.Date };
                time = start.Ticks;
                label = start.ToString(o.Group switch { DateGroup.Year => "yyyy", DateGroup.Month => "yyyy-MM", _ => "yyyy-MM-dd" }, Pl);
            }
            else label = key is DBNull ? "(NULL)" : Convert.ToString(key, Pl) ?? "";
            if (!groups.TryGetValue(label, out var g)) groups[label] = g = (time, []);
            if (valueName is null) g.Values.Add(1);
            else if (row[valueColumn!] is not DBNull and { } v) g.Values.Add(Convert.ToDouble(v, CultureInfo.InvariantCulture));
        }
        if (groups.Count == 0) { d.Empty = "Wynik nie zawiera wierszy."; return d; }
        var items = groups.Select(kv => (Label: kv.Key, kv.Value.Time, Value: Aggregate(o.Agg, kv.Value.Values))).ToList();
        items = d.TimeAxis ? items.OrderBy(i => i.Time).ToList()
              : o.SortByValue || o.Limit ? items.OrderByDescending(i => i.Value ?? double.MinValue).ToList() : items;
        var rest = !d.TimeAxis && o.Limit && items.Count > o.LimitN ? items.Skip(o.LimitN).ToList() : [];
        if (rest.Count > 0) items = items.Take(o.LimitN).ToList();
        var values = items.Select(i => i.Value).ToList();
        foreach (var i in items) { d.Labels.Add(i.Label); d.IsRest.Add(false); if (d.TimeAxis) d.Times.Add(i.Time); }
        if (rest.Count > 0 && o.Rest && o.Agg is Agg.Sum or Agg.Count)
        {
            d.Labels.Add($"Pozostałe ({rest.Count})");
            d.IsRest.Add(true);
            values.Add(rest.Sum(r => r.Value ?? 0));
        }
        var name = valueName is null ? "Liczba wierszy" : $"{o.Agg}({valueColumn!.Caption})";
        d.Subtitle = $"{name} wg {category.Caption}";
        d.Series.Add(new SeriesData { Name = name, Values = [.. values], Decimals = values.All(v => v is null || Fmt.IsInteger(v.Value)) ? 0 : 2 });
        return d;
    }

    private static double? Aggregate(Agg agg, List<double> values) => values.Count == 0 && agg != Agg.Count ? null : agg switch
    {
        Agg.Count => values.Count,
        Agg.Avg => values.Average(),
        Agg.Min => values.Min(),
        Agg.Max => values.Max(),
        _ => values.Sum(),
    };
}
