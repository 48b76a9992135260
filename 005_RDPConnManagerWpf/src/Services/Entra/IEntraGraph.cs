using System.Text.Json.Nodes;

namespace RDPConnManager.Wpf.Services.Entra;

/// <summary>
/// The Microsoft Graph calls the Entra auto-setup makes, signed in as the tenant admin;
/// <see cref="HttpEntraGraph"/> sends them over HTTP.
/// </summary>
public interface IEntraGraph
{
    Task<GraphOrganization> GetOrganizationAsync(CancellationToken ct);
    Task<List<GraphApplication>> FindApplicationsAsync(string displayName, CancellationToken ct);
    Task<GraphApplication> CreateApplicationAsync(JsonObject body, CancellationToken ct);
    Task UpdateApplicationAsync(string id, JsonObject patch, CancellationToken ct);
    /// <summary>
    /// Null when the application has no service principal yet; CreateServicePrincipalAsync then
    /// makes one.
    /// </summary>
    Task<GraphServicePrincipal?> FindServicePrincipalAsync(string appId, CancellationToken ct);
    Task<GraphServicePrincipal> CreateServicePrincipalAsync(string appId, CancellationToken ct);
    Task<List<string>> GetAppRoleAssignmentsAsync(string principalId, CancellationToken ct);
    Task AssignAppRoleAsync(string principalId, string resourceId, string appRoleId, CancellationToken ct);
    Task<List<GraphPermissionGrant>> GetPermissionGrantsAsync(string clientId, CancellationToken ct);
    /// <summary>
    /// Grants are created per client and resource. An existing grant's scope is then replaced by
    /// its grant id.
    /// </summary>
    Task CreatePermissionGrantAsync(string clientId, string resourceId, string scope, CancellationToken ct);
    Task UpdatePermissionGrantAsync(string grantId, string scope, CancellationToken ct);
}
