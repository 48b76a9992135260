/*
 * Turns VPN tunnel definitions into a versioned JSON exchange file and reads them back as
 * TunnelDefinition objects. On export, From copies each tunnel's settings along with the client
 * ID, path and gateway name the caller passes in, and SecretsOf records which secrets were left
 * out. On import, Parse rejects empty files and files of another format. ToDefinition then builds
 * a tunnel for a chosen local node, reusing an existing tunnel's Id and OTP entry when one is
 * passed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RDPConnManager.Models;

/// <summary>
/// Exchange file for VPN tunnels (.json).
///
/// Contains what a tunnel takes to set up, and no secret material
/// (passwords, PSK, config creds, client certificates, own TOTP secret). It lists those missing
/// in MissingSecrets so it is clear afterwards what still needs entering.
/// Entries are addressed like snippets: client ID (primary key), client path (fallback),
/// gateway name in plain text.
/// </summary>
public sealed class TunnelExportFile
{
    /// <summary>
    /// Written into every file and compared exactly by Parse, so any other value is rejected,
    /// including the format name of another export kind.
    /// </summary>
    public const string FormatName = "rcm-tunnels-1";

    public string Format { get; set; } = FormatName;
    /// <summary>
    /// Defaults to the moment the object is created, in UTC round-trip format. Deserialization
    /// overwrites it with the file's value when the file has one.
    /// </summary>
    public string ExportedAt { get; set; } = DateTime.UtcNow.ToString("o");
    public string? ExportedBy { get; set; }
    public string? AppVersion { get; set; }
    public List<TunnelExportEntry> Tunnels { get; set; } = new();

    /// <summary>
    /// ToJson and Parse share these options. Null properties are left out of the file, and enums
    /// are written and read as member names. A file therefore still loads after enum values are
    /// renumbered, but not after members are renamed.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static TunnelExportFile Parse(string json)
    {
        // A JSON literal null deserializes to null and becomes an exception here. A property the
        // file omits keeps its initializer value.
        var file = JsonSerializer.Deserialize<TunnelExportFile>(json, Json)
            ?? throw new InvalidOperationException(L.T("core.import.emptyFile"));
        if (file.Format != FormatName)
            throw new InvalidOperationException(L.T("core.tunnelExport.notTunnelFile"));
        return file;
    }
}

public sealed class TunnelExportEntry
{
    public string ClientId { get; set; } = "";
    public string ClientPath { get; set; } = "";
    public string GatewayName { get; set; } = "";
    public string Name { get; set; } = "";
    public TunnelType Type { get; set; }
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
    public bool KeepAlive { get; set; }
    public OtpMode OtpMode { get; set; }
    public OtpDelivery OtpDelivery { get; set; }
    public TunnelLocation Location { get; set; }
    public string? Dns { get; set; }
    public string? IkeProposals { get; set; }
    public string? EspProposals { get; set; }
    public bool MapAddresses { get; set; }
    public bool RoutedMapping { get; set; }
    /// <summary>
    /// Stays 45 when an imported file omits the property.
    /// </summary>
    public int ConnectTimeoutSeconds { get; set; } = 45;

    /// <summary>Human-readable list of missing secrets.</summary>
    public List<string> MissingSecrets { get; set; } = new();

    /// <summary>
    /// Copies settings field by field. Secret values are not among them, and MissingSecrets lists
    /// which ones the tunnel had.
    /// </summary>
    public static TunnelExportEntry From(TunnelDefinition t, string clientPath, string gatewayName) => new()
    {
        ClientId = t.NodeId,
        ClientPath = clientPath,
        GatewayName = gatewayName,
        Name = t.Name,
        Type = t.Type,
        Preset = t.Preset,
        Server = t.Server,
        Username = t.Username,
        Extra = t.Extra,
        VpnProtocol = t.VpnProtocol,
        Routes = t.Routes,
        VpnEntry = t.VpnEntry,
        StartCommand = t.StartCommand,
        StopCommand = t.StopCommand,
        ExePath = t.ExePath,
        ServerCertificate = t.ServerCertificate,
        ServerCaCertificate = t.ServerCaCertificate,
        KeepAlive = t.KeepAlive,
        OtpMode = t.OtpMode,
        OtpDelivery = t.OtpDelivery,
        Location = t.Location,
        Dns = t.Dns,
        IkeProposals = t.IkeProposals,
        EspProposals = t.EspProposals,
        MapAddresses = t.MapAddresses,
        RoutedMapping = t.RoutedMapping,
        ConnectTimeoutSeconds = t.ConnectTimeoutSeconds,
        MissingSecrets = SecretsOf(t),
    };

    /// <summary>
    /// Builds one readable label for each secret the tunnel holds. A linked OTP entry is listed in
    /// place of an own TOTP secret, never both. The config label depends on Type: WireGuard,
    /// OpenVPN, or any other. An Agent tunnel always adds an install step, so its list is never
    /// empty.
    /// </summary>
    private static List<string> SecretsOf(TunnelDefinition t)
    {
        var list = new List<string>();
        if (t.HasPassword) list.Add(L.T("core.tunnelExport.secret.password"));
        if (t.HasPreSharedKey) list.Add(L.T("core.tunnelExport.secret.psk"));
        if (t.HasConfig) list.Add(t.Type == TunnelType.WireGuard ? L.T("core.tunnelExport.secret.wireguardConf")
            : t.Type == TunnelType.OpenVpn ? L.T("core.tunnelExport.secret.ovpn") : L.T("core.tunnelExport.secret.config"));
        if (t.HasClientCertificate) list.Add(L.T("core.tunnelExport.secret.clientCertificate"));
        if (t.OtpEntryId != null) list.Add(L.T("core.tunnelExport.secret.totpEntry"));
        else if (t.HasOtpSecret) list.Add(L.T("core.tunnelExport.secret.totpSecret"));
        if (t.Type == TunnelType.Agent) list.Add(L.T("core.tunnelExport.secret.agentInstall"));
        return list;
    }

    /// <summary>Converts an import entry into a tunnel for OUR node (import tunnel config mode).</summary>
    public TunnelDefinition ToDefinition(string nodeId, TunnelDefinition? existing, string? gatewayId)
    {
        // Keeps the existing tunnel's Id, so the result can stand in for that tunnel rather than
        // add a new one. GatewayId is set only for gateway-located tunnels, so a server tunnel
        // never carries a gateway link.
        var definition = new TunnelDefinition
        {
            Id = existing?.Id ?? Guid.NewGuid().ToString(),
            NodeId = nodeId,
            Name = Name,
            Type = Type,
            Preset = Preset,
            Server = Server,
            Username = Username,
            Extra = Extra,
            VpnProtocol = VpnProtocol,
            Routes = Routes,
            VpnEntry = VpnEntry,
            StartCommand = StartCommand,
            StopCommand = StopCommand,
            ExePath = ExePath,
            ServerCertificate = ServerCertificate,
            ServerCaCertificate = ServerCaCertificate,
            KeepAlive = KeepAlive,
            OtpMode = OtpMode,
            OtpDelivery = OtpDelivery,
            OtpEntryId = existing?.OtpEntryId, // never imported—either keep the local entry or none
            Location = Location,
            GatewayId = Location == TunnelLocation.Gateway ? gatewayId : null,
            Dns = Dns,
            IkeProposals = IkeProposals,
            EspProposals = EspProposals,
            MapAddresses = MapAddresses,
            RoutedMapping = RoutedMapping,
            ConnectTimeoutSeconds = ConnectTimeoutSeconds,
        };
        // Secrets are never exported: a new tunnel gets no hidden auto-start when the secrets are missing.
        if (existing == null && MissingSecrets.Count > 0)
        {
            // Applies only to new tunnels; when updating an existing tunnel, KeepAlive and OtpMode
            // come from the file unchanged. Example: a new IPsec tunnel with a PSK and OtpMode
            // Totp comes out with KeepAlive false and OtpMode Prompt.
            definition.KeepAlive = false;
            if (definition.OtpMode == OtpMode.Totp) definition.OtpMode = OtpMode.Prompt;
        }
        return definition;
    }
}
