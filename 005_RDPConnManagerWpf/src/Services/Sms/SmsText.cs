using System.IO;
using System.Net.Http;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Sms;

/// <summary>The SMS windows' texts: source names and glyphs, server times shown locally, and which
/// failures are expected from the server. No state and no UI.</summary>
public static class SmsText
{
    /// <summary>Transport and server errors that the windows report instead of failing.</summary>
    public static bool IsExpected(Exception ex) => ex is InvalidOperationException or UnauthorizedAccessException
        or NotSupportedException or HttpRequestException or IOException or TaskCanceledException;

    /// <summary>A server time (ISO 8601, UTC) or null when it does not parse.</summary>
    public static DateTime? ParseUtc(string? iso) => InventoryStatus.ParseUtc(iso);

    /// <summary>A server time in local time: the time alone today, date and time otherwise; an
    /// unreadable value is shown as it came.</summary>
    public static string LocalTime(string? iso)
    {
        if (ParseUtc(iso) is not { } utc) return iso ?? "";
        var local = utc.ToLocalTime();
        return local.ToString(local.Date == DateTime.Today ? "t" : "g", L.Culture);
    }

    public static string SourceName(SmsSource source) => source switch
    {
        SmsSource.Android => L.T("smsui.admin.setup.android"),
        SmsSource.SmsApi => L.T("smsui.admin.setup.smsApi"),
        SmsSource.Twilio => L.T("smsui.admin.setup.twilio"),
        _ => L.T("smsui.admin.setup.modem"),
    };

    public static string SourceGlyph(SmsSource source) => source switch
    {
        SmsSource.Android => "\uE8EA",
        SmsSource.SmsApi or SmsSource.Twilio => "\uE753",
        _ => "\uE839",
    };
}
