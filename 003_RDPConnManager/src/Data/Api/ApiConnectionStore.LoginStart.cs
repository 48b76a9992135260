using System.Net.Http.Json;
using RDPConnManager.Localization;
using RDPConnManager.Models;

namespace RDPConnManager.Data.Api;


/// <summary>Login request with an Entra token, optionally with a code or a security key.</summary>
public sealed record EntraLoginRequest(string Token,
                                       string ClientKey,
                                       string? Cn,
                                       string? Lang = null,
                                       string? Totp = null,
                                       SecurityKeyAssertion? Key = null);
