using RDPConnManager.Data.Api;
using RDPConnManager.Models;

namespace RDPConnManager.Data
{
    /// <summary>Access token issued by the identity provider, with the account it belongs to.</summary>
    public sealed record EntraToken(string AccessToken, DateTimeOffset ExpiresOn, string? AccountId, string? Username);

    /// <summary>The identity provider could not complete a sign-in.</summary>
    public sealed class EntraSignInException : Exception
    {
        public EntraSignInException(string message, Exception? inner = null) : base(message, inner)
        {
        }
    }

    /// <summary>Outcome of an Entra sign-in attempt at login.</summary>
    public sealed record EntraLoginOutcome(string? Error, bool Cancelled = false, bool IdentityMismatch = false)
    {
        /// <summary>The user cancelled the sign-in.</summary>
        public static EntraLoginOutcome Cancel { get; } = new(null, true, false);
    }

    /// <summary>Desktop's Entra account strings and shipped-options gate shared by the login screen and <see cref="EntraSessionState"/>.</summary>
    public static class EntraAccountText
    {
        /// <summary>Short label for the user's login kind; rebuilt per render so a language switch takes.</summary>
        public static string LoginKind(AppUser user)
        {
            // Break-glass overrides the auth source, so such a user is never labelled Entra or
            // Both.
            if (user.BreakGlass)
            {
                return L.T("entraui.users.kind.breakGlass");
            }

            // Any source other than Entra or Both, including values added later, falls back to the
            // rcm label.
            return user.AuthSource switch
            {
                UserAuthSource.Entra => L.T("entraui.users.kind.entra"),
                UserAuthSource.Both => L.T("entraui.users.kind.both"),
                _ => L.T("entraui.users.kind.rcm"),
            };
        }

        /// <summary>Tooltip explaining the user's login kind.</summary>
        public static string LoginKindTip(AppUser user)
        {
            // Kept in step with LoginKind so the tooltip always matches the label.
            if (user.BreakGlass)
            {
                return L.T("entraui.users.kindTip.breakGlass");
            }

            return user.AuthSource switch
            {
                UserAuthSource.Entra => L.T("entraui.users.kindTip.entra"),
                UserAuthSource.Both => L.T("entraui.users.kindTip.both"),
                _ => L.T("entraui.users.kindTip.rcm"),
            };
        }

        /// <summary>True when the login response's options can drive an interactive sign-in.</summary>
        public static bool Usable(LoginOptions? options) =>
            options is not null
            && options.Mode != EntraLoginMode.RcmOnly
            && !string.IsNullOrWhiteSpace(options.ClientId)
            && !string.IsNullOrWhiteSpace(options.Authority)
            && options.Scopes is { Count: > 0 };
    }
}
