/*
 * Keeps several open server sessions side by side in the object tree and builds the tools menu.
 * The active session's transaction counters, pending rows, safe-mode flag and chosen database live
 * in shared view fields while it is active. They are copied back into its Session object before a
 * switch and restored from the new session afterwards, so each connection keeps its own state.
 * ActivateAsync is the single switch point: DisconnectAsync and SyncTabSessionAsync both go
 * through it, and it rebuilds the tree. In that tree each server node is built from its own
 * session, and SessionOf maps a clicked node back to that session. ToolCommands returns a flat,
 * grouped command list that ToolsButton_Click turns into a context menu, enabling
 * connection-dependent entries only when _conn is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SqlManager;

public partial class SqlensView
{
    /// <summary>
    /// With no active session nothing is saved. The database is written back only when the combo
    /// holds a string, so an empty selection leaves the session's previous database in place.
    /// </summary>
    private void StashActive()
    {
        if (_active == null)
            return;
        _active.TranCount = _tranCount;
        _active.TranSince = _tranSince;
        _active.PendingRows = _pendingRows;
        _active.SafeMode = SafeModeCheck.IsChecked == true;
        if (DatabaseCombo.SelectedItem is string db)
            _active.Database = db;
    }

    /// <summary>
    /// Asking for the session that is already active returns at once, but passing null while
    /// nothing is active still runs through and resets the UI. While _busy is set the switch is
    /// refused with a status message and nothing changes.
    /// </summary>
    private async Task ActivateAsync(Session? s)
    {
        if (ReferenceEquals(s, _active) && s != null)
            return;
        if (_busy)
        {
            SetStatus("Poczekaj na zakończenie bieżącego zapytania");
            return;
        }
        // StashActive must run before _active is replaced; otherwise the outgoing session's
        // transaction state would be lost and the new session's values would overwrite the shared
        // fields unsaved.
        StashActive();
        _active = s;
        _metaVersion++;
        GitHubLinkedConverter.Server = s?.Server;
        // The flag is raised only around replacing the database list and its selection, and is
        // cleared immediately after.
        _loadingDatabases = true;
        DatabaseCombo.ItemsSource = s?.Databases;
        DatabaseCombo.SelectedItem = MatchDatabase(s?.Database);
        _loadingDatabases = false;
        if (s != null)
        {
            // Selects the profile whose name matches the session, but only if the combo's source
            // is a List<ConnectionProfile> containing one; otherwise the current selection stays.
            ProfilesCombo.SelectedItem = (ProfilesCombo.ItemsSource as List<ConnectionProfile>)?.FirstOrDefault(p => p.Name == s.Name) ?? ProfilesCombo.SelectedItem;
            SafeModeCheck.IsChecked = s.SafeMode;
            _tranCount = s.TranCount;
            _tranSince = s.TranSince;
            _pendingRows = s.PendingRows;
            // The transaction timer runs only while the restored session has an open transaction:
            // a TranCount of 2 starts it, 0 stops it.
            if (_tranCount > 0)
                _tranTimer.Start();
            else
                _tranTimer.Stop();
            UpdateTranInfo();
        }
        else
        {
            // With no session, transaction state is zeroed and safe mode falls back to the saved
            // settings default rather than a session value.
            SetTranState(0, 0L);
            SafeModeCheck.IsChecked = _settings.SafeMode;
        }
        SetConnectedUi(s != null);
        // The tree is rebuilt after _active changes because server headers read _active to decide
        // which node is marked active.
        BuildTree();
        if (s != null)
        {
            // Binding the tab and switching database happen only for a real session; the null path
            // just shows a not-connected status.
            BindCurrentTab();
            await ChangeDatabaseAsync();
        }
        else
            SetStatus("Niepołączono");
    }

    /// <summary>
    /// Connection disposal errors are swallowed so the session is still removed from the list, the
    /// connected-name set and the profile combo. _active is cleared before ActivateAsync so its
    /// same-session shortcut cannot fire and StashActive does not write into the closed session.
    /// The most recently added remaining session (LastOrDefault) becomes active, or none; the
    /// status line is only set here when one remains, since ActivateAsync(null) already reports not
    /// connected.
    /// </summary>
    private async Task DisconnectAsync()
    {
        Session? s = _active;
        if (s == null)
            return;
        try { s.Conn.Dispose(); }
        catch { }
        _sessions.Remove(s);
        ConnectedProfileConverter.Names.Remove(s.Name);
        ProfilesCombo.Items.Refresh();
        _active = null;
        _metaVersion++;
        await ActivateAsync(_sessions.LastOrDefault());
        if (_active != null)
            SetStatus($"Rozłączono {s.Name}. Aktywne: {_active.Name} – {_active.Server}");
        SaveSettings(false);
    }

    /// <summary>
    /// Walks up through parent TreeViewItems from the given item until it finds one tagged with a
    /// ServerNode and returns that node's session. An item with no server ancestor falls back to
    /// the active session.
    /// </summary>
    private Session? SessionOf(TreeViewItem item)
    {
        for (TreeViewItem? node = item; node != null; node = ItemsControl.ItemsControlFromItemContainer(node) as TreeViewItem)
            if (node.Tag is ServerNode server)
                return server.Session;
        return _active;
    }

    /// <summary>
    /// Yields an empty sequence when the session has no server node in the tree.
    /// </summary>
    private IEnumerable<TreeViewItem> SessionRootItems(Session s) => FindServerItem(s)?.Items.OfType<TreeViewItem>() ?? Enumerable.Empty<TreeViewItem>();

    private TreeViewItem? FindServerItem(Session s) => ObjectsTree.Items.OfType<TreeViewItem>().FirstOrDefault(i => i.Tag is ServerNode sn && sn.Session == s);

    /// <summary>Węzeł jednego serwera – działa wyłącznie na przekazanej sesji, nie na aktywnym połączeniu, dzięki
    /// czemu do drzewa można dodać wiele serwerów naraz.</summary>
    private TreeViewItem CreateServerItem(Session s, string filter)
    {
        // Every server after the first gets 8 units of top margin. Expansion is restored from
        // _collapsedServers, which is keyed by session name, so a collapsed server stays collapsed
        // across tree rebuilds.
        var root = new TreeViewItem
        {
            Header = ServerHeader(s),
            Tag = new ServerNode(s),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, ObjectsTree.Items.Count > 0 ? 8 : 0, 0, 0),
            IsExpanded = !_collapsedServers.Contains(s.Name)
        };
        // Expanded and Collapsed are routed events that bubble up from child items, so the
        // OriginalSource check keeps child expansions from changing the server's collapsed state.
        root.Expanded += (_, e) => { if (ReferenceEquals(e.OriginalSource, root)) _collapsedServers.Remove(s.Name); };
        root.Collapsed += (_, e) => { if (ReferenceEquals(e.OriginalSource, root)) _collapsedServers.Add(s.Name); };
        AddSessionNodes(s, root.Items, filter);
        return root;
    }

    /// <summary>
    /// The environment brush, when there is one, colours both the icon and the 3-unit left border.
    /// Without it, both use the accent brush for the active session and a muted or soft brush
    /// otherwise. Resource references are used for text and background so they follow theme changes
    /// without rebuilding.
    /// </summary>
    private FrameworkElement ServerHeader(Session s)
    {
        bool active = s == _active;
        ConnectionEnv env = s.Profile.Env;
        Brush? color = EnvInfo.Brush(env);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = "\uE968", FontFamily = IconFont, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Foreground = color ?? ThemeManager.Brush(active ? "AccentBrush" : "IconMutedBrush"), Margin = new Thickness(0, 0, 7, 0) });
        var name = new TextBlock { Text = s.Name, VerticalAlignment = VerticalAlignment.Center };
        if (active)
            name.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
        row.Children.Add(name);
        // Only a non-default environment gets the short badge, and only then does the tooltip
        // include the environment label.
        if (env != default)
            row.Children.Add(new Border
            {
                Background = color,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 0, 5, 0),
                Margin = new Thickness(8, 1, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = EnvInfo.Short(env), Foreground = Brushes.White, FontSize = 10, FontWeight = FontWeights.Bold }
            });
        var where = new TextBlock { Text = "  " + s.Server + (active ? "  •  aktywne" : ""), FontSize = 11.5, FontWeight = FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center, FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI") };
        where.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        row.Children.Add(where);
        var card = new Border { Child = row, Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(0, 1, 0, 1), CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(3, 0, 0, 0), BorderBrush = color ?? ThemeManager.Brush(active ? "AccentBrush" : "BorderSoftBrush"), ToolTip = s.Name + " – " + s.Server + (env != default ? " (" + EnvInfo.Label(env) + ")" : "") + (active ? "\nSesja aktywna – zapytania wykonują się tutaj." : "\nKliknij obiekt, aby przełączyć się na ten serwer.") };
        card.SetResourceReference(Border.BackgroundProperty, active ? "AccentSoftBrush" : "SurfaceBrush");
        return card;
    }

    /// <summary>Odświeża etykietę i kolory na istniejących węzłach serwerów.</summary>
    private void UpdateServerHeaders()
    {
        // Headers are rebuilt rather than patched because ServerHeader reads _active when it
        // builds. This refreshes the active marker without rebuilding the whole tree.
        foreach (TreeViewItem item in ObjectsTree.Items.OfType<TreeViewItem>())
            if (item.Tag is ServerNode node)
                item.Header = ServerHeader(node.Session);
        UpdateDatabaseHeaders();
    }

    /// <summary>
    /// A session in server mode lists one database node per database. Otherwise the nodes come from
    /// its metadata, with a disabled "loading" placeholder shown while Meta is still null.
    /// </summary>
    private void AddSessionNodes(Session s, ItemCollection items, string filter)
    {
        if (s.ServerMode)
        {
            foreach (string db in s.Databases)
                items.Add(CreateDatabaseItem(s, db, filter));
            return;
        }
        if (s.Meta == null)
        {
            items.Add(new TreeViewItem { Header = "Wczytywanie obiektów…", Tag = "loading", IsEnabled = false, FontWeight = FontWeights.Normal });
            return;
        }
        // The key prefix passed down is the session name followed by "||".
        foreach (TreeViewItem node in CategoryNodes(s, s.Meta, filter, s.Name + "||"))
            items.Add(node);
    }

    /// <summary>
    /// Does nothing without a current tab or an active session. The tab's database is taken from
    /// the combo selection, falling back to the session's database when no string is selected.
    /// </summary>
    private void BindCurrentTab()
    {
        QueryTab? tab = CurrentTab;
        if (tab == null || _active == null)
            return;
        tab.ProfileName = _active.Name;
        tab.Database = DatabaseCombo.SelectedItem as string ?? _active.Database;
    }

    /// <summary>
    /// Nothing happens while a query runs. A tab whose profile is still pending from the workspace
    /// is left untouched instead of being rebound to another server. A tab with no matching session
    /// is rebound to the active one, which overwrites its profile name.
    /// </summary>
    private async Task SyncTabSessionAsync(QueryTab tab)
    {
        if (_busy)
            return;
        Session? session = FindSession(tab.ProfileName);
        if (session == null && tab.ProfileName != null && _pendingWorkspaceProfiles.Contains(tab.ProfileName))
            return;
        if (session == null)
        {
            BindCurrentTab();
            return;
        }
        if (session != _active)
        {
            // The tab's database is stored on the session before activation, and only if that
            // session lists it (case-insensitive). ActivateAsync then selects it instead of the
            // session's last database.
            if (tab.Database != null && session.Databases.Contains(tab.Database, StringComparer.OrdinalIgnoreCase))
                session.Database = tab.Database;
            await ActivateAsync(session);
            return;
        }
        // When the session is already active, only the database combo changes. It is changed only
        // if the tab's database differs from the current selection and exists on the server.
        if (tab.Database != null && !string.Equals(tab.Database, DatabaseCombo.SelectedItem as string, StringComparison.OrdinalIgnoreCase) && session.Databases.Contains(tab.Database, StringComparer.OrdinalIgnoreCase))
            DatabaseCombo.SelectedItem = MatchDatabase(tab.Database);
    }

    private List<ToolCommand> ToolCommands()
    {
        // The local Add captures the group variable, so each Group call sets the group for the Add
        // calls that follow it. The first command is added before any Group call, so its group is
        // empty and it appears at the menu's top level.
        var list = new List<ToolCommand>();
        string group = "";
        // Whether a connection exists is read once, when the list is built; the list is rebuilt
        // each time the menu opens.
        bool connected = _conn != null;
        void Add(string glyph, string header, string? gesture, bool enabled, Action action, string tip)
            => list.Add(new ToolCommand(group, glyph, header, gesture, enabled, action, tip, null));
        void Group(string name) => group = name;

        Add("\uE721", "Paleta poleceń", "Ctrl+P", true, OpenCommandPalette, "Szybki skok do polecenia, tabeli, procedury, zakładki, bazy albo zapytania z biblioteki (Ctrl+Shift+P – tylko polecenia)");
        Group("Zapytania");
        // Host flags decide which entries exist at all, while the enabled argument only greys
        // entries out.
        if (!SqlensHost.Embedded)
            Add("\uE821", "Przestrzenie robocze…", null, true, OpenWorkspaces, "Osobny zestaw zakładek, połączeń i ulubionych zapytań dla każdego klienta lub projektu – przełączany z nagłówka okna");
        Add("\uE81C", "Historia zapytań", "Ctrl+H", true, OpenQueryHistory, "Każde wykonane zapytanie – z czasem, bazą i liczbą wierszy; ponowne otwarcie jednym kliknięciem");
        Add("\uE8F1", "Biblioteka zapytań…", "Ctrl+B", true, OpenLibrary, "Gotowe szablony XL / Optima i Twoje ulubione zapytania z parametrami");
        Add("\uE943", "Wstawki (skróty + Tab)…", null, true, OpenSnippets, "Np. sel + Tab → SELECT TOP (100) * FROM …; własne wstawki");
        Add("\uEDE1", "Eksport wyniku do pliku (CSV / Excel)…", "Ctrl+Shift+E", connected, ExportResultToFile, "Wykonuje zapytanie i zapisuje wszystkie wiersze prosto do pliku – bez wczytywania do siatki (miliony wierszy)");
        Add("\uE8F1", "Skrypt na wielu bazach…", null, connected, OpenMultiDb, "Ten sam skrypt w wielu bazach serwera (np. wszystkich bazach firm XL) – wyniki połączone z kolumną „Baza”");
        Group("Szukanie i porównanie");
        Add("\uE721", "Szukaj w kodzie obiektów…", "Ctrl+Shift+F", connected, OpenCodeSearch, "Procedury, widoki, funkcje i wyzwalacze zawierające tekst – w jednej lub wielu bazach");
        Add("\uE71E", "Szukaj wartości w danych…", null, connected, OpenValueSearch, "W których tabelach i kolumnach występuje wartość (GID, numer dokumentu, akronim, NIP…)");
        Add("\uE8AB", "Porównanie danych tabel…", null, true, () => OpenDataCompare(), "Różnice w wierszach tabeli między dwiema bazami (np. test i produkcja) + skrypt synchronizacji");
        Add("\uE8AB", "Porównanie struktury baz…", null, true, OpenSchemaCompare, "Różnice w tabelach, kolumnach, indeksach i kodzie obiektów dwóch baz + skrypt synchronizacji");
        Group("ERP XL");
        Add("\uE9D9", "Rentgen dokumentu…", "Ctrl+Shift+R", connected, OpenDocumentXray, "Numer albo GID dokumentu → pozycje, VAT, płatności, rozliczenia, opisy, atrybuty, załączniki i wszystkie dokumenty powiązane");
        Add("\uE7F3", "Podsłuch operacji…", null, connected, OpenXeCapture, "Włącz nasłuch, wykonaj operację w XL, zatrzymaj – zapytania, procedury i tabele zmienione przez XL (Extended Events)");
        Add("\uE9F9", "Inwentaryzacja modyfikacji…", null, connected, OpenInventory, "Co w bazie nie pochodzi od producenta systemu: własne obiekty, wyzwalacze, indeksy i kolumny dodane do tabel XL, zgodność kodu z dokumentacją przed aktualizacją – z eksportem do Excela");
        Add("\uE943", "Generator szkieletów…", null, true, OpenSkeletons, "Procedury z @PAR, wydruki Crystal na zaznaczonych, akcje z @filtrSQL, funkcje, wyzwalacze i callbacki Hydry – zgodnie z konwencją");
        Group("Dokumentacja tabel");
        bool hasXlFolder = XlDocumentation.XlFolder != null;
        Add("\uE82D", "Dokumentacja ERP XL (+ WMS)…", null, true, OpenXlDocumentation, (hasXlFolder ? "Struktura bazy XL: tabele, kolumny, wartości, indeksy, relacje. Źródło: " + XlDocumentation.XlFolder + "." : "Najpierw wskaż folder dokumentacji XL (np. Tabele_2025_0).") + " Tabele WMS " + XlDocumentation.WmsVersion + " (schemat WMS w bazie XL) są wbudowane w program");
        Add("\uE82D", "Dokumentacja Optima…", null, true, OpenOptimaDocumentation, "Struktura bazy firmowej Optimy (wbudowana, wersja " + XlDocumentation.OptimaVersion + ")");
        Add("\uE82D", "Dokumentacja Optima – baza konfiguracyjna…", null, true, OpenOptimaConfigDocumentation, "Struktura bazy konfiguracyjnej Optimy (wbudowana, wersja " + XlDocumentation.OptimaVersion + ")");
        Add("\uE82D", "Dokumentacja BPM…", null, true, OpenBpmDocumentation, "Struktura bazy BPM – tabele i widoki schematu „do” (wbudowana, wersja " + XlDocumentation.BpmVersion + ")");
        // This entry is enabled by whether documentation is available, not by a connection.
        Add("\uE71B", "Diagram relacji tabeli XL / Optima / BPM…", null, XlDocumentation.IsAvailable, () => OpenRelationDiagram(null), "Tabele nadrzędne i podrzędne z dokumentacji ERP XL, Optima lub BPM (wg bieżącej bazy)");
        Add("\uE8B7", "Wskaż folder dokumentacji XL…", null, true, ChooseXlDocumentationFolder, DocStatusText);
        Group("Serwer i diagnostyka");
        Add("\uE95E", "Pulpit zdrowia serwera", null, connected, OpenServerHealth, "Ocena serwera: procesor, pamięć, blokady, kopie zapasowe, logi, dyski, zadania SQL Agenta – z listą problemów");
        Add("\uE770", "Monitor sesji i blokad", null, connected, OpenSessionMonitor, "Kto jest połączony, co wykonuje, kto kogo blokuje; KILL sesji");
        Add("\uE72E", "Historia zakleszczeń…", null, connected, OpenDeadlockHistory, "Zakleszczenia z sesji system_health: kto co blokował, na czym, kogo przerwano – z zapytaniami, stosem procedur i najczęstszymi tabelami");
        Add("\uE823", "Zadania SQL Server Agent…", null, connected, OpenAgentJobs, "Lista zadań z ostatnim i następnym uruchomieniem, historia z komunikatami błędów, kroki; uruchamianie, zatrzymywanie, włączanie");
        Group("Wydajność");
        Add("\uE916", "Najwolniejsze zapytania na serwerze…", null, connected, OpenSlowQueries, "Zapytania i procedury, które najbardziej obciążają serwer (czas, CPU, odczyty) – z planem wykonania");
        Add("\uE9D2", "Analiza indeksów bazy…", null, connected, OpenIndexAnalysis, "Brakujące, nieużywane i zdublowane indeksy, fragmentacja – ze skryptami do przejrzenia");
        Group("Ochrona danych i wersje");
        Add("\uE8C8", "Kopie zapasowe wierszy…", null, true, OpenBackups, "Wiersze zapisane przed UPDATE / DELETE / TRUNCATE – podgląd i skrypt przywracania");
        // This entry is created directly so that Checked can carry the saved row-backup setting,
        // which makes it a checkable item instead of an icon item. N0 formats the per-statement
        // row limit with thousands separators.
        list.Add(new ToolCommand(group, "\uE8C8", "Rób kopię wierszy przed UPDATE / DELETE", null, true, ToggleRowBackup, $"Przed wykonaniem skryptu zmienione wiersze (do {BackupStore.MaxRowsPerBackup:N0} na instrukcję) są zapisywane lokalnie", _settings.RowBackup));
        Add("\uE7BA", "Dziennik zmian na produkcji", null, true, OpenAuditLog, "Skrypty zmieniające dane / strukturę, edycje w siatce, COMMIT i ROLLBACK na połączeniach produkcyjnych");
        if (SqlensHost.ObjectVersionsAllowed)
            Add("\uE81C", "Historia wersji obiektów…", null, true, OpenObjectVersions, "Poprzednie definicje procedur, funkcji, widoków i wyzwalaczy zapisywane przed każdą zmianą (dysk, Git, GitHub)");
        Group("Program");
        Add("\uE736", "Dokumentacja użytkownika", "Shift+F1", true, OpenUserDocs, "Opis wszystkich funkcji programu w przeglądarce – z wyszukiwarką, skrótami klawiszowymi i rozwiązywaniem problemów");
        if (!SqlensHost.Embedded)
            Add("\uE897", "Samouczek", null, true, StartTutorial, "Przewodnik po programie krok po kroku");
        if (SqlensHost.AutoUpdateAllowed)
            Add("\uE896", "Aktualizacje…", null, true, OpenUpdateSettings, "Folder aktualizacji, sprawdzanie przy starcie, publikacja nowej wersji dla użytkowników");
        if (!SqlensHost.Embedded)
            Add("\uE715", "Zgłoś błąd lub sugestię…", null, true, ReportIssue, "Wiadomość e-mail do autora (autor@example.com) ze zrzutem okna i informacjami technicznymi");
        if (!SqlensHost.Embedded)
        {
            Add("\uEB51", "Postaw kawę autorowi", null, true, AppInfo.OpenCoffee, "Wesprzyj rozwój SQLens – buycoffee.to/example-author");
            Add("\uE777", "Przywróć ustawienia fabryczne…", null, true, OpenFactoryReset, "Ustawienia programu do stanu po instalacji; do wyboru także połączenia, historia, biblioteka, wstawki, kopie wierszy – z kopią zapasową przed usunięciem");
        }
        return list;
    }

    private void ToolsButton_Click(object sender, RoutedEventArgs e)
    {
        // A non-null Checked makes the item checkable and gives it no icon; all other items show
        // their glyph.
        MenuItem Item(ToolCommand command)
        {
            var item = new MenuItem { Header = command.Header, InputGestureText = command.Gesture ?? "", IsEnabled = command.Enabled, ToolTip = command.Tip };
            if (command.Checked is bool isChecked)
            {
                item.IsCheckable = true;
                item.IsChecked = isChecked;
            }
            else
                item.Icon = new TextBlock { Text = command.Glyph, FontFamily = IconFont, FontSize = 13 };
            Action action = command.Action;
            item.Click += (_, _) => action();
            return item;
        }

        var menu = new ContextMenu { PlacementTarget = ToolsButton, Placement = PlacementMode.Bottom, MinWidth = 260 };
        List<ToolCommand> commands = ToolCommands();
        // Ungrouped commands come first, followed by a separator only if there were any.
        foreach (ToolCommand command in commands.Where(c => c.Group.Length == 0))
            menu.Items.Add(Item(command));
        if (menu.Items.Count > 0)
            menu.Items.Add(new Separator());
        // GroupBy keeps groups in order of first appearance, so submenus follow the order in
        // ToolCommands. A group without an entry in ToolGroupGlyphs gets a default glyph.
        foreach (IGrouping<string, ToolCommand> group in commands.Where(c => c.Group.Length > 0).GroupBy(c => c.Group))
        {
            var sub = new MenuItem { Header = group.Key, Icon = new TextBlock { Text = ToolGroupGlyphs.GetValueOrDefault(group.Key, "\uE8B7"), FontFamily = IconFont, FontSize = 13 } };
            foreach (ToolCommand command in group)
                sub.Items.Add(Item(command));
            // The hint is attached only when every entry in the group is disabled, for example a
            // group made entirely of connection-dependent tools while disconnected.
            if (group.All(c => !c.Enabled))
                sub.ToolTip = "Połącz się z serwerem, aby użyć tych narzędzi";
            menu.Items.Add(sub);
        }
        // When disconnected, a final disabled item explains why some tools are greyed out.
        if (_conn == null)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem { Header = "Połącz się z serwerem, aby użyć wszystkich narzędzi", IsEnabled = false });
        }
        menu.IsOpen = true;
    }
}
