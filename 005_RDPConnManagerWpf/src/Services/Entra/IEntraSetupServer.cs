using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Entra;

/// <summary>
/// The server side of the Entra auto-setup; <see cref="ApiEntraSetupServer"/> calls the
/// product's API server.
/// </summary>
public interface IEntraSetupServer
{
    EntraSetupInfo GetSetupInfo();
    EntraCertificateInfo GenerateCertificate(int years);
    EntraSettings? GetSettings();
    EntraSettings SaveSettings(EntraSettings settings);
    EntraStatus Test();
    void SetDataKey();
}
