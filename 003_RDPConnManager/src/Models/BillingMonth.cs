namespace RDPConnManager.Models;

/// <summary>
/// A billing month: its closure, if it has been closed, plus the rows
/// priced from current usage.
/// </summary>
public sealed record BillingMonth(string Month, BillingClosure? Closure,
                                  List<BillingRow> Current);
