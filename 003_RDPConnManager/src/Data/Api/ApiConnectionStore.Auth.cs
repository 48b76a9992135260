using System.Net.Http.Json;
using RDPConnManager.Localization;
using RDPConnManager.Models;

namespace RDPConnManager.Data.Api;

/// <summary>Login-Option-Handling</summary>
public sealed record LoginOptions(EntraLoginMode Mode,
                                  string? TenantId,
                                  string? ClientId,
                                  string? Authority,
                                  List<string>? Scopes,
                                  List<string>? Domains,
                                  string? IdentityKey,
                                  bool PasswordAllowed,
                                  int TokenRefreshMinutes = 50);

/// <summary>The server asks for a connect code.</summary>
public class ConnectCodeRequiredException : UnauthorizedAccessException
{
    /// <summary>
    /// Derives from UnauthorizedAccessException so handlers for plain authorisation failures also
    /// catch it; catch the setup subtype first.
    /// </summary>
    public ConnectCodeRequiredException(string message) : base(message) { }
}

/// <summary>The server asks for a connect code that has not been set up yet.</summary>
public sealed class ConnectCodeSetupRequiredException : ConnectCodeRequiredException
{
    /// <summary>
    /// Being a subtype, a catch of ConnectCodeRequiredException also takes this one, so a setup
    /// branch has to come before it.
    /// </summary>
    public ConnectCodeSetupRequiredException(string message) : base(message) { }
}

/// <summary>A password entry needs the account's current password set first.</summary>
public sealed class ClientPasswordRequiredException : UnauthorizedAccessException
{
    public ClientPasswordRequiredException(string message) : base(message) { }
}

/// <summary>Server refused the password (401 with Kind <c>clientauth</c>).</summary>
public class ApiAuthException : Exception
{
    /// <summary>
    /// PasswordRejected defaults to false, so a refusal discards the stored password only when the
    /// thrower sets it.
    /// </summary>
    public ApiAuthException(string message) : base(message) { }

    /// <summary>A real rejection of a password (bad/locked account): discard the stored one.</summary>
    public bool PasswordRejected { get; init; }
}

/// <summary>
/// New device needs an emailed code (TOTP). <see cref="TotpAllowed"/> is false when a security key
/// is also on the account: the server names no single channel then, the client takes a
/// <see cref="SecurityKeyRequest"/> (with <see cref="Key"/>) and uses the code only when offered.
/// </summary>
public sealed class ApiTotpRequiredException : ApiAuthException
{
    public ApiTotpRequiredException(string message, SecurityKeyRequest? key = null,
                                    bool totpAllowed = true) : base(message)
    {
        // Key stays null when the account has no security key; TotpAllowed false with a null Key
        // leaves no usable channel.
        Key = key;
        TotpAllowed = totpAllowed;
    }

    /// <summary>The FIDO2 challenge the server sent, when the account has a security key.</summary>
    public SecurityKeyRequest? Key { get; }

    /// <summary>False: there is no emailed code in this flow (security key only).</summary>
    public bool TotpAllowed { get; }
}
