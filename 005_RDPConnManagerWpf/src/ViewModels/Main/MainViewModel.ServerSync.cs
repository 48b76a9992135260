using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using RDPConnManager.Core;
using RDPConnManager.Data;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Common;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.ViewModels.Messages;
using RDPConnManager.Wpf.Services.RemoteTools;
using RDPConnManager.Wpf.Services.Knowledge;

namespace RDPConnManager.Wpf.ViewModels.Main;

public sealed partial class MainViewModel : WindowViewModel
{
    /// <summary>
    /// The remote that holds the account favorites: the HTTP API unless another remote was set.
    /// Setting it starts the account sync over from scratch.
    /// </summary>
    public RDPConnManager.Data.IFavoritesRemote? FavoritesRemote
    {
        get => _favoritesRemote ?? Api;
        // Clearing the cached sync rebuilds it lazily against the new remote. Resetting the flags
        // means nothing is pushed to the new remote before it has been read or found offline.
        set { _favoritesRemote = value; _favoritesSync = null; _favoritesPulled = _favoritesOffline = false; }
    }

    /// <summary>
    /// This is null when no remote exists, which makes the profile serverless.
    /// </summary>
    public RDPConnManager.Data.FavoritesSync? FavoritesAccount => _favoritesSync ??=
        FavoritesRemote is { } remote
            ? new RDPConnManager.Data.FavoritesSync(Favorites, remote, _config, _db.Store.ProfileKey,
                _db.UserLogin ?? Environment.UserName, SaveFavoritesConfig)
            : null;

