/*
 * Maps login modes, status results and sync change kinds to display text by passing a fixed key to
 * L.T. The mappings are stateless switches.
 */
using RDPConnManager.Core;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Entra;

public static class EntraSettingsText
{
    /// <summary>
    /// Any mode other than Mixed or EntraOnly, including an undefined enum value, gets the rcmOnly
    /// key.
    /// </summary>
    public static string ModeName(EntraLoginMode mode)
        => mode switch
        {
            EntraLoginMode.Mixed => L.T("entraui.admin.mode.mixed"),
            EntraLoginMode.EntraOnly => L.T("entraui.admin.mode.entraOnly"),
            _ => L.T("entraui.admin.mode.rcmOnly")
        };

    /// <summary>
    /// An unknown result passes through unchanged, so "pending" returns "pending". A null result
    /// returns an empty string.
    /// </summary>
    public static string ResultName(string result)
        => result switch
        {
            "ok" => L.T("entraui.admin.status.result.ok"),
            "error" => L.T("entraui.admin.status.result.error"),
            "blocked" => L.T("entraui.admin.status.result.blocked"),
            "running" => L.T("entraui.admin.status.result.running"),
            _ => result ?? ""
        };

    /// <summary>
    /// Kinds must match exactly and are case-sensitive, so "Link" is returned as is. A null kind
    /// comes back as null.
    /// </summary>
    public static string ChangeKind(string kind)
        => kind switch
        {
            "provision" => L.T("entraui.admin.sync.kind.provision"),
            "link" => L.T("entraui.admin.sync.kind.link"),
            "disable" => L.T("entraui.admin.sync.kind.disable"),
            "enable" => L.T("entraui.admin.sync.kind.enable"),
            "group.add" => L.T("entraui.admin.sync.kind.groupAdd"),
            "group.remove" => L.T("entraui.admin.sync.kind.groupRemove"),
            "role" => L.T("entraui.admin.sync.kind.role"),
            "permission" => L.T("entraui.admin.sync.kind.permission"),
            "node.remove" => L.T("entraui.admin.sync.kind.nodeRemove"),
            "rename" => L.T("entraui.admin.sync.kind.rename"),
            _ => kind
        };
}
