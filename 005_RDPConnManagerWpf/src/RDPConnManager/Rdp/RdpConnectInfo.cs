using RDPConnManager.Models;

namespace RDPConnManager.Rdp;

/// <summary>
/// Holds connection parameters for an RDP session.
/// </summary>
/// <param name="NodeId">The unique identifier of the tree node this connection belongs to.</param>
/// <param name="Name">The display name of the connection.</param>
/// <param name="Host">The hostname or IP address of the remote host.</param>
/// <param name="Port">The RDP port number (default 3389).</param>
/// <param name="Username">The username for authentication.</param>
/// <param name="Domain">The domain or remote host for authentication.</param>
/// <param name="Password">The password for authentication (decrypted).</param>
/// <param name="Settings">Display and advanced RDP settings.</param>
/// <param name="GatewayPassword">Gateway password for RD Gateway authentication; <see langword="null"/> to prompt.</param>
public sealed record RdpConnectInfo(
    string NodeId,
    string Name,
    string Host,
    int Port,
    string Username,
    string Domain,
    string Password,
    RdpSettings Settings,
    string? GatewayPassword = null
)
{
	/// <summary>
	/// Returns the effective domain for authentication — <see langword="null"/> if the username already contains a domain qualifier.
	/// </summary>
	public string? EffectiveDomain => HasDomainInUsername(Username) ? null : Domain;

	/// <summary>
	/// Checks whether the username already contains a domain qualifier (DOMAIN\user or user@domain).
	/// </summary>
	public static bool HasDomainInUsername(string? username) =>
		username is { Length: > 0 } && (username.Contains('\\') || username.Contains('@'));
}
