namespace RDPConnManager.Models;

/// <summary>An access item whose ValidUntil is approaching (admin-board list).</summary>
public sealed class ExpiringItem
{
    /// <summary>
    /// Identifies the access item itself; ClientId points to the card it belongs to.
    /// </summary>
    public string ItemId { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string ClientName { get; set; } = "";
    public string Title { get; set; } = "";
    public string CategoryName { get; set; } = "";
    /// <summary>
    /// Parsed with the current culture; an unparsable value makes DaysLeft int.MaxValue so it sorts
    /// as furthest away.
    /// </summary>
    public string ValidUntil { get; set; } = "";   // ISO date yyyy-MM-dd

    /// <summary>Negative days = already expired.</summary>
    public int DaysLeft
    {
        // Whole days between dates, time of day ignored: due tomorrow gives 1, due yesterday -1.
        get
        {
            // Parse failure yields int.MaxValue rather than throwing.
            if (!DateTime.TryParse(ValidUntil, out var d)) return int.MaxValue;
            return (int)(d.Date - DateTime.Today).TotalDays;
        }
    }
}
