using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Identity.Client;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Rdp;
using RDPConnManager.Wpf.Services;
using System.Collections.Concurrent;

namespace RDPConnManager.Wpf.ViewModels.Main;

/// <summary>View model for the main window: tabs, selected node, command state.</summary>
public sealed partial class MainViewModel : WindowViewModel
{
    private static string RoleName(UserRole role) => role switch
    {
        UserRole.Editor => L.T("main.role.editor"),
        UserRole.Admin => L.T("main.role.admin"),
        _ => L.T("main.role.user"),
    };

    /// <summary>
    /// Shows the database name rather than the whole path in the text field; the full description
    /// (path + user) is always in the tooltip.
    /// </summary>
    private void SetDbText(string description)
    {
        DbToolTip = description;

        var text = description;
        // Example: "Main: C:\data\conn.db" keeps "Main: " and then shows only "conn.db". The text
        // is only shortened when there is a separator, a path slash after it, and either a .db
        // ending or a drive path.
        var sep = text.IndexOf(": ", StringComparison.Ordinal);
        if (sep > 0 && text.IndexOfAny(['\\', '/'], sep) > 0 &&
            (text.EndsWith(".db", StringComparison.OrdinalIgnoreCase)
                || text.Contains(":\\")))
        {
            // Path + user (e.g. store online): strip the path → DB … user.
            text = text[..(sep + 2)] + Path.GetFileName(text[(sep + 2)..].Trim());
        }

        // Texts longer than 70 characters are cut to 67 characters plus an ellipsis, so the shown
        // text is at most 68 characters.
        DbText = text.Length > 70 ? text[..67] + "…" : text;
    }

    public override bool CanClose()
    {
        // The notes may still be pending in the timer – save them before the data source is closed.
        FlushNotes();

        // Check each potentially changed open card integrated: get to it via its session tab,
        // and save or discard according to the user's choice.
        foreach (var (sessionTab, card) in OpenCardTabs().Where(c => c.Card.IsDirty).ToList())
        {
            // The session tab is selected before the prompt so the user sees which card the
            // question is about.
            SelectedTab = sessionTab;
            var res = Dialogs.AskYesNoCancel(L.T("main.close.unsavedCard"), WindowTitle);
            // A null answer means Cancel and aborts the whole close; Yes with a failed save also
            // aborts, so an unsaved card is never silently lost. No discards and moves on to the
            // next card.
            if (res is null || (res == true && !card.Save()))
            {
                return false;
            }
        }

        var active = AllSessions().Count(s => s.IsActive);
        // The active-session question is skipped when the close comes from a forced logout or from
        // an update restart, since then the user cannot choose to stay.
        if (active > 0 && !SkipCloseConfirmation && !_exitAfterUpdate
            && !Dialogs.Ask(L.N("main.close.activeSessions", active), WindowTitle))
        {
            return false;
        }

        // Let the feature go through its own prompts (e.g. discard unsaved card on station session).
        var canCloseFeatures = new List<SessionTab>();
        foreach (var tab in Tabs.Where(t => t.CanClose is not null).ToList())
        {
            // Once any feature refuses, the features that already agreed to close have their tabs
            // removed and the close is aborted; the refusing tab and the ones after it stay open.
            if (!tab.CanClose!())
            {
                foreach (var x in canCloseFeatures)
                {
                    RemoveTab(x, false);
                }
                return false;
            }
            canCloseFeatures.Add(tab);
        }

        // Stop the background sync companion BEFORE we save config below – otherwise a bit of
        // it is written to user_settings after it has fetched the last settings
        _syncTimer.Stop();

        // Set before the sessions are disconnected, so handlers that react to a disconnect can
        // tell a shutdown from an ordinary disconnect.
        _closing = true;
        foreach (var s in AllSessions())
        {
            s.Disconnect();
        }

        EndAllSessions();
        // Stopping the link listener and the reachability timer here, not only in OnClosed, keeps
        // them from acting on sessions that are being torn down while the window is still open.
        _linkListener.Cancel();
        _reachabilityTimer.Stop();
        SaveViewState();
        // A config file that cannot be written must not stop the window from closing; the settings
        // from this run are then lost.
        try { _config.Save(); } catch (IOException) { }
        return true;
    }

