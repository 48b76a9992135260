/*
 * Defines the records that hold remote service, process and event log rows, with computed
 * properties that turn raw values into localized display text. Unmatched values fall through to
 * the raw text or number, so unexpected states from the remote side are still shown.
 */
using System.Globalization;

namespace RDPConnManager.Models;

/// <summary>Ein Dienst, wie ihn Get-Service liefert.</summary>
/// <remarks>
/// State und StartMode sind die rohen Texte; StateText und StartModeText lokalisieren sie.
/// </remarks>
public sealed record RemoteService(
    string Name, string DisplayName, string State, string StartMode, string Account)
{
    /// <summary>
    /// The check ignores case, but StateText matches exactly, so "running" counts as running yet is
    /// shown untranslated.
    /// </summary>
    public bool IsRunning => string.Equals(State, "Running", StringComparison.OrdinalIgnoreCase);
    public bool IsStopped => string.Equals(State, "Stopped", StringComparison.OrdinalIgnoreCase);

    public string StateText => State switch
    {
        "Running" => L.T("core.remoteTools.service.running"),
        "Stopped" => L.T("core.remoteTools.service.stopped"),
        "Start Pending" or "StartPending" => L.T("core.remoteTools.service.starting"),
        "Stop Pending" or "StopPending" => L.T("core.remoteTools.service.stopping"),
        "Paused" => L.T("core.remoteTools.service.paused"),
        _ => State,
    };

    public string StartModeText => StartMode switch
    {
        "Auto" => L.T("core.remoteTools.startMode.auto"),
        "Manual" => L.T("core.remoteTools.startMode.manual"),
        "Disabled" => L.T("core.remoteTools.startMode.disabled"),
        "Boot" or "System" => L.T("core.remoteTools.startMode.system"),
        _ => StartMode,
    };
}

/// <summary>Ein Prozess.</summary>
public sealed record RemoteProcess(
    string Name, int Id, double? Cpu, double MemoryMb, string User, int SessionId);

/// <summary>Ein Ereignisprotokolleintrag.</summary>
public sealed record RemoteEvent(
    DateTime Time, int Level, string Source, int EventId, string Message)
{
    /// <summary>Numerische Ebene, lokalisiert angezeigt.</summary>
    public string LevelText => Level switch
    {
        1 => L.T("core.remoteTools.eventLevel.critical"),
        2 => L.T("core.remoteTools.eventLevel.error"),
        3 => L.T("core.remoteTools.eventLevel.warning"),
        4 => L.T("core.remoteTools.eventLevel.info"),
        _ => Level.ToString(CultureInfo.InvariantCulture),
    };
}
