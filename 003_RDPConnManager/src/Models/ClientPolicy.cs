using System.Globalization;

namespace RDPConnManager.Models;

/// <summary>
/// The rules a client card imposes on connections: the access-hours window and the redirections
/// it blocks. Access hours are daily local-time ranges such as <c>08:00-16:00, 18:00-20:00</c>;
/// a range may run past midnight (<c>22:00-06:00</c>).
/// </summary>
public static class ClientPolicy
{
    /// <summary>Parses access hours; a blank text is valid and means no window.</summary>
    public static bool TryParseHours(string? text, out List<(TimeSpan From, TimeSpan To)> ranges, out string? error)
    {
        ranges = [];
        error = null;
        foreach (var part in (text ?? "").Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var ends = part.Split('-', StringSplitOptions.TrimEntries);
            if (ends.Length != 2 || !TryTime(ends[0], out var from) || !TryTime(ends[1], out var to) || from == to)
            {
                error = L.F("core.clientPolicy.badHours", ("value", part));
                ranges = [];
                return false;
            }
            ranges.Add((from, to));
        }
        return true;
    }

    /// <summary>The canonical form of access hours ("" for none); text that does not parse is kept trimmed.</summary>
    public static string NormalizeHours(string? text)
        => TryParseHours(text, out var ranges, out _)
            ? string.Join(", ", ranges.Select(r => Format(r.From) + "-" + Format(r.To)))
            : (text ?? "").Trim();

    /// <summary>True when <paramref name="localTime"/> falls in a range, or there are no ranges.</summary>
    public static bool WithinHours(string? text, DateTime localTime)
    {
        if (!TryParseHours(text, out var ranges, out _) || ranges.Count == 0) return true;
        var t = localTime.TimeOfDay;
        return ranges.Any(r => r.From < r.To ? t >= r.From && t < r.To : t >= r.From || t < r.To);
    }

    /// <summary>
    /// Why a connection under <paramref name="client"/> is refused now, or null. Admins are not
    /// bound by access hours.
    /// </summary>
    public static string? HoursDenied(ConnectionNode? client, bool isAdmin)
    {
        var hours = client?.Client?.AccessHours;
        if (isAdmin || string.IsNullOrWhiteSpace(hours) || WithinHours(hours, DateTime.Now)) return null;
        return L.F("core.clientPolicy.outsideHours", ("name", client!.Name), ("hours", NormalizeHours(hours)));
    }

    /// <summary>
    /// The settings with the client's blocked redirections turned off; the same instance when the
    /// client blocks nothing, otherwise a copy.
    /// </summary>
    public static RdpSettings Apply(RdpSettings settings, ClientInfo? client)
    {
        if (client is null || !(client.BlockClipboard || client.BlockDrives || client.BlockPrinters)) return settings;
        var copy = RdpSettings.FromJson(settings.ToJson());
        if (client.BlockClipboard) copy.RedirectClipboard = false;
        if (client.BlockDrives) copy.RedirectDrives = false;
        if (client.BlockPrinters) copy.RedirectPrinters = false;
        return copy;
    }

    private static bool TryTime(string text, out TimeSpan time)
    {
        time = default;
        if (text == "24:00") { time = TimeSpan.FromHours(24); return true; }
        return TimeSpan.TryParseExact(text, [@"h\:mm", @"hh\:mm", "%h"], CultureInfo.InvariantCulture, out time) && time < TimeSpan.FromHours(24);
    }

    private static string Format(TimeSpan time)
        => ((int)time.TotalHours).ToString("00", CultureInfo.InvariantCulture) + ":" + time.Minutes.ToString("00", CultureInfo.InvariantCulture);
}
