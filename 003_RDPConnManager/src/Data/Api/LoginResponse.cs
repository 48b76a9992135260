namespace RDPConnManager.Data.Api;

/// <summary>
/// Response of <c>POST /api/auth/login</c>. The <c>Sid</c>/<c>Sp</c> response
/// signature stays in the clear (the client checks it with <c>IRtcAuthService
/// .VerifyServerResponse</c>); the payload travels sealed and decrypts to a
/// <see cref="LoginPayload"/>.
/// </summary>
public sealed record LoginResponse(string Sid, string Sp, SealedMessage Payload);
