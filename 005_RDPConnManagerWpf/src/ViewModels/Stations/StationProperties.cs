/*
 * Presents a station's details as read-only rows in one localized category. The
 * System.ComponentModel attributes give each row its localized category, localized label and
 * read-only flag. Every value is computed on read from the StationInfo and client name passed in.
 */
using System.ComponentModel;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.ViewModels.Stations;

/// <summary>
/// A station's live details as a secondary tab's property rows — the tab's other face, next to
/// the cover (ADR-0072). Presence is a snapshot taken when the tab opens.
/// </summary>
public sealed class StationProperties
{
    public StationProperties(StationInfo station, string? clientName)
    {
        _station = station;
        _clientName = clientName;
    }

    private readonly StationInfo _station;

    private readonly string? _clientName;

    [LocalizedCategory("stations.page.general"), LocalizedDisplayName("stations.manager.columnName"), ReadOnly(true)]
    public string Name => _station.Name;

    [LocalizedCategory("stations.page.general"), LocalizedDisplayName("stations.page.client"), ReadOnly(true)]
    public string Client => _clientName ?? "";

    /// <summary>
    /// Reuses StationRow's status text, building a new row on each read.
    /// </summary>
    [LocalizedCategory("stations.page.general"), LocalizedDisplayName("stations.manager.columnStatus"), ReadOnly(true)]
    public string Status => new StationRow(_station).StatusText;

    /// <summary>
    /// Any mode other than Unattended is shown with the consent label.
    /// </summary>
    [LocalizedCategory("stations.page.general"), LocalizedDisplayName("stations.manager.columnMode"), ReadOnly(true)]
    public string Mode => L.T(_station.Mode == StationAccessMode.Unattended
        ? "stations.manager.modeUnattended" : "stations.manager.modeConsent");

    /// <summary>
    /// Missing details show as empty strings, where StationPageModel shows a dash.
    /// </summary>
    [LocalizedCategory("stations.page.general"), LocalizedDisplayName("stations.manager.columnComputer"), ReadOnly(true)]
    public string Computer => _station.Hostname ?? "";

    [LocalizedCategory("stations.page.general"), LocalizedDisplayName("stations.manager.columnUser"), ReadOnly(true)]
    public string User => _station.User ?? "";

    [LocalizedCategory("stations.page.general"), LocalizedDisplayName("stations.manager.columnVersion"), ReadOnly(true)]
    public string Version => _station.Version ?? "";

    [LocalizedCategory("stations.page.general"), LocalizedDisplayName("stations.page.os"), ReadOnly(true)]
    public string Os => _station.Os ?? "";
}
