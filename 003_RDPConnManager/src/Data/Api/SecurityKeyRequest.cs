namespace RDPConnManager.Data.Api;

/// <summary>
/// WebAuthn <c>PublicKeyCredentialRequestOptions</c> reduced to what this relying party
/// serializes to the client.
/// </summary>
public sealed record SecurityKeyRequest(
    string Challenge,
    string RpId,
    string Origin,
    System.Collections.Generic.List<string> CredentialIds,
    string UserVerification,
    int TimeoutMs,
    bool TotpAllowed = false);
