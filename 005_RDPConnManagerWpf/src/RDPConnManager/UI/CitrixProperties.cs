using System.ComponentModel;
using RDPConnManager.Models;
using RDPConnManager.Security;

namespace RDPConnManager.UI;

/// <summary>
/// Shown in the property grid when a Citrix connection is selected: the shared name and credential
/// properties plus the StoreFront portal, the resource opened there and how the portal asks for a second factor.
/// </summary>
[DefaultProperty(nameof(Portal))]
public sealed class CitrixProperties : NodePropertiesBase
{
    private const string General = "\t\t\t\t\t\tOgólne";

    public CitrixProperties(ConnectionNode node, CryptoService crypto, NodeTree tree)
        : base(node, crypto, tree)
    {
    }

    private CitrixSettings Citrix => Node.Settings.Citrix ??= new CitrixSettings();

    /// <summary>The StoreFront address, kept in the node's host.</summary>
    [Category(General)]
    [LocalizedDisplayName("core.props.citrixPortal")]
    public string? Portal
    {
        get => Node.Host;
        set => Node.Host = Clean(value);
    }

    [Category(General)]
    [LocalizedDisplayName("core.props.citrixResource")]
    public string? ResourceName
    {
        get => Citrix.ResourceName;
        set => Citrix.ResourceName = Clean(value);
    }

    [Category(General)]
    [LocalizedDisplayName("core.props.citrixStorePath")]
    public string? StorePath
    {
        get => Citrix.StorePath;
        set => Citrix.StorePath = Clean(value);
    }

    [Category(General)]
    [LocalizedDisplayName("core.props.citrixMfa")]
    public CitrixMfaMode Mfa
    {
        get => Citrix.Mfa;
        set => Citrix.Mfa = value;
    }

    [Category(General)]
    [LocalizedDisplayName("core.props.citrixInstructions")]
    public string? Instructions
    {
        get => Citrix.Instructions;
        set => Citrix.Instructions = value;
    }
}
