using System;
using System.Globalization;
using RDPConnManager.Localization;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.ViewModels.Stations;

/// <summary>
/// One row of the Stations management table. Wraps a
/// <see cref="StationInfo"/> and exposes display-ready values for the columns.
/// </summary>
public sealed class StationRow
{
    public StationRow(StationInfo info)
    {
        Info = info;
    }

    public StationInfo Info { get; }

    public string Name => Info.Name;
    /// <summary>
    /// Null fields become empty strings so the table cells never bind to null.
    /// </summary>
    public string Computer => Info.Hostname ?? "";
    public string User => Info.User ?? "";
    public string Version => Info.Version ?? "";
    public bool Online => Info.Online;

    /// <summary>"Unattended" / "Consent" as a user-readable label, routed through
    /// the <see cref="L"/> helper so the string stays translatable.</summary>
    public string ModeText => L.T(Info.Mode == StationAccessMode.Unattended
        ? "stations.manager.modeUnattended"
        : "stations.manager.modeConsent");

    /// <summary>
    /// "Online" / "Offline · last seen 5 m ago" / "In session (jdoe)" strings for
    /// the Status column.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (Info.Enrolled)
            {
                // An active session takes priority over the heartbeat-derived
                // Online/Offline state, so the operator can see who's affected.
                var sessionBy = Info.SessionBy;
                if (sessionBy is not null)
                    return L.F("stations.manager.inSession", ("login", sessionBy));

                if (Info.Online)
                    return L.T("stations.manager.online");
                // Without a parseable LastSeen timestamp the status falls back to a bare "Offline"
                // label, so missing or malformed values never surface as an error.
                if (!DateTime.TryParse(Info.LastSeen, null, DateTimeStyles.RoundtripKind, out var dt))
                    return L.T("stations.manager.offline");
                // RoundtripKind keeps a UTC "Z" timestamp marked as UTC, so ToLocalTime shifts it
                // to the viewer's zone; "g" then formats it as short date and time in the current
                // culture.
                return L.T("stations.manager.offline") + " • " +
                       L.F("stations.manager.lastSeen", ("at", dt.ToLocalTime().ToString("g")));
            }
            // A station that never enrolled shows "not installed" regardless of its session or
            // Online flags.
            return L.T("stations.manager.notInstalled");
        }
    }
}
