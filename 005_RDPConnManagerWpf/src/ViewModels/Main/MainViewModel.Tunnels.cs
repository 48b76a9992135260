/*
 * Tracks tunnel statuses fetched from the API and turns them into main-window state. LoadTunnels
 * pulls the list on a worker thread, stores it in _tunnels, then refreshes tree icons, the summary
 * properties and the per-tab tunnel badges. The read-only tunnel properties compute from _tunnels
 * on each read, so UpdateTunnelsSummary raises change notifications for them after every reload.
 * Connecting through a tunnel opens a lease and polls it until it leaves the pending states, then
 * launches the session against a local relay port. A timeout can lead to OfferTunnelReconnect,
 * which rebuilds the tunnel and retries through a callback.
 */
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Rdp;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Common;
using RDPConnManager.Wpf.Views.SecurityUi;

namespace RDPConnManager.Wpf.ViewModels.Main;

public sealed partial class MainViewModel : WindowViewModel
{
    /// <summary>
    /// Renders the connect-code badge from _connectCodeUntil, where DateTime.MaxValue marks a code
    /// valid for the whole session. Remaining minutes are rounded up with a floor of 1: 90 s left
    /// gives ceil(1.5) = 2, and 10 s gives 1, so a live code never shows 0.
    /// </summary>
    private void UpdateConnectCodeStatus()
    {
        var until = _connectCodeUntil;
        // An expiry at or before now counts as expired. The field is also cleared, so later calls
        // take this branch at once.
        if (until is null || until <= DateTime.UtcNow)
        {
            ConnectCodeText = null;
            _connectCodeUntil = null;
            return;
        }
        ConnectCodeToolTip = until == DateTime.MaxValue
            ? L.T("main.code.validSession")
            : L.F("main.code.validUntil", ("until", until.Value.ToLocalTime()));
        ConnectCodeText = until == DateTime.MaxValue
            ? L.T("main.code.badgeSession")
            : L.F("main.code.badgeMinutes", ("minutes", Math.Max(1, (int)Math.Ceiling((until.Value - DateTime.UtcNow).TotalMinutes))));
    }

    public bool TunnelsVisible => _tunnels.Count > 0;
    public string TunnelsCountText => $"{_tunnels.Count(t => t.State == TunnelState.Up)}/{_tunnels.Count}";
    // celkový stav všech AKTIVOVANÝCH tunelů pro tlačítko v hlavním okně.
    public TunnelsHealth TunnelsState
    {
        // Any crashed tunnel makes the result Failed. Ok needs a non-empty list with every tunnel
        // Up. Otherwise any Up or Connecting tunnel gives Partial, and an empty list or one with
        // only other states gives None. Example: 2 Up and 1 Pending gives Partial.
        get
        {
            var failed = _tunnels.Count(t => t.State == TunnelState.Crashed);
            var up = _tunnels.Count(t => t.State == TunnelState.Up);
            var connecting = _tunnels.Count(t => t.State == TunnelState.Connecting);
            if (failed > 0) return TunnelsHealth.Failed;
            if (_tunnels.Count > 0 && up == _tunnels.Count) return TunnelsHealth.Ok;
            return up > 0 || connecting > 0 ? TunnelsHealth.Partial : TunnelsHealth.None;
        }
    }

    // přehled, kolik tunelů běží a kolik selhalo
    public string TunnelsSummary
    {
        get
        {
            var up = _tunnels.Count(t => t.State == TunnelState.Up);
            var failed = _tunnels.Count(t => t.State == TunnelState.Crashed);
            return failed > 0
                ? L.F("main.tunnels.summaryFailed", ("up", up), ("total", _tunnels.Count), ("failed", failed))
                : L.F("main.tunnels.summary", ("up", up), ("total", _tunnels.Count));
        }
    }

    /// <summary>
    /// Uses the same counts as TunnelsSummary. Only the failed case has its own text key; the other
    /// case shares main.tunnels.summary.
    /// </summary>
    public string TunnelsAutomationName
    {
        get
        {
            var up = _tunnels.Count(t => t.State == TunnelState.Up);
            var failed = _tunnels.Count(t => t.State == TunnelState.Crashed);
            return failed > 0
                ? L.F("main.tunnels.automationFailed", ("up", up), ("total", _tunnels.Count), ("failed", failed))
                : L.F("main.tunnels.summary", ("up", up), ("total", _tunnels.Count));
        }
    }

