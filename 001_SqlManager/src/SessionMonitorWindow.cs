/*
 * Shows the server's user sessions and contended locks in two grids and can end a chosen session
 * with KILL. RefreshAsync runs one batch that returns three result sets: sessions, locks on
 * resources that have waiters, and the monitor's own @@SPID. It turns these into fresh SessionInfo
 * and LockInfo lists, marks blockers and stores the snapshot in _sessions, _locks and _mySpid.
 * ApplyFilter then passes that snapshot through the filter box and checkboxes into the grids via
 * SetItems, which keeps the selection and the sort order. Changing the selection drives
 * UpdateDetails and the Kill button, and KillSelectedAsync asks for confirmation, sends KILL and
 * refreshes. The _busy and _closed flags stop refreshes from overlapping and stop UI writes after
 * the window has closed.
 */
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>
/// Monitor sesji serwera – odpowiednik SSMS Activity Monitor / sp_who2:
/// aktywne sesje, zapytania, blokowania (łańcuch blokady, oczekujące żądania) oraz zakończenie
/// sesji (KILL). Dane z DMV (sys.dm_exec_sessions, sys.dm_exec_requests, sys.dm_tran_locks),
/// więc wymaga uprawnień VIEW SERVER STATE; KILL wymaga ALTER ANY CONNECTION.
/// </summary>
public sealed class SessionMonitorWindow : Window
{
    /// <summary>
    /// One row of the first result set. Every property is init-only except IsBlocker, which
    /// RefreshAsync sets only after all rows are read, because it depends on the other sessions'
    /// BlockedBy values.
    /// </summary>
    public sealed class SessionInfo
    {
        public int Spid { get; init; }
        public string Login { get; init; } = "";
        public string Host { get; init; } = "";
        public string Program { get; init; } = "";
        public string Database { get; init; } = "";
        public string Status { get; init; } = "";
        public string Command { get; init; } = "";
        /// <summary>
        /// Null when blocking_session_id is NULL, 0 or negative, because RefreshAsync maps every
        /// non-positive value to null; a 0 therefore never marks a session as blocked.
        /// </summary>
        public int? BlockedBy { get; init; }
        public string WaitType { get; init; } = "";
        public long? WaitTimeMs { get; init; }
        public long? Cpu { get; init; }
        public long? Reads { get; init; }
        public long? Writes { get; init; }
        public int? OpenTransactions { get; init; }
        public DateTime? Start { get; init; }
        /// <summary>
        /// True only when the session had a row from sys.dm_exec_requests (the has_request bit). It
        /// feeds the "active" count and the "Tylko aktywne" filter.
        /// </summary>
        public bool HasRequest { get; init; }
        /// <summary>
        /// Text for the current request's handle, or else for the connection's most recent handle;
        /// "" when neither yields text.
        /// </summary>
        public string SqlText { get; init; } = "";

        private string? _oneLine;
        /// <summary>
        /// Computed on first read and cached. This is valid because SqlText is init-only, so the
        /// cache cannot go stale for the life of the object.
        /// </summary>
        public string SqlOneLine => _oneLine ??= OneLine(SqlText, 300);
        public bool IsBlocked => BlockedBy is not null;
        /// <summary>
        /// Set by RefreshAsync when at least one session in the same snapshot has BlockedBy equal
        /// to this Spid.
        /// </summary>
        public bool IsBlocker { get; set; }
    }

