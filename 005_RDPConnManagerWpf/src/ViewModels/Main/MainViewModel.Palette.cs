/*
 * Handles live server events, the maintenance shutdown countdown, scheduled client update checks
 * and the command palette for the main window. Each batch of events is dispatched by type to
 * toasts, windows or status text and is then passed on whole to ServerEvents subscribers. Update
 * checks call the API on a pool thread and reschedule themselves through one shared
 * DispatcherTimer until _closed is set. The palette combines tree items (recent and favorite ones
 * first), runnable commands and asynchronously found content hits. Node, note and content items
 * first check that their node is still in the tree before acting.
 */
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Common;
using RDPConnManager.Wpf.Views;
using RDPConnManager.Wpf.Views.Common;
using RDPConnManager.Wpf.Views.Help;

namespace RDPConnManager.Wpf.ViewModels.Main;

public sealed partial class MainViewModel : WindowViewModel
{
    // Events pushed over the live channel: requests, responses and state changes.
    private void HandleServerEvents(List<ServerEvent> events)
    {
        // These refreshes run once per batch, before the per-event handling, however many matching
        // events arrived.
        if (events.Any(e => e.Type == "sessions")) RefreshActiveSessions();
        if (events.Any(e => e.Type == "access.changed")) SyncFromSharedStore();

        foreach (var ev in events)
        {
            switch (ev.Type)
            {
                case "access.request": ShowAccessRequest(ev); break;
                case "session.lock.taken": OnSessionLockTaken(ev); break;
                case "maintenance": ShowMaintenance(ev); break;
                case "favorites.changed": OnFavoritesChangedOnServer(ev); break;
                case "share.request": ShowShareRequest(ev); break;
                case "share.response": HandleShareResponse(ev); break;
                case "share.invite": ShowShareInvite(ev); break;
                case "share.invite.response":
                    HandleShareInviteResponse(ev);
                    SetStatus(ev.Accepted == true
                        ? L.F("main.live.helpAccepted", ("who", ev.FromName), ("name", ev.NodeName))
                        : string.IsNullOrWhiteSpace(ev.Message)
                            ? L.F("main.live.helpDeclined", ("who", ev.FromName))
                            : L.F("main.live.helpDeclinedMessage", ("who", ev.FromName), ("message", ev.Message!)), false);
                    break;
                case "access.response":
                    SetStatus(ev.Accepted == true
                        ? string.IsNullOrWhiteSpace(ev.Message)
                            ? L.F("main.live.accessGranted", ("who", ev.FromName), ("name", ev.NodeName))
                            : L.F("main.live.accessGrantedMessage", ("who", ev.FromName), ("name", ev.NodeName), ("message", ev.Message!))
                        : string.IsNullOrWhiteSpace(ev.Message)
                            ? L.F("main.live.accessDenied", ("who", ev.FromName), ("name", ev.NodeName))
                            : L.F("main.live.accessDeniedMessage", ("who", ev.FromName), ("name", ev.NodeName), ("message", ev.Message!)), false);
                    break;
            }
        }

        // Subscribers get the full batch after the built-in handling, including event types the
        // switch ignores.
        ServerEvents?.Invoke(events);
    }

    private void ShowMaintenance(ServerEvent e)
    {
        // The deadline travels in RequestId as a round-trip date string; if it does not parse, the
        // countdown ends 60 seconds from now.
        if (!DateTime.TryParse(e.RequestId, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var eta))
            eta = DateTime.UtcNow.AddSeconds(60);
        eta = eta.ToUniversalTime();
        // Local times are converted first, so the comparison is in UTC; a deadline already past
        // shows nothing.
        if (eta <= DateTime.UtcNow) return;

        // Only one maintenance window is kept: an earlier one is closed before the new one takes
        // the field.
        _maintenanceWindow?.Close();
        var message = ServerEventTexts.Text(e);
        // The callback stops all shares, sets SkipCloseConfirmation and only then requests the
        // close.
        var window = new MaintenanceWindow(eta, message ?? L.T("main.live.maintenanceDefault"), () =>
        {
            StopAllShares();
            SetStatus(L.T("main.live.maintenanceClosing"), true);
            SkipCloseConfirmation = true;
            RequestClose();
        });
        _maintenanceWindow = window;
        window.Closed += (_, _) =>
        {
            // Closing an older window, for example the one replaced above, must not clear the
            // field that now holds its successor.
            if (ReferenceEquals(_maintenanceWindow, window)) _maintenanceWindow = null;
        };
        window.Show();
        SetStatus(L.F("main.live.maintenanceStatus", ("message", message ?? L.T("main.live.maintenanceDefault"))), true);
    }