    /// <summary>
    /// Crashed tunnels come first, then connecting, up and any other state, with ties sorted by
    /// name ignoring case in the current culture. At most InventoryHitsLimit rows are built, and
    /// TunnelsMore reports how many were left out.
    /// </summary>
    public IReadOnlyList<TunnelRow> TunnelRows => _tunnels
        .OrderBy(t => t.State switch
        {
            TunnelState.Crashed => 0,
            TunnelState.Connecting => 1,
            TunnelState.Up => 2,
            _ => 3,
        })
        .ThenBy(t => t.Tunnel.Name, StringComparer.CurrentCultureIgnoreCase)
        .Take(InventoryHitsLimit)
        .Select(status =>
        {
            var owner = _tree.Get(status.Tunnel.NodeId);
            // The owning node's name is shown only when the node exists in the tree and the user
            // has access to it. Otherwise the detail holds just the state text.
            var ownerName = owner != null && _access.HasAccess(owner) ? owner.Name : null;
            var detail = (ownerName != null ? "  •  " + ownerName : "")
                + "  –  " + NodeVisuals.TunnelStateText(status);
            return new TunnelRow(status.Tunnel.Name, detail, status.State);
        })
        .ToList();

    /// <summary>
    /// Example: with a limit of 10 and 13 tunnels, the text reports 3 more. At or below the limit
    /// it is null.
    /// </summary>
    public string? TunnelsMore => _tunnels.Count <= InventoryHitsLimit
        ? null
        : L.F("main.tunnels.more", ("count", _tunnels.Count - InventoryHitsLimit));

    public string VpnButtonText => _tunnels.Count == 0
        ? L.T("main.tunnels.button")
        : L.F("main.tunnels.buttonCount", ("up", _tunnels.Count(t => t.State == TunnelState.Up)), ("total", _tunnels.Count));

    public string VpnButtonToolTip
    {
        get
        {
            var up = _tunnels.Count(t => t.State == TunnelState.Up);
            var failed = _tunnels.Count(t => t.State == TunnelState.Crashed);
            return failed > 0
                ? L.F("main.tunnels.buttonTipFailed", ("up", up), ("total", _tunnels.Count), ("failed", failed))
                : L.F("main.tunnels.buttonTip", ("up", up), ("total", _tunnels.Count));
        }
    }

    public bool VpnFailed => _tunnels.Any(t => t.State == TunnelState.Crashed);

    /// Doplní stav každé otevřené záložky vypočtený z informací o tunelech.
    private void UpdateTabTunnels()
    {
        // Client-card tabs, tabs without a node id, unknown nodes and RDP or VNC nodes get no
        // badge. Other nodes take the tunnel of the node itself or of an ancestor.
        foreach (var tab in Tabs)
        {
            var node = tab.Kind == SessionTabKind.ClientCard || tab.NodeId == null
                ? null
                : _tree.Get(tab.NodeId);
            // The node itself is checked first, then its ancestors in the order _tree.Ancestors
            // yields them. The first one that has a tunnel in _tunnels is used.
            var relevant = node == null || node.Settings.Protocol is ConnectionProtocol.Rdp or ConnectionProtocol.Vnc
                ? null
                : new[] { node }.Concat(_tree.Ancestors(node))
                    .Select(n => _tunnels.FirstOrDefault(t => t.Tunnel.NodeId == n.Id))
                    .FirstOrDefault(t => t != null);
            if (relevant == null)
            {
                // Clearing both brush and text removes a badge left from an earlier refresh, for
                // example after the tunnel disappeared from the list.
                tab.TunnelBrush = null;
                tab.TunnelText = "";
                continue;
            }
            // Up, Connecting and Crashed map to distinct brush keys, and every other state uses
            // the idle brush. _view is dereferenced without a check, so it must be set by now.
            tab.TunnelBrush = _view!.Brush(relevant.State switch
            {
                TunnelState.Up => "Rcm.ConnectedBrush",
                TunnelState.Connecting => "Rcm.ConnectingBrush",
                TunnelState.Crashed => "Rcm.DisconnectedBrush",
                _ => "Rcm.IdleBrush",
            });
            var name = relevant.Tunnel.Name;
            // UpSince is parsed as a round-trip timestamp and shown in local time. If it is
            // missing or fails to parse, the plain up text is used. A crashed tunnel includes
            // LastError only when it is non-empty.
            tab.TunnelText = relevant.State switch
            {
                TunnelState.Up when relevant.UpSince is { } since && DateTime.TryParse(since, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) =>
                    L.F("main.tabTunnel.upSince", ("name", name), ("since", d.ToLocalTime())),
                TunnelState.Up => L.F("main.tabTunnel.up", ("name", name)),
                TunnelState.Connecting => L.F("main.tabTunnel.connecting", ("name", name)),
                TunnelState.Crashed when relevant.LastError is { Length: > 0 } err =>
                    L.F("main.tabTunnel.failedWithError", ("name", name), ("error", err)),
                TunnelState.Crashed => L.F("main.tabTunnel.failed", ("name", name)),
                _ => L.F("main.tabTunnel.disconnected", ("name", name)),
            };
        }
    }

