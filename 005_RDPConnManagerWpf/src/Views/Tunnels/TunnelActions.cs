/*
 * Runs tunnel commands for a tree node on behalf of the main window: connecting with an optional
 * one-time code, disconnecting after confirmation, opening the log, check, history and edit
 * dialogs, and enrolling an agent. Each method first checks that the host has an API and does
 * nothing otherwise. Connect and disconnect call the API on a pool thread and hand the outcome
 * back to the owner window's dispatcher. There the tunnel list is reloaded before any status text
 * or dialog is shown. A failed connect can call ConnectTunnelOf again with a higher attempt count.
 */
using System.Linq;
using System.Net.Http;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Common;

namespace RDPConnManager.Wpf.Views.Tunnels;

/// <summary>Společné akce nad tunelem: připojení, odpojení, log, test, historie, úprava a agent.</summary>
internal static class TunnelActions
{
    /// <summary>
    /// <paramref name="otpError"/> nese text předchozího neúspěšného pokusu. Při neplatném
    /// kódu se připojení zkusí znovu, nejvýše třikrát.
    /// </summary>
    public static void ConnectTunnelOf(IMainHost host, ConnectionNode node,
        string? otpError = null, int attempt = 0)
    {
        if (host.Api is not { } api) return;
        if (TunnelUi.TunnelFor(host, node) is not { } tunnel) return;
        var owner = host.Owner;

        // Only tunnels in Prompt mode ask for a code, and a null answer from the prompt abandons
        // the attempt before anything is sent. The prompt receives otpError, so a retry shows why
        // the previous code failed.
        string? otp = null;
        if (tunnel.OtpMode == OtpMode.Prompt)
        {
            if ((otp = Views.SecurityUi.OtpCodeWindow.Ask(owner, api, tunnel, node.Id, otpError)) is null) return;
        }

        host.SetStatus(L.F("tunnels.actions.connectingStatus", ("name", tunnel.Name)));
        var busy = BusyWindow.Open(owner, L.F("tunnels.panel.busyTitle", ("name", tunnel.Name)),
            L.F("tunnels.actions.connectingKind", ("kind", TunnelPresets.DisplayName(tunnel))));
        // The busy window's token both keeps a not-yet-started task from running and stops the
        // polling loop. A cancelled task still reaches the continuation below.
        var cancel = busy.Token;
        _ = Task.Run(() =>
        {
            api.ConnectTunnel(node.Id, otp);
            // The deadline is the timeout clamped to 5–300 s plus 30 s of slack: 10 gives 40 s, 0
            // gives 35 s and 600 gives 330 s.
            var until = DateTime.UtcNow.AddSeconds(Math.Clamp(tunnel.ConnectTimeoutSeconds, 5, 300) + 30);
            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                // The server's tunnel list is polled every 1.5 s. Status is null if the tunnel is
                // no longer listed. On timeout the last status is returned, possibly still
                // Connecting.
                Thread.Sleep(1500);
                var status = api.GetTunnels().FirstOrDefault(s => s.Tunnel.Id == tunnel.Id);
                if (status?.State is TunnelState.Up or TunnelState.Failed || DateTime.UtcNow > until)
                    return status;
                // Between polls the busy window shows whether the tunnel is connecting or still
                // waiting, plus the last error if there is one.
                busy.SetDetail(L.F(status?.State == TunnelState.Connecting
                        ? "tunnels.actions.progressConnecting" : "tunnels.actions.progressWaiting",
                    ("name", tunnel.Name)) +
                    (string.IsNullOrEmpty(status?.LastError) ? "" : "\n" + status.LastError));
            }
        }, cancel).ContinueWith(t => owner.Dispatcher.BeginInvoke(new Action(() =>
        {
            // The continuation runs on the default scheduler for success, fault and cancellation
            // alike, and BeginInvoke moves the handling onto the UI thread. The token is checked
            // as well, so a cancel that arrives after the loop has returned still counts as
            // cancelled.
            var cancelled = t.IsCanceled || cancel.IsCancellationRequested;
            if (!busy.IsClosed) busy.Close();
            host.LoadTunnels();
            if (cancelled)
            {
                // Čekání zrušeno — bez dialogu.
                host.SetStatus(L.F("tunnels.actions.waitCancelled", ("name", tunnel.Name)));
                return;
            }
            // A fault means ConnectTunnel or polling threw. Attempts 0, 1 and 2 may retry, so at
            // most three retries follow the first try, each passing the error text to the next
            // prompt.
            if (t.Exception?.InnerException is { } ex)
            {
                // Neplatný kód: zkusíme to znovu s novým.
                if (attempt < 3 && Views.SecurityUi.OtpCodeWindow.NeedsNewCode(tunnel, ex.Message, otp is not null))
                    ConnectTunnelOf(host, node, ex.Message, attempt + 1);
                else Dialogs.Error(owner, L.F("tunnels.actions.connectFailed", ("name", tunnel.Name)), ex);
                return;
            }
            // This point is reached only when the task was neither cancelled nor faulted, so
            // reading Result cannot throw here.
            var status = t.Result;
            if (status?.State == TunnelState.Up)
            {
                var iface = status.Interface;
                host.SetStatus(string.IsNullOrEmpty(iface)
                    ? L.F("tunnels.actions.up", ("name", tunnel.Name))
                    : L.F("tunnels.actions.upInterface", ("name", tunnel.Name), ("interface", iface)));
                return;
            }
            // A null status, or a timeout with no LastError, falls back to the generic timeout
            // text.
            var message = status?.LastError ?? L.T("tunnels.actions.timeout");
            // Neplatný nebo chybějící kód: zkusíme to znovu s novým.
            if (status?.State == TunnelState.Failed && attempt < 3 &&
                (Views.SecurityUi.OtpCodeWindow.NeedsNewCode(tunnel, message, otp is not null) ||
                 (tunnel.OtpMode == OtpMode.Prompt && TunnelOtpMessages.NeedsCode(status))))
            {
                // The failure reason goes to the status bar before the retry starts.
                host.SetStatus(L.F("tunnels.actions.statusMessage",
                    ("name", tunnel.Name), ("message", message)));
                ConnectTunnelOf(host, node, message, attempt + 1);
                return;
            }
            host.SetStatus(L.F("tunnels.actions.statusMessage", ("name", tunnel.Name), ("message", message)));
            // A final failure that is not retried offers to open the tunnel log.
            if (Dialogs.Ask(owner,
                L.F("tunnels.actions.connectFailedShowLog", ("name", tunnel.Name), ("message", message)),
                null, false, DialogKind.Warning))
                ShowTunnelLog(host, node);
        })), TaskScheduler.Default);
    }

    // Odpojí tunel — po potvrzení, v němž vyjmenuje přihlášené uživatele;
    // chybu ukáže v dialogu.
    public static void DisconnectTunnelOf(IMainHost host, ConnectionNode node)
    {
        if (host.Api is not { } api) return;
        if (TunnelUi.TunnelFor(host, node) is not { } tunnel) return;
        var owner = host.Owner;
        // Logins come from the leases in the cached host.Tunnels list and are deduplicated
        // case-insensitively. A missing status or an empty lease list gives null, which selects
        // the plain question.
        var users = host.Tunnels.FirstOrDefault(s => s.Tunnel.Id == tunnel.Id)?.Leases is { Count: > 0 } leases
            ? string.Join(", ", leases.Select(l => l.Login).Distinct(StringComparer.OrdinalIgnoreCase))
            : null;
        var question = users is null
            ? L.F("tunnels.panel.disconnectQuestion", ("name", tunnel.Name))
            : L.F("tunnels.panel.disconnectQuestionUsers", ("name", tunnel.Name), ("users", users));
        if (!Dialogs.Ask(owner, question)) return;
        // Disconnect is addressed by tunnel id, while connect uses the node id. The list is
        // reloaded whether or not the call failed.
        _ = Task.Run(() => api.DisconnectTunnel(tunnel.Id))
            .ContinueWith(t => owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                host.LoadTunnels();
                if (t.Exception?.InnerException is { } ex)
                    Dialogs.Error(owner, L.F("tunnels.actions.disconnectFailed", ("name", tunnel.Name)), ex);
                else host.SetStatus(L.F("tunnels.actions.disconnected", ("name", tunnel.Name)));
            })), TaskScheduler.Default);
    }

    /// <summary>
    /// The log, check and history dialogs share the same guard and open modally over the currently
    /// active window. Nothing opens without an API or a tunnel.
    /// </summary>
    public static void ShowTunnelLog(IMainHost host, ConnectionNode node)
    {
        if (host.Api is not { } api || TunnelUi.TunnelFor(host, node) is not { } tunnel) return;
        new TunnelLogWindow(api, tunnel) { Owner = WindowOwnership.ActiveWindow(host.Owner) }.ShowDialog();
    }

    public static void ShowTunnelCheck(IMainHost host, ConnectionNode node)
    {
        if (host.Api is not { } api || TunnelUi.TunnelFor(host, node) is not { } tunnel) return;
        // Only the check window also receives the host's admin flag.
        new TunnelCheckWindow(api, tunnel, host.IsAdmin) { Owner = WindowOwnership.ActiveWindow(host.Owner) }.ShowDialog();
    }

    public static void ShowTunnelHistory(IMainHost host, ConnectionNode node)
    {
        if (host.Api is not { } api || TunnelUi.TunnelFor(host, node) is not { } tunnel) return;
        new TunnelHistoryWindow(api, tunnel) { Owner = WindowOwnership.ActiveWindow(host.Owner) }.ShowDialog();
    }

    public static void EditTunnelOf(IMainHost host, ConnectionNode node, TunnelDefinition? known = null)
    {
        // Only folders are handled. Passing known skips the lookup, which otherwise takes the
        // first cached status whose tunnel belongs to this node.
        if (node is not { IsFolder: true } || host.Api is not { } api) return;
        var existing = known ?? host.Tunnels.FirstOrDefault(t => t.Tunnel.NodeId == node.Id)?.Tunnel;
        new TunnelWindow(api, node, existing, host.Tree, host) { Owner = WindowOwnership.ActiveWindow(host.Owner) }.ShowDialog();
        // The list is reloaded after the modal dialog closes, so saves or deletes made in it show
        // up.
        host.LoadTunnels();
    }

    /// <summary>Nastaví složce tunel typu agent a otevře okno s instalací agenta.
    /// Existující tunel jiného typu se po potvrzení smaže a nahradí.</summary>
    public static void ShowAgentFor(IMainHost host, ConnectionNode node, TunnelDefinition? known = null)
    {
        if (node is not { IsFolder: true } || host.Api is not { } api) return;
        var owner = host.Owner;
        var caption = L.T("tunnels.actions.agentTitle");
        try
        {
            var tunnel = known ?? host.Tunnels.FirstOrDefault(t => t.Tunnel.NodeId == node.Id)?.Tunnel;
            // A tunnel of another type is deleted first. Clearing the variable makes the ??= below
            // create a fresh agent tunnel with a 30 s timeout.
            if (tunnel is not null && tunnel.Type != TunnelType.Agent)
            {
                if (!Dialogs.Ask(owner, L.F("tunnels.actions.agentReplaceTunnel",
                        ("node", node.Name), ("tunnel", tunnel.Name), ("kind", TunnelPresets.DisplayName(tunnel))),
                    caption))
                    return;
                api.DeleteTunnel(tunnel.Id);
                tunnel = null;
            }
            tunnel ??= api.SaveTunnel(new TunnelDefinition
            {
                NodeId = node.Id, Name = node.Name, Type = TunnelType.Agent,
                Preset = "agent", ConnectTimeoutSeconds = 30
            });
            var force = false;
            // A stored fingerprint means an agent is already enrolled, so enrolling again needs
            // consent and the force flag.
            if (tunnel.AgentFingerprint is not null)
            {
                if (!Dialogs.Ask(owner, L.F("tunnels.actions.agentReplace", ("info", tunnel.AgentInfo)),
                    caption))
                    return;
                force = true;
            }
            var agent = api.EnrollAgent(tunnel.Id, force);
            new AgentInstallWindow(agent, node.Name, api) { Owner = owner }.ShowDialog();
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                       or HttpRequestException or IOException)
        {
            // Only these four exception types are caught and others propagate. The finally block
            // still reloads tunnels in every case, including the early returns inside try.
            Dialogs.Error(owner, L.T("tunnels.actions.agentFailed"), ex);
        }
        finally { host.LoadTunnels(); }
    }
}