    /// <summary>
    /// One row of the second result set: a lock request on a resource that at least one request is
    /// waiting for.
    /// </summary>
    public sealed class LockInfo
    {
        public int Spid { get; init; }
        public string Login { get; init; } = "";
        public string Host { get; init; } = "";
        public string Database { get; init; } = "";
        public string ResourceType { get; init; } = "";
        public string Mode { get; init; } = "";
        public string Status { get; init; } = "";
        /// <summary>
        /// "[schema].[name]" for OBJECT locks whose name resolves, "id: N" as a fallback, otherwise
        /// "".
        /// </summary>
        public string ObjectText { get; init; } = "";
        public string Description { get; init; } = "";
        /// <summary>
        /// Exact, case-sensitive comparison with the request_status text; drives the warning
        /// highlight in the locks grid.
        /// </summary>
        public bool IsWaiting => Status == "WAIT";
    }

    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private static readonly FontFamily CodeFont = new("Cascadia Mono, Consolas");
    /// <summary>
    /// A single style instance shared by every numeric column of both grids.
    /// </summary>
    private static readonly Style NumericCellStyle = CreateNumericCellStyle();
    /// <summary>
    /// Used by OneLine to collapse any run of whitespace, including newlines, into one space.
    /// </summary>
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// RefreshAsync reads the columns of each result set by ordinal, so reordering a SELECT list
    /// means updating those indexes too. In the first set, the TOP (1) OUTER APPLY picks a
    /// session's earliest request, so each session appears once even if it has several requests,
    /// and COALESCE prefers request values over session values. The waits CTE collects each
    /// resource with at least one WAIT request. The join then returns every request on those
    /// resources, sorted per resource so that GRANT comes first, then CONVERT, then WAIT.
    /// </summary>
    private const string Query =
        """
        SET NOCOUNT ON;
        SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;

        SELECT s.session_id, s.login_name, s.host_name, s.program_name,
               DB_NAME(COALESCE(r.database_id, s.database_id)) AS database_name,
               COALESCE(r.status, s.status) AS status,
               r.command, r.blocking_session_id, r.wait_type, r.wait_time,
               COALESCE(r.cpu_time, s.cpu_time) AS cpu_time,
               COALESCE(r.reads, s.reads) AS reads,
               COALESCE(r.writes, s.writes) AS writes,
               s.open_transaction_count,
               COALESCE(r.start_time, s.last_request_start_time) AS start_time,
               CAST(CASE WHEN r.session_id IS NULL THEN 0 ELSE 1 END AS bit) AS has_request,
               t.text AS sql_text
        FROM sys.dm_exec_sessions s
        OUTER APPLY (SELECT TOP (1) rq.* FROM sys.dm_exec_requests rq
                     WHERE rq.session_id = s.session_id ORDER BY rq.start_time) r
        OUTER APPLY (SELECT TOP (1) c.most_recent_sql_handle FROM sys.dm_exec_connections c
                     WHERE c.session_id = s.session_id ORDER BY c.connect_time) c
        OUTER APPLY sys.dm_exec_sql_text(COALESCE(r.sql_handle, c.most_recent_sql_handle)) t
        WHERE s.is_user_process = 1
        ORDER BY s.session_id;

        WITH waits AS (
            SELECT DISTINCT resource_type, resource_database_id, resource_associated_entity_id, resource_description
            FROM sys.dm_tran_locks
            WHERE request_status = 'WAIT'
        )
        SELECT l.request_session_id, s.login_name, s.host_name,
               DB_NAME(l.resource_database_id) AS database_name,
               l.resource_type, l.request_mode, l.request_status,
               CASE WHEN l.resource_type = 'OBJECT'
                    THEN QUOTENAME(OBJECT_SCHEMA_NAME(CAST(l.resource_associated_entity_id AS int), l.resource_database_id)) + '.'
                         + QUOTENAME(OBJECT_NAME(CAST(l.resource_associated_entity_id AS int), l.resource_database_id))
               END AS object_name,
               l.resource_associated_entity_id,
               l.resource_description
        FROM sys.dm_tran_locks l
        JOIN waits w ON w.resource_type = l.resource_type
                    AND w.resource_database_id = l.resource_database_id
                    AND w.resource_associated_entity_id = l.resource_associated_entity_id
                    AND w.resource_description = l.resource_description
        LEFT JOIN sys.dm_exec_sessions s ON s.session_id = l.request_session_id
        ORDER BY l.resource_database_id, l.resource_type, l.resource_associated_entity_id, l.resource_description,
                 CASE l.request_status WHEN 'GRANT' THEN 0 WHEN 'CONVERT' THEN 1 ELSE 2 END, l.request_session_id;

        SELECT @@SPID;
        """;

