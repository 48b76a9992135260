namespace RDPConnManager.Data.Api;

/// <summary>
/// The signed response an authenticator produced for an assertion challenge.
/// </summary>
public sealed record SecurityKeyAssertion(
    string Id,
    string ClientDataJson,
    string AuthenticatorData,
    string Signature,
    string? UserHandle = null);
