/*
 * Builds a WPF dashboard window showing the health of one SQL Server instance, with a header, an
 * issue banner, status tiles, a CPU history chart and detail tabs. RefreshAsync is the single
 * entry point for reading: the button, F5, the 30-second timer and the Loaded event all call it.
 * It asks ServerHealth.LoadAsync for a HealthSnapshot, keeps it in _snapshot, and passes it to
 * Render. Render rebuilds the banner and tiles, redraws the chart and rebuilds the tabs. Colours
 * are applied with SetResourceReference using resource key strings, so the visuals follow whatever
 * theme dictionary defines those brushes.
 */
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace SqlManager;

/// <summary>Pulpit zdrowia serwera – zdrowie rozumiane globalnie, a nie tylko CPU z Activity Monitora.</summary>
public sealed class ServerHealthWindow : Window
{
    /// <summary>
    /// Both families list a fallback font, so glyph and code text still render when the first font
    /// is not installed.
    /// </summary>
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private static readonly FontFamily CodeFont = new("Cascadia Mono, Consolas");

    /// <summary>
    /// Connection string handed unchanged to ServerHealth.LoadAsync on every refresh.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Callback taking a tab title and script text; the database context menu uses it to open
    /// generated backup scripts for review instead of running them.
    /// </summary>
    private readonly Action<string, string> _openTab;
    /// <summary>
    /// Invoked when the sessions tile is clicked.
    /// </summary>
    private readonly Action _openSessionMonitor;
    private readonly TextBlock _serverName, _serverInfo, _refreshedText;
    private readonly Button _refreshButton;
    private readonly CheckBox _autoRefresh;
    private readonly Border _banner;
    private readonly WrapPanel _tiles;
    private readonly Canvas _chart;
    private readonly TextBlock _chartTitle;
    private readonly TabControl _tabs;
    /// <summary>
    /// Ticks every 30 seconds, but only while the auto-refresh checkbox is checked.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Last successfully loaded snapshot; null until the first read succeeds. DrawChart reads its
    /// Cpu points, and RefreshAsync passes it back into the next load.
    /// </summary>
    private HealthSnapshot? _snapshot;
    /// <summary>
    /// Token source of the current load; replaced on each refresh and cancelled when the window
    /// closes.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Re-entrancy guard: a refresh requested while one is running is dropped rather than queued.
    /// </summary>
    private bool _busy;

    public ServerHealthWindow(DependencyObject owner, string connectionString, string serverLabel,
                              Action<string, string> openTab, Action openSessionMonitor)
    {
        _connectionString = connectionString;
        _openTab = openTab;
        _openSessionMonitor = openSessionMonitor;
        // Owner and icon come from the calling element, so the window centres on and belongs to
        // the window that opened it.
        SqlensHost.SetOwner(this, owner);
        Icon = SqlensHost.IconFor(owner);
        Title = "Pulpit zdrowia serwera – " + serverLabel;
        Width = 1320;
        Height = 920;
        MinWidth = 900;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        // Resource references instead of fixed brushes let the window repaint when the theme
        // resources change.
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        // === Nagłówek ===
        var icon = new TextBlock
        {
            Text = "\uE95E", FontFamily = IconFont, FontSize = 26,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0)
        };
        // The header icon's colour also comes from the theme's accent text brush.
        icon.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");

        _serverName = new TextBlock { Text = serverLabel, FontSize = 20, FontWeight = FontWeights.SemiBold };
        // Placeholder shown until Render replaces it with version, edition, CPU, RAM and uptime.
        _serverInfo = new TextBlock { Text = "Wczytywanie…", FontSize = 12, Margin = new Thickness(0, 2, 0, 0),
                                      TextTrimming = TextTrimming.CharacterEllipsis };
        _serverInfo.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(_serverName);
        titles.Children.Add(_serverInfo);