    private void ShowAccessRequest(ServerEvent e)
    {
        // Without an API connection or a request id there is nothing to answer, so no toast is
        // shown.
        if (Api is not { } api || e.RequestId is not { } requestId) return;
        RequestToastWindow.ShowRequest(Dialogs.Owner, L.F("main.live.accessRequestTitle", ("who", e.FromName)),
            string.IsNullOrWhiteSpace(e.Message)
                ? L.F("main.live.accessRequestText", ("name", e.NodeName))
                : L.F("main.live.accessRequestTextMessage", ("name", e.NodeName), ("message", e.Message!)),
            (accepted, reply) =>
            {
                try
                {
                    // A blank reply is sent as null; only the two exception types below are caught
                    // and shown.
                    api.RespondAccess(requestId, accepted, string.IsNullOrWhiteSpace(reply) ? null : reply);
                    SetStatus(L.F("main.live.replySent", ("who", e.FromName)), false);
                }
                catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
                {
                    ShowError(L.T("main.live.replyFailed"), ex);
                }
            }, null);
    }

    /// <summary>
    /// Manual checks schedule nothing; otherwise a failed check retries after UpdateRetry and a
    /// successful one rechecks after UpdateRecheck.
    /// </summary>
    public static TimeSpan? NextUpdateCheck(bool manual, bool failed) =>
        manual ? null : failed ? UpdateRetry : UpdateRecheck;

    /// <summary>
    /// Example: with "2.1" declined, an automatic check finding "2.1" returns false and a manual
    /// one returns true; a null version is never offered.
    /// </summary>
    public static bool ShouldOfferUpdate(string? version, bool manual, string? declined) =>
        version is not null && (manual || version != declined);

    private void ScheduleUpdateCheck(TimeSpan after)
    {
        if (_closed) return;
        // One timer is reused; removing Tick before adding it keeps repeated scheduling from
        // attaching the handler twice.
        _updateTimer ??= new System.Windows.Threading.DispatcherTimer();
        _updateTimer.Stop();
        _updateTimer.Interval = after;
        _updateTimer.Tick -= OnUpdateTimer;
        _updateTimer.Tick += OnUpdateTimer;
        _updateTimer.Start();
    }

    private void OnUpdateTimer(object? sender, EventArgs e)
    {
        // Stopped so each schedule fires once; the check it starts sets the next interval.
        _updateTimer?.Stop();
        CheckForUpdate(false, true);
    }

    private void CheckForUpdate(bool manual) => CheckForUpdate(manual, false);

    private async void CheckForUpdate(bool manual, bool periodic)
    {
        if (Api is not { } api) return;
        // When UpdateService already checked at start-up, the first non-periodic automatic call
        // only schedules the next recheck.
        if (!manual && !periodic && UpdateService.CheckedAtStart)
        {
            ScheduleUpdateCheck(UpdateRecheck);
            return;
        }
        // Exceptions are returned in the tuple instead of thrown, so a failure turns into a retry
        // schedule and, for manual checks, a warning.
        var (info, error) = await Task.Run(() =>
        {
            try { return (api.GetClientUpdate(), (Exception?)null); }
            catch (Exception ex) { return (null, ex); }
        });
        // The window may have closed during the await; then nothing is scheduled or shown.
        if (_closed) return;

        if (NextUpdateCheck(manual, error is not null) is { } after) ScheduleUpdateCheck(after);
        // A version not worth offering ends here; a null info falls through to the manual-only
        // messages.
        if (info is not null && !ShouldOfferUpdate(info.Version, manual, _declinedUpdate)) return;

        if (info is not null)
        {
            // If installation goes ahead the app exits; otherwise the version is remembered so
            // automatic checks stop offering it.
            if (UpdateService.Install(Dialogs.Owner, api, info)) { _exitAfterUpdate = true; RequestClose(); }
            else _declinedUpdate = info.Version;
        }
        else if (manual)
        {
            // Only manual checks report a failure or being up to date; automatic ones stay silent.
            if (error is not null)
                Dialogs.Warning(L.F("main.live.updateCheckFailed", ("error", error.Message)), L.T("main.live.updateTitle"));
            else
                Dialogs.Info(L.F("main.live.upToDate", ("version", Versions.CurrentText)), L.T("main.live.updateTitle"));
        }
    }

