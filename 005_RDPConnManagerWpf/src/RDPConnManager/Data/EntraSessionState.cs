using RDPConnManager.Data.Api;

namespace RDPConnManager.Data
{
    /// <summary>Desktop's cached login options and the process's tokens.</summary>
    public sealed class EntraSessionState
    {
        public EntraSessionState(LoginOptions options, IEntraAuth auth)
        {
            Options = options;
            Auth = auth;
        }

        /// <summary>Login options that drive the sign-in and the refresh horizon.</summary>
        public LoginOptions Options { get; }

        /// <summary>Token authority for this process.</summary>
        public IEntraAuth Auth { get; }

        /// <summary>MSAL account id; remembered so later silent acquires reuse the cache.</summary>
        public string? AccountId { get; set; }

        /// <summary>UPN used for silent acquisition when the account cache is cold.</summary>
        public string? Username { get; set; }

        /// <summary>True once the current token has been used for login.</summary>
        public bool UsedForLogin { get; set; }

        /// <summary>Silent refresh horizon: the configured refresh interval (5–1440 minutes) plus ten minutes.</summary>
        public TimeSpan MinValidity =>
            TimeSpan.FromMinutes(Math.Clamp(Options.TokenRefreshMinutes, 5, 1440) + 10);

        /// <summary>Entra access token for this process: silent while its account cache holds a valid one, else interactive.</summary>
        /// <exception cref="EntraSignInException">The identity provider did not answer (network/IdP).</exception>
        public string? Token(bool interactive)
        {
            // Interactive sign-in takes only the username hint; the cached account id and validity
            // horizon apply to silent acquisition alone.
            var token = interactive
                ? Auth.AcquireInteractive(Username)
                : Auth.AcquireSilent(AccountId, Username, MinValidity);
            if (token is null)
            {
                return null;
            }

            // A token without an account id keeps the previous AccountId, so a later silent
            // acquire still targets the cached account.
            if (token.AccountId is not null)
            {
                AccountId = token.AccountId;
            }

            return token.AccessToken;
        }

        /// <summary>Token-bound call with one retry: silent, then interactive once (when <paramref name="allowInteractive"/>), then surface.
        /// Returns null on success, else a message for the user.</summary>
        /// <param name="refreshCall">The token-bound verb — throws the API's auth exceptions or <see cref="HttpRequestException"/> on failure.</param>
        /// <param name="allowInteractive">False when an interactive step must not run now: the user gets an actionable message instead.</param>
        public string? Refresh(Func<string, string?> refreshCall, bool allowInteractive)
        {
            string? token;
            try
            {
                // Silent first; the interactive attempt runs only when silent returns null, not
                // when it throws, and only if allowInteractive.
                token = Token(false) ?? (allowInteractive ? Token(true) : null);
            }
            catch (EntraSignInException ex)
            {
                // A provider failure from either attempt skips the call and becomes a user
                // message.
                return L.F("entraui.session.refreshFailed", ("error", ex.Message));
            }

            if (token is null)
            {
                // Null covers both a cancelled interactive sign-in and silent failure with
                // interactive disallowed.
                return L.T("entraui.session.refreshCancelled");
            }

            try
            {
                // Any return value of the call is ignored; only an exception marks failure.
                refreshCall(token);
                return null;
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                or ApiAuthException or HttpRequestException)
            {
                // Only these exception types become messages; anything else propagates to the
                // caller.
                return L.F("entraui.session.refreshFailed", ("error", ex.Message));
            }
        }
    }
}
