namespace RDPConnManager.Data.Api;

/// <summary>
/// Request body of <c>POST /api/auth/setup</c> (inside the hybrid/token envelope).
/// Creates the first administrator. Idempotent: if an administrator already exists
/// the call returns an empty body (no error) — the <c>Hello.NeedsSetup</c> flag
/// already told the client whether it is needed. <c>Salt</c> carries the client's
/// password-derivation salt (travels in the clear); <c>Msg</c> is the profile +
/// password triplet, <c>PurposeSigned</c> by the client's user-code signing key.
/// Brand-new installs create the uniquely named admin server-side; later 6.0 setup
/// requests rename and re-key that existing administrator.
/// </summary>
public sealed record SetupRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("salt")] string Salt,
    [property: System.Text.Json.Serialization.JsonPropertyName("msg")]  SealedMessage Msg);
