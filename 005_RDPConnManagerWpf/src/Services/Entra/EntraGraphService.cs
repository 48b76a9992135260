/*
 * Defines the error type for failed Graph calls and the immutable records used by the screen. The
 * exception keeps the HTTP status and the error code apart from its message, so callers can test
 * them directly. The records hold plain strings and lists for organizations, applications with
 * scopes, service principals with app roles, and permission grants.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RDPConnManager.Wpf.Services.Entra;

public sealed class EntraGraphException : Exception
{
    /// <summary>
    /// AccessDenied is true for a 403 status, or for either matching code even when the status is
    /// something else.
    /// </summary>
    public EntraGraphException(HttpStatusCode status, string code, string message)
        : base(message)
    {
        Status = status;
        Code = code;
    }
    public HttpStatusCode Status { get; }
    public string Code { get; }
    /// Se ha denegado el acceso — normalmente falta el consentimiento del administrador en el tenant.
    public bool AccessDenied =>
        Status == HttpStatusCode.Forbidden ||
        Code == "Authorization_RequestDenied" ||
        Code == "Forbidden";
}

#region Tipos usados por la pantalla (inmutables).

public sealed record GraphOrganization(string Id, string Name, List<string> VerifiedDomains);
public sealed record GraphScope(string Id, string Value);
public sealed record GraphApplication(string Id, string AppId, string DisplayName, List<GraphScope> Scopes);
public sealed record GraphAppRole(string Id, string Value);
public sealed record GraphServicePrincipal(string Id, string AppId, List<GraphAppRole> AppRoles);
public sealed record GraphPermissionGrant(string Id, string ResourceId, string Scope);

#endregion