    /// <summary>Window closed – release everything the window (and not the login) owns.</summary>
    public override void OnClosed()
    {
        // Marks the window as closed so SwitchDatabase and RestartApp can tell whether
        // RequestClose actually went through.
        _closed = true;

        // The pill timer indicator is only in the mainwindow – stop it if it hasn't jumped off by itself yet
        _updateTimer?.Stop();

        // Released before the DataSource is closed – subscribers must not outlive it.
        Services.ThemeService.Changed -= OnThemeChanged;
        AdminState.GroupHintsChanged -= OnGroupHintsChanged;
        Views.Help.AvatarStore.Changed -= UpdateTreeIcons;

        foreach (var t in new[] { _notesTimer, _syncTimer, _heartbeatTimer, _presenceTimer,
                                  _reachabilityTimer, _hostHealthTimer, _connectCodeTimer })
        {
            t.Stop();
        }
        _liveCancel?.Cancel();
        StopFavoritesSync();
        StopInventorySchedule();
        StopCalendarBadges();
        StopEntraRefresh();
        TunnelRelay.CloseAll();
    }

    private void SwitchDatabase()
    {
        // If the user doesn't choose another DB and closes the login window instead,
        // we continue with the current application
        SwitchDatabaseRequested = true;
        RequestClose();
        // RequestClose can be refused by CanClose; then the window is still open and the flag is
        // reset so a later ordinary close is not treated as a database switch.
        if (!_closed) SwitchDatabaseRequested = false;
    }

    public void RequestRestart() => RestartApp();

    private void RestartApp()
    {
        RestartRequested = true;
        RequestClose();
        // Same pattern as SwitchDatabase: the restart flag only survives when the close really
        // happened.
        if (!_closed) RestartRequested = false;
    }

    private void Exit() => RequestClose();

    /// <summary>Shows the text of the bottom status bar.</summary>
    public void SetStatus(string text, bool isError = false)
    {
        StatusText = text;
        StatusWarning = isError;
    }

    /// <summary>Shows an unexpected error (details/copy via the "Technical details" button).</summary>
    private void ShowError(string message, Exception ex)
        => Dialogs.Error(message, ex);

    /// <summary>Host context for feature handlers.</summary>
    private FeatureContext Context(ConnectionNode? node = null, string? argument = null, object? data = null)
        => new(_view!.Host, node, argument, data);

    /// <summary>Opens a feature by command ID in the session area. Everything new goes via here.</summary>
    private void Open(string featureId, ConnectionNode? node = null, string? argument = null)
        => Features.Open(featureId, Context(node, argument));

    /// <summary>Open a feature with a specific argument.</summary>
    public void OpenFeatureWith(string featureId, string argument) => Open(featureId, null, argument);

    /// <summary>Save pending notes first, then open the feature.</summary>
    private void OpenAfterFlush(string featureId)
    {
        FlushNotes();
        Open(featureId);
    }

    /// <summary>Theme change → redraw the tree icons and the tabs.</summary>
    private void OnThemeChanged()
    {
        UpdateTreeIcons();
        RefreshTabs();
    }

