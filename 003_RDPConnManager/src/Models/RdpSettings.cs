using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RDPConnManager.Models;

/// <summary>
/// Connection options, stored as JSON in connections.settings_json. Serialized with null values
/// omitted; unknown properties from other versions are ignored on read, keeping the format
/// forward/backward compatible.
/// </summary>
public sealed class RdpSettings
{
    /// <summary>Image name or base64 data URI shown in the tree; empty = protocol/folder default. Edited with a picker, not typed raw.</summary>
    [Browsable(false)]
    public string? Icon { get; set; }

    /// <summary>Badge tint on the tree icon, "#RRGGBB"; empty = the icon's own color. Edited with a color picker.</summary>
    [Browsable(false)]
    public string? IconColor { get; set; }
    public ConnectionProtocol Protocol { get; set; }
    public OpenMode OpenMode { get; set; }

    /// <summary>Explicit resolution; used when <see cref="SmartSizing"/> is off.</summary>
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public RdpColorDepth ColorDepth { get; set; } = RdpColorDepth.Bits32;
    public KeyboardHook KeyboardHook { get; set; } = KeyboardHook.FullScreenOnly;
    public ScreenSize ScreenSize { get; set; }
    public bool SmartSizing { get; set; }
    public bool MultiMonitor { get; set; }
    public bool RedirectClipboard { get; set; } = true;
    public bool RedirectDrives { get; set; }
    public bool RedirectPrinters { get; set; }
    public bool RedirectSmartCards { get; set; }
    public bool RedirectPorts { get; set; }
    public AudioMode Audio { get; set; }
    public ServerAuthentication ServerAuthentication { get; set; } = ServerAuthentication.Warn;
    public bool AdminSession { get; set; }
    public bool EnableCredSsp { get; set; } = true;
    public string? StartProgram { get; set; }
    public string? WorkDir { get; set; }
    public string? LoadBalanceInfo { get; set; }

    // Gateway. GatewayInherit lets a child connection use an ancestor's gateway; connection
    // credentials are handed to the gateway when its "use same credentials" option is on.
    public string? GatewayHost { get; set; }
    public GatewayUsage GatewayUsage { get; set; }
    public bool GatewayUseSameCredentials { get; set; } = true;
    public string? GatewayUsername { get; set; }
    public string? GatewayDomain { get; set; }
    public string? GatewayPasswordEnc { get; set; }
    public bool GatewayInherit { get; set; } = true;

    /// <summary>
    /// Vaulted credential (credentials.id) this connection uses. Empty = the node keeps its own
    /// inline values, which resolve with inheritance.
    /// </summary>
    [Browsable(false)]
    public string? CredentialId { get; set; }

    /// <summary>"host:port" of an SSH bastion to tunnel through; empty = direct connection.</summary>
    public string? SshJumpHost { get; set; }

    /// <summary>names of commands_ssh snippets pinned to this host's open tab, in order.</summary>
    public List<string>? SshSnippets { get; set; }

    /// <summary>Default database; empty = login's default.</summary>
    public string? SqlDatabase { get; set; }
    public bool SqlWindowsAuth { get; set; }
    public bool SqlTrustCertificate { get; set; } = true;

    /// <summary>Flags the connection as production; shows a warning for dangerous SQL.</summary>
    public bool SqlProduction { get; set; }

    /// <summary>Settings produced by a Citrix connector. Null for manual entries.</summary>
    [Browsable(false)]
    public CitrixSettings? Citrix { get; set; }

    /// <summary>For devices, colon-separated MAC address used for WOL; empty if unknown.</summary>
    public string? MacAddress { get; set; }

    /// <summary>Use HTTPS for the WinRM connection.</summary>
    public bool WinRmHttps { get; set; }

    /// <summary>Connectors rendered from another app's content file carry that file and the item's key in it, so
    /// Sync can find the right content again. Blank on hand-made connections and on any connector that reads an API.</summary>
    [Browsable(false)]
    public string? ImportSource { get; set; }

    [Browsable(false)]
    public string? ImportKey { get; set; }

    /// <summary>Pins max simultaneous sessions from this node (null = inherit the per-protocol cap).</summary>
    [Browsable(false)]
    public ConcurrencyPolicy? Concurrency { get; set; }

    /// <summary>
    /// Computed only, so it is never stored. Both a non-None usage and a non-blank host are needed.
    /// </summary>
    [JsonIgnore]
    public bool HasGateway => GatewayUsage != GatewayUsage.None && !string.IsNullOrWhiteSpace(GatewayHost);

    /// <summary>Copy of these settings with the gateway taken from <paramref name="source"/>.</summary>
    public RdpSettings WithGatewayFrom(RdpSettings source)
    {
        // Round-trips through JSON to get a deep copy, so lists and nested objects are not shared
        // with the original. Properties marked JsonIgnore are not copied.
        var json = ToJson();
        var copy = FromJson(json);
        copy.GatewayHost = source.GatewayHost;
        copy.GatewayUsage = source.GatewayUsage;
        copy.GatewayUseSameCredentials = source.GatewayUseSameCredentials;
        copy.GatewayUsername = source.GatewayUsername;
        copy.GatewayDomain = source.GatewayDomain;
        copy.GatewayPasswordEnc = source.GatewayPasswordEnc;
        return copy;
    }

    /// <summary>
    /// Enums are written as names, so reordering enum members never changes stored data. A name
    /// unknown to this build fails to parse and resets every setting.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    public static RdpSettings FromJson(string json)
    {
        // Empty, null or malformed JSON all yield the defaults instead of throwing, so one bad row
        // cannot block loading the tree.
        if (string.IsNullOrWhiteSpace(json))
            return new RdpSettings();
        try
        {
            return JsonSerializer.Deserialize<RdpSettings>(json, JsonOptions) ?? new RdpSettings();
        }
        catch (JsonException)
        {
            return new RdpSettings();
        }
    }
}
