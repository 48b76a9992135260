namespace RDPConnManager.Models;

/// <summary>
/// A session without a work note.
/// </summary>
public sealed record MissingWorkNote(
    string SessionId, string Started, string Client, string Node, int Minutes);
