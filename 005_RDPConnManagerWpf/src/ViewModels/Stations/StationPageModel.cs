/*
 * Exposes a station's identity, status and access mode as read-only values for a cover page, and
 * passes through five commands that the caller builds. It raises no change notifications, and
 * every value is read from the one StationInfo it holds.
 */
using System.Windows.Input;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Stations;

/// <summary>
/// A station's cover face (ADR-0072): identity, freshness, and the four session kinds as large
/// cards. Presence and the live push refresh it. The remote face underneath is
/// <see cref="StationSessionViewModel"/>, composed at its original position.
/// </summary>
public sealed class StationPageModel
{
    /// <summary>
    /// The model only stores these commands. What opening, switching mode, renaming, deleting and
    /// managing do is up to the caller.
    /// </summary>
    public StationPageModel(
        StationInfo station, string? clientName,
        ICommand open, ICommand mode, ICommand rename, ICommand delete, ICommand manage)
    {
        Station = station;
        _client = clientName;
        OpenCommand = open;
        ModeCommand = mode;
        RenameCommand = rename;
        DeleteCommand = delete;
        ManageCommand = manage;
    }

    public StationInfo Station { get; }

    /// <summary>
    /// Null becomes an empty string through Client, so Subtitle still formats.
    /// </summary>
    private string? _client;

    public string Name => Station.Name;

    public string Client => _client ?? "";

    public bool Online => Station.Online;

    public bool Enrolled => Station.Enrolled;

    public bool CanEdit => Station.CanEdit;

    /// <summary>
    /// Missing details show as a dash here, where StationProperties shows them as empty.
    /// </summary>
    public string Computer => Station.Hostname ?? "—";

    public string User => Station.User ?? "—";

    public string Version => Station.Version ?? "—";

    public string Os => Station.Os ?? "—";

    /// <summary>
    /// Any mode other than Unattended gets the consent label.
    /// </summary>
    public string ModeText => L.T(Station.Mode == StationAccessMode.Unattended
        ? "stations.manager.modeUnattended" : "stations.manager.modeConsent");

    public bool IsUnattended => Station.Mode == StationAccessMode.Unattended;

    public bool IsConsent => Station.Mode == StationAccessMode.Consent;

    /// <summary>
    /// Builds a new StationRow on each read, so the status text matches the one used elsewhere.
    /// </summary>
    public string StatusText => new StationRow(Station).StatusText;

    public string Subtitle => L.F("stations.page.subtitle", ("client", Client), ("status", StatusText));

    /// <summary>
    /// Fixed kind names exposed as properties so they can be bound.
    /// </summary>
    public string KindDesktop => "desktop";
    public string KindChat => "chat";
    public string KindFiles => "files";
    public string KindView => "view";

    /// <summary>
    /// Both access modes exposed as properties so they can be bound.
    /// </summary>
    public StationAccessMode ModeUnattended => StationAccessMode.Unattended;
    public StationAccessMode ModeConsent => StationAccessMode.Consent;

    public ICommand OpenCommand { get; }

    public ICommand ModeCommand { get; }

    public ICommand RenameCommand { get; }

    public ICommand DeleteCommand { get; }

    public ICommand ManageCommand { get; }
}
