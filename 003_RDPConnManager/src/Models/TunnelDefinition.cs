namespace RDPConnManager.Models;

/// <summary>A VPN or port tunnel a node is reached through, as stored on the server.</summary>
public sealed class TunnelDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    /// <summary>The client node the tunnel belongs to.</summary>
    public string NodeId { get; set; } = "";
    public string? NodeName { get; set; }
    public string Name { get; set; } = "";
    public TunnelType Type { get; set; }
    /// <summary>Key of the <see cref="TunnelPreset"/> it was made from.</summary>
    public string? Preset { get; set; }
    public string? Server { get; set; }
    public string? Username { get; set; }
    public string? Extra { get; set; }
    public string? VpnProtocol { get; set; }
    public string? Routes { get; set; }
    public string? VpnEntry { get; set; }
    public string? StartCommand { get; set; }
    public string? StopCommand { get; set; }
    public string? ExePath { get; set; }
    public string? ServerCertificate { get; set; }
    public string? ServerCaCertificate { get; set; }
    /// <summary>Description of the stored CA certificate; null when there is none.</summary>
    public string? ServerCaInfo { get; set; }
    public string? ClientCertificateInfo { get; set; }
    public bool KeepAlive { get; set; }
    public OtpMode OtpMode { get; set; }
    public OtpDelivery OtpDelivery { get; set; }
    public string? OtpEntryId { get; set; }
    public string? OtpEntryName { get; set; }
    public TunnelLocation Location { get; set; }
    public string? GatewayId { get; set; }
    public List<string>? BackupGatewayIds { get; set; }
    public string? RequiredEgressIp { get; set; }
    public string? Dns { get; set; }
    public string? IkeProposals { get; set; }
    public string? EspProposals { get; set; }
    public bool MapAddresses { get; set; }
    public bool RoutedMapping { get; set; }
    /// <summary>Address map assigned by the server, "real=mapped" pairs.</summary>
    public string? AddressMap { get; set; }
    public int ConnectTimeoutSeconds { get; set; } = 45;
    public List<string>? ControlUserIds { get; set; }
    public List<string>? ControlGroupIds { get; set; }
    public string? AgentFingerprint { get; set; }
    public string? AgentInfo { get; set; }

    // Secrets are sent when saving and never come back; null keeps the stored one.
    public string? Password { get; set; }
    public string? PreSharedKey { get; set; }
    /// <summary>A WireGuard or OpenVPN configuration file's text.</summary>
    public string? ConfigText { get; set; }
    /// <summary>The tunnel's own TOTP secret (Base32 or otpauth://), when no authenticator entry is used.</summary>
    public string? OtpSecret { get; set; }
    /// <summary>A new client certificate: PEM text, or Base64 of a PFX/DER file.</summary>
    public string? ClientCertificate { get; set; }
    public string? ClientCertificatePassword { get; set; }

    // Which secrets the server holds.
    public bool HasPassword { get; set; }
    public bool HasPreSharedKey { get; set; }
    public bool HasConfig { get; set; }
    public bool HasClientCertificate { get; set; }
    public bool HasOtpSecret { get; set; }

    /// <summary>Whether the signed-in user may start and stop it.</summary>
    public bool CanControl { get; set; }
    /// <summary>Whether the server can produce the one-time code itself.</summary>
    public bool CanGenerateOtp { get; set; }

    /// <summary>Types whose client asks for the one-time code in a field of its own.</summary>
    public static bool SupportsSeparateOtp(TunnelType type)
        => type is TunnelType.OpenVpn or TunnelType.OpenConnect or TunnelType.FortiSsl or TunnelType.Script;
}

/// <summary>A tunnel with its live state on the server.</summary>
public sealed class TunnelStatus
{
    public TunnelDefinition Tunnel { get; set; } = new();
    public TunnelState State { get; set; }
    public string? UpSince { get; set; }
    public string? Interface { get; set; }
    public string? LastError { get; set; }
    /// <summary>Stable error class (schema 1); <see cref="LastError"/> is the text.</summary>
    public string? LastErrorKind { get; set; }
    public int ActiveLeases { get; set; }
    public List<TunnelLeaseInfo>? Leases { get; set; }
    public TunnelStats? Stats { get; set; }
}

/// <summary>The caller's hold on a tunnel opened for one connection.</summary>
public sealed class TunnelLease
{
    public string LeaseId { get; set; } = "";
    public TunnelState State { get; set; }
    public string? Message { get; set; }
    /// <summary>The port the connection uses through the tunnel.</summary>
    public int? TargetPort { get; set; }
}

/// <summary>The result of checking a tunnel step by step.</summary>
public sealed class TunnelCheck
{
    public string? Gateway { get; set; }
    public string? CheckedAt { get; set; }
    public List<TunnelCheckStep> Steps { get; set; } = [];
}

/// <summary>A deeper check that may propose fixes for the failing steps.</summary>
public sealed class TunnelDiagnosis
{
    public string? Gateway { get; set; }
    public string? CheckedAt { get; set; }
    public List<TunnelDiagnosisStep> Steps { get; set; } = [];
}
