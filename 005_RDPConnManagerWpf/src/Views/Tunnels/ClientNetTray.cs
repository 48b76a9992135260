/*
 * Shows a system-tray icon for the client network connections held by a ClientNetManager. The icon
 * is visible while any entry exists, or for a short time after a connection closes. The manager's
 * Changed and Closed events are posted to the host window's dispatcher. There, Update refreshes
 * the tooltip and compares each entry's LocalState with the state it recorded last time, then
 * shows a balloon when a connection drops or comes back. The context menu is rebuilt from the
 * current entries each time it opens and offers range copying, disconnects and the client network
 * window.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Forms;
using Drawing = System.Drawing;
using RDPConnManager.Network;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.Views.Tunnels;
/// <summary>Notify-icon tray presence mirroring clientNet state changes (up/down level).</summary>
internal sealed class ClientNetTray : IDisposable
{
    private readonly ClientNetManager _manager;
    private readonly IMainHost _host;
    private readonly Dispatcher _dispatcher;
    private readonly NotifyIcon _icon;
    /// <summary>
    /// Last LocalState seen for each server Id. An entry not yet listed here has no previous state,
    /// so its first appearance shows no balloon.
    /// </summary>
    private readonly Dictionary<string, string> _lastState = [];
    private bool _disposed;
    /// <summary>
    /// UTC time until which the icon stays visible even with no entries, so that a
    /// closed-connection balloon can still be seen.
    /// </summary>
    private DateTime _holdUntil;

    public ClientNetTray(ClientNetManager manager, IMainHost host)
    {
        _manager = manager;
        _host = host;
        // Captured so that manager events are handled on the host window's thread.
        _dispatcher = host.Owner.Dispatcher;
        _icon = new NotifyIcon
        {
            Icon = AppIcon(),
            Visible = false,
            ContextMenuStrip = new ContextMenuStrip()
        };
        _icon.ContextMenuStrip.Opening += (_, _) => BuildMenu();
        _icon.DoubleClick += (_, _) => OpenWindow();
        _manager.Changed += OnChanged;
        _manager.Closed += OnClosed;
        // Shows the icon at once if the manager already has entries.
        Update();
    }

    static Drawing.Icon AppIcon()
    {
        try
        {
            var path = Environment.ProcessPath;
            // ExtractAssociatedIcon can return null, and the listed exceptions are swallowed; in
            // both cases the generic application icon is used.
            if (path != null) return Drawing.Icon.ExtractAssociatedIcon(path) ?? Drawing.SystemIcons.Application;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException) { }
        return Drawing.SystemIcons.Application;
    }

    void OnChanged() => _dispatcher.BeginInvoke(Update);

    void OnClosed(ClientNetEntry entry, string reason) => _dispatcher.BeginInvoke(() =>
    {
        if (_disposed) return;
        // The hold lasts 15 s. The 16 s timer below calls Update once the hold has passed, which
        // hides the icon if no entries remain.
        _holdUntil = DateTime.UtcNow.AddSeconds(15);
        _icon.Visible = true;
        _icon.ShowBalloonTip(8000, L.F("tunnels.clientNet.tray.closedTitle", ("name", entry.Server.ClientName)),
            reason, ToolTipIcon.Warning);
        Update();
        var hold = new DispatcherTimer { Interval = TimeSpan.FromSeconds(16) };
        hold.Tick += (_, _) => { hold.Stop(); Update(); };
        hold.Start();
    });

    static bool IsUp(ClientNetEntry e) => e.LocalState == "up";

    void Update()
    {
        if (_disposed) return;
        var entries = _manager.Entries;
        _icon.Visible = entries.Count > 0 || DateTime.UtcNow < _holdUntil;
        if (entries.Count == 0) { _lastState.Clear(); return; }
        var up = entries.Count(IsUp);
        var detail = L.F("tunnels.clientNet.tray.tooltip", ("up", up), ("total", entries.Count))
                   + "\n" + string.Join("\n", entries.Select(e => e.Server.ClientName));
        // Keeps the tooltip within 127 characters. For example, a 200-character detail becomes its
        // first 124 characters plus an ellipsis.
        _icon.Text = detail.Length > 127 ? detail[..124] + "…" : detail;
        foreach (var e in entries)
        {
            var was = _lastState.GetValueOrDefault(e.Server.Id);
            _lastState[e.Server.Id] = e.LocalState;
            // Only transitions show balloons. Going from up to dropped or server shows a warning
            // with the entry's error, or a reconnecting text when there is no error. Going from
            // dropped or server back to up shows an info balloon.
            if (was == "up" && e.LocalState is "dropped" or "server")
                _icon.ShowBalloonTip(6000, L.F("tunnels.clientNet.tray.droppedTitle", ("name", e.Server.ClientName)),
                    string.IsNullOrEmpty(e.Error) ? L.T("tunnels.clientNet.tray.reconnecting") : e.Error, ToolTipIcon.Warning);
            else if (was is "dropped" or "server" && e.LocalState == "up")
                _icon.ShowBalloonTip(4000, L.F("tunnels.clientNet.tray.backTitle", ("name", e.Server.ClientName)),
                    L.T("tunnels.clientNet.tray.backText"), ToolTipIcon.Info);
        }
        // Forgets servers that are no longer listed, so a server that returns later counts as new.
        // ToList takes a copy of the keys before any are removed.
        foreach (var id in _lastState.Keys.Except(entries.Select(e => e.Server.Id)).ToList()) _lastState.Remove(id);
    }

    void BuildMenu()
    {
        var menu = _icon.ContextMenuStrip!;
        // Cleared and refilled on every opening, so the menu matches the current entries.
        menu.Items.Clear();
        var header = new ToolStripMenuItem(L.T("tunnels.clientNet.window.title")) { Enabled = false };
        menu.Items.Add(header);
        menu.Items.Add(new ToolStripSeparator());
        foreach (var entry in _manager.Entries.OrderBy(e => e.Server.ClientName, StringComparer.CurrentCultureIgnoreCase))
        {
            var stateText = IsUp(entry) ? L.T("tunnels.clientNet.tray.stateUp")
                : entry.LocalState == "connecting" ? L.T("tunnels.clientNet.tray.stateConnecting")
                : L.T("tunnels.clientNet.tray.stateDown");
            var node = new ToolStripMenuItem(entry.Server.ClientName + " – " + stateText) { Checked = IsUp(entry) };
            foreach (var range in entry.Server.Ranges)
            {
                // Shows "mapped → real" only when a non-empty mapped value differs from the real
                // one. The copy action uses the mapped value whenever it is not null.
                var label = range.Mapped is { Length: > 0 } m && m != range.Real ? m + "  →  " + range.Real : range.Real;
                var copy = range.Mapped ?? range.Real;
                node.DropDownItems.Add(new ToolStripMenuItem(label, null, (_, _) => Copy(copy))
                {
                    ToolTipText = L.T("tunnels.clientNet.tray.copyTip")
                });
            }
            if (entry.Server.TechnicianAddress is { Length: > 0 } address)
                node.DropDownItems.Add(new ToolStripMenuItem(
                    L.F("tunnels.clientNet.tray.myAddress", ("address", address)))
                    { Enabled = false });
            if (entry.Error is { Length: > 0 } error && !IsUp(entry))
                node.DropDownItems.Add(new ToolStripMenuItem(error) { Enabled = false });
            node.DropDownItems.Add(new ToolStripSeparator());
            // Captured in a local so that each closure disconnects its own server.
            var id = entry.Server.Id;
            node.DropDownItems.Add(new ToolStripMenuItem(L.T("tunnels.clientNet.tray.disconnect"), null,
                async (_, _) => await DisconnectAsync(id)));
            menu.Items.Add(node);
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem(L.T("tunnels.clientNet.tray.open"), null, (_, _) => OpenWindow())
        { Font = new Drawing.Font(menu.Font, Drawing.FontStyle.Bold) });
        menu.Items.Add(new ToolStripMenuItem(L.T("tunnels.clientNet.tray.disconnectAll"), null,
            async (_, _) => await DisconnectAsync(null)));
    }

    static void Copy(string text)
    {
        // COMException is ignored, for example when another process holds the clipboard, so the
        // copy fails silently.
        try { System.Windows.Clipboard.SetText(text); }
        catch (COMException) { }
    }

    async Task DisconnectAsync(string? id)
    {
        try
        {
            // A null id means every entry is disconnected.
            if (id == null) await _manager.DisconnectAllAsync();
            else await _manager.DisconnectAsync(id);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
            or HttpRequestException or IOException)
        {
            // Only the listed exception types become an error balloon; any other exception
            // propagates out of the handler.
            _icon.ShowBalloonTip(6000, L.T("tunnels.clientNet.window.title"), ex.Message, ToolTipIcon.Error);
        }
        // Runs after a success or a handled failure to refresh the tooltip and the balloon state.
        Update();
    }

    void OpenWindow() => _dispatcher.BeginInvoke(
        () => Features.Open("vpn.clientnet", new FeatureContext(_host)));

    public void Dispose()
    {
        // Set before unsubscribing, so that Update and OnClosed callbacks already queued on the
        // dispatcher return without touching the disposed icon.
        if (_disposed) return;
        _disposed = true;
        _manager.Changed -= OnChanged;
        _manager.Closed -= OnClosed;
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
