/*
 * Wraps Microsoft Graph v1.0 REST calls for a setup wizard: reading the tenant organization,
 * finding or creating app registrations and service principals, and managing app role assignments
 * and tenant-wide delegated permission grants. Each public method builds a relative path, escaping
 * OData filter literals with Esc, plus an optional JSON body. It sends them through SendAsync with
 * the bearer token given at construction. The JSON that comes back is mapped through Values, Str,
 * ToApp or ToPrincipal into Graph record types. Failed responses surface as EntraGraphException
 * carrying Graph's own error code and message.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RDPConnManager.Wpf.Services.Entra;

/// Implementacja Graph: HttpClient + Bearer.
public sealed class HttpEntraGraph : IEntraGraph
{
    /// Organizacja (id + nazwa + zweryfikowane domeny).
    public async Task<GraphOrganization> GetOrganizationAsync(CancellationToken ct)
    {
        // FirstOrDefault takes the single organization entry. An empty value array is reported as
        // a NotFound EntraGraphException with "organization" as its message.
        var org = Values(await SendAsync(HttpMethod.Get,
            "organization?$select=id,displayName,verifiedDomains", null, ct)).FirstOrDefault()
            ?? throw new EntraGraphException(HttpStatusCode.NotFound, null, "organization");
        // Domain entries without a name come back from Str as "" and are dropped. A missing
        // verifiedDomains property yields an empty list.
        var domains = org["verifiedDomains"]?.AsArray()
            .OfType<JsonNode>().Select(d => Str(d, "name")).Where(d => d.Length > 0).ToList()
            ?? new List<string>();
        return new GraphOrganization(Str(org, "id"), Str(org, "displayName"), domains);
    }

    /// <summary>
    /// Every path passed to SendAsync is appended to this base, so paths must not start with a
    /// slash.
    /// </summary>
    private const string Base = "https://graph.microsoft.com/v1.0/";

    private readonly HttpClient _http;
    /// <summary>
    /// Set once in the constructor and attached to every request as the Bearer credential.
    /// </summary>
    private string _token;

    public HttpEntraGraph(string accessToken, HttpClient? http = null)
    {
        _token = accessToken;
        // When no client is injected, a private one with a 60-second timeout is created.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    }

    private async Task<JsonNode?> SendAsync(HttpMethod method, string path, JsonNode? body,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, Base + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (body is not null)
            request.Content = new StringContent(
                body.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status check so that an error payload can still be parsed
        // below.
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            string? code = null;
            // This fallback, for example "HTTP 403", is kept when the body is not JSON or has no
            // error.message.
            string message = $"HTTP {(int)response.StatusCode}";
            try
            {
                var error = JsonNode.Parse(text)?["error"];
                if (error is not null)
                {
                    code = error["code"]?.GetValue<string>();
                    message = error["message"]?.GetValue<string>() ?? message;
                }
            }
            catch (JsonException) { }
            throw new EntraGraphException(response.StatusCode, code, message);
        }
        // An empty body, as a PATCH typically returns, gives null. Callers that need an object
        // turn that null into a NoContent EntraGraphException.
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    /// Literał OData (apostrof podwojony) zakodowany do URL.
    private static string Esc(string value) =>
        Uri.EscapeDataString(value.Replace("'", "''"));

    /// <summary>
    /// Yields the items of a collection response's "value" array. A null page or a missing property
    /// gives an empty sequence, and null array items are skipped by OfType.
    /// </summary>
    private static IEnumerable<JsonNode> Values(JsonNode? page) =>
        page?["value"]?.AsArray().OfType<JsonNode>() ?? Array.Empty<JsonNode>();

    /// <summary>
    /// A null node or a missing property gives "". GetValue&lt;string&gt; throws if the property
    /// holds a non-string JSON value.
    /// </summary>
    private static string Str(JsonNode? node, string name) =>
        node?[name]?.GetValue<string>() ?? "";

    public async Task<List<GraphApplication>> FindApplicationsAsync(string displayName,
        CancellationToken ct)
    {
        // For example, O'Brien becomes O''Brien and is then percent-encoded, so the quote cannot
        // close the OData literal early.
        var page = await SendAsync(HttpMethod.Get,
            $"applications?$filter=displayName eq '{Esc(displayName)}'" +
            "&$select=id,appId,displayName,api", null, ct);
        return Values(page).Select(ToApp).ToList();
    }

    public async Task<GraphApplication> CreateApplicationAsync(JsonObject body,
        CancellationToken ct)
    {
        var node = await SendAsync(HttpMethod.Post, "applications", body, ct)
                   ?? throw new EntraGraphException(HttpStatusCode.NoContent, null, "applications");
        return ToApp(node);
    }

    /// <summary>
    /// The parsed response is discarded; only a thrown EntraGraphException signals a failure.
    /// </summary>
    public Task UpdateApplicationAsync(string id, JsonObject patch, CancellationToken ct) =>
        SendAsync(HttpMethod.Patch, $"applications/{id}", patch, ct);

    private static GraphApplication ToApp(JsonNode node)
    {
        // An application without an api section gets an empty scope list.
        var scopes = node["api"]?["oauth2PermissionScopes"]?.AsArray()
            .OfType<JsonNode>()
            .Select(s => new GraphScope(Str(s, "id"), Str(s, "value"))).ToList()
            ?? new List<GraphScope>();
        return new GraphApplication(Str(node, "id"), Str(node, "appId"),
            Str(node, "displayName"), scopes);
    }

    // ---- Enterprise Applications ----
    public async Task<GraphServicePrincipal?> FindServicePrincipalAsync(string appId,
        CancellationToken ct)
    {
        var page = await SendAsync(HttpMethod.Get,
            $"servicePrincipals?$filter=appId eq '{Esc(appId)}'" +
            "&$select=id,appId,appRoles", null, ct);
        // Returns null when no principal exists for the appId, which lets the caller decide
        // whether to create one.
        return Values(page).Select(ToPrincipal).FirstOrDefault();
    }

    public async Task<GraphServicePrincipal> CreateServicePrincipalAsync(string appId,
        CancellationToken ct)
    {
        var body = new JsonObject { ["appId"] = appId };
        var node = await SendAsync(HttpMethod.Post, "servicePrincipals", body, ct)
                   ?? throw new EntraGraphException(HttpStatusCode.NoContent, null, "servicePrincipals");
        return ToPrincipal(node);
    }

    private static GraphServicePrincipal ToPrincipal(JsonNode node)
    {
        var roles = node["appRoles"]?.AsArray().OfType<JsonNode>()
            .Select(r => new GraphAppRole(Str(r, "id"), Str(r, "value"))).ToList()
            ?? new List<GraphAppRole>();
        return new GraphServicePrincipal(Str(node, "id"), Str(node, "appId"), roles);
    }

    /// Role aplikacji już nadane principalowi (appRoleId).
    public async Task<List<string>> GetAppRoleAssignmentsAsync(string principalId,
        CancellationToken ct)
    {
        var page = await SendAsync(HttpMethod.Get,
            $"servicePrincipals/{principalId}/appRoleAssignments", null, ct);
        // Only the appRoleId of each assignment is returned, so callers compare role ids, not role
        // values.
        return Values(page).Select(a => Str(a, "appRoleId")).ToList();
    }

    public Task AssignAppRoleAsync(string principalId, string resourceId, string appRoleId,
        CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["principalId"] = principalId,
            ["resourceId"] = resourceId,
            ["appRoleId"] = appRoleId
        };
        // Posted under the resource's principal: principalId receives the role defined on
        // resourceId.
        return SendAsync(HttpMethod.Post,
            $"servicePrincipals/{resourceId}/appRoleAssignedTo", body, ct);
    }

    // ---- OAuth2PermissionGrant (consent dla uprawnień delegowanych) ----
    public async Task<List<GraphPermissionGrant>> GetPermissionGrantsAsync(string clientId,
        CancellationToken ct)
    {
        // Only tenant-wide AllPrincipals grants are returned; per-user consents are not included.
        var page = await SendAsync(HttpMethod.Get,
            $"oauth2PermissionGrants?$filter=clientId eq '{Esc(clientId)}' and " +
            "consentType eq 'AllPrincipals'", null, ct);
        return Values(page).Select(g => new GraphPermissionGrant(Str(g, "id"),
            Str(g, "resourceId"), Str(g, "scope"))).ToList();
    }

    public Task CreatePermissionGrantAsync(string clientId, string resourceId, string scope,
        CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["clientId"] = clientId,
            ["consentType"] = "AllPrincipals",
            ["resourceId"] = resourceId,
            ["scope"] = scope
        };
        return SendAsync(HttpMethod.Post, "oauth2PermissionGrants", body, ct);
    }

    public Task UpdatePermissionGrantAsync(string grantId, string scope, CancellationToken ct)
    {
        var body = new JsonObject { ["scope"] = scope };
        // PATCH sets the whole space-separated scope string. To add a permission, callers must
        // pass the existing values together with the new one.
        return SendAsync(HttpMethod.Patch, $"oauth2PermissionGrants/{grantId}", body, ct);
    }
}
