namespace RDPConnManager.Data;

/// <summary>
/// The question of a login that noticed that the server presented another identity than the pinned one,
/// shown within the login window: <see cref="Accept"/> accepts the new identity.
/// </summary>
/// <param name="Server">The network address of the server.</param>
/// <param name="OldFingerprint">The pinned fingerprint, or <c>null</c> when the server has not yet been pinned.</param>
/// <param name="NewFingerprint">The newly presented fingerprint.</param>
/// <param name="Accept">Accepts the new identity.</param>
public sealed record IdentityChangeInfo(string? Server, string? OldFingerprint, string NewFingerprint, Action Accept);