    public System.Windows.Input.ICommand CommandPaletteCommand =>
        _commandPaletteCommand ??= new RelayCommand(OpenCommandPalette);

    private void OpenCommandPalette()
    {
        var window = new CommandPaletteWindow(PaletteSources());
        // A cancelled dialog or no selection does nothing; the picked item runs with the mode
        // chosen in the window.
        if (Dialogs.ShowDialog(window) != true || window.Selected is not { } picked) return;
        picked.Run(window.Mode);
    }

    // The synchronous part of the palette: the local items of every source.
    public List<PaletteItem> PaletteItems() => PaletteSources().SelectMany(s => s.LocalItems()).ToList();

    private List<PaletteItem> TreePaletteItems()
    {
        // The position in the recent list is the rank: index 0 sorts first.
        var recent = _config.RecentFor(_db.Store.ProfileKey);
        var favs = _config.FavoritesFor(_db.Store.ProfileKey).ToHashSet();
        // Folders are listed when visible, every other node only when the user has access.
        var nodes = _tree.Nodes.Values.Where(n => n.IsFolder ? _access.CanSee(n) : _access.HasAccess(n)).ToList();
        var all = new List<PaletteItem>(nodes.Count);
        var pinned = new List<(PaletteItem Item, int Rank)>();
        foreach (var n in nodes)
        {
            var item = PaletteItemFor(n);
            var recency = recent.IndexOf(n.Id);
            // Recency pins only non-folders; a recent folder can still be pinned as a favorite.
            if (recency >= 0 && !n.IsFolder)
            {
                item.Tag = L.T("main.palette.tagRecent");
                pinned.Add((item, recency));
            }
            else if (favs.Contains(n.Id))
            {
                item.Tag = L.T("main.palette.tagFavorite");
                // Rank 1000 puts favorites after recent items as long as the recent list holds
                // fewer than 1000 entries.
                pinned.Add((item, 1000));
            }
            else all.Add(item);
        }
        // Example: recents at indexes 2 and 0 plus two favorites give index 0, index 2, then the
        // favorites by title, then everything else in tree order.
        all.InsertRange(0, pinned.OrderBy(t => t.Rank).ThenBy(t => t.Item.Title, StringComparer.CurrentCultureIgnoreCase).Select(t => t.Item));
        return all;
    }

    private List<PaletteItem> CommandPaletteItems()
    {
        var all = new List<PaletteItem>(CommandPaletteViewModel.Commands.Length);
        foreach (var c in CommandPaletteViewModel.Available(IsApi, IsShared, IsAdminUser))
        {
            var target = c.Command(this);
            var arg = c.Parameter;
            // Commands that cannot execute now are left out; the command and its argument are
            // captured when the list is built.
            if (target.CanExecute(arg)) all.Add(c.ToItem(() => target.Execute(arg)));
        }
        return all;
    }

