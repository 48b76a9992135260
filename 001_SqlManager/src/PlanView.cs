using System.Globalization;
using System.Xml.Linq;

namespace SqlManager;

/// <summary>
/// Plan wykonania (showplan XML) jako drzewo operatorów: koszt, szacowane (i rzeczywiste) wiersze,
/// obiekt; propozycje brakujących indeksów otwierane jako skrypt; zapis planu do pliku .sqlplan.
/// </summary>
public sealed class PlanView : UserControl
{
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/sqlserver/2004/07/showplan";

    public PlanView(IReadOnlyList<string> plans, bool actual, Action<string, string> openScript)
    {
        var root = new DockPanel();
        var bar = new WrapPanel { Margin = new Thickness(4) };
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        var tree = new TreeView { BorderThickness = new Thickness(0) };
        root.Children.Add(tree);
        Content = root;

        for (int i = 0; i < plans.Count; i++)
        {
            var xml = plans[i];
            var save = new Button { Content = plans.Count > 1 ? $"Zapisz plan {i + 1}…" : "Zapisz plan…", Margin = new Thickness(0, 0, 6, 0) };
            save.Click += (_, _) => Save(xml);
            bar.Children.Add(save);
            foreach (var (title, script) in MissingIndexScripts(xml))
            {
                var b = new Button { Content = title, Margin = new Thickness(0, 0, 6, 0) };
                b.Click += (_, _) => openScript(title, script);
                bar.Children.Add(b);
            }
            XElement doc;
            try { doc = XElement.Parse(xml); }
            catch (System.Xml.XmlException ex) { tree.Items.Add(new TreeViewItem { Header = "Nieczytelny plan: " + ex.Message }); continue; }
            foreach (var stmt in doc.Descendants(Ns + "StmtSimple"))
            {
                var item = new TreeViewItem { Header = OneLine((string?)stmt.Attribute("StatementText") ?? "Instrukcja"), IsExpanded = true, FontWeight = FontWeights.SemiBold };
                double total = Double(stmt.Attribute("StatementSubTreeCost"));
                foreach (var op in stmt.Descendants(Ns + "QueryPlan").Elements(Ns + "RelOp"))
                    item.Items.Add(Node(op, total, actual));
                tree.Items.Add(item);
            }
        }
    }

    private static TreeViewItem Node(XElement op, double total, bool actual)
    {
        double cost = Double(op.Attribute("EstimatedTotalSubtreeCost"));
        var text = $"{op.Attribute("PhysicalOp")?.Value} ({op.Attribute("LogicalOp")?.Value})"
                 + (total > 0 ? $" · {cost / total:P0}" : "")
                 + $" · szac. wiersze {Double(op.Attribute("EstimateRows")).ToString("N0", CultureInfo.CurrentCulture)}";
        if (actual && op.Element(Ns + "RunTimeInformation") is { } rt)
            text += $" · wiersze {rt.Elements(Ns + "RunTimeCountersPerThread").Sum(t => Double(t.Attribute("ActualRows"))).ToString("N0", CultureInfo.CurrentCulture)}";
        if (op.Descendants(Ns + "Object").FirstOrDefault() is { } obj)
            text += " · " + string.Join(".", new[] { "Schema", "Table", "Index" }.Select(a => (string?)obj.Attribute(a)).Where(s => !string.IsNullOrEmpty(s)));
        var item = new TreeViewItem { Header = text, IsExpanded = true, FontWeight = FontWeights.Normal };
        // Child operators sit below this one, possibly inside operator-specific elements.
        foreach (var child in op.Elements().SelectMany(e => e.Name == Ns + "RelOp" ? [e] : e.Elements(Ns + "RelOp")))
            item.Items.Add(Node(child, total, actual));
        return item;
    }

    /// <summary>Brakujące indeksy z planu jako skrypty CREATE INDEX (kolumny równości, nierówności, INCLUDE).</summary>
    public static List<(string Title, string Script)> MissingIndexScripts(string xml)
    {
        var list = new List<(string, string)>();
        XElement doc;
        try { doc = XElement.Parse(xml); } catch (System.Xml.XmlException) { return list; }
        foreach (var group in doc.Descendants(Ns + "MissingIndexGroup"))
            foreach (var index in group.Elements(Ns + "MissingIndex"))
            {
                List<string> Cols(string usage) => index.Elements(Ns + "ColumnGroup").Where(g => (string?)g.Attribute("Usage") == usage)
                    .SelectMany(g => g.Elements(Ns + "Column")).Select(c => (string)c.Attribute("Name")!).ToList();
                var keys = Cols("EQUALITY").Concat(Cols("INEQUALITY")).ToList();
                if (keys.Count == 0) continue;
                var include = Cols("INCLUDE");
                var table = $"{index.Attribute("Schema")?.Value}.{index.Attribute("Table")?.Value}";
                var name = "IX_" + index.Attribute("Table")?.Value.Trim('[', ']') + "_" + string.Join("_", keys.Select(k => k.Trim('[', ']')));
                var impact = Double(group.Attribute("Impact"));
                var script = $"USE {index.Attribute("Database")?.Value};{Environment.NewLine}"
                           + $"CREATE NONCLUSTERED INDEX [{name}] ON {table} ({string.Join(", ", keys)})"
                           + (include.Count > 0 ? $" INCLUDE ({string.Join(", ", include)})" : "") + ";";
                list.Add(($"Brakujący indeks {table} (wpływ {impact.ToString("0.#", CultureInfo.CurrentCulture)}%)", script));
            }
        return list;
    }

    private static double Double(XAttribute? a)
        => a != null && double.TryParse(a.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    private static string OneLine(string s)
    {
        s = string.Join(" ", s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return s.Length > 200 ? s[..200] + "…" : s;
    }

    private void Save(string xml)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Plan wykonania (*.sqlplan)|*.sqlplan", DefaultExt = ".sqlplan", FileName = "plan.sqlplan" };
        if (dlg.ShowDialog(Window.GetWindow(this)) == true) System.IO.File.WriteAllText(dlg.FileName, xml);
    }
}
