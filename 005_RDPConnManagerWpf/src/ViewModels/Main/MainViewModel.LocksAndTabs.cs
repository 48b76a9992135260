using System.IO;
using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Rdp;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Common;
using RDPConnManager.Wpf.Views;
using DatabaseSession = RDPConnManager.Data.DatabaseSession;
using MessageBox = System.Windows.MessageBox;
using MenuItem = System.Windows.Controls.MenuItem;
using UserControl = System.Windows.Controls.UserControl;

namespace RDPConnManager.Wpf.ViewModels.Main;

/// <summary>
///     Main window state — the host counterpart of the WinForms MainForm. Owns the session
///     tabs, the dashboard and the context-aware top menu. The window chrome
///     (theme, bilingual labels, status bar, About, Check-for-updates) comes from
///     <see cref="WindowViewModel" />.
///     <para>
///         This is the biggest window, so it is a partial class, one partial per concern.
///         This one holds the palette sources, the session locks and the session tabs.
///     </para>
/// </summary>
public sealed partial class MainViewModel : WindowViewModel {
    /// <summary>
    ///     Everything the palette can find in this window: every connection by
    ///     name or host (or both at once), credentials, and the window's own commands.
    ///     Commands are listed fresh on each open, so their enabled state reflects the
    ///     window as it is, not as it was.
    /// </summary>
    public List<IPaletteSource> PaletteSources() {
        var sources = new List<IPaletteSource> {
            new DelegatePaletteSource("tree", TreePaletteItems),
            new DelegatePaletteSource("credentials", CredentialPaletteItems),
            new DelegatePaletteSource("commands", CommandPaletteItems),
            new DelegatePaletteSource("content", null, SearchContentAsync)
        };
        if (_db.Store is ApiConnectionStore or DbConnectionStore)
            sources.Add(new DelegatePaletteSource(
                "inventory", null, SearchInventoryAsync));
        AddPaletteSources(sources);
        return sources;
    }

    /// <summary>The API-gated half — the knowledge base rides the same bridge.</summary>
    private void AddPaletteSources(List<IPaletteSource> sources) =>
        sources.Add(new DelegatePaletteSource(
            "knowledge", KnowledgePaletteItems, SearchKnowledgeAsync));

    /// <summary>
    ///     One item per credential in play: its named variants, then the base account.
    /// </summary>
    private List<PaletteItem> CredentialPaletteItems() {
        var items = new List<PaletteItem>();
        var globalScope = L.T("main.palette.credentialGlobal");
        foreach (var cred in _tree.Credentials) {
            ConnectionNode? client = null;
            if (cred.IsGlobal) {
                // Global credentials are listed only for users who may manage them; client
                // credentials need an accessible client node.
                if (!CanManageGlobalCredentials)
                    continue;
            } else {
                var node = _tree.Get(cred.ClientId);
                if (node is not { IsClient: true } || !_access.HasAccess(node))
                    continue;

                client = node;
            }

            // Copied to locals so the run delegate captures ids, not the loop variable or a node
            // that may later be replaced.
            var id = cred.Id;
            var clientId = client?.Id;
            items.Add(CredentialPaletteItem(cred.Name, cred.DisplayUser,
                client?.Name ?? globalScope, m => RunCredential(id, clientId, m)));
        }

        return items;
    }

    /// <summary>One credential, however many palettes ask — notably its own profiles.</summary>
    internal static PaletteItem CredentialPaletteItem(
        string name, string displayUser, string scope, Action<PaletteRunMode> run) =>
        new(PaletteKind.Credential, name,
            L.F("main.palette.credentialDetail",
                ("scope", scope),
                ("user", string.IsNullOrWhiteSpace(displayUser)
                    ? L.T("main.palette.credentialNoUser")
                    : displayUser)),
            "\uE8D7", CredentialBrush, run, null, null, L.T("main.palette.credentialKeywords"));

