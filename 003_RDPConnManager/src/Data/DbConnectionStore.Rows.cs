/*
 * Row classes for the store's tables, nested in the partial DbConnectionStore. Most are flat
 * property bags whose non-nullable strings default to "" and whose optional columns are nullable.
 * CalendarEventRow is the one row that converts both ways with its model. ToModel splits
 * comma-joined ExDates and Reminders back into lists. From joins those lists and adds UTC bounds
 * computed by CalendarExpander.Bounds, formatted with CalendarUtcFormat in the invariant culture.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Dapper;
using RDPConnManager.Models;

namespace RDPConnManager.Data;

public abstract partial class DbConnectionStore : IConnectionStore
{
    private sealed partial class CalendarRow
    {
        /// <summary>
        /// Empty-string defaults keep these properties non-null even on a row built without values.
        /// </summary>
        public string Id { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Name { get; set; } = "";
        public string Color { get; set; } = "";
    }

    /// <summary>
    /// Pairs an event id with a principal id, qualified by Kind.
    /// </summary>
    private sealed class CalendarParticipantRow
    {
        public string EventId { get; set; } = "";
        public string Kind { get; set; } = "";
        public string PrincipalId { get; set; } = "";
    }

    /// <summary>
    /// Stored form of CalendarEvent: list fields are kept as comma-separated strings, and two UTC
    /// bound columns are added that the model does not carry.
    /// </summary>
    private sealed class CalendarEventRow
    {
        public string Id { get; set; } = "";
        public string CalendarId { get; set; } = "";
        public string Title { get; set; } = "";
        public string? Description { get; set; }
        /// <summary>
        /// StartLocal and EndLocal copy the model's Start and End strings unchanged in both
        /// directions.
        /// </summary>
        public string StartLocal { get; set; } = "";
        public string EndLocal { get; set; } = "";
        public bool AllDay { get; set; }
        public string TimeZone { get; set; } = "";
        public string? Recurrence { get; set; }
        /// <summary>
        /// Null when the model's list is empty, otherwise the entries joined with commas.
        /// </summary>
        public string? ExDates { get; set; }
        public string? NodeId { get; set; }
        /// <summary>
        /// Integers joined with commas in the invariant culture, so a list [15, 60] is stored as
        /// "15,60"; null for an empty list.
        /// </summary>
        public string? Reminders { get; set; }
        public string? LeadUserId { get; set; }
        /// <summary>
        /// Set only by From from CalendarExpander.Bounds; ToModel does not read StartUtc or
        /// RangeEndUtc back.
        /// </summary>
        public string StartUtc { get; set; } = "";
        /// <summary>
        /// Null when Bounds returns no range end.
        /// </summary>
        public string? RangeEndUtc { get; set; }
        public string? CreatedAt { get; set; }
        public string? CreatedBy { get; set; }
        public string? UpdatedAt { get; set; }
        public string? UpdatedBy { get; set; }
        public int Version { get; set; }
        public bool Meeting { get; set; }

        /// <summary>
        /// ToModel turns null or empty list columns into empty lists. ExDates " a, ,b" becomes
        /// ["a","b"] because of RemoveEmptyEntries and TrimEntries. Reminders "15,x,-5, 30" becomes
        /// [15,30]: "x" fails to parse and maps to -1, and that and -5 are filtered out by m &gt;=
        /// 0. " 30" parses because NumberStyles.Integer allows surrounding whitespace.
        /// </summary>
        public CalendarEvent ToModel() => new CalendarEvent
        {
            Id = Id,
            CalendarId = CalendarId,
            Title = Title,
            Description = Description,
            Start = StartLocal,
            End = EndLocal,
            AllDay = AllDay,
            TimeZone = TimeZone,
            Recurrence = Recurrence,
            ExDates = string.IsNullOrEmpty(ExDates)
                ? new List<string>()
                : ExDates.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            NodeId = NodeId,
            Reminders = string.IsNullOrEmpty(Reminders)
                ? new List<int>()
                : Reminders.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(r => int.TryParse(r, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes) ? minutes : -1)
                    .Where(m => m >= 0)
                    .ToList(),
            LeadUserId = LeadUserId,
            CreatedAt = CreatedAt,
            CreatedBy = CreatedBy,
            UpdatedAt = UpdatedAt,
            UpdatedBy = UpdatedBy,
            Version = Version,
            Meeting = Meeting,
        };

        /// <summary>
        /// Empty lists are written as null, so ToModel reads them back as empty lists and the round
        /// trip holds.
        /// </summary>
        public static CalendarEventRow From(CalendarEvent e)
        {
            // Bounds is recomputed on every conversion, so the stored UTC columns come from the
            // event's current values.
            var (startUtc, rangeEndUtc) = CalendarExpander.Bounds(e);
            return new CalendarEventRow
            {
                Id = e.Id,
                CalendarId = e.CalendarId,
                Title = e.Title,
                Description = e.Description,
                StartLocal = e.Start,
                EndLocal = e.End,
                AllDay = e.AllDay,
                TimeZone = e.TimeZone,
                Recurrence = e.Recurrence,
                ExDates = e.ExDates.Count == 0 ? null : string.Join(",", e.ExDates),
                NodeId = e.NodeId,
                Reminders = e.Reminders.Count == 0
                    ? null
                    : string.Join(",", e.Reminders.Select(m => m.ToString(CultureInfo.InvariantCulture))),
                LeadUserId = e.LeadUserId,
                StartUtc = startUtc.ToString(CalendarUtcFormat, CultureInfo.InvariantCulture),
                RangeEndUtc = rangeEndUtc?.ToString(CalendarUtcFormat, CultureInfo.InvariantCulture),
                CreatedAt = e.CreatedAt,
                CreatedBy = e.CreatedBy,
                UpdatedAt = e.UpdatedAt,
                UpdatedBy = e.UpdatedBy,
                Version = e.Version,
                Meeting = e.Meeting,
            };
        }
    }

    /// <summary>
    /// Per-user auth values keyed by UserId: a salt, a key string and an iteration count.
    /// </summary>
    public sealed class ApiAuthRow
    {
        public string UserId { get; set; } = "";
        public string AuthSalt { get; set; } = "";
        public string AuthKeyEnc { get; set; } = "";
        public int AuthIterations { get; set; }
    }

    /// <summary>
    /// Per-user row with a secret string, an enabled flag and LastStep kept as a 64-bit integer.
    /// </summary>
    public sealed class ApiTotpRow
    {
        public string UserId { get; set; } = "";
        public string SecretEnc { get; set; } = "";
        public bool Enabled { get; set; }
        public long LastStep { get; set; }
        public string CreatedAt { get; set; } = "";
    }

    /// <summary>
    /// A named credential of a user; SignCount is 64-bit, and Aaguid and LastUsedAt may be null.
    /// </summary>
    public sealed class SecurityKeyRow
    {
        public string Id { get; set; } = "";
        public string UserId { get; set; } = "";
        public string CredentialId { get; set; } = "";
        public string CredentialHash { get; set; } = "";
        public string PublicKey { get; set; } = "";
        public long SignCount { get; set; }
        public string? Aaguid { get; set; }
        public string Name { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string? LastUsedAt { get; set; }
    }

    /// <summary>
    /// ParticipantIdsJson defaults to "[]", so a new row holds a valid empty JSON array rather than
    /// an empty string.
    /// </summary>
    public sealed class CallLogRow
    {
        public string Id { get; set; } = "";
        public string CallId { get; set; } = "";
        public string FromUserId { get; set; } = "";
        public string ParticipantIdsJson { get; set; } = "[]";
        public string StartedAt { get; set; } = "";
        public int DurationSeconds { get; set; }
        public bool Missed { get; set; }
    }

    /// <summary>
    /// One row per Id, tied to a node, with its config as a string and optional modification
    /// stamps.
    /// </summary>
    public sealed class TunnelRow
    {
        public string Id { get; set; } = "";
        public string NodeId { get; set; } = "";
        public string ConfigEnc { get; set; } = "";
        public string? ModifiedAt { get; set; }
        public string? ModifiedBy { get; set; }
    }

    /// <summary>
    /// WebhookHash is nullable, so an inbox row can exist without one.
    /// </summary>
    public sealed class SmsInboxRow
    {
        public string Id { get; set; } = "";
        public string? WebhookHash { get; set; }
        public string ConfigEnc { get; set; } = "";
        public string? ModifiedAt { get; set; }
        public string? ModifiedBy { get; set; }
    }

    /// <summary>
    /// A message belongs to an inbox through InboxId, with its payload held in DataEnc.
    /// </summary>
    public sealed class SmsMessageRow
    {
        public string Id { get; set; } = "";
        public string InboxId { get; set; } = "";
        public string ReceivedAt { get; set; } = "";
        public string DataEnc { get; set; } = "";
    }

    /// <summary>
    /// Pairs an inbox id with an integer count.
    /// </summary>
    private sealed class SmsCountRow
    {
        public string InboxId { get; set; } = "";
        public int Count { get; set; }
    }

    /// <summary>
    /// NodeId and OwnerId are both nullable, so a row may name a node, an owner, both or neither.
    /// </summary>
    public sealed class AuthenticatorRow
    {
        public string Id { get; set; } = "";
        public string? NodeId { get; set; }
        public string? OwnerId { get; set; }
        public string DataEnc { get; set; } = "";
        public string? ModifiedAt { get; set; }
        public string? ModifiedBy { get; set; }
    }

    /// <summary>
    /// Item match with nullable text columns, so any of Title, Description or Address may be
    /// absent.
    /// </summary>
    private sealed class ItemHitRow
    {
        public string Id { get; set; } = "";
        public string ClientId { get; set; } = "";
        public string? Title { get; set; }
        public string? Description { get; set; }
        public string? Address { get; set; }
        public string? ModifiedAt { get; set; }
    }

    /// <summary>
    /// Attachment match; FileName, Description and AddedAt may be null.
    /// </summary>
    private sealed class AttachmentHitRow
    {
        public string Id { get; set; } = "";
        public string ClientId { get; set; } = "";
        public string? FileName { get; set; }
        public string? Description { get; set; }
        public string? AddedAt { get; set; }
    }

    /// <summary>
    /// Unlike the other rows, Id here is a 64-bit number, not a string.
    /// </summary>
    private sealed class HistoryHitRow
    {
        public long Id { get; set; }
        public string EntityType { get; set; } = "";
        public string EntityId { get; set; } = "";
        public string ClientId { get; set; } = "";
        public string? ChangedAt { get; set; }
        public string? Summary { get; set; }
        public string? Title { get; set; }
    }

    /// <summary>
    /// NotAfter is held as a nullable string and State as an int, next to the JSON payload in
    /// DataJson.
    /// </summary>
    public sealed class CertificateRow
    {
        public string Id { get; set; } = "";
        public string? NodeId { get; set; }
        public string DataJson { get; set; } = "";
        public string? NotAfter { get; set; }
        public int State { get; set; }
        public string? SecretEnc { get; set; }
        public string? ModifiedAt { get; set; }
        public string? ModifiedBy { get; set; }
    }

    /// <summary>
    /// State is an int and the rest of the review data sits in DataJson.
    /// </summary>
    public sealed class AccessReviewRow
    {
        public string Id { get; set; } = "";
        public string ClientId { get; set; } = "";
        public int State { get; set; }
        public string CreatedAt { get; set; } = "";
        public string DataJson { get; set; } = "";
    }

    /// <summary>
    /// ConfigJson defaults to "{}", a valid empty JSON object; StateJson and ServiceSecretEnc may
    /// be null.
    /// </summary>
    public sealed class RotationPolicyRow
    {
        public string Id { get; set; } = "";
        public string EntityType { get; set; } = "";
        public string EntityId { get; set; } = "";
        public string? ClientId { get; set; }
        public string ConfigJson { get; set; } = "{}";
        public string? ServiceSecretEnc { get; set; }
        public string? StateJson { get; set; }
        public string? ModifiedAt { get; set; }
        public string? ModifiedBy { get; set; }
    }

    /// <summary>
    /// FinishedAt stays null until a run ends; TriggerKind and Result are stored as ints.
    /// </summary>
    public sealed class RotationRunRow
    {
        public string Id { get; set; } = "";
        public string PolicyId { get; set; } = "";
        public string EntityType { get; set; } = "";
        public string EntityId { get; set; } = "";
        public string StartedAt { get; set; } = "";
        public string? FinishedAt { get; set; }
        public int TriggerKind { get; set; }
        public int Result { get; set; }
        public string? Message { get; set; }
        public string? Actor { get; set; }
    }

    /// <summary>
    /// Unlike most rows here, ModifiedAt is non-nullable and defaults to "".
    /// </summary>
    private sealed class StationRow
    {
        public string Id { get; set; } = "";
        public string ClientId { get; set; } = "";
        public string DataJson { get; set; } = "";
        public string ModifiedAt { get; set; } = "";
    }
}
