/*
 * Runs live sharing of an open RDP session, for both the owner and the viewer, and also starts the
 * background services and keeps the count of expiring items. EnsureShareAsync starts an owner
 * share and stores it in _shares, keyed by the session control. Its event handlers feed recording
 * marks, tab refreshes, a per-session laser overlay, control requests and self-ending. StopShare
 * clears every per-session dictionary for that session together. The viewer paths (join by code,
 * an accepted request, an accepted invite) each call the server through WithShareChecks and then
 * OpenViewer. Server events arrive at the Show and Handle methods.
 */
using System.Net.Http;
using System.Net.WebSockets;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Data.Share;
using RDPConnManager.Link;
using RDPConnManager.Models;
using RDPConnManager.Rdp;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Share;
using RDPConnManager.Wpf.ViewModels.Help;
using RDPConnManager.Wpf.Views.Common;
using RDPConnManager.Wpf.Views.Help;
using RDPConnManager.Wpf.Views.Share;
using Dialogs = RDPConnManager.Wpf.Services.Dialogs;

namespace RDPConnManager.Wpf.ViewModels.Main;

/// <summary>
/// Teilen von Sitzungen (Besitzer und Teilnehmer), die Zusatzdienste beim Start und die ablaufenden Elemente.
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// Builds the summary from the snapshots collected for the session and passes the two-letter UI
    /// language, such as "de". The synchronous SummarizeSession call runs on the thread pool, so
    /// waiting for the snapshots and for the server does not block the caller's thread.
    /// </summary>
    private async Task<string?> DraftWorkNote(ApiConnectionStore api, string sessionId, string? note)
    {
        // If no snapshot task was registered for this session, an already completed task with an
        // empty list is used, so the await below works in both cases.
        var pending = _sessionSnapshots.TryGetValue(sessionId, out var task) ? task : Task.FromResult(new List<SessionSnapshot>());
        var language = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return await Task.Run(async () => api.SummarizeSession(sessionId, note, language, await pending).Text);
    }

    /// <summary>Ohne Kunde alle Sitzungen der Station, mit Kunde nur dessen eigene Sitzung. Bestehendes Fenster nur nachfassen.</summary>
    public void ShowMonitor(string? clientId = null) => Open("reports.monitor", clientId is null ? null : _tree.Get(clientId), clientId);

    #region Teilen (Besitzer)

    /// <summary>
    /// An expression-bodied property, so the localized title is looked up again on each access.
    /// </summary>
    private static string ShareTitle => L.T("main.share.title");

    /// <summary>Teilt die Sitzung, die der Besitzer offen sieht. Starten, sonst die laufende Freigabe erneut zeigen.</summary>
    private async void ShareSession(RdpSessionControl session)
    {
        // EnsureShareAsync reports its own failures in a dialog, so null only means there is
        // nothing to show.
        var share = await EnsureShareAsync(session);
        if (share is not null)
        {
            ShowShareWindow(session, share);
        }
    }

    /// <summary>Startet die Freigabe zur Sitzung oder liefert die laufende. <c>null</c>, wenn sie nicht möglich ist.</summary>
    private async Task<ShareOwnerSession?> EnsureShareAsync(RdpSessionControl session)
    {
        // Reads Api once, so the checks, the start and the event handlers all use the same store,
        // even across the await below.
        var api = Api;
        if (api is null)
        {
            Dialogs.Info(L.T("main.share.needsApi"), ShareTitle);
            return null;
        }
        // Only a connected session with Info can be shared. A null session also lands here through
        // the null-conditional access.
        if (session?.Info is not { } info || session.State != RdpSessionState.Connected)
        {
            Dialogs.Info(L.T("main.share.needsSession"), ShareTitle);
            return null;
        }

        // A share that is already running is returned as it is, so a second click reopens its
        // window instead of starting a second share.
        if (_shares.TryGetValue(session, out var existing))
        {
            return existing;
        }

        SetStatus(L.F("main.share.sharing", ("name", info.Name)));
        try
        {
            var share = await ShareOwnerSession.StartAsync(api, session, info.NodeId, _db.Crypto.ExportKey());
            // Another call may have registered a share for the same session while StartAsync was
            // awaited. The newer share is disposed and the registered one kept, so _shares holds
            // at most one share per session.
            if (_shares.TryGetValue(session, out var running))
            {
                _ = share.DisposeAsync();
                return running;
            }
            _shares[session] = share;
            // Sperrt der Kunde die Zwischenablage, gilt das auch für die Freigabe; ohne Kunde ist sie frei.
            var clientInfo = _tree.Get(info.NodeId) is { } hostNode ? ClientOf(hostNode)?.Client : null;
            // The clipboard stays allowed unless the client has BlockClipboard set. If there is no
            // host node or no client, the value is true.
            share.AllowClipboard = !(clientInfo?.BlockClipboard ?? false);

            // Meldungen der Freigabe landen als Marke in der laufenden Aufzeichnung.
            share.Activity += text => _view.OnUiThread(() =>
            {
                // Marks are written only while a recorder exists for the session. The recording id
                // and offset are captured on the UI thread before the work moves to the thread
                // pool, so the mark keeps the time at which the message arrived.
                if (_recorders.TryGetValue(session, out var recorder))
                {
                    var id = recorder.SessionId;
                    // Converts the elapsed time to whole milliseconds, for example 90.5 seconds of
                    // recording becomes a mark at 90500.
                    var at = (long)recorder.Elapsed.TotalMilliseconds;
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            // The server call runs off the UI thread. Only the two listed
                            // exception types are swallowed; any other exception escapes the task
                            // unobserved.
                            api.AddRecordingMark(id, at, text);
                        }
                        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
                        {
                            // reines Protokoll: eine verlorene Zeile ist kein Grund zum Abbrechen.
                        }
                    });
                }
            });

            // Holds the last viewer count seen. The closure shares it across Changed calls, which
            // may come from other threads.
            int viewers = 0;
            share.Changed += () =>
            {
                var count = share.Viewers.Count;
                // Exchange stores the new count and returns the old one, so tabs are refreshed
                // only when the count really changes. If Changed fires twice with 2 viewers, only
                // the first call refreshes.
                if (Interlocked.Exchange(ref viewers, count) != count)
                {
                    _view.OnUiThread(RefreshTabs);
                }
            };
            share.Pointer += (x, y, visible, name) => _view.OnUiThread(() =>
            {
                // Pointer events can still arrive after StopShare. This check drops them so that
                // no new laser is created for a share that has ended.
                if (!_shares.ContainsKey(session))
                {
                    return;
                }
                // A laser overlay is created on the first pointer event for a session and reused
                // after that.
                if (!_lasers.TryGetValue(session, out var laser))
                {
                    _lasers[session] = laser = new LaserOverlay();
                }
                laser.Point(session, x, y, visible, name);
            });
            // Runs on the UI thread because ShowControlRequest opens a window. The session name is
            // passed for the toast text.
            share.ControlRequested += (peer, name) => _view.OnUiThread(() => ShowControlRequest(share, peer, name, info.Name));
            // Endet die Freigabe von selbst, verschwinden Besitzerfenster und Laser.
            share.Ended += reason => _view.OnUiThread(() =>
            {
                // StopShare also disposes the share and removes the window and the laser, so the
                // ended share leaves no entry behind.
                StopShare(session);
                SetStatus(L.F("main.share.ended", ("name", info.Name), ("reason", reason)));
            });
            // Refreshes the tabs so they reflect that the session is now shared.
            RefreshTabs();
            // The status shows the join code in the display format from ShareRules.Format.
            SetStatus(L.F("main.share.shared", ("name", info.Name), ("code", ShareRules.Format(share.Info.Code))));
            return share;
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or WebSocketException or HttpRequestException or OperationCanceledException)
        {
            // Start failures of the listed types end in an error dialog and null. Other exception
            // types propagate to the caller.
            ShowError(L.T("main.share.shareFailed"), ex);
            return null;
        }
    }

    /// <summary>Zeigt das Besitzerfenster oder holt das schon offene nach vorn.</summary>
    private void ShowShareWindow(RdpSessionControl session, ShareOwnerSession share)
    {
        // Only one owner window exists per session. A second call brings the existing window to
        // the front.
        if (_shareWindows.TryGetValue(session, out var window))
        {
            window.Activate();
            return;
        }
        // The window's stop action goes through StopShare, so stopping from the window tears down
        // the laser and the share as well.
        window = new ShareOwnerWindow(share, () => StopShare(session));
        _shareWindows[session] = window;
        // Removing the entry when the window closes lets a later ShowShareWindow create a new
        // window.
        window.Closed += (_, _) => _shareWindows.Remove(session);
        Dialogs.Show(window);
    }

    /// <summary>Stoppt die Freigabe der Sitzung und schließt auch den Laser und das Besitzerfenster.</summary>
    private void StopShare(RdpSessionControl session)
    {
        // Each step acts only if its dictionary still holds the session. A second call, for
        // example Ended after a stop from the window, then only refreshes the tabs.
        _helpOnlyShares.Remove(session);
        if (_lasers.Remove(session, out var laser))
        {
            laser.Close();
        }
        if (_shareWindows.Remove(session, out var window))
        {
            window.Close();
        }
        if (_shares.Remove(session, out var share))
        {
            // The share is removed from _shares before DisposeAsync is started, so handlers that
            // check _shares see it as gone at once.
            _ = share.DisposeAsync();
        }
        RefreshTabs();
    }

    private void StopAllShares()
    {
        // Iterates over a copy, because StopShare removes entries from _shares during the loop.
        foreach (var session in _shares.Keys.ToList())
        {
            StopShare(session);
        }
    }

    private void ShowShareRequest(ServerEvent e)
    {
        // The event is ignored without an API connection or without a request id to answer.
        if (Api is not { } api || e.RequestId is not { } requestId)
        {
            return;
        }
        // The extra line is added only when Accepted is explicitly false; a null value adds
        // nothing.
        var knownElsewhere = e.Accepted == false ? "\n" + L.F("main.share.requestNoAccess", ("who", e.FromName)) : "";
        RequestToastWindow.ShowRequest(Dialogs.Owner,
            L.F("main.share.requestTitle", ("who", e.FromName)),
            L.F("main.share.quotedName", ("name", e.NodeName))
                + (string.IsNullOrWhiteSpace(e.Message) ? "" : "\n" + L.F("main.share.quotedMessage", ("message", e.Message)))
                + knownElsewhere,
            (accepted, reply) =>
                this.WithShareChecks(() =>
                {
                    // A whitespace-only reply is sent as null and any other reply is trimmed.
                    // Passing the node id lets WithShareChecks ask for the client password or the
                    // connect code and then retry.
                    api.RespondShareRequest(requestId, accepted, string.IsNullOrWhiteSpace(reply) ? null : reply.Trim(), null);
                    return true;
                }, e.NodeId, L.T("main.share.reply")),
            new RequestToastButtons(
                L.T("main.share.show"),
                null,
                L.T("main.share.decline"),
                L.T("main.share.showReply"),
                "",
                L.T("main.share.declineReply")));
    }

    /// <summary>Der Teilnehmer will übernehmen; der Besitzer entscheidet in seiner eigenen Freigabe.</summary>
    private void ShowControlRequest(ShareOwnerSession share, ushort peer, string name, string sessionName)
    {
        // Shared by the three handlers below. It ensures the viewer gets a Deny only when nobody
        // answered and the share is still running.
        bool answered = false;
        var toast = RequestToastWindow.ShowRequest(Dialogs.Owner,
            L.F("main.share.controlTitle", ("who", name)),
            L.F("main.share.controlText", ("name", sessionName)),
            (accepted, reply) =>
            {
                answered = true;
                if (!accepted)
                {
                    // An empty reply is replaced by the standard denial text.
                    share.Deny(peer, string.IsNullOrWhiteSpace(reply) ? L.T("main.share.controlDenied") : reply);
                }
                else if (share.Grant(peer))
                {
                    SetStatus(L.F("main.share.controlGranted", ("who", name), ("name", sessionName)));
                }
                else
                {
                    // Grant returned false, so the requesting viewer is no longer there to receive
                    // control.
                    SetStatus(L.F("main.share.controlViewerGone", ("who", name)));
                }
            },
            new RequestToastButtons(
                L.T("main.share.controlGive"),
                null,
                L.T("common.no"),
                "",
                "",
                L.T("main.share.controlDenyReply")));
        // Schließt sich das Fenster ohne Antwort, kommt ein Nein — der Teilnehmer wartet sonst weiter.
        toast.Closed += (_, _) =>
        {
            if (!answered)
            {
                share.Deny(peer, L.T("main.share.controlDenied"));
            }
        };
        share.Ended += _ => _view.OnUiThread(() =>
        {
            // Marks the request as answered before the toast closes, so the Closed handler sends
            // no Deny to a share that has ended.
            answered = true;
            if (toast.IsLoaded)
            {
                toast.Close();
            }
        });
    }

    private void JoinShare()
    {
        var api = Api;
        if (api is null)
        {
            Dialogs.Info(L.T("main.share.needsApi"), ShareTitle);
            return;
        }
        // A null input means the prompt was cancelled.
        var input = Dialogs.Prompt(L.T("main.share.joinTitle"), L.T("main.share.joinPrompt"), true, false, null, L.T("main.share.join"), "");
        if (input is null)
        {
            return;
        }
        // Normalize returns null for input it cannot read as a code; the user then gets a warning
        // and nothing is sent.
        if (ShareRules.Normalize(input) is not { } code)
        {
            Dialogs.Warning(L.T("main.share.badCode"), ShareTitle);
            return;
        }
        // Erst die Freigabe suchen, dann beitreten.
        if (this.WithShareChecks(() => api.FindShare(code), null, ShareTitle) is not { } found)
        {
            return;
        }
        if (this.WithShareChecks(() => api.JoinShare(code), found.NodeId, L.F("main.share.what", ("name", found.NodeName))) is { } info)
        {
            OpenViewer(api, info);
        }
    }

    /// <summary>Bittet den Besitzer einer Sitzung aus der offenen Session-Übersicht, sie zu teilen.</summary>
    public void RequestShare(SessionInfo session)
    {
        // Without an API connection the request is dropped silently.
        if (Api is not { } api)
        {
            return;
        }
        // The owner is named by UserName and falls back to the login when no name is set.
        var message = Dialogs.Prompt(L.T("main.share.requestViewTitle"),
            L.F("main.share.requestViewPrompt", ("who", session.UserName ?? session.UserLogin), ("name", session.NodeName)),
            false, false, null, L.T("main.share.ask"), "");
        if (message is null)
        {
            return;
        }
        // The action returns true, and WithShareChecks yields false on failure, so the status line
        // changes only after a successful request.
        if (this.WithShareChecks(() =>
            {
                api.RequestShare(session.Id, string.IsNullOrWhiteSpace(message) ? null : message.Trim());
                return true;
            }, session.NodeId, L.F("main.share.what", ("name", session.NodeName))))
        {
            SetStatus(L.F("main.share.requestViewSent", ("who", session.UserName ?? session.UserLogin)));
        }
    }

    private void ShowShareInvite(ServerEvent e)
    {
        if (Api is not { } api || e.RequestId is not { } inviteId)
        {
            return;
        }
        RequestToastWindow.ShowRequest(Dialogs.Owner,
            L.F("main.share.inviteTitle", ("who", e.FromName)),
            L.F("main.share.inviteText", ("name", e.NodeName))
                + (string.IsNullOrWhiteSpace(e.Message) ? "" : "\n" + L.F("main.share.quotedMessage", ("message", e.Message))),
            (accepted, reply) =>
            {
                // A whitespace-only reply is sent as null.
                var message = string.IsNullOrWhiteSpace(reply) ? null : reply;
                if (!accepted)
                {
                    // A refusal is sent without a node id, so it never triggers password or code
                    // prompts.
                    this.WithShareChecks(() => api.AnswerShareInvite(inviteId, false, message), null, L.T("main.share.reply"));
                    return;
                }
                if (this.WithShareChecks(() => api.AnswerShareInvite(inviteId, true, message), e.NodeId, L.F("main.share.what", ("name", e.NodeName))) is { } info)
                {
                    OpenViewer(api, info);
                }
            },
            new RequestToastButtons(
                L.T("main.share.help"),
                null,
                L.T("main.share.notNow"),
                L.T("main.share.helpReply"),
                "",
                L.T("main.share.notNowReply")));
    }

    /// <summary>
    /// Asks a colleague from the chat for help: shares the session shown now ("help only"), hands
    /// them control once they join, and invites them to watch. Their refusal ends the share again.
    /// </summary>
    private async void AskForHelp(string login, string name)
    {
        // Shares whatever session is shown at this moment; without one, the same notice as for
        // sharing appears.
        if (Api is not { } api || CurrentSession() is not { } session)
        {
            Dialogs.Info(L.T("main.share.needsSession"), ShareTitle);
            return;
        }
        // Checked before EnsureShareAsync, so only a share started by this call is marked as
        // help-only. A share that was already running is not stopped if the colleague refuses.
        var fresh = !_shares.ContainsKey(session);
        if (await EnsureShareAsync(session) is not { } share) return;
        if (fresh) _helpOnlyShares[session] = login;
        // Set on existing shares too, so the invited login gets control automatically when it
        // joins.
        share.AutoGrantLogin = login;
        try
        {
            // The invitation call runs on the thread pool so it does not block the UI thread.
            await Task.Run(() => api.InviteToShare(share.Info.Code, login, null));
            SetStatus(L.F("main.share.requestViewSent", ("who", name)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or UnauthorizedAccessException)
        {
            ShowError(L.T("main.share.shareFailed"), ex);
        }
    }

    /// <summary>Lehnt ein Eingeladener ab, endet die nur für ihn gestartete Freigabe, solange niemand zusieht.</summary>
    private void HandleShareInviteResponse(ServerEvent e)
    {
        // Only an explicit true counts as acceptance; false or null are handled as a refusal.
        if (e.Accepted == true)
        {
            return;
        }
        // Iterates over a copy, because entries are removed from _helpOnlyShares inside the loop.
        foreach (var (session, login) in _helpOnlyShares.ToList())
        {
            // Logins are compared without regard to case.
            if (!string.Equals(login, e.FromLogin, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            _helpOnlyShares.Remove(session);
            // The help-only mark is dropped in any case, but the share ends only while nobody is
            // watching it.
            if (_shares.TryGetValue(session, out var share) && share.Viewers.Count == 0)
            {
                // Clears the automatic grant before stopping, so the refusing colleague gets no
                // control if they join in the meantime.
                share.AutoGrantLogin = null;
                StopShare(session);
            }
        }
    }

    /// <summary>Die Antwort auf die Anfrage: Zusage öffnet die Freigabe sofort, Ablehnung oder Abbruch nennt den Grund (v6.2.1).</summary>
    private void HandleShareResponse(ServerEvent e)
    {
        // Opens the share only with acceptance, a code and an API connection. Every other case,
        // including an acceptance without a code, shows the declined message.
        if (e.Accepted == true && e.Code is not null && Api is { } api)
        {
            SetStatus(L.F("main.share.responseOpening", ("who", e.FromName), ("name", e.NodeName)));
            if (this.WithShareChecks(() => api.JoinShare(e.Code), e.NodeId, L.F("main.share.what", ("name", e.NodeName))) is { } info)
            {
                OpenViewer(api, info);
            }
            return;
        }
        Dialogs.Info(L.F("main.share.responseDeclined", ("who", e.FromName), ("name", e.NodeName))
            + (string.IsNullOrWhiteSpace(e.Message) ? "" : "\n" + L.F("main.share.quotedMessage", ("message", e.Message))), ShareTitle);
    }

    private async void OpenViewer(ApiConnectionStore api, ShareInfo info)
    {
        try
        {
            // The viewer connects with the key exported from the local crypto store. Failures of
            // the listed types end in an error dialog; other types propagate.
            var share = await ShareViewerSession.ConnectAsync(api, info, _db.Crypto.ExportKey());
            Dialogs.Show(new ShareViewerWindow(share));
            SetStatus(L.F("main.share.viewing", ("owner", info.OwnerName), ("name", info.NodeName)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or WebSocketException or HttpRequestException or OperationCanceledException)
        {
            ShowError(L.T("main.share.openFailed"), ex);
        }
    }

    /// <summary>
    /// Führt die Aktion aus und fragt bei Bedarf nach dem Kundenpasswort oder dem Verbinde-Code; danach
    /// ein neuer Versuch, höchstens vier. Fehlt die Einrichtung des Verbinde-Codes, wird sie angeboten.
    /// </summary>
    private T? WithShareChecks<T>(Func<T> action, string? nodeId, string what)
    {
        var api = Api;
        // At most four attempts. Each confirmed password or code prompt leads to another attempt,
        // for example password, then code, then success on the third try. If the fourth attempt
        // also needs a prompt, default is returned after that prompt.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                return action();
            }
            catch (ConnectCodeSetupRequiredException e)
            {
                // Missing connect-code setup ends the action at once; the setup page opens only if
                // the user agrees.
                if (Dialogs.Ask(L.F("main.code.setupAsk", ("message", e.Message)), ShareTitle))
                {
                    Open("security.totp");
                }
                return default;
            }
            catch (ClientPasswordRequiredException) when (api is not null && nodeId is not null)
            {
                if (Dialogs.ShowDialog(new ClientPasswordPromptWindow(api, nodeId, what)) != true)
                {
                    return default;
                }
            }
            catch (ConnectCodeRequiredException) when (api is not null && nodeId is not null)
            {
                // Without a user or a stored setting, 15 minutes is used, adjusted by
                // ConnectCodeWindow.Normalize.
                var window = new ConnectCodePromptWindow(api, nodeId, what, ConnectCodeWindow.Normalize(_db.User?.ConnectCodeMinutes ?? 15));
                if (Dialogs.ShowDialog(window) != true || window.Result is not { } status)
                {
                    return default;
                }
                // Shows how long the code is valid, then the loop tries the action again.
                ShowConnectCodeValidity(status);
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
            {
                // Any other exception type propagates to the caller.
                ShowError(L.F("main.code.failed", ("what", what)), ex);
                return default;
            }
        }
        return default;
    }

    #endregion

    private void StartExtras()
    {
        // Each reachability update refreshes the tree icons on the UI thread.
        _reachability.Updated += () => _view.OnUiThread(UpdateTreeIcons);
        _reachabilityTimer.Tick += (_, _) => StartReachabilityCheck();
        _reachabilityTimer.Start();
        // Runs the first check at once, without waiting for the first timer tick.
        StartReachabilityCheck();
        UpdateExpiringStatus();
        StartInventorySchedule();
        StartCalendarBadges();
        StartEntraRefresh();
        if (ListenForLinks)
        {
            // The listener stops through the _linkListener token, and incoming links are handled
            // on the UI thread.
            AppLink.Listen(message => _view.OnUiThread(() => HandleLink(message)), _linkListener.Token);
        }
        if (PendingLink is { } link)
        {
            // A link received before startup is handled once the extras are running.
            _view.OnUiThread(() => HandleLink(link));
        }
    }

    #region Ablaufende Elemente

    /// <summary>Text für die Statuszeile, oder null, wenn nichts ansteht.</summary>
    public string? ExpiringText
    {
        get => _expiringText;
        private set => Set(ref _expiringText, value);
    }

    /// <summary>Zählt die Elemente, die in den nächsten 30 Tagen ablaufen, für die Statuszeile.</summary>
    public void UpdateExpiringStatus()
    {
        // Counts items that expire by today plus 30 days, and only those whose client node is in
        // the tree and accessible to this user. For example, with 5 items and 2 of them without
        // access, the count is 3. A count of 0 sets the text to null.
        try
        {
            // Nur, was dieser Benutzer sehen darf.
            var items = _db.Store.GetExpiringItems(DateTime.Today.AddDays(30))
                .Count(i => _tree.Get(i.ClientId) is { } c && _access.HasAccess(c));
            // Any exception leaves both the count and the text at their previous values.
            _expiringCount = items;
            ExpiringText = items == 0 ? null : L.N("main.status.expiring", items);
        }
        catch (Exception)
        {
            // Ein geschlossenes Fenster oder eine gesperrte Datenbank ist hier kein Grund zum Abbrechen.
        }
    }

    private void OpenExpiring()
    {
        // Recounts after Open returns, so the status line keeps up with changes made from the
        // report.
        Open("reports.expiring");
        UpdateExpiringStatus();
    }

    #endregion
}