    private void RunCredential(string credentialId, string? clientId, PaletteRunMode mode) {
        ConnectionNode? client = null;
        if (clientId is not null) {
            // The client is looked up again at run time, since access or the tree may have changed
            // since the palette was listed.
            var node = _tree.Get(clientId);
            if (node is not { IsClient: true } || !_access.HasAccess(node))
                return;

            client = node;
            SelectInTree(client.Id);
            // ShowInTree stops after selecting the client; global credentials have no tree node,
            // so they always open.
            if (mode == PaletteRunMode.ShowInTree)
                return;
        }

        OpenCredentials(client, credentialId);
    }

    /// <summary>
    ///     Asset inventory hosts the user can see. Database installs search the local
    ///     inventory index, limited to the connections the user may open.
    /// </summary>
    public async Task<IReadOnlyList<PaletteItem>> SearchInventoryAsync(string query, CancellationToken cancel) {
        var key = InventoryHostSearch.Normalize(query);
        var store = _db.Store;
        // An empty normalized query gives no results. After an API server once rejected the
        // operation, the API is not asked again for the rest of this view model's life.
        if (key is null
            || store is ApiConnectionStore && _inventorySearchUnsupported)
            return [];

        // Invalidate when the user saved the profile (Refresh bumps this counter).
        var gen = InventoryGeneration.Value;
        // A new inventory generation empties every cached query, so results never outlive a
        // profile save.
        if (gen != _inventoryPaletteGeneration) {
            _inventoryPaletteCache.Clear();
            _inventoryPaletteGeneration = gen;
            // Drop the matcher-side index too, so the next search rehydrates
            // from MainForm's refreshed store.
            if (store is DbConnectionStore dbStore)
                InventoryHostIndex.For(dbStore).Invalidate();
        }
        // A cached result is reused only within InventoryCacheTime; older entries fall through to
        // a fresh search and are overwritten.
        if (_inventoryPaletteCache.TryGetValue(key, out var cached)
            && DateTime.UtcNow - cached.Stamp < InventoryCacheTime)
            return InventoryItems(cached.Hits);

        // Only the database path needs a local allow-list of openable non-folder nodes. The API
        // store is given null and does its own filtering.
        var allowed = store is ApiConnectionStore
            ? null
            : _tree.Nodes.Values.Where(n => !n.IsFolder && _access.HasAccess(n))
                .ToDictionary(n => n.Id, n => n.Name, StringComparer.Ordinal);

        List<InventoryHostHit> hits;
        hits = await Task.Run(() => {
            try {
                return store switch {
                    ApiConnectionStore api => api.SearchInventoryHosts(key!, InventoryHitsLimit),
                    DbConnectionStore db =>
                        InventoryHostSearch.Search(
                            InventoryHostIndex.For(db).Current(db),
                            key!,
                            id => allowed!.TryGetValue(id, out var name) ? (name, null) : (ValueTuple<string, string?>?)null,
                            InventoryHitsLimit),
                    _ => new List<InventoryHostHit>()
                };
            } catch (Exception e)
                when (FavoritesSync.IsUnknownOperation(e)) {
                // An unknown-operation error from the server latches the flag checked above and
                // yields no hits instead of an error.
                _inventorySearchUnsupported = true;
                return new List<InventoryHostHit>();
            }
        }, cancel);

        // Checked again after the search so a cancelled query never writes into the cache.
        cancel.ThrowIfCancellationRequested();
        // A crude size cap: once there are more than 64 keys the whole cache is emptied, not
        // trimmed.
        if (_inventoryPaletteCache.Count > 64) _inventoryPaletteCache.Clear();
        _inventoryPaletteCache[key] = (DateTime.UtcNow, hits);
        return InventoryItems(hits);
    }