    /// <summary>
    /// Periodically hands a fresh Entra token to the API server
    /// (<see cref="ApiConnectionStore.RefreshEntraToken"/>). If the refresh token has expired or
    /// been revoked, the session is closed.
    /// </summary>
    private void StartEntraRefresh()
    {
        var entra = _db.Entra;
        // The refresh only runs when the sign-in used Entra and the store talks to the API; a
        // local store has no bearer token to renew.
        if (entra is not { UsedForLogin: true } || _db.Store is not ApiConnectionStore api)
        {
            return;
        }

        _entraTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(Math.Clamp(entra.Options.TokenRefreshMinutes, 5, 1440))
        };
        // This is an async void handler, so every exception except cancellation must be caught
        // here. Otherwise it would reach the dispatcher and bring the app down.
        _entraTimer.Tick += async (_, _) =>
        {
            try
            {
                // A token the server refused, or one that could not be had silently, comes back
                // as a message; the old session stays in use and the next tick tries again.
                if (await Task.Run(() => entra.Refresh(api.RefreshEntraToken, allowInteractive: false)) is { } problem)
                    SetStatus(problem, true);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // If the refresh token has expired or access has been revoked, let go of the session —
                // otherwise the user would just keep running into 401s
                var expired = ex is MsalUiRequiredException
                    || ex.InnerException is MsalUiRequiredException
                    || (ex is HttpRequestException http
                        && (http.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden));
                if (expired)
                {
                    EndEntraSession(L.F("entraui.session.refreshLost", ("error", ex.Message)));
                }
                else
                {
                    // Any other error, such as a network problem, only shows a warning. The old
                    // token stays in use and the next tick tries again.
                    SetStatus(L.F("entraui.session.refreshFailedSoon", ("error", ex.Message)), true);
                }
            }
        };
        _entraTimer.Start();
    }

    /// <summary>
    /// Ends the session when the token refresh of <see cref="StartEntraRefresh"/> has lost access:
    /// warns the user, requests a logout and closes the window without the close confirmation.
    /// </summary>
    private void EndEntraSession(string message)
    {
        // Both timers are stopped first so that no further refresh or sync runs while the modal
        // warning is open.
        _entraTimer?.Stop();
        _syncTimer.Stop();
        Dialogs.Warning(message, L.T("entraui.session.refreshTitle"));
        LogoutRequested = true;

        // The previous value is restored in finally, so if the close is refused or throws, later
        // closes ask for confirmation again.
        var skip = SkipCloseConfirmation;
        SkipCloseConfirmation = true;
        try
        {
            RequestClose();
        }
        finally
        {
            SkipCloseConfirmation = skip;
        }
    }

    /// <summary>Stops the token refresh timer.</summary>
    private void StopEntraRefresh() => _entraTimer?.Stop();

    // ---------------------------------------------------------------
    // Favorites
    // ---------------------------------------------------------------

    /// <summary>The local favorites for the open profile.</summary>
    public FavoritesService Favorites
        => _favorites ??= new FavoritesService(_config, _db.Store.ProfileKey, OnLocalFavoritesSaved);

    /// <summary>Number of favorites, shown on the header button.</summary>
    public int FavoritesCount
    {
        get => _favoritesCount;
        private set => Set(ref _favoritesCount, value);
    }

    /// <summary>Whether the favorites panel should be visible at all – hidden when there are no favorites.</summary>
    public bool HasFavorites => FavoriteRows.Count > 0;

    /// <summary>Whether the favorites panel is collapsed to just the button. Remembered in the settings.</summary>
    public bool FavoritesPanelCollapsed
    {
        get => WpfSettings.Current.FavoritesPanelCollapsed;
        set
        {
            // Returning early on an unchanged value avoids writing the settings file again for
            // nothing.
            if (WpfSettings.Current.FavoritesPanelCollapsed == value)
            {
                return;
            }
            WpfSettings.Current.FavoritesPanelCollapsed = value;
            WpfSettings.Current.Save();
            OnPropertyChanged(nameof(FavoritesPanelCollapsed));
            OnPropertyChanged(nameof(FavoritesPanelExpanded));
            OnPropertyChanged(nameof(FavoritesChevronGlyph));
        }
    }

    public bool FavoritesPanelExpanded => !FavoritesPanelCollapsed;

    public string FavoritesChevronGlyph => FavoritesPanelCollapsed ? "\uE76C" : "\uE70D"; // chevron-right / -down

    /// <summary>Filter the tree to favorites only.</summary>
    public bool FavoritesOnly
    {
        get => _favoritesOnly;
        set
        {
            if (!Set(ref _favoritesOnly, value))
            {
                return;
            }
            OnPropertyChanged(nameof(FavoritesOnlyToolTip));
            RebuildTree();
            SetStatus(value ? L.T("main.favorites.filterOn") : L.T("main.favorites.filterOff"));
        }
    }

    public string FavoritesOnlyToolTip
        => _favoritesOnly ? L.T("main.favorites.filterOnTip") : L.T("main.favorites.filterOffTip");

    /// <summary>
    /// The tile selected in the favorites panel – selecting a favorite shows it in the tree.
    /// </summary>
    public FavoriteRow? SelectedFavorite
    {
        get => _selectedFavorite;
        set
        {
            // While RefreshFavorites rebuilds the collection, re-setting the selection must not
            // jump the tree; group tiles are never shown in the tree.
            if (Set(ref _selectedFavorite, value) && !_refreshingFavorites && value is { IsItem: true })
            {
                ShowFavoriteInTree(value, focusTree: false);
            }
        }
    }

    /// <summary>All favorites in panel order, also those in collapsed groups – the first nine
    /// can be reached by number (1…9).</summary>
    public IReadOnlyList<FavoriteRow> FavoriteOrder => _favoriteOrder;

    /// <summary>
    /// The favorite with number <paramref name="number"/> (1…9), or null.
    /// </summary>
    public FavoriteRow? FavoriteAt(int number)
        => number >= 1 && number <= _favoriteOrder.Count ? _favoriteOrder[number - 1] : null;

    /// <summary>Commands for the favorite tiles, the panel and its context menu.</summary>
    public ICommand FavoriteActivateCommand { get; private set; } = null!;
    public ICommand FavoriteConnectCommand { get; private set; } = null!;
    public ICommand FavoriteShowInTreeCommand { get; private set; } = null!;
    public ICommand FavoriteMoveUpCommand { get; private set; } = null!;
    public ICommand FavoriteMoveDownCommand { get; private set; } = null!;
    public ICommand FavoriteRemoveCommand { get; private set; } = null!;
    public ICommand FavoriteGroupToggleCommand { get; private set; } = null!;
    public ICommand FavoriteGroupConnectAllCommand { get; private set; } = null!;
    public ICommand FavoriteGroupRenameCommand { get; private set; } = null!;
    public ICommand FavoriteGroupDeleteCommand { get; private set; } = null!;
    public ICommand NewFavoriteGroupCommand { get; private set; } = null!;
    public ICommand ToggleFavoritesPanelCommand { get; private set; } = null!;
    public ICommand ToggleFavoritesOnlyCommand { get; private set; } = null!;
    public ICommand ConnectFavoriteNumberCommand { get; private set; } = null!;
    public ICommand AddFavoriteToGroupCommand { get; private set; } = null!;
    public ICommand AddFavoriteToNewGroupCommand { get; private set; } = null!;

    /// <summary>
    /// Creates the commands for the favorites panel and its context menu.
    /// </summary>
    private void InitFavoriteCommands()
    {
        FavoriteActivateCommand = new RelayCommand<FavoriteRow?>(row => ActivateFavorite(row!), row => row is not null);
        FavoriteConnectCommand = new RelayCommand<FavoriteRow?>(row => { if (row?.Node is { IsFolder: false } n) Connect(n); },
            row => row?.Node is { IsFolder: false });
        FavoriteShowInTreeCommand = new RelayCommand<FavoriteRow?>(row => { if (row?.IsItem == true) ShowFavoriteInTree(row, focusTree: true); }, row => row?.IsItem == true);
        FavoriteMoveUpCommand = new RelayCommand<FavoriteRow?>(row => MoveFavoriteBy(row, -1), row => CanMoveFavoriteBy(row, -1));
        FavoriteMoveDownCommand = new RelayCommand<FavoriteRow?>(row => MoveFavoriteBy(row, +1), row => CanMoveFavoriteBy(row, +1));
        FavoriteRemoveCommand = new RelayCommand<FavoriteRow?>(RemoveFavorite, row => row is { IsItem: true });
        FavoriteGroupToggleCommand = new RelayCommand<FavoriteRow?>(ToggleFavoriteGroup, row => row is { IsGroup: true });
        FavoriteGroupConnectAllCommand = new RelayCommand<FavoriteRow?>(ConnectFavoriteGroup, row => row is { IsGroup: true });
        FavoriteGroupRenameCommand = new RelayCommand<FavoriteRow?>(RenameFavoriteGroup, row => row is { IsGroup: true });
        FavoriteGroupDeleteCommand = new RelayCommand<FavoriteRow?>(DeleteFavoriteGroup, row => row is { IsGroup: true });
        NewFavoriteGroupCommand = new RelayCommand(() => NewFavoriteGroup());
        ToggleFavoritesPanelCommand = new RelayCommand(() => FavoritesPanelCollapsed = !FavoritesPanelCollapsed);
        ToggleFavoritesOnlyCommand = new RelayCommand(() => FavoritesOnly = !FavoritesOnly);
        // Only 1 to 9 can be used as a number shortcut, matching the nine numbered tiles.
        ConnectFavoriteNumberCommand = new RelayCommand<int>(ConnectFavoriteNumber, n => n is >= 1 and <= 9);
        AddFavoriteToGroupCommand = new RelayCommand<string?>(groupId => AddSelectedToFavorites(groupId),
            _ => SelectedNode is not null);
        AddFavoriteToNewGroupCommand = new RelayCommand(() =>
        {
            if (SelectedNode is { } node && NewFavoriteGroup() is { } group)
            {
                AddToFavorites(node, group.Id);
            }
        }, () => SelectedNode is not null);
    }

    /// <summary>Something changed the favorites – update the panel and the command state.</summary>
    private void OnFavoritesChanged()
    {
        // In favorites-only mode the tree itself depends on the stars, so the whole tree is
        // rebuilt while keeping the selected node.
        if (_favoritesOnly)
        {
            RebuildTree(SelectedNode?.Id); // every star may have changed
        }
        else
        {
            RefreshFavorites();
        }

        RefreshNodeHeader();
        RelayCommand.Refresh();
    }

    /// <summary>
    /// Removes favorites whose node no longer exists in the tree.
    /// </summary>
    private void PruneFavorites()
    {
        // An empty tree, for example one that is still loading, would make every favorite look
        // deleted and wipe them all.
        if (_tree.Nodes.Count == 0)
        {
            return;
        }

        var removed = Favorites.Prune(_tree.Nodes.Keys.ToHashSet(StringComparer.Ordinal));
        if (removed > 0)
        {
            SetStatus(L.N("main.favorites.pruned", removed));
        }
    }

    /// <summary>Builds the numbered list from the current favorites.</summary>
    public void RefreshFavorites()
    {
        // The star is shown on all tree nodes – favorites can also be deleted from the panel
        var starred = Favorites.Ids.ToHashSet(StringComparer.Ordinal);
        foreach (var item in _items.Values)
        {
            item.IsFavorite = starred.Contains(item.Id);
        }

        var activeIds = ActiveSessionNodeIds();
        var visible = new List<FavoriteRow>();
        var order = new List<FavoriteRow>();
        var used = new HashSet<string>(StringComparer.Ordinal);

        // An entry keeps its tile while its node is moved to another group –
        // otherwise a move would look to the user like a deletion.
        FavoriteRow Row(FavoriteRow fresh)
        {
            // The key is marked as used so that the cache cleanup below keeps this tile.
            used.Add(fresh.Key);
            // Returning the cached instance keeps the object's identity, so bindings and the
            // selection survive the refresh.
            if (_favoriteRowCache.TryGetValue(fresh.Key, out var existing))
            {
                return existing;
            }
            _favoriteRowCache[fresh.Key] = fresh;
            return fresh;
        }

        // Ungrouped favorites first (in their previous order), then per group together with
        // the group tile – or not at all if it has been collapsed.
        void Fill(IEnumerable<string> ids, string? groupId, bool visibleNow)
        {
            foreach (var id in ids)
            {
                // A favorite is listed only once. When an id shows up both ungrouped and in a
                // group, the first place it appears wins, and ungrouped entries are filled first.
                if (!used.Add(id))
                {
                    continue; // already listed
                }
                if (_tree.Get(id) is not { } node)
                {
                    continue; // node deleted – cleanup handled elsewhere.
                }
                var row = Row(FavoriteRow.ForItem(id, groupId));
                FillFavoriteRow(row, node, activeIds);
                // Items in collapsed groups are left out of the visible rows but still count in
                // the order, so their numbers stay stable.
                if (visibleNow)
                {
                    visible.Add(row);
                }

                order.Add(row);
            }
        }

        Fill(Favorites.Ungrouped, null, true);
        foreach (var group in Favorites.Groups)
        {
            var tile = Row(FavoriteRow.ForGroup(group.Id));
            tile.Name = group.Name;
            tile.IsCollapsed = group.Collapsed;
            visible.Add(tile);
            var before = order.Count;
            Fill(group.Items, group.Id, visibleNow: !group.Collapsed);
            // The count covers only the items that were actually added: duplicates and deleted
            // nodes are not included.
            tile.Count = order.Count - before; // what's inside, whether visible or not
            tile.ToolTip = L.N(group.Collapsed ? "main.favorites.groupTipCollapsed" : "main.favorites.groupTip",
                tile.Count, ("name", group.Name));
        }

        // Drop the tiles of entries that are gone
        foreach (var id in _favoriteRowCache.Keys.Where(id => !used.Contains(id)).ToList())
        {
            _favoriteRowCache.Remove(id);
        }

        // Only the first nine get numbers – the rest are mouse-only
        for (var i = 0; i < Math.Min(9, order.Count); i++)
        {
            order[i].ShortcutText = "Ctrl+" + (i + 1);
        }
        foreach (var row in order.Skip(9))
        {
            // Entries past the ninth lose any shortcut text they had from an earlier refresh, when
            // they may still have been in the top nine.
            row.ShortcutText = null;
        }

        foreach (var row in order)
        {
            if (row.Node is { } node)
            {
                var shortcut = row.ShortcutText;
                row.ToolTip = _tree.PathOf(node) + (node.IsFolder || string.IsNullOrWhiteSpace(node.Host)
                    ? "" : "\n" + node.Host);
                    if (shortcut is not null)
                    {
                        row.ToolTip += "\n" + L.F(node.IsFolder ? "main.favorites.shortcutShowInTree" : "main.favorites.shortcutConnect", ("shortcut", shortcut));
                    }
            }
        }

        _favoriteOrder = order;
        FavoritesCount = order.Count;

        // The collection is only replaced if the set actually changed – otherwise the selected
        // tile is kept when the favorites are refreshed without changes.
        if (visible.Select(r => r.Key).SequenceEqual(FavoriteRows.Select(r => r.Key)))
        {
            return;
        }

        var previous = _selectedFavorite;
        _refreshingFavorites = true;
        try
        {
            FavoriteRows.Clear();
            foreach (var row in visible)
            {
                FavoriteRows.Add(row);
            }

            // The selection is cleared first and then restored, so the view reads the selection
            // again after the list was rebuilt. The _refreshingFavorites guard keeps this from
            // moving the tree.
            _selectedFavorite = null;
            OnPropertyChanged(nameof(SelectedFavorite));
            // The previous selection is only restored when the same instance is still visible,
            // which the row cache makes possible.
            if (previous is not null && visible.Contains(previous))
            {
                SelectedFavorite = previous; // restore the selection - as an instance
            }
        }
        finally
        {
            _refreshingFavorites = false;
        }

        OnPropertyChanged(nameof(HasFavorites));
    }

    /// <summary>Fills a favorite tile from its node; the green dot follows the active sessions.</summary>
    private void FillFavoriteRow(FavoriteRow row, ConnectionNode node, HashSet<string> activeIds)
    {
        row.Node = node;
        row.Name = node.Name;
        var (icon, brush) = NodeVisuals.For(node);
        // Locked nodes get the no-entry icon
        if (node.Locked)
        {
            brush = NodeVisuals.NoEntryBrush;
            icon = "\uECE4";
        }
        row.Glyph = icon;
        row.IconBrush = brush;
        // Folders never get the green dot, even if their id appears among the active ids.
        row.IsActive = !node.IsFolder && activeIds.Contains(node.Id);
        row.IsDimmed = !_access.HasAccess(node);

        // Who the device belongs to and where it lives

        var parts = new List<string>();
        var owner = ClientOf(node);
        // When a node is its own client, its owner is not repeated; folders that are not clients
        // show their effective parent instead.
        if (owner is not null && owner != node)
        {
            parts.Add(owner.Name);
        }
        else if (node is { IsFolder: true, IsClient: false })
        {
            // EffectiveParentId is used rather than the raw parent, and a missing folder simply
            // adds nothing.
            var folder = _tree.Get(_tree.EffectiveParentId(node));
            if (folder is not null)
            {
                parts.Add(folder.Name);
            }
        }
        if (!node.IsFolder && !string.IsNullOrWhiteSpace(node.Host))
        {
            parts.Add(node.Host.Trim());
        }

        row.Detail = string.Join(" · ", parts);
    }

    /// <summary>Activates a tile: groups are folded in or out, folders are shown in the tree,
    /// connections are connected.</summary>
    private void ActivateFavorite(FavoriteRow? row)
    {
        if (row is null)
        {
            return;
        }
        if (row.IsGroup)
        {
            ToggleFavoriteGroup(row);
            return;
        }
        if (row.Node is not { } node)
        {
            return;
        }
        if (node.IsFolder)
        {
            ShowFavoriteInTree(row, focusTree: true);
        }
        else
        {
            Connect(node);
        }
    }

    /// <summary>A click on a tile shows the favorite in the tree.</summary>
    public void ClickFavorite(FavoriteRow row)
    {
        if (row.IsItem)
        {
            ShowFavoriteInTree(row);
        }
    }

    /// <summary>Activates the favorite with the shown number (1…9).</summary>
    private void ConnectFavoriteNumber(int number)
    {
        if (FavoriteAt(number) is { } row)
        {
            ActivateFavorite(row);
        }
        else
        {
            SetStatus(L.F("main.favorites.noNumber", ("number", number)));
        }
    }

    /// <summary>Show the favorite in the tree – it is selected there.</summary>
    private void ShowFavoriteInTree(FavoriteRow row, bool focusTree = false)
    {
        if (row.Node is not { } node)
        {
            return;
        }
        // Set before SelectInTree so the home view shows the chosen node rather than its own
        // default.
        _homeShowsNode = true;
        SelectInTree(node.Id, focusTree);
        UpdateHome();
    }

    private bool CanMoveFavoriteBy(FavoriteRow? row, int delta)
    {
        if (row is not { IsItem: true })
        {
            return false;
        }
        // A null or unknown group id falls back to the ungrouped list. The move is only allowed
        // while the new index stays inside that list.
        var siblings = (Favorites.Group(row.GroupId)?.Items ?? Favorites.Ungrouped).ToList();
        var index = siblings.IndexOf(row.Id);
        return index >= 0 && index + delta >= 0 && index + delta < siblings.Count;
    }

    private void MoveFavoriteBy(FavoriteRow? row, int delta)
    {
        if (row is { IsItem: true } && Favorites.MoveBy(row.Id, delta))
        {
            OnFavoritesChanged();
        }
    }

    private void RemoveFavorite(FavoriteRow? row)
    {
        if (row is not { IsItem: true } || !Favorites.Remove(row.Id))
        {
            return;
        }

        SetStatus(L.F("main.favorites.removed", ("name", row.Name)));
        OnFavoritesChanged();
    }

    /// <summary>
    /// The groups a favorite tile can be moved to, as id and name.
    /// </summary>
    public IReadOnlyList<(string Id, string Name)> FavoriteGroupChoices()
        => Favorites.Groups.Select(g => (g.Id, g.Name)).ToList();

    /// <summary>Move the tile to the given group (null: no group).</summary>
    public void MoveFavoriteToGroup(FavoriteRow row, string? groupId)
    {
        // Moving a tile into the group it is already in does nothing; otherwise Add moves the id
        // into the target group.
        if (!row.IsItem || row.GroupId == groupId)
        {
            return;
        }
        Favorites.Add(row.Id, groupId);
        SetStatus(L.F("main.favorites.movedTo", ("name", row.Name), ("group", GroupLabel(groupId))));
        OnFavoritesChanged();
    }

    /// <summary>Create a new group and move the tile there.</summary>
    public void MoveFavoriteToNewGroup(FavoriteRow row)
    {
        if (row.IsItem && NewFavoriteGroup() is { } group)
        {
            MoveFavoriteToGroup(row, group.Id);
        }
    }

    private string GroupLabel(string? groupId)
        => Favorites.Group(groupId) is { } group
            ? L.F("main.favorites.groupLabel", ("name", group.Name))
            : L.T("main.favorites.noGroupLabel");

    /// <summary>Asks for a name and creates a new favorite group; null if cancelled.</summary>
    public FavoriteGroup? NewFavoriteGroup()
    {
        var name = Dialogs.Prompt(L.T("main.favorites.newGroupTitle"), L.T("main.favorites.newGroupPrompt"),
            okText: L.T("main.favorites.create"));
        // A cancelled prompt or a blank name creates no group, and the caller gets null.
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        var group = Favorites.CreateGroup(name);
        // A new group should be visible at once – even if the panel was collapsed.
        if (FavoritesPanelCollapsed)
        {
            FavoritesPanelCollapsed = false;
        }
        SetStatus(L.F("main.favorites.groupCreated", ("name", group.Name)));
        OnFavoritesChanged();
        return group;
    }

    private void ToggleFavoriteGroup(FavoriteRow? row)
    {
        if (row is not { IsGroup: true } || Favorites.Group(row.Id) is not { } group)
        {
            return;
        }
        Favorites.SetCollapsed(group.Id, !group.Collapsed);
        // Collapsing only changes the panel, not the stars, so a refresh is enough and the tree is
        // not rebuilt.
        RefreshFavorites();
    }

    /// <summary>Connects all accessible connections with an address in the group – asks first when there are more than five.</summary>
    private void ConnectFavoriteGroup(FavoriteRow? row)
    {
        if (row is not { IsGroup: true } || Favorites.Group(row.Id) is not { } group)
        {
            return;
        }

        // Ids whose node no longer exists turn into null and are dropped by OfType. Folders,
        // entries without a host and nodes without access are skipped.
        var nodes = group.Items
            .Select(_tree.Get)
            .OfType<ConnectionNode>()
            .Where(n => !n.IsFolder && !string.IsNullOrWhiteSpace(n.Host) && _access.HasAccess(n))
            .ToList();

        if (nodes.Count == 0)
        {
            SetStatus(L.F("main.favorites.groupNoConnections", ("name", group.Name)));
            return;
        }

        // Asks only when more than five sessions would open; up to five connect without a
        // question.
        if (nodes.Count > 5 && !Dialogs.Ask(L.N("main.favorites.groupOpenMany", nodes.Count, ("name", group.Name)), WindowTitle))
        {
            return;
        }

        foreach (var node in nodes)
        {
            Connect(node);
        }
    }

    private void RenameFavoriteGroup(FavoriteRow? row)
    {
        if (row is not { IsGroup: true } || Favorites.Group(row.Id) is not { } group)
        {
            return;
        }

        var name = Dialogs.Prompt(L.T("main.favorites.renameTitle"), L.T("main.favorites.renamePrompt"),
            initial: group.Name, okText: L.T("common.save"));
        // A blank name or a rename the service refuses leaves everything unchanged and sets no
        // status.
        if (string.IsNullOrWhiteSpace(name) || !Favorites.RenameGroup(group.Id, name))
        {
            return;
        }

        SetStatus(L.F("main.favorites.renamed", ("name", name.Trim())));
        OnFavoritesChanged();
    }

    private void DeleteFavoriteGroup(FavoriteRow? row)
    {
        if (row is not { IsGroup: true } || Favorites.Group(row.Id) is not { } group)
        {
            return;
        }

        // Only ask when the group still holds favorites
        if (group.Items.Count > 0 && !Dialogs.Ask(L.N("main.favorites.deleteGroupQuestion", group.Items.Count, ("name", group.Name)), L.T("main.favorites.deleteGroup"), destructive: false))
        {
            return;
        }

        Favorites.DeleteGroup(group.Id);
        SetStatus(L.F("main.favorites.groupDeleted", ("name", group.Name)));
        OnFavoritesChanged();
    }
}
