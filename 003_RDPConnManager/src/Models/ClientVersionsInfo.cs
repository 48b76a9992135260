namespace RDPConnManager.Models;

/// <summary>Nahraná verze klienta: co máme k dispozici a jestli jsou pro tento Windows povolené.</summary>
public sealed record ClientVersionsInfo(string? Available, long Size, bool Signed, string? Modified, List<string> Blocked, List<string> BlockedByConfig)
{
    /// <summary>Je nahraná verze z těch, co tenhle Windows nechce?</summary>
    public bool AvailableBlocked => Available is not null && (Blocked.Contains(Available) || BlockedByConfig.Contains(Available));
}
