using System;

namespace RDPConnManager.Models;

/// <summary>
/// Limits applied to share links.
/// </summary>
public sealed class ShareSettings
{
    /// <summary>
    /// Highest number of viewers per share the protocol allows.
    /// </summary>
    public const int ProtocolMaxViewers = 5;

    public bool Enabled { get; set; } = true;
    /// <summary>
    /// With these defaults, WorstCaseMbps is 20 * 4000 * (1 + 3) / 1000 = 320 Mbps, where the 1
    /// counts the host.
    /// </summary>
    public int MaxShares { get; set; } = 20;
    public int MaxViewersPerShare { get; set; } = 3;
    public int MaxKbpsPerShare { get; set; } = 4000;
    public int MaxHours { get; set; } = 8;

    /// <summary>
    /// Returns a new copy with each limit clamped into range, viewers to 1..5 to match
    /// ProtocolMaxViewers; the original stays unchanged.
    /// </summary>
    public ShareSettings Normalized() => new()
    {
        Enabled = Enabled,
        MaxShares = Math.Clamp(MaxShares, 1, 500),
        MaxViewersPerShare = Math.Clamp(MaxViewersPerShare, 1, 5),
        MaxKbpsPerShare = Math.Clamp(MaxKbpsPerShare, 100, 100000),
        MaxHours = Math.Clamp(MaxHours, 1, 24)
    };

    /// <summary>
    /// Worst-case traffic if every allowed share had its host and every viewer
    /// connected simultaneously (roughly).
    /// </summary>
    public double WorstCaseMbps => MaxShares * (double)MaxKbpsPerShare * (1 + MaxViewersPerShare) / 1000.0;
}
