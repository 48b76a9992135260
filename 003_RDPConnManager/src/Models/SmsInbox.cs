using System;
using System.Collections.Generic;
using System.Linq;

namespace RDPConnManager.Models;

/// <summary>A virtual SMS box. Attach a gateway modem to keep the box fed from a real SIM.</summary>
public sealed class SmsInbox
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    /// <summary>
    /// A new inbox defaults to the gateway modem source and starts enabled.
    /// </summary>
    public SmsSource Source { get; set; } = SmsSource.GatewayModem;
    public bool Enabled { get; set; } = true;
    public string? PhoneNumber { get; set; }
    public string? NodeId { get; set; }
    /// <summary>Allow client-scoped operators/viewers to read these messages. Admins always can.</summary>
    public bool AllowClientViewers { get; set; }
    public List<string>? ViewUserIds { get; set; }
    public List<string>? ViewGroupIds { get; set; }
    public List<string> AllowedSenders { get; set; } = new();
    public string? CodePattern { get; set; }
    public string? GatewayId { get; set; }
    public string? ModemId { get; set; }
    /// <summary>Credential (stored encrypted; masked to the UI).</summary>
    public string? SimPin { get; set; }
    /// <summary>True when this inbox has a redacted cloud webhook configured.</summary>
    public bool HasWebhook { get; set; }
    /// <summary>Twilio Auth Token for request-signature validation (write-only; masked on reads).</summary>
    public string? TwilioAuthToken { get; set; }
    /// <summary>True when Twilio-hosted request-signature validation is configured.</summary>
    public bool HasTwilioAuthToken { get; set; }
    /// <summary>True when this inbox has a stored SIM PIN (the PIN itself is never returned to the client).</summary>
    public bool HasSimPin { get; set; }
    /// <summary>
    /// Defaults to 7 days for a new inbox.
    /// </summary>
    public int RetentionDays { get; set; } = 7;
    public string? LastReceivedAt { get; set; }
    public string? LastError { get; set; }
    public string? ModemStatus { get; set; }
    public int MessageCount { get; set; }
    public bool CanEdit { get; set; }
}

/// <summary>One received SMS exactly as delivered by the modem.</summary>
public sealed class SmsMessage
{
    public string Id { get; set; } = "";
    public string InboxId { get; set; } = "";
    public string From { get; set; } = "";
    public string Text { get; set; } = "";
    public string ReceivedAt { get; set; } = "";
    public string? SentAt { get; set; }
    /// <summary>Extracted code, when the configured pattern found one.</summary>
    public string? Code { get; set; }
}

/// <summary>The cloud endpoint that accepts modem pushes for one inbox.</summary>
public sealed class SmsWebhookInfo
{
    /// <summary>Full URL including the secret token segment (admin-view only).</summary>
    public string Url { get; set; } = "";
    /// <summary>Masked form of the URL, safe to display in lists/logs.</summary>
    public string? Hint { get; set; }
}

/// <summary>One modem as seen by a connected gateway node, with its device identifier.</summary>
public sealed class SmsModemInfo
{
    /// <summary>Stable ID from the device (IMEI|ICCID) — pick it to fill Create inbox.</summary>
    public string Id { get; set; } = "";
    /// <summary>What the node reports for the modem's own phone number, for display.</summary>
    public string? PhoneNumber { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? Operator { get; set; }
    public int? SignalPercent { get; set; }
    public string? State { get; set; }
    /// <summary>True when the SIM needs its PIN before messages can move.</summary>
    public bool SimLocked { get; set; }
}

/// <summary>Pure, testable helpers for routing received SMS.</summary>
public static class SmsCode
{
    /// <summary>
    /// Takes 4 to 8 digits not adjacent to other digits, so "code 123456." yields "123456" while a
    /// 9-digit run yields nothing.
    /// </summary>
    public const string DefaultPattern = @"(?<!\d)(\d{4,8})(?!\d)";

    /// <summary>
    /// Extract the code from <paramref name="text"/> using <paramref name="pattern"/> (or the
    /// default). Uses the first capture group when the pattern defines one, otherwise the whole
    /// match. A pattern that fails to compile or run yields null — never throws.
    /// </summary>
    public static string? Extract(string? text, string? pattern)
    {
        // Null or empty text returns null before any regex is built.
        if (string.IsNullOrEmpty(text)) return null;
        try
        {
            // A blank or whitespace pattern uses DefaultPattern; an invalid custom pattern throws
            // ArgumentException here and is caught below.
            var rx = new System.Text.RegularExpressions.Regex(
                string.IsNullOrWhiteSpace(pattern) ? DefaultPattern : pattern,
                System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(200));
            var m = rx.Match(text);
            if (!m.Success) return null;
            // With one or more groups, group 1 wins when it matched; a pattern whose first group
            // is optional and skipped falls back to the whole match.
            var value = m.Groups.Count > 1 && m.Groups[1].Success ? m.Groups[1].Value : m.Value;
            // A whitespace-only capture counts as no code; otherwise surrounding whitespace is
            // trimmed.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch (Exception ex) when (ex is ArgumentException or System.Text.RegularExpressions.RegexMatchTimeoutException)
        {
            return null;
        }
    }

    /// <summary>
    /// True when <paramref name="from"/> is permitted. An empty allow-list permits everyone.
    /// Comparison ignores case and phone-number formatting (spaces, dashes, parentheses) since
    /// carriers and modems render the same number differently.
    /// </summary>
    public static bool SenderAllowed(IReadOnlyCollection<string>? allowed, string? from)
    {
        // A null list and an empty list both admit every sender, including a null or empty From.
        if (allowed is null || allowed.Count == 0) return true;
        var normalized = Normalize(from);
        // Both sides go through Normalize, so a null sender matches only an entry that normalizes
        // to an empty string.
        return allowed.Any(a => Normalize(a) == normalized);
    }

    public static string Normalize(string? value)
    {
        // Only whitespace, dashes and parentheses are dropped; dots, plus signs and letters stay,
        // so "+1.555" and "+1555" still differ.
        var digits = new string((value ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '(' && c != ')')
            .ToArray()).ToLowerInvariant();
        // A leading international "00" prefix is written as "+".
        if (digits.StartsWith("00", StringComparison.Ordinal)) digits = "+" + digits[2..];
        return digits;
    }
}