    private void UpdateTunnelsSummary()
    {
        // Every derived property is notified on each call. Their values can change even when the
        // id/state signature does not, for example a new tunnel name or error text.
        foreach (var p in new[] { nameof(TunnelsVisible), nameof(TunnelsCountText), nameof(TunnelsState),
            nameof(TunnelsSummary), nameof(TunnelsAutomationName), nameof(TunnelRows), nameof(TunnelsMore), nameof(VpnButtonText), nameof(VpnButtonToolTip),
            nameof(VpnFailed) })
            OnPropertyChanged(p);
        // The signature joins id=state pairs in list order, such as "a=Up;b=Crashed". The start
        // page is rebuilt only when a tunnel appears, disappears, changes state or moves, and only
        // while the dashboard is visible. The signature is stored even when the dashboard is
        // hidden.
        var signature = string.Join(";", _tunnels.Select(t => t.Tunnel.Id + "=" + t.State));
        if (signature == _tunnelsSignature)
            return;
        _tunnelsSignature = signature;
        if (IsDashboardVisible)
            RefreshStartPage();
    }
    /// <summary>
    /// The API call runs on a worker thread. The two listed exception types yield null, so the
    /// previous _tunnels stays in place.
    /// </summary>
    public async void LoadTunnels()
    {
        if (Api == null)
            return;
        var tunnels = await Task.Run(() =>
        {
            try
            {
                return Api.GetTunnels();
            }
            catch (Exception exc) when (exc is InvalidOperationException or UnauthorizedAccessException)
            {
                return null; // nepřekáží, zkusíme to příště
            }
        });
        // A null result refreshes nothing. After the window has closed, the tree and tabs are left
        // alone.
        if (tunnels == null || _closed)
            return;
        // _tunnels is replaced before the three updates because each of them reads it.
        _tunnels = tunnels;
        UpdateTreeIcons();
        UpdateTunnelsSummary();
        UpdateTabTunnels();
    }

    /// Najde definici tunelu u uzlu nebo jeho NEJBLIŽŠÍHO předka, který ho má. Žádný -> null.
    private TunnelDefinition? TunnelFor(ConnectionNode node)
    {
        // Returns null when there is no API or no known tunnels, and for a non-folder node whose
        // protocol is RDP, VNC or DirectVnc. Because the pattern binds tighter than &&, the folder
        // check applies only to the protocol test, so folders are searched whatever their
        // protocol.
        if (Api == null || _tunnels.Count == 0 ||
            node.Settings.Protocol is ConnectionProtocol.Rdp or ConnectionProtocol.Vnc or ConnectionProtocol.DirectVnc &&
            !node.IsFolder)
            return null;
        // The node is checked before its ancestors, and the first tunnel definition found is
        // returned.
        foreach (var candidate in new[] { node }.Concat(_tree.Ancestors(node)))
        {
            var status = _tunnels.FirstOrDefault(t => t.Tunnel.NodeId == candidate.Id);
            if (status != null)
                return status.Tunnel;
        }
        return null;
    }

