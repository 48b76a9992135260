namespace RDPConnManager.Models;

/// <summary>One client's hour budget against its usage.</summary>
public sealed record ClientBudget(
    string ClientId, string Client, double BudgetHours, double UsedHours,
    int Percent, int AlertPercent);
