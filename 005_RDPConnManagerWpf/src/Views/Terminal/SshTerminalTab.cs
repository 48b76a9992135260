/*
 * Opens an SSH connection in an application tab with an embedded terminal. Open takes the node and
 * RdpConnectInfo from the FeatureContext, builds an SshTerminalPane whose view factory creates an
 * SshTerminalView, and wraps the pane in a SessionTab. The view's Started, Ended and Failed events
 * update the tab's subtitle, tooltip and status dot, start and end a monitored session, and fall
 * back to an external terminal on failure. Local variables sessionId and target are shared by
 * these closures: StartFactory fills target before Started reads it, and EndSession clears
 * sessionId so each session is ended once.
 */
using System.Windows.Media;
using RDPConnManager.Models;
using RDPConnManager.Rdp;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels;

namespace RDPConnManager.Wpf.Views.Terminal;

public static class SshTerminalTab
{
    /// <summary>Otwiera SSH w karcie z wbudowanym terminalem.</summary>
    public static void Open(FeatureContext ctx)
    {
        var node = ctx.Node;
        // Without a node or RdpConnectInfo data, nothing is opened and no status is shown.
        if (node is null || ctx.Data is not RdpConnectInfo info) return;

        var host = ctx.Host;
        // The client is the node itself when it is a client, otherwise the first client among its
        // ancestors, or null; it is only used for subtitle text.
        var client = node.IsClient ? node : host.Tree.Ancestors(node).FirstOrDefault(a => a.IsClient);
        string? sessionId = null;
        // Clearing sessionId makes repeat calls harmless, for example Ended followed by tab close,
        // and lets a restarted process register a new session at Started.
        void EndSession()
        {
            if (sessionId is null) return;
            host.EndMonitoredSession(sessionId);
            sessionId = null;
        }

        string target = "";
        var pane = new SshTerminalPane(
            createView: () =>
            {
                var terminal = new SshTerminalView
                {
                    StartFactory = () =>
                    {
                        // The view calls this factory on every start or restart, so target always
                        // holds the target of the latest launch.
                        var (start, sshTarget) = ProtocolLauncher.SshForTerminal(info);
                        target = sshTarget;
                        return start;
                    }
                };
                // Focus is deferred to Input priority so it lands after the view has actually
                // become visible.
                terminal.IsVisibleChanged += (_, e) =>
                {
                    if (e.NewValue is true)
                        terminal.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, terminal.FocusTerminal);
                };
                return terminal;
            },
            upload: (files, dir) => ProtocolLauncher.ScpForUpload(info, files, dir),
            snippets: () => node.Settings.SshSnippets?.ToList() ?? new List<string>(),
            saveSnippets: list =>
            {
                var previous = node.Settings.SshSnippets;
                // An empty list is stored as null.
                node.Settings.SshSnippets = list.Count > 0 ? list : null;
                if (host.SaveNode(node))
                {
                    host.SetStatus(L.F("remote.terminal.snippetsSaved", ("name", node.Name)));
                    return true;
                }
                // If saving fails, the previous list is restored so in-memory settings match what
                // was stored, and false is reported.
                node.Settings.SshSnippets = previous;
                return false;
            });
        var view = pane.Main;
        // A tab whose process is not running closes without asking; otherwise the user must
        // confirm.
        var tab = new SessionTab(SessionTabKind.Other, node.Id, pane)
        {
            CanClose = () => !pane.Running || Dialogs.Ask(host.Owner,
                L.F("remote.terminal.closeQuestion", ("name", node.Name)),
                L.T("remote.terminal.title")),
            Closed = () =>
            {
                // Detaching from the owner's Closed event stops the main window from keeping a
                // reference to a closed tab.
                host.Owner.Closed -= OwnerClosed;
                pane.Close();
                EndSession();
                host.Db.Audit("ssh.close", node.Id, host.Tree.PathOf(node));
                host.SetStatus(L.F("remote.terminal.closed", ("name", node.Name)));
            }
        };
        var glyph = NodeVisuals.ForProtocol(ConnectionProtocol.Ssh).Glyph;
        tab.Title = node.Name;
        tab.Glyph = glyph;
        // The dot is goldenrod while connecting, lime green once started, and gray after the
        // session ends.
        tab.Dot = Brushes.Goldenrod;

        void OwnerClosed(object? sender, EventArgs e) => pane.Close();

        view.Started += () =>
        {
            // For example, client "Office" and target "user@host" give "Office  •  SSH user@host";
            // with no client, only "SSH user@host" remains.
            tab.Subtitle = string.Join("  •  ", new[] { client?.Name, "SSH " + target }
                .Where(x => !string.IsNullOrEmpty(x)));
            tab.ToolTip = node.Name + "\nSSH " + target
                + (string.IsNullOrEmpty(info.Password) ? "" : "\n" + L.T("remote.terminal.passwordByProgram"));
            tab.Dot = Brushes.LimeGreen;
            // The ??= operator prevents a second monitored session while one is recorded; after
            // Ended clears it, a restart records a new one.
            sessionId ??= host.StartMonitoredSession(node, info, "ssh");
            host.SetStatus(L.F(string.IsNullOrEmpty(info.Password) ? "remote.terminal.started" : "remote.terminal.startedPassword",
                ("target", target)));
            host.RefreshTabs();
        };
        view.Ended += code =>
        {
            tab.Dot = Brushes.Gray;
            tab.Subtitle = (client is not null ? client.Name + "  •  " : "") + L.T("remote.terminal.disconnected");
            EndSession();
            // Exit codes 0 and -1 count as a normal end; any other code is shown in the message.
            host.SetStatus(code is 0 or -1
                ? L.F("remote.terminal.ended", ("name", node.Name))
                : L.F("remote.terminal.endedCode", ("name", node.Name), ("code", code)));
            host.RefreshTabs();
        };
        // Only the listed exception types are caught and reported in the status bar; any other
        // exception from the external launch propagates.
        view.Failed += message =>
        {
            // Wbudowany terminal niedostępny — SSH uruchamiamy w zewnętrznym terminalu.
            try
            {
                var result = ProtocolLauncher.Launch(info, host.Config);
                host.SetStatus(L.F("remote.terminal.fallback", ("message", message), ("result", result.Message)));
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or System.IO.IOException)
            {
                host.SetStatus("SSH: " + ex.Message);
            }
        };
        // Closing the main window closes the pane, so the terminal process does not outlive the
        // application window.
        host.Owner.Closed += OwnerClosed;
        host.OpenTab(tab);
        host.SetStatus(L.F("remote.terminal.connecting", ("name", node.Name)));
    }
}
