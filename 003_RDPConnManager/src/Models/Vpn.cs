namespace RDPConnManager.Models;

/// <summary>
/// Numbers are stable codes. WindowsVpnAuto is 4 rather than next to WindowsVpn.
/// </summary>
public enum TunnelType
{
    WindowsVpn = 0,
    WireGuard = 1,
    OpenVpn = 2,
    Script = 3,
    WindowsVpnAuto = 4,
    OpenConnect = 5,
    Ipsec = 6,
    FortiSsl = 7,
    Agent = 8,
    Pptp = 9,
}

public enum TunnelState
{
    Down = 0,
    Connecting = 1,
    Up = 2,
    Failed = 3,
    /// <summary>A lease was granted and waits for the tunnel to start.</summary>
    Pending = 4,
    /// <summary>The tunnel process ended unexpectedly.</summary>
    Crashed = 5,
}

public enum OtpMode
{
    None = 0,
    Totp = 1,
    Prompt = 2,
}

public enum OtpDelivery
{
    Append = 0,
    Separate = 1,
}

/// <summary>
/// Numbering starts at 1, so a zero value matches no member.
/// </summary>
public enum SmsSource
{
    GatewayModem = 1,
    Android = 2,
    SmsApi = 3,
    Twilio = 4,
}
