using System.Collections.Generic;

namespace RDPConnManager.Models;

// En mappningsregel: medlem i Entra-gruppen tilldelas rollen och atkomst till
// grupperna i AccessGroupIds. null = lamnas oforandrat.
public sealed class EntraGroupMapping
{
    public string EntraGroupName { get; set; }
    /// <summary>
    /// Id defaults to an empty string, so an unset id is never null; the name alone may be null.
    /// </summary>
    public string EntraGroupId { get; set; } = "";
    /// <summary>
    /// A null role or null flag leaves that setting unchanged; an empty AccessGroupIds grants no
    /// group access.
    /// </summary>
    public UserRole? Role { get; set; }
    public List<string> AccessGroupIds { get; set; } = new();
    public bool? AllowClientNetwork { get; set; }
    public bool? AllowCalls { get; set; }
    public bool? RequireConnectCode { get; set; }
}
