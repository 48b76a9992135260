/*
 * Tracks the main window's RDP and client-card tabs and the connection log behind them. When a
 * tab's session changes state, OnSessionStateChanged registers or unregisters it with the store;
 * registering may also start a recorder, and unregistering ends the log entry and may ask for a
 * work note. RDP tabs, external mstsc processes and other monitored connections each keep their
 * own id set, and MySessionIds merges them. Heartbeat renews and touches those ids, and both
 * refresh paths pass the store's active-session list through ApplyActiveSessions, which redraws
 * the tree and tabs only when that list changes. EndAllSessions runs on close and flushes
 * recordings before ending every session.
 */
using System.Diagnostics;
using System.Windows;

using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Rdp;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Share;
using RDPConnManager.Wpf.ViewModels.Reports;
using RDPConnManager.Wpf.Views.Reports;

namespace RDPConnManager.Wpf.ViewModels.Main;

public sealed partial class MainViewModel : WindowViewModel
{
    /// <summary>
    /// The work-note toast view model currently shown, or null when no toast is open.
    /// </summary>
    public WorkNoteToastViewModel? WorkNotePrompt => _workNotes;

    public MainViewModel.TabMenuState CurrentSessionMenuState => GetTabMenuState(_selectedTab);

    // --- selection / tabs ---

    private RdpSessionControl? CurrentSession() => _selectedTab?.Session;

    /// <summary>
    /// Tabs with no RDP session, such as client cards, are skipped by OfType.
    /// </summary>
    private IEnumerable<RdpSessionControl> AllSessions() => Tabs.Select(t => t.Session).OfType<RdpSessionControl>();

    /// <summary>Nodes of RDP sessions in progress, by id.</summary>
    private HashSet<string> ActiveSessionNodeIds() =>
        AllSessions().Where(s => s.IsActive && s.Info != null).Select(s => s.Info!.NodeId).ToHashSet();

    /// <summary>
    /// Only tabs that hold a client card are included.
    /// </summary>
    private IEnumerable<IClientCard> OpenCards() => Tabs.Select(t => t.Card).OfType<IClientCard>();

    private IEnumerable<(SessionTab Tab, IClientCard Card)> OpenCardTabs() =>
        Tabs.Where(t => t.Card != null).Select(t => (t, t.Card!));

    /// <summary>Ctrl+Tab: to the next/previous tab.</summary>
    private void SelectNextTab(int delta)
    {
        // With zero or one tab there is nothing to cycle to.
        if (Tabs.Count < 2) return;
        // If the selected tab is no longer in Tabs, IndexOf gives -1, so a delta of +1 lands on
        // tab 0.
        var i = _selectedTab is null ? 0 : Tabs.IndexOf(_selectedTab);
        // Adding Count keeps the index non-negative when delta is at least -Tabs.Count. With 3
        // tabs, i=0 and delta=-1, (0-1+3)%3=2, so it wraps to the last tab.
        SelectedTab = Tabs[(i + delta + Tabs.Count) % Tabs.Count];
    }

    public void RefreshTabs()
    {
        foreach (var tab in Tabs) UpdateTabVisual(tab);
    }

