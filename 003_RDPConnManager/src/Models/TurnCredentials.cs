namespace RDPConnManager.Models;

/// <summary>
/// Time-limited TURN credentials handed to peers.
/// </summary>
public sealed record TurnCredentials(
    List<string> Urls,
    string Username,
    string Credential,
    int TtlSeconds);

/// <summary>
/// A call's configuration as the server reports it.
/// </summary>
public sealed record CallConfig(
    bool Enabled,
    bool Allowed,
    bool TurnConfigured,
    int MaxParticipants,
    TurnCredentials? Turn,
    bool Video = true,
    bool SfuConfigured = false);
