using System.Text.Json;
using RDPConnManager.Models;

namespace RDPConnManager.Data.Api;

// Request/response shapes exchanged with the Central API.

// One-time administrator/credential provisioning performed during setup.
public sealed record SetupPayload(AppUser Admin, string AuthSalt, int AuthIterations, string AuthKey);

// The sealed transport envelope.
public sealed record RpcRequest(string Sid, long Ctr, long Ts, SealedMessage Msg);
/// <summary>
/// The response carries only the sealed message, while the request also sends Sid, Ctr and Ts in
/// the clear, so whatever result or error is returned travels inside the sealed message, never
/// beside it.
/// </summary>
public sealed record RpcResponse(SealedMessage Msg);

// The decrypted logical call and its result.
public sealed record RpcCall(string Method, JsonElement Args);

// `Code` carries a stable per-message code so the client can format a localized message;
// `Args` carries the interpolation inputs.
public sealed record RpcResult(bool Ok, JsonElement? Result, string? Error, string? Kind, ConcurrencyInfo? Conflict, string? Code = null, Dictionary<string, string>? Args = null);

// Conflict details for surfaced concurrency errors.
public sealed record ConcurrencyInfo(string ModifiedBy, string ModifiedAt, bool Deleted);

// The auth credentials the API caches in RAM.
public sealed record ApiCredentials(string AuthSalt, int AuthIterations, string AuthKey);
