using System.Collections.Generic;
using System.Windows.Media;
using RDPConnManager.Models;
using RDPConnManager.UI;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Glyphs and themed brushes per connection node. They mirror the Windows Forms
/// icons (per protocol, client, folder, disabled) with an icon and color chosen
/// for the node itself.
/// </summary>
public static class NodeVisuals
{
    public const string FolderGlyph = "\uE8B7";
    public const string NoteGlyph = "\uE70B";
    /// <summary>"No entry" badge, drawn on disabled items.</summary>
    public const string NoEntryGlyph = "\uECE4";
    /// <summary>Person silhouette for contacts.</summary>
    public const string PersonGlyph = "\uE77B";

    /// <summary>
    /// Themed is evaluated on every get, so the brush follows the current theme.
    /// </summary>
    public static Brush NoEntryBrush =>
        Themed(BrushOf(220, 38, 38)); // red-600

    /// <summary>Built-in catalog glyph, falling back when the key is invalid.</summary>
    public static string Glyph(string key, string fallback) =>
        NodeIconCatalog.FindIcon(key)?.Glyph ?? fallback;
    /// <summary>
    /// Glyph and brush for a node. A color/icon chosen by the user in the
    /// catalog has priority; otherwise, the one by protocol/type.
    /// </summary>
    public static (string Glyph, Brush Brush) For(ConnectionNode node)
    {
        // A user icon that the catalog recognizes overrides the client, folder and protocol rules
        // below; an unknown or empty key falls through to them.
        var icon = NodeIconCatalog.FindIcon(node.Settings.Icon);
        if (icon != null)
        {
            var b = BrushOf(NodeIconCatalog.ColorFor(node.Settings.IconColor));
            return (icon.Glyph, Themed(b));
        }
        // Clients are checked before folders, so a node that reports both gets the client glyph.
        if (node.IsClient)
            return (Glyph("building", "\uE731"), Themed(BrushOf(13, 148, 136)));              // teal
        if (node.IsFolder)
            return (FolderGlyph, Themed(BrushOf(217, 154, 6)));                         // amber

        var (g, br) = ForProtocol(node.Settings.Protocol);
        // The cast holds because every ForProtocol arm builds its brush with BrushOf, which
        // returns a SolidColorBrush.
        return (g, Themed((SolidColorBrush)br));
    }
    /// <summary>
    /// In dark theme the fixed-color brushes for protocol and user icons are too dark.
    /// Brighten them without losing hue (mix toward white), keeping their meaning
    /// readable against the dark sidebar.
    /// </summary>
    public static SolidColorBrush Themed(SolidColorBrush brush)
    {
        // Moves each channel 30% of the way to 255; e.g. 79 becomes round(79 + 176 * 0.30) = 132,
        // and 255 stays 255.
        static byte Mix(byte v) => (byte)System.Math.Round(v + (255 - v) * 0.30);
        // In light theme the same cached brush comes back unchanged.
        if (!ThemeService.IsDark) return brush;
        var c = brush.Color;
        return BrushOf(Mix(c.R), Mix(c.G), Mix(c.B));
    }

    /// <summary>
    /// Returns base colors; callers apply Themed themselves. Unlisted protocols get the monitor
    /// glyph.
    /// </summary>
    public static (string Glyph, Brush Brush) ForProtocol(ConnectionProtocol protocol) => protocol switch
    {
        ConnectionProtocol.Sql => (Glyph("code", "\uE756"), BrushOf(71, 85, 105)),          // VS code
        ConnectionProtocol.Vnc => (Glyph("laptop", "\uE7F8"), BrushOf(147, 51, 234)),       // laptop
        ConnectionProtocol.Ssh => (Glyph("repair", "\uE90F"), BrushOf(220, 38, 38)),        // red
        ConnectionProtocol.TeamViewer => (Glyph("people", "\uE716"), BrushOf(8, 145, 178)),   // users
        ConnectionProtocol.Web => (Glyph("globe", "\uE774"), BrushOf(13, 148, 136)),     // globe
        // Citrix: teal cloud glyph, darker teal than the remote-support badge
        ConnectionProtocol.Citrix => (Glyph("cloud", "\uE753"), BrushOf(15, 118, 110)),
        ConnectionProtocol.Rdp => (Glyph("server", "\uE950"), BrushOf(79, 70, 229)),        // server
        _ => (Glyph("desktop", "\uE7F4"), BrushOf(37, 99, 235)),                            // monitor
    };

