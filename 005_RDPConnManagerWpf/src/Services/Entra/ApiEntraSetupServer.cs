using RDPConnManager.Data.Api;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Entra;

/// <summary>
/// Drives the server-side Entra setup steps against the connected RDPConnManager server's
/// API.
/// </summary>
public sealed class ApiEntraSetupServer : IEntraSetupServer
{
    private readonly ApiConnectionStore api;
    private readonly Func<byte[]> exportKey;

    /// <summary>
    /// The data key is taken through a delegate so it is read only when SetDataKey runs, not at
    /// construction.
    /// </summary>
    public ApiEntraSetupServer(ApiConnectionStore api, Func<byte[]> exportKey)
    {
        this.api = api;
        this.exportKey = exportKey;
    }

    public EntraSetupInfo GetSetupInfo() => api.GetEntraSetupInfo();

    public EntraCertificateInfo GenerateCertificate(int years) => api.GenerateEntraCertificate(years);

    /// <summary>
    /// Returns null when the store reports no settings.
    /// </summary>
    public EntraSettings? GetSettings() => api.GetEntraSettings();

    public EntraSettings SaveSettings(EntraSettings settings) => api.SaveEntraSettings(settings);

    /// <summary>
    /// Each member forwards straight to the API store, so failures and null results come from there
    /// unchanged.
    /// </summary>
    public EntraStatus Test() => api.TestEntraConnection();

    /// <summary>
    /// Hands the store-export key to the server so it can decrypt the settings the wizard just
    /// saved.
    /// </summary>
    public void SetDataKey() => api.SetEntraDataKey(exportKey());
}
