using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;

namespace RDPConnManager.Wpf.Services.Entra;

/// Logowanie administratora Entra dla kreatora nadawania uprawnień: publiczna
/// aplikacja „Microsoft Graph Command Line Tools" – najpierw przez broker (WAM),
/// a gdy ten zawiedzie, w przeglądarce z redirectem http://localhost.
public sealed class MsalEntraAdminSignIn : IEntraAdminSignIn
{
    /// Globalny ID aplikacji publicznej Microsoft Graph Command Line Tools (w każdym
    /// tenancie).
    public const string GraphCliClientId = "14d82eec-204b-4c2f-b7e8-296a70dab67e";

    /// <summary>
    /// Full resource URIs keep the request unambiguous to the Graph resource; admin consent for
    /// these is needed at sign-in.
    /// </summary>
    public static readonly string[] Scopes =
    {
        "https://graph.microsoft.com/Application.ReadWrite.All",
        "https://graph.microsoft.com/AppRoleAssignment.ReadWrite.All",
        "https://graph.microsoft.com/DelegatedPermissionGrant.ReadWrite.All",
        "https://graph.microsoft.com/Group.Read.All",
        "https://graph.microsoft.com/Organization.Read.All"
    };

    public async Task<(string AccessToken, string Account)?> SignInAsync(CancellationToken ct)
    {
        MsalException? brokerError = null;
        // The broker is tried first; only a failure there moves on to the browser pass.
        foreach (bool useBroker in new[] { true, false })
        {
            var builder = PublicClientApplicationBuilder
                .Create(GraphCliClientId)
                .WithAuthority(AzureCloudInstance.AzurePublic,
                    AadAuthorityAudience.AzureAdMultipleOrgs, true);
            builder = useBroker
                ? builder.WithBroker(new BrokerOptions(
                        BrokerOptions.OperatingSystems.Windows)
                      { Title = RDPConnManager.Localization.L.T("entraui.setup.title") })
                      .WithParentActivityOrWindow(WindowsWebAuthn.ActiveWindowHandle)
                // Wariant zapasowy bez brokera: przeglądarka systemowa z redirectem na localhost.
                : builder.WithRedirectUri("http://localhost");
            var app = builder.Build();
            try
            {
            var acquire = app.AcquireTokenInteractive(Scopes)
                .WithPrompt(Prompt.SelectAccount)
                // Okno nadrzędne logowania – aktywne okno aplikacji.
                .WithParentActivityOrWindow(WindowsWebAuthn.ActiveWindowHandle());
            if (!useBroker)
                acquire = acquire.WithUseEmbeddedWebView(false)!;
            var result = await acquire.ExecuteAsync(ct);
                return (result.AccessToken, result.Account?.Username ?? "?");
            }
            catch (MsalClientException ex) when (ex.ErrorCode == "authentication_canceled")
            {
                // Cancellation by the user returns null on either pass and never falls through to
                // the browser.
                return null;
            }
            catch (MsalException ex) when (useBroker)
            {
                // The broker error is kept so it can be logged if the browser pass fails too.
                brokerError = ex;      // broker nie zadziałał – spróbuj w oknie
            }
            catch (MsalException ex)
            {
                // When both passes fail, the broker error is logged, but the exception thrown is
                // built from the browser failure.
                ErrorLog.Write("Entra – kreator (MSAL)", brokerError ?? ex);
                throw new RDPConnManager.Data.EntraSignInException(
                    MsalEntraAuth.Describe(ex), ex);
            }
        }
        return null;
    }
}
