/*
 * Manages the view's server sessions and workspaces and builds the view at startup. ConnectAsync
 * opens a SqlConnection for a profile, adds a Session to _sessions and mirrors its name into
 * ConnectedProfileConverter.Names. ActivateAsync makes a session the active one.
 * ConnectWorkspaceAsync connects a workspace's profiles, picks one to show and closes sessions
 * outside the workspace that have no open transaction. The constructor loads settings before
 * building controls, restores tabs and wires timers and events, and the title and badge methods
 * redraw from _conn, _profile and the connection's environment whenever the active session
 * changes.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.SqlClient;
using System.Security.Cryptography;

namespace SqlManager;

public partial class SqlensView : UserControl, IResultHost
{
    private readonly System.Diagnostics.Stopwatch _busyWatch = new();
    private string _busyStage = "";

    private readonly List<ConnectionProfile> _adHocProfiles = new();
    /// <summary>
    /// Holds one session per connected profile name, because ConnectAsync adds a session only when
    /// FindSession finds none for that name. Every add or remove here is mirrored in
    /// ConnectedProfileConverter.Names, and then ProfilesCombo is refreshed.
    /// </summary>
    private readonly List<Session> _sessions = new();
    /// <summary>
    /// Server names in this set are compared ignoring case.
    /// </summary>
    private readonly HashSet<string> _collapsedServers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// ConnectWorkspaceAsync removes each name as its connect attempt finishes and clears the whole
    /// set in its finally block, so no name stays behind after a workspace switch, even a failed
    /// one.
    /// </summary>
    private readonly HashSet<string> _pendingWorkspaceProfiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by profile name with the default case-sensitive comparer, unlike the sets above.
    /// ConnectAsync fills it after a successful password login, and the same dictionary instance is
    /// handed to ConnectionManagerWindow.
    /// </summary>
    private readonly Dictionary<string, string> _sessionPasswords = new();
    /// <summary>
    /// Collects the server's InfoMessage texts. The handler adds to it only while holding a lock on
    /// this list, so any reader should lock it as well.
    /// </summary>
    private readonly List<string> _messages = new();
    private readonly HashSet<string> _expandedCategories = new();
    /// <summary>
    /// Its Tick handler, attached in the constructor, calls UpdateTranInfo once per second while
    /// the timer runs.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _tranTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Started in the constructor; every 15 seconds it writes settings, but only if _stateChanged
    /// was set since the last save.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _autosaveTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    private string _treeFilter = "";
    /// <summary>
    /// Star weights 3 and 2: when both rows share a grid, results take 3/5 of the height and the
    /// editor takes 2/5.
    /// </summary>
    private GridLength _resultsHeight = new(3, GridUnitType.Star);
    private GridLength _editorHeight = new(2, GridUnitType.Star);

    // ---------------- przestrzenie robocze ----------------
    private async Task ConnectWorkspaceAsync(Workspace w)
    {
        // Connects each profile of the workspace, picks the session to show, then drops sessions
        // from other workspaces. The finally block clears _pendingWorkspaceProfiles on every path,
        // including the early returns.
        try
        {
            if (w.Profiles.Count == 0) return;
            // Falls back to reading the store when the combo's source is not a List, for example
            // before any profiles were loaded.
            var profiles = ProfilesCombo.ItemsSource as List<ConnectionProfile> ?? ConnectionStore.Load();

            // najpierw bieżąca zakładka (nie zrywamy pracy nad otwartym zapytaniem), potem domyślne
            var tabProfile = CurrentTab?.ProfileName;
            // A true key sorts first and the sort is stable, so the rest keep workspace order. For
            // example, with profiles A, B, C, the tab on C and the active profile B, the order is
            // C, B, A.
            var order = w.Profiles
                .OrderByDescending(p => p.Equals(tabProfile, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(p => p.Equals(w.ActiveProfile, StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var name in order)
            {
                // Names are matched ignoring case; a workspace name with no matching profile is
                // skipped but still removed from the pending set.
                var profile = profiles.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                // An already open session is reused. activate: false keeps each new connection
                // from switching the visible tab, and ConnectAsync does nothing while _busy is
                // set.
                if (profile is not null && FindSession(profile.Name) is null)
                    await ConnectAsync(profile, activate: false);
                _pendingWorkspaceProfiles.Remove(name);   // połączono albo trwale nieudane – blokada podpinania znika
            }

            // bieżąca zakładka zostaje na swoim serwerze (jej połączenie zawsze należy do przestrzeni)
            Session? target = null;
            // The current tab's session wins only if its profile belongs to this workspace.
            if (CurrentTab is { } cur)
            {
                var curSession = FindSession(cur.ProfileName);
                // należy do tej przestrzeni (zabezpieczenie na wypadek nie-domyślnej zakładki z innej przestrzeni)
                if (curSession is not null && Contains(w, curSession.Name))
                    target = curSession;
            }
            // Next choice is the workspace's active profile; failing that, the first workspace
            // profile in list order that has a session.
            target ??= FindSession(w.ActiveProfile)
                       ?? w.Profiles.Select(FindSession).FirstOrDefault(s => s is not null);
            // With nothing connected, no foreign session is closed and settings are not saved.
            if (target is null) return;

            // When the tab already runs on the target, only its UI state is synced, so the open
            // editor is left unchanged.
            if (CurrentTab is { } t2 && FindSession(t2.ProfileName) == target)
                await SyncTabSessionAsync(t2);     // silnik i serwer zakładki bez zmian → zakładka zostaje bez zmian
            else if (target != _active)
                await ActivateAsync(target);

            // sesje spoza przestrzeni bez otwartej transakcji schodzą
            var foreign = _sessions.Where(s => s != _active && !Contains(w, s.Name) && s.TranCount == 0).ToList();
            // The active session and any session with TranCount above zero are never closed here,
            // so uncommitted work survives the switch.
            foreach (var s in foreign)
            {
                // Dispose runs in its own try, so the session is still removed from both lists if
                // Dispose throws.
                try { s.Conn.Dispose(); } catch { }
                _sessions.Remove(s);
                ConnectedProfileConverter.Names.Remove(s.Name);
            }
            // The combo, title and tree are redrawn only when at least one session was removed.
            if (foreign.Count > 0)
            {
                ProfilesCombo.Items.Refresh();
                UpdateTitle();
                BuildTree();
            }
            // Sessions still open outside the workspace are the ones kept for an open transaction,
            // or the active one; they are listed in the status text.
            var keptOpen = _sessions.Where(s => !Contains(w, s.Name)).Select(s => s.Name).ToList();
            SetStatus("Przestrzeń robocza: " + w.Name + " – połączono: " +
                      string.Join(", ", _sessions.Where(s => Contains(w, s.Name)).Select(s => s.Name)) +
                      (keptOpen.Count > 0 ? " · pozostawiono z otwartą transakcją: " + string.Join(", ", keptOpen) : ""));
            SaveSettings(false);
        }
        finally { _pendingWorkspaceProfiles.Clear(); }
    }

    /// <summary>
    /// Profile names inside a workspace are matched ignoring case.
    /// </summary>
    private static bool Contains(Workspace w, string profile) =>
        w.Profiles.Contains(profile, StringComparer.OrdinalIgnoreCase);

    /// <summary>Pozycje przestrzeni roboczych w palecie poleceń (Ctrl+P) – przełączenie i ulubione z przestrzeni.</summary>
    private void AddWorkspacePaletteItems(List<PaletteItem> items)
    {
        // The embedded view offers no workspace entries.
        if (SqlensHost.Embedded) return;
        var workspaces = WorkspaceStore.Load();
        // current can be null when the saved workspace name no longer exists; then only the switch
        // entries are added.
        var current = WorkspaceStore.Find(workspaces, _settings.Workspace);
        foreach (var w in workspaces.Where(w => w != current))
        {
            // Copied into a local so each lambda captures its own workspace name.
            var name = w.Name;
            // The subtitle adds the note only when it is non-empty.
            items.Add(new PaletteItem("\uE821", "Przestrzeń: " + w.Name, w.Summary + (w.Note is { Length: > 0 } n ? " · " + n : ""),
                "Przestrzeń", () => SwitchWorkspaceAsync(name), null, null, null, 7));
        }
        if (current is null) return;
        // Favorites come only from the current workspace; the two actions differ only in the last
        // flag passed to OpenLibraryQuery.
        foreach (var q in FavoriteQueries(current))
        {
            items.Add(new PaletteItem("\uE734", q.Name,
                "Ulubione w przestrzeni " + current.Name + (q.Folder.Length > 0 ? " · " + q.Folder : ""),
                "Ulubione",
                () => OpenLibraryQuery(q, false, false),
                null,
                () => OpenLibraryQuery(q, false, true),
                null, 9));
        }
    }

    /// <summary>
    /// The embedded and standalone views keep separate settings files in the same folder, so one
    /// never overwrites the other.
    /// </summary>
    private static string SettingsPath =>
        Path.Combine(ConnectionStore.Folder, SqlensHost.Embedded ? "settings-embedded.json" : "settings.json");

    /// <summary>
    /// Passes null, which leaves any existing host configuration as it is.
    /// </summary>
    public SqlensView() : this(null) { }

    public SqlensView(SqlensOptions? options)
    {
        // Configure must run before LoadSettings, because SettingsPath and the theme choice read
        // SqlensHost.Embedded.
        if (options is not null) SqlensHost.Configure(options);
        SqlensHost.EnsureApplication();

        StartupSplash.Report("Wczytywanie ustawień…");
        // Settings and theme are applied before InitializeComponent, so controls are built with
        // the right theme; the embedded view keeps the host's current theme.
        _settings = LoadSettings();
        ThemeManager.Apply(SqlensHost.Embedded ? ThemeManager.Current : ThemeManager.Parse(_settings.Theme));

        StartupSplash.Report("Budowanie okna programu…");
        InitializeComponent();
        ThemeManager.Changed += OnThemeChanged;
        Title = AppInfo.NameWithVersion;
        UpdateTargetBadge();
        VersionText.Text = "v" + AppInfo.Version;
        // nagłówek okna zawsze pokazuje aktualną wersję
        HeaderVersion.Text = "v" + AppInfo.Version;
        UpdateGitHubButton();
        ObjectVersionStore.Changed += OnObjectVersionsChanged;
        GitHubSync.Pushed += OnGitHubPushed;
        ApplyHostOptions();
        // The provider gets a lambda, so it reads _meta at each use rather than a copy taken now.
        _completion = new SqlCompletionProvider(() => _meta);
        StartupSplash.Report("Przygotowanie dokumentacji tabel ERP…");
        InitXlDocumentation();

        StartupSplash.Report("Wczytywanie połączeń i zakładek…");
        // Legacy migration runs only when profiles are persisted.
        if (SqlensHost.Options.PersistProfiles) MigrateLegacySettings();
        ReloadProfiles(_settings.Profile);
        MaxRowsBox.Text = _settings.MaxRows.ToString();
        TimeoutBox.Text = _settings.Timeout.ToString();

        // The add-tab item is created before any tab is restored or added.
        CreateAddTabItem();
        // Saved tabs are restored only in the standalone view; otherwise one tab opens, empty when
        // embedded, or with the saved query or SELECT @@VERSION.
        if (_settings.Tabs is { Count: > 0 } && !SqlensHost.Embedded)
            foreach (var tab in _settings.Tabs) RestoreTab(tab);
        else
            AddTab(null, SqlensHost.Embedded ? "" : _settings.Query ?? "SELECT @@VERSION;");

        // Renumbering runs after all tabs exist, so new tab numbers do not clash with restored
        // ones.
        RenumberTabCounter();
        UpdateWorkspaceButton();
        // The upper bound is Count - 2, so the final item is never selected. With 4 items, a saved
        // index of 5 becomes 2; Math.Max keeps the bound at 0 when there are fewer than 2 items.
        EditorTabs.SelectedIndex = Math.Clamp(_settings.SelectedTab, 0, Math.Max(0, EditorTabs.Items.Count - 2));
        // Scrolling is deferred to Loaded priority, so the editor has a layout when it moves to
        // the caret line.
        if (CurrentTab is { } cur0)
            Dispatcher.BeginInvoke(() => cur0.Editor.ScrollToLine(cur0.Editor.TextArea.Caret.Line), System.Windows.Threading.DispatcherPriority.Loaded);

        BuildTree();
        // The header is set to null first: a WPF element can have only one logical parent, so it
        // must be detached before SelectableHeader wraps it.
        if (MessagesTab.Header is UIElement header)
        {
            MessagesTab.Header = null;
            MessagesTab.Header = SelectableHeader(header);
        }
        SafeModeCheck.IsChecked = _settings.SafeMode;
        StatsCheck.IsChecked = _settings.Statistics;
        InitZoom();
        ScheduleTutorialAtStartup();

        StartupSplash.Report("Otwieranie…");
        // The update check and auto-connect run only after the content is first drawn, so startup
        // is not held up by the network.
        ContentRendered += (_, _) => CheckForUpdatesAtStartup();
        ContentRendered += async (_, _) => await AutoConnectAtStartupAsync();
        Loaded += OnViewLoaded;

        // The syntax checker's settings and handlers are shared static state, set here from the
        // loaded settings.
        SqlSyntaxChecker.Enabled = _settings.SyntaxCheck;
        SqlSyntaxChecker.EnabledChanged += OnSyntaxEnabledChanged;
        SqlSyntaxChecker.ResultsChanged += OnSyntaxResultsChanged;
        ResultView.XlDates = _settings.XlDates;
        ResultView.XlDatesRaw = _settings.XlDatesRaw;
        ResultView.ObjectNames = _settings.ObjectNames;

        // Refreshes the open-transaction info on each tick.
        _tranTimer.Tick += (_, _) => UpdateTranInfo();

        // Skips the disk write when nothing changed since the last save.
        _autosaveTimer.Tick += (_, _) =>
        {
            if (!_stateChanged) return;   // nic nie zmienione od ostatniego zapisu – nie dotykamy dysku
            _stateChanged = false;
            SaveSettings(false);
        };
        _autosaveTimer.Start();

        // The SessionEnding handler runs when the user logs off or shuts down, which gives a last
        // chance to save.
        if (Application.Current is { } app) app.SessionEnding += OnSessionEnding;

        // sprzątanie kopii zapasowych w tle – pliki starsze niż domyślny wiek lub ponad limit rozmiaru (1 GB)
        _ = Task.Run(() => { try { BackupStore.Cleanup(BackupStore.DefaultMaxAge, 1073741824L); } catch { } });

        // drobna zmiana stanu zakładek (tylko wybór – pisanie w edytorach liczy autozapis)
        EditorTabs.SelectionChanged += (_, _) => _stateChanged = true;
    }

    /// <summary>
    /// An exact, case-sensitive name match is selected first, else the most recently used profile;
    /// with an empty list the selection becomes null.
    /// </summary>
    private void ReloadProfiles(string? selectName)
    {
        var profiles = LoadProfiles();
        ProfilesCombo.ItemsSource = profiles;
        ProfilesCombo.SelectedItem = profiles.FirstOrDefault(p => p.Name == selectName)
                                     ?? profiles.OrderByDescending(p => p.LastUsed).FirstOrDefault();
    }

    /// <summary>
    /// Only switches to a session that is already open; picking an unconnected profile just updates
    /// the button.
    /// </summary>
    private async void ProfilesCombo_DropDownClosed(object? sender, EventArgs e)
    {
        // wybrano inne połączenie – przełącz na nie (bez dodawania zakładki)
        if (ProfilesCombo.SelectedItem is not ConnectionProfile profile) return;
        var session = FindSession(profile.Name);
        if (session is not null && session != _active)
            await ActivateAsync(session);
        UpdateConnectButton();
    }

    private void UpdateConnectButton()
    {
        // The button toggles: it reads "Rozłącz" when the chosen profile already has a session.
        var connected = ProfilesCombo.SelectedItem is ConnectionProfile p && FindSession(p.Name) is not null;
        ConnectText.Text = connected ? "Rozłącz" : "Połącz";
        ConnectIcon.Text = connected ? "\uE7E8" : "\uE768";
        ConnectButton.ToolTip = connected ? "Rozłącz wybrane połączenie" : "Połącz z wybranym profilem (kolejne połączenia dodają się do drzewa)";
    }

    private async void ProfilesCombo_KeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
    {
        // Marking the key as handled stops the ComboBox from also processing Enter.
        if (e.Key == Key.Enter && ProfilesCombo.SelectedItem is ConnectionProfile profile)
        {
            e.Handled = true;
            await ConnectAsync(profile);   // Enter łączy wybrany profil (jak "Połącz")
        }
    }

    /// <summary>
    /// Toggles the connection for the chosen profile; with no profile chosen, it opens the manager,
    /// but only when profiles are persisted.
    /// </summary>
    private async void ConnectButton_Click(object? sender, RoutedEventArgs e)
    {
        // połączenie wybrane w combo jest już otwarte → przełącz na nie i rozłącz
        if (ProfilesCombo.SelectedItem is ConnectionProfile sel && FindSession(sel.Name) is { } existing)
        {
            // Activation comes first because ConfirmOpenTransaction and DisconnectAsync act on the
            // active session, not on a passed one.
            if (existing != _active) await ActivateAsync(existing);
            // The user can cancel here when a transaction is open, and the session then stays
            // connected.
            if (!ConfirmOpenTransaction()) return;
            await DisconnectAsync();
            return;
        }
        if (ProfilesCombo.SelectedItem is ConnectionProfile profile)
            await ConnectAsync(profile);
        else if (SqlensHost.Options.PersistProfiles)
            ManagerButton_Click(sender, e);
    }

    private async void ManagerButton_Click(object? sender, RoutedEventArgs e)
    {
        var selectName = (ProfilesCombo.SelectedItem as ConnectionProfile)?.Name;
        // The shared password dictionary lets the dialog use and store passwords for this run.
        var dlg = new ConnectionManagerWindow(_sessionPasswords, selectName);
        SqlensHost.SetOwner(dlg, this);
        var connect = dlg.ShowDialog() == true;
        // Reselects the profile picked in the dialog, or the previous one.
        ReloadProfiles(dlg.SelectedProfile?.Name ?? selectName);
        // aktualny profil mógł zmienić znacznik środowiska (produkcja/test/rozwój) – odśwież pasek i tytuł
        if (_profile is not null && ProfilesCombo.ItemsSource is List<ConnectionProfile> loaded
            && loaded.FirstOrDefault(p => p.Name == _profile.Name) is { } reloaded)
        {
            // Copies the new environment onto the live profile object, so the colours change
            // without reconnecting.
            _profile.Env = reloaded.Env;
            UpdateTitle();
        }
        if (connect && dlg.SelectedProfile is not null)
            await ConnectAsync(dlg.SelectedProfile, dlg.SelectedPassword);
    }

    private async Task ConnectAsync(ConnectionProfile profile, string? password = null, bool activate = true)
    {
        // A busy view ignores the request without any message.
        if (_busy) return;
        var existing = FindSession(profile.Name);
        // One connection per profile name: a second request only activates the existing session,
        // or does nothing when activate is false.
        if (existing is not null)
        {
            if (activate) await ActivateAsync(existing);
            return;
        }

        // hasło SQL – zapisane w profilu, z tego samego połączenia w tej sesji, a potem z okna,
        // żeby każda sesja mogła używać innego loginu bez wpisywania hasła na nowo
        if (profile.Auth == 1 && string.IsNullOrEmpty(password))
        {
            // For Auth 1 the password sources are tried in order: the profile, this run's cache,
            // then a prompt. Cancelling the prompt stops the connect before any UI is disabled.
            var stored = profile.GetPassword()
                         ?? (_sessionPasswords.TryGetValue(profile.Name, out var p) ? p : null)
                         ?? PasswordPrompt.Ask(this, profile);
            password = stored ?? null;
            if (password is null) return;
        }

        SetStatus("Łączenie z " + profile.Server + "...");
        ConnectButton.IsEnabled = ProfilesCombo.IsEnabled = false;
        // The returned token is cancelled when the user abandons the attempt, which the catch
        // below tells apart from other cancellations.
        var connectToken = BeginConnectUi(profile);
        try
        {
            var conn = new SqlConnection(profile.BuildConnectionString(password));
            // EndConnectUi runs in finally, so the progress UI is removed even when opening fails
            // or is cancelled.
            try { await SqlConnect.OpenAsync(conn, profile.ConnectTimeout, connectToken); }
            finally { EndConnectUi(); }
            // The handler is attached only after the connection opens.
            conn.InfoMessage += (_, args) => { lock (_messages) foreach (SqlError error in args.Errors) _messages.Add(error.Message); };

            // Safe mode is forced on for production profiles or when it is enabled globally.
            var session = new Session { Profile = profile, Conn = conn, Password = password,
                                        ServerMode = profile.AllDatabases,
                                        SafeMode = profile.IsProduction || _settings.SafeMode };
            _sessions.Add(session);
            ConnectedProfileConverter.Names.Add(profile.Name);
            ProfilesCombo.Items.Refresh();
            // zapamiętany w sesji – kolejne nowe połączenia tym loginem dostają hasło automatycznie
            if (profile.Auth == 1 && password is not null)
                _sessionPasswords[profile.Name] = password;
            // Updates LastUsed, which ReloadProfiles uses as its fallback selection.
            TouchProfile(profile.Name);

            // Databases are loaded before activation, so the tree and database combo have data
            // when shown.
            await LoadDatabasesAsync(session);

            // The first connection always becomes active, even with activate: false. StashActive
            // saves the current view state before _active is cleared.
            if (activate || _active is null)
            {
                StashActive();
                _active = null;
                await ActivateAsync(session);
            }
            else BuildTree();

            SaveSettings(false);   // utrwal połączenie i porządek zakładek
        }
        catch (OperationCanceledException) when (connectToken.IsCancellationRequested)
        {
            SetStatus("Przerwano łączenie z " + profile.Server);   // użytkownik sam porzucił próbę – bez alertu
        }
        catch (Exception ex)
        {
            // bez odpowiedzi (zły adres, brak portu, zapora) – czytelny komunikat zamiast "Nie można połączyć..."
            SetStatus(ex is SqlConnectTimeoutException ? "Brak odpowiedzi serwera " + profile.Server : "Błąd połączenia");
            // SqlConnect.Describe turns the exception into a readable message for the dialog.
            MessageBox.Show(this, SqlConnect.Describe(ex, profile.Server), "Błąd połączenia – " + profile.Name,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Re-enables both controls on every path inside try. The early returns above leave try
            // before anything was disabled.
            ConnectButton.IsEnabled = ProfilesCombo.IsEnabled = true;
        }
    }

    /// <summary>profile z "Połącz na starcie" – łączone po cichu przy starcie, by drzewo startowało wypełnione</summary>
    private async Task AutoConnectAtStartupAsync()
    {
        if (SqlensHost.Embedded) return;   // osadzony widok – połączenia wybiera i otwiera aplikacja-gospodarz
        if (ProfilesCombo.ItemsSource is not List<ConnectionProfile> all) return;
        // AutoConnect profiles connect one after another in list order, without switching the
        // view.
        var targets = all.Where(p => p.AutoConnect).ToList();
        if (targets.Count == 0) return;

        foreach (var profile in targets)
            await ConnectAsync(profile, activate: false);

        // widoczne zostaje połączenie z ustawień albo pierwsze nawiązane
        var visible = FindSession(_settings.Profile) ?? _sessions.FirstOrDefault();
        if (visible is not null && visible != _active)
            await ActivateAsync(visible);
        else if (_active is not null && CurrentTab is { } cur)
            await SyncTabSessionAsync(cur);   // układ drzewa/statusbaru po dołączeniu nowych połączeń
    }

    /// <summary>odnotowuje ostatnie użycie profilu zapisanego w magazynie połączeń (profil ad-hoc nigdy)</summary>
    private void TouchProfile(string name)
    {
        // Ad-hoc profiles and non-persisted setups are never written to the store.
        if (!SqlensHost.Options.PersistProfiles || IsAdHocProfile(name)) return;
        try
        {
            // Reloads the store fresh instead of using the combo list, so only LastUsed of the
            // matching profile changes on disk.
            var all = ConnectionStore.Load();
            var target = all.FirstOrDefault(p => p.Name == name);
            if (target is null) return;   // profil spoza magazynu – nie dopisujemy
            target.LastUsed = DateTime.Now;
            ConnectionStore.Save(all);
        }
        catch { }
    }

    /// <summary>
    /// Execute stays disabled while a query runs, even when connected.
    /// </summary>
    private void SetConnectedUi(bool connected)
    {
        UpdateConnectButton();
        DatabaseCombo.IsEnabled = connected;
        ExecuteButton.IsEnabled = connected && !_busy;
        UpdateXRayButton();
        UpdateTitle();
    }

    private string _title = AppInfo.NameWithVersion;

    private void UpdateTitle()
    {
        // środowisko połączenia (produkcja/test/rozwój) – pierwszy element tytułu
        var env = CurrentEnv;
        // The environment tag, such as a short production marker, is put in front of the title.
        var tag = env != ConnectionEnv.None ? $"[{EnvInfo.Short(env)}] " : "";
        // The count appears only with two or more sessions, for example "(3 połączenia)".
        var scope = _sessions.Count > 1 ? $"   ({_sessions.Count} połączenia)" : "";
        // The embedded view builds its own title through EmbeddedTitle.
        if (!SqlensHost.Embedded)
            Title = _conn is null
                ? AppInfo.NameWithVersion
                : $"{tag}{AppInfo.NameWithVersion} – {_profile?.Name} [{_conn.DataSource}] / {DatabaseCombo.SelectedItem}{scope}";
        else
            Title = EmbeddedTitle();
        // Title updates also redraw the environment colours and the target badge, so any session
        // switch that calls UpdateTitle refreshes them.
        ApplyEnvironment();
        UpdateTargetBadge();
        UpdateGitHubButton();
    }

    /// <summary>środowisko bieżącego połączenia (None = brak połączenia)</summary>
    private ConnectionEnv CurrentEnv => _conn is null ? ConnectionEnv.None : _profile?.Env ?? ConnectionEnv.None;

    /// <summary>bieżące połączenie adresuje serwer produkcyjny (znacznik w Menedżerze połączeń)</summary>
    private bool IsProduction => CurrentEnv == ConnectionEnv.Production;

    /// <summary>kolor środowiska w pasku, odznace i obwódce edytora; brak znacznika ukrywa odznakę
    /// i usuwa kolorystykę środowiska</summary>
    private void ApplyEnvironment()
    {
        var env = CurrentEnv;
        var brush = EnvInfo.Brush(env);
        // A null brush, meaning no environment tag, hides both the strip and the badge.
        EnvStrip.Visibility = EnvBadge.Visibility = brush is null ? Visibility.Collapsed : Visibility.Visible;
        EnvStrip.Background = brush;
        EnvBadge.Background = brush;
        EnvBadgeText.Text = EnvInfo.Short(env);
        EnvBadge.ToolTip = "Środowisko: " + EnvInfo.Label(env) + " (ustawienie w Menedżerze połączeń)";
        // Only production gets the 2-pixel coloured editor border and a coloured Execute button.
        if (env == ConnectionEnv.Production)
        {
            EditorCard.BorderBrush = brush;
            EditorCard.BorderThickness = new Thickness(2);
            ExecuteButton.Background = brush;   // przycisk Wykonaj przyjmuje kolor środowiska produkcyjnego
        }
        else
        {
            // A resource reference makes the border follow theme switches; ClearValue gives the
            // button back its style background.
            EditorCard.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
            EditorCard.BorderThickness = new Thickness(1);
            ExecuteButton.ClearValue(Control.BackgroundProperty);
        }
    }

    /// <summary>odznaka bieżącego połączenia w toolbarze edytora: dokąd trafi wykonanie skryptu</summary>
    private void UpdateTargetBadge()
    {
        // With no connection, the badge shows a placeholder and uses theme resources, so theme
        // changes restyle it.
        if (_conn is null)
        {
            TargetServerText.Text = "";
            TargetSeparator.Visibility = Visibility.Collapsed;
            TargetDbText.Text = "brak połączenia";
            TargetDbText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            TargetBadge.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
            TargetBadge.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
            TargetBadge.ToolTip = "Połącz się z serwerem, aby wykonywać zapytania";
            return;
        }
        // Falls back to the connection's current database when the combo holds no string.
        var db = DatabaseCombo.SelectedItem as string ?? _conn.Database;
        TargetServerText.Text = _profile?.Name ?? _conn.DataSource;
        TargetSeparator.Visibility = Visibility.Visible;
        TargetDbText.Text = db;
        TargetDbText.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
        var env = CurrentEnv;
        if (env != ConnectionEnv.None)
        {
            TargetBadge.BorderBrush = EnvInfo.Brush(env);
            TargetBadge.Background = EnvInfo.SoftBrush(env);
            // The environment tag is put in front of the profile name.
            TargetServerText.Text = EnvInfo.Tag(env) + " · " + TargetServerText.Text;
        }
        else
        {
            TargetBadge.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            TargetBadge.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
        }
        // The tooltip names the real data source and database the script will run on.
        TargetBadge.ToolTip = "Skrypt wykona się na serwerze " + _conn.DataSource + " w bazie " + db +
                              (env != ConnectionEnv.None ? " (środowisko: " + EnvInfo.Label(env) + ")" : "") +
                              "." + Environment.NewLine + "Kliknij, aby zmienić bazę.";
    }

    /// <summary>
    /// Without a connection, the badge acts as quick connect; with one, it opens the database list.
    /// </summary>
    private void TargetBadge_Click(object? sender, MouseButtonEventArgs e)
    {
        // bez połączenia pasek konsoli staje się szybkim połączeniem (combo profili → Połącz)
        if (_conn is null)
        {
            if (ProfilesCombo.SelectedItem is ConnectionProfile p)
                _ = ConnectAsync(p);
            else if (SqlensHost.Options.PersistProfiles)
                ManagerButton_Click(sender, e);
            return;
        }
        // Does nothing while the database combo is disabled.
        if (!DatabaseCombo.IsEnabled) return;
        DatabaseCombo.Focus();
        DatabaseCombo.IsDropDownOpen = true;   // klik w docelową bazę otwiera jej listę
    }
}