    /// <summary>Tab content and visuals to the node's state and (for RDP) session state.</summary>
    private void UpdateTabVisual(SessionTab tab)
    {
        var card = tab.Card;

        // Client-card tabs take all their visuals from the card and return here, so the session
        // logic below never runs for them.
        if (card != null)
        {
            var cardNode = _tree.Get(card.ClientId);
            // Falls back to the current title when the node is no longer in the tree.
            tab.Title = cardNode?.Name ?? tab.Title;
            tab.Subtitle = card.IsDirty ? L.T("main.tabs.cardSubtitleDirty") : L.T("main.tabs.card");
            tab.Glyph = card.IsDirty ? "\uE70F" : NodeVisuals.Glyph("building", "\uE731");
            tab.Dot = _view!.Brush("Rcm.ClientCardBrush");
            tab.ToolTip = card.IsDirty ? L.T("main.tabs.cardTipDirty") : L.T("main.tabs.card");
            return;
        }

        var s = tab.Session;
        if (s == null) return;

        var info = s.Info;
        var node = info == null ? null : _tree.Get(info.NodeId);
        var client = node == null ? null : ClientOf(node)?.Name;
        // The port is shown only when it differs from 3389, the default RDP port. Host "srv" with
        // port 3390 gives "srv:3390".
        var host = info == null ? null : (info.Port == 3389 ? info.Host : $"{info.Host}:{info.Port}");
        // Empty parts are dropped, so a session with a host but no client shows just the host,
        // with no stray separator.
        var subtitle = string.Join("  •  ", new[] { client, host }.Where(static x => !string.IsNullOrEmpty(x)));

        tab.Dot = _view!.Brush(s.State switch
        {
            RdpSessionState.Connected => "Rcm.ConnectedBrush",
            RdpSessionState.Connecting => "Rcm.ConnectingBrush",
            RdpSessionState.Disconnected => "Rcm.DisconnectedBrush",
            _ => "Rcm.IdleBrush"
        });

        // Switch arms are checked in order, so the recording prefix appears only when the state is
        // neither Connecting nor Disconnected.
        subtitle = s.State switch
        {
            RdpSessionState.Connecting => L.T("main.tabs.connecting") + "  " + subtitle,
            RdpSessionState.Disconnected => L.T("main.tabs.disconnected") + "  " + subtitle,
            _ when _recorders.ContainsKey(s) => L.T("main.tabs.recording") + "  •  " + subtitle,
            _ => subtitle
        };

        // The share prefix goes in front of everything else and only for connected sessions. Zero
        // viewers shows a plain shared label instead of a count.
        if (s.State == RdpSessionState.Connected && _shares.TryGetValue(s, out var share))
            subtitle = (share.Viewers.Count > 0
                           ? L.N("main.tabs.shareViewers", share.Viewers.Count)
                           : L.T("main.tabs.shared")) + "  •  " + subtitle;

        tab.Glyph = s.State == RdpSessionState.Connected && _recorders.ContainsKey(s) ? "\uE7C8" : "";
        tab.Title = info?.Name ?? tab.Title;
        tab.Subtitle = subtitle;
    }

    // --- client card ---

    public void OpenClientCard(ConnectionNode client, bool isNew = false)
    {
        // Null and non-client nodes are ignored, so only client nodes get a card tab.
        if (client is null || !client.IsClient) return;
        FlushNotes();

        // There is at most one card tab per client, and reopening a card just selects the tab that
        // already exists.
        var existing = Tabs.FirstOrDefault(t => t.Card?.ClientId == client.Id);
        if (existing != null)
        {
            SelectedTab = existing;
            return;
        }

        var (control, card) = _view!.CreateClientCard(client);
        var tab = new SessionTab(SessionTabKind.ClientCard, client.Id, control) { Title = client.Name, Card = card };

        // The handlers capture this tab, so a title change or close request always acts on the tab
        // that owns the card.
        card.TitleChanged += (_, _) => UpdateTabVisual(tab);
        card.CloseRequested += (_, _) => RemoveTab(tab);

        // Visuals are set before AddTab so the tab appears with its final title and dot.
        UpdateTabVisual(tab);
        AddTab(tab);

        if (isNew) card.FocusName();
    }

