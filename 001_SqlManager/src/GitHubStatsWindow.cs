/*
 * Builds a resizable WPF window that shows statistics for the GitHub repository linked to one
 * server and database. The constructor lays out a scrolling panel, `_root`, above a row of buttons
 * docked at the bottom. On `Loaded`, and again on each refresh click, `LoadAsync` swaps in a
 * placeholder, computes `GitHubRepoStats` on a thread-pool thread, and then either shows a
 * not-linked message or hands the result to `Render`. `Render` rebuilds all content from the stats
 * using the static `Section`, `Tile` and `Bar` helpers. Colours are set as dynamic resource
 * references by key, so the brushes follow the current theme resources.
 */
using System.Windows;
using System.Windows.Controls;

namespace SqlManager;

/// <summary>Statystyki repozytorium - to co widać w repo na GitHub.</summary>
public sealed class GitHubStatsWindow : Window
{
    /// <summary>
    /// Identify the linked repository: they are used to look up the link, to compute the stats and
    /// to fill the header line.
    /// </summary>
    private readonly string _server, _database;
    /// <summary>
    /// Holds everything the window shows above the buttons; it is cleared and refilled on every
    /// load, so `Render` always starts from an empty panel.
    /// </summary>
    private readonly StackPanel _root = new();
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0) };

    public GitHubStatsWindow(DependencyObject owner, string server, string database)
    {
        _server = server; _database = database;
        GitHubUi.Setup(this, owner, "GitHub – statystyki repozytorium bazy " + database, 720);
        ResizeMode = ResizeMode.CanResizeWithGrip;
        // Manual sizing keeps the explicit `Height` below instead of growing the window with its
        // content; the scroll viewer takes any overflow.
        SizeToContent = SizeToContent.Manual;
        // Caps the height at 640, or at the work-area height minus 80 on small screens, e.g. a 700
        // px work area gives 620.
        Height = Math.Min(640, SystemParameters.WorkArea.Height - 80);
        MinWidth = 560; MinHeight = 380;

        ScrollViewer scroll = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(16, 12, 16, 4),
            Content = _root
        };

        StackPanel actions = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(16, 6, 16, 12) };
        Button openBtn = new() { Content = "Otwórz na GitHub", MinWidth = 130, Padding = new Thickness(10, 3, 10, 3) };
        openBtn.Click += (_, _) =>
        {
            // The link is read at click time, so after the database is unlinked the button does
            // nothing instead of opening a stale address.
            GitHubRepoLink? l = GitHubSync.Link(_server, _database);
            if (l != null) GitHubUi.Open(l.HtmlUrl);
        };
        Button refreshBtn = new() { Content = "Odśwież", MinWidth = 90, Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(10, 3, 10, 3) };
        refreshBtn.Click += async (_, _) => await LoadAsync();
        Button closeBtn = new() { Content = "Zamknij", MinWidth = 90, Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(10, 3, 10, 3), IsCancel = true };
        actions.Children.Add(openBtn);
        actions.Children.Add(refreshBtn);
        actions.Children.Add(closeBtn);

        DockPanel shell = new();
        // The dock must be set and `actions` added before `scroll`: the DockPanel's last child
        // fills the remaining space, which must be the scroll viewer.
        DockPanel.SetDock(actions, Dock.Bottom);
        shell.Children.Add(actions);
        shell.Children.Add(scroll);
        Content = shell;

        _status.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        // The first load waits until the window is shown, so the placeholder text is visible while
        // the stats are computed.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _root.Children.Clear();
        _root.Children.Add(new TextBlock { Text = "Liczenie statystyk…", Margin = new Thickness(0, 0, 0, 8) });
        // Computed off the UI thread; the await resumes on the UI thread, so `_root` can be
        // changed afterwards. A null result is treated as "not linked".
        GitHubRepoStats? stats = await Task.Run(() => GitHubRepoStats.Compute(_server, _database));
        _root.Children.Clear();
        if (stats == null)
        {
            _root.Children.Add(new TextBlock
            {
                Text = "Baza " + _database + " nie jest połączona z repozytorium GitHub.",
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }
        Render(stats);
    }

    private void Render(GitHubRepoStats s)
    {
        // Formats an optional timestamp as year-month-day hour:minute, or shows a dash when no
        // value is available.
        static string Date(DateTime? d) => d == null ? "–" : d.Value.ToString("yyyy-MM-dd HH:mm");

        // Nagłówek linku.
        TextBlock title = new() { FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2) };
        title.Inlines.Add(s.FullName ?? "");
        _root.Children.Add(title);
        _root.Children.Add(GitHubUi.Muted($"Baza {_database}   •   serwer {_server}   •   gałąź {s.Branch}   •   " +
                                          $"{(s.Private ? "repozytorium prywatne" : "repozytorium publiczne")}   •   " +
                                          $"połączono {s.LinkedAt:yyyy-MM-dd HH:mm}", 10));

        // When the stats carry an error, only the header and the error text are shown; tiles,
        // details and lists are skipped.
        if (s.Error != null)
        {
            _root.Children.Add(new TextBlock
            {
                Text = s.Error,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 8)
            });
            return;
        }

        // Kafelki z liczbami.
        WrapPanel tiles = new() { Margin = new Thickness(0, 4, 0, 10) };
        tiles.Children.Add(Tile(s.Commits.ToString(), "commitów"));
        tiles.Children.Add(Tile(s.Objects.ToString(), "obiektów w repozytorium"));
        tiles.Children.Add(Tile(s.Commits7d.ToString(), "commitów – 7 dni"));
        tiles.Children.Add(Tile(s.Commits30d.ToString(), "commitów – 30 dni"));
        tiles.Children.Add(Tile(s.ObjectsChanged30d.ToString(), "obiektów zmienionych – 30 dni"));
        // A null `Pending` shows "?" with the success colour, because null does not match `> 0`;
        // only a positive count switches to the warning brush.
        tiles.Children.Add(Tile(s.Pending?.ToString() ?? "?", "niewysłanych (push)",
            s.Pending is > 0 ? "WarnFgBrush" : "SuccessBrush"));
        _root.Children.Add(tiles);

        // Detale.
        Grid info = new() { Margin = new Thickness(0, 0, 0, 12) };
        // Appends one label/value row: the row index is the count before adding, so rows stack in
        // call order, with the label in column 0 and the wrapping value in column 1.
        void Row(string label, string value)
        {
            int r = info.RowDefinitions.Count;
            info.RowDefinitions.Add(new RowDefinition());
            TextBlock l = new() { Text = label, Margin = new Thickness(0, 1, 14, 1) };
            l.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            TextBlock v = new() { Text = value, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 1) };
            Grid.SetRow(l, r);
            Grid.SetRow(v, r);
            Grid.SetColumn(v, 1);
            info.Children.Add(l);
            info.Children.Add(v);
        }
        // The label column sizes to its widest text and the value column takes the rest, so long
        // values wrap instead of widening the window.
        info.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        info.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Row("Pierwszy commit:", Date(s.FirstCommit));
        Row("Ostatni commit:", Date(s.LastCommit) + (s.LastAuthor != null ? "   (" + s.LastAuthor + ")" : ""));
        if (s.LastMessage != null) Row("Ostatnia zmiana:", s.LastMessage);
        // `PushStatus` is static and holds the last push outcome of any database, so it takes
        // precedence. Only when it is null does the pending count decide: 0 gives "all sent", and
        // anything else, including null, gives a dash.
        Row("Wysyłka:", GitHubSync.PushStatus
                        ?? (s.Pending == 0 ? "wszystko wysłane" : "–"));
        _root.Children.Add(info);

        // Autorzy.
        _root.Children.Add(Section("Autorzy zmian"));
        if (s.Authors.Count == 0)
        {
            _root.Children.Add(GitHubUi.Muted("brak", 8));
        }
        else
        {
            // Bar widths are relative to the first entry's count, so the list is expected in
            // descending order with the first bar filling the whole track.
            int max = s.Authors[0].Count;
            foreach ((string? author, int count) in s.Authors)
                _root.Children.Add(Bar(author, count, max, s.Commits));
        }

        // Najczęściej zmieniane obiekty.
        _root.Children.Add(Section("Najczęściej zmieniane obiekty"));
        if (s.TopObjects.Count == 0)
        {
            _root.Children.Add(GitHubUi.Muted("brak", 8));
        }
        else
        {
            int max = s.TopObjects[0].Count;
            foreach ((string? name, int count, DateTime last) in s.TopObjects)
                _root.Children.Add(Bar(name, count, max, null, last == DateTime.MinValue ? null : last));
        }
    }

    private static TextBlock Section(string text) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 6, 0, 4)
    };

    /// <summary>
    /// Builds a bordered tile with a large value over a small wrapping label; `valueBrush` is a
    /// resource key that defaults to `AccentTextBrush`.
    /// </summary>
    private static Border Tile(string value, string label, string? valueBrush = null)
    {
        StackPanel p = new();
        TextBlock v = new() { Text = value, FontSize = 22, FontWeight = FontWeights.SemiBold };
        v.SetResourceReference(TextBlock.ForegroundProperty, valueBrush ?? "AccentTextBrush");
        TextBlock l = new() { Text = label, FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        l.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        p.Children.Add(v);
        p.Children.Add(l);
        Border b = new()
        {
            Child = p,
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 8, 8),
            CornerRadius = new CornerRadius(6),
            MinWidth = 120
        };
        b.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        b.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        b.BorderThickness = new Thickness(1);
        return b;
    }

    /// <summary>
    /// Builds a three-column row: a 260 px trimmed label with the full name as tooltip, a
    /// stretching track with its proportional fill, and a right-aligned count.
    /// </summary>
    private static Grid Bar(string name, int count, int max, int? total, DateTime? last = null)
    {
        Grid g = new() { Margin = new Thickness(0, 1, 0, 1) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock label = new() { Text = name, TextTrimming = TextTrimming.CharacterEllipsis,
                                  VerticalAlignment = VerticalAlignment.Center, ToolTip = name };
        Border track = new() { Height = 10, CornerRadius = new CornerRadius(3), Margin = new Thickness(8, 0, 8, 0),
                               VerticalAlignment = VerticalAlignment.Center };
        track.SetResourceReference(Border.BackgroundProperty, "HoverBrush");
        Border fill = new() { Height = 10, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left };
        fill.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        track.Child = fill;
        // The fill width is recalculated on every track resize, because `ActualWidth` is known
        // only after layout. For example, a 300 px track with count 5 of max 20 gives 75 px. A 2
        // px minimum keeps tiny counts visible, and a max of 0 gives width 0 instead of dividing
        // by zero.
        track.SizeChanged += (_, _) => fill.Width = max > 0 ? Math.Max(2, track.ActualWidth * count / max) : 0;
        // The text form is chosen in order: a percentage when `total` is positive, otherwise the
        // count plus last date when a date exists, otherwise the bare count.
        string countText = total is > 0 ? $"{count}  ({100.0 * count / total.Value:0}%)"
                         : last != null ? $"{count}   ost. {last:yyyy-MM-dd}"
                         : count.ToString();
        TextBlock cnt = new() { Text = countText,
                                VerticalAlignment = VerticalAlignment.Center, MinWidth = 110,
                                TextAlignment = TextAlignment.Right };
        cnt.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        Grid.SetColumn(track, 1);
        Grid.SetColumn(cnt, 2);
        g.Children.Add(label);
        g.Children.Add(track);
        g.Children.Add(cnt);
        return g;
    }

    private void OpenOnGitHub_Click(object sender, RoutedEventArgs e) { GitHubRepoLink? l = GitHubSync.Link(_server, _database); if (l != null) GitHubUi.Open(l.HtmlUrl); }
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();
    private async void Window_Loaded(object sender, RoutedEventArgs e) => await LoadAsync();
}