    // Naváže tunel k uzlu a spustí připojení přes místní relé (host 127.0.0.1 + port relé).
    private async void ConnectThroughTunnel(ConnectionNode node, RdpConnectInfo info, TunnelDefinition tunnel,
        bool external, string rdpUser, string? otpError = null, int attempt = 0)
    {
        var api = Api!;
        // jednorázový kód - ptáme se jen když tunel ještě neběží ani se nenavazuje (nebo předchozí kód neprošel).
        string? otp = null;
        // A tunnel missing from _tunnels has a null state, which also counts as neither Up nor
        // Connecting, so the code is asked for.
        if (tunnel.OtpMode == OtpMode.Prompt &&
            (otpError != null || _tunnels.FirstOrDefault(s => s.Tunnel.Id == tunnel.Id)?.State is not (TunnelState.Up or TunnelState.Connecting)))
        {
            otp = OtpCodeWindow.Ask(Dialogs.Owner, api, tunnel, node.Id, otpError);
            if (otp == null)
                return; // zrušeno
        }
        SetStatus(L.F("main.tunnel.establishing", ("tunnel", tunnel.Name), ("name", node.Name)), false);
        var busy = BusyWindow.Open(Dialogs.Owner, L.F("main.tunnel.busyTitle", ("name", node.Name)),
            L.F("main.tunnel.busyEstablishing", ("tunnel", tunnel.Name), ("kind", TunnelPresets.DisplayName(tunnel))));
        // The busy window's token goes both to Task.Run and into WaitForTunnel, so a cancel stops
        // the wait at the next poll.
        var cancel = busy.Token;
        // otevření tunelu a čekání běží na pozadí, okno průběhu umožní zrušení.
        TunnelLease? lease = null;
        Exception? error = null;
        try
        {
            lease = await Task.Run(() => WaitForTunnel(api, node, tunnel, otp, busy, cancel), cancel);
        }
        catch (Exception exc)
        {
            error = exc; // i zrušení je OperationCanceledException - viz rozlišení níže
        }
        if (_closed)
            return;
        // Cancellation is judged before the error, so a cancel that surfaced as another exception
        // is still reported as cancelled, not as a failure.
        var cancelled = error is OperationCanceledException || cancel.IsCancellationRequested;
        if (!busy.IsClosed) busy.Close();
        // The list is reloaded after every outcome, so badges and summary follow what the server
        // now reports.
        LoadTunnels();
        if (cancelled)
        {
            SetStatus(L.F("main.tunnel.waitCancelled", ("tunnel", tunnel.Name)), false);
            return;
        }
        if (error != null)
        {
            SetStatus(L.F("main.tunnel.error", ("tunnel", tunnel.Name), ("error", error.Message)), false);
            // Jednorázový kód neprošel - zkusíme to znovu s novým kódem (nejvýš 3×).
            if (attempt < 3 && OtpCodeWindow.NeedsNewCode(tunnel, error.Message, otp != null))
            {
                ConnectThroughTunnel(node, info, tunnel, external, rdpUser, error.Message, attempt + 1);
                return;
            }
            // Timeout = podezření, že tunel neodpovídá: nabídneme jeho obnovení a pak se připojí znovu.
            if (error is TimeoutException && await OfferTunnelReconnect(node, L.F("main.tunnel.timeoutProblem", ("tunnel", tunnel.Name)),
                relay => Launch(node, info with { Host = "127.0.0.1", Port = relay.Port }, external, rdpUser)))
                return;
            ShowError(L.F("main.tunnel.failed", ("tunnel", tunnel.Name)), error);
            return;
        }
        var relayHost = TunnelRelay.For(api, node.Id, lease!.LeaseId);
        SetStatus(L.F("main.tunnel.ready", ("tunnel", tunnel.Name), ("name", node.Name), ("port", relayHost.Port)), false);
        Launch(node, info with { Host = "127.0.0.1", Port = relayHost.Port }, external, rdpUser);
    }

    // Otevře tunel a čeká, až naběhne; limit je timeout tunelu (5–300 s) + 30 s rezerva.
    private static TunnelLease WaitForTunnel(ApiConnectionStore api, ConnectionNode node, TunnelDefinition tunnel, string? otp,
        BusyWindow busy, CancellationToken cancel)
    {
        // Runs on a worker thread: opens a lease, then polls its status every 1.5 s while it is
        // Pending or Connecting. The deadline is the clamped timeout plus 30 s: 0 gives 35 s, 60
        // gives 90 s and 600 gives 330 s.
        var lease = api.OpenTunnel(node.Id, otp);
        var deadline = DateTime.UtcNow.AddSeconds(Math.Clamp(tunnel.ConnectTimeoutSeconds, 5, 300) + 30);
        while (lease.State is TunnelState.Pending or TunnelState.Connecting)
        {
            // Cancellation and the deadline are checked before each sleep, so a cancel is noticed
            // within one poll interval.
            cancel.ThrowIfCancellationRequested();
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException(L.T("main.tunnel.timeout"));
            busy.SetDetail(L.F(lease.State == TunnelState.Connecting ? "main.tunnel.detailConnecting" : "main.tunnel.detailWaiting",
                ("tunnel", tunnel.Name)) + (string.IsNullOrEmpty(lease.Message) ? "" : "\n" + lease.Message));
            Thread.Sleep(1_500);
            lease = api.GetTunnelStatus(lease.LeaseId);
        }
        // Any state other than Pending, Connecting or Crashed ends the loop and is returned.
        // Crashed becomes an InvalidOperationException carrying the server message or a generic
        // text.
        if (lease.State == TunnelState.Crashed)
            throw new InvalidOperationException(lease.Message ?? L.T("main.tunnel.failedGeneric"));
        busy.SetDetail(L.T("main.tunnel.readyOpening"));
        return lease;
    }

    /// Kódy důvodu odpojení, které znamenají vypršení času při navazování spojení.
    public static bool IsTimeoutReason(int reason) => reason is 264 or 0x204 or 0x404 or 0x704 or 0x904;

