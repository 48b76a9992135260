using System.Net.Http.Json;
using RDPConnManager.Models;

namespace RDPConnManager.Data.Api;

/// <summary>Encrypted secrets of a node as stored on the server.</summary>
public sealed record NodeSecret(string Id,
                                string PasswordEnc,
                                string GatewayPasswordEnc,
                                List<string>? CopyFieldsEnc = null);
