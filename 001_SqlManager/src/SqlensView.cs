/*
 * Runs the SQL view control's busy and connect overlays, re-reads results with a higher row limit,
 * snapshots overwritten modules into version history, and drives the GitHub menu and
 * table-structure export. A busy operation starts with BeginBusyUi, which resets the row counter
 * and stopwatch and starts a 250 ms tick, and ends with EndBusyUi. The overlay is revealed by
 * UpdateBusyUi only after 400 ms. A connection attempt is marked only by a live cancellation
 * source, which exists between BeginConnectUi and EndConnectUi. LoadMoreAsync re-runs the SQL
 * stored in a result table's extended properties on a worker thread and swaps in a rebuilt view.
 * GitHub actions resolve a server and database through GitHubScope or VersionServer, and ask for
 * account or repository setup before doing any work.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using Microsoft.Data.SqlClient;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Media;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CancellationTokenSource = System.Threading.CancellationTokenSource;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using WinRect = System.Windows.Rect;
using WinPoint = System.Windows.Point;
using WinCursors = System.Windows.Input.Cursors;
using WinKeyboard = System.Windows.Input.Keyboard;
using SqlCommand = Microsoft.Data.SqlClient.SqlCommand;
using SqlConnection = Microsoft.Data.SqlClient.SqlConnection;
using SqlDataReader = Microsoft.Data.SqlClient.SqlDataReader;
using TextBox = System.Windows.Controls.TextBox;

namespace SqlManager;

/// <summary>
/// Kontrolka z pełną zawartością SQLens (pasek połączenia, edytor SQL z autouzupełnianiem, siatka wyników,
/// narzędzia: historia, skróty, ustawienia).
/// </summary>
public partial class SqlensView : UserControl, IResultHost
{
    /// <summary>
    /// Rows read by the running operation. It is reset and read only through Interlocked, so it can
    /// be changed off the UI thread while the timer reads it.
    /// </summary>
    private long _rowsRead;
    /// <summary>
    /// Created lazily by BeginBusyUi and then reused. SetBusyStageFromWorker treats IsEnabled as
    /// meaning a busy operation is still running.
    /// </summary>
    private DispatcherTimer? _busyTimer;
    /// <summary>
    /// UpdateBusyUi compares the current stage with this text to switch the title to a
    /// results-loading message once rows start arriving.
    /// </summary>
    private const string StageExecuting = "Wykonywanie zapytania…";
    /// <summary>
    /// Non-null only between BeginConnectUi and EndConnectUi, and IsConnecting depends on exactly
    /// that.
    /// </summary>
    private CancellationTokenSource? _connectCts;
    private DispatcherTimer? _connectTimer;
    /// <summary>
    /// Limits WarnVersionStore to one modal warning per control instance. The status text is still
    /// updated on every call.
    /// </summary>
    private bool _versionWarningShown;
    private bool _syntaxStatusShown;
    private bool _closed;
    private bool _rendered;
    private Exception? _lastExecError;
    private XRayWindow? _xrayWindow;

    // --- Otwieranie skryptów SQL z pliku ---
    private const string SqlFileFilter =
        "Skrypty SQL (*.sql)|*.sql|Pliki tekstowe (*.txt)|*.txt|Wszystkie pliki (*.*)|*.*";

    // --- Zakładki edytora SQL ---
    private TabItem? _addTabItem;
    private bool _removingTab;

    // --- Paleta poleceń ---
    private CommandPaletteWindow? _palette;

    // --- Wyniki: zakładka wyników ściśle przypięta do zakładki edytora ---
    private QueryTab? _resultsOwner;

    private Session? _active;
    private static readonly Dictionary<string, DbMetadata> NoMeta = new();
    private static readonly HashSet<string> NoDbs;
    private static readonly Dictionary<string, string> ToolGroupGlyphs;
    private bool _factoryReset;
    private QueryLibraryWindow? _libraryWindow;
    private static readonly Regex SourceTableRegex;
    private TutorialAdorner? _tutorial;
    private UpdateInfo? _update;
    private static readonly Regex GoSplitter;
    private static readonly Regex DdlRegex;
    private int _metaVersion;
    private readonly SqlCompletionProvider _completion;
    private CancellationTokenSource? _cts;
    private bool _busy;
    private bool _loadingDatabases;
    private Settings _settings;
    private int _tabCounter;
    private int _tranCount;
    private DateTime? _tranSince;
    private long _pendingRows;
    private bool _stateChanged;
    private HistoryWindow? _historyWindow;
    private DispatcherTimer? _dbChangeTimer;
    private string? _dbBeforeDropDown;
    private (Session Session, string Database)? _appliedDatabase;
    private static readonly CategoryNode[] Categories;
    private static readonly FontFamily IconFont;
    private static readonly FontFamily CodeFont;
    private static readonly Dictionary<string, Brush> ThemedCache;
    private static readonly FontFamily SuffixFont;
    private static readonly Dictionary<DbObjectKind, (string, string, string)> KindIcons;
    private DispatcherTimer? _filterDebounce;
    private int _autoExpandBudget;
    private const int FilterAutoExpandLimit = 400;
    private const int FilterCategoryLimit = 300;
    private const string GitMarkTag = "git-mark";
    private DispatcherTimer? _gitMarksTimer;
    private TabItem? _docTab;
    private QueryTab? _lastQueryTab;
    /// <summary>
    /// Column name under which SQL Server returns the XML plan when SHOWPLAN_XML is on.
    /// </summary>
    private const string ShowplanColumn = "Microsoft SQL Server 2005 XML Showplan";
    private static readonly Regex StatsTableRegex;
    private static readonly Regex StatsPairRegex;
    private static readonly Regex StatsTimeRegex;
    private static readonly JsonSerializerOptions SettingsJson;
    private static readonly object SettingsFileLock;
    private const double ZoomMin = 0.6;
    private const double ZoomMax = 3;
    private const double ZoomStep = 0.1;
    private const double EditorFontMin = 8;
    private const double EditorFontMax = 40;
    private const double EditorFontDefault = 13.5;
    private bool _resultsMaximized;

    /// <summary>
    /// Must be paired with EndBusyUi. Each call restarts the elapsed time from zero for the new
    /// stage.
    /// </summary>
    private void BeginBusyUi(string stage)
    {
        Interlocked.Exchange(ref _rowsRead, 0);
        _busyStage = stage;
        BusyTitle.Text = stage;
        BusyDetail.Text = "";
        BusyCancel.Visibility = Visibility.Visible;
        // Kept collapsed here so operations that finish within 400 ms never flash the overlay.
        // UpdateBusyUi makes it visible later.
        BusyOverlay.Visibility = Visibility.Collapsed;
        _busyWatch.Restart();
        // The timer and its single Tick handler are created once and reused across operations, so
        // handlers never stack up.
        if (_busyTimer is null)
        {
            _busyTimer = new DispatcherTimer(DispatcherPriority.Normal)
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            _busyTimer.Tick += (_, _) => UpdateBusyUi();
        }
        _busyTimer.Start();
    }

    /// <summary>
    /// Changes the stage text and the cancel button immediately. The refresh still shows nothing
    /// until 400 ms have elapsed.
    /// </summary>
    private void SetBusyStage(string stage, bool canCancel = true)
    {
        _busyStage = stage;
        BusyCancel.Visibility = canCancel ? Visibility.Visible : Visibility.Collapsed;
        UpdateBusyUi();
    }

    /// <summary>Etap zgłaszany z wątku w tle.</summary>
    private void SetBusyStageFromWorker(string stage)
    {
        // BeginInvoke queues the update on the UI thread without blocking the worker that reports
        // the stage.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // A stage that arrives after EndBusyUi has stopped the timer is dropped, so a late
            // report cannot overwrite a finished state.
            if (_busyTimer?.IsEnabled == true) SetBusyStage(stage);
        }));
    }

    private void UpdateBusyUi()
    {
        var elapsed = _busyWatch.Elapsed;
        if (elapsed.TotalMilliseconds < 400) return; // krótkie zapytania przesłaniać ekranem szkoda
        var rows = Interlocked.Read(ref _rowsRead);
        // During the executing stage, the first read row switches the title from executing to
        // loading results.
        BusyTitle.Text = _busyStage == StageExecuting && rows > 0 ? "Wczytywanie wyników…" : _busyStage;
        // Example: 75 s elapsed shows "01:15", and 3725 s shows "1:02:05", because the hour field
        // appears only from one hour on.
        var timer = elapsed.TotalHours >= 1 ? elapsed.ToString(@"h\:mm\:ss") : elapsed.ToString(@"mm\:ss");
        // Rows are formatted with N0, giving culture-specific grouping such as "01:15  ·  wczytano
        // 12 345 wierszy".
        BusyDetail.Text = rows > 0 ? $"{timer}  ·  wczytano {rows:N0} wierszy" : timer;
        BusyOverlay.Visibility = Visibility.Visible;
        TimeText.Text = timer;
    }

    private void EndBusyUi()
    {
        _busyTimer?.Stop();
        _busyWatch.Stop();
        BusyOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Returns the token the connecting code must observe. A profile timeout of zero or less falls
    /// back to 15 s. The overlay's visibility is not touched here, although EndConnectUi collapses
    /// it.
    /// </summary>
    private CancellationToken BeginConnectUi(ConnectionProfile profile)
    {
        // The previous source is disposed before it is replaced, so each attempt has its own
        // token.
        _connectCts?.Dispose();
        _connectCts = new CancellationTokenSource();
        var limit = profile.ConnectTimeout > 0 ? profile.ConnectTimeout : 15;
        ConnectTitle.Text = "Łączenie z " + profile.DisplayName + "…";
        ConnectTitle.ToolTip = profile.Server;
        var watch = Stopwatch.StartNew();
        // Stopping the old timer prevents two Tick handlers from writing the detail text when a
        // new attempt starts.
        _connectTimer?.Stop();
        _connectTimer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _connectTimer.Tick += (_, _) =>
        {
            var elapsed = watch.Elapsed;
            // The detail text stays untouched until one second before the limit, with a floor of 1
            // s. With a limit of 15, it first changes at 14 s ("about 1 s left") and shows the
            // finalizing text from 15 s. With a limit of 1, the threshold is 1 s, so remaining is
            // 0 and the finalizing text appears at once.
            if (elapsed.TotalSeconds < Math.Max(1, limit - 1)) return;
            var remaining = limit - (int)elapsed.TotalSeconds;
            ConnectDetail.Text = remaining <= 0
                ? "Finalizowanie połączenia…"
                : $"Limit połączenia: {limit} s · pozostało około {remaining} s";
        };
        _connectTimer.Start();
        return _connectCts.Token;
    }

    /// <summary>
    /// Nulling both fields makes IsConnecting false again and releases the cancellation source.
    /// </summary>
    private void EndConnectUi()
    {
        _connectTimer?.Stop();
        _connectTimer = null;
        ConnectOverlay.Visibility = Visibility.Collapsed;
        _connectCts?.Dispose();
        _connectCts = null;
    }

    // _conn nie mówi, że DNS/TCP/TLS/login już się skończyły.
    private bool IsConnecting => _connectCts is not null;

    /// <summary>
    /// Only signals the token. The code that received it from BeginConnectUi has to react.
    /// </summary>
    private void ConnectCancel_Click(object sender, RoutedEventArgs e) => _connectCts?.Cancel();

    /// <summary>
    /// Awaiting an empty action queued at Background priority, which is below Render, lets pending
    /// layout and rendering run before the caller continues.
    /// </summary>
    private Task YieldToRender() =>
        Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background).Task;

    /// <summary>
    /// Collects the views of every results tab that is not pinned. Tab items whose Tag is not a
    /// ResultTab are skipped. LoadMoreAsync passes this as a method group, so it is evaluated
    /// whenever a view calls it.
    /// </summary>
    private List<ResultView> AllResultViews() =>
        ResultsTabs.Items.OfType<TabItem>().Select(t => t.Tag).OfType<ResultTab>()
            .Where(s => !s.Pinned).SelectMany(s => s.Views).ToList();

    /// <summary>
    /// Re-executes the SELECT stored with a result table and reads up to the larger limit. The
    /// outcome replaces the view in the same results tab, and the original table name, sql and db
    /// are carried over so the rebuilt view can be extended again.
    /// </summary>
    public async Task LoadMoreAsync(ResultView view, int newLimit)
    {
        if (_conn is null || _busy)
        {
            SetStatus(_conn is null ? "Brak połączenia z serwerem" : "Poczekaj na zakończenie bieżącego zapytania");
            return;
        }
        // Pinned tabs are searched here too, unlike in AllResultViews. A view that no longer
        // belongs to any tab is ignored.
        var tab = ResultsTabs.Items.OfType<TabItem>().FirstOrDefault(t =>
            t.Tag is ResultTab s && s.Views.Contains(view));
        if (tab is null) return;
        var old = view.Table;
        if (old.ExtendedProperties["sql"] is not string sql) return;
        // Wynik z innej bazy — ponowne wykonanie `sql` w bieżącej czytałoby co innego niż pierwotny SELECT.
        var db = old.ExtendedProperties["db"] as string;
        // The check is case-insensitive. A table with no stored "db" skips it and runs against the
        // current database.
        if (db is not null && !string.Equals(db, _conn.Database, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this,
                $"Wynik pochodzi z bazy {db}, a bieżąca baza to {_conn.Database}. Przełącz bazę i spróbuj ponownie.",
                "Wczytaj więcej", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Text that is not a number, or is negative, falls back to 300 s. A value of "0" is passed
        // through, and for SqlCommand that means no time limit.
        var timeout = int.TryParse(TimeoutBox.Text, out var to) && to >= 0 ? to : 300;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // The connection is captured in a local so the worker uses the connection that existed
        // when the load began.
        var conn = _conn;
        SetBusy(true);
        BeginBusyUi("Wczytywanie wierszy…");
        DataTable? table = null;
        try
        {
            table = await Task.Run(() =>
            {
                using var cmd = new SqlCommand(sql, conn) { CommandTimeout = timeout };
                // Cancelling the token cancels the command on the server. Any exception from
                // Cancel is swallowed so it cannot surface from the callback.
                using var ctReg = token.Register(() => { try { cmd.Cancel(); } catch { } });
                using var reader = cmd.ExecuteReader();
                // A statement that returns no result set yields null, which the later check
                // reports as an interrupted load.
                var result = reader.FieldCount > 0 ? ReadTable(reader, newLimit, 0, token) : null;
                // A truncated table is flagged "more" for the view and status text. The command is
                // cancelled before the reader closes so the server stops sending the rows that
                // will not be read.
                if (result?.ExtendedProperties["truncated"] is true)
                {
                    result.ExtendedProperties["more"] = true;
                    try { cmd.Cancel(); } catch { }
                }
                try { reader.Close(); } catch { }
                return result;
            });
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            EndBusyUi();
            MessageBox.Show(this, ex.Message, "Wczytaj więcej", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        catch (Exception)
        {
            // przerwane przez użytkownika — obsłużone niżej
        }
        finally { SetBusy(false); }

        if (table is null || token.IsCancellationRequested)
        {
            EndBusyUi();
            SetStatus("Przerwano wczytywanie");
            return;
        }
        // Restores the identity and origin of the old table so status text, the database check and
        // further "load more" calls keep working.
        table.TableName = old.TableName;
        table.ExtendedProperties["sql"] = sql;
        table.ExtendedProperties["db"] = db;
        // The remaining work happens on the UI thread, so cancelling is no longer offered.
        SetBusyStage("Wyświetlanie wyników…", canCancel: false);
        // Lets the new stage text render before the potentially slow view construction blocks the
        // UI thread.
        await YieldToRender();
        var rebuilt = new ResultView(table, AllResultViews, this);
        ReplaceResultView(tab, view, rebuilt);
        EndBusyUi();
        SetStatus($"{table.TableName}: wczytano {table.Rows.Count:N0} wierszy" +
                  (table.ExtendedProperties["more"] is true ? " (dalsze nadal dostępne – „Wczytaj kolejne”)" : ""));
    }

    /// <summary>
    /// Snapshot nadpisywanych modułów do historii wersji obiektów. Błędy nie przerywają wykonania.
    /// </summary>
    private async Task<IReadOnlyList<ModuleTarget>> SnapshotModulesAsync(
        string sql, string database, string reason,
        IReadOnlyList<ModuleTarget>? known = null)
    {
        // With no connection, or with versioning turned off, nothing is snapshotted and an empty
        // list is returned.
        if (_conn is null || !SqlensHost.ObjectVersionsAllowed || !ObjectVersionStore.Settings.Enabled)
            return Array.Empty<ModuleTarget>();
        IReadOnlyList<ModuleTarget> targets;
        try
        {
            // Caller-supplied targets skip parsing the SQL. A parsing exception is treated as
            // having no targets.
            targets = known ?? ObjectVersionStore.FindModuleTargets(sql);
        }
        catch
        {
            return Array.Empty<ModuleTarget>();
        }
        if (targets.Count == 0) return targets;

        // When no connection string is available, the found targets are still returned without a
        // snapshot.
        var cs = ConnectionStringFor(database);
        if (cs is null) return targets;
        try
        {
            var snapped = await ObjectVersionStore.SnapshotAsync(cs, VersionServer, database, targets, reason);
            foreach (var id in snapped) AddMessage("-- Historia wersji: " + id);
            // With no returned entries, the messages list the affected modules, using dbo for any
            // missing schema, and point to the version history tool.
            if (snapped.Count == 0)
                AddMessage("-- Historia wersji (" + reason + "): " +
                           string.Join(", ", targets.Select(t => (t.Schema ?? "dbo") + "." + t.Name)) +
                           " – Narzędzia › Historia wersji obiektów");
            else WarnVersionStore(snapped[0]);   // pierwszy błąd zapisu
        }
        catch (Exception ex)
        {
            AddMessage("-- Historia wersji: nie udało się zapisać – " + ex.Message);
            WarnVersionStore(ex.Message);
        }
        // Targets are returned whether or not the snapshot succeeded, so a caller can pass them
        // back as known on a later call.
        return targets;
    }

    // Jednorazowy komunikat modalny i stale widoczny status.
    private void WarnVersionStore(string problem)
    {
        SetStatus("Historia wersji: zapis nie powiódł się – szczegóły w komunikatach");
        if (_versionWarningShown) return;
        _versionWarningShown = true;
        MessageBox.Show(this,
            "Nie udało się zapisać wersji obiektu:" + Environment.NewLine + Environment.NewLine + problem +
            Environment.NewLine + Environment.NewLine +
            "Folder wersji można zmienić w Narzędzia › Historia wersji obiektów › Ustawienia.",
            "Historia wersji obiektów", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>Serwer i baza dla GitHuba: baza z metadanych, a bez nich wybrana na liście baz.</summary>
    private (string Server, string Database)? GitHubScope()
    {
        // Without a connection there is no scope at all, and an empty database name also yields
        // null.
        if (_conn is null) return null;
        // The database from loaded metadata takes precedence over the combo box selection.
        var database = _meta?.Database ?? DatabaseCombo.SelectedItem as string;
        return string.IsNullOrEmpty(database) ? null : (VersionServer, database);
    }

    /// <summary>
    /// Menu GitHub: konto, repozytorium bieżącej bazy, wysyłka zmian, statystyki i eksport struktury tabel.
    /// </summary>
    private void GitHubButton_Click(object sender, RoutedEventArgs e)
    {
        // Scope and link are read once when the menu opens, and every item's action captures those
        // values.
        var scope = GitHubScope();
        GitHubRepoLink? link = scope is { } g ? GitHubSync.Link(g.Server, g.Database) : null;
        var menu = new ContextMenu { PlacementTarget = GitHubButton, Placement = PlacementMode.Bottom };
        menu.Items.Add(new MenuItem { Header = GitHubSync.HasAccount ? "Konto: " + GitHubSync.Login : "Brak połączonego konta", IsEnabled = false });
        Item(GitHubSync.HasAccount ? "Konto GitHub (token)…" : "Połącz konto GitHub…", isEnabled: true, ConnectAccount,
             "Personal access token z zakresem „repo”, zapisywany zaszyfrowany dla Twojego konta Windows");
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem
        {
            Header = scope is null ? "Baza: (połącz się z serwerem)"
                : link is not null ? "Baza " + scope.Value.Database + ": " + link.FullName
                : "Baza " + scope.Value.Database + ": bez repozytorium", IsEnabled = false
        });
        // The item is disabled when scope is null, so its click handler runs only with a scope
        // present.
        Item(link is not null ? "Zmień repozytorium bazy…" : "Repozytorium dla bazy…", scope is not null, () => OpenGitHubRepoSettings(scope!.Value.Database),
             "Nowe prywatne repozytorium albo istniejące – każda zapisana wersja obiektu będzie commitem");
        Item("Wyślij niewysłane wersje (push)", link is not null,
             () => { if (link is not null) _ = SyncGitHubNowAsync(link); });
        Item("Otwórz repozytorium w przeglądarce", link is not null, () => link?.OpenInBrowser());
        Item("Statystyki repozytorium…", link is not null,
             () => { if (link is not null && scope is { } s) new GitHubStatsWindow(this, s.Server, s.Database).ShowDialog(); },
             "Commity, autorzy, najczęściej zmieniane obiekty, niewysłane zmiany");
        // Export is also disabled while a query is busy, matching the busy check inside
        // ExportTablesToGitHubAsync.
        Item("Eksportuj strukturę tabel bazy do GitHub…", link is not null && !_busy,
             () => { if (scope is not null) _ = ExportTablesToGitHubAsync(scope.Value.Database); },
             "Skrypty CREATE TABLE wszystkich tabel bieżącej bazy w folderze „tables” repozytorium – " +
             "jeden commit i wysyłka");
        menu.Items.Add(new Separator());
        Item("Historia wersji obiektów…", true, OpenVersionHistoryFromGitHubMenu,
             "Wersje procedur, funkcji, widoków i wyzwalaczy – także ustawienia GitHub");
        menu.IsOpen = true;
        // Returns explicitly so the local helper below is not mistaken for code that runs as part
        // of this method.
        return;

        // Adds an item to the menu being built. The action runs on Click and the tooltip is set
        // only when one is given.
        void Item(string text, bool isEnabled, Action run, string? tooltip = null)
        {
            var mi = new MenuItem { Header = text, IsEnabled = isEnabled };
            if (tooltip is not null) mi.ToolTip = tooltip;
            mi.Click += (_, _) => run();
            menu.Items.Add(mi);
        }
    }

    /// <summary>Eksport struktury tabel bazy: wszystkie CREATE TABLE do folderu „tables” repozytorium
    /// jednym commitem.</summary>
    /// <param name="single">Nie-null = eksport jednej tabeli: bez pytania i bez usuwania skryptów
    /// pozostałych tabel.</param>
    private async Task ExportTablesToGitHubAsync(string database, DbObject? single = null)
    {
        if (_conn is null || _busy) return;
        var server = VersionServer;
        // An unlinked database first opens repository setup. The export stops if the database is
        // still unlinked after that dialog.
        if (!GitHubSync.IsLinked(server, database))
        {
            OpenGitHubRepoSettings(database);
            if (!GitHubSync.IsLinked(server, database)) return;
        }
        // A non-null result is a problem description. It is reported through WarnVersionStore and
        // nothing is exported.
        var blocked = ObjectVersionStore.CheckWritable(null);
        if (blocked is not null) { WarnVersionStore(blocked); return; }

        var cs = ConnectionStringFor(database);
        if (cs is null) return;
        // The null-forgiving operator relies on the IsLinked check just above.
        var link = GitHubSync.Link(server, database)!;
        var nl = Environment.NewLine;
        List<DbObject> tables;
        if (single is not null)
        {
            tables = new List<DbObject> { single };
        }
        else
        {
            SetStatus("GitHub: lista tabel bazy " + database + "…");
            // Metadane bieżącej bazy albo z pamięci podręcznej; w ostateczności wczytywane z serwera.
            var db = string.Equals(_meta?.Database, database, StringComparison.OrdinalIgnoreCase)
                ? _meta
                : _metaCache.TryGetValue(database, out var cached) ? cached : null;
            try { db ??= await DbMetadata.LoadAsync(cs); }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "GitHub", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Tables are sorted by schema, then name, to give a stable export order.
            tables = db.Objects.Where(o => o.Kind == DbObjectKind.Table)
                .OrderBy(o => o.Schema).ThenBy(o => o.Name).ToList();
            if (tables.Count == 0)
            {
                SetStatus("GitHub: brak tabel do eksportu");
                return;
            }

            /* Eksport usuwa skrypty tabel, których już nie ma w bazie — wymaga zgody. */
            if (MessageBox.Show(this,
                    $"Zapisać strukturę {tables.Count} tabel bazy {database} (skrypty CREATE TABLE) w folderze „tables” " +
                    $"repozytorium {link.FullName}?{nl}{nl}" +
                    "Skrypty tabel, których już nie ma w bazie, zostaną usunięte z repozytorium. " +
                    "Zmiany trafią do GitHuba jednym commitem.",
                    "GitHub – struktura tabel", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
        }

        SetStatus("GitHub: eksport struktury tabel " + database + "…");
        try
        {
            // Progress is created on the UI thread, so reports from the export are posted back
            // there before they update the status.
            var progress = new Progress<string>(p => SetStatus("GitHub: struktura tabel – " + p));
            // Passing single is null requests a full export, the only mode in which scripts of
            // tables missing from the database are removed.
            var (count, result) = await GitHubSync.ExportTablesAsync(server, database, cs, tables,
                single is null, progress);
            if (result.Ok)
            {
                // Example: a count of 1 gives "1 tabeli", and any other count gives "tabel".
                SetStatus($"GitHub: struktura {count} {(count == 1 ? "tabeli" : "tabel")} bazy {database} → " +
                          link.FullName + "/tables (" + result.Message + ")");
                AddMessage($"-- GitHub: struktura {count} {(count == 1 ? "tabeli" : "tabel")} → " +
                           link.HtmlUrl + "/tree/" + link.Branch + "/tables (" + result.Message + ")");
                RefreshGitHubMarks();
            }
            else
            {
                SetStatus("GitHub: eksport struktury tabel nie powiódł się");
                MessageBox.Show(this, result.Message, "GitHub", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            SetStatus("GitHub: błąd eksportu struktury tabel");
            MessageBox.Show(this, ex.Message, "GitHub", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Nagłówek pozycji menu GitHub dla bazy.</summary>
    private string GitHubMenuHeader(string database)
    {
        // Without a connection, the header always offers repository setup.
        var link = _conn is null ? null : GitHubSync.Link(VersionServer, database);
        return link is null ? "GitHub: repozytorium dla bazy…" : "GitHub: " + link.FullName + "…";
    }

    /// <summary>
    /// Konto GitHub (gdy go brak) i repozytorium dla wskazanej bazy.
    /// </summary>
    private void OpenGitHubRepoSettings(string database)
    {
        if (_conn is null) return;
        var server = VersionServer;
        // With no account, the account dialog opens first. Cancelling it, or closing it without an
        // account, aborts before the repository dialog.
        if (!GitHubSync.HasAccount &&
            (new GitHubAccountWindow(this).ShowDialog() != true || !GitHubSync.HasAccount)) return;
        // Status is set only when the repository dialog is confirmed, but marks are refreshed in
        // every case that reaches this point.
        if (new GitHubRepoWindow(this, server, database).ShowDialog() == true)
        {
            var link = GitHubSync.Link(server, database);
            SetStatus(link is null
                ? "GitHub: baza " + database + " odłączona od repozytorium"
                : "GitHub: baza " + database + " połączona z " + link.FullName);
        }
        RefreshGitHubMarks();
    }

    /// <summary>
    /// Propozycja utworzenia repozytorium GitHub dla bazy bez repozytorium. Odmowa jest zapamiętywana
    /// dla pary serwer|baza.
    /// </summary>
    private void OfferGitHubRepo(string database)
    {
        if (_conn is null || !ObjectVersionStore.Settings.Enabled || !GitHubSync.HasAccount) return;
        var server = VersionServer;
        if (GitHubSync.IsLinked(server, database)) return;
        // The key is lower-cased, so server or database names that differ only in case share one
        // declined entry.
        var key = (server + "|" + database).ToLowerInvariant();
        if (_settings.GitHubDeclined.Contains(key)) return;
        var answer = MessageBox.Show(this,
            $"Baza {database} nie ma repozytorium GitHub.{Environment.NewLine}{Environment.NewLine}" +
            "Utworzyć je teraz? Każda zmiana procedury, funkcji, widoku lub wyzwalacza wykonana w SQLens będzie wtedy commitem wysyłanym do GitHuba." +
            Environment.NewLine + Environment.NewLine +
            "Nie – nie pytaj więcej o tę bazę (repozytorium dodasz później prawym klawiszem na bazie).",
            "GitHub – repozytorium dla bazy", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Yes opens setup, No stores the refusal, and Cancel stores nothing, so the question comes
        // back next time.
        if (answer == MessageBoxResult.Yes) { OpenGitHubRepoSettings(database); return; }
        if (answer == MessageBoxResult.No)
        {
            _settings.GitHubDeclined.Add(key);   // nie przepytywać o tę bazę
            // Flags the settings as changed so the new refusal is not lost.
            _stateChanged = true;
        }
    }

}