    // spojení selhalo nejspíš kvůli tunelu, který neodpovídá -> nabídneme jeho obnovení (pokud ho nepoužívá nikdo jiný),
    // počkáme na nový tunel a připojení se zavolá znovu.
    // Když to nejde, vrátí se false a volající hlásí chybu; jinak true.
    private async Task<bool> OfferTunnelReconnect(ConnectionNode node, string problem, Action<TunnelRelay> retry)
    {
        // Returns false early, leaving the error report to the caller, when there is no API, no
        // tunnel for the node, or a WireGuard tunnel.
        var api = Api;
        if (api == null || TunnelFor(node) is not { } tunnel || tunnel.Type == TunnelType.WireGuard)
            return false;
        // The set allows one offer per tunnel at a time. Add fails for an id already present, and
        // the finally block runs only after this call added the id.
        if (!_tunnelReconnectOffers.Add(tunnel.Id))
            return false; // o tenhle tunel se už ptáme
        try
        {
            TunnelUsage usage;
            try
            {
                // A failed usage query returns false, so the caller shows its own error.
                usage = await Task.Run(() => api.GetTunnelUsage(node.Id));
            }
            catch (Exception)
            {
                return false;
            }
            if (_closed)
                return false;
            // A tunnel still used by others is not rebuilt. Their names go to the status line, and
            // the caller reports the error.
            if (usage.Others.Count > 0)
            {
                SetStatus(L.F("main.tunnel.usedByOthers", ("name", node.Name), ("problem", problem), ("tunnel", tunnel.Name),
                    ("others", string.Join(", ", usage.Others))), false);
                return false;
            }
            var ask = L.F("main.tunnel.reconnectAsk", ("problem", problem), ("name", node.Name), ("tunnel", tunnel.Name))
                + (usage.Own > 0 ? "\n\n" + L.N("main.tunnel.reconnectOwn", usage.Own) : "");
            // Declining returns true because the offer was handled, so the caller shows no further
            // error.
            if (!Dialogs.Ask(ask, L.T("main.tunnel.notResponding"), false, DialogKind.Question))
                return true;
            // jednorázový kód pro obnovení tunelu, pokud ho tunel vyžaduje
            string? otp = null;
            if (tunnel.OtpMode == OtpMode.Prompt)
            {
                otp = OtpCodeWindow.Ask(Dialogs.Owner, api, tunnel, node.Id, null);
                if (otp == null)
                    return true; // zrušeno
            }
            SetStatus(L.F("main.tunnel.reestablishing", ("tunnel", tunnel.Name)), false);
            var busy = BusyWindow.Open(Dialogs.Owner, L.F("main.tunnel.busyTitle", ("name", node.Name)), L.F("main.tunnel.busyReestablishing", ("tunnel", tunnel.Name)));
            var cancel = busy.Token;
            TunnelLease? lease = null;
            Exception? error = null;
            try
            {
                // Reconnect and wait run in one worker task, so the poll watches the rebuilt
                // tunnel. Cancel and error handling then follow the same steps as
                // ConnectThroughTunnel.
                lease = await Task.Run(() =>
                {
                    api.ReconnectTunnel(node.Id, otp);
                    return WaitForTunnel(api, node, tunnel, otp, busy, cancel);
                }, cancel);
            }
            catch (Exception exc)
            {
                error = exc;
            }
            if (_closed)
                return true;
            var cancelled = error is OperationCanceledException || cancel.IsCancellationRequested;
            if (!busy.IsClosed) busy.Close();
            LoadTunnels();
            if (cancelled)
            {
                SetStatus(L.F("main.tunnel.waitCancelled", ("tunnel", tunnel.Name)), false);
                return true;
            }
            if (error != null)
            {
                SetStatus(L.F("main.tunnel.error", ("tunnel", tunnel.Name), ("error", error.Message)), false);
                ShowError(L.F("main.tunnel.reestablishFailed", ("tunnel", tunnel.Name)), error);
                // A failure still returns true because the error dialog has already been shown
                // here.
                return true;
            }
            SetStatus(L.F("main.tunnel.reestablished", ("tunnel", tunnel.Name), ("name", node.Name)), false);
            // The callback receives a relay for the fresh lease. From ConnectThroughTunnel it
            // relaunches the session on that relay's port.
            retry(TunnelRelay.For(api, node.Id, lease!.LeaseId));
            return true;
        }
        finally
        {
            // Removing the id lets a later failure offer a reconnect for this tunnel again.
            _tunnelReconnectOffers.Remove(tunnel.Id);
        }
    }
}