    private void OpenRdpTab(ConnectionNode node, RdpConnectInfo info, string rdpUser)
    {
        var (control, session, configure) = _view!.CreateRdpSession();

        var tab = new SessionTab(SessionTabKind.Rdp, node.Id, control)
        {
            Title = node.Name,
            ToolTip = $"{node.Name}\n{info.Host}:{info.Port}\n{rdpUser}",
            Session = session
        };

        // Every state change goes through OnSessionStateChanged, which handles store registration,
        // recording and redrawing.
        session.StateChanged += (_, _) => OnSessionStateChanged(tab, session);

        session.Disconnected += (_, e) =>
        {
            // Line breaks in the disconnect message are flattened so it fits the one-line status
            // bar.
            SetStatus(info.Name + ": " + e.Message.Replace('\n', ' '), isError: false);

            // Deliberate disconnect, Exit, or logoff on the server: close the tab.
            var logoff = e.Reason is RdpDisconnectReason.LocalDisconnect or RdpDisconnectReason.RemoteByUser
                or RdpDisconnectReason.LogoffByUser;
            // A user-initiated disconnect or a logoff closes the tab. Other reasons leave it open
            // so the user can see what happened.
            if (e.UserInitiated || logoff) { RemoveTab(tab); return; }

            // Connection lost in a tunnel: offer to redial the client's
            // tunnel — the session in the tab reconnects itself after that.
            if (IsTimeoutReason(e.Reason))
                OfferTunnelReconnect(node, e.Message,
                    _ => { if (Tabs.Contains(tab)) session.Reconnect(); });
        };

        // Closing the session control also removes its tab.
        session.Closed += (_, _) => RemoveTab(tab);

        UpdateTabVisual(tab);
        AddTab(tab);
        // configure runs only after the handlers are attached and the tab is added, so any state
        // change it triggers is already handled.
        configure(info);
    }

    // --- session monitoring ---

    private void OnSessionStateChanged(SessionTab tab, RdpSessionControl session)
    {
        // Falls back to the tab title when the session has no connect info.
        var name = session.Info?.Name ?? tab.Title;
        if (session.State == RdpSessionState.Connected)
        {
            SetStatus(L.F("main.sessions.connected", ("name", name)), isError: false);
            // RegisterSession ignores sessions it already knows, so a repeated Connected event
            // does not log a second entry.
            RegisterSession(session);
            // Automatic inventory runs only if the setting is on and the session's node still
            // exists in the tree.
            if (_config.AutoInventory && _tree.Get(session.Info?.NodeId) is { } node)
                Features.Open("remote.inventory.auto", Context(node));
        }
        else if (session.State == RdpSessionState.Disconnected)
        {
            // Only Disconnected ends the logged session. Connecting and other states just refresh
            // the visuals below.
            UnregisterSession(session);
        }

        // Visuals, tree icons and command states are refreshed on every state change, whatever the
        // state.
        UpdateTabVisual(tab);
        UpdateTreeIcons();
        RelayCommand.Refresh();
    }

    private SessionInfo NewSessionInfo(ConnectionNode node, RdpConnectInfo info, string mode)
    {
        // ClientOf may return null, in which case the client id and name stay null.
        var client = ClientOf(node);
        return new SessionInfo
        {
            Id = TakePendingLock(node.Id) ?? Guid.NewGuid().ToString(),
            NodeId = node.Id,
            NodeName = node.Name,
            ClientId = client?.Id,
            ClientName = client?.Name,
            Host = info.Port == 3389 ? info.Host : $"{info.Host}:{info.Port}",
            UserLogin = _db.UserLogin ?? Environment.UserName,
            UserName = _db.User?.DisplayName,
            RdpUser = RdpUserOf(info),
            Machine = Environment.MachineName,
            Mode = mode,
            Reason = _pendingReasons.Remove(node.Id, out var reason) ? reason : null
        };
    }

    /// <summary>All IDs of MY active sessions (RDP tabs, mstsc, others).</summary>
    public HashSet<string> MySessionIds() =>
        _registeredSessions.Values.Concat(_externalSessions.Keys).Concat(_otherSessions).ToHashSet();

    /// <summary>Someone else's session(s) on the node — not mine.</summary>
    private List<SessionInfo> OtherSessionsOn(ConnectionNode node)
    {
        // Folders never carry sessions, and an empty list skips building the id set.
        if (_activeSessions.Count == 0 || node.IsFolder) return [];
        var mine = MySessionIds();
        // A session counts as someone else's when its id is in none of this instance's three id
        // sets.
        return _activeSessions.Where(s => !mine.Contains(s.Id) && s.NodeId == node.Id).ToList();
    }

    /// <summary>Do we have at least one active session on this node?</summary>
    private bool MySessionsOn(ConnectionNode node)
    {
        if (_activeSessions.Count == 0 || node.IsFolder) return false;
        var mine = MySessionIds();
        return _activeSessions.Any(s => mine.Contains(s.Id) && s.NodeId == node.Id);
    }

