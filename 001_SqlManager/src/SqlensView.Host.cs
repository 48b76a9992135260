using System.Data;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ICSharpCode.AvalonEdit;

namespace SqlManager;

// Kontrolka w oknie hosta: stałe klasy, komunikaty względem okna hosta, wywołania z siatki wyników,
// cykl życia (załadowanie, wyrenderowanie, koniec sesji Windows, odłączenie).
public partial class SqlensView
{
    static SqlensView()
    {
        NoDbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        ToolGroupGlyphs = new Dictionary<string, string>
        {
            ["Zapytania"] = "\uE8F1", ["Szukanie i porównanie"] = "\uE721", ["Serwer i diagnostyka"] = "\uE9D9",
            ["Wydajność"] = "\uEC4A", ["Ochrona danych i wersje"] = "\uE72E", ["ERP XL"] = "\uE8A5",
            ["Dokumentacja tabel"] = "\uE82D", ["Program"] = "\uE713",
        };
        // One to three dot-separated name parts after FROM, each bracketed or bare (bare parts may
        // hold #, @ and $). "FROM [dbo] . [Orders]" captures "[dbo] . [Orders]".
        SourceTableRegex = new Regex(@"\bFROM\s+((?:\[[^\]]+\]|[\w#@$]+)(?:\s*\.\s*(?:\[[^\]]+\]|[\w#@$]+)){0,2})",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // A batch separator is GO alone on its line, optionally followed by a -- comment. The \r?
        // is needed because in Multiline mode $ matches only before \n, so CRLF text would never
        // match without it.
        GoSplitter = new Regex(@"^[ \t]*GO[ \t]*(?:--[^\r\n]*)?\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);
        // Matches CREATE, ALTER or DROP (including CREATE OR ALTER) of the listed object kinds,
        // plus any sp_rename call. Word boundaries keep longer identifiers from matching.
        DdlRegex = new Regex(@"\b(?:CREATE|ALTER|DROP)\s+(?:OR\s+ALTER\s+)?(?:TABLE|VIEW|PROC|PROCEDURE|FUNCTION|TRIGGER|SCHEMA|SYNONYM|TYPE)\b|\bsp_rename\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        Categories =
        [
            new("Tabele", [DbObjectKind.Table], DbObjectKind.Table),
            new("Widoki", [DbObjectKind.View], DbObjectKind.View),
            new("Programowalność", [DbObjectKind.Procedure, DbObjectKind.ScalarFunction, DbObjectKind.TableFunction, DbObjectKind.Trigger], null,
            [
                new("Procedury", [DbObjectKind.Procedure], DbObjectKind.Procedure),
                new("Funkcje", [DbObjectKind.ScalarFunction, DbObjectKind.TableFunction], DbObjectKind.ScalarFunction),
                new("Wyzwalacze", [DbObjectKind.Trigger], DbObjectKind.Trigger),
            ]),
        ];
        // Each family lists a fallback font, used when the first one is not installed.
        IconFont = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        CodeFont = new FontFamily("Cascadia Mono, Consolas");
        SuffixFont = new FontFamily("Segoe UI Variable Text, Segoe UI");
        ThemedCache = new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);
        // Glyph, light-theme colour, dark-theme colour for every kind of object in the tree and palette.
        KindIcons = new Dictionary<DbObjectKind, (string, string, string)>
        {
            [DbObjectKind.Table] = ("\uE80A", "#15803D", "#86EFAC"),
            [DbObjectKind.View] = ("\uE7B3", "#0F766E", "#2DD4BF"),
            [DbObjectKind.Procedure] = ("\uE943", "#B45309", "#FBBF24"),
            [DbObjectKind.ScalarFunction] = ("\uE8EF", "#6D28D9", "#C4A5FF"),
            [DbObjectKind.TableFunction] = ("\uE8FD", "#6D28D9", "#C4A5FF"),
            [DbObjectKind.Trigger] = ("\uE945", "#C2410C", "#FDBA74"),
            [DbObjectKind.Database] = ("\uEE94", "#92400E", "#FCD34D"),
            [DbObjectKind.SystemTable] = ("\uE80A", "#6B7280", "#9CA3AF"),
            [DbObjectKind.Other] = ("\uE9CE", "#6B7280", "#9CA3AF"),
        };
        // SET STATISTICS IO: "Table 'T'. Scan count 1, logical reads 12, physical reads 0, …";
        // SET STATISTICS TIME: "CPU time = 15 ms,  elapsed time = 20 ms."
        StatsTableRegex = new Regex(@"^Table '(?<t>.+?)'\.\s*(?<rest>.*)$", RegexOptions.Singleline | RegexOptions.CultureInvariant);
        // The key is the shortest run without commas, dots or digits before a number. "Scan count
        // 1, logical reads 12" yields ("Scan count", 1) and (" logical reads", 12); later keys
        // keep their leading space.
        StatsPairRegex = new Regex(@"(?<k>[^,.\d]+?)\s+(?<v>\d+)", RegexOptions.CultureInvariant);
        StatsTimeRegex = new Regex(@"CPU time = (?<cpu>\d+) ms,\s*elapsed time = (?<el>\d+) ms", RegexOptions.CultureInvariant);
        SettingsJson = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        SettingsFileLock = new object();
    }

    /// <summary>Komunikaty kontrolki należą do okna, w którym ona leży (także w programie-hoście).</summary>
    private static class MessageBox
    {
        /// <summary>
        /// The owner is the element itself when it is a Window, otherwise the window that contains
        /// it. With no window found, the box is shown without an owner.
        /// </summary>
        public static MessageBoxResult Show(DependencyObject? owner, string text, string caption = "",
            MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None,
            MessageBoxResult defaultResult = MessageBoxResult.None)
            => (owner as Window ?? (owner is null ? null : Window.GetWindow(owner))) is { } window
                ? System.Windows.MessageBox.Show(window, text, caption, button, icon, defaultResult)
                : System.Windows.MessageBox.Show(text, caption, button, icon, defaultResult);

        public static MessageBoxResult Show(string text, string caption = "", MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None)
            => System.Windows.MessageBox.Show(text, caption, button, icon, defaultResult);
    }

    // ------------------------------------------------------------------ IResultHost

    public void OpenQuery(string title, string sql, bool execute) => OpenTab(title, sql, null, execute);

    public void OpenXRay(string database, int typ, int numer) => OpenXRay(database, typ, numer, null);

    /// <summary>Rentgen dokumentu: po GID albo wyszukanie po numerze (jedno okno na kontrolkę).</summary>
    private void OpenXRay(string? database, int? typ, int? numer, string? search)
    {
        if (_conn is null) { SetStatus("Brak połączenia z serwerem"); return; }
        var db = string.IsNullOrEmpty(database) ? _conn.Database : database;
        // A closed window reports IsLoaded false, so a new one is created. The Closed handler
        // clears the field, which keeps at most one X-ray window per control.
        if (_xrayWindow is not { IsLoaded: true })
        {
            _xrayWindow = new XRayWindow(this, this, d => ConnectionStringFor(d) ?? "");
            _xrayWindow.Closed += (_, _) => _xrayWindow = null;
            _xrayWindow.Show();
        }
        _xrayWindow.Activate();
        // Loading is not awaited, so the caller returns at once. With no full GID pair the window
        // searches by text instead, using an empty string when none is given.
        if (typ is int t && numer is int n) _ = _xrayWindow.LoadAsync(db, t, n);
        else _xrayWindow.Search(db, search ?? "");
    }

    /// <summary>Tabela z pierwszej klauzuli FROM zapytania, z którego pochodzi wynik.</summary>
    public string GuessSourceTable(DataTable table)
        => table.ExtendedProperties["sql"] is string sql && SourceTableRegex.Match(XeAnalysis.Strip(sql)) is { Success: true } m
            ? Regex.Replace(m.Groups[1].Value, @"\s+", "")
            : table.TableName;

    /// <summary>Nazwy obiektów ERP dla par GID (typ, numer) – do kolumny numeru w siatce.</summary>
    public async Task<IReadOnlyDictionary<(int, int), string>> ResolveObjectNamesAsync(string database, IReadOnlyCollection<(int, int)> keys)
    {
        var names = new Dictionary<(int, int), string>();
        // An empty database name is passed as null. With no connection string the result is an
        // empty dictionary.
        if (ConnectionStringFor(string.IsNullOrEmpty(database) ? null : database) is not { } cs) return names;
        // Only types the X-ray supports are looked up, at most 200 keys, one query per key in
        // turn.
        foreach (var (typ, numer) in keys.Where(k => XlXRay.Supports(k.Item1)).Take(200))
        {
            var found = await XlXRay.FindAsync(cs, $"{typ}:{numer}", CancellationToken.None);
            // A search can return other objects, so only the exact (typ, numer) pair is kept. Keys
            // with no match are left out of the result.
            if (found.FirstOrDefault(c => c.Typ == typ && c.Numer == numer) is { } c) names[(typ, numer)] = c.Name;
        }
        return names;
    }

    // ------------------------------------------------------------------ cykl życia

    private void OnViewLoaded(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is not { } window) return;
        // The host window renders once; the view's own ContentRendered follows it (update check, auto-connect).
        if (window.IsLoaded && _rendered) return;
        window.ContentRendered += (_, _) =>
        {
            // The flag makes the view's ContentRendered fire at most once, even when several host
            // handlers were attached.
            if (_rendered) return;
            _rendered = true;
            ContentRendered?.Invoke(this, EventArgs.Empty);
        };
        // Closing the host window detaches the view.
        window.Closed += (_, _) => Detach();
        UpdateTitle();
    }

    /// <summary>Wylogowanie / zamknięcie Windows: ustawienia zapisane od razu.</summary>
    private void OnSessionEnding(object? sender, SessionEndingCancelEventArgs e)
    {
        if (!_closed) SaveSettings(true);
    }

    /// <summary>Przełącznik sprawdzania składni zapisywany w ustawieniach (odczyt przy starcie).</summary>
    private void OnSyntaxEnabledChanged()
    {
        _settings.SyntaxCheck = SqlSyntaxChecker.Enabled;
        _stateChanged = true;
    }

    /// <summary>
    /// The dispatcher queues the handler onto the UI thread, so this event may be raised from any
    /// thread.
    /// </summary>
    private void OnSyntaxResultsChanged(TextEditor editor, int errors, string first)
        => Dispatcher.BeginInvoke(() => OnSyntaxResults(editor, errors, first));

    private void OnObjectVersionsChanged() => Dispatcher.BeginInvoke(RefreshGitHubMarks);

    private void OnGitHubPushed(string server, string database, GitResult result)
        => Dispatcher.BeginInvoke(() =>
        {
            RefreshGitHubMarks();
            if (!result.Ok) SetStatus($"GitHub ({database}): {result.Message}");
        });

    /// <summary>Kontrolka zamknięta: zdarzenia statyczne odpięte, timery zatrzymane, okna pomocnicze zamknięte.</summary>
    private void Detach()
    {
        // Detach can be reached more than once; the flag makes every step below run only once.
        if (_closed) return;
        _closed = true;
        // Static events keep a reference to the view. Without unsubscribing, a detached view would
        // stay alive and keep receiving events.
        ThemeManager.Changed -= OnThemeChanged;
        ObjectVersionStore.Changed -= OnObjectVersionsChanged;
        GitHubSync.Pushed -= OnGitHubPushed;
        SqlSyntaxChecker.EnabledChanged -= OnSyntaxEnabledChanged;
        SqlSyntaxChecker.ResultsChanged -= OnSyntaxResultsChanged;
        if (Application.Current is { } app) app.SessionEnding -= OnSessionEnding;
        _autosaveTimer.Stop();
        _tranTimer.Stop();
        foreach (var tab in AllTabs) tab.Syntax?.Dispose();
        _xrayWindow?.Close();
        _libraryWindow?.Close();
        _palette?.Close();
        // Raised last, after timers are stopped and helper windows are closed.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void LibraryButton_Click(object sender, RoutedEventArgs e) => OpenLibrary();

    private void WorkspaceButton_Click(object sender, RoutedEventArgs e) => OpenWorkspaces();

    /// <summary>W trybie osadzonym pasek edytora bez plików i powiększenia (robi to host).</summary>
    private void CompactEditorToolbar()
    {
        if (ExecuteButton.Parent is not Panel bar) return;
        foreach (var child in bar.Children.OfType<FrameworkElement>())
            if (child is Button { Content: TextBlock } && child != ExecuteButton && child != CancelButton && child != PlanButton)
                child.Visibility = Visibility.Collapsed;
    }
}
