namespace SqlManager;

/// <summary>
/// Rentgen dokumentu ERP: wyszukanie po numerze lub GID, fakty, dokumenty powiązane (przejście
/// dwuklikiem) i sekcje (pozycje, płatności, opisy…) jako wyniki z przyciskiem „Skrypt”.
/// </summary>
public sealed class XRayWindow : Window
{
    private readonly IResultHost _host;
    private readonly Func<string, string> _connectionStringFor;
    private readonly TextBox _search = new() { MinWidth = 260, Margin = new Thickness(0, 0, 6, 0) };
    private readonly ListBox _candidates = new() { MaxHeight = 140, Visibility = Visibility.Collapsed, DisplayMemberPath = "Label" };
    private readonly TextBlock _title = new() { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 4) };
    private readonly ItemsControl _facts = new();
    private readonly ListBox _links = new() { MaxHeight = 160, DisplayMemberPath = "Label" };
    private readonly TabControl _sections = new();
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 4, 0, 0) };
    private string _database = "";
    /// <summary>
    /// Each search or load goes through Restart, which cancels the previous request, and closing
    /// the window cancels the pending one.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// A GID pair with the text shown through DisplayMemberPath "Label" in both the candidate list
    /// and the links list.
    /// </summary>
    private sealed record Entry(int Typ, int Numer, string Label);

    public XRayWindow(DependencyObject owner, IResultHost host, Func<string, string> connectionStringFor)
    {
        _host = host;
        _connectionStringFor = connectionStringFor;
        SqlensHost.SetOwner(this, owner);
        Icon = SqlensHost.IconFor(owner);
        Title = "Rentgen dokumentu";
        Width = 1100;
        Height = 760;
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        _status.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");

        var find = new Button { Content = "Szukaj", IsDefault = true, Padding = new Thickness(10, 2, 10, 2) };
        // The search runs against the database of the most recent Search or LoadAsync call.
        find.Click += (_, _) => Search(_database, _search.Text);
        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        bar.Children.Add(new TextBlock { Text = "Numer dokumentu lub GID (typ:numer):", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        bar.Children.Add(_search);
        bar.Children.Add(find);
        // Double-clicking a candidate or a linked document loads it into this same window and
        // replaces everything it shows.
        _candidates.MouseDoubleClick += async (_, _) => { if (_candidates.SelectedItem is Entry c) await LoadAsync(_database, c.Typ, c.Numer); };
        _links.MouseDoubleClick += async (_, _) => { if (_links.SelectedItem is Entry l) await LoadAsync(_database, l.Typ, l.Numer); };

        var top = new StackPanel { Margin = new Thickness(12, 10, 12, 0) };
        top.Children.Add(bar);
        top.Children.Add(_candidates);
        top.Children.Add(_title);
        var split = new Grid();
        split.ColumnDefinitions.Add(new ColumnDefinition());
        split.ColumnDefinitions.Add(new ColumnDefinition());
        var links = new DockPanel { Margin = new Thickness(8, 0, 0, 0) };
        var linksTitle = new TextBlock { Text = "POWIĄZANE" };
        linksTitle.SetResourceReference(StyleProperty, "SectionTitle");
        DockPanel.SetDock(linksTitle, Dock.Top);
        links.Children.Add(linksTitle);
        links.Children.Add(_links);
        Grid.SetColumn(links, 1);
        split.Children.Add(_facts);
        split.Children.Add(links);
        top.Children.Add(split);
        top.Children.Add(_status);
        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        _sections.Margin = new Thickness(12, 8, 12, 12);
        root.Children.Add(_sections);
        Content = root;
        Closed += (_, _) => _cts?.Cancel();
    }

    /// <summary>Wyszukanie: jeden trafiony obiekt od razu otwarty, kilku – lista do wyboru.</summary>
    public async void Search(string database, string text)
    {
        _database = database;
        _search.Text = text;
        // Blank text only focuses the box, and a request that is already running is not cancelled,
        // because Restart comes after this check.
        if (string.IsNullOrWhiteSpace(text)) { _search.Focus(); return; }
        var ct = Restart();
        _status.Text = "Szukanie…";
        try
        {
            var found = await XlXRay.FindAsync(_connectionStringFor(database), text, ct);
            // The list is always refilled, but it is shown only for more than one hit. With
            // exactly one hit the document is opened directly.
            _candidates.ItemsSource = found.Select(c => new Entry(c.Typ, c.Numer, $"{c.Name}   ({c.TypeLabel}, GID {c.Typ}:{c.Numer})")).ToList();
            _candidates.Visibility = found.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            _status.Text = found.Count == 0 ? "Nie znaleziono dokumentu." : found.Count > 1 ? $"Znaleziono {found.Count} – wybierz dwuklikiem." : "";
            // LoadAsync calls Restart and so cancels this search's token, but the search has
            // already finished by then.
            if (found.Count == 1) await LoadAsync(database, found[0].Typ, found[0].Numer);
        }
        catch (Exception ex) when (ex is Microsoft.Data.SqlClient.SqlException or InvalidOperationException or OperationCanceledException)
        {
            // A cancelled request is one replaced by a newer request or ended by closing the
            // window. Its error is not shown, so it cannot overwrite the newer request's status.
            if (!ct.IsCancellationRequested) _status.Text = "Błąd: " + ex.Message;
        }
    }

    public async Task LoadAsync(string database, int typ, int numer)
    {
        _database = database;
        var ct = Restart();
        _status.Text = "Wczytywanie…";
        try
        {
            var r = await XlXRay.LoadAsync(_connectionStringFor(database), database, typ, numer, ct);
            _title.Text = $"{r.Name}  ·  {r.TypeLabel}  ·  GID {r.Typ}:{r.Numer}";
            _facts.ItemsSource = r.Facts.Select(f => $"{f.Label}: {f.Value}").ToList();
            _links.ItemsSource = r.Links.Select(l => new Entry(l.Typ, l.Numer, $"{l.Name}  ({l.TypeLabel}; {string.Join(", ", l.Roles)})")).ToList();
            _sections.Items.Clear();
            foreach (var s in r.Sections)
            {
                var script = new Button { Content = "Skrypt", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 4) };
                // Each Skrypt button builds its script from its own section together with the typ,
                // numer and name of the loaded document.
                var section = s.Section;
                script.Click += (_, _) => _host.OpenQuery(section.Title, XlXRay.ScriptFor(section, r.Typ, r.Numer, r.Name), false);
                var panel = new DockPanel();
                DockPanel.SetDock(script, Dock.Top);
                panel.Children.Add(script);
                if (s.Table != null)
                {
                    // The database name travels with the table in ExtendedProperties["db"],
                    // because ResultView gets only the table and the host.
                    s.Table.ExtendedProperties["db"] = database;
                    panel.Children.Add(new ResultView(s.Table, null, _host));
                }
                else panel.Children.Add(new TextBlock { Text = s.Error ?? "", TextWrapping = TextWrapping.Wrap });
                _sections.Items.Add(new TabItem { Header = $"{s.Section.Title} ({s.Rows})", Content = panel, ToolTip = s.Section.Hint });
            }
            // The first tab is selected, or none (-1) when the document has no sections.
            _sections.SelectedIndex = _sections.Items.Count > 0 ? 0 : -1;
            // A links error is reported here, but it does not stop the load. The time uses the
            // current culture, so 1.234 s shows as "1.2" or "1,2".
            _status.Text = (r.LinksError != null ? "Powiązania: " + r.LinksError + "  ·  " : "") + $"Wczytano w {r.Elapsed.TotalSeconds:0.0} s";
        }
        catch (Exception ex) when (ex is Microsoft.Data.SqlClient.SqlException or InvalidOperationException or OperationCanceledException)
        {
            if (!ct.IsCancellationRequested) _status.Text = "Błąd: " + ex.Message;
        }
    }

    private CancellationToken Restart()
    {
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        return _cts.Token;
    }
}
