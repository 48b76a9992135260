using System.ComponentModel;
using RDPConnManager.Models;
using RDPConnManager.Security;

namespace RDPConnManager.UI;

/// <summary>An edited object that offers the shared credentials its node may use.</summary>
public interface ICredentialChoices
{
    IEnumerable<string> CredentialChoices { get; }
}

/// <summary>An edited object that hides some of its properties from the property grid for now.</summary>
public interface IHidesProperties
{
    bool Hides(string propertyName);
}

/// <summary>
/// Shown in the property grid when a connection is selected: the shared name, credential and gateway
/// properties plus the address, protocol, the shared credential it uses and its session limit.
/// </summary>
[DefaultProperty(nameof(Host))]
public sealed class ConnectionProperties : GatewayPropertiesBase, ICredentialChoices, IHidesProperties
{
    private const string General = "\t\t\t\t\t\tOgólne";
    private const string Credentials = "\t\t\t\t\tPoświadczenia";

    public ConnectionProperties(ConnectionNode node, CryptoService crypto, NodeTree tree)
        : base(node, crypto, tree)
    {
    }

    /// <summary>The credential choice meaning the connection's own user name and password.</summary>
    public static string OwnCredentialsChoice => L.T("core.props.ownCredentials");

    /// <summary>Shows the session limit, which servers support from 6.2 on.</summary>
    [Browsable(false)]
    public bool ConcurrencyVisible { get; init; }

    [Category(General)]
    [LocalizedDisplayName("core.props.host")]
    public string? Host
    {
        get => Node.Host;
        set => Node.Host = Clean(value);
    }

    [Category(General)]
    [LocalizedDisplayName("core.props.port")]
    public int Port
    {
        get => Node.Port;
        // An out-of-range port keeps the current one.
        set => Node.Port = value is > 0 and <= 65535 ? value : Node.Port;
    }

    [Category(General)]
    [LocalizedDisplayName("core.props.protocol")]
    public ConnectionProtocol Protocol
    {
        get => Node.Settings.Protocol;
        set => Node.Settings.Protocol = value;
    }

    [Category(General)]
    [LocalizedDisplayName("core.props.concurrency")]
    public ConcurrencyPolicy? Concurrency
    {
        get => Node.Settings.Concurrency;
        set => Node.Settings.Concurrency = value;
    }

    /// <summary>A shared credential from the vault instead of the connection's own user name and password.</summary>
    [Category(Credentials)]
    [LocalizedDisplayName("core.props.sharedCredential")]
    [TypeConverter(typeof(SharedCredentialChoiceConverter))]
    public string SharedCredential
    {
        get => Tree.CredentialFor(Node)?.Name ?? OwnCredentialsChoice;
        set => Node.Settings.CredentialId = Tree.CredentialsFor(Node).FirstOrDefault(c => c.Name == value)?.Id;
    }

    [Browsable(false)]
    public IEnumerable<string> CredentialChoices => Tree.CredentialsFor(Node).Select(c => c.Name).Prepend(OwnCredentialsChoice);

    public bool Hides(string propertyName) => propertyName == nameof(Concurrency) && !ConcurrencyVisible;
}
