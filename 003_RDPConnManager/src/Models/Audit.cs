/*
 * Audit vocabulary: lowercase reason codes for a broken audit chain, and enums for concurrency
 * policy and for SIEM output format and transport. Their members carry localization keys under the
 * audit62 prefix.
 */
namespace RDPConnManager.Models;

/// <summary>
/// Reason codes are lowercase, with a hyphen between words, so AnchorSignature is
/// "anchor-signature" and AnchorMissing is "anchor-missing".
/// </summary>
public static class AuditBreakReasons
{
    public const string Hash = "hash";
    public const string Unhashed = "unhashed";
    public const string Anchor = "anchor";
    public const string AnchorSignature = "anchor-signature";
    public const string AnchorMissing = "anchor-missing";
    public const string File = "file";
    public const string Manifest = "manifest";
    public const string Decrypt = "decrypt";
}

/// <summary>
/// None is 0, so a default ConcurrencyPolicy means no concurrency rule applies.
/// </summary>
public enum ConcurrencyPolicy
{
    [LocalizedDescription("audit62.concurrency.none")]
    None = 0,
    [LocalizedDescription("audit62.concurrency.warn")]
    Warn = 1,
    [LocalizedDescription("audit62.concurrency.blockAccount")]
    BlockAccount = 2,
    [LocalizedDescription("audit62.concurrency.blockResource")]
    BlockResource = 3,
}

/// <summary>
/// ConnectionConcurrency repeats ConcurrencyPolicy's members with the same numbers and the same
/// keys, and adds Inherit = -1. A cast between the two enums keeps the meaning of values 0 to 3,
/// but -1 has no ConcurrencyPolicy member and becomes an unnamed value.
/// </summary>
public enum ConnectionConcurrency
{
    [LocalizedDescription("audit62.concurrency.inherit")]
    Inherit = -1,
    [LocalizedDescription("audit62.concurrency.none")]
    None = 0,
    [LocalizedDescription("audit62.concurrency.warn")]
    Warn = 1,
    [LocalizedDescription("audit62.concurrency.blockAccount")]
    BlockAccount = 2,
    [LocalizedDescription("audit62.concurrency.blockResource")]
    BlockResource = 3,
}

public enum SiemFormat
{
    [LocalizedDescription("audit62.siem.formatJson")]
    Json = 0,
    [LocalizedDescription("audit62.siem.formatCef")]
    Cef = 1,
}

/// <summary>
/// Udp is 0, so a default transport is UDP.
/// </summary>
public enum SiemTransport
{
    [LocalizedDescription("audit62.siem.transportUdp")]
    Udp = 0,
    [LocalizedDescription("audit62.siem.transportTcp")]
    Tcp = 1,
    [LocalizedDescription("audit62.siem.transportTls")]
    Tls = 2,
}
