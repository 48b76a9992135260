using RDPConnManager.Models;

namespace RDPConnManager.Data.Api;

/// <summary>
/// Request body of <c>POST /api/auth/login</c>. Every user-supplied text field of
/// the real login request (password, TOTP code, login, language) travels sealed in
/// the hybrid envelope; <c>Cid</c>/<c>Proof</c> are the ECDSA challenge-response
/// authentication and stay in the clear (the server needs them to look up the
/// client's public key).
/// </summary>
public sealed record LoginRequest(
    string  Cid,
    string  Cn,
    string  Proof,
    string? Totp               = null,
    string? Login              = null,
    string? Lang               = null,
    SecurityKeyAssertion? Key  = null);
