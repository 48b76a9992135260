namespace RDPConnManager.Wpf.Services.Entra;

/// <summary>
/// The tenant admin's interactive sign-in for the auto-setup: a Graph access token and the
/// account name, or null when cancelled. <see cref="MsalEntraAdminSignIn"/> signs in with MSAL.
/// </summary>
public interface IEntraAdminSignIn
{
    Task<(string AccessToken, string Account)?> SignInAsync(CancellationToken ct);
}
