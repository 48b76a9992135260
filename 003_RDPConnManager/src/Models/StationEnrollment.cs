/*
 * Immutable positional records that carry enrollment details, connection parameters with an
 * optional ICE server list, and session state. Their trailing parameters are optional and default
 * to null or false.
 */
namespace RDPConnManager.Models;

public sealed record StationEnrollment(
    string StationId,
    string Code,
    string Expires,
    string Command,
    bool DownloadAvailable,
    string? ShortCode = null,
    string? Fingerprint = null,
    string? Server = null);

public sealed record StationConnectResult(
    string SessionId,
    string RelayUrl,
    string Ticket,
    string StationKey,
    string StationName,
    StationAccessMode Mode,
    int Permissions,
    int MaxFileMb,
    int ConsentSeconds,
    string RelayTlsPin,
    bool Recording,
    List<StationIceServerInfo>? IceServers = null,
    bool SrflxOnly = false);

/// <summary>
/// Username and Credential default to null, so an entry may give only its URLs.
/// </summary>
public sealed record StationIceServerInfo(
    List<string> Urls,
    string? Username = null,
    string? Credential = null);

public sealed record StationSessionState(
    string SessionId,
    string State,
    string? Message);