    /// <summary>Connection log: tracks the end of a connection elsewhere (tab, mstsc).</summary>
    public void SessionEnded(string sessionId)
    {
        // Removal comes first and happens whether or not the store call below succeeds.
        _otherSessions.Remove(sessionId);
        try
        {
            _db.Store.EndSession(sessionId);
        }
        catch (Exception ex)
        {
            // A failed store call is only reported, so local cleanup and the work-note prompt
            // still go ahead.
            SessionProblem(L.T("main.sessions.endFailed"), ex);
        }

        // A work note is asked for only when the start time was recorded. Duration is measured
        // from that local start time.
        if (_sessionStarts.Remove(sessionId, out var start))
            AskWorkNote(sessionId, start.Name, start.NodeId, DateTime.Now - start.Start);
        RefreshActiveSessions();
    }

    /// <summary>Connection log for connections not opened as RDP tab: mstsc, link UI, inventory.</summary>
    public string? StartMonitoredSession(ConnectionNode node, RdpConnectInfo info, string mode)
    {
        // Returns null when the store rejects the start. A returned id must later be passed to
        // SessionEnded to close the log entry.
        var session = NewSessionInfo(node, info, mode);
        try
        {
            _db.Store.StartSession(session);
        }
        catch (Exception ex)
        {
            SessionProblem(L.T("main.sessions.registerFailed"), ex);
            return null;
        }

        // The id joins MySessionIds, so the heartbeat keeps it alive and it is not counted as
        // someone else's.
        _otherSessions.Add(session.Id);
        _sessionStarts[session.Id] = (DateTime.Now, node.Name, node.Id);
        RefreshActiveSessions();
        return session.Id;
    }

    private void RegisterSession(RdpSessionControl session)
    {
        // Returns early without info, when already registered, or when the node is gone from the
        // tree.
        if (session.Info == null || _registeredSessions.ContainsKey(session)
            || _tree.Get(session.Info.NodeId) is not { } node) return;

        var sessionInfo = NewSessionInfo(node, session.Info, "tab");
        _sessionStarts[sessionInfo.Id] = (DateTime.Now, node.Name, node.Id);

        try
        {
            _db.Store.StartSession(sessionInfo);
            // The session is mapped to its id only after the store accepts it, so
            // UnregisterSession later ends only sessions that were really logged.
            _registeredSessions[session] = sessionInfo.Id;
        }
        catch (Exception ex)
        {
            // If the network is down this is not fatal: the session simply
            // won't appear in "activity", but the connection still opens.
            SessionProblem(L.T("main.sessions.registerFailed"), ex);
            return;
        }

        // Recording starts only after a successful registration, because segments are stored under
        // this session id.
        StartRecording(session, node, sessionInfo.Id);
        RefreshActiveSessions();
    }

    // --- session recording ---

    /// <summary>
    /// Recording starts on its own if either the per-client setting does, or
    /// automatic recording is enabled in the settings. Without a server nothing
    /// is recorded — the recorder has nowhere to put the recording.
    /// </summary>
    private void StartRecording(RdpSessionControl session, ConnectionNode node, string sessionId, bool manual = false)
    {
        var client = ClientOf(node)?.Client;
        // A manual start skips the per-client and global settings, but never starts a second
        // recorder for the same session.
        if (_recorders.ContainsKey(session) || (!manual && client?.Records != true && !_config.RecordAllSessions)) return;

        if (!_db.Store.SupportsRecording)
        {
            if (manual) SetStatus(L.T("main.sessions.recordingNeedsApi"), isError: false);
            return;
        }

        // Uses the client's frame rate when that client records. A session recorded only because
        // of the global setting uses 10 fps.
        var fps = client?.Records == true ? client.RecordFps : 10;
        try
        {
            // Segments go to the store under this session's id. Recorder errors are passed to the
            // UI thread before they reach the status bar.
            var recorder = new SessionRecorder(session, sessionId, fps,
                segment => _db.Store.AddRecordingSegment(sessionId, segment),
                message => _view!.OnUiThread(() => SetStatus(message, isError: true)));
            _recorders[session] = recorder;
        }
        catch (Exception ex)
        {
            SessionProblem(L.T("main.sessions.recordingStartFailed"), ex);
            return;
        }
        // Refreshing the tabs shows the recording glyph and subtitle.
        RefreshTabs();
    }

