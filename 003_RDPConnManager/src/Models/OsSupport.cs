using System.Text.RegularExpressions;

namespace RDPConnManager.Models;

/// <summary>End-of-support dates per product, read from the captured OS name and build. For
/// Windows 11 and Windows 10 LTSC the build decides the date, since the name alone does not tell
/// the release apart.</summary>
public static class OsSupport
{
    /// <summary>End of support per Windows Server release year.</summary>
    private static readonly Dictionary<string, DateTime> Servers = new()
    {
        ["2003"] = new DateTime(2015, 7, 14), ["2008"] = new DateTime(2020, 1, 14),
        ["2012"] = new DateTime(2023, 10, 10), ["2016"] = new DateTime(2027, 1, 12),
        ["2019"] = new DateTime(2029, 1, 9), ["2022"] = new DateTime(2031, 10, 14),
        ["2025"] = new DateTime(2034, 10, 10)
    };

    /// <summary>End of support per Windows 11 build; Enterprise and Education get a year more.</summary>
    private static readonly (int Build, DateTime End)[] Windows11 =
    {
        (22000, new DateTime(2023, 10, 10)), (22621, new DateTime(2024, 10, 8)),
        (22631, new DateTime(2025, 11, 11)), (26100, new DateTime(2026, 10, 13)),
        (26200, new DateTime(2027, 10, 12))
    };

    /// <summary>The end-of-support date for the captured OS and its state, or Unknown when it is not one we know.</summary>
    public static (DateTime? When, OsSupportState State) Of(string? os, string? build, DateTime today)
    {
        // Null means the product or build is not recognised.
        var end = EndOfSupport(os, build);
        if (end is null)
            return (null, OsSupportState.Unknown);
        // Example: an end date of today already reads as Expired; one 11 months ahead reads as
        // Warning.
        var state = end.Value <= today ? OsSupportState.Expired
            : end.Value <= today.AddMonths(12) ? OsSupportState.Warning : OsSupportState.Ok; // warn a year ahead
        return (end, state);
    }

    public static DateTime? EndOfSupport(string? os, string? build)
    {
        if (string.IsNullOrWhiteSpace(os))
            return null;
        // The result is ignored; a missing or non-numeric build leaves b at 0, which matches no
        // build.
        int.TryParse(build, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var b);

        // Server is checked first because Server names also contain words that the client patterns
        // below would match.
        var server = Regex.Match(os, @"Server\s+(\d{4})", RegexOptions.IgnoreCase);
        // An unlisted server year gives Unknown instead of falling through to the client checks.
        if (server.Success)
            return Servers.TryGetValue(server.Groups[1].Value, out var s) ? s : null;

        var enterprise = Regex.IsMatch(os, "Enterprise|Education", RegexOptions.IgnoreCase);
        // An unlisted Windows 11 build gives Unknown.
        if (Regex.IsMatch(os, @"Windows\s+11", RegexOptions.IgnoreCase))
            // Enterprise and Education are serviced a year longer.
            return Windows11.Where(w => w.Build == b).Select(w => (DateTime?)w.End).FirstOrDefault() is { } end
                ? (enterprise ? end.AddYears(1) : end) : null;
        // Placed after Windows 11 so that name is never read as Windows 10.
        if (Regex.IsMatch(os, @"Windows\s+10", RegexOptions.IgnoreCase))
        {
            if (Regex.IsMatch(os, "LTS[BC]", RegexOptions.IgnoreCase))
                // An unrecognised LTSC build reads as Unknown (null) rather than the
                // general Windows 10 end date.
                return b switch
                {
                    14393 => new DateTime(2026, 10, 13),
                    17763 => new DateTime(2029, 1, 9),
                    19044 => new DateTime(2027, 1, 12),
                    _ => null
                };
            return new DateTime(2025, 10, 14);
        }
        // 8.1 comes before the plain 8 pattern; the word boundary also keeps "8" from matching
        // "8.1" or "80".
        if (Regex.IsMatch(os, @"Windows\s+8\.1", RegexOptions.IgnoreCase)) return new DateTime(2023, 1, 10);
        if (Regex.IsMatch(os, @"Windows\s+8\b", RegexOptions.IgnoreCase)) return new DateTime(2016, 1, 12);
        if (Regex.IsMatch(os, @"Windows\s+7\b", RegexOptions.IgnoreCase)) return new DateTime(2020, 1, 14);
        if (Regex.IsMatch(os, "Vista", RegexOptions.IgnoreCase)) return new DateTime(2017, 4, 11);
        if (Regex.IsMatch(os, @"Windows\s+XP", RegexOptions.IgnoreCase)) return new DateTime(2014, 4, 8);
        return null;
    }
}
