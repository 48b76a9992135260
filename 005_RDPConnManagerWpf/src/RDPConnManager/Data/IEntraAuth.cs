namespace RDPConnManager.Data;

/// <summary>
/// The Entra (Microsoft account) token source of a login: silent renewal from the token cache, the
/// interactive sign-in window, and forgetting a cached account. Failures throw EntraSignInException.
/// </summary>
public interface IEntraAuth
{
    /// <summary>A token valid for at least <paramref name="minValidity"/> without showing a window; null when none can be had silently.</summary>
    EntraToken? AcquireSilent(string? accountId, string? loginHint, TimeSpan minValidity);

    /// <summary>Signs in with a window; null when the user closed it.</summary>
    EntraToken? AcquireInteractive(string? loginHint);

    /// <summary>Removes the account from the token cache.</summary>
    void Forget(string? accountId);
}