    private PaletteItem PaletteItemFor(ConnectionNode node)
    {
        var (glyph, brush) = NodeVisuals.For(node);
        // The path runs from the root to the parent and leaves out the node itself.
        var path = _tree.Ancestors(node).Reverse().Select(a => a.Name).ToList();

        var client = ClientOf(node);
        var fields = new List<string>();
        if (client is not null)
        {
            var c = client.Client;
            // Tags are searchable on every node that has a client; the full contact fields only on
            // the client node itself.
            fields.Add(c.Tags);
            if (node.IsClient) fields.AddRange(new[] { c.FullName, c.TaxId, c.Systems, c.Email, c.Phone });
        }
        // Host is given only for non-folders; the last argument joins the non-blank fields with
        // spaces.
        return new PaletteItem(
            node.IsClient ? PaletteKind.Client : node.IsFolder ? PaletteKind.Folder : PaletteKind.Node,
            node.Name,
            string.Join("  ›  ", path),
            glyph, brush,
            mode => RunNode(node, mode),
            node.IsFolder ? null : node.Host,
            null,
            string.Join(" ", fields.Where(s => !string.IsNullOrWhiteSpace(s)))) { NodeId = node.Id };
    }

    /// <summary>Matches for the query that are not held locally: the shared node data (API) or every
    /// client database (local store). Cancellable and allowed to fail silently: the tree matches
    /// have already been shown.</summary>
    public async Task<IReadOnlyList<PaletteItem>> SearchContentAsync(string query, CancellationToken cancel)
    {
        // Note hits come first and are returned even when the database search is skipped.
        var results = new List<PaletteItem>(NoteHits(query));
        var store = _db.Store;
        var clients = _tree.Nodes.Values.Where(n => n.IsClient && _access.HasAccess(n))
            .Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        // Skipped when no accessible client exists or the API server has already rejected the
        // operation as unknown.
        if (clients.Count == 0 || store is ApiConnectionStore && _contentSearchUnsupported) return results;

        var hits = await Task.Run(() =>
        {
            try
            {
                return store switch
                {
                    ApiConnectionStore api => api.SearchContent(query, InventoryHitsLimit),
                    DbConnectionStore db => db.SearchContent(query, clients, InventoryHitsLimit, true),
                    _ => new List<ContentHit>()
                };
            }
            catch (Exception ex) when (FavoritesSync.IsUnknownOperation(ex))
            {
                // The flag makes later queries skip the API call; every other failure yields an
                // empty list.
                _contentSearchUnsupported = true;
                return new List<ContentHit>();
            }
            catch (Exception)
            {
                return new List<ContentHit>();
            }
        }, cancel);
        // Cancellation after the worker has finished discards its hits; the token passed to
        // Task.Run only stops a task that has not started.
        cancel.ThrowIfCancellationRequested();

        // Hits for clients without access are dropped, as are hits whose client ContentItemFor no
        // longer finds.
        results.AddRange(hits.Where(h => clients.Contains(h.ClientId)).Select(ContentItemFor).OfType<PaletteItem>());
        return results;
    }

    /// <summary>The client-side half of the query: notes live on the nodes already in the tree.</summary>
    public List<PaletteItem> NoteHits(string query)
    {
        // An empty or all-space query has no words and returns no hits.
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return [];
        // Clients sort before folders, folders before other nodes, then by name, capped at
        // NoteHitsLimit; the snippet falls back to the first word, then to an empty string.
        return _tree.Nodes.Values
            .Where(n => !string.IsNullOrWhiteSpace(n.Notes) && _access.HasAccess(n)
                        && ContentSearch.ContainsAll(n.Notes, query))
            .OrderBy(n => n.IsClient ? 0 : n.IsFolder ? 1 : 2)
            .ThenBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(NoteHitsLimit)
            .Select(n => NoteItemFor(n, ContentSearch.Snippet(n.Notes, query, 90)
                                        ?? ContentSearch.Snippet(n.Notes, words[0], 90)
                                        ?? ""))
            .ToList();
    }

    private PaletteItem NoteItemFor(ConnectionNode node, string snippet)
    {
        // Unlike PaletteItemFor, the path here ends with the node itself.
        var path = string.Join("  ›  ", _tree.Ancestors(node).Reverse().Select(a => a.Name).Append(node.Name));
        return new PaletteItem(PaletteKind.Content, node.Name, L.F("main.palette.noteDetail", ("path", path), ("snippet", snippet)),
            "\uE70B", ContentBrush, mode => RunNoteHit(node, mode))
        { NodeId = node.Id, Tag = L.T("main.palette.tagNote"), ContentRank = 0 };
    }

