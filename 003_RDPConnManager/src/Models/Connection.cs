/*
 * Enums for the connection tree and for RDP display, audio, keyboard, gateway and server checks.
 * All except NodeKind carry EnumDescriptionConverter and display text on each member; NodeKind has
 * neither.
 */
using System.ComponentModel;
using RDPConnManager.UI;

namespace RDPConnManager.Models;

/// <summary>
/// PlayLocal is 0, so a default audio mode plays sound locally, and None is last at 2 rather than
/// 0.
/// </summary>
[TypeConverter(typeof(EnumDescriptionConverter))]
public enum AudioMode
{
    [LocalizedDescription("core.rdp.audio.local")]
    PlayLocal = 0,
    [LocalizedDescription("core.rdp.audio.remote")]
    PlayRemote = 1,
    [LocalizedDescription("core.rdp.audio.none")]
    None = 2,
}

[TypeConverter(typeof(EnumDescriptionConverter))]
public enum CitrixMfaMode
{
    [LocalizedDescription("core.citrix.mfa.none")]
    None = 0,
    [LocalizedDescription("core.citrix.mfa.separateField")]
    SeparateField = 1,
    [LocalizedDescription("core.citrix.mfa.browserOnly")]
    BrowserOnly = 2,
}

/// <summary>
/// Values 0 to 12 run without gaps, and each new protocol takes the next number.
/// </summary>
[TypeConverter(typeof(EnumDescriptionConverter))]
public enum ConnectionProtocol
{
    /// <summary>
    /// Rdp and Web use localization keys. The product and protocol names use a plain Description
    /// attribute, so their text is the same literal in every language.
    /// </summary>
    [LocalizedDescription("core.rdp.protocol.rdp")]
    Rdp = 0,
    [Description("SSH")]
    Ssh = 1,
    [Description("VNC")]
    Vnc = 2,
    [Description("AnyDesk")]
    AnyDesk = 3,
    [Description("TeamViewer")]
    TeamViewer = 4,
    [LocalizedDescription("core.rdp.protocol.web")]
    Web = 5,
    /// <summary>
    /// This literal is shown as is, with the product name in parentheses.
    /// </summary>
    [Description("SQL Server (SQLens)")]
    Sql = 6,
    [Description("Citrix (StoreFront)")]
    Citrix = 7,
    [Description("Telnet")]
    Telnet = 8,
    [Description("FTP")]
    Ftp = 9,
    [Description("SFTP")]
    Sftp = 10,
    /// <summary>VNC straight to the host, not through the gateway.</summary>
    [LocalizedDescription("core.rdp.protocol.directVnc")]
    DirectVnc = 11,
    /// <summary>A place in a client's tree that shows one of the client's stations.</summary>
    [LocalizedDescription("core.rdp.protocol.freeStation")]
    FreeStation = 12,
}

/// <summary>
/// None is 0, so a default connection does not use a gateway.
/// </summary>
[TypeConverter(typeof(EnumDescriptionConverter))]
public enum GatewayUsage
{
    [LocalizedDescription("core.rdp.gateway.none")]
    None = 0,
    [LocalizedDescription("core.rdp.gateway.always")]
    Always = 1,
    [LocalizedDescription("core.rdp.gateway.detect")]
    Detect = 2,
}

/// <summary>
/// FullScreenOnly is 2 and comes after Local and Remote.
/// </summary>
[TypeConverter(typeof(EnumDescriptionConverter))]
public enum KeyboardHook
{
    [LocalizedDescription("core.rdp.keyboard.local")]
    Local = 0,
    [LocalizedDescription("core.rdp.keyboard.remote")]
    Remote = 1,
    [LocalizedDescription("core.rdp.keyboard.fullScreen")]
    FullScreenOnly = 2,
}

/// <summary>
/// NodeKind tells folders, connections and clients apart in the tree. Folder is 0, so a default
/// node is a folder.
/// </summary>
public enum NodeKind
{
    Folder = 0,
    Connection = 1,
    Client = 2,
}

/// <summary>
/// Embedded is 0, so a default open mode is embedded.
/// </summary>
[TypeConverter(typeof(EnumDescriptionConverter))]
public enum OpenMode
{
    [LocalizedDescription("core.rdp.openMode.embedded")]
    Embedded = 0,
    [LocalizedDescription("core.rdp.openMode.external")]
    External = 1,
}

/// <summary>
/// Each member's number equals its bits per pixel, so Bits24 cast to int gives 24. Zero is not a
/// member, so a default RdpColorDepth field holds an unnamed value rather than any depth.
/// </summary>
[TypeConverter(typeof(EnumDescriptionConverter))]
public enum RdpColorDepth
{
    [LocalizedDescription("core.rdp.colorDepth.bits15")]
    Bits15 = 15,
    [LocalizedDescription("core.rdp.colorDepth.bits16")]
    Bits16 = 16,
    [LocalizedDescription("core.rdp.colorDepth.bits24")]
    Bits24 = 24,
    [LocalizedDescription("core.rdp.colorDepth.bits32")]
    Bits32 = 32,
}

/// <summary>
/// FitToWindow is 0, so a default screen size fits the window.
/// </summary>
[TypeConverter(typeof(EnumDescriptionConverter))]
public enum ScreenSize
{
    [LocalizedDescription("core.rdp.screen.fit")]
    FitToWindow = 0,
    [LocalizedDescription("core.rdp.screen.full")]
    FullScreen = 1,
    [LocalizedDescription("core.rdp.screen.custom")]
    Custom = 2,
}

/// <summary>
/// Required is 1 and Warn is 2, so the numeric order does not follow strictness, and a "greater
/// than" comparison would rank Warn above Required.
/// </summary>
[TypeConverter(typeof(EnumDescriptionConverter))]
public enum ServerAuthentication
{
    [LocalizedDescription("core.rdp.serverAuth.none")]
    None = 0,
    [LocalizedDescription("core.rdp.serverAuth.required")]
    Required = 1,
    [LocalizedDescription("core.rdp.serverAuth.warn")]
    Warn = 2,
}