    private void ToggleRecording(RdpSessionControl? session)
    {
        if (session is null) return;

        if (_recorders.TryGetValue(session, out var recorder))
        {
            // Non-admins cannot stop recording for a client that requires it. When no user is
            // signed in, the role pattern fails and stopping is allowed.
            if (session.Info != null && _tree.Get(session.Info.NodeId) is { } node
                && ClientOf(node) is { Client.RecordingRequired: true } clientNode
                && _db.User is { Role: not UserRole.Admin })
            {
                SetStatus(L.F("main.sessions.recordingRequired", ("client", clientNode.Name)), isError: false);
                return;
            }

            // Elapsed is read before StopRecording removes the recorder.
            var elapsed = recorder.Elapsed;
            StopRecording(session);
            SetStatus(L.F("main.sessions.recordingStopped",
                    ("name", session.Info?.Name),
                    ("duration", SessionInfo.FormatDuration(elapsed))), isError: false);
        }
        else
        {
            // Manual recording needs a registered session id, which only exists after the store
            // accepted the session.
            if (!_registeredSessions.TryGetValue(session, out var sessionId)
                || session.Info == null || _tree.Get(session.Info.NodeId) is not { } node)
            {
                SetStatus(L.T("main.sessions.recordingNotSignedIn"), isError: false);
                return;
            }

            StartRecording(session, node, sessionId, manual: true);
            // StartRecording may return without creating a recorder, for example without recording
            // support, so success is checked before reporting.
            if (_recorders.TryGetValue(session, out var started))
                SetStatus(L.F("main.sessions.recordingStarted",
                        ("name", session.Info.Name),
                        ("fps", started.Fps),
                        ("seconds", 60)), isError: false);
        }
    }

    private bool IsRecording(RdpSessionControl? session) => session != null && _recorders.ContainsKey(session);

    private Task StopRecording(RdpSessionControl session)
    {
        // The recorder is removed first, so a second call for the same session returns a completed
        // task.
        if (!_recorders.Remove(session, out var recorder)) return Task.CompletedTask;

        // The final snapshots are kept in the background for the player.
        var done = recorder.Stop();
        // Final snapshots are held by session id and trimmed to at most 8 entries by dropping the
        // first key in enumeration order.
        _sessionSnapshots[recorder.SessionId] = recorder.FinalSnapshotsAsync();
        while (_sessionSnapshots.Count > 8)
            _sessionSnapshots.Remove(_sessionSnapshots.Keys.First());
        // Dispose waits for Stop to finish and runs on the thread pool, not the UI thread.
        done.ContinueWith(_ => recorder.Dispose(), TaskScheduler.Default);
        RefreshTabs();
        return done;
    }

    private void UnregisterSession(RdpSessionControl session)
    {
        // Recording is stopped even for sessions that were never registered.
        StopRecording(session);
        // Sessions the store never accepted have no id, so there is no log entry to end.
        if (!_registeredSessions.Remove(session, out var sessionId)) return;
        SessionEnded(sessionId);
    }

    /// <summary>Log the connection elsewhere while it is active (normally the internal mstsc).</summary>
    private void RegisterExternalSession(ConnectionNode node, RdpConnectInfo connectInfo, Process process, string mode = "mstsc")
    {
        var info = NewSessionInfo(node, connectInfo, mode);
        // The start is recorded before the store call, just as in RegisterSession.
        _sessionStarts[info.Id] = (DateTime.Now, node.Name, node.Id);

        try
        {
            _db.Store.StartSession(info);
        }
        catch (Exception ex)
        {
            SessionProblem(L.T("main.sessions.registerFailed"), ex);
            return;
        }

        _externalSessions[info.Id] = process;
        // Process raises Exited only when EnableRaisingEvents is true.
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => _view!.OnUiThread(() =>
        {
            // Remove returns false when EndAllSessions already cleared the map, so the session is
            // not ended twice.
            if (!_externalSessions.Remove(info.Id)) return;
            SessionEnded(info.Id);
        });
        RefreshActiveSessions();
    }