    private List<PaletteItem> InventoryItems(IEnumerable<InventoryHostHit> hits) {
        var items = new List<PaletteItem>();
        foreach (var hit in hits) {
            var node = _tree.Get(hit.NodeId);
            // Hits are filtered again against the current tree and access rights, because cached
            // hits may predate a move, deletion or access change.
            if (node is null || node.IsFolder || !_access.HasAccess(node)) continue;

            var (icon, brush) = NodeVisuals.For(node);
            // The folder crumb, so two hosts that share a name never read twice.
            var crumb = string.Join("  ›  ", _tree.Ancestors(node).Reverse().Select(a => a.Name));
            var fieldLabel = InventoryFieldLabel(hit.Field);
            var detail = crumb.Length == 0
                ? L.F("main.palette.inventoryDetailNoPath", ("field", fieldLabel), ("value", hit.Value))
                : L.F("main.palette.inventoryDetail", ("field", fieldLabel), ("value", hit.Value), ("path", crumb));
            items.Add(new PaletteItem(PaletteKind.Inventory, node.Name, detail,
                icon, brush, m => RunNode(node, m), node.Host,
                keywords: hit.Value) { NodeId = node.Id });
        }

        return items;
    }
    /// <summary>A matched inventory field, translated.</summary>
    public static string InventoryFieldLabel(string field) => field switch {
        "ip" => L.T("main.palette.field.ip"),
        "serial" => L.T("main.palette.field.serial"),
        "mac" => L.T("main.palette.field.mac"),
        "computer" => L.T("main.palette.field.computer"),
        "model" => L.T("main.palette.field.model"),
        "manufacturer" => L.T("main.palette.field.manufacturer"),
        "os" => L.T("main.palette.field.os"),
        _ => field
    };

    /// <summary>
    ///     One session per machine, seen from the launching pc. Direct database installs
    ///     keep the single-write-access rule — their one shared table cannot carry locks.
    /// </summary>
    private bool LocksSupported => Api?.Supports62 == true;

    /// <summary>
    ///     Take the connection's lock — or name who holds it — before a launcher mints its
    ///     one-use token. False means the launch must not go ahead: the warning ended it, or
    ///     the holder won. Used by folder open-all, jump-to-machine and bookmarks as well,
    ///     so every way in takes the same lock.
    /// </summary>
    private bool AcquireSessionLock(ConnectionNode node, bool alreadyWarned) {
        // Without lock support, without an API, or for a folder there is nothing to take, so the
        // launch goes ahead unlocked.
        if (!LocksSupported || Api is not { } api || node.IsFolder) return true;

        SessionLockResult result;
        try {
            result = api.AcquireSessionLock(node.Id, "program", false, null);
        } catch (InvalidOperationException ioe) when (ApiErrors.IsUnknownMethod(ioe)) {
            // An older server: it never locks anything, so connecting locks nothing either.
            return true;
        } catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException or IOException
            or HttpRequestException) {
            // A failed lock request does not block the connection: it is reported in the status
            // bar and the launch proceeds without a lease.
            SetStatus(L.F("audit62.ui.lockFailed", ("error", e.Message)), true);
            return true;
        }

        if (!result.Allowed) {
            if (!ConfirmLocked(node, result)) return false;
            try {
                // The second call passes true to take over; it is only reached after the user
                // chose Take over in ConfirmLocked.
                result = api.AcquireSessionLock(node.Id, "program", true, null);
            } catch (Exception e)
                when (e is InvalidOperationException or UnauthorizedAccessException or IOException
                    or HttpRequestException) {
                // A failed takeover stops the launch, unlike a failed first acquire, because the
                // machine is known to be held by someone else.
                Dialogs.Warning(L.F("audit62.ui.takeOverFailed", ("error", e.Message)), WindowTitle);
                return false;
            }

            if (!result.Allowed) {
                // Takeover relevant roles can always take over; this is a racing acquire.
                Dialogs.Warning(result.Message ?? L.T("audit62.ui.lockedTitle"), WindowTitle);
                return false;
            }

            SetStatus(L.F("audit62.ui.tookOver", ("name", node.Name), ("count", result.Holders.Count)),
                false);
        } else if (result.Policy == ConcurrencyPolicy.Warn && result.Holders.Count > 0 && !alreadyWarned
            && !ConfirmConcurrent(node, result)) {
            // The user declined to join a machine others already hold, so the lease just granted
            // is handed straight back.
            ReleaseLock(result.LeaseId);
            return false;
        }

        // A lease is parked as pending until a session claims it through TakePendingLock. An older
        // pending lease for the same node is released first so it is not left orphaned on the
        // server.
        if (result.LeaseId is { } leaseId) {
            if (_pendingLocks.Remove(node.Id, out var old)) ReleaseLock(old.Lease);
            _pendingLocks[node.Id] = (leaseId, DateTime.Now);
        }

