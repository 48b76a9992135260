using System;
using System.Collections.Generic;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Localization;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Main;

/// <summary>The look of a sticky station in the tree, shared by the placement
/// in the tree and the filter.</summary>
public static class StationTreeLook
{
    /// <summary>Tree glyph of a station.</summary>
    public const string Glyph = "\uE7F4";

    /// <summary>Applies the station look to an existing <paramref name="item"/>.</summary>
    public static void Apply(TreeNodeItem item, StationInfo station)
    {
        // Assigned only on change, so an unchanged name raises no change notification.
        if (item.Name != station.Name) item.Name = station.Name;
        item.Glyph = Glyph;
        item.IconBrush = NodeVisuals.Themed(NodeVisuals.BrushOf(8, 145, 178));

        // online = active, offline = dimmed
        item.IsActive = station.Online;
        // Exactly one of active and dimmed is always set.
        item.IsDimmed = !station.Online;
        // Stations carry no notes or favourite, so flags left from an earlier look are cleared.
        item.HasNotes = false;
        item.IsFavorite = false;
        item.ToolTip = ToolTip(station);
    }

    /// <summary>The filter over name, host name and user.</summary>
    public static bool Matches(StationInfo station, string filter) =>
        station.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
        || (station.Hostname?.Contains(filter, StringComparison.CurrentCultureIgnoreCase) ?? false)
        || (station.User?.Contains(filter, StringComparison.CurrentCultureIgnoreCase) ?? false);

    /// <summary>The mode of consent, in words.</summary>
    public static string ModeText(StationAccessMode mode) => L.T(mode switch
    {
        StationAccessMode.Unattended => "stations.manager.modeUnattended",
        _ => "stations.manager.modeConsent",
    });

    /// <summary>Tooltip of a tile station: computer, user, version, the mode of
    /// consent and the state.</summary>
    public static string ToolTip(StationInfo station)
    {
        var lines = new List<string> { L.T("stations.tree.tipTitle") };
        if (!string.IsNullOrEmpty(station.Hostname))
            lines.Add(L.F("stations.tree.tipComputer", ("host", station.Hostname!)));
        if (!string.IsNullOrEmpty(station.User))
            lines.Add(L.F("stations.tree.tipUser", ("user", station.User!)));
        if (!string.IsNullOrEmpty(station.Version))
            lines.Add(L.F("stations.tree.tipVersion", ("version", station.Version!)));
        lines.Add(L.F("stations.tree.tipMode", ("mode", ModeText(station.Mode))));

        // The state lines are exclusive, in priority order: not installed, in session, online,
        // last seen, offline.
        if (!station.Enrolled)
        {
            lines.Add(L.T("stations.manager.notInstalled"));
        }
        else if (station.SessionBy is { } login)
        {
            lines.Add(L.F("stations.manager.inSession", ("login", login)));
        }
        else if (station.Online)
        {
            lines.Add(L.T("stations.tree.tipOnline"));
        }
        else if (DateTime.TryParse(station.LastSeen, null,
                     System.Globalization.DateTimeStyles.RoundtripKind, out var seen))
        {
            lines.Add(L.F("stations.tree.tipLastSeen", ("at", seen.ToLocalTime().ToString("g"))));
        }
        else
        {
            lines.Add(L.T("stations.manager.offline"));
        }
        // Lines are joined with a bare "\n", not Environment.NewLine.
        return string.Join("\n", lines);
    }
}