    private void SessionProblem(string what, Exception ex) => SetStatus(what + ": " + ex.Message, isError: true);

    /// <summary>
    /// Host registration renewal and visibility of others' sessions.
    /// StartSession/EndSession are only sent on connect/disconnect.
    /// </summary>
    private async void Heartbeat()
    {
        // Renew the session locks too.
        await RenewSessionLocksAsync();

        // With no own sessions there is nothing to touch, but the list of others is still
        // refreshed.
        var mine = MySessionIds();
        if (mine.Count == 0)
        {
            RefreshActiveSessions();
            return;
        }
        // The store is captured on the UI thread before the background call uses it.
        var store = _db.Store;
        try
        {
            await Task.Run(() => store.TouchSessions(mine));
        }
        catch (Exception ex)
        {
            // Errors raised while the window is closing are not reported.
            if (_closed) return;
            SessionProblem(L.T("main.sessions.touchFailed"), ex);
        }

        if (_closed) return;
        RefreshActiveSessions();
    }

    /// <summary>
    /// Refresh the "activity" list and the status-bar counter. Runs on the main
    /// thread, but the store query is sent to a background.
    /// </summary>
    private async void RefreshActiveSessions()
    {
        // Checked again after the await, since closing may have started while the query ran.
        if (_closing || _closed) return;

        try
        {
            var store = _db.Store;
            // The query runs in the background, and the code after the await runs back on the UI
            // thread.
            var sessions = await Task.Run(store.GetActiveSessions);
            if (_closing || _closed) return;
            ApplyActiveSessions(sessions);
        }
        catch (Exception ex)
        {
            if (_closed) return;
            SessionProblem(L.T("main.sessions.listFailed"), ex);
        }
    }

    /// <summary>
    /// Synchronous variant: it queries the store on the calling thread and blocks it until the list
    /// arrives.
    /// </summary>
    private void RefreshActiveSessionsNow()
    {
        List<SessionInfo> sessions;
        try
        {
            sessions = _db.Store.GetActiveSessions();
        }
        catch (Exception ex)
        {
            SessionProblem(L.T("main.sessions.listFailed"), ex);
            return;
        }
        ApplyActiveSessions(sessions);
    }

    /// <summary>
    /// Keeps the sessions on nodes the user may see; admins see every session,
    /// sessions on unknown nodes are kept.
    /// </summary>
    private void ApplyActiveSessions(List<SessionInfo> sessions)
    {
        // Keeps a session if its node is unknown, the user has access to the node, or the user is
        // an admin.
        _activeSessions = sessions.Where(s => _tree.Get(s.NodeId) is not { } n
                                       || _access.HasAccess(n) || _access.IsAdmin).ToList();

        // MonitorText is updated on every call, even when the signature check below skips the
        // redraw.
        var others = _activeSessions.Count(s => !MySessionIds().Contains(s.Id));
        MonitorText = others == 0 ? null : L.N("main.sessions.othersCount", others);

        // The tree is only touched if the set of active sessions actually changed.
        var signature = string.Join("|", _activeSessions.Select(s => s.Id + ":" + s.NodeId).Order());
        if (signature == _activeSessionsSignature) return;
        _activeSessionsSignature = signature;

        UpdateTreeIcons();
        RefreshTabs();
    }

    /// <summary>
    /// On close: end the tabs, disconnect the local external sessions and free
    /// the registrations.
    /// </summary>
    private void EndAllSessions()
    {
        StopAllShares();

        // Finish the final chunk of recording before disconnecting, but never
        // let the server stall the app closing.
        var recording = _recorders.Keys.ToList().Select(StopRecording).ToArray();
        if (recording.Length > 0)
        {
            SetStatus(L.T("main.sessions.recordingsFlushing"), isError: false);
            try
            {
                // The wait is capped at 15 seconds, so a slow server delays closing by at most
                // that long.
                Task.WaitAll(recording, TimeSpan.FromSeconds(15));
            }
            catch
            {
                /* timed out or a recorder threw: closing the app wins */ 
            }
        }

        // Every own id is ended, including external and monitored ones, and each failure is
        // ignored so the rest still run.
        foreach (var sessionId in MySessionIds())
            try
            {
                _db.Store.EndSession(sessionId);
            }
            catch
            {
                /* at closing */
            }

        _registeredSessions.Clear();
        _externalSessions.Clear(); // the Exited handler then does nothing
        _otherSessions.Clear();
    }

