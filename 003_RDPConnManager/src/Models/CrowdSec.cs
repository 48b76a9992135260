namespace RDPConnManager.Models;

/// <summary>One alert raised by the CrowdSec Local API.</summary>
public sealed class CrowdSecAlert
{
    public long Id { get; set; }
    public string CreatedAt { get; set; } = "";
    public string Source { get; set; } = "";
    public string Scope { get; set; } = "";
    public string? Country { get; set; }
    public string? AsName { get; set; }
    public string? AsNumber { get; set; }
    public string Scenario { get; set; } = "";
    public string? Message { get; set; }
    public int EventsCount { get; set; }
    public bool Banned { get; set; }
    public string? Origin { get; set; }
    public bool Simulated { get; set; }
}

/// <summary>One active decision (ban, captcha …) of the CrowdSec Local API.</summary>
public sealed class CrowdSecDecision
{
    public long Id { get; set; }
    public long AlertId { get; set; }
    public string Value { get; set; } = "";
    public string Scope { get; set; } = "";
    public string Type { get; set; } = "";
    public string Origin { get; set; } = "";
    public string Scenario { get; set; } = "";
    /// <summary>UTC end, <c>yyyy-MM-ddTHH:mm:ssZ</c>.</summary>
    public string Until { get; set; } = "";
    public string? Country { get; set; }
    public string? AsName { get; set; }
}

/// <summary>The server's CrowdSec link: configured or not, reachable or not, and its headline numbers.</summary>
public sealed class CrowdSecStatus
{
    public bool Configured { get; set; }
    public bool Connected { get; set; }
    public string? Url { get; set; }
    public string? Machine { get; set; }
    public string? Error { get; set; }
    public int ActiveBans { get; set; }
    public int Alerts24h { get; set; }
    public string? TopScenario { get; set; }
    public int TopScenarioCount { get; set; }
}
