namespace RDPConnManager.Models;

/// <summary>
/// Broker-Entscheidungen für die Fernwerkzeuge.
///
/// Reine Funktionen: sie lassen sich ohne WinRM-Sitzung und ohne Datenbank prüfen.
/// </summary>
public static class RemoteToolsAccess
{
    /// <summary>
    /// Warum das Werkzeug auf einem Knoten nicht sinnvoll ist, oder null.
    /// </summary>
    public static string? NotApplicable(ConnectionNode? node)
    {
        if (node is null || node.IsFolder)
            return L.T("core.remoteTools.selectRdp");
        if (string.IsNullOrWhiteSpace(node.Host))
            return L.F("core.remoteTools.noHost", ("name", node.Name));
        if (node.Settings.Protocol != ConnectionProtocol.Rdp)
            return L.T("core.remoteTools.rdpOnly");
        return null;
    }

    /// <summary>Warum der Broker das Öffnen ablehnt, oder null.</summary>
    public static string? CannotOpen(ConnectionNode? node, bool hasAccess, ClientInfo? client, bool isAdmin)
    {
        // The applicability checks come first, so a folder or null node gets that message, never
        // an access message.
        var noTool = NotApplicable(node);
        if (noTool is not null)
            return noTool;
        // node is non-null here, because NotApplicable has already returned a message for null.
        if (!hasAccess)
            return L.F("core.remoteTools.noAccess", ("name", node!.Name));
        // Administratoren sind von BrokerOnly ausgenommen.
        if (client is { BrokerOnly: true } && !isAdmin)
            return L.T("core.remoteTools.brokerOnly");
        return null;
    }

    /// <summary>
    /// Warum der Broker Änderungen ablehnt, oder null. Zusätzlich zu CannotOpen
    /// gilt das Aufzeichnungsgebot, außer für Administratoren.
    /// </summary>
    public static string? CannotChange(ConnectionNode? node, bool hasAccess, ClientInfo? client, bool isAdmin)
    {
        // Changing needs everything that opening needs. The recording rule is added only after
        // those checks pass, so their messages take precedence.
        var open = CannotOpen(node, hasAccess, client, isAdmin);
        if (open is not null)
            return open;
        if (client is { RecordingRequired: true } && !isAdmin)
            return L.T("core.remoteTools.recordingRequired");
        return null;
    }

    /// <summary>
    /// Checks run in order: access, then an Agent tunnel, then a usable MAC. The first failure is
    /// the one reported.
    /// </summary>
    public static string? CannotWake(bool hasAccess, TunnelDefinition? tunnel, string? mac)
    {
        if (!hasAccess)
            return L.T("core.remoteTools.noConnectionAccess");
        if (tunnel is not { Type: TunnelType.Agent })
            return L.T("core.remoteTools.wolNeedsAgent");
        if (WakeOnLan.NormalizeMac(mac) is null)
            return L.T("core.remoteTools.noMac");
        return null;
    }
}
