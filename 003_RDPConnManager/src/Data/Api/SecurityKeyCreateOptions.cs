namespace RDPConnManager.Data.Api;

/// <summary>
/// WebAuthn <c>PublicKeyCredentialCreationOptions</c> reduced to the subset this relying
/// party serializes to the client.
/// </summary>
public sealed record SecurityKeyCreateOptions(
    string Challenge,
    string RpId,
    string RpName,
    string Origin,
    string UserId,
    string UserName,
    string UserDisplayName,
    System.Collections.Generic.List<int> Algorithms,   // COSE alg identifiers, e.g. -7 = ES256
    System.Collections.Generic.List<string> ExcludeIds,
    string UserVerification,                           // required | preferred | discouraged
    int TimeoutMs);
