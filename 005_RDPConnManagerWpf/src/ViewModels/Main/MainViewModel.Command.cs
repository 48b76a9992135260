/*
 * Builds what the main window shows and handles the actions behind it. It builds the detail record
 * for a tree node, the start page's greeting, statistics and action list, and the page for a
 * station. It decrypts, reveals and copies secrets of the shown node and writes audit entries for
 * reveals and copies. It handles app links, account text, password change and logout. It saves and
 * restores the tree's view state per store profile key. ShowItem decides between the station page
 * and the node page. Logout signs out only after RequestClose has actually closed the window.
 * PrepareViewState has to run before the first tree is built, or its flag comes too late.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using RDPConnManager.Data;
using RDPConnManager.Link;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Rdp;
using RDPConnManager.Security;
using RDPConnManager.UI;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Stations;
using RDPConnManager.Wpf.Views;
using RDPConnManager.Wpf.Views.Help;
using RDPConnManager.Wpf.Views.Login;

namespace RDPConnManager.Wpf.ViewModels.Main;

/// <summary>Wyświetlanie szczegółów węzła, schowek, skróty, konto, ustawienia, stan okna.</summary>
public partial class MainViewModel {
    /// <summary>
    /// Joins the node's static data with the live state of its tree item (reachability, presence,
    /// tunnel, activity). When the node has no item in _items, those values are null and IsActive
    /// is false.
    /// </summary>
    private RDPConnManager.Wpf.Controls.NodePageInfo NodePageInfoOf(ConnectionNode node) {
        var visual = NodeVisuals.For(node);
        _items.TryGetValue(node.Id, out var item);
        var protocol = node.Settings.Protocol;
        // Client is tested before folder, and folder before protocol. A protocol with no case here
        // shows its enum name.
        var kind = node.IsClient ? L.T("main.kind.client") : node.IsFolder ? L.T("main.kind.folder") : protocol switch {
            ConnectionProtocol.Rdp => L.T("main.kind.rdp"), ConnectionProtocol.Ssh => "SSH", ConnectionProtocol.Vnc => "VNC", ConnectionProtocol.Web => L.T("main.kind.web"), ConnectionProtocol.Sql => "SQL Server", ConnectionProtocol.Citrix => "Citrix (StoreFront)", var p => p.ToString()
        };
        string? address = null;
        // The port is left out for Citrix, for protocols whose enum value is above Vnc up to and
        // including Web, and whenever Port is zero or negative. For example, an RDP host "srv"
        // with port 3389 gives "srv:3389", and with port 0 gives "srv".
        if (!node.IsFolder && !string.IsNullOrWhiteSpace(node.Host))
            address = protocol is (> ConnectionProtocol.Vnc and <= ConnectionProtocol.Web) or ConnectionProtocol.Citrix || node.Port <= 0 ? node.Host : $"{node.Host}:{node.Port}";
        var path = _tree.Ancestors(node).Reverse().Select(a => a.Name).ToList();
        var hasAccess = _access.HasAccess(node);
        // For a folder, scans every node in the tree and counts the non-folder descendants the
        // user has access to. A connection always gets 0.
        var allowed = node.IsFolder
            ? _tree.Nodes.Values.Count(n => !n.IsFolder && _tree.IsDescendantOf(n, node) && _access.HasAccess(n))
            : 0;
        // The favourite flag reads this profile's favourites list. The remote-action flag needs an
        // API store, access to the node, protocol RDP, SSH or VNC, and a node that is not a
        // folder.
        return new NodePageInfo(node, visual.Glyph, visual.Brush, kind, address, path,
            item?.Reachable, item?.ReachableNote,
            item?.PresencePeople, item?.PresenceText,
            item?.TunnelText, item?.TunnelBrush,
            item?.IsActive ?? false, _access.CanEdit(node), hasAccess,
            _config.FavoritesFor(_db.Store.ProfileKey).Contains(node.Id), ClientOf(node) != null,
            Api != null && hasAccess && protocol is ConnectionProtocol.Rdp or ConnectionProtocol.Ssh or ConnectionProtocol.Vnc && !node.IsFolder,
            allowed, IsEditingNode);
    }

    /// <summary>Wartość sekretu wybranego węzła do przycisku „pokaż/ukryj" we właściwościach. Ukryte hasła
    /// blokują odszyfrowanie.</summary>
    public string? SecretOf(string property, bool reveal) {
        // Always works on the node currently shown. The property name only picks which of that
        // node's secrets is read.
        var node = _shownNode;
        if (node == null) return null;
        // Hidden passwords stop here with an info dialog, before anything is decrypted.
        if (PasswordsHidden(node)) {
            Dialogs.Info(L.T("main.secret.passwordsHidden"), WindowTitle);
            return null;
        }
        // Only the gateway password property name selects the gateway secret; any other name reads
        // the node's own password.
        var enc = property == nameof(ConnectionProperties.GatewayPassword) ? node.Settings.GatewayPasswordEnc : node.PasswordEnc;
        string? value;
        // Only cryptographic and format errors become an error dialog. Other exceptions propagate
        // to the caller.
        try { value = _db.Crypto.DecryptOrNull(enc); }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException) {
            Dialogs.Error(L.T("main.secret.decryptFailed"), WindowTitle);
            return null;
        }
        // A missing or empty secret sets a status message and returns null, the same result
        // callers get for a failure.
        if (string.IsNullOrEmpty(value)) {
            SetStatus(L.T("main.secret.none"));
            return null;
        }
        // Podgląd sekretu trafia do dziennika.
        if (reveal) _db.Audit("secret.reveal", node.Id, _tree.PathOf(node));
        return value;
    }

    /// <summary>Odszyfrowuje hasło i kopiuje je do schowka.</summary>
    public void CopySecret(string property) {
        var node = _shownNode;
        // Goes through SecretOf, so hidden passwords, decryption errors and empty secrets behave
        // exactly as for a reveal.
        var value = node == null ? null : SecretOf(property, false);
        if (value == null) return;
        // The audit entry and status message follow only when the clipboard helper reports
        // success.
        if (SecretClipboard.CopySecret(value)) {
            _db.Audit("password.copy", node!.Id, _tree.PathOf(node));
            SetStatus(L.T("main.secret.copied"));
        }
    }

    // Strona startowa ================================================
    private void RefreshStartPage() {
        // Invalid-operation and argument errors while building the page are written to the error
        // log instead of being shown.
        try { _view.ShowStartPage(BuildStartData()); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { ErrorLog.Write("Strona startowa", ex, "start-page"); }
    }

    private RDPConnManager.Wpf.Controls.StartPageData BuildStartData() {
        var user = _db.User;
        var hour = DateTime.Now.Hour;
        // Uses the first space-separated word of a non-empty display name; a two-word display name
        // gives only the first word. Otherwise it uses the login, and without a user the local
        // account name.
        var name = user?.DisplayName is { Length: > 0 } dn ? dn.Split(' ')[0] : user?.Login ?? DisplayAccount.UserName;
        // The day greeting covers hours 5 through 17. Hours 18 to 23 and 0 to 4 get the evening
        // greeting.
        var greeting = L.F(hour is >= 5 and < 18 ? "main.start.greetingDay" : "main.start.greetingEvening", ("name", name));
        var d = DateTime.Now;
        var date = d.ToString("dddd, d MMMM yyyy", L.Culture);
        // Upper-cases only the first character of the culture-formatted date. The login is
        // appended only when a user is signed in.
        var subtitle = $"{char.ToUpper(date[0])}{date[1..]}   •   {ModeShort}" + (user != null ? "   •   " + user.Login : "");
        // All counts start from the nodes the user has access to, so hidden nodes never inflate
        // the statistics.
        var allowed = _tree.Nodes.Values.Where(_access.HasAccess).ToList();
        var clients = allowed.Count(n => n.IsClient);
        var connections = allowed.Count(n => !n.IsFolder);
        // Przeprowadzane wsparcie: zdalne sesje Windows na tym komputerze (z magazynu lokalnie).
        var mine = MySessionIds();
        // Counts distinct user logins, ignoring case, among sessions whose ids are in this
        // computer's set. Two sessions of one login count as 1.
        var assisted = _activeSessions.Where(s => mine.Contains(s.Id)).Select(s => s.UserLogin).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // Counts active sessions over all sessions, not only this computer's.
        var software = AllSessions().Count(s => s.IsActive);
        var stats = new List<RDPConnManager.Wpf.Controls.StartStat>();
        stats.Add(new(L.T("main.start.statClients"), clients.ToString(), L.T("main.start.statClientsDetail")));
        stats.Add(new(L.T("main.start.statConnections"), connections.ToString(), L.T("main.start.statConnectionsDetail"), Click: QuickConnect));
        stats.Add(new(L.T("main.start.statSessions"), software.ToString(), L.N("main.start.statSessionsDetail", software)));
        // The support statistic exists only for shared stores. It is highlighted when above zero,
        // and clicking it opens the session monitor.
        if (_db.Store.IsShared)
            stats.Add(new(L.T("main.start.statWorking"), assisted.ToString(), L.N("main.start.statWorkingDetail", assisted),
                assisted > 0 ? _view.Brush("Rcm.PresenceBrush") : null, AssistedSupport));
        // Shows "up / total". The colour is red when any tunnel failed, green when all are up,
        // amber when only some are up, and none when none are up. For example, 2 of 3 up with 0
        // failed gives "2 / 3" in amber.
        if (_tunnels.Count > 0) {
            var up = _tunnels.Count(t => t.State == TunnelState.Up);
            var failed = _tunnels.Count(t => t.State == TunnelState.Failed);
            stats.Add(new(L.T("main.start.statTunnels"), $"{up} / {_tunnels.Count}",
                failed > 0 ? L.F("main.start.statTunnelsFailed", ("failed", failed)) : L.T("main.start.statTunnelsDetail"),
                failed > 0 ? NodeVisuals.BrushOf(220, 38, 38) : up == _tunnels.Count ? NodeVisuals.BrushOf(22, 163, 74) : up > 0 ? NodeVisuals.BrushOf(217, 119, 6) : null, ShowTunnels));
        }
        if (_expiringCount > 0)
            stats.Add(new(L.T("main.start.statExpiring"), _expiringCount.ToString(), L.T("main.start.statExpiringDetail"),
                _view.Brush("Rcm.ExpiringBrush"), OpenExpiring));
        var actions = new List<(string, Action)> {
            (L.T("main.start.actionQuickConnect"), QuickConnect),
            (L.T("main.start.actionNewConnection"), () => AddNode(NodeKind.Connection)),
            (L.T("main.start.actionNewClient"), () => AddNode(NodeKind.Client))
        };
        // The manager action appears only for an admin on a shared store.
        if (_db.Store.IsShared && user?.Role == UserRole.Admin) actions.Add((L.T("main.start.actionManager"), ShowUsers));
        // The tunnel and station actions need an API store.
        if (Api != null) actions.Add((L.T("main.start.actionTunnels"), ShowTunnels));
        if (Api != null) actions.Add((L.T("stations.adhoc.menu"), AddStation));
        actions.Add((L.T("main.start.actionManual"), OpenManual));
        // Recent and favourite ids go through ToNodeEntries, which drops nodes that no longer
        // exist or that the user cannot access.
        return new RDPConnManager.Wpf.Controls.StartPageData(greeting, subtitle, ToNodeEntries(_config.RecentFor(_db.Store.ProfileKey)), ToNodeEntries(_config.FavoritesFor(_db.Store.ProfileKey)), stats, actions);
    }

    /// <summary>Szybkie łączenie: wybór połączenia z listy dostępnych.</summary>
    private void QuickConnect() {
        // Offers every accessible non-folder node with its tree path, together with this profile's
        // favourites and recent lists.
        var dlg = new QuickConnectWindow(
            _tree.Nodes.Values.Where(n => !n.IsFolder && _access.HasAccess(n)).Select(n => (n, _tree.PathOf(n))),
            _config.FavoritesFor(_db.Store.ProfileKey), _config.RecentFor(_db.Store.ProfileKey));
        // Cancelling or closing without a selection does nothing.
        if (Dialogs.ShowDialog(dlg) != true || dlg.Selected is null) return;
        // "Show in tree" only selects the node. Otherwise it connects, passing the dialog's
        // external choice.
        if (dlg.ShowInTree) SelectInTree(dlg.Selected.Id);
        else Connect(dlg.Selected, dlg.External);
    }

    /// <summary>The start page's lists: the nodes behind the stored ids that still exist and
    /// the user may open, each opening its connection when chosen.</summary>
    private List<StartEntry> ToNodeEntries(IEnumerable<string> ids) =>
        ids.Select(_tree.Get).OfType<ConnectionNode>().Where(_access.HasAccess)
            .Select(n => { var (glyph, brush) = NodeVisuals.For(n); return new StartEntry(n.Name, _tree.PathOf(n), glyph, brush, () => Connect(n)); })
            .ToList();

    /// <summary>The node a link names, when it exists and the user may see it.</summary>
    private ConnectionNode? NodeForLink(string id) => _tree.Get(id) is { } n && _access.CanSee(n) ? n : null;

    private void ShowTunnels() => Open("vpn.panel");

    private void AddStation() => ConnectByCodeCommand.Execute(null);

    /// <summary>The support in progress: the monitor of sessions on this computer.</summary>
    private void AssistedSupport() => ShowMonitor();

    private void HandleLink(string link) {
        // The window is brought forward even when the link cannot be parsed.
        _view.ActivateWindow();
        // An unparseable link is ignored silently.
        if (AppLink.Parse(link) is not var (verb, id)) return;
        // Null when the id is unknown or the user cannot see that node.
        var node = NodeForLink(id);
        switch (verb) {
            // Connecting needs a visible non-folder node and the user's confirmation. A missing
            // host shows "?" and an empty login shows "—".
            case "connect" when node is { IsFolder: false }:
                SelectInTree(node.Id);
                if (Dialogs.Ask(L.F("main.start.linkConnectQuestion", ("name", node.Name), ("host", node.Host ?? "?"), ("login", string.IsNullOrEmpty(node.Username) ? "—" : node.Username)), L.T("main.start.linkConnectTitle"), false))
                    Connect(node);
                return;
            case "client" when node is not null:
                SelectInTree(node.Id);
                OpenClientCard(ClientOf(node)!);
                return;
            // For search links the id part is used as the search text, and the looked-up node
            // plays no part.
            case "search":
                SearchText = id;
                _view.FocusTree();
                return;
        }
        // Other verbs, and cases whose guard failed, fall through to here. They select the node
        // when it is visible, or report the link as not found.
        if (node != null) SelectInTree(node.Id);
        else SetStatus(L.F("main.link.notFound", ("link", link)));
    }

    private void RegisterLinks() {
        // Any exception from registration is shown to the user.
        try { AppLink.Register(); Dialogs.Info(L.T("main.link.registered"), WindowTitle); }
        catch (Exception ex) { ShowError(L.T("main.link.registerFailed"), ex); }
    }

    private void OpenManual() {
        try {
            // A null index means no manual is available, and a warning is shown.
            var index = Manual.ResolveIndex();
            if (index == null) { Dialogs.Warning(L.T("main.manual.missing"), WindowTitle); return; }
            // Shell execution opens the index with its default handler. Only IO and access errors
            // are caught below.
            Process.Start(new ProcessStartInfo(index) { UseShellExecute = true });
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            ShowError(L.T("main.manual.openFailed"), ex);
        }
    }

    // Skróty klawiszowe ==============================================
    private void ShowShortcuts() => Dialogs.ShowDialog(new ShortcutsWindow());

    // Konto ==========================================================
    /// <summary>Zalogowane konto: nazwa, podpowiedź, nagłówek i szczegóły.</summary>
    public string AccountName {
        get => _accountName;
        private set => Set(ref _accountName, value);
    }
    public string AccountToolTip {
        get => _accountToolTip;
        private set => Set(ref _accountToolTip, value);
    }
    public string AccountHeader {
        get => _accountHeader;
        private set => Set(ref _accountHeader, value);
    }
    public string AccountDetail {
        get => _accountDetail;
        private set => Set(ref _accountDetail, value);
    }
    public AppUser? User => _db.User;

    /// <summary>
    /// With no signed-in user, all four texts switch to the local-mode wording.
    /// </summary>
    private void UpdateAccount() {
        var user = _db.User;
        var name = user != null ? user.DisplayName ?? user.Login : L.T("main.account.localName");
        var groups = AdminState.MyGroups;
        // The group line is added only for shared stores; with no groups, it says so instead.
        AccountToolTip = user == null ? L.T("main.account.localTip")
            : $"{user.Label} ({user.Login}) – {RoleName(user.Role)}" +
              (_db.Store.IsShared ? "\n" + (groups.Count > 0 ? L.F("main.account.myGroups", ("groups", string.Join(", ", groups))) : L.T("main.account.noGroups")) : "");
        AccountHeader = user == null ? L.T("main.account.localName")
            : $"{name}  •  {user.Login}  •  {RoleName(user.Role)}";
        AccountDetail = user == null ? L.T("main.account.localDetail")
            : user.Login + "  •  " + RoleName(user.Role);
        AccountName = name;
        // User is computed from _db.User rather than stored, so its change is raised explicitly.
        OnPropertyChanged(nameof(User));
    }

    /// <summary>Lista użytkowników – tylko na serwerze.</summary>
    private void ShowUsers() {
        // Pending notes are flushed before the admin panel opens.
        FlushNotes();
        if (!_db.Store.IsOnline) {
            Dialogs.Info(L.T("main.account.usersOffline"), WindowTitle);
            return;
        }
        Open("admin.users");
        // Reloads from the store after the panel returns, so the tree reflects the store's current
        // contents.
        ReloadFromStore();
    }

    private void ChangePassword() {
        FlushNotes();
        var user = _db.User;
        // Tells the change dialog whether a remembered password exists for this store's remember
        // key.
        var remembered = _config.RememberedMasterPasswords.ContainsKey(_db.RememberKey);
        string? currentPassword = null;
        // An account with its own password must first enter its current password. The check looks
        // up the stored user by login and tries to unlock its envelope with it. Cancelling stops
        // the change.
        if (user != null) {
            // Konto z własnym hasłem: najpierw potwierdzenie obecnego.
            var ask = new MasterPasswordWindow(new MasterPasswordRequest(
                MasterPasswordMode.Unlock, _db.Store.Description, true, false,
                pwd => { var u = _db.Store.FindUser(user.Login); return u != null && CryptoService.TryUnlock(pwd, u.Envelope) != null; },
                L.T("main.password.currentTitle"), L.F("main.password.currentInfo", ("login", user.Login)))) { WindowStartupLocation = WindowStartupLocation.CenterOwner };
            if (Dialogs.ShowDialog(ask) != true) return;
            currentPassword = ask.Password;
        }
        // Without a user, this changes the store's master password and skips the current-password
        // step.
        var dlg = new MasterPasswordWindow(new MasterPasswordRequest(
            MasterPasswordMode.Change, _db.Store.Description, user != null, remembered,
            Title: user != null ? L.T("main.password.changeTitle") : null,
            Info: user != null ? L.T("main.password.changeInfo") : null,
            Login: user?.Login)) { WindowStartupLocation = WindowStartupLocation.CenterOwner };
        if (Dialogs.ShowDialog(dlg) != true) return;
        try {
            // The new password is wrapped into a new envelope before anything is written.
            var envelope = _db.Crypto.Wrap(dlg.Password!);
            if (user == null) {
                // In master mode, only the store's master envelope is replaced.
                _db.Store.SetMasterEnvelope(envelope);
            } else {
                // Prefers the store's record of the user and falls back to the in-memory one. It
                // clears the forced-change flag and passes both passwords to the store.
                var stored = _db.Store.FindUser(user.Login) ?? user;
                stored.Envelope = envelope;
                stored.MustChangePassword = false;
                _db.Store.SetUserCredentials(stored, dlg.Password!, currentPassword);
                _db.Audit("password.change");
            }
            // Runs after either branch, with the user's choice on remembering the new password.
            _db.PasswordChanged(_config, dlg.Password!, dlg.Remember);
            Dialogs.Info(L.T("main.password.changed"), WindowTitle);
        } catch (Exception ex) {
            ShowError(L.T("main.password.changeFailed"), ex);
        }
    }

    private void Logout() {
        // Active sessions change only the wording of the confirmation message.
        var sessions = AllSessions().Count(s => s.IsActive);
        var message = sessions > 0
            ? L.N("main.logout.confirmWithSessions", sessions)
            : L.T("main.logout.confirm");
        bool ok, forgetPassword = false;
        // The "forget password" option is offered only when a password is remembered.
        if (!_db.HasRememberedPassword(_config)) {
            ok = Dialogs.Ask(message, L.T("main.logout.title"), true);
        } else {
            (ok, forgetPassword) = Dialogs.AskWithOption(message, L.T("main.logout.forgetPassword"), L.T("main.logout.title"), true, false);
        }
        if (!ok) return;
        // Set before RequestClose so the closing path can see that this is a logout.
        LogoutRequested = true;
        var skip = SkipCloseConfirmation;
        // The previous flag value is restored in finally, even if RequestClose throws.
        SkipCloseConfirmation = true; // bez ponownego pytania przy zamykaniu okna
        try { RequestClose(); } finally { SkipCloseConfirmation = skip; }
        // _closed still false means the close was cancelled. The logout flag is reset and the user
        // stays signed in.
        if (!_closed) { LogoutRequested = false; return; } // anulowano – zostajemy zalogowani
        // Sign-out happens only after the window has really closed.
        _db.SignOut(_config, forgetPassword);
        // Sesja tokenowa kończy się na serwerze; w pozostałych trybach wpis do dziennika.
        if (_db.Store is ApiConnectionStore api) api.Logout();
        else _db.Audit("logout");
    }

    // Wygląd / ustawienia -------------------------------------------
    private void ForgetPassword() {
        // Passing null clears the remembered password for this store's key.
        DatabaseSession.RememberPassword(_config, _db.RememberKey, null);
        SetStatus(L.T("main.password.forgotten"));
    }

    private void OpenAppearance() {
        Open("help.appearance");
        // Appearance settings may have changed, so the density binding and the tree icons are
        // refreshed after the dialog.
        OnPropertyChanged(nameof(TreeDensity));
        UpdateTreeIcons();
    }

    private void OpenSettings() {
        // Settings may affect reachability, so the check is started again after the dialog.
        Open("help.settings");
        // Ponowne sprawdzenie osiągalności po zmianie ustawień.
        StartReachabilityCheck();
    }

    // Stan między sesjami --------------------------------------------
    /// <summary>Gdy profil ma zapisany stan, pomijamy domyślne otwieranie przy pierwszym drzewie.</summary>
    public void PrepareViewState() {
        // Marks the tree as initialized ahead of time, so the first tree build skips the default
        // expansion when a saved state exists.
        if (_config.ViewStates.ContainsKey(_db.Store.ProfileKey)) _treeInitialized = true;
    }

    /// <summary>
    /// Does nothing when this profile key has no saved state.
    /// </summary>
    private void RestoreViewState() {
        if (!_config.ViewStates.TryGetValue(_db.Store.ProfileKey, out var state)) return;
        // Saved ids with no tree item are ignored.
        foreach (var id in state.ExpandedNodeIds)
            if (_items.TryGetValue(id, out var item)) item.IsExpanded = true;
        foreach (var id in state.OpenClientCards) {
            var node = _tree.Get(id);
            // Cards reopen only for nodes that still exist, are still clients and are visible to
            // the user.
            if (node is { IsClient: true } && _access.CanSee(node)) OpenClientCard(node, false);
        }
        // The search text is applied before the selection is restored.
        if (!string.IsNullOrEmpty(state.Search)) SearchText = state.Search;
        if (state.SelectedNodeId != null) SelectInTree(state.SelectedNodeId);
    }

    private void SaveViewState() {
        // One state per profile key, replacing any earlier one. Whitespace-only search text is
        // saved as null.
        _config.ViewStates[_db.Store.ProfileKey] = new ViewState {
            SelectedNodeId = SelectedNode?.Id,
            ExpandedNodeIds = _items.Values.Where(i => i.IsExpanded).Select(i => i.Id).ToList(),
            OpenClientCards = OpenCards().Select(c => c.ClientId).ToList(),
            Search = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText
        };
    }

    // Stanowiska ================================================
    public IReadOnlyList<StationInfo> StationsOf(string clientId)
        => _stationsByClient.TryGetValue(clientId, out var list) ? list : [];

    /// <summary>Pozycje drzewa stanowisk według identyfikatora.</summary>
    public IReadOnlyDictionary<string, TreeNodeItem> StationItems => _stationItems;

    /// <summary>Stanowisko zaznaczone w drzewie, jeśli zaznaczona pozycja jest stanowiskiem.</summary>
    public StationInfo? SelectedStation => _selectedItem?.Station;

    /// <summary>Model strony stanowiska.</summary>
    public StationPageModel? StationPage {
        get => _stationPage;
        private set => Set(ref _stationPage, value);
    }

    /// <summary>Czy wyświetlana jest strona stanowiska.</summary>
    public bool ShowsStationPage {
        get => _showsStationPage;
        private set => Set(ref _showsStationPage, value);
    }
    /// <summary>Czy wyświetlana jest strona elementu (a nie stanowiska).</summary>
    public bool ShowsElementPage => ShowsNodePage && !_showsStationPage;

    /// <summary>Otwiera stronę stanowiska dla pozycji będącej stanowiskiem, inaczej stronę elementu.</summary>
    private void ShowItem(TreeNodeItem? item) {
        // A station item gets the station page. Anything else, including null, goes to ShowNode.
        if (item?.Station is { } station) ShowStation(station);
        else ShowNode(item?.Node);
    }

    private void ShowStation(StationInfo station) {
        FlushNotes();
        // Strona stanowiska zastępuje stronę elementu.
        _shownNode = null;
        // Clearing the node fields makes the station page replace the node page.
        _nodePageNode = null;
        var client = StationClient(station)?.Name;
        // The details pane shows the station's properties with the client's name, which is null
        // when the station has no client.
        _view.ShowDetails(new NodeDetails(null, new StationProperties(station, client), false, station.Name, null, "", false, "", false));
        // The page model receives the station commands, so the page's buttons act through the view
        // model.
        StationPage = new StationPageModel(station, client, StationOpenCommand, StationModeCommand, StationRenameCommand,
            StationDeleteCommand, StationManageCommand);
        // The notes badge and the home state are refreshed for the new page.
        UpdateNotesBadge();
        UpdateHome();
    }
}
