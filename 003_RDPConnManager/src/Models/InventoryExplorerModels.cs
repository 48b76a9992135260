namespace RDPConnManager.Models;

/// <summary>The inventory summary: scheduler settings plus one status row per device.</summary>
public sealed class InventorySummary
{
    /// <summary>Whether automatic collection is on. A disabled scheduler still reports facts.</summary>
    public bool Enabled { get; set; }

    /// <summary>Days between automatic collections.</summary>
    public int IntervalDays { get; set; } = 7;

    /// <summary>Disk free percentage below which a device is Warning.</summary>
    public int WarnPercent { get; set; } = 15;

    /// <summary>Disk free percentage below which a device is Critical.</summary>
    public int CriticalPercent { get; set; } = 5;

    /// <summary>One status row per device.</summary>
    public List<InventoryStatus> Rows { get; set; } = [];
}

/// <summary>What a scheduled sweep will visit next.</summary>
public sealed class InventoryDue
{
    /// <summary>The scheduler switch, independent of the selected client scope.</summary>
    public bool Enabled { get; set; }

    /// <summary>The nodes eligible for the sweep.</summary>
    public List<string> NodeIds { get; set; } = [];

    /// <summary>Seconds until the next check.</summary>
    public int NextPollSeconds { get; set; } = 600; // ten minutes between checks
}
