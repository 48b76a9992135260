using System.Net.WebSockets;
using System.Security.Authentication;

namespace RDPConnManager.Wpf.Services.RemoteTools;

/// <summary>Category of a WinRM failure.</summary>
public enum WinRmProblem
{
    /// <summary>Host or port not reachable.</summary>
    NotReachable,

    /// <summary>Account rejected (wrong login or password).</summary>
    AccessDenied,

    /// <summary>The client requires the host in TrustedHosts.</summary>
    TrustedHosts,

    /// <summary>Certificate not trusted (name or chain).</summary>
    Certificate,

    /// <summary>No answer in time.</summary>
    Timeout,

    /// <summary>Any other failure.</summary>
    Unknown,
}

/// <summary>Failure in the WinRM client, with its category and error code.</summary>
public sealed class WinRmException(WinRmProblem problem, uint code, string message) : Exception(message)
{
    /// <summary>
    /// The category picks the message that RemoteToolsSession.Explain shows to the user.
    /// </summary>
    public WinRmProblem Problem { get; } = problem;

    /// <summary>Error code reported by WinRM.</summary>
    public uint Code { get; } = code;
}
