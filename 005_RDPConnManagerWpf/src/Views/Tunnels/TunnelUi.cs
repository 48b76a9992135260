using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Views.Tunnels;

/// <summary>How tunnel states and times read in the tunnel windows.</summary>
public static partial class TunnelUi
{
    /// <summary>Segoe MDL2 glyph of a state: check, sync, warning or disconnected plug.</summary>
    public static string StateGlyph(TunnelState state) => state switch
    {
        TunnelState.Up => "\uE73E",
        TunnelState.Connecting or TunnelState.Pending => "\uE895",
        TunnelState.Failed or TunnelState.Crashed => "\uE7BA",
        _ => "\uF384",
    };

    public static string StateText(TunnelState state) => L.T(state switch
    {
        TunnelState.Up => "tunnels.state.up",
        TunnelState.Connecting or TunnelState.Pending => "tunnels.state.connecting",
        TunnelState.Failed or TunnelState.Crashed => "tunnels.state.failed",
        _ => "tunnels.state.down",
    });

    /// <summary>A server time (UTC, ISO) in local time; null when missing or unreadable.</summary>
    public static DateTime? ParseUtc(string? text) => InventoryStatus.ParseUtc(text)?.ToLocalTime();

    /// <summary>A local time: the clock alone for today, date and clock otherwise.</summary>
    public static string Since(DateTime local) => local.Date == DateTime.Today ? local.ToString("t") : local.ToString("g");

    /// <summary>Days, hours and minutes of a span, the two largest units that are not zero.</summary>
    public static string Duration(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        return span.TotalDays >= 1 ? $"{(int)span.TotalDays} d {span.Hours} h"
            : span.TotalHours >= 1 ? $"{(int)span.TotalHours} h {span.Minutes:00} min"
            : $"{(int)span.TotalMinutes} min";
    }
}
