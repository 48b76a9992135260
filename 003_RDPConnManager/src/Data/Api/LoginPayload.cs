using RDPConnManager.Models;

namespace RDPConnManager.Data.Api;

/// <summary>
/// Sealed part of the login response: the profile, the idle timeout, the
/// two-factor flags and — on first/empty-data logins — the 32-byte <c>DataKey</c>.
/// Everything uses snake-case JSON property names like the rest of the API, so the
/// envelope content decodes under the same <see cref="AdminClientJsonOptions"/>.
/// </summary>
public sealed record LoginPayload(
    AppUser User,
    int     IdleMinutes,
    bool    TotpSetup        = false,
    bool    KeySetup         = false,
    string? DataKey          = null,
    SessionAuthMethod AuthMethod = SessionAuthMethod.Password);

/// <summary>
/// Request body of <c>POST /api/auth/activation-info</c>: resolve which local
/// account a deep-installed client activates. No password, no bearer — it only
/// discloses the per-account key-derivation parameters.
/// </summary>
public sealed record ActivationInfoRequest(string Login);

/// <summary>
/// Response of <c>POST /api/auth/activation-info</c>: the account's KEK-derivation
/// salt and iteration count. Identical shape for known and unknown logins so a
/// probe learns nothing.
/// </summary>
public sealed record ActivationInfoResponse(string KeySalt, int It);

/// <summary>
/// Request body of <c>POST /api/auth/activate</c> (inside the hybrid/token
/// envelope): the one-shot upgrade of a pilot password to the per-account model.
/// <c>Kek</c> is the HKDF-derived data key-wrap key itself (the plaintext DataKey
/// travels with the plain login's <see cref="LoginPayload.DataKey"/>);
/// <c>AuthSalt</c>/<c>AuthIterations</c> are fresh and the client sends the
/// already-derived <c>AuthKey</c>. Precondition: the signed request timestamp is
/// fresh — that is what blocks replaying a recorded activation.
/// </summary>
public sealed record ActivatePayload(
    string Login,
    string Kek,
    string AuthSalt,
    int    AuthIterations,
    string AuthKey);