        _refreshButton = new Button { Content = IconText("\uE72C", "Odśwież"), Style = Application.Current.TryFindResource("PrimaryButton") as Style,
                                      ToolTip = "Odczytaj stan serwera ponownie (F5)" };
        // The async lambda awaits RefreshAsync, whose own try/finally re-enables the button, so
        // exceptions do not escape into the event handler.
        _refreshButton.Click += async (_, _) => await RefreshAsync();
        _autoRefresh = new CheckBox { Content = "Odświeżaj co 30 s", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center,
                                      Margin = new Thickness(0, 0, 14, 0) };
        // Tick handlers still go through RefreshAsync, so a slow read that exceeds 30 seconds
        // makes the next tick a no-op via the _busy guard.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _timer.Tick += async (_, _) => await RefreshAsync();
        // Checking the box only starts the timer; it does not refresh immediately, so the first
        // automatic read comes 30 seconds later.
        _autoRefresh.Checked += (_, _) => _timer.Start();
        _autoRefresh.Unchecked += (_, _) => _timer.Stop();
        _refreshedText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0), FontSize = 12 };
        _refreshedText.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(_refreshedText);
        actions.Children.Add(_autoRefresh);
        actions.Children.Add(_refreshButton);

        var header = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        DockPanel.SetDock(actions, Dock.Right);
        header.Children.Add(icon);
        header.Children.Add(actions);
        // Added last, so in the DockPanel it fills the space between the icon and the actions,
        // which is where the info line's ellipsis trimming takes effect.
        header.Children.Add(titles);

        var headerBar = new Border { Padding = new Thickness(16, 12, 16, 12), BorderThickness = new Thickness(0, 0, 0, 1), Child = header };
        headerBar.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");

        _banner = new Border { Margin = new Thickness(16, 12, 16, 0), Padding = new Thickness(14, 10, 14, 10),
                               CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
        // Tiles are fixed-width borders, so the WrapPanel reflows them into as many rows as the
        // window width needs.
        _tiles = new WrapPanel { Margin = new Thickness(16, 12, 4, 0) };

        _chartTitle = new TextBlock { Text = "Obciążenie procesora – ostatnia godzina", FontWeight = FontWeights.SemiBold, FontSize = 14 };
        var legend = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        legend.Children.Add(LegendItem("AccentBrush", "SQL Server"));
        legend.Children.Add(LegendItem("IconMutedBrush", "Inne procesy"));
        var chartHead = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(legend, Dock.Right);
        chartHead.Children.Add(legend);
        chartHead.Children.Add(_chartTitle);
        // A transparent rather than null background makes the whole canvas hit-testable, so
        // MouseMove fires over empty plot area and not just over drawn lines.
        _chart = new Canvas { Height = 150, ClipToBounds = true, Background = Brushes.Transparent };
        // The chart is drawn from ActualWidth and ActualHeight, so every size change triggers a
        // full redraw; mouse moves redraw with a hover position and leaving redraws without one.
        _chart.SizeChanged += (_, _) => DrawChart();
        _chart.MouseMove += (_, e) => DrawChart(e.GetPosition(_chart).X);
        _chart.MouseLeave += (_, _) => DrawChart();
        var chartCard = new DockPanel();
        DockPanel.SetDock(chartHead, Dock.Top);
        chartCard.Children.Add(chartHead);
        chartCard.Children.Add(_chart);
        var chart = Card(chartCard);
        chart.Margin = new Thickness(16, 4, 16, 0);

        _tabs = new TabControl { Margin = new Thickness(16, 12, 16, 12) };

        // === Układ: nagłówek, skutki zdrowotne, kafle, wykres, zakładki ===
        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The tabs row takes the remaining height but never less than 160, so the tables stay
        // usable when the banner and tiles are tall.
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 160 });
        // Skutki zdrowotne w scrollu z górną granicą wysokości – przy wielu problemach nie zjadają połowy okna.
        var bannerScroll = new ScrollViewer { Content = _banner, MaxHeight = 190, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(headerBar, 0);
        Grid.SetRow(bannerScroll, 1);
        Grid.SetRow(_tiles, 2);
        Grid.SetRow(chart, 3);
        Grid.SetRow(_tabs, 4);
        content.Children.Add(headerBar);
        content.Children.Add(bannerScroll);
        content.Children.Add(_tiles);
        content.Children.Add(chart);
        content.Children.Add(_tabs);
        Content = content;

        // PreviewKeyDown tunnels from the window down, so F5 is caught even when focus is inside a
        // DataGrid that might otherwise consume the key.
        PreviewKeyDown += async (_, e) => { if (e.Key == Key.F5) { e.Handled = true; await RefreshAsync(); } };
        // The first read happens once the window is loaded, because the chart needs real layout
        // sizes to draw.
        Loaded += async (_, _) => await RefreshAsync();
        // Stops further ticks and cancels any load in progress once the window is gone.
        Closed += (_, _) => { _timer.Stop(); _cts?.Cancel(); };
    }

    // === Odczyt ===

    private async Task RefreshAsync()
    {
        // Returns immediately when a refresh is already running; the caller's request is simply
        // ignored.
        if (_busy)
        {
            return;
        }

        _busy = true;
        _refreshButton.IsEnabled = false;
        _refreshedText.Text = "Odczyt stanu serwera…";
        // Cancels the previous token source before creating a fresh one for this read.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        try
        {
            // The previous snapshot, null on the first read, is passed along with the new token;
            // the snapshot is only stored after the load completes.
            var snapshot = await ServerHealth.LoadAsync(_connectionString, _snapshot, _cts.Token);
            _snapshot = snapshot;
            // Render runs before the timestamp is written, so "Odczyt" only shows the time of a
            // snapshot that was actually displayed.
            Render(snapshot);
            _refreshedText.Text = $"Odczyt: {snapshot.Taken:HH:mm:ss}";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other failure replaces the banner with a single critical issue carrying the
            // exception message; tiles, chart and tabs keep showing the previous snapshot.
            _refreshedText.Text = "Błąd odczytu";
            _banner.Child = BannerContent(HealthLevel.Crit, "Nie udało się odczytać stanu serwera",
                new[] { new HealthIssue(HealthLevel.Crit, "Połączenie", ex.Message, null) });
            ApplyBannerColors(HealthLevel.Crit);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the button is always re-enabled
            // and later refreshes are not locked out.
            _busy = false;
            _refreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Rebuilds everything derived from one snapshot: header info line, banner, eight tiles, chart
    /// and tabs.
    /// </summary>
    private void Render(HealthSnapshot s)
    {
        // An empty server name keeps the label passed to the constructor.
        _serverName.Text = s.Server.Length > 0 ? s.Server : _serverName.Text;
        // Uptime is measured against local DateTime.Now. From one day up it shows days and hours,
        // e.g. 3.2 days gives "3 dni 4 h"; below that hours and minutes, e.g. 5 h 20 min.
        var uptime = s.StartTime is { } start ? DateTime.Now - start : (TimeSpan?)null;
        // Null or empty parts (zero CPU count, zero memory, unknown start time) are filtered out
        // before joining, so no empty separators appear.
        _serverInfo.Text = string.Join("   ·   ",
            new[]
            {
                s.Version, s.Edition,
                s.CpuCount > 0 ? $"{s.CpuCount} procesorów logicznych" : null,
                s.PhysicalMemoryMb > 0 ? $"RAM {s.PhysicalMemoryMb / 1024.0:N0} GB" : null,
                uptime is { } u
                    ? "działa od " + (u.TotalDays >= 1 ? $"{(int)u.TotalDays} dni {u.Hours} h" : $"{(int)u.TotalHours} h {u.Minutes} min")
                    : null
            }.Where(x => !string.IsNullOrEmpty(x)));

        // Relies on HealthLevel ordering, with Crit above Warn above Ok; no issues at all means
        // Ok.
        var worst = s.Issues.Count == 0 ? HealthLevel.Ok : s.Issues.Max(i => i.Level);
        // Counts Warn and Crit issues together. For example, one Crit and two Warn issues give
        // worst = Crit and the headline "Wymaga uwagi: 3 problemy".
        var actionable = s.Issues.Count(i => i.Level >= HealthLevel.Warn);
        var headline = worst switch
        {
            HealthLevel.Crit => $"Wymaga uwagi: {actionable} {Plural(actionable, "problem", "problemy", "problemów")}",
            HealthLevel.Warn => $"Do sprawdzenia: {actionable} {Plural(actionable, "uwaga", "uwagi", "uwag")}",
            _ => "Serwer w dobrej kondycji"
        };
        _banner.Child = BannerContent(worst, headline, s.Issues);
        ApplyBannerColors(worst);

        // === Kafle ===
        _tiles.Children.Clear();
        // A null 10-minute average falls through to Ok, so missing permissions do not colour the
        // tile; the sub-text then says data is missing.
        var cpuLevel = s.CpuAvg10 switch { >= 85 => HealthLevel.Crit, >= 65 => HealthLevel.Warn, _ => HealthLevel.Ok };
        _tiles.Children.Add(Tile("\uE950", "Procesor",
            s.CpuNow is { } cpuNow ? $"{cpuNow} %" : "—",
            s.CpuAvg10 is { } cpuAvg ? $"średnio 10 min (razem): {cpuAvg:0} %" : "brak danych (uprawnienia?)", cpuLevel));

        // Pending memory grants outrank low page life expectancy. A null PLE fails the < 300
        // comparison and yields Ok.
        var memoryLevel = s.MemoryGrantsPending > 0 ? HealthLevel.Crit :
                          s.PageLifeExpectancy < 300 ? HealthLevel.Warn : HealthLevel.Ok;
        _tiles.Children.Add(Tile("\uE964", "Pamięć SQL Server",
            s.CommittedMb > 0 ? $"{s.CommittedMb / 1024.0:N1} GB" : "—",
            $"cel {s.TargetMb / 1024.0:N1} GB · PLE {(s.PageLifeExpectancy is { } ple ? $"{ple:N0} s" : "—")}", memoryLevel));

        // Any blocked session is at least Warn; it becomes Crit once the longest blocked wait
        // reaches 30 seconds.
        var blockedLevel = s.BlockedSessions == 0 ? HealthLevel.Ok : s.MaxBlockedWaitSec >= 30 ? HealthLevel.Crit : HealthLevel.Warn;
        _tiles.Children.Add(Tile("\uE716", "Sesje użytkowników", s.UserSessions.ToString("N0"),
            $"wykonuje się: {s.ActiveRequests} · zablokowane: {s.BlockedSessions}", blockedLevel,
            _openSessionMonitor, "Otwórz monitor sesji i blokad"));

        // Always Info, because a rate has no threshold here; a null value means only one reading
        // exists so far.
        _tiles.Children.Add(Tile("\uE9D9", "Zapytania na sekundę",
            s.BatchPerSec is { } batch ? $"{batch:N0}" : "—",
            s.BatchPerSec is null ? "policzone przy kolejnym odświeżeniu" : "Batch Requests/sec między odczytami", HealthLevel.Info));

        var dbCrit = s.Databases.Count(d => d.Level == HealthLevel.Crit);
        var dbWarn = s.Databases.Count(d => d.Level == HealthLevel.Warn);
        _tiles.Children.Add(Tile("\uE1D3", "Bazy danych", s.Databases.Count.ToString(),
            $"krytyczne: {dbCrit} · do sprawdzenia: {dbWarn}", dbCrit > 0 ? HealthLevel.Crit : dbWarn > 0 ? HealthLevel.Warn : HealthLevel.Ok));

        // Counts online databases other than model whose newest full or differential backup is
        // older than 26 hours. Max over the nullable pair ignores nulls, and a database with
        // neither backup counts as stale through DateTime.MinValue. Example: last full 30 h ago
        // with a differential 2 h ago is not stale.
        var stale = s.Databases.Count(d => d.State == "ONLINE" && d.Name != "model" &&
                    (new[] { d.LastFull, d.LastDiff }.Max() ?? DateTime.MinValue) < DateTime.Now.AddHours(-26));
        _tiles.Children.Add(Tile("\uE8C8", "Kopie zapasowe", stale == 0 ? "aktualne" : $"{stale} bez kopii",
            "pełna lub różnicowa z ostatniej doby", stale > 0 ? HealthLevel.Crit : HealthLevel.Ok));

        // The tile reports the volume with the smallest free percentage; with no disk data it
        // shows a dash and Info.
        var disk = s.Disks.OrderBy(d => d.FreePct).FirstOrDefault();
        _tiles.Children.Add(Tile("\uEDA2", "Dyski", disk is not null ? $"{disk.FreePct:0} % wolne" : "—",
            disk is not null ? $"najmniej: {disk.Volume} ({disk.FreeGb:N0} GB)" : "brak danych", disk?.Level ?? HealthLevel.Info));

        // Null when the agent status is unknown, true or false otherwise, which drives the
        // three-way level below.
        var agentRunning = s.AgentStatus?.Equals("Running", StringComparison.OrdinalIgnoreCase);
        _tiles.Children.Add(Tile("\uE823", "SQL Server Agent",
            agentRunning == true ? "działa" : s.AgentStatus ?? "—",
            $"zadania z błędem (24 h): {s.FailedJobs.Select(f => f.Job).Distinct().Count()}",
            agentRunning == false || s.FailedJobs.Count > 0 ? HealthLevel.Warn : s.AgentStatus is null ? HealthLevel.Info : HealthLevel.Ok));

        DrawChart();
        BuildTabs(s);
    }

    /// <summary>
    /// Polish plural form: 1 gives the singular; endings 2–4 except 12–14 give the "few" form;
    /// everything else, including 0, 5–21 and 25, gives "many". For example 22 gives few and 12
    /// gives many.
    /// </summary>
    private static string Plural(int n, string one, string few, string many) =>
        n == 1 ? one : n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14 ? few : many;

    private void ApplyBannerColors(HealthLevel level)
    {
        // Both Warn and Crit use the warning background; only the border colour tells them apart.
        _banner.SetResourceReference(Border.BackgroundProperty, level >= HealthLevel.Warn ? "WarnBgBrush" : "SurfaceBrush");
        _banner.SetResourceReference(Border.BorderBrushProperty, LevelBrush(level));
    }

    /// <summary>
    /// Builds the banner body: a glyph and title row, then one row per issue with a coloured level
    /// badge, the area and text, and optional advice underneath.
    /// </summary>
    private FrameworkElement BannerContent(HealthLevel worst, string title, IEnumerable<HealthIssue> issues)
    {
        var stack = new StackPanel();
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
        var glyph = new TextBlock
        {
            Text = LevelGlyph(worst), FontFamily = IconFont, FontSize = 18,
            Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center
        };
        glyph.SetResourceReference(TextBlock.ForegroundProperty, LevelBrush(worst));
        titleRow.Children.Add(glyph);
        titleRow.Children.Add(new TextBlock
        {
            Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center
        });
        stack.Children.Add(titleRow);

        foreach (var issue in issues)
        {
            // The left margin indents issue rows past the title glyph.
            var row = new DockPanel { Margin = new Thickness(28, 6, 0, 0) };
            var level = new Border
            {
                CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(0, 1, 10, 0), VerticalAlignment = VerticalAlignment.Top, MinWidth = 78
            };
            level.SetResourceReference(Border.BackgroundProperty, LevelBrush(issue.Level));
            level.Child = new TextBlock { Text = LevelText(issue.Level), Foreground = Brushes.White, FontSize = 11,
                                          FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
            DockPanel.SetDock(level, Dock.Left);
            row.Children.Add(level);

            var body = new StackPanel();
            body.Children.Add(new TextBlock { Text = issue.Area + ": " + issue.Text, TextWrapping = TextWrapping.Wrap });
            // Advice is optional; issues without it render as a single line.
            if (issue.Advice is not null)
            {
                var advice = new TextBlock { Text = issue.Advice, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0) };
                advice.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
                body.Children.Add(advice);
            }
            row.Children.Add(body);
            stack.Children.Add(row);
        }
        return stack;
    }

    /// <summary>
    /// Returns resource keys, not brushes, so callers bind through SetResourceReference. Info and
    /// any other level fall back to the accent brush.
    /// </summary>
    private static string LevelBrush(HealthLevel l) => l switch
    {
        HealthLevel.Crit => "DangerBrush", HealthLevel.Warn => "WarnFgBrush", HealthLevel.Ok => "SuccessBrush", _ => "AccentBrush"
    };

    private static string LevelGlyph(HealthLevel l) => l switch
    {
        HealthLevel.Crit => "\uEA39", HealthLevel.Warn => "\uE7BA", HealthLevel.Ok => "\uE73E", _ => "\uE946"
    };

    private static string LevelText(HealthLevel l) => l switch
    {
        HealthLevel.Crit => "Krytyczne", HealthLevel.Warn => "Uwaga", HealthLevel.Ok => "OK", _ => "Informacja"
    };

    /// <summary>Kafel stanu: ikona nad tytułem, duża wartość, wyjaśnienie pod spodem.</summary>
    private static FrameworkElement Tile(string glyph, string title, string value, string sub, HealthLevel level,
                                         Action? click = null, string? clickTip = null)
    {
        var titleRow = new DockPanel();
        var icon = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 14, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "IconMutedBrush");
        var name = new TextBlock { Text = title.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        name.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        var status = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Info tiles get no status glyph or label, because their value has no good or bad reading.
        if (level != HealthLevel.Info)
        {
            var dot = new TextBlock { Text = LevelGlyph(level), FontFamily = IconFont, FontSize = 11, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            dot.SetResourceReference(TextBlock.ForegroundProperty, LevelBrush(level));
            var levelText = new TextBlock { Text = LevelText(level), FontSize = 10.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            levelText.SetResourceReference(TextBlock.ForegroundProperty, LevelBrush(level));
            status.Children.Add(dot);
            status.Children.Add(levelText);
        }
        DockPanel.SetDock(icon, Dock.Left);
        DockPanel.SetDock(status, Dock.Right);
        titleRow.Children.Add(icon);
        titleRow.Children.Add(status);
        // Added last so the title fills the space between icon and status and trims with an
        // ellipsis when narrow.
        titleRow.Children.Add(name);

        var valueText = new TextBlock { Text = value, FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0),
                                        TextTrimming = TextTrimming.CharacterEllipsis };
        // Sub-text is trimmed to one line, so the full text is repeated as a tooltip.
        var subText = new TextBlock { Text = sub, FontSize = 11.5, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = sub };
        subText.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");

        var stack = new StackPanel();
        stack.Children.Add(titleRow);
        stack.Children.Add(valueText);
        stack.Children.Add(subText);
        var tile = new Border
        {
            Width = 290, Padding = new Thickness(14, 10, 14, 12), Margin = new Thickness(0, 0, 12, 12),
            CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(3, 1, 1, 1)
        };
        tile.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        // Only Crit and Warn tiles get a coloured border; the thicker left edge makes that colour
        // read as a side stripe.
        tile.SetResourceReference(Border.BorderBrushProperty, level is HealthLevel.Crit or HealthLevel.Warn ? LevelBrush(level) : "BorderSoftBrush");
        tile.Child = stack;
        if (click is not null)
        {
            tile.Cursor = Cursors.Hand;
            tile.ToolTip = clickTip;
            // Fires on button release anywhere on the tile.
            tile.MouseLeftButtonUp += (_, _) => click();
        }
        return tile;
    }

    private static Border Card(UIElement child)
    {
        var card = new Border { Child = child, Padding = new Thickness(14, 10, 14, 10), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        return card;
    }

    private static FrameworkElement LegendItem(string brush, string text)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 0, 0, 0) };
        // Short rounded bar matching the 2-pixel chart line colour it labels.
        var swatch = new Rectangle { Width = 14, Height = 3, RadiusX = 1.5, RadiusY = 1.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        swatch.SetResourceReference(Shape.FillProperty, brush);
        var label = new TextBlock { Text = text, FontSize = 12 };
        label.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        row.Children.Add(swatch);
        row.Children.Add(label);
        return row;
    }

    // === Wykres obciążenia CPU ===

    private void DrawChart(double? hoverX = null)
    {
        _chart.Children.Clear();
        // Without a snapshot an empty list is used, so only the grid and the no-data message are
        // drawn.
        var points = _snapshot?.Cpu ?? new List<CpuPoint>();
        double w = _chart.ActualWidth, h = _chart.ActualHeight;
        // Skipped while the canvas is too small, including before first layout when both sizes are
        // zero.
        if (w < 50 || h < 40)
        {
            return;
        }

        // Fixed margins leave room for the percentage labels on the left and the time labels
        // below. With height 150 the plot is 126 pixels tall.
        const double left = 36, bottom = 18, top = 6, right = 8;
        double plotW = w - left - right, plotH = h - bottom - top;

        foreach (var p in new[] { 0, 50, 100 })
        {
            // Maps a percentage to a pixel row, 100 % at the top. With plotH = 126, 50 % lands at
            // 6 + 63 = 69.
            double y = top + plotH * (1 - p / 100.0);
            var grid = new Line { X1 = left, X2 = left + plotW, Y1 = y, Y2 = y, StrokeThickness = 1 };
            grid.SetResourceReference(Shape.StrokeProperty, "GridLineBrush");
            _chart.Children.Add(grid);
            var label = new TextBlock { Text = $"{p} %", FontSize = 10 };
            label.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
            Canvas.SetLeft(label, 0);
            Canvas.SetTop(label, y - 7);
            _chart.Children.Add(label);
        }

        // X divides by Count - 1, so at least two points are required; otherwise a message
        // replaces the plot.
        if (points.Count < 2)
        {
            var none = new TextBlock { Text = "Brak historii obciążenia (bufor pierścieniowy niedostępny – wymagane uprawnienie VIEW SERVER STATE).", FontSize = 12 };
            none.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
            Canvas.SetLeft(none, left + 8);
            Canvas.SetTop(none, top + plotH / 2 - 8);
            _chart.Children.Add(none);
            return;
        }

        // Spreads points evenly across the plot width by index, not by timestamp. With width 800
        // and 61 points, point 30 sits at 36 + 756 · 30 / 60 = 414.
        double X(int i) => left + plotW * i / (points.Count - 1);
        // Values are clamped to 0–100 so outliers stay inside the plot.
        double Y(int v) => top + plotH * (1 - Math.Clamp(v, 0, 100) / 100.0);

        // obszar pod przebiegiem CPU SQL, linia całkowita i linia SQL – żeby było widać, kto obciąża serwer
        var area = new PathFigure { StartPoint = new Point(X(0), Y(0)), IsClosed = true };
        for (int i = 0; i < points.Count; i++)
        {
            area.Segments.Add(new LineSegment(new Point(X(i), Y(points[i].SqlCpu)), false));
        }
        area.Segments.Add(new LineSegment(new Point(X(points.Count - 1), Y(0)), false));
        var path = new System.Windows.Shapes.Path { Data = new PathGeometry(new[] { area }), Opacity = 0.16 };
        path.SetResourceReference(Shape.FillProperty, "AccentBrush");
        _chart.Children.Add(path);
        // The other-process line is added before the SQL line, so SQL is painted on top where they
        // cross.
        _chart.Children.Add(Polyline(points.Select((p, i) => new Point(X(i), Y(p.OtherCpu))), "IconMutedBrush"));
        _chart.Children.Add(Polyline(points.Select((p, i) => new Point(X(i), Y(p.SqlCpu))), "AccentBrush"));

        // godziny na osi X (na początku, w środku i na końcu – żeby dało się porównać okna czasowe)
        foreach (var i in new[] { 0, points.Count / 2, points.Count - 1 })
        {
            var time = new TextBlock { Text = points[i].Time.ToString("HH:mm"), FontSize = 10 };
            time.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
            time.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(time, Math.Clamp(X(i) - time.DesiredSize.Width / 2, left, w - time.DesiredSize.Width));
            Canvas.SetTop(time, h - bottom + 3);
            _chart.Children.Add(time);
        }

        // Hover starts a few pixels left of the plot so the first point is still reachable from
        // the label margin.
        if (hoverX is { } hx && hx >= left - 4)
        {
            // Nearest point by rounding. With plotW 756 and 61 points, a mouse at x = 420 gives
            // (420 - 36) / 756 · 60 ≈ 30.5, which rounds to index 30 (banker's rounding on exact
            // halves) and is clamped into range.
            int i = (int)Math.Round((hx - left) / plotW * (points.Count - 1));
            i = Math.Clamp(i, 0, points.Count - 1);
            var p = points[i];
            double gx = X(i);
            var guide = new Line { X1 = gx, X2 = gx, Y1 = top, Y2 = top + plotH, StrokeThickness = 1 };
            guide.SetResourceReference(Shape.StrokeProperty, "SubtleBrush");
            _chart.Children.Add(guide);
            _chart.Children.Add(Marker(gx, Y(p.OtherCpu), "IconMutedBrush"));
            _chart.Children.Add(Marker(gx, Y(p.SqlCpu), "AccentBrush"));

            var tip = new Border { Padding = new Thickness(8, 4, 8, 4), CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1) };
            tip.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
            tip.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
            var tipText = new TextBlock { FontSize = 12 };
            tipText.Inlines.Add(new Run(p.Time.ToString("HH:mm")) { FontWeight = FontWeights.SemiBold });
            // The tooltip total is the sum of the two series, shown alongside each.
            tipText.Inlines.Add(new Run($"   SQL Server {p.SqlCpu} %   ·   inne {p.OtherCpu} %   ·   razem {p.SqlCpu + p.OtherCpu} %"));
            tip.Child = tipText;
            tip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The tooltip sits right of the guide unless it would overflow the canvas, in which
            // case it flips to the left. It is never placed left of the plot area.
            double tx = gx + 10 + tip.DesiredSize.Width > w ? gx - tip.DesiredSize.Width - 10 : gx + 10;
            Canvas.SetLeft(tip, Math.Max(left, tx));
            Canvas.SetTop(tip, top);
            _chart.Children.Add(tip);
        }
    }

    /// <summary>
    /// Builds a 2-pixel line with round joins from the given points, coloured from the named
    /// resource.
    /// </summary>
    private static System.Windows.Shapes.Polyline Polyline(IEnumerable<Point> pts, string brush)
    {
        var line = new System.Windows.Shapes.Polyline { StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round, Points = new PointCollection(pts) };
        line.SetResourceReference(Shape.StrokeProperty, brush);
        return line;
    }

    private static System.Windows.Shapes.Ellipse Marker(double x, double y, string brush)
    {
        // The surface-coloured stroke makes a ring, so the marker stays visible on top of the line
        // it sits on.
        var dot = new System.Windows.Shapes.Ellipse { Width = 9, Height = 9, StrokeThickness = 2 };
        dot.SetResourceReference(Shape.FillProperty, brush);
        dot.SetResourceReference(Shape.StrokeProperty, "SurfaceBrush");
        Canvas.SetLeft(dot, x - 4.5);
        Canvas.SetTop(dot, y - 4.5);
        return dot;
    }

    // === Zakładki tabel ===

    private void BuildTabs(HealthSnapshot s)
    {
        // Captured before clearing, since clearing the items drops the selection.
        var selected = (_tabs.SelectedItem as TabItem)?.Header?.ToString();
        _tabs.Items.Clear();

        // Bazy
        var dbGrid = CreateGrid();
        AddColumn(dbGrid, "Ocena", "LevelText");
        AddColumn(dbGrid, "Baza", "Name", bold: true);
        AddColumn(dbGrid, "Stan", "State");
        AddColumn(dbGrid, "Model", "Recovery");
        AddColumn(dbGrid, "Dane", "DataText", numeric: true);
        AddColumn(dbGrid, "Log", "LogText", numeric: true);
        AddColumn(dbGrid, "Log zajęty", "LogUsedText", numeric: true);
        AddColumn(dbGrid, "Ostatnia pełna kopia", "LastFullText");
        AddColumn(dbGrid, "Różnicowa", "LastDiffText");
        AddColumn(dbGrid, "Kopia logu", "LastLogText");
        AddColumn(dbGrid, "Uwagi", "Remarks", maxWidth: 520);
        // Rows are coloured through the bound IsCrit and IsWarn properties of each row object.
        Highlight(dbGrid, "IsCrit", "IsWarn");
        // Sorting by level descending puts critical databases first, then alphabetical within a
        // level.
        dbGrid.ItemsSource = s.Databases.OrderByDescending(d => d.Level).ThenBy(d => d.Name).ToList();

        // Szybkie skrypty kopii zapasowych – otwierają zakładkę z gotowym skryptem do przejrzenia.
        var backupMenu = new ContextMenu();
        var fullBackup = new MenuItem { Header = "Skrypt pełnej kopii zapasowej…" };
        // Each menu item acts on the grid's current selection and does nothing when no row is
        // selected. The generated script only opens in a new tab.
        fullBackup.Click += (_, _) =>
        {
            if (dbGrid.SelectedItem is DbHealth d)
            {
                _openTab("Kopia " + d.Name, BackupScript(d));
            }
        };
        var logBackup = new MenuItem { Header = "Skrypt kopii dziennika transakcji…" };
        logBackup.Click += (_, _) =>
        {
            if (dbGrid.SelectedItem is DbHealth d)
            {
                _openTab("Kopia logu " + d.Name, LogBackupScript(d));
            }
        };
        var backupHistory = new MenuItem { Header = "Historia kopii (msdb)…" };
        backupHistory.Click += (_, _) =>
        {
            if (dbGrid.SelectedItem is DbHealth d)
            {
                _openTab("Historia kopii " + d.Name, BackupHistoryScript(d));
            }
        };
        backupMenu.Items.Add(fullBackup);
        backupMenu.Items.Add(logBackup);
        backupMenu.Items.Add(backupHistory);
        dbGrid.ContextMenu = backupMenu;
        AddTab($"Bazy danych ({s.Databases.Count})", dbGrid,
               "Prawy klik na bazie: skrypty kopii zapasowych do przejrzenia w nowej zakładce (nie wykonują się same).");

        // Oczekiwania
        var waits = new StackPanel { Margin = new Thickness(4) };
        if (s.Waits.Count == 0)
        {
            waits.Children.Add(Muted("Brak danych o oczekiwaniach."));
        }
        // Bars are scaled to the largest wait, not to 100 %. For example, with a maximum of 40 %,
        // a 10 % wait fills a quarter of the bar. Math.Max(..., 1) keeps the divisor at least 1.
        double maxWait = s.Waits.Count > 0 ? s.Waits.Max(w => w.Percent) : 100;
        foreach (var wait in s.Waits)
        {
            waits.Children.Add(BarRow(wait.Type, wait.Percent / Math.Max(maxWait, 1),
                                      $"{wait.Percent:0.0} %", $"{wait.WaitSeconds / 3600.0:N1} h łącznie · {wait.Tasks:N0} oczekiwań",
                                      wait.Meaning, "AccentBrush"));
        }
        AddTab("Na co czeka serwer", new ScrollViewer { Content = waits, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
               "Skumulowane od startu serwera (bez oczekiwań nieszkodliwych). Największe pozycje wskazują wąskie gardło.");

        // Dyski
        var disks = new StackPanel { Margin = new Thickness(4) };
        if (s.Disks.Count == 0)
        {
            disks.Children.Add(Muted("Brak danych o dyskach."));
        }
        foreach (var d in s.Disks.OrderBy(d => d.FreePct))
        {
            // The bar shows used space. Volumes rated Ok are drawn with the Info colour, so only
            // problem volumes stand out in warning or danger colours.
            disks.Children.Add(BarRow($"{d.Volume} {d.Label}".Trim(), 1 - d.FreePct / 100.0,
                                      $"{100 - d.FreePct:0} % zajęte", d.FreeText, null,
                                      LevelBrush(d.Level == HealthLevel.Ok ? HealthLevel.Info : d.Level)));
        }
        AddTab($"Dyski ({s.Disks.Count})", new ScrollViewer { Content = disks, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
               "Woluminy z plikami baz danych (dane, logi, tempdb).");

        // Agent
        var jobs = CreateGrid();
        AddColumn(jobs, "Zadanie", "Job", bold: true);
        AddColumn(jobs, "Kiedy", "When", format: "yyyy-MM-dd HH:mm");
        AddColumn(jobs, "Komunikat", "Message", maxWidth: 900);
        jobs.ItemsSource = s.FailedJobs;
        // The header count is raw failure rows, unlike the tile, which counts distinct jobs.
        AddTab($"Zadania z błędem ({s.FailedJobs.Count})", jobs,
               "SQL Server Agent: " + (s.AgentStatus ?? "stan nieznany") + ". Zadania zakończone błędem w ciągu ostatniej doby.");

        // Transakcje
        var trans = CreateGrid();
        AddColumn(trans, "SPID", "Spid", numeric: true);
        AddColumn(trans, "Login", "Login");
        AddColumn(trans, "Host", "Host");
        AddColumn(trans, "Program", "Program", maxWidth: 320);
        AddColumn(trans, "Baza", "Database");
        AddColumn(trans, "Początek", "Begin", format: "yyyy-MM-dd HH:mm:ss");
        AddColumn(trans, "Minut", "Minutes", numeric: true, format: "N0");
        trans.ItemsSource = s.LongTransactions;
        AddTab($"Długie transakcje ({s.LongTransactions.Count})", trans,
               "Transakcje otwarte dłużej niż 5 minut – trzymają blokady i dziennik transakcji.");

        // Błędy odczytu
        if (s.Errors.Count > 0)
        {
            var errors = new StackPanel { Margin = new Thickness(4) };
            foreach (var e in s.Errors)
            {
                var line = new TextBlock { Text = "• " + e, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
                line.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
                errors.Children.Add(line);
            }
            AddTab($"Nieodczytane ({s.Errors.Count})", new ScrollViewer { Content = errors },
                   "Części, których nie udało się odczytać – najczęściej brak uprawnienia VIEW SERVER STATE albo dostępu do msdb.");
        }

        // Matches on the header without its count suffix, so "Dyski (3)" still finds "Dyski (4)".
        // Falls back to the first tab, which always exists because the databases tab is added
        // unconditionally.
        _tabs.SelectedItem = _tabs.Items.OfType<TabItem>().FirstOrDefault(t => HeaderBase(t.Header?.ToString()) == HeaderBase(selected))
                             ?? _tabs.Items[0];
    }

    /// <summary>
    /// Cuts at the first " (", for example "Bazy danych (12)" becomes "Bazy danych". Headers
    /// without it, and null, pass through unchanged.
    /// </summary>
    private static string? HeaderBase(string? h) => h is null || !h.Contains(" (") ? h : h[..h.IndexOf(" (", StringComparison.Ordinal)];

    /// <summary>
    /// Wraps content with a hint line docked on top; the content fills the rest of the tab.
    /// </summary>
    private void AddTab(string header, UIElement content, string hint)
    {
        var panel = new DockPanel();
        var note = new TextBlock { Text = hint, FontSize = 12, Margin = new Thickness(2, 8, 2, 8), TextWrapping = TextWrapping.Wrap };
        note.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        DockPanel.SetDock(note, Dock.Top);
        panel.Children.Add(note);
        panel.Children.Add(content);
        _tabs.Items.Add(new TabItem { Header = header, Content = panel });
    }

    /// <summary>Pojedynczy pasek miary: nazwa – pasek – wartość, jak na wykresach Activity Monitora.</summary>
    private static FrameworkElement BarRow(string name, double fraction, string valueText, string sub, string? meaning, string brush)
    {
        // Three columns: fixed 260 for the name, stretch for the bar, fixed 110 for the value.
        var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });

        var label = new TextBlock
        {
            Text = name, FontFamily = CodeFont, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = name
        };
        var barHost = new Grid { Height = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 12, 0) };
        var track = new Border { CornerRadius = new CornerRadius(5) };
        track.SetResourceReference(Border.BackgroundProperty, "HoverBrush");
        var fill = new Border { CornerRadius = new CornerRadius(5), HorizontalAlignment = HorizontalAlignment.Left };
        fill.SetResourceReference(Border.BackgroundProperty, brush);
        barHost.Children.Add(track);
        barHost.Children.Add(fill);
        // Fill width can only be computed once the host has a real width, so it is set on every
        // size change. The fraction is clamped to 0–1, and a 4-pixel minimum keeps zero values
        // visible as a sliver.
        barHost.SizeChanged += (_, _) => fill.Width = Math.Max(4, barHost.ActualWidth * Math.Clamp(fraction, 0, 1));

        var value = new TextBlock { Text = valueText, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(barHost, 1);
        Grid.SetColumn(value, 2);
        row.Children.Add(label);
        row.Children.Add(barHost);
        row.Children.Add(value);

        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        stack.Children.Add(row);
        // The negative top margin pulls the description up under the bar row. Meaning is appended
        // only when present.
        var description = new TextBlock { Text = sub + (string.IsNullOrEmpty(meaning) ? "" : "  ·  " + meaning), FontSize = 11.5, Margin = new Thickness(0, -6, 0, 6), TextWrapping = TextWrapping.Wrap };
        description.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        stack.Children.Add(description);
        return stack;
    }

    /// <summary>
    /// Grey one-line placeholder used when a list has no data.
    /// </summary>
    private static TextBlock Muted(string text)
    {
        var t = new TextBlock { Text = text, Margin = new Thickness(0, 8, 0, 0) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        return t;
    }

    /// <summary>Szkielet pełnej kopii zapasowej – ścieżki i opcje do przejrzenia przed uruchomieniem.</summary>
    private static string BackupScript(DbHealth d) =>
        $"-- Pełna kopia zapasowa bazy {d.Name} – przejrzyj ścieżkę przed wykonaniem.\r\n" +
        $"-- COMPRESSION nie działa w edycji Express (usuń wtedy tę opcję).\r\n" +
        $"BACKUP DATABASE [{d.Name.Replace("]", "]]")}]\r\n" +
        $"TO DISK = N'<folder kopii>\\{d.Name.Replace("'", "''")}_{DateTime.Now:yyyyMMdd_HHmm}.bak'\r\n" +
        $"WITH COPY_ONLY, COMPRESSION, CHECKSUM, STATS = 10;\r\n" +
        $"-- COPY_ONLY: kopia doraźna, nie zaburza łańcucha kopii robionych przez plan konserwacji.";

    /// <summary>
    /// Same escaping and placeholder as the full backup script, with a .trn file and no COPY_ONLY
    /// or COMPRESSION options.
    /// </summary>
    private static string LogBackupScript(DbHealth d) =>
        $"-- Kopia dziennika transakcji bazy {d.Name} (model {d.Recovery}) – przejrzyj ścieżkę przed wykonaniem.\r\n" +
        $"-- Uwaga: kopia logu poza planem konserwacji staje się częścią łańcucha – przy odtwarzaniu będzie potrzebna.\r\n" +
        $"BACKUP LOG [{d.Name.Replace("]", "]]")}]\r\n" +
        $"TO DISK = N'<folder kopii>\\{d.Name.Replace("'", "''")}_{DateTime.Now:yyyyMMdd_HHmm}.trn'\r\n" +
        $"WITH CHECKSUM, STATS = 10;";

    /// <summary>
    /// Read-only msdb query listing the latest 50 backups of the selected database, newest first.
    /// Only the literal quote escaping is needed here.
    /// </summary>
    private static string BackupHistoryScript(DbHealth d) =>
        $"-- Historia kopii zapasowych bazy {d.Name} (ostatnie 50)\r\n" +
        $"SELECT TOP (50)\r\n" +
        $"       CASE b.type WHEN 'D' THEN N'pełna' WHEN 'I' THEN N'różnicowa' WHEN 'L' THEN N'log' ELSE b.type END AS Rodzaj,\r\n" +
        $"       b.backup_start_date AS Start, b.backup_finish_date AS Koniec,\r\n" +
        $"       CAST(b.backup_size / 1048576.0 AS decimal(18, 1)) AS [Rozmiar MB],\r\n" +
        $"       CAST(b.compressed_backup_size / 1048576.0 AS decimal(18, 1)) AS [Po kompresji MB],\r\n" +
        $"       b.is_copy_only AS [Copy only], b.user_name AS Użytkownik, mf.physical_device_name AS Plik\r\n" +
        $"FROM msdb.dbo.backupset b\r\n" +
        $"JOIN msdb.dbo.backupmediafamily mf ON mf.media_set_id = b.media_set_id\r\n" +
        $"WHERE b.database_name = N'{d.Name.Replace("'", "''")}'\r\n" +
        $"ORDER BY b.backup_finish_date DESC;";

    /// <summary>
    /// Read-only, single full-row selection; clipboard copies include column headers.
    /// </summary>
    private static DataGrid CreateGrid()
    {
        var grid = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow,
            ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader,
            HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            BorderThickness = new Thickness(1), FontSize = 12.5
        };
        grid.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
        grid.SetResourceReference(Control.BorderBrushProperty, "BorderSoftBrush");
        grid.SetResourceReference(DataGrid.RowBackgroundProperty, "SurfaceBrush");
        grid.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "GridAltRowBrush");
        grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "GridLineBrush");
        return grid;
    }

    /// <summary>
    /// Text column bound one way by property name. The same name is used as the sort path, so
    /// clicking a header sorts by the underlying value rather than the formatted text. The width
    /// cap defaults to 400.
    /// </summary>
    private static void AddColumn(DataGrid grid, string header, string path, bool numeric = false, string? format = null,
                                  double maxWidth = 400, bool bold = false)
    {
        var elementStyle = new Style(typeof(TextBlock));
        elementStyle.Setters.Add(new Setter(MarginProperty, new Thickness(4, 2, 6, 2)));
        elementStyle.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        if (numeric)
        {
            elementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        }
        if (bold)
        {
            elementStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        }
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(path) { StringFormat = format, Mode = BindingMode.OneWay },
            SortMemberPath = path, MaxWidth = maxWidth, ElementStyle = elementStyle
        });
    }

    private static void Highlight(DataGrid grid, string critProperty, string warnProperty)
    {
        // Based on the application's DataGridCell style, so theme cell styling is kept and only
        // these triggers are layered on.
        var style = new Style(typeof(DataGridCell), Application.Current.TryFindResource(typeof(DataGridCell)) as Style);
        var crit = new DataTrigger { Binding = new Binding(critProperty), Value = true };
        crit.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("DangerBrush")));
        var warn = new DataTrigger { Binding = new Binding(warnProperty), Value = true };
        warn.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("WarnFgBrush")));
        var sel = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
        sel.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("SelectedCellBrush")));
        sel.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("SelectedCellBrush")));
        sel.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        style.Triggers.Add(crit);
        style.Triggers.Add(warn);
        // Added last so that, when triggers overlap, the selected-cell colours win over the
        // critical and warning text colours.
        style.Triggers.Add(sel);
        grid.CellStyle = style;
    }

    /// <summary>
    /// Content for buttons: a glyph from the icon font followed by a text label.
    /// </summary>
    private static StackPanel IconText(string glyph, string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = text, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }
}