        return true;
    }

    /// <summary>
    ///     The lease a launcher minted becomes this session's to renew and release.
    ///     Null when nothing was locked.
    /// </summary>
    private string? TakePendingLock(string nodeId) {
        // Moving the lease from pending to the session set is what keeps it renewed after the
        // 120-second pending window in RenewSessionLocksAsync.
        if (!_pendingLocks.Remove(nodeId, out var pending)) return null;

        _sessionLocks.Add(pending.Lease);
        return pending.Lease;
    }

    /// <summary>Hand a lease back. Called off the UI thread; the server's sweeper is the backstop anyway.</summary>
    private void ReleaseLock(string? leaseId) {
        if (leaseId is null || Api is not { } api) return;

        // Fire-and-forget, so neither a slow server nor an exception ever blocks or surfaces on
        // the caller's thread.
        _ = Task.Run(() => {
            try {
                api.ReleaseSessionLock(leaseId);
            } catch (Exception) {
                // Best effort — the sweeper ends the lease within a minute.
            }
        });
    }

    private bool ConfirmLocked(ConnectionNode node, SessionLockResult result) {
        var message = result.Message + "\n\n" + HoldersText(result);
        if (!result.CanTakeOver) {
            Dialogs.Choose(L.T("audit62.ui.lockedTitle"),
                L.F("audit62.ui.lockedHeading", ("name", node.Name)), message,
                DialogKind.Warning, [L.T("common.close")], 0, 0);
            return false;
        }

        return Dialogs.Choose(L.T("audit62.ui.lockedTitle"),
            L.F("audit62.ui.lockedHeading", ("name", node.Name)), message + "\n\n" + L.T("audit62.ui.takeOverHint"),
            DialogKind.Warning, [L.T("audit62.ui.takeOver"), L.T("common.cancel")], 1, 1) == 0;
    }

    private bool ConfirmConcurrent(ConnectionNode node, SessionLockResult result) =>
        Dialogs.Choose(L.T("audit62.ui.warnTitle"),
            L.F("audit62.ui.warnHeading", ("name", node.Name)), HoldersText(result), DialogKind.Warning,
            [L.T("main.busy.connectAnyway"), L.T("common.cancel")], 1, 1) == 0;

    private static string HoldersText(SessionLockResult result) => string.Join("\n",
        result.Holders.OrderBy(h => h.Since, StringComparer.Ordinal).Select(h =>
            L.F(h.SameAccount ? "audit62.ui.holderAccount" : "audit62.ui.holder",
                ("user", h.UserLabel), ("since", h.SinceLocal), ("kind", KindText(h.Kind)),
                ("machine", h.Machine ?? "–"), ("host", h.NodeName ?? ""))));

    private static string KindText(string kind) => L.T(kind switch {
        "tunnel" => "audit62.lock.kindTunnel",
        "web" => "audit62.lock.kindWeb",
        "station" => "audit62.lock.kindStation",
        "session" => "audit62.lock.kindSession",
        _ => "audit62.lock.kindProgram"
    });

    /// <summary>
    ///     Renew every lease this program holds, drop the ones the server no
    ///     longer has — taken over, ended, or gone stale — and drop pendings whose card was
    ///     never saved. One batched request for all of them. Off the UI thread; timer beat.
    /// </summary>
    private async Task RenewSessionLocksAsync() {
        if (!LocksSupported || Api is not { } api) return;

        // A pending lease older than 120 seconds was never claimed by a session, so it is dropped
        // and released instead of being renewed forever.
        foreach (var pair in _pendingLocks.Where(p => DateTime.Now - p.Value.Since > TimeSpan.FromSeconds(120))
                     .ToList()) {
            _pendingLocks.Remove(pair.Key);
            ReleaseLock(pair.Value.Lease);
        }

        // A lease this install no longer runs has no host to report to — forget it silently.
        var mine = MySessionIds();
        // Leases are only dropped here, not released, because their host session is no longer
        // running in this install.
        _sessionLocks.RemoveWhere(id => !mine.Contains(id));

        // Both claimed and still-pending leases go in the one batched renew request.
        var ids = _sessionLocks.Concat(_pendingLocks.Values.Select(p => p.Lease)).ToList();
        if (ids.Count == 0) return;

        List<SessionLockLost> lost;
        try {
            // Any renew failure is swallowed; the next timer beat tries again, and the leases stay
            // tracked meanwhile.
            lost = await Task.Run(() => api.RenewSessionLocks(ids));
        } catch (Exception) {
            return;
        }

        foreach (var entry in lost) OnLockLost(entry.LeaseId, entry.NodeName, entry.Message);
    }

    /// <summary>A live notice that an administrator took a program session's lock over.</summary>
    private void OnSessionLockTaken(ServerEvent e) {
        if (e.RequestId is not { } leaseId) return;

        // Only events for a lease this program holds, claimed or pending, count as a loss here.
        if (_sessionLocks.Contains(leaseId) || _pendingLocks.Values.Any(p => p.Lease == leaseId))
            OnLockLost(leaseId, e.NodeName, ServerEventTexts.Text(e));
    }

    /// <summary>
    ///     The host is gone: close the connection it opened, say so once, and forget it.
    ///     Renew and event can both report the same loss — only the first acts.
    /// </summary>
    private void OnLockLost(string leaseId, string? nodeName, string? message) {
        // The lost-lease set makes this idempotent. A renew and a live event reporting the same
        // lease produce one disconnect and one dialog, not two.
        if (!_lostLocks.Add(leaseId)) return;

        _sessionLocks.Remove(leaseId);
        foreach (var pair in _pendingLocks.Where(p => p.Value.Lease == leaseId).ToList())
            _pendingLocks.Remove(pair.Key);

        // Disconnecting the session holding the lost lease ends the connection it opened. If no
        // registered session holds it, the default key is null and nothing is disconnected.
        _registeredSessions.FirstOrDefault(kv => kv.Value == leaseId).Key?.Disconnect();

        var text = message ?? L.F("audit62.lock.takenNotice", ("name", nodeName), ("by", "?"));
        SetStatus(text, true);
        Dialogs.Warning(text, L.T("audit62.ui.lostTitle"));
    }

    private void WireSessions() {
        // No session time any more — the idle timer is the only thing left.
        _heartbeatTimer.Tick += (_, _) => Heartbeat();
        _heartbeatTimer.Start();

        if (Api is not null) {
            _presenceTimer.Tick += (_, _) => {
                RefreshActiveSessions();
                // A new pooled station claim would otherwise wait for the
                // next foreground resume.
                LoadTunnels();
            };
            _presenceTimer.Start();
        }
    }

    /// <summary>Which tab is displayed — an open session or the dashboard.</summary>
    public SessionTab? SelectedTab {
        get => _selectedTab;
        set {
            // Nothing else runs when the value is unchanged, so reselecting the current tab does
            // not refocus the session.
            if (!Set(ref _selectedTab, value)) return;

            OnPropertyChanged(nameof(IsHomeVisible));
            UpdateHome();
            if (value?.Session is { } session) _view.FocusSession(session);

            RelayCommand.Refresh();
        }
    }

    /// <summary>True once at least one session tab is open, so the tab strip can show.</summary>
    public bool HasTabs => Tabs.Count > 0;

    /// <summary>True when the Home screen is the active tab; false once a session is focused.</summary>
    public bool IsHomeVisible => _selectedTab == null;

    public string MonitorText {
        get => _monitorText;
        private set => Set(ref _monitorText, value);
    }

    /// <summary>Register a tab and focus it.</summary>
    public void AddTab(SessionTab tab) {
        Tabs.Add(tab);
        OnPropertyChanged(nameof(HasTabs));
        SelectedTab = tab;
        UpdateTabTunnels();
    }

    /// <summary>
    ///     Remove a tab. A session tab is disposed — which ends its RDP session — on every
    ///     removal, including an explicit close.
    /// </summary>
    public void RemoveTab(SessionTab tab, bool toDashboard = false) {
        if (!Tabs.Contains(tab)) return;

        // One direction, always: the tab leaves the registry before its surface
        // goes away, so a close the session starts itself is free of the lease again.
        if (tab.Session is { } session) UnregisterSession(session);

        var index = Tabs.IndexOf(tab);
        var wasSelected = ReferenceEquals(tab, _selectedTab);
        // The field is cleared directly, without the setter, so no focus or home update fires for
        // a tab being torn down.
        if (wasSelected) _selectedTab = null;
        Tabs.Remove(tab);
        _view.DisposeTabContent(tab);
        tab.Closed?.Invoke();

        if (wasSelected && toDashboard) {
            OnPropertyChanged(nameof(SelectedTab));
            ShowDashboard();
            OnPropertyChanged(nameof(IsHomeVisible));
        } else if (wasSelected) {
            // Selection moves to the tab that slid into the removed index, or to the new last tab.
            // With no tabs left, Home shows.
            _selectedTab = Tabs.Count > 0 ? Tabs[Math.Min(index, Tabs.Count - 1)] : null;
            OnPropertyChanged(nameof(SelectedTab));
            OnPropertyChanged(nameof(IsHomeVisible));
            UpdateHome();
            if (_selectedTab?.Session is { } next) _view.FocusSession(next);
        }

        OnPropertyChanged(nameof(HasTabs));
        UpdateTreeIcons();
        RelayCommand.Refresh();
    }

    /// <summary>
    ///     Close one tab behind its own ×. A card first goes through its own
    ///     close handling — the save-before-leave asking the card owns. Connection
    ///     sessions go through <see cref="IClientSession.RequestClose" /> — confirm-or-disconnect,
    ///     then Closed — instead of the ViewModel's blunt tab removal.
    /// </summary>
    public void CloseTab(SessionTab tab) {
        if (tab == null)
            return;

        if (tab.Card is { } card) {
            // Going away and never saving loses the draft — ask first, the card's own rule.
            if (card.IsDirty) {
                var choice = Dialogs.AskYesNoCancel(L.T("main.close.unsavedCard"), WindowTitle);
                // Cancel keeps the tab open, and so does a failed save after Yes. No discards the
                // draft.
                if (choice is null || (choice == true && !card.Save()))
                    return;
            }

            RemoveTab(tab, true);
            return;
        }

        if (tab.Session is { } session) {
            // The session is unregistered here as well, so its lease is free before Disconnect
            // may close it asynchronously.
            UnregisterSession(session);
            session.Disconnect();
            return;
        }

        if (tab.CanClose != null && !tab.CanClose())
            return;

        RemoveTab(tab);
    }

    private void CloseAllSessions() {
        foreach (var tab in Tabs.Where(t => t.Kind is SessionTabKind.Connection or SessionTabKind.Sql).ToList())
            CloseTab(tab);
    }

    /// <summary>Close every session tab but one — the right-click "Close others".</summary>
    public void CloseTabs(SessionTab? keep) {
        if (keep != null && !Tabs.Contains(keep))
            keep = null;

        // The kept tab is brought forward so any save prompt appears with the window in a sensible
        // state.
        if (keep != null)
            SelectedTab = keep; // so a save-prompt on a card is in view

        foreach (var other in Tabs.Where(t => !ReferenceEquals(t, keep)).ToList()) {
            // An earlier close can remove other tabs as a side effect, so each tab is checked
            // again before it is closed.
            if (!Tabs.Contains(other))
                continue;

            if (other.Card is { IsDirty: true })
                SelectedTab = other; // only a dirty card can stop the close below

            CloseTab(other);

            // A refused save on a card: halt.
            if (other.Card != null && Tabs.Contains(other))
                return;
        }

        if (keep != null && Tabs.Contains(keep))
            SelectedTab = keep;
    }

    /// <summary>Context flags for the tab menu.</summary>
    public TabMenuState GetTabMenuState(SessionTab? tab) {
        var session = tab?.Session;
        return new TabMenuState(
            session is not null,
            session?.State == RdpSessionState.Connected,
            IsRecording(session));
    }
}