    private static readonly Dictionary<int, SolidColorBrush> Brushes = new();

    public static SolidColorBrush BrushOf(System.Drawing.Color color) => BrushOf(color.R, color.G, color.B);
    public static SolidColorBrush BrushOf(byte r, byte g, byte b)
    {
        // Packs the three channels into one int key, so each RGB triple gets one shared brush;
        // e.g. (13, 148, 136) gives 0x0D9488. The cache has no lock and never shrinks.
        int key = r << 16 | g << 8 | b;
        if (!Brushes.TryGetValue(key, out var brush))
        {
            brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            // Freezing makes the cached brush immutable, so one instance can be handed to many
            // elements and used across threads.
            brush.Freeze();
            Brushes[key] = brush;
        }
        return brush;
    }
    /// <summary>
    /// Label and color for the tunnel indicator per status. Green = tunnel
    /// active; amber = connecting; red = failed; gray = deactivated. The agent
    /// tunnel (IAP) shows its own labels.
    /// </summary>
    public static (string Glyph, Brush Brush) TunnelBadge(TunnelStatus status)
    {
        // Only agent tunnels use the agent labels; every other tunnel type uses the VPN labels.
        var agent = status.Tunnel.Type == TunnelType.Agent;
        bool dark = ThemeService.IsDark;
        // The badge colors are already picked per theme, so they do not pass through Themed. Any
        // state other than Up, Failed or Connecting falls to the gray arm.
        var (label, color) = status.State switch
        {
            TunnelState.Up => (L.T(agent ? "main.tunnelBadge.agentUp" : "main.tunnelBadge.vpnUp"),
                dark ? BrushOf(74, 222, 128)    // green-400
                     : BrushOf(22, 163, 74)),    // green-600
            TunnelState.Failed => (L.T(agent ? "main.tunnelBadge.agentFailed" : "main.tunnelBadge.vpnFailed"),
                dark ? BrushOf(248, 113, 113)   // red-400
                     : BrushOf(220, 38, 38)),    // red-600
            TunnelState.Connecting => (L.T(agent ? "main.tunnelBadge.agentConnecting" : "main.tunnelBadge.vpnConnecting"),
                dark ? BrushOf(251, 191, 36)    // amber-400
                     : BrushOf(217, 119, 6)),    // amber-600
            _ => (L.T(agent ? "main.tunnelBadge.agentNotInstalled"
                : status.Tunnel.KeepAlive ? "main.tunnelBadge.vpnDisconnected" : "main.tunnelBadge.vpnOnDemand"),
                dark ? BrushOf(156, 163, 175)   // gray-400
                     : BrushOf(107, 114, 128)),  // gray-500
        };
        return (label, color);
    }

    /// <summary>
    /// The up-since text is shown only when UpSince parses as a date; otherwise the plain "up" text
    /// is used.
    /// </summary>
    public static string TunnelStateText(TunnelStatus status) => status.State switch
    {
        TunnelState.Up when System.DateTime.TryParse(status.UpSince, out var since)
            => L.F("main.tunnelState.upSince", ("since", since.ToLocalTime())),
        TunnelState.Up => L.T("main.tunnelState.up"),
        TunnelState.Failed => string.IsNullOrEmpty(status.LastError)
            ? L.T("main.tunnelState.failed")
            : L.F("main.tunnelState.failedWithError", ("error", status.LastError)),
        TunnelState.Connecting => L.T("main.tunnelState.connecting"),
        _ => L.T(status.Tunnel.KeepAlive ? "main.tunnelState.disconnectedKeepAlive" : "main.tunnelState.disconnectedOnDemand"),
    };
}
