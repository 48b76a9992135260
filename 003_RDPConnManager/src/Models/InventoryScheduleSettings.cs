using System.Globalization;

namespace RDPConnManager.Models;

/// <summary>Settings of the automatic inventory sweep: interval, daily window, client scope
/// and disk thresholds.</summary>
public sealed class InventoryScheduleSettings
{
    /// <summary>Settings key under which the schedule is stored.</summary>
    public const string SettingsKey = "inventory.schedule";

    /// <summary>
    /// Off by default; a freshly created settings object schedules nothing.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>Days between sweeps of one device.</summary>
    public int IntervalDays { get; set; } = 7;

    /// <summary>Window start, "HH:mm" local.</summary>
    public string WindowFrom { get; set; } = "07:00";

    /// <summary>
    /// Window end, "HH:mm" local, excluded from the window.
    /// </summary>
    public string WindowTo { get; set; } = "19:00";

    /// <summary>When set, <see cref="ClientIds"/> is ignored and every client is in scope,
    /// including clients added later.</summary>
    public bool AllClients { get; set; } = true;

    /// <summary>Selected clients, by id. Ignored while <see cref="AllClients"/> is set.</summary>
    public List<string> ClientIds { get; set; } = [];

    /// <summary>A device is flagged when its minimum disk free percentage falls below this.</summary>
    public int WarnPercent { get; set; } = 15;

    /// <summary>The critical level. Must not exceed <see cref="WarnPercent"/>.</summary>
    public int CriticalPercent { get; set; } = 5;

    /// <summary>Also open devices that are behind a Site tunnel, instead of skipping them.</summary>
    public bool AllowTunnels { get; set; }

    /// <summary>Parses "H:mm" or "HH:mm" below one day. Null on failure.</summary>
    public static TimeSpan? ParseTime(string? text)
        => TimeSpan.TryParseExact((text ?? "").Trim(), new[] { "h\\:mm", "hh\\:mm" }, CultureInfo.InvariantCulture, out var t) && t < TimeSpan.FromDays(1)
            ? t : null;

    /// <summary>A copy with plausible values; bad input falls back rather than throwing.</summary>
    public InventoryScheduleSettings Normalized()
    {
        // Warn is clamped first because it bounds Critical; warn 0 becomes 1, so critical 3
        // becomes 1.
        var warn = Math.Clamp(WarnPercent, 1, 50);
        // Builds a new object so the caller's instance is left untouched.
        return new InventoryScheduleSettings
        {
            Enabled = Enabled,
            IntervalDays = Math.Clamp(IntervalDays, 1, 90),
            WindowFrom = (ParseTime(WindowFrom) ?? new TimeSpan(7, 0, 0)).ToString("hh\\:mm", CultureInfo.InvariantCulture),
            WindowTo = (ParseTime(WindowTo) ?? new TimeSpan(19, 0, 0)).ToString("hh\\:mm", CultureInfo.InvariantCulture),
            AllClients = AllClients,
            ClientIds = (ClientIds ?? []).Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct(StringComparer.Ordinal).Take(5000).ToList(), // cap the list: a corrupted settings file must not hold an unbounded list
            WarnPercent = warn,
            CriticalPercent = Math.Clamp(CriticalPercent, 1, warn),
            AllowTunnels = AllowTunnels
        };
    }

    /// <summary>Whether <paramref name="localTime"/> falls in the window, the start included and
    /// the end excluded. A window of From == To spans the whole day; From later than To wraps past midnight.</summary>
    public bool InWindow(DateTime localTime)
    {
        // An unparseable bound reads as midnight; with both unparseable From equals To and the
        // whole day is in the window.
        var f = ParseTime(WindowFrom) ?? TimeSpan.Zero;
        var t = ParseTime(WindowTo) ?? TimeSpan.Zero;
        var now = localTime.TimeOfDay;
        if (f == t) // equal From/To hours are all day
            return true;
        // Example: From 22:00, To 06:00 wraps, so 23:30 and 05:59 are inside while 06:00 and 12:00
        // are outside.
        return f < t ? now >= f && now < t : now >= f || now < t;
    }

    /// <summary>Whether a node on <paramref name="clientId"/> is in scope.</summary>
    public bool InScope(string? clientId)
        => AllClients || (clientId != null && ClientIds.Contains(clientId)); // exact match
}
