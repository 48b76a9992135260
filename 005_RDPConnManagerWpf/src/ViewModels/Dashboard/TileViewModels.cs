/*
 * Tile view-models for the stats, weather, clock and tunnels tiles, each built on
 * DashTileViewModel and reading its own settings through Setting. Weather is the only one here
 * that asks the server: RefreshRemote calls LoadRemoteAsync at most every 30 minutes, and
 * LoadAsync stores the reading and redraws the tile. The clock and tunnel tiles work their values
 * out afresh on every read, from settings or from Host.Tunnels. Weather and clock edit their
 * settings through a dialog shown by Board.Dialogs, write the result back with SetSetting, and
 * return true once the dialog is accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Localization;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Dashboard;

namespace RDPConnManager.Wpf.ViewModels.Dashboard;

//====================================================================== stats

/// <summary>The grid of numbers about this device.</summary>
public sealed class StatsTileViewModel : DashTileViewModel
{
    public StatsTileViewModel(DashboardViewModel board, DashboardTile model) : base(board, model) { }

    /// <summary>The numbers from the start page, or none.</summary>
    public IReadOnlyList<StartStat> Stats => Board.Start?.Stats ?? [];
}

//====================================================================== weather

/// <summary>The current reading for one chosen place.</summary>
public sealed class WeatherTileViewModel : DashTileViewModel
{
    /// <summary>
    /// Null until a load or a Preview fills it, and set back to null when the place changes, so
    /// HasData is false until the new place has a reading.
    /// </summary>
    private WeatherReport? _report;

    public WeatherTileViewModel(DashboardViewModel board, DashboardTile model) : base(board, model) { }

    /// <inheritdoc />
    public override string Title => Setting("name") is { Length: > 0 } n
        ? L.T("reports.dashboard.tile.weather.name") + " · " + n
        : L.T("reports.dashboard.tile.weather.name");
    /// <inheritdoc />
    public override bool HasSettings => true;
    /// <inheritdoc />
    public override TimeSpan? RefreshEvery => TimeSpan.FromMinutes(30);
    /// <inheritdoc />
    public override bool HasData => _report is not null;

    /// <summary>Whether a place has been chosen yet.</summary>
    public bool HasPlace => Coords is not null;

    /// <summary>The reading — filled by a refresh.</summary>
    public WeatherReport? Report => _report;

    /// <summary>
    /// Parsed with the invariant culture to match how EditSettings writes them, so "48.2082" reads
    /// the same whatever the user's culture is. If either value is missing or can't be parsed, the
    /// result is null and no load is made.
    /// </summary>
    private (double Lat, double Lon)? Coords =>
        double.TryParse(Setting("lat"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var la) &&
        double.TryParse(Setting("lon"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lo)
            ? (la, lo) : null;

    /// <summary>Draws a reading at once, before the server has been asked.</summary>
    public void Preview(WeatherReport? report) { _report = report; RefreshLocal(); }

    /// <summary>
    /// RefreshRemote already handles timing and overlapping loads; this only decides whether there
    /// is an API and a place to ask about.
    /// </summary>
    protected override Task LoadRemoteAsync()
    {
        // _report kept on failure, so a blink of the network doesn't blank the tile.
        return Host.Api is { } api && Coords is { } c
            ? LoadAsync(() => api.GetWeather(c.Lat, c.Lon), r => _report = r)
            : Task.CompletedTask;
    }

    /// <inheritdoc />
    public override bool EditSettings()
    {
        // Without an API there is no place search, so nothing can change.
        if (Host.Api is not { } api) return false;
        var dlg = new WeatherPlaceWindow(api, Setting("name"));
        // A cancelled dialog, or one closed without choosing a place, leaves every setting as it
        // was.
        if (Board.Dialogs.ShowDialog(dlg) != true || dlg.Chosen is not { } p) return false;
        SetSetting("name", p.Name);
        // Rounded to four decimals, so 48.208176 is stored as "48.2082".
        SetSetting("lat", p.Latitude.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
        SetSetting("lon", p.Longitude.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
        // After this, RefreshRemote still waits until RefreshEvery has passed since the last load,
        // unless it is forced.
        _report = null;
        return true;
    }

    public void ChoosePlace() => Board.EditTileSettings(this);
}

//====================================================================== clocks

/// <summary>The local date, with another zone&apos;s time under it when there is one.</summary>
public sealed class ClockTileViewModel : DashTileViewModel
{
    public ClockTileViewModel(DashboardViewModel board, DashboardTile model) : base(board, model) { }

    /// <inheritdoc />
    public override bool HasSettings => true;

    /// <summary>
    /// Worked out again on every read. The caption is the user's label; without one it is the
    /// catalogue's name for the id, and without that the raw id.
    /// </summary>
    private (TimeZoneInfo Zone, string Caption)? Second
    {
        get
        {
            var id = Setting("zone");
            if (string.IsNullOrEmpty(id)) return null;
            try
            {
                var label = Setting("label");
                var caption = string.IsNullOrEmpty(label)
                    ? DashCatalog.Zones.FirstOrDefault(z => z.Id == id).Name ?? id
                    : label;
                // An id the system doesn't know, or whose zone data is invalid, throws one of the
                // caught exceptions; the tile then shows only the local line.
                var zone = TimeZoneInfo.FindSystemTimeZoneById(id);
                return (zone, caption);
            }
            catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return null; }
        }
    }

    /// <summary>The second zone&apos;s line, worked out from the same instant as the local one.</summary>
    public ZoneLine? SecondZone(DateTime now)
    {
        if (Second is not { } second) return null;
        var (zone, caption) = second;
        // The offset is the gap between the two wall clocks. For example, local 22:00 with a zone
        // 3 hours ahead gives t = 01:00 the next day, so hours = 3, shown as "+3" followed by the
        // next-day text.
        var t = TimeZoneInfo.ConvertTime(now, zone);
        var hours = (t - now).TotalHours;
        // A gap under 0.01 hours counts as the same time. A negative gap uses a typographic minus
        // sign and "0.#" formatting, so -5.5 hours reads "−5.5".
        var offset = Math.Abs(hours) < .01 ? L.T("reports.dashboard.clock.sameTime")
            : L.F("reports.dashboard.clock.hours",
                ("hours", (hours > 0 ? "+" : "−") + Math.Abs(hours).ToString("0.#"))) +
            (t.Date != now.Date ? ", " + (t.Date > now.Date
                ? L.T("reports.dashboard.clock.nextDay")
                : L.T("reports.dashboard.clock.prevDay")) : "");
        return new ZoneLine($"{caption}  {t:HH:mm}", offset);
    }

    /// <inheritdoc />
    public override bool EditSettings()
    {
        var win = new ClockSettingsWindow(Setting("zone"), Setting("label"));
        if (Board.Dialogs.ShowDialog(win) != true) return false;
        // Both values can be null: no zone removes the "zone" key, and no zone or a blank label
        // removes "label", so the caption falls back to the catalogue name.
        SetSetting("zone", win.Zone);
        SetSetting("label", win.ZoneCaption);
        return true;
    }

    public sealed record ZoneLine(string Text, string Offset);
}

//====================================================================== tunnels

/// <summary>The VPN&apos;s tunnels and their states, as a tile.</summary>
public sealed class TunnelsTileViewModel : DashTileViewModel
{
    public TunnelsTileViewModel(DashboardViewModel board, DashboardTile model) : base(board, model) { }

    /// <summary>
    /// Built anew on every read, so the text follows the current language.
    /// </summary>
    private static Dictionary<TunnelState, string> StateText => new()
    {
        [TunnelState.Up]         = L.T("reports.dashboard.state.up"),
        [TunnelState.Failed]     = L.T("reports.dashboard.state.failed"),
        [TunnelState.Connecting] = L.T("reports.dashboard.state.connecting"),
        [TunnelState.Down] = L.T("reports.dashboard.state.down"),
    };

    /// <summary>
    /// Sort rank: failed tunnels come first, then connecting, then up, and every other state last.
    /// </summary>
    private static int Order(TunnelState s) => s switch
    {
        TunnelState.Failed     => 0,
        TunnelState.Connecting => 1,
        TunnelState.Up         => 2,
        _                       => 3,
    };

    /// <inheritdoc />
    public override string? Badge
        => Host.Tunnels.Count == 0 ? null : $"{Host.Tunnels.Count(t => t.State == TunnelState.Up)} / {Host.Tunnels.Count}";
    /// <inheritdoc />
    public override Color? BadgeColor
        => Host.Tunnels.Any(t => t.State == TunnelState.Failed) ? DashColors.Err : DashColors.Ok;
    /// <inheritdoc />
    public override Action? HeaderClick => Host.OpenVpnPanel;

    /// <summary>
    /// Rebuilt on every read from Host.Tunnels and ordered by rank, then by name ignoring case. The
    /// detail starts with the node's name when Host knows it, and the tooltip carries the last
    /// error.
    /// </summary>
    public IReadOnlyList<TunnelRow> Rows => Host.Tunnels
        .OrderBy(t => Order(t.State)).ThenBy(t => t.Tunnel.Name, StringComparer.CurrentCultureIgnoreCase)
        .Select(t => new TunnelRow(t, t.Tunnel.Name,
            Host.NodeName(t.Tunnel.NodeId) is { } node ? $"{node}  •  {NodeVisuals.TunnelStateText(t)}" : NodeVisuals.TunnelStateText(t),
            StateText.GetValueOrDefault(t.State, ""), DashColors.State(t.State),
            t.LastError))
        .ToList();

    /// <summary>Opens the node a tunnel belongs to.</summary>
    public void Open(TunnelRow row) => Host.OpenNode(row.Status.Tunnel.NodeId);

    /// <summary>
    /// Status is kept so that Open can reach the tunnel's node id.
    /// </summary>
    public sealed record TunnelRow(TunnelStatus Status, string Title, string Detail, string State,
        Color Color, string? ToolTip);

}
