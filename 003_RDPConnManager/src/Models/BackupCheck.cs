namespace RDPConnManager.Models;
using RDPConnManager;

/// <summary>Wynik kontroli świeżości jednej kopii względem progów;
/// produkt <see cref="BackupPolicy.Check"/> dla skanu
/// i meldunku z endpointu.</summary>
public sealed record BackupCheck(
    InventoryBackup Entry, BackupState State, DateTime? LastSuccessUtc, double? AgeHours, BackupLimit Limit)
{
    /// <summary>
    /// Follows Entry, so the label changes when the entry's fields change.
    /// </summary>
    public string Label => Entry.Label;
}