    /// <summary>Saves the config that holds the favorites sync state; a failure is reported,
    /// not thrown.</summary>
    private void SaveFavoritesConfig()
    {
        try { _config.Save(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { SetStatus(L.F("main.favoritesSync.saveFailed", ("error", exception.Message)), isError: true); }
    }

    /// <summary>The one place a favorite gesture lands: the local store has already been saved by
    /// whoever performed it, so the rest is only bookkeeping - once the account has been read (or
    /// found offline), mark the change and schedule a push. Before that first read a mutation of an
    /// empty or stale store must not diff away the server's groups.</summary>
    private void OnLocalFavoritesSaved()
    {
        // Pushing only after the first read (or after the server was found offline) keeps an empty
        // or stale local store from overwriting the account. The config is saved either way, so
        // the sync state survives a restart.
        if (FavoritesAccount is { Unsupported: false } sync && (_favoritesPulled || _favoritesOffline))
        { sync.MarkChanged(); ScheduleFavorites(FavoritesPushDelay); }
        SaveFavoritesConfig();
    }

    /// <summary>For a serverless profile there is nothing: the local store is the whole truth.</summary>
    private void StartFavoritesSync()
    {
        if (FavoritesAccount is null) { return; }
        // This is fire-and-forget. Failures surface through the pull result and status, not to the
        // caller.
        _ = SyncFavoritesFromAccountAsync();
    }

    public async Task<FavoritesPullResult> SyncFavoritesFromAccountAsync()
    {
        if (FavoritesAccount is not { } sync) { return FavoritesPullResult.NoChange; }
        // A second caller while a pull or push is running does not overlap it. It reschedules
        // through the timer instead, so the work is deferred, not lost.
        if (_favoritesBusy) { ScheduleFavorites(FavoritesPushDelay); return FavoritesPullResult.NoChange; }
        _favoritesBusy = true;
        FavoritesPullResult result;
        try { result = await sync.PullAsync(); }
        finally { _favoritesBusy = false; }
        // The window may have closed during the await. The result is still returned, but no status
        // or timer is touched.
        if (_closed) { return result; }
        switch (result)
        {
            case FavoritesPullResult.Changed:
                _favoritesPulled = true;
                _favoritesOffline = false;
                PruneFavorites();
                OnFavoritesChanged();
                SetStatus(L.T("main.favoritesSync.loaded"), isError: false);
                break;
            case FavoritesPullResult.NoChange:
                _favoritesPulled = true;
                _favoritesOffline = false;
                break;
            case FavoritesPullResult.NeedsPush:
                _favoritesPulled = true;
                _favoritesOffline = false;
                // The pull found local changes the server lacks. The busy flag was already cleared
                // in the finally block above, so this push is not refused as concurrent.
                await PushFavoritesAsync();
                break;
            case FavoritesPullResult.Unsupported:
                ShowFavoritesUnsupported();
                break;
            case FavoritesPullResult.Failed:
                // Being offline still lets local gestures mark changes and schedule pushes, and
                // the pull is retried after the retry delay.
                _favoritesOffline = true;
                ScheduleFavorites(FavoritesRetryDelay);
                break;
        }
        return result;
    }

    public async Task<bool> PushFavoritesAsync()
    {
        if (FavoritesAccount is not { } sync) { return false; }
        if (_favoritesBusy) { ScheduleFavorites(FavoritesPushDelay); return false; }
        _favoritesBusy = true;
        bool ok;
        try { ok = await sync.PushAsync(); }
        finally { _favoritesBusy = false; }
        if (_closed) { return ok; }
        if (sync.Unsupported) { ShowFavoritesUnsupported(); }
        else if (!ok) { SetStatus(L.T("main.favoritesSync.savedLocally"), isError: true); ScheduleFavorites(FavoritesRetryDelay); }
        else if (sync.Pending) { ScheduleFavorites(FavoritesPushDelay); }
        return ok;
    }

    /// <summary>The account favorites changed somewhere else: this process's own writes are
    /// filtered by their request id, so what arrives replaced the server's list - read it back.
    /// While something local is pending, the pull waits for its echo.</summary>
    private void OnFavoritesChangedOnServer(ServerEvent e)
    {
        // While a local change is pending, pulling now would replace it with the server's older
        // list. The pull waits until the push's own echo has been filtered out.
        if (FavoritesAccount is not { } sync || sync.Unsupported || sync.IsOwnStamp(e.RequestId)
            || sync.Pending) { return; }
        _ = SyncFavoritesFromAccountAsync();
    }

    private void ShowFavoritesUnsupported()
    {
        if (_favoritesUnsupportedShown) { return; }
        _favoritesUnsupportedShown = true;
        SetStatus(L.T("main.favoritesSync.unsupported"), isError: false);
    }

    private void ScheduleFavorites(TimeSpan delay)
    {
        if (_closed) { return; }
        if (_favoritesTimer is null)
        {
            _favoritesTimer = new DispatcherTimer();
            // The handler is attached only once, when the timer is created. It stops the timer
            // first so each schedule fires once. Until a pull has succeeded, it retries the pull
            // rather than pushing.
            _favoritesTimer.Tick += async (_, _) =>
            {
                _favoritesTimer!.Stop();
                if (!_favoritesPulled) { await SyncFavoritesFromAccountAsync(); }
                else { await PushFavoritesAsync(); }
            };
        }
        // The timer is single-shot and reused, so a new call replaces any pending schedule. The
        // last delay asked for wins, e.g. a push delay replaces a pending retry delay.
        _favoritesTimer.Stop();
        _favoritesTimer.Interval = delay;
        _favoritesTimer.Start();
    }

    private void StopFavoritesSync()
    {
        _favoritesTimer?.Stop();
        // Pending changes get one last push, bounded to three seconds so closing cannot hang.
        if (_favoritesSync is { Pending: true } sync) { sync.PushBeforeExit(TimeSpan.FromSeconds(3)); }
    }

    #region Tree status icons

    public bool TreeStatusIcons
    {
        get => WpfSettings.Current.TreeStatusIcons;
        set
        {
            if (WpfSettings.Current.TreeStatusIcons == value) { return; }
            WpfSettings.Current.TreeStatusIcons = value;
            WpfSettings.Current.Save();
            OnPropertyChanged(nameof(TreeStatusIcons));
            SetStatus(L.T(value ? "remote.treeIcons.on" : "remote.treeIcons.off"), isError: false);
            // States are only reloaded when turning badges on. Badges are reapplied to every item
            // either way, so turning them off clears them.
            if (value) { RefreshInventoryStates(); }
            foreach (var item in _items.Values) { ApplyStatusBadges(item); }
        }
    }

    public ICommand ToggleTreeStatusIconsCommand
        => _toggleTreeStatusIconsCommand ??= new RelayCommand(() => TreeStatusIcons = !TreeStatusIcons, null);

    private void StartInventorySchedule()
    {
        RemoteToolsData.InventorySaved += OnInventorySaved;
        // Without scheduler support the field stays null. StopInventorySchedule tolerates that.
        try { _inventoryScheduler = InventoryScheduler.Start(_view!.Host); }
        catch (NotSupportedException) { }
    }

    private void StopInventorySchedule()
    {
        RemoteToolsData.InventorySaved -= OnInventorySaved;
        _inventoryScheduler?.Dispose();
        _inventoryScheduler = null;
    }

    /// <summary>
    /// The event may arrive off the UI thread. The node id is ignored and every state is refreshed.
    /// </summary>
    private void OnInventorySaved(string nodeId) => _view!.OnUiThread(RefreshInventoryStates);

    /// <summary>Folders, locked nodes and a switched-off setting show no badges.</summary>
    private void ApplyStatusBadges(TreeNodeItem item)
    {
        var node = item.Node;
        if (!TreeStatusIcons || node.IsFolder || node.Locked)
        {
            item.DiskBadge = item.InventoryBadge = item.CredentialBadge = item.BackupBadge = null;
            return;
        }
        _inventoryStates.TryGetValue(node.Id, out var state);
        var summary = _inventorySummary;
        // Without an inventory summary there are no disk, inventory or backup badges, but the
        // credential badge still shows.
        item.DiskBadge = summary is null ? null : InventoryBadges.Disk(state, summary.WarnPercent, summary.CriticalPercent);
        item.InventoryBadge = summary is null ? null : InventoryBadges.Inventory(state, summary.Enabled, summary.IntervalDays, DateTime.UtcNow);
        item.CredentialBadge = InventoryBadges.Credential(_tree, node);
        item.BackupBadge = summary is null ? null : BackupBadges.Backup(state, _tree.ClientOf(node)?.Client);
    }

    #endregion

    #region Knowledge

    private void ShowKnowledgeHint(ConnectionNode node)
    {
        if (!WpfSettings.Current.KnowledgeHints || _closed) { return; }
        try { Features.Open("knowledge.hint", Context(node, null, null)); }
        catch (NotSupportedException) { }
    }

    /// <summary>The articles already indexed; the index refreshes itself in the background.</summary>
    private IEnumerable<PaletteItem> KnowledgePaletteItems()
    {
        var store = _db.Store;
        var articles = KnowledgeIndex.Cached(store);
        // This refresh is fire-and-forget. The palette gets the cached list now, and newer
        // articles appear on the next open.
        _ = KnowledgeIndex.GetAsync(store);
        return articles.Select(article => KnowledgePaletteItem(article)).OfType<PaletteItem>().ToList();
    }

    /// <summary>Full-text hits in the article contents; hits whose title or tags already match
    /// are left to the indexed list.</summary>
    private async Task<IReadOnlyList<PaletteItem>> SearchKnowledgeAsync(string query, CancellationToken cancel)
    {
        var store = _db.Store;
        List<ContentHit> hits;
        // The search runs off the UI thread and is capped at 50 hits. Expected store errors give
        // an empty result, while cancellation still propagates.
        try { hits = await Task.Run(() => store.SearchKb(query, 50), cancel); }
        catch (Exception exception) when (exception is not OperationCanceledException && KnowledgeErrors.IsExpected(exception))
        { return Array.Empty<PaletteItem>(); }
        // The search may finish after the token was cancelled, so a stale query's results are
        // dropped here.
        cancel.ThrowIfCancellationRequested();
        var items = new List<PaletteItem>();
        foreach (var hit in hits)
        {
            // The indexed list already shows articles whose title or tags match, so this skips
            // them to avoid duplicates.
            if (RDPConnManager.Models.ContentSearch.ContainsAll(hit.Title + " " + hit.Field, query)) { continue; }
            var article = new KbArticle { Id = hit.Id, ClientId = hit.ClientId, NodeId = hit.EntityId, Title = hit.Title, Tags = hit.Field };
            if (KnowledgePaletteItem(article, hit.Snippet) is { } item) { items.Add(item); }
        }
        return items;
    }

    private PaletteItem? KnowledgePaletteItem(KbArticle article) => KnowledgePaletteItem(article, null);

    /// <summary>An article the user may see: its client must exist, and either the client or the
    /// node it is attached to must be accessible.</summary>
    private PaletteItem? KnowledgePaletteItem(KbArticle article, string? snippet)
    {
        if (_tree.Get(article.ClientId) is not { IsClient: true } client) { return null; }
        var node = article.NodeId is not null ? _tree.Get(article.NodeId) : null;
        // Access to either the client or the attached node is enough.
        if (!_access.HasAccess(client) && (node is null || !_access.HasAccess(node))) { return null; }
        var place = node is null ? client.Name : client.Name + "  ›  " + node.Name;
        var tags = string.Join(" ", article.TagList.Select(t => "#" + t));
        var detail = !string.IsNullOrEmpty(snippet) ? place + "  ·  " + snippet
            : tags.Length > 0 ? place + "  ·  " + tags
            : place;
        // Only ids are captured, so running the item re-resolves them against the tree as it is
        // then.
        var articleId = article.Id;
        var clientId = client.Id;
        var nodeId = node?.Id;
        return new PaletteItem(PaletteKind.Knowledge, article.Title, detail, "\uE82D", KnowledgeBrush,
            mode => RunKnowledge(articleId, clientId, nodeId, mode), null, null, article.Tags + " " + client.Name);
    }

    private void RunKnowledge(string articleId, string clientId, string? nodeId, PaletteRunMode mode)
    {
        if (_tree.Get(clientId) is not { IsClient: true } client) { return; }
        // If the node is gone or not accessible, the article opens on its client.
        var target = nodeId is not null && _tree.Get(nodeId) is { } node && _access.HasAccess(node) ? node : client;
        if (mode == PaletteRunMode.ShowInTree)
        {
            SelectInTree(target.Id);
            return;
        }
        Features.OpenKnowledge(_view!.Host, target, articleId);
    }

    #endregion

    /// <summary>Live events from the HTTP API: polled on a background thread, handled on the
    /// UI thread.</summary>
    public event Action<IReadOnlyList<ServerEvent>>? ServerEvents;

    private void InitApiFeatures()
    {
        if (Api is null) { return; }

        _hostHealthTimer.Tick += (_, _) => RefreshHostHealth();
    }

    /// <summary>The UI has loaded: the API features - tunnels, live events, favorites, host health.</summary>
    public void OnContentRendered()
    {
        // Without the HTTP API none of these features start.
        if (Api is null) { return; }
        LoadTunnels();
        StartLiveEvents();
        StartFavoritesSync();
        ChatThreadViewModel.AskForHelp = AskForHelp;
        RefreshHostHealth();
        _hostHealthTimer.Start();
        StartStationRefresh();
        CheckForUpdate(manual: false);
    }

    /// <summary>Pulls shared configuration from the connected store and applies it - so changes
    /// saved from another instance reach this one live, before its next save could overwrite
    /// them. Nothing is applied while a row is being edited.</summary>
    private async void SyncFromSharedStore()
    {
        // This guard prevents overlapping syncs. Skipping while editing keeps the store's data
        // from landing in a row mid-edit.
        if (_syncing || IsEditingAnything()) { return; }
        _syncing = true;
        var db = _db;
        (AccessPolicy? access, List<ConnectionNode>? nodes, List<SharedCredential>? credentials) data;
        try
        {
            data = await Task.Run(() =>
            {
                var access = db.LoadAccess();
                return (access,
                    access is null ? null : db.Store.LoadAll(),
                    access is null ? null : LoadCredentials(db.Store));
            });
        }
        catch (Exception exception)
        {
            _syncing = false;
            if (!_closed) { SetStatus(L.F("main.live.syncFailed", ("error", exception.Message)), isError: false); }
            return;
        }
        _syncing = false;
        // A null access policy also leaves the nodes null, so nothing is applied when access could
        // not be loaded or applied.
        if (_closed || !ApplyAccess(data.access) || data.Item2 is not { } nodes) { return; }
        // Touching an edited row would mean rows refusing their contents.
        if (IsEditingAnything()) { return; }
        if (data.Item3 is { } credentials) { _tree.SetCredentials(credentials); }
        ApplySharedNodes(nodes);
    }

    private bool IsEditingAnything()
        => _view.IsEditingDetails || _items.Values.Any(i => i.IsEditing)
           || _stationItems.Values.Any(i => i.IsEditing);

    /// <summary>Applies a fresh node list only when something actually changed - the sync
    /// must not jitter the tree while nothing does.</summary>
    private void ApplySharedNodes(List<ConnectionNode> nodes)
    {
        try
        {
            // The access signature is included, so a change to access alone still rebuilds the
            // tree.
            var signature = Signature(nodes) + AccessSignature();
            if (signature == _dataSignature) { return; }
            _tree.Load(nodes);
            _access.Recompute(_tree);
            // The signature is stored only after a successful load, so a failed apply is retried
            // on the next sync.
            _dataSignature = signature;
            RebuildTree(SelectedNode?.Id);
            // The shared store is the one truth - the open cards follow it.
            foreach (var card in OpenCards()) { card.ReloadAll(force: false); }
            SetStatus(L.F("main.live.synced", ("at", DateTime.Now)), isError: false);
        }
        catch (Exception exception)
        { SetStatus(L.F("main.live.syncFailed", ("error", exception.Message)), isError: false); }
    }

    private void StartLiveEvents()
    {
        if (Api is null || _liveCancel is not null) { return; }
        _liveCancel = new CancellationTokenSource();
        var cancel = _liveCancel.Token;
        _ = Task.Run(async () =>
        {
            ApiEventChannel? channel = null;
            while (!cancel.IsCancellationRequested)
            {
                try
                {
                    // After a failure the channel is reopened lazily on the next round.
                    channel ??= Api.OpenEvents();
                    var events = channel.Poll(cancel);
                    if (events.Count > 0) { _view!.OnUiThread(() => HandleServerEvents(events)); }
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested) { break; }
                catch (Exception exception)
                {
                    channel = null; // fresh connection next round
                    // Waits two seconds after an unauthorized error and fifteen seconds after any
                    // other failure before reconnecting.
                    try { await Task.Delay(exception is UnauthorizedAccessException ? 2000 : 15000, cancel); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }, cancel);
    }

    #region Favorites

    private void ToggleFavorite(ConnectionNode? node)
    {
        if (node is null) { return; }
        var added = Favorites.Toggle(node.Id);
        SetStatus(added ? L.F("main.favorites.added", ("name", node.Name))
                        : L.F("main.favorites.removed", ("name", node.Name)), isError: false);
        OnFavoritesChanged();
    }

    private void AddSelectedToFavorites(string? groupId)
    {
        if (SelectedNode is { } node) { AddToFavorites(node, groupId); }
    }

    private void AddToFavorites(ConnectionNode node, string? groupId)
    {
        Favorites.Add(node.Id, Favorites.Group(groupId)?.Id);
        SetStatus(L.F("main.favorites.addedTo", ("group", GroupLabel(groupId)), ("name", node.Name)), isError: false);
        OnFavoritesChanged();
    }

    /// <summary>The drop position a gesture would mean: a group only reorders among groups, before
    /// or after by the half it lands on; a favorite goes into a group row, or before or after
    /// another favorite.</summary>
    public FavoriteDropPosition FavoriteDropPositionFor(FavoriteRow? source, FavoriteRow? target, bool lowerHalf)
    {
        // Dropping a row on itself, or on no row, means nothing here. PlaceFavorite treats a
        // missing target separately.
        if (target is null || ReferenceEquals(source, target)) { return FavoriteDropPosition.None; }
        if (source is { IsGroup: true })
        {
            return !target.IsGroup ? FavoriteDropPosition.None
                : lowerHalf ? FavoriteDropPosition.After : FavoriteDropPosition.Before;
        }
        return target.IsGroup ? FavoriteDropPosition.Into
            : lowerHalf ? FavoriteDropPosition.After : FavoriteDropPosition.Before;
    }

    /// <summary>A node dragged out of the connection tree: into a group, next to a favorite, or to
    /// the end of the ungrouped favorites when dropped on no row. The half decides before or after.</summary>
    public bool DropNodeOnFavorites(string nodeId, FavoriteRow? target, bool lowerHalf)
    {
        if (_tree.Get(nodeId) is not { } node) { return false; }
        // This is read before placing, so the status can say "moved" rather than "added".
        var wasFavorite = Favorites.Contains(nodeId);
        // Passing a null source means the dragged item is a node, so the group-reordering rules
        // never apply.
        if (!PlaceFavorite(nodeId, null, target, lowerHalf)) { return false; }
        SetStatus(wasFavorite
            ? L.F("main.favorites.moved", ("name", node.Name))
            : L.F("main.favorites.addedTo", ("group", GroupLabel(Favorites.GroupOf(nodeId)?.Id)), ("name", node.Name)),
            isError: false);
        OnFavoritesChanged();
        return true;
    }

    public bool DropFavoriteRow(FavoriteRow source, FavoriteRow? target, bool lowerHalf)
    {
        if (ReferenceEquals(source, target)) { return false; }
        if (source.IsGroup)
        {
            if (target is null || !target.IsGroup) { return false; }
            var others = Favorites.Groups.Where(g => g.Id != source.Id).Select(g => g.Id).ToList();
            // The index is counted in the list without the source. For example, with groups A, B,
            // C and A dropped on the lower half of C: others are B, C, so the index is 1 + 1 = 2,
            // which is the end.
            var to = others.IndexOf(target.Id) + (lowerHalf ? 1 : 0);
            if (!Favorites.MoveGroup(source.Id, to)) { return false; }
            OnFavoritesChanged();
            return true;
        }
        if (!PlaceFavorite(source.Id, source, target, lowerHalf)) { return false; }
        OnFavoritesChanged();
        return true;
    }

    private bool PlaceFavorite(string nodeId, FavoriteRow? source, FavoriteRow? target, bool lowerHalf)
    {
        switch (FavoriteDropPositionFor(source, target, lowerHalf))
        {
            case FavoriteDropPosition.Into:
                Favorites.Add(nodeId, target!.Id);
                return true;
            case FavoriteDropPosition.Before or FavoriteDropPosition.After:
                // Dropping a favorite next to itself does nothing.
                if (target!.Id == nodeId) { break; }
                return Favorites.MoveNear(nodeId, target.Id, lowerHalf);
            // A drop on empty space sends the favorite to the ungrouped list, asking for the last
            // position.
            case FavoriteDropPosition.None when target is null:
                Favorites.Move(nodeId, null, int.MaxValue);
                return true;
        }
        return false;
    }

    /// <summary>What the tree's Favorites menu shows - ungrouped favorites at top level, the
    /// rest under group parents.</summary>
    public (IReadOnlyList<QuickEntry> Ungrouped, IReadOnlyList<FavoriteMenuGroup> Groups) FavoriteMenu()
        => (QuickEntries(Favorites.Ungrouped.ToList()),
            Favorites.Groups.Select(g => new FavoriteMenuGroup(g.Name, QuickEntries(g.Items.ToList()))).ToList());

    #endregion
}
