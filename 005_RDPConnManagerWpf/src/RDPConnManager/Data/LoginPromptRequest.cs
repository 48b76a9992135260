using RDPConnManager.Data.Api;

namespace RDPConnManager.Data;

/// <summary>
/// A request to obtain a login answer from the user, shown in the login window.
/// </summary>
/// <param name="DatabaseDescription">What the password is for.</param>
/// <param name="LastLogin">What was last logged in with here.</param>
/// <param name="Authenticate">The sign-in step called with what the user has typed.</param>
/// <param name="Store">The connection store.</param>
/// <param name="ExtraAction">An additional action with its caption and handler, or <c>null</c>.</param>
/// <param name="RememberedPassword">The remembered password, or <c>null</c>.</param>
/// <param name="RememberDefault">Whether the password is remembered by default.</param>
/// <param name="ForgetRemembered">Forgets the remembered password, or <c>null</c>.</param>
/// <param name="Error">The error to show when re-asking, or <c>null</c>.</param>
/// <param name="EntraOptions">The Entra sign-in options of the server, or <c>null</c>.</param>
/// <param name="AuthenticateEntra">Signs in with Entra, or <c>null</c> when not available.</param>
/// <param name="IdentityChange">A server identity change to confirm, or <c>null</c>.</param>
public sealed record LoginPromptRequest(string DatabaseDescription, string LastLogin,
                                        Func<string?, string?, string?> Authenticate,
                                        IConnectionStore Store, (string, Func<string?, string?, string?>)? ExtraAction = null)
{
    /// <summary>
    /// These are init-only and outside the positional parameters, so callers set them with an
    /// object initializer and they keep their defaults when left out.
    /// </summary>
    public string? RememberedPassword { get; init; }
    public bool RememberDefault { get; init; }
    public Action<string?>? ForgetRemembered { get; init; }
    public string? Error { get; init; }
    public LoginOptions? EntraOptions { get; init; }
    /// <summary>
    /// Takes a string and a flag and returns the outcome of the Entra sign-in; a null delegate
    /// means Entra sign-in is not offered for this request.
    /// </summary>
    public Func<string?, bool, EntraLoginOutcome>? AuthenticateEntra { get; init; }
    /// <summary>
    /// When set, the login window also carries the identity-change question.
    /// </summary>
    public IdentityChangeInfo? IdentityChange { get; init; }
}