    /// <summary>
    /// Carries the application name added by PrepareConnectionString; used by both the refresh
    /// connection and the kill connection.
    /// </summary>
    private readonly string _connectionString;
    private readonly DataGrid _sessionsGrid;
    private readonly DataGrid _locksGrid;
    private readonly TextBox _filter;
    private readonly CheckBox _onlyActive;
    private readonly CheckBox _hideMine;
    private readonly CheckBox _autoRefresh;
    private readonly Button _refreshButton;
    private readonly Button _killButton;
    private readonly TextBlock _summary;
    private readonly TextBlock _status;
    private readonly TextBlock _chain;
    private readonly TextBox _sqlText;
    private readonly TabItem _locksTab;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// The last full, unfiltered snapshot. Each successful refresh replaces the lists whole, and
    /// ApplyFilter and BuildChain only read them.
    /// </summary>
    private List<SessionInfo> _sessions = [];
    private List<LockInfo> _locks = [];
    private int _mySpid = -1;
    /// <summary>
    /// A refresh requested while another is running (F5, button, menu, timer tick, after KILL) is
    /// dropped, not queued.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set by the Closed handler; checked after every await so late results are not written into a
    /// closed window.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// Builds the whole UI in code. No query runs here; the first refresh starts on Loaded.
    /// </summary>
    public SessionMonitorWindow(DependencyObject owner, string connectionString, string serverLabel)
    {
        // To samo połączenie znakowane nazwą aplikacji – to sesja monitora (filtr "sesji monitora").
        _connectionString = PrepareConnectionString(connectionString);
        SqlensHost.SetOwner(this, owner);
        Icon = SqlensHost.IconFor(owner);
        Title = $"Monitor sesji – {serverLabel}";
        Width = 1200;
        Height = 700;
        MinWidth = 700;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        _refreshButton = ToolButton("\uE72C", "Odśwież", "Odśwież (F5)");
        _refreshButton.Click += async (_, _) => await RefreshAsync();
        _killButton = ToolButton("\uE711", "Zakończ sesję (KILL)", "Zakończ zaznaczoną sesję poleceniem KILL");
        ((TextBlock)((StackPanel)_killButton.Content).Children[0]).SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        // Stays disabled until UpdateKillButton finds a selected row on the current tab.
        _killButton.IsEnabled = false;
        _killButton.Click += async (_, _) => await KillSelectedAsync();

        _onlyActive = new CheckBox { Content = "Tylko aktywne", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0),
            ToolTip = "Sesje z bieżącym żądaniem (oraz sesje blokujące inne)" };
        _onlyActive.Checked += (_, _) => ApplyFilter();
        _onlyActive.Unchecked += (_, _) => ApplyFilter();
        // IsChecked is set in the initializer before the Checked handler is attached, so
        // ApplyFilter does not run while _filter and the grids are still unassigned.
        _hideMine = new CheckBox { Content = "Ukryj moją sesję", MinWidth = 0, IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0),
            ToolTip = "Ukryj sesję, z której monitor odpytuje serwer (@@SPID)" };
        _hideMine.Checked += (_, _) => ApplyFilter();
        _hideMine.Unchecked += (_, _) => ApplyFilter();
        _autoRefresh = new CheckBox { Content = "Auto-odświeżanie co 5 s", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // If a tick arrives while a refresh is still running, _busy makes the tick a no-op.
        _timer.Tick += async (_, _) => await RefreshAsync();
        _autoRefresh.Checked += (_, _) => _timer.Start();
        // The timer runs only while this box is checked; the Closed handler also stops it.
        _autoRefresh.Unchecked += (_, _) => _timer.Stop();

        _filter = new TextBox { Width = 260, Padding = new Thickness(28, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center };
        var placeholder = new TextBlock { Text = "Filtruj (login, host, program, baza, SQL)", IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(29, 0, 0, 0) };
        placeholder.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        var filterIcon = new TextBlock { Text = "\uE721", FontFamily = IconFont, FontSize = 12, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 0, 0) };
        filterIcon.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        _filter.TextChanged += (_, _) =>
        {
            // The placeholder shows only for an empty box. Every keystroke re-filters the cached
            // snapshot without querying the server.
            placeholder.Visibility = _filter.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            ApplyFilter();
        };
        // All three children share one grid cell, and later children draw on top. Because the icon
        // and placeholder are not hit-test visible, clicks reach the TextBox, and its left padding
        // of 28 leaves room for the icon.
        var filterBox = new Grid { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
        filterBox.Children.Add(_filter);
        filterBox.Children.Add(filterIcon);
        filterBox.Children.Add(placeholder);

        // With LastChildFill off, the filter box docks to the right edge instead of stretching
        // over the rest of the toolbar.
        var toolbar = new DockPanel { LastChildFill = false };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(_refreshButton);
        buttons.Children.Add(_killButton);
        buttons.Children.Add(VSep());
        buttons.Children.Add(_onlyActive);
        buttons.Children.Add(_hideMine);
        buttons.Children.Add(_autoRefresh);
        DockPanel.SetDock(buttons, Dock.Left);
        DockPanel.SetDock(filterBox, Dock.Right);
        toolbar.Children.Add(buttons);
        toolbar.Children.Add(filterBox);

        var toolbarBar = new Border { Child = toolbar, Padding = new Thickness(8, 6, 8, 6), BorderThickness = new Thickness(0, 0, 0, 1) };
        toolbarBar.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");

        _summary = new TextBlock { Margin = new Thickness(12, 8, 12, 6), FontWeight = FontWeights.SemiBold, Text = "Wczytywanie…" };

        // Zakładka "Sesje".
        _sessionsGrid = CreateGrid();
        AddColumn(_sessionsGrid, "SPID", nameof(SessionInfo.Spid), numeric: true);
        AddColumn(_sessionsGrid, "Login", nameof(SessionInfo.Login));
        AddColumn(_sessionsGrid, "Host", nameof(SessionInfo.Host));
        AddColumn(_sessionsGrid, "Program", nameof(SessionInfo.Program), maxWidth: 260);
        AddColumn(_sessionsGrid, "Baza", nameof(SessionInfo.Database));
        AddColumn(_sessionsGrid, "Status", nameof(SessionInfo.Status));
        AddColumn(_sessionsGrid, "Polecenie", nameof(SessionInfo.Command));
        AddColumn(_sessionsGrid, "Blokowany przez", nameof(SessionInfo.BlockedBy), numeric: true);
        AddColumn(_sessionsGrid, "Czeka na", nameof(SessionInfo.WaitType));
        AddColumn(_sessionsGrid, "Czas oczekiwania [ms]", nameof(SessionInfo.WaitTimeMs), numeric: true, format: "N0");
        AddColumn(_sessionsGrid, "CPU", nameof(SessionInfo.Cpu), numeric: true, format: "N0");
        AddColumn(_sessionsGrid, "Odczyty", nameof(SessionInfo.Reads), numeric: true, format: "N0");
        AddColumn(_sessionsGrid, "Zapisy", nameof(SessionInfo.Writes), numeric: true, format: "N0");
        AddColumn(_sessionsGrid, "Otwarte transakcje", nameof(SessionInfo.OpenTransactions), numeric: true);
        AddColumn(_sessionsGrid, "Start", nameof(SessionInfo.Start), format: "yyyy-MM-dd HH:mm:ss");
        // The grid shows the shortened single-line SQL; the full text appears in the detail box
        // under the grid.
        AddColumn(_sessionsGrid, "Zapytanie", nameof(SessionInfo.SqlOneLine), maxWidth: 600);
        // Blocked sessions get a warning background, and sessions blocking others get bold
        // danger-colored text.
        ApplyRowHighlight(_sessionsGrid, nameof(SessionInfo.IsBlocked), nameof(SessionInfo.IsBlocker));
        _sessionsGrid.SelectionChanged += (_, _) => UpdateDetails();
        // Each grid gets its own menu instance. Both menus act on whatever SelectedSpid returns
        // for the current tab.
        _sessionsGrid.ContextMenu = KillContextMenu();

        _chain = new TextBlock { Margin = new Thickness(0, 0, 0, 4), FontWeight = FontWeights.SemiBold, Visibility = Visibility.Collapsed };
        _chain.SetResourceReference(TextBlock.ForegroundProperty, "WarnFgBrush");
        // When the SectionTitle resource is missing, the cast yields null and the default
        // TextBlock style applies.
        var sqlHeader = new TextBlock { Text = "ZAPYTANIE ZAZNACZONEJ SESJI", Margin = new Thickness(0, 0, 0, 4), Style = Application.Current.TryFindResource("SectionTitle") as Style };
        _sqlText = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = CodeFont,
            FontSize = 12.5,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalContentAlignment = VerticalAlignment.Top,
        };
        var detail = new DockPanel { Margin = new Thickness(10, 6, 10, 8) };
        DockPanel.SetDock(sqlHeader, Dock.Top);
        DockPanel.SetDock(_chain, Dock.Top);
        detail.Children.Add(sqlHeader);
        detail.Children.Add(_chain);
        detail.Children.Add(_sqlText);

        var sessionsPanel = new Grid();
        // Three rows: the grid (star-sized, at least 100), the splitter, and the details (180 px
        // at first, at least 60). PreviousAndNext makes the splitter resize rows 0 and 2.
        sessionsPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 100 });
        sessionsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        sessionsPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(180), MinHeight = 60 });
        var sessionsSplitter = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
        sessionsSplitter.SetResourceReference(Control.BackgroundProperty, "BorderSoftBrush");
        Grid.SetRow(_sessionsGrid, 0);
        Grid.SetRow(sessionsSplitter, 1);
        Grid.SetRow(detail, 2);
        sessionsPanel.Children.Add(_sessionsGrid);
        sessionsPanel.Children.Add(sessionsSplitter);
        sessionsPanel.Children.Add(detail);

        // Zakładka "Blokady".
        _locksGrid = CreateGrid();
        AddColumn(_locksGrid, "SPID", nameof(LockInfo.Spid), numeric: true);
        AddColumn(_locksGrid, "Login", nameof(LockInfo.Login));
        AddColumn(_locksGrid, "Host", nameof(LockInfo.Host));
        AddColumn(_locksGrid, "Baza", nameof(LockInfo.Database));
        AddColumn(_locksGrid, "Typ zasobu", nameof(LockInfo.ResourceType));
        AddColumn(_locksGrid, "Tryb", nameof(LockInfo.Mode));
        AddColumn(_locksGrid, "Status", nameof(LockInfo.Status));
        AddColumn(_locksGrid, "Obiekt", nameof(LockInfo.ObjectText));
        AddColumn(_locksGrid, "Opis zasobu", nameof(LockInfo.Description));
        // Lock rows are highlighted while waiting; there is no danger trigger for this grid.
        ApplyRowHighlight(_locksGrid, nameof(LockInfo.IsWaiting), null);
        // Selecting a lock only updates the Kill button, because the detail panel follows the
        // sessions grid alone.
        _locksGrid.SelectionChanged += (_, _) => UpdateKillButton();
        _locksGrid.ContextMenu = KillContextMenu();

        var lockHint = new TextBlock { Text = "Blokady oczekujące (WAIT) oraz blokady przyznane na tych samych zasobach.", Margin = new Thickness(10, 6, 10, 6) };
        lockHint.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        var locksPanel = new DockPanel();
        DockPanel.SetDock(lockHint, Dock.Top);
        locksPanel.Children.Add(lockHint);
        locksPanel.Children.Add(_locksGrid);

        var tabs = new TabControl { Margin = new Thickness(8, 0, 8, 0) };
        tabs.Items.Add(new TabItem { Header = "Sesje", Content = sessionsPanel });
        _locksTab = new TabItem { Header = "Blokady", Content = locksPanel };
        tabs.Items.Add(_locksTab);
        // SelectionChanged also bubbles up from the DataGrids inside the tabs, so only events
        // raised by the TabControl itself count. A tab switch changes which grid SelectedSpid
        // reads.
        tabs.SelectionChanged += (s, e) => { if (ReferenceEquals(e.OriginalSource, tabs)) UpdateKillButton(); };

        _status = new TextBlock { Margin = new Thickness(12, 4, 12, 4), TextTrimming = TextTrimming.CharacterEllipsis };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        var statusBar = new Border { Child = _status, BorderThickness = new Thickness(0, 1, 0, 0) };
        statusBar.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");

        var root = new DockPanel();
        DockPanel.SetDock(toolbarBar, Dock.Top);
        DockPanel.SetDock(_summary, Dock.Top);
        DockPanel.SetDock(statusBar, Dock.Bottom);
        root.Children.Add(toolbarBar);
        root.Children.Add(_summary);
        root.Children.Add(statusBar);
        // Added last, so the DockPanel's default LastChildFill gives the tabs all remaining space.
        root.Children.Add(tabs);
        Content = root;

        // Handled at window level in the preview phase, so F5 refreshes whichever control has
        // focus. Marking it handled stops the key from going further.
        PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                await RefreshAsync();
            }
        };
        Loaded += async (_, _) => await RefreshAsync();
        // Setting _closed lets an in-flight refresh discard its results; stopping the timer ends
        // further ticks.
        Closed += (_, _) =>
        {
            _closed = true;
            _timer.Stop();
        };
    }

    /// <summary>
    /// Reads all three result sets in one round trip into local lists and publishes them only after
    /// a full successful read. On error, the previous snapshot and grids stay as they were and only
    /// the status line changes.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_busy || _closed)
            return;
        _busy = true;
        // The button is disabled for feedback only; the other triggers are stopped by _busy.
        _refreshButton.IsEnabled = false;
        _status.Text = "Odświeżanie…";
        try
        {
            var sessions = new List<SessionInfo>();
            var locks = new List<LockInfo>();
            // Stays -1 when the third result set or its row is missing.
            var mySpid = -1;
            await using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                await using var cmd = new SqlCommand(Query, conn) { CommandTimeout = 30 };
                await using (var rd = await cmd.ExecuteReaderAsync())
                {
                    while (await rd.ReadAsync())
                    {
                        // Read first so it can be normalized. For example, a value of 0 becomes
                        // null, so it neither marks the row as blocked nor makes session 0 a
                        // blocker.
                        var blockedBy = IntOrNull(rd, 7);
                        sessions.Add(new SessionInfo
                        {
                            Spid = Convert.ToInt32(rd.GetValue(0)),
                            Login = Str(rd, 1),
                            Host = Str(rd, 2),
                            Program = Str(rd, 3),
                            Database = Str(rd, 4),
                            Status = Str(rd, 5),
                            Command = Str(rd, 6),
                            BlockedBy = blockedBy is > 0 ? blockedBy : null,
                            WaitType = Str(rd, 8),
                            WaitTimeMs = LongOrNull(rd, 9),
                            Cpu = LongOrNull(rd, 10),
                            Reads = LongOrNull(rd, 11),
                            Writes = LongOrNull(rd, 12),
                            OpenTransactions = IntOrNull(rd, 13),
                            Start = rd.IsDBNull(14) ? null : rd.GetDateTime(14),
                            HasRequest = !rd.IsDBNull(15) && rd.GetBoolean(15),
                            SqlText = Str(rd, 16),
                        });
                    }

                    // Each NextResultAsync is checked, so a missing result set leaves that list
                    // empty instead of throwing.
                    if (await rd.NextResultAsync())
                    {
                        while (await rd.ReadAsync())
                        {
                            // Ordinal 7 is object_name, which is NULL for anything but OBJECT
                            // locks. When it is empty, the associated id is positive and the type
                            // is not DATABASE, "id: N" is shown instead: an id of 42 gives "id:
                            // 42", while an OBJECT lock that resolves keeps "[dbo].[T]".
                            var obj = Str(rd, 7);
                            var resourceType = Str(rd, 4);
                            var assocId = LongOrNull(rd, 8);
                            if (string.IsNullOrEmpty(obj) && assocId is > 0 && resourceType != "DATABASE")
                                obj = $"id: {assocId}";
                            locks.Add(new LockInfo
                            {
                                Spid = Convert.ToInt32(rd.GetValue(0)),
                                Login = Str(rd, 1),
                                Host = Str(rd, 2),
                                Database = Str(rd, 3),
                                ResourceType = resourceType,
                                Mode = Str(rd, 5),
                                Status = Str(rd, 6),
                                ObjectText = obj ?? "",
                                Description = Str(rd, 9).Trim(),
                            });
                        }
                    }

                    // Both calls must succeed: first move to the @@SPID result set, then read its
                    // single row.
                    if (await rd.NextResultAsync() && await rd.ReadAsync())
                        mySpid = Convert.ToInt32(rd.GetValue(0));
                }
            }

            // The window may have closed during the awaits; the finally block still resets _busy.
            if (_closed)
                return;
            // Every SPID named as someone's BlockedBy. For example, if 55 is blocked by 52 and 60
            // by 55, the set is {52, 55}, so 55 counts as both blocked and a blocker. A blocker
            // with no row of its own (not a user process) gets no IsBlocker mark.
            var blockers = sessions.Where(s => s.BlockedBy is not null).Select(s => s.BlockedBy!.Value).ToHashSet();
            foreach (var s in sessions)
                s.IsBlocker = blockers.Contains(s.Spid);
            // The snapshot is assigned before ApplyFilter, which reads these fields.
            _sessions = sessions;
            _locks = locks;
            _mySpid = mySpid;

            var active = sessions.Count(s => s.HasRequest);
            var blocked = sessions.Count(s => s.IsBlocked);
            // Counts only blocker rows present in the list, so it can be lower than the number of
            // distinct BlockedBy values.
            var blockersCount = sessions.Count(s => s.IsBlocker);
            _summary.Text = $"Sesji: {sessions.Count}, aktywnych: {active}, zablokowanych: {blocked}, blokujących: {blockersCount}";
            // A dynamic resource reference, so the red or normal color follows theme changes.
            _summary.SetResourceReference(TextBlock.ForegroundProperty, blocked > 0 ? "DangerBrush" : "TextBrush");
            // The count covers all lock rows before filtering, granted and waiting alike.
            _locksTab.Header = locks.Count > 0 ? $"Blokady ({locks.Count})" : "Blokady";

            ApplyFilter();
            _status.Text = $"Odświeżono {DateTime.Now:HH:mm:ss}" + (mySpid > 0 ? $" · sesja monitora: {mySpid}" : "");
        }
        catch (Exception ex)
        {
            if (_closed)
                return;
            // Error numbers 297 and 300 get a prefix naming the VIEW SERVER STATE permission; any
            // other error shows its own message.
            var denied = ex is SqlException { Number: 297 or 300 };
            var text = denied ? "Brak uprawnienia VIEW SERVER STATE – " + ex.Message : ex.Message;
            // OneLine removes line breaks and caps the message at 400 characters so it fits the
            // single-line status bar.
            _status.Text = $"Błąd odświeżania ({DateTime.Now:HH:mm:ss}): {OneLine(text, 400)}";
        }
        finally
        {
            // Runs on every exit path, including the early returns after _closed. The button is
            // re-enabled only while the window is open.
            _busy = false;
            if (!_closed)
                _refreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Filters the cached snapshot only. "Tylko aktywne" keeps sessions with a request and also
    /// idle blockers, and it does not apply to locks. "Ukryj moją sesję" drops rows whose SPID
    /// equals _mySpid. Text must appear, ignoring case, in one of the listed fields or in the SPID
    /// as text, so "5" matches SPID 51 and 55.
    /// </summary>
    private void ApplyFilter()
    {
        var text = _filter.Text.Trim();
        var onlyActive = _onlyActive.IsChecked == true;
        var hideMine = _hideMine.IsChecked == true;
        var sessions = _sessions
            .Where(s => (!onlyActive || s.HasRequest || s.IsBlocker)
                        && (!hideMine || s.Spid != _mySpid)
                        && (text.Length == 0 || Matches(text, s.Login, s.Host, s.Program, s.Database, s.SqlText, s.Spid.ToString())))
            .ToList();
        var locks = _locks
            .Where(l => (!hideMine || l.Spid != _mySpid)
                        && (text.Length == 0 || Matches(text, l.Login, l.Host, l.Database, l.ObjectText, l.Description, l.Spid.ToString())))
            .ToList();
        // Sessions are keyed by SPID, so their selection survives a refresh. Locks have no key, so
        // the lock selection is lost on each refresh.
        SetItems(_sessionsGrid, sessions, o => ((SessionInfo)o).Spid);
        SetItems(_locksGrid, locks, null);
        // Called even when nothing changed, so the detail box and Kill button always match the new
        // grid contents.
        UpdateDetails();
    }

    /// <summary>
    /// True when any non-null value contains the text, ignoring case. Null values are skipped.
    /// </summary>
    private static bool Matches(string text, params string?[] values)
        => values.Any(v => v is not null && v.Contains(text, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Odświeża ItemsSource zachowując zaznaczenie (po kluczu) oraz sortowanie użytkownika –
    /// podczas auto-odświeżania nie należy gubić zaznaczenia i kolumny mogłyby wrócić do kolejności serwera.
    /// </summary>
    private static void SetItems<T>(DataGrid grid, List<T> items, Func<object, int>? key)
    {
        // Read before replacing ItemsSource, because the new list holds new objects and the old
        // selected item would not be found by reference.
        int? selectedKey = key is not null && grid.SelectedItem is not null ? key(grid.SelectedItem) : null;
        // Sort columns and directions are captured first and re-added as SortDescriptions after
        // the reassignment. SortDirection is set again so the header arrows match.
        var sorting = grid.Columns.Where(c => c.SortDirection is not null)
            .Select(c => (c, dir: c.SortDirection!.Value)).ToList();
        grid.ItemsSource = items;
        foreach (var (col, dir) in sorting)
        {
            grid.Items.SortDescriptions.Add(new SortDescription(col.SortMemberPath, dir));
            col.SortDirection = dir;
        }
        if (selectedKey is not null && key is not null)
        {
            // Finds the row with the same key in the new list. If that session is gone, nothing is
            // selected.
            var item = items.FirstOrDefault(i => key(i!) == selectedKey.Value);
            if (item is not null)
                grid.SelectedItem = item;
        }
    }

    /// <summary>
    /// Runs on every sessions-grid selection change and after every filter. It shows the full SQL
    /// text and shows the blocking chain only for a blocked session.
    /// </summary>
    private void UpdateDetails()
    {
        var session = _sessionsGrid.SelectedItem as SessionInfo;
        _sqlText.Text = session?.SqlText ?? "";
        if (session is { IsBlocked: true })
        {
            _chain.Text = $"Łańcuch blokad: {BuildChain(session)}";
            _chain.Visibility = Visibility.Visible;
        }
        else
        {
            _chain.Visibility = Visibility.Collapsed;
        }
        UpdateKillButton();
    }

    /// <summary>Idzie od zaznaczonej sesji w górę, po sesjach blokujących (sesja ← blokująca ← …).</summary>
    private string BuildChain(SessionInfo start)
    {
        // Uses the whole snapshot, not the filtered grid, so the chain passes through sessions
        // hidden by the filter. For example, with 60 blocked by 55 and 55 by 52, the result is "60
        // ← 55 ← 52".
        var byId = _sessions.ToDictionary(x => x.Spid);
        var visited = new HashSet<int> { start.Spid };
        var sb = new StringBuilder(start.Spid.ToString());
        var cur = start.BlockedBy;
        while (cur is not null)
        {
            sb.Append(" ← ").Append(cur.Value);
            // The SPID is appended before the visited check. For example, with 60 blocked by 55
            // and 55 by 60, this gives "60 ← 55 ← 60" followed by the cycle note, and then stops.
            if (!visited.Add(cur.Value))
            {
                sb.Append(" (cykl – zakleszczenie)");
                break;
            }
            // The walk ends when the blocker is not blocked itself or has no row in the snapshot.
            cur = byId.TryGetValue(cur.Value, out var c) ? c.BlockedBy : null;
        }
        return sb.ToString();
    }

    /// <summary>SPID sesji do zakończenia: na zakładce "Blokady" – sesja zaznaczonej blokady, w przeciwnym razie zaznaczona sesja.</summary>
    private int? SelectedSpid()
    {
        // Reads the grid of the visible tab; null when that grid has no selection.
        if (_locksTab.IsSelected)
            return (_locksGrid.SelectedItem as LockInfo)?.Spid;
        return (_sessionsGrid.SelectedItem as SessionInfo)?.Spid;
    }

    private void UpdateKillButton() => _killButton.IsEnabled = SelectedSpid() is not null;

    private ContextMenu KillContextMenu()
    {
        var kill = new MenuItem
        {
            Header = "Zakończ sesję (KILL)…",
            Icon = new TextBlock { Text = "\uE711", FontFamily = IconFont, FontSize = 12 },
        };
        ((TextBlock)kill.Icon).SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        kill.Click += async (_, _) => await KillSelectedAsync();
        var refresh = new MenuItem
        {
            Header = "Odśwież",
            InputGestureText = "F5",
            Icon = new TextBlock { Text = "\uE72C", FontFamily = IconFont, FontSize = 12 },
        };
        refresh.Click += async (_, _) => await RefreshAsync();
        var menu = new ContextMenu();
        menu.Items.Add(kill);
        menu.Items.Add(new Separator());
        menu.Items.Add(refresh);
        // Enabled state is computed each time the menu opens, from the current tab and selection.
        menu.Opened += (_, _) => kill.IsEnabled = SelectedSpid() is not null;
        return menu;
    }

    private async Task KillSelectedAsync()
    {
        // Reads the selection at click time, from the same place the button and menu use.
        if (SelectedSpid() is not { } spid)
            return;
        // The monitor's own SPID is refused before any confirmation is shown.
        if (spid == _mySpid)
        {
            MessageBox.Show(this, $"Sesja {spid} jest sesją tego monitora – nie można jej zakończyć.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Can be null when the SPID came from a lock row whose session is not in the snapshot; the
        // dialog then shows empty fields.
        var session = _sessions.FirstOrDefault(x => x.Spid == spid);
        var details = new StringBuilder();
        details.AppendLine($"Czy na pewno zakończyć sesję {spid}?").AppendLine();
        details.AppendLine($"Login:\t\t{session?.Login}");
        details.AppendLine($"Host:\t\t{session?.Host}");
        details.AppendLine($"Program:\t{session?.Program}");
        if (!string.IsNullOrEmpty(session?.Database))
            details.AppendLine($"Baza:\t\t{session.Database}");
        if (session?.OpenTransactions is > 0)
            details.AppendLine().AppendLine($"UWAGA: sesja ma otwarte transakcje ({session.OpenTransactions}).");
        details.AppendLine().Append("Otwarta transakcja zostanie wycofana (ROLLBACK) – wycofanie dużej transakcji może trwać długo, a niezatwierdzone zmiany zostaną utracone.");
        // The dialog defaults to No, so pressing Enter does not kill the session.
        if (MessageBox.Show(this, details.ToString(), "Zakończ sesję (KILL)", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            != MessageBoxResult.Yes)
            return;
        try
        {
            await using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            // KILL takes no parameter, so the number is written into the text. Since spid is an
            // int, the command is always of the form "KILL 55;".
            await using var cmd = new SqlCommand($"KILL {spid};", conn) { CommandTimeout = 30 };
            await cmd.ExecuteNonQueryAsync();
            _status.Text = $"Zakończono sesję {spid} ({DateTime.Now:HH:mm:ss}).";
        }
        catch (Exception ex)
        {
            // Error 6102 gets a note about the ALTER ANY CONNECTION permission; other errors show
            // their message as is.
            var text = ex is SqlException { Number: 6102 }
                ? "Brak uprawnień do zakończenia sesji (wymagane ALTER ANY CONNECTION).\n\n" + ex.Message
                : ex.Message;
            MessageBox.Show(this, text, "Nie udało się zakończyć sesji", MessageBoxButton.OK, MessageBoxImage.Error);
            // A failed kill skips the refresh, so the grids keep the old snapshot.
            return;
        }
        // If a refresh is already running, _busy drops this call.
        await RefreshAsync();
    }

    private static DataGrid CreateGrid()
    {
        // Single full-row selection matters, because the code reads only SelectedItem to find the
        // SPID.
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader,
            EnableRowVirtualization = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            BorderThickness = new Thickness(0),
            FontFamily = CodeFont,
            FontSize = 12.5,
        };
        grid.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        grid.SetResourceReference(DataGrid.RowBackgroundProperty, "SurfaceBrush");
        grid.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "GridAltRowBrush");
        grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "GridLineBrush");
        grid.SetResourceReference(DataGrid.VerticalGridLinesBrushProperty, "GridLineBrush");
        return grid;
    }

    /// <summary>Liczby wyrównane do prawej.</summary>
    private static Style CreateNumericCellStyle()
    {
        // Used as the ElementStyle, so it styles the display TextBlock of each numeric cell.
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        style.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4, 0, 6, 0)));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        return style;
    }

    private static void AddColumn(DataGrid grid, string header, string path, bool numeric = false, string? format = null, double maxWidth = 400)
    {
        // OneWay, because the bound properties are read-only or init-only. SortMemberPath equals
        // the binding path, which SetItems relies on when rebuilding SortDescriptions.
        var col = new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(path) { StringFormat = format, Mode = BindingMode.OneWay },
            SortMemberPath = path,
            MaxWidth = maxWidth,
        };
        if (numeric)
            col.ElementStyle = NumericCellStyle;
        grid.Columns.Add(col);
    }

    /// <summary>Wyróżnienie wierszy: tło ostrzegawcze wg warnProperty, pogrubiony tekst w kolorze zagrożenia wg dangerProperty.</summary>
    private static void ApplyRowHighlight(DataGrid grid, string warnProperty, string? dangerProperty)
    {
        // Each style is BasedOn the application's default DataGridRow or DataGridCell style when
        // one exists, so theme settings are kept.
        var rowStyle = new Style(typeof(DataGridRow), Application.Current.TryFindResource(typeof(DataGridRow)) as Style);
        var cellStyle = new Style(typeof(DataGridCell), Application.Current.TryFindResource(typeof(DataGridCell)) as Style);
        if (dangerProperty is not null)
        {
            var danger = new DataTrigger { Binding = new Binding(dangerProperty), Value = true };
            danger.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("DangerBrush")));
            danger.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            cellStyle.Triggers.Add(danger);
        }
        // The warning background is set on the row and again on the cell. The cell trigger also
        // recolors its border and text.
        var warn = new DataTrigger { Binding = new Binding(warnProperty), Value = true };
        warn.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("WarnBgBrush")));
        rowStyle.Triggers.Add(warn);
        var warnCell = new DataTrigger { Binding = new Binding(warnProperty), Value = true };
        warnCell.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("WarnBgBrush")));
        warnCell.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("WarnBgBrush")));
        warnCell.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("WarnFgBrush")));
        cellStyle.Triggers.Add(warnCell);
        // When several triggers set the same property, the later one wins. This makes selection
        // override the warning colors, and the warning foreground override the danger foreground;
        // SemiBold stays.
        var selected = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("SelectedCellBrush")));
        selected.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("SelectedCellBrush")));
        selected.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        cellStyle.Triggers.Add(selected);
        grid.RowStyle = rowStyle;
        grid.CellStyle = cellStyle;
    }

    /// <summary>
    /// NULL becomes ""; any other value is turned into text with Convert.ToString.
    /// </summary>
    private static string Str(SqlDataReader rd, int i) => rd.IsDBNull(i) ? "" : Convert.ToString(rd.GetValue(i)) ?? "";

    /// <summary>
    /// Convert accepts whichever integer type the column returns, such as smallint for session ids.
    /// </summary>
    private static int? IntOrNull(SqlDataReader rd, int i)
        => rd.IsDBNull(i) ? null : Convert.ToInt32(rd.GetValue(i));

    private static long? LongOrNull(SqlDataReader rd, int i)
        => rd.IsDBNull(i) ? null : Convert.ToInt64(rd.GetValue(i));

    /// <summary>
    /// Collapses whitespace and trims. For example, "SELECT *\n  FROM t" becomes "SELECT * FROM t".
    /// Longer text is cut to max characters plus "…", giving at most max + 1 characters.
    /// </summary>
    private static string OneLine(string text, int max)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        var s = Whitespace.Replace(text, " ").Trim();
        return s.Length <= max ? s : s[..max] + "…";
    }

    /// <summary>
    /// When the VSep style is missing, the cast yields null and the default Border style applies.
    /// </summary>
    private static Border VSep()
        => new() { Style = Application.Current.TryFindResource("VSep") as Style };

    /// <summary>
    /// The glyph TextBlock is the panel's first child, which the constructor relies on when
    /// recoloring the Kill icon.
    /// </summary>
    private static Button ToolButton(string glyph, string text, string tip)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = text, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        return new Button { Content = panel, ToolTip = tip, Style = Application.Current.TryFindResource("ToolButton") as Style };
    }

    /// <summary>Nazwa aplikacji identyfikująca to połączenie jako sesję monitora.</summary>
    private static string PrepareConnectionString(string cs)
    {
        // Stamps the application name so the server reports the monitor's connections under that
        // program name. If the builder rejects the string, it is returned unchanged.
        try
        {
            return new SqlConnectionStringBuilder(cs) { ApplicationName = "SQLens – monitor sesji" }.ConnectionString;
        }
        catch
        {
            return cs;
        }
    }
}
