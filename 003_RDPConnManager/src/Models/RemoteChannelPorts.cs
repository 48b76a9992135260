/*
 * Restricts remote channel ports to the two WinRM and the two LDAP ports. Allowed backs IsAllowed,
 * Describe labels a port for display, and Validate turns optional input into null or an allowed
 * port.
 */
using System.Linq;

namespace RDPConnManager.Models;

/// <summary>
/// Erlaubte Ports für WinRM und LDAP.
/// </summary>
public static class RemoteChannelPorts
{
    public const int WinRmHttp = 5985;
    public const int WinRmHttps = 5986;
    public const int Ldap = 389;
    public const int Ldaps = 636;

    public static IReadOnlyList<int> Allowed { get; } = new[] { WinRmHttp, WinRmHttps, Ldap, Ldaps };

    public static bool IsAllowed(int port) => Allowed.Contains(port);

    public static string Describe(int port) => port switch
    {
        WinRmHttp => "WinRM HTTP",
        WinRmHttps => "WinRM HTTPS",
        Ldap => "LDAP",
        Ldaps => "LDAPS",
        _ => "port " + port,
    };

    /// <summary>Null oder 0 ergibt null; wirft bei einem nicht erlaubten Port.</summary>
    public static int? Validate(int? port)
    {
        // Null and 0 both mean no port and return null instead of failing; e.g. Validate(0) gives
        // null, while Validate(22) throws.
        if (port is null or 0)
            return null;
        if (!IsAllowed(port.Value))
            throw new ArgumentException(L.F("core.remoteTools.portNotAllowed",
                ("port", port), ("allowed", string.Join(", ", Allowed))));
        return port;
    }
}