    /// <summary>A match that is not a tree row: an item, attachment or history entry of a client's
    /// database; null when the client is no longer in the tree.</summary>
    private PaletteItem? ContentItemFor(ContentHit hit)
    {
        var client = _tree.Get(hit.ClientId);
        if (client is null || !client.IsClient) return null;
        // Any kind other than item or attachment is shown as history; ranks 1 to 3 sort after
        // notes, which use 0.
        var (glyph, tag, rank) = hit.Kind switch
        {
            "item" => ("\uE8FD", L.T("main.palette.tagItem"), 1),
            "attachment" => ("\uE723", L.T("main.palette.tagAttachment"), 2),
            _ => ("\uE81C", L.T("main.palette.tagHistory"), 3),
        };
        var title = string.IsNullOrWhiteSpace(hit.Title) ? client.Name : hit.Title!;
        return new PaletteItem(PaletteKind.Content, title,
                               $"{client.Name} · {hit.Field}: {hit.Snippet}",
                               glyph, ContentBrush, mode => RunContentHit(client, hit, mode))
        { Tag = tag, ContentRank = rank };
    }

    private void RunNoteHit(ConnectionNode node, PaletteRunMode mode)
    {
        // The tree may have been rebuilt since the palette was built.
        if (_tree.Get(node.Id) is null) return; // deleted since the palette was built
        SelectInTree(node.Id);
        if (mode == PaletteRunMode.ShowInTree) return;
        if (node.IsClient)
        {
            // The client's Notes field is the card's Notes tab.
            RevealOnCard(node, "note", node.Id);
            return;
        }
        // A folder or server note: show the notes tab beside the tree
        ShowNotesTab();
    }

    private void RunContentHit(ConnectionNode client, ContentHit hit, PaletteRunMode mode)
    {
        if (_tree.Get(client.Id) is null) return;
        if (mode == PaletteRunMode.ShowInTree) { SelectInTree(client.Id); return; }
        // A history entry about a non-client node is shown in that node's history tab instead of
        // on the client card.
        if (hit is not null && hit.Kind == "history" && hit.EntityType == "node" &&
            _tree.Get(hit.EntityId) is { IsClient: false } folder)
        {
            // A folder or server: there is no card to show it on, so its history tab is opened
            SelectInTree(folder.Id);
            _view.OnUiThread(() => ShowHistoryCommand.Execute(null));
            return;
        }
        SelectInTree(client.Id);
        RevealOnCard(client, hit.Kind, hit.Id, hit.EntityType, hit.EntityId);
    }

    /// <summary>Opens the client card and lets it reveal where the match lives.</summary>
    private void RevealOnCard(ConnectionNode client, string? kind, string? id,
                              string? entityType = null, string? entityId = null)
    {
        OpenClientCard(client);
        // The card is looked up after opening; if no tab holds it, nothing is revealed.
        var card = Tabs.FirstOrDefault(t => t.Card?.ClientId == client.Id)?.Card;
        if (card is not null) _view.OnUiThread(() => card.Reveal(kind, id, entityType, entityId));
    }

    private void RunNode(ConnectionNode node, PaletteRunMode mode)
    {
        // The tree may have been rebuilt since the palette was built
        if (_tree.Get(node.Id) is null) return; // deleted since the palette was built
        // ShowInTree, or a folder that is not a client, only selects the node.
        if (mode == PaletteRunMode.ShowInTree || (node.IsFolder && !node.IsClient))
        {
            SelectInTree(node.Id);
            return;
        }
        if (node.IsClient)
        {
            SelectInTree(node.Id);
            OpenClientCard(node, false);
        }
        else
        {
            // External mode asks Connect for an external connection; every other mode connects
            // normally.
            Connect(node, mode == PaletteRunMode.External);
        }
    }
}
