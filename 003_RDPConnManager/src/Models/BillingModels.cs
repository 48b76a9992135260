namespace RDPConnManager.Models;

// ===== Billing & SLA ===============================

/// <summary>
/// A closed billing period: billable time snapshot per client.
/// </summary>
public sealed class BillingClosure
{
    /// <summary>
    /// Each new closure gets its own GUID string; code that reloads a stored closure must overwrite
    /// it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Month { get; set; } = "";
    public string ClosedAt { get; set; } = "";
    public string ClosedBy { get; set; } = "";
    public string? Note { get; set; }
    /// <summary>
    /// Rows start empty, never null, so a closure with no billed clients still enumerates safely.
    /// </summary>
    public List<BillingRow> Rows { get; set; } = new();
}

/// <summary>One client row within a closed period.</summary>
public sealed record BillingRow(
    string ClientId,
    string Client,
    int Sessions,
    double Hours,
    double BillableHours,
    decimal? Amount,
    string Currency);
