/*
 * Adds editor features and host integration to the embeddable SQL view. It sets the GitHub button
 * state and opens helper windows (object history, procedure run, data search, data compare,
 * relation diagram), which send their SQL back through OpenTab and Activate. It also attaches
 * syntax checking, formats SQL, rebuilds the editor context menu and exports a read-only,
 * single-batch query to a file. Host-requested connections become ad-hoc profiles in
 * _adHocProfiles, with optional session passwords, and then go through ReloadProfiles and
 * ConnectAsync. Finished work is written to history and reported to the host through
 * RaiseQueryExecuted.
 */
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace SqlManager;

/// <summary>
/// Cała zawartość okna SQL (pasek profilu, gałąź obiektów, edytor, wyniki) w kontrolce osadzalnej.
/// </summary>
public partial class SqlensView : UserControl, IResultHost
{
    /// <summary>
    /// The setter raises TitleChanged only when the text actually differs, so setting the same
    /// title again sends no notification to the host.
    /// </summary>
    public string? Title
    {
        get => _title;
        private set
        {
            if (_title == value) return;
            _title = value;
            TitleChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public event EventHandler? TitleChanged;
    public event EventHandler? CloseRequested;
    /// <summary>
    /// Raised through RaiseQueryExecuted, which catches exceptions thrown by subscribers.
    /// </summary>
    public event EventHandler<SqlensQueryExecutedEventArgs>? QueryExecuted;
    private event EventHandler? ContentRendered;

    /// <summary>
    /// The icon colour is chosen in priority order: SuccessBrush when the current server and
    /// database have a linked repository, AccentBrush when there is an account but no link,
    /// otherwise TextBrush. The tooltip picks one of four texts: no account, linked, database
    /// without a repository, or no database scope at all.
    /// </summary>
    private void UpdateGitHubButton()
    {
        var scope = GitHubScope();
        var link = scope is { } s ? GitHubSync.Link(s.Server, s.Database) : null;
        GitHubIcon.SetResourceReference(System.Windows.Shapes.Path.FillProperty,
            link != null ? "SuccessBrush" : GitHubSync.HasAccount ? "AccentBrush" : "TextBrush");
        GitHubState.Visibility = link != null ? Visibility.Visible : Visibility.Collapsed;
        GitHubButton.ToolTip = !GitHubSync.HasAccount
            ? "GitHub: brak połączonego konta – kliknij, aby połączyć (token)"
            : link != null
                ? $"GitHub: {GitHubSync.Login} • baza {scope!.Value.Database} → {link.FullName}"
                : scope is { } s2 ? $"GitHub: {GitHubSync.Login} • baza {s2.Database} bez repozytorium" : $"GitHub: {GitHubSync.Login}";
    }

    /// <summary>Okno historii wersji obiektu; bez obiektu – historia ogólna.</summary>
    private void OpenObjectHistory(DbObject? o = null)
    {
        // The object filters (server key, database, schema, name) are set only when an object is
        // given; the general history gets nulls there but still receives the current VersionServer
        // and selected database as its last two arguments.
        var versionServer = o != null ? VersionServer : null;
        // An object whose Database is an empty string falls back to the database of the loaded
        // metadata.
        var database = o == null ? null : o.Database.Length > 0 ? o.Database : _meta?.Database;
        var schema = o?.Schema;
        var name = o?.Name;
        new ObjectHistoryWindow(this, versionServer, database, schema, name,
                (title, sql) => { OpenTab(title, sql); Activate(); },
                VersionServer, DatabaseCombo.SelectedItem as string ?? _conn?.Database)
            .Show();
    }

    /// <summary>„Uruchom procedurę" na gałęzi obiektów: okno z typowanymi parametrami, wynik
    /// pod edytorem (jak przy wykonywaniu zapytania).</summary>
    private void OpenProcedureRun(DbObject o)
    {
        // Fallback order: the object's own database, then the metadata database, then the combo
        // selection (?? binds tighter than ?:).
        var database = o.Database.Length > 0 ? o.Database : _meta?.Database ?? DatabaseCombo.SelectedItem as string;
        var connectionString = ConnectionStringFor(database);
        // No window opens when neither a database nor a connection string could be resolved.
        if (connectionString == null || database == null) return;
        new ProcedureRunWindow(this, connectionString, database, o.Schema, o.Name,
            (title, sql, execute) => { OpenTab(title, sql, execute: execute); Activate(); }).Show();
    }

    /// <summary>Podpięcie sprawdzania składni pod edytor – serwer tylko parsuje zapytanie
    /// (<see cref="SqlSyntaxChecker"/>); bez połączenia wywołanie pomijane.</summary>
    private IDisposable? AttachSyntaxCheck(TextEditor editor)
    {
        // A delegate is passed instead of a ready string, so the checker reads the connection and
        // selected database when it runs; a null result means no connection.
        try
        {
            return SqlSyntaxChecker.Attach(editor, () => _conn == null || _profile == null
                ? null
                : ConnectionStringFor(DatabaseCombo.SelectedItem as string ?? _conn.Database));
        }
        catch
        {
            return null; // awaria kontrolki składni nie ma prawa blokować pisania zapytania
        }
    }

    /// <summary>Wynik sprawdzania składni – komunikat tylko przy wykrytych błędach albo czyszczenie statusu po
    /// ich usunięciu. Wynik tylko aktywnej karty – sprawdzanie innej karty nie nadpisuje jej paska stanu.</summary>
    private void OnSyntaxResults(TextEditor editor, int errors, string? first)
    {
        // Reference comparison: results for any editor other than the active tab's are ignored.
        if (CurrentTab?.Editor != editor) return;
        if (errors > 0)
        {
            SetStatus("Błędy składni: " + errors + (first != null ? " – " + first : ""));
            // The flag makes "Składnia poprawna" appear once, after errors disappear, instead of
            // on every clean check.
            _syntaxStatusShown = true;
        }
        else if (_syntaxStatusShown)
        {
            SetStatus("Składnia poprawna");
            _syntaxStatusShown = false;
        }
    }

    // --------- Eksport do pliku (CSV / Excel) ----------

    /// <summary>„Eksport do pliku…" – w edytorze z zaznaczeniem eksportuje zaznaczony fragment, bez zaznaczenia
    /// – całe okno SQL; wykonuje jedno odczytujące zapytanie i zapisuje wynik do pliku wybranego w oknie eksportu.</summary>
    private async Task ExportToFileAsync()
    {
        // Export needs a connection, an idle view and an active tab.
        if (_conn == null || _busy || CurrentTab is not { } tab) return;
        var (sql, _, offset) = ScriptToRun(tab);
        if (string.IsNullOrWhiteSpace(sql)) return;
        var analysis = SqlSafety.Analyze(sql, offset);
        // The export runs only scripts that the safety analysis marks as neither modifying data
        // nor containing DDL.
        if (analysis.ModifiesData || analysis.HasDdl)
        {
            MessageBox.Show(this, "Eksport do pliku służy do zapytań odczytujących dane (SELECT). Skrypt zmienia dane lub strukturę – wykonaj go zwykłym „Wykonaj”.",
                "Eksport do pliku", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Any GO separator means several batches, and the exporter sends exactly one command.
        if (GoSplitter.Matches(sql).Count > 0)
        {
            MessageBox.Show(this, "Eksport do pliku obsługuje jedną paczkę (bez GO). Zaznacz zapytanie do eksportu.",
                "Eksport do pliku", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The suggested file name is the tab title plus a yyyy-MM-dd_HHmm timestamp.
        var dialog = new ExportFileDialog(this, $"{tab.Title}_{DateTime.Now:yyyy-MM-dd_HHmm}");
        if (dialog.ShowDialog() != true) return;
        var options = dialog.Options;
        // Timeout in seconds from the toolbar box: "abc" or "-5" gives 300, while "0" is accepted
        // as 0.
        var timeout = int.TryParse(TimeoutBox.Text, out var t) && t >= 0 ? t : 300;
        // The token source is stored in the field so a cancel action outside this method can stop
        // the export.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // A local copy lets the background task keep using the same connection even if _conn is
        // replaced meanwhile.
        var conn = _conn;
        var sw = Stopwatch.StartNew();
        SetBusy(true);
        BeginBusyUi("Eksport do pliku…");
        // Progress<T> captures the UI synchronization context at construction, so row-count
        // callbacks from the background export update the status bar on the UI thread.
        var progress = new Progress<long>(done =>
            SetStatus($"Eksport: {done:N0} wierszy – {sw.Elapsed.ToString(@"mm\:ss")} (Przerwij = zakończ eksport)"));
        ExportResult? result = null;
        string? error = null;
        try
        {
            if (conn.State != ConnectionState.Open) await conn.OpenAsync();
            // The export runs on a pool thread so the UI stays responsive while rows are written.
            result = await Task.Run(() => ResultExporter.Export(conn, sql, options, timeout, progress, token));
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            error = ex.Message;
        }
        catch (Exception)
        {
            error = null; // przerwane świadomie – ciszej
        }
        finally
        {
            SetBusy(false);
            EndBusyUi();
        }
        // Elapsed time is shown even when the export failed or was stopped.
        TimeText.Text = sw.Elapsed.ToString(@"hh\:mm\:ss\.fff");
        if (error != null)
        {
            SetStatus("Eksport nie powiódł się");
            MessageBox.Show(this, error, "Eksport do pliku", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // A null result or a cancelled token counts as an interrupted export; output already
        // written is left on disk.
        if (result == null || token.IsCancellationRequested)
        {
            SetStatus("Eksport przerwany – plik może zawierać część wierszy");
            return;
        }
        var files = string.Join(Environment.NewLine, result.Files);
        SetStatus($"Wyeksportowano {result.Rows:N0} wierszy w {sw.Elapsed:mm\\:ss}");
        var eksportEntry = new HistoryEntry
        {
            Time = DateTime.Now - sw.Elapsed, Profile = _profile?.Name, Server = conn.DataSource, Database = conn.Database,
            Sql = "-- Eksport do pliku: " + files + Environment.NewLine + sql.Trim(),
            DurationMs = (long)sw.Elapsed.TotalMilliseconds, Rows = result.Rows, Results = result.ResultSets, Kind = "Eksport do pliku"
        };
        AppendHistory(eksportEntry);
        // Reported to the host as a successful run; modifiesData stays false because scripts that
        // change data were rejected above.
        RaiseQueryExecuted(eksportEntry, null);
        if (MessageBox.Show(this, $"Zapisano {result.Rows:N0} wierszy ({result.ResultSets} wynik(ów)) w {sw.Elapsed:mm\\:ss}:{Environment.NewLine}{files}" +
                (result.TruncatedToExcelLimit ? Environment.NewLine + Environment.NewLine + "Wynik przekroczył limit wierszy arkusza Excela – dalsze wiersze są w kolejnych arkuszach." : "") +
                Environment.NewLine + Environment.NewLine + "Otworzyć plik?", "Eksport do pliku", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes
            && result.Files.Count > 0)
        {
            // The shell opens the file with its associated application; failures to launch are
            // ignored.
            try { Process.Start(new ProcessStartInfo(result.Files[0]) { UseShellExecute = true }); } catch { }
        }
    }

    // --------- Formatowanie SQL ----------
    private void FormatSql(QueryTab tab)
    {
        var editor = tab.Editor;
        var hadSelection = editor.SelectionLength > 0;
        var source = hadSelection ? editor.SelectedText : editor.Text;
        // Only the selection is formatted when there is one; blank text is left alone.
        if (string.IsNullOrWhiteSpace(source)) return;
        string formatted;
        try { formatted = SqlFormatter.Format(source); }
        catch (Exception ex) { SetStatus("Nie udało się sformatować: " + ex.Message); return; }
        // Identical output means no document edit, so the undo history gets no empty step.
        if (formatted == source)
        {
            SetStatus("Formatowanie: bez zmian");
            return;
        }
        // The caret is saved first because replacing the whole document moves it; it is clamped
        // afterwards, so caret 120 in text that shrinks to 90 characters ends at 90.
        var caret = editor.CaretOffset;
        if (hadSelection)
        {
            var start = editor.SelectionStart;
            editor.Document.Replace(start, editor.SelectionLength, formatted);
            // The new range is reselected with its new length, so the selection covers all of the
            // formatted text.
            editor.Select(start, formatted.Length);
        }
        else
        {
            editor.Document.Replace(0, editor.Document.TextLength, formatted);
            editor.CaretOffset = Math.Min(caret, editor.Document.TextLength);
        }
        SetStatus(hadSelection ? "Sformatowano zaznaczenie (Ctrl+Z – cofnij)" : "Sformatowano zapytanie (Ctrl+Z – cofnij)");
    }

    /// <summary>Składa menu kontekstowe edytora zapytania (grupy przedzielone separatorami).</summary>
    private void BuildEditorMenu(QueryTab tab)
    {
        var ed = tab.Editor;
        // The menu is cleared and rebuilt each time, so its labels and enabled states match the
        // current selection and connection; editors without a context menu are skipped.
        if (ed.ContextMenu is not { } m) return;
        m.Items.Clear();
        var hasSelection = ed.SelectionLength > 0;
        // Execute, plan and export share the execute button's enabled state, so the menu never
        // allows what the toolbar blocks.
        AddMenuItem(hasSelection ? "Wykonaj zaznaczenie" : "Wykonaj", "F5", () => ExecuteButton_Click(this, new RoutedEventArgs()), ExecuteButton.IsEnabled);
        AddMenuItem("Plan wykonania", "Ctrl+L", () => ExecutePlanButton_Click(this, new RoutedEventArgs()), ExecuteButton.IsEnabled);
        m.Items.Add(new Separator());
        AddMenuItem(hasSelection ? "Eksport zaznaczonego zapytania do pliku…" : "Eksport wyniku do pliku (CSV / Excel)…",
            "Ctrl+Shift+E", () => ExportButton_Click(this, new RoutedEventArgs()), ExecuteButton.IsEnabled);
        m.Items.Add(new Separator());
        AddMenuItem(hasSelection ? "Formatuj zaznaczenie" : "Formatuj SQL", "Ctrl+K",
            () => FormatSql(tab));
        var syntax = new MenuItem
        {
            Header = "Sprawdzaj składnię na bieżąco",
            IsCheckable = true,
            IsChecked = SqlSyntaxChecker.Enabled,
            ToolTip = "Błędy składni podkreślane na czerwono przed wykonaniem (serwer tylko parsuje zapytanie – nic nie jest wykonywane)"
        };
        // The toggle writes SqlSyntaxChecker.Enabled on the type itself, not a per-editor setting,
        // and logs the change.
        syntax.Click += (_, _) =>
        {
            SqlSyntaxChecker.Enabled = syntax.IsChecked;
            SqlensLog.Event(nameof(SqlensView) + ":" + SqlensLog.Who(this), "Sprawdzanie składni " + (SqlSyntaxChecker.Enabled ? "włączone" : "wyłączone"));
        };
        m.Items.Add(syntax);
        AddMenuItem("Wstawki (skróty + Tab)…", null, () => OpenSnippets());
        // hasSelection and the text are read when the menu is built and when the item is clicked,
        // respectively; the choice between selection and whole text follows the state at build
        // time.
        AddMenuItem("Zapisz w bibliotece…", null, () => OpenLibrary(hasSelection ? ed.SelectedText : ed.Text));
        m.Items.Add(new Separator());
        AddMenuItem("Wytnij", "Ctrl+X", () => ed.Cut(), hasSelection);
        AddMenuItem("Kopiuj", "Ctrl+C", () => ed.Copy(), hasSelection);
        AddMenuItem("Wklej", "Ctrl+V", () => ed.Paste(), Clipboard.ContainsText());
        AddMenuItem("Zaznacz wszystko", "Ctrl+A", () => ed.SelectAll());
        m.Items.Add(new Separator());
        AddMenuItem("Szukaj w kodzie obiektów…", "Ctrl+Shift+F", () => { OpenObjectSearch(); }, _conn != null);
        AddMenuItem("Szukaj wartości w danych…", null, () => OpenDataSearch(null), _conn != null);

        // Local helper that appends to the captured menu m; items are enabled by default.
        void AddMenuItem(string header, string? gesture, Action action, bool enabled = true)
        {
            var item = new MenuItem { Header = header, InputGestureText = gesture, IsEnabled = enabled };
            item.Click += (_, _) => action();
            m.Items.Add(item);
        }
    }

    /// <summary>Szukaj wartości w danych: okno przeszukania baz bieżącego profilu; znaleziony wynik
    /// otwiera kartę zapytania.</summary>
    private void OpenDataSearch(string? text)
    {
        // The search window needs both a live connection and a profile.
        if (_conn == null || _profile == null) return;
        // Databases come from the combo's item source; anything other than a string sequence
        // yields an empty list.
        var databases = (DatabaseCombo.ItemsSource as IEnumerable<string>)?.ToList() ?? new List<string>();
        new DataSearchWindow(this, _profile.Name, databases, DatabaseCombo.SelectedItem as string,
                db => ConnectionStringFor(db),
                (title, sql, execute) => { OpenTab(title, sql, execute: execute); Activate(); },
                text)
            .Show();
    }

    /// <summary>Porównanie danych dwóch serwerów lub baz; raport otwierany w karcie zapytania.</summary>
    private void OpenDataCompare(string? table = null)
    {
        // The profile list includes ad-hoc profiles, so a host-opened connection can take part in
        // the comparison.
        var profiles = LoadProfiles();
        var current = _conn != null ? DatabaseCombo.SelectedItem as string : null;
        // Case-insensitive name match; null when the current profile is not in the list.
        var currentProfile = profiles.FirstOrDefault(p => string.Equals(p.Name, _profile?.Name, StringComparison.OrdinalIgnoreCase));
        new DataCompareWindow(this, profiles, PasswordFor,
                (title, sql) => { OpenTab(title, sql, execute: false); Activate(); },
                currentProfile, current, table)
            .Show();
    }

    /// <summary>Diagram relacji tabeli z dokumentacji; wybór tabeli pokazuje ją w dokumentacji,
    /// zapytanie otwierane jest w karcie zapytania.</summary>
    private void OpenRelationDiagram(string? table)
    {
        // Without the documentation the view shows a status message instead of a window.
        if (!XlDocumentation.IsAvailable)
        {
            SetStatus("Diagram relacji wymaga dokumentacji " + XlDocumentation.ProductName);
            return;
        }
        // With no table given, the diagram starts at the fixed table name "TraNag".
        new XlRelationDiagramWindow(this, string.IsNullOrEmpty(table) ? "TraNag" : table!,
                t => { DocTab().ShowTable(t); Activate(); },
                (title, sql) => { OpenTab(title, sql, execute: false); Activate(); })
            .Show();
    }

    /// <summary>Tabela (lub widok) zaznaczona na gałęzi obiektów – null dla węzłów niebędących tabelami.</summary>
    private DbObject? SelectedTable
    {
        get
        {
            // Returns the object only when its Kind is Table; every other node gives null.
            if (SelectedTreeTag is not DbObject o || o.Kind != DbObjectKind.Table) return null;
            return o;
        }
    }

    /// <summary>
    /// Null while the control is not hosted in a window.
    /// </summary>
    private Window? OwnerWindow => Window.GetWindow(this);

    private void Activate()
    {
        // Activation is delegated to the host, which decides what bringing this view forward
        // means.
        SqlensHost.Activate(this);
    }

    /// <summary>Połączenie zlecone przez hosta: profil ad-hoc (niezapisywany), hasło tylko na czas sesji.</summary>
    public async Task<bool> OpenConnectionAsync(SqlensConnection connection)
    {
        // Validation order: null argument, closed control, then a missing name or server.
        ArgumentNullException.ThrowIfNull(connection);
        if (_closed) throw new InvalidOperationException("Kontrolka SQLens została zamknięta.");
        // A blank Name falls back to Server, so the server address becomes the profile name.
        var name = string.IsNullOrWhiteSpace(connection.Name) ? connection.Server : connection.Name.Trim();
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(connection.Server))
            throw new ArgumentException("Brak nazwy serwera.", nameof(connection));
        // In embedded mode a view holds one ad-hoc connection: a profile with a different name
        // throws, while the same name may reconnect.
        if (SqlensHost.Embedded && _adHocProfiles.Any(p => !string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Ta karta SQLens ma już połączenie – otwórz kolejne połączenie w nowej karcie.");
        // Auth 0 is Windows authentication and 1 is a SQL login; the password is never saved with
        // the profile, and a non-positive timeout becomes 15.
        var profile = new ConnectionProfile
        {
            Name = name,
            Server = connection.Server.Trim(),
            Database = string.IsNullOrWhiteSpace(connection.Database) ? null : connection.Database.Trim(),
            Auth = connection.WindowsAuth ? 0 : 1,
            Login = connection.WindowsAuth ? "" : connection.User?.Trim() ?? "",
            SavePassword = false,
            TrustCert = connection.TrustServerCertificate,
            ConnectTimeout = connection.ConnectTimeout > 0 ? connection.ConnectTimeout : 15,
            Env = connection.IsProduction ? ConnectionEnv.Production : ConnectionEnv.None,
            VersionServer = string.IsNullOrWhiteSpace(connection.ServerKey) ? null : connection.ServerKey.Trim()
        };
        // Replacing any same-named profile, ignoring case, keeps a single entry per name.
        _adHocProfiles.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        _adHocProfiles.Add(profile);
        var password = connection.WindowsAuth ? null : connection.Password;
        // The password is stored in memory only for SQL logins with a non-empty password.
        if (!string.IsNullOrEmpty(password))
            _sessionPasswords[name] = password;
        // The profile list is reloaded before connecting, so the new profile is available when
        // ConnectAsync runs.
        ReloadProfiles(name);
        await ConnectAsync(profile, password, true);
        UpdateConnectButton();
        // Success is judged by whether a session now exists under this name, not by a return value
        // from ConnectAsync.
        var connected = FindSession(name) != null;
        if (connected && SqlensHost.Embedded)
            EnsureQueryTab();
        UpdateTitle();
        return connected;
    }

    /// <summary>
    /// An async void entry point for hosts: exceptions are caught here and shown in a message box,
    /// because nothing else awaits this call; the bool result is discarded.
    /// </summary>
    public async void OpenConnection(SqlensConnection connection)
    {
        try
        {
            await OpenConnectionAsync(connection);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Połączenie", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Zapisane profile (gdy host na to pozwala) uzupełnione o profile ad-hoc.</summary>
    private List<ConnectionProfile> LoadProfiles()
    {
        // Stored profiles are loaded only when the host allows it; ad-hoc profiles then replace
        // same-named stored ones (ignoring case) and go to the end of the list.
        var profiles = SqlensHost.Options.PersistProfiles ? ConnectionStore.Load() : new List<ConnectionProfile>();
        foreach (var p in _adHocProfiles)
        {
            profiles.RemoveAll(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase));
            profiles.Add(p);
        }
        return profiles;
    }

    private void EnsureQueryTab()
    {
        // With no tabs, one empty tab is opened; otherwise the first tab is selected only when
        // nothing is selected yet.
        var first = AllTabs.FirstOrDefault();
        if (first == null)
        {
            OpenTab(null, "");
            return;
        }
        if (CurrentTab == null)
            EditorTabs.SelectedItem = first.Tab;
        BindCurrentTab();
        // Focus is deferred to Input priority so it runs after the pending tab selection and
        // binding have been processed.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => CurrentTab?.Editor.Focus());
    }

    /// <summary>Tytuł dla hosta: profil połączenia (z oznaczeniem PROD) i bieżąca baza.</summary>
    private string? EmbeddedTitle()
    {
        // Owner is the active profile or, before connecting, the most recent ad-hoc profile; for
        // example a production profile "Srv1" on database "Sales" gives "PROD · Srv1 / Sales".
        var owner = _profile?.Name ?? (_adHocProfiles.Count > 0 ? _adHocProfiles[^1].Name : null);
        if (string.IsNullOrEmpty(owner)) return "SQLens";
        var prod = ((_profile ?? _adHocProfiles.LastOrDefault())?.IsProduction ?? false) ? "PROD · " : "";
        // The database part appears only while connected.
        var db = _conn == null ? null : DatabaseCombo.SelectedItem as string ?? _conn.Database;
        return prod + owner + (string.IsNullOrEmpty(db) ? "" : " / " + db);
    }

    /// <summary>Klucz serwera historii wersji: z profilu, a bez niego – adres serwera połączenia.</summary>
    private string? VersionServer => _conn is null ? null : VersionServerOf(_profile, _conn!.DataSource);

    /// <summary>
    /// A non-empty VersionServer on the profile wins; otherwise the connection's data source is the
    /// key.
    /// </summary>
    private static string VersionServerOf(ConnectionProfile? profile, string dataSource)
        => profile?.VersionServer is { Length: > 0 } k ? k : dataSource;

    /// <summary>Czy profil został dodany ad-hoc przez hosta.</summary>
    private bool IsAdHocProfile(string? name) => _adHocProfiles.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Zakres historii wykonań: bez trwałej historii – ta kontrolka, w przeciwnym razie wspólny.</summary>
    private object? HistoryScope => SqlensHost.Options.PersistHistory ? null : this;

    private void AppendHistory(HistoryEntry entry)
    {
        // Entries are tagged with this view as their scope before being appended.
        entry.Scope = this;
        QueryHistory.Append(entry);
    }

    private void AppendAudit(HistoryEntry entry)
    {
        // Same scope tagging for audit entries.
        entry.Scope = this;
        AuditLog.Append(entry);
    }

    /// <summary>Zgłoszenie wykonania zapytania do hosta.</summary>
    private void RaiseQueryExecuted(HistoryEntry entry, Exception? error, bool modifiesData = false)
    {
        // The handler is copied to a local first; with no subscribers nothing is built.
        var handler = QueryExecuted;
        if (handler is null) return;
        // Row counts above int.MaxValue are clamped, and an entry flagged as an error with no
        // exception gets a generic InvalidOperationException so the host still sees a failure.
        var args = new SqlensQueryExecutedEventArgs(entry.Sql, entry.Database ?? "",
            TimeSpan.FromMilliseconds(entry.DurationMs), entry.Rows > int.MaxValue ? int.MaxValue : (int)entry.Rows,
            error ?? (entry.Error ? new InvalidOperationException("Wykonanie zakończone błędem – szczegóły w komunikatach.") : null))
        {
            ConnectionName = entry.Profile, Server = entry.Server, Kind = entry.Kind,
            Cancelled = entry.Cancelled, IsProduction = IsProduction, ModifiesData = modifiesData
        };
        // Exceptions from host handlers are swallowed so they cannot break execution.
        try { handler(this, args); } catch { /* awaria hosta nie ma prawa psuć wykonania */ }
    }

    /// <summary>Ukrywa elementy niedostępne w konfiguracji hosta; w trybie osadzonym upraszcza pasek tytułu.</summary>
    private void ApplyHostOptions()
    {
        if (!SqlensHost.GitHubAllowed)
            GitHubButton.Visibility = Visibility.Collapsed;
        if (!SqlensHost.Options.PersistProfiles)
            ManagerButton.Visibility = Visibility.Collapsed;
        // Everything below applies only in embedded mode.
        if (!SqlensHost.Embedded) return;
        WorkspaceButton.Visibility = Visibility.Collapsed;
        CoffeeButton.Visibility = Visibility.Collapsed;
        SettingsButton.Visibility = Visibility.Collapsed;
        AboutButton.Visibility = Visibility.Collapsed;
        UpdateBanner.Visibility = Visibility.Collapsed;
        CompactEditorToolbar();
        // In embedded mode the results row takes two star shares, and the value is kept in
        // _resultsHeight as well.
        _resultsHeight = new GridLength(2, GridUnitType.Star);
        WorkGrid.RowDefinitions[2].Height = _resultsHeight;
        // Hides the title-bar children in columns 0 to 3 and lets column 1 shrink to its content.
        if (ProfilesCombo.Parent is Grid titleBar)
        {
            foreach (UIElement child in titleBar.Children)
                if (Grid.GetColumn(child) <= 3) child.Visibility = Visibility.Collapsed;
            if (titleBar.ColumnDefinitions.Count > 1)
            {
                titleBar.ColumnDefinitions[1].MinWidth = 0;
                titleBar.ColumnDefinitions[1].Width = GridLength.Auto;
            }
        }
    }
}