    private void AskWorkNote(string sessionId, string nodeName, string nodeId, TimeSpan duration)
    {
        // No prompts while the window is closing or closed.
        if (_closing || _closed) return;

        var node = _tree.Get(nodeId);
        var client = node != null ? ClientOf(node) : null;
        // A missing node or client means a note is not required.
        var required = client?.Client.RequireWorkNote ?? false;

        // The note may already be set.
        var existingNote = _activeSessions.FirstOrDefault(s => s.Id == sessionId)?.WorkNote;
        // ShouldAsk decides from the settings, the minimum duration, any note already set, and
        // whether the client requires one.
        if (!WorkNoteToastViewModel.ShouldAsk(_config.AskWorkNote, _config.AskWorkNoteMinMinutes,
                                              duration, existingNote, required))
            return;

        // On the backend we ask whether there is an AI and whether the client allows it.
        var store = _db.Store;
        // When the store is not the API store, or the client disallows AI summaries, the prompt
        // opens without AI and no server call is made.
        if (store is not ApiConnectionStore api || client?.Client.NoAiSummaries == true)
        {
            _view!.OnUiThread(() => ShowWorkNotePrompt(new WorkNoteRequest(sessionId, nodeName, client?.Name, duration, required, false)));
            return;
        }
        // The server probe may block, so it runs in the background, and the prompt is shown
        // afterwards on the UI thread.
        _ = Task.Run(() =>
        {
            RefreshServerInfoForAi(api);
            var request = new WorkNoteRequest(sessionId, nodeName, client?.Name, duration, required, api.SupportsAiSummaries);
            _view!.OnUiThread(() => ShowWorkNotePrompt(request));
        });
    }

    /// <summary>
    /// Asks the server for its info (at most once every 5 min) while AI
    /// summaries are not known to be available.
    /// </summary>
    private void RefreshServerInfoForAi(ApiConnectionStore api)
    {
        // Skips the probe when AI is already known to be available, or when the last probe was
        // under 5 minutes ago: a probe at minute 0 blocks calls until minute 5.
        if (api.SupportsAiSummaries || DateTime.UtcNow - _aiInfoCheckedAt < TimeSpan.FromMinutes(5)) return;

        // The timestamp is set before the call, so a failed probe also waits the full 5 minutes
        // before retrying.
        _aiInfoCheckedAt = DateTime.UtcNow;
        try
        {
            api.GetInfo();
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // A failed probe is read as "no AI".
        }
    }

    private void ShowWorkNotePrompt(WorkNoteRequest request)
    {
        if (_closing || _closed) return;

        // While a toast is open, new requests are added to it instead of opening a second window.
        if (_workNotes != null)
        {
            _workNotes.Add(request);
            return;
        }

        var store = _db.Store;
        // Notes are saved in the background so the toast does not block the UI.
        Func<string, string, Task> save = (sessionId, note) =>
            Task.Run(() => store.SetSessionNote(sessionId, note));
        // Suggestions are offered only for the API store, and a null suggest delegate leaves the
        // toast without them.
        var suggest = store is ApiConnectionStore apiStore
            ? (Func<string, string, Task<string>>)((sessionId, note) => DraftWorkNote(apiStore, sessionId, note))
            : null;
        var vm = new WorkNoteToastViewModel(save, suggest);
        vm.Add(request);
        _workNotes = vm;
        if (_view is not Window window) return;

        var toast = new WorkNoteToastWindow(vm);
        // The owner is set only when the main window is loaded, since an owner must already be
        // shown.
        if (window.IsLoaded) toast.Owner = window;
        // The field is cleared only if it still points to this view model, so closing an old toast
        // cannot clear a newer one.
        toast.Closed += (_, _) => { if (ReferenceEquals(_workNotes, vm)) _workNotes = null; };
        toast.Show();
    }
}
