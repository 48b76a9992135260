/*
 * Holds a client's configuration (contact details, connection policies and billing settings) and
 * the items stored for each client. ClientInfo round-trips as JSON through ToJson and FromJson,
 * with enums written as names and null properties left out. From the same properties, PolicyOnly
 * builds a copy without contact or billing data and PolicySignature builds a pipe-joined
 * comparison string. BillableDuration turns worked time into billed time, and Fields produces a
 * localized label list. ClientItem is a separate record tied to a client by ClientId, with display
 * helpers for its category and its expiry date.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using RDPConnManager.Localization;

namespace RDPConnManager.Models;

/// <summary>    
/// Konfigurace jednoho klienta: kontaktní údaje, politiky připojení a účetní pole.
/// Objekt se ukládá jako JSON text.
/// </summary>
public sealed class ClientInfo
{
    public string? FullName { get; set; }
    public string? TaxId { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Website { get; set; }
    public string? AccountManager { get; set; }
    public ClientStatus Status { get; set; }
    public string? Contract { get; set; }
    public string? SupportHours { get; set; }
    public string? Systems { get; set; }
    public string? Tags { get; set; }
    /// <summary>Před kliknutím Connect je povinný krátký důvod vstupu.</summary>
    public bool RequireConnectReason { get; set; }
    public bool RequireWorkNote { get; set; }
    public bool NoAiSummaries { get; set; }
    /// <summary>Technik se klientem napojí jen na uložené credentials; interaktivní login je zakázaný.</summary>
    public bool ConnectOnlyPasswords { get; set; }
    public bool BrokerOnly { get; set; }
    public bool RecordSessions { get; set; }
    /// <summary>
    /// Frames per second for session recording, defaulting to 10; Fields shows it through
    /// SessionRecording.ClampFps rather than as the raw stored number.
    /// </summary>
    public int RecordFps { get; set; } = 10;
    public bool BlockClipboard { get; set; }
    public bool BlockDrives { get; set; }
    public bool BlockPrinters { get; set; }
    /// <summary>Prázdné = bez časového okna.</summary>
    public string? AccessHours { get; set; }

    /// <summary>
    /// True when either the per-client RecordSessions switch or the RecordingRequired policy is
    /// set; it is computed, so it is kept out of JSON.
    /// </summary>
    [JsonIgnore] public bool Records => RecordSessions || RecordingRequired;
    /// <summary>Vyžadovat záznam session.</summary>
    public bool RecordingRequired { get; set; }
    public bool AllowRdpWithoutNla { get; set; }
    public bool RequireConnectCode { get; set; }
    public bool RequireEntraMfa { get; set; }
    public bool RequireClientPassword { get; set; }
    /// <summary>
    /// Optional; when present PolicySignature appends its string form after a pipe, and PolicyOnly
    /// carries it over as it is.
    /// </summary>
    public ConcurrencyPolicy? Concurrency { get; set; }

    /// <summary>Kopie nese jen politiky, bez kontaktních a účetních údajů.</summary>
    public ClientInfo PolicyOnly() => new()
    {
        ConnectOnlyPasswords = ConnectOnlyPasswords, BrokerOnly = BrokerOnly,
        RequireConnectReason = RequireConnectReason, RequireWorkNote = RequireWorkNote,
        NoAiSummaries = NoAiSummaries,
        RecordSessions = RecordSessions, RecordFps = RecordFps,
        BlockClipboard = BlockClipboard, BlockDrives = BlockDrives, BlockPrinters = BlockPrinters,
        AccessHours = AccessHours, RecordingRequired = RecordingRequired,
        AllowRdpWithoutNla = AllowRdpWithoutNla, RequireConnectCode = RequireConnectCode,
        RequireClientPassword = RequireClientPassword, BackupWarnHours = BackupWarnHours,
        RequireEntraMfa = RequireEntraMfa, Concurrency = Concurrency
    };

    /// <summary>
    /// Podpis bezpečnostních politik pro porovnání dvou verzí. Účetní pole jej neovlivňují.
    /// </summary>
    [JsonIgnore]
    public string PolicySignature =>
        $"{ConnectOnlyPasswords}|{BrokerOnly}|{BlockClipboard}|{BlockDrives}|{BlockPrinters}|" +
        $"{RecordingRequired}|{ClientPolicy.NormalizeHours(AccessHours)}|{AllowRdpWithoutNla}|" +
        $"{RequireConnectCode}|{RequireClientPassword}|{RequireEntraMfa}" +
        (Concurrency is { } c ? $"|{c}" : "");

    /// <summary>Účetní pole klienta.</summary>
    public decimal? HourlyRate { get; set; }
    public decimal? MonthlyHoursBudget { get; set; }
    /// <summary>
    /// Alert percentage shown next to MonthlyHoursBudget in Fields, defaulting to 80; a JSON
    /// document without it restores that default on read.
    /// </summary>
    public int BudgetAlertPercent { get; set; } = 80;
    public string? Currency { get; set; }
    /// <summary>
    /// Rounding step in minutes for BillableDuration; zero or less skips rounding there and hides
    /// the row in Fields.
    /// </summary>
    public int BillingRoundMinutes { get; set; }
    /// <summary>
    /// Floor in minutes applied before rounding; with a non-negative actual time, zero or less
    /// leaves it unchanged, and Fields hides the row.
    /// </summary>
    public int BillingMinimumMinutes { get; set; }
    /// <summary>Po kolika hodinách bez zálohy upozornit; 0 a méně = vypnuto.</summary>
    public int? BackupWarnHours { get; set; }

    public ClientOwners? Owners { get; set; }
    /// <summary>
    /// Fields shows null as no value, zero or less as switched off, and a positive number as a
    /// pluralized day count; PolicyOnly does not copy it.
    /// </summary>
    public int? PasswordMaxAgeDays { get; set; }
    public string? PasswordOwnerLogin { get; set; }

    /// <summary>Účtovaný čas z odpracovaného času: minimální doba a zaokrouhlení nahoru.</summary>
    public TimeSpan BillableDuration(TimeSpan actual)
    {
        // Minimum first, rounding second: 7.5 actual minutes with a 15-minute minimum and
        // 10-minute rounding gives 15 from the max, and rounding lifts it to 20.
        var minutes = Math.Max(actual.TotalMinutes, BillingMinimumMinutes);
        // Rounding to six decimals before Math.Ceiling drops floating-point residue from
        // TotalMinutes. A value such as 30.0000000001 then counts as 30 and stays 30 with
        // 10-minute rounding instead of jumping to 40.
        if (BillingRoundMinutes > 0)
            minutes = Math.Ceiling(Math.Round(minutes, 6) / BillingRoundMinutes) * BillingRoundMinutes;
        return TimeSpan.FromMinutes(minutes);
    }

    /// <summary>
    /// Shared by ToJson and FromJson so both sides agree on enums as name strings; null properties
    /// are skipped on write and keep their defaults on read.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    public static ClientInfo FromJson(string? json)
    {
        // Blank input, a JSON null literal and malformed JSON all yield a default ClientInfo
        // instead of an exception, so callers get an object in each of these cases.
        if (string.IsNullOrWhiteSpace(json)) return new ClientInfo();
        try { return JsonSerializer.Deserialize<ClientInfo>(json, JsonOptions) ?? new ClientInfo(); }
        catch (JsonException) { return new ClientInfo(); }
    }

    /// <summary>
    /// Lokalizovaný přehled polí klienta.
    /// </summary>
    public System.Collections.Generic.IEnumerable<(string Label, string? Value)> Fields()
    {
        // The iterator body starts on first enumeration, so the yes and no texts are looked up
        // then, once per enumeration, and reused by the YesNo local function.
        var yes = L.T("common.yes");
        var no = L.T("common.no");
        yield return (L.T("core.client.field.fullName"), FullName);
        yield return (L.T("core.client.field.taxId"), TaxId);
        yield return (L.T("core.client.field.address"), Address);
        yield return (L.T("core.client.field.phone"), Phone);
        yield return (L.T("core.client.field.email"), Email);
        yield return (L.T("core.client.field.website"), Website);
        yield return (L.T("core.client.field.accountManager"), AccountManager);
        yield return (L.T("core.client.field.status"), new UI.EnumDescriptionConverter(typeof(ClientStatus)).ConvertToString(Status));
        yield return (L.T("core.client.field.contract"), Contract);
        yield return (L.T("core.client.field.supportHours"), SupportHours);
        yield return (L.T("core.client.field.systems"), Systems);
        yield return (L.T("core.client.field.tags"), Tags);
        yield return (L.T("core.client.field.requireConnectReason"), YesNo(RequireConnectReason));
        yield return (L.T("core.client.field.requireWorkNote"), YesNo(RequireWorkNote));
        yield return (L.T("core.client.field.connectOnlyPasswords"), YesNo(ConnectOnlyPasswords));
        // When recording is on, the row shows the clamped frame rate, and otherwise the plain no
        // text; RecordingRequired has its own row further down.
        yield return (L.T("core.client.field.recordSessions"), RecordSessions
            ? L.F("core.client.value.recordingOn", ("fps", SessionRecording.ClampFps(RecordFps))) : no);
        yield return (L.T("core.client.field.brokerOnly"), YesNo(BrokerOnly));
        yield return (L.T("core.client.field.clipboard"), L.T(BlockClipboard ? "core.client.value.blockedOne" : "core.client.value.allowedOne"));
        yield return (L.T("core.client.field.drives"), L.T(BlockDrives ? "core.client.value.blockedMany" : "core.client.value.allowedMany"));
        yield return (L.T("core.client.field.printers"), L.T(BlockPrinters ? "core.client.value.blockedMany" : "core.client.value.allowedMany"));
        yield return (L.T("core.client.field.accessHours"), AccessHours);
        yield return (L.T("core.client.field.recordingRequired"), YesNo(RecordingRequired));
        yield return (L.T("core.client.field.rdpWithoutNla"), AllowRdpWithoutNla ? L.T("core.client.value.allowedMany") : no);
        yield return (L.T("core.client.field.connectCode"), YesNo(RequireConnectCode));
        yield return (L.T("core.client.field.clientPassword"), RequireClientPassword ? L.T("core.client.value.required") : no);
        // Format 0.## drops trailing zeros, so 12.50 with EUR gives "12.5 EUR"; Trim removes the
        // trailing space when Currency is null.
        yield return (L.T("core.client.field.hourlyRate"), HourlyRate is null ? null : $"{HourlyRate:0.##} {Currency}".Trim());
        yield return (L.T("core.client.field.monthlyBudget"), MonthlyHoursBudget is null ? null : L.F("core.client.value.budget", ("budget", MonthlyHoursBudget.Value), ("percent", BudgetAlertPercent)));
        yield return (L.T("core.client.field.roundMinutes"), BillingRoundMinutes <= 0 ? null : BillingRoundMinutes.ToString());
        yield return (L.T("core.client.field.minimumMinutes"), BillingMinimumMinutes <= 0 ? null : BillingMinimumMinutes.ToString());
        // Null means unset and gives no value, zero or less shows the warning as off, and any
        // positive count is shown as hours.
        yield return (L.T("remote.backup.cardField"), BackupWarnHours switch
        {
            null => null,
            <= 0 => L.T("remote.backup.cardOff"),
            int hours => L.F("remote.backup.cardHours", ("hours", hours)),
        });
        yield return (L.T("rotation.card.maxAge"), PasswordMaxAgeDays switch
        {
            null => null,
            <= 0 => L.T("rotation.card.maxAgeOff"),
            int d => L.N("rotation.card.maxAgeDays", d),
        });
        yield return (L.T("rotation.card.owner"), PasswordOwnerLogin);
        // Local helper for the boolean rows; it captures the yes and no texts read at the start of
        // the iterator.
        string? YesNo(bool value) => value ? yes : no;
    }
}

/// <summary>
/// One stored item of a client, linked by ClientId, ordered by SortOrder, and holding a title,
/// login, SecretEnc, contact fields and a validity date.
/// </summary>
public sealed class ClientItem
{
    /// <summary>
    /// Each new instance gets a fresh GUID string; a deserializer that sets Id from data replaces
    /// it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string ClientId { get; set; } = "";
    public ClientItemCategory Category { get; set; }
    public string Title { get; set; } = "";
    public string? Login { get; set; }
    public string? SecretEnc { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    /// <summary>
    /// Free text read by ExpiresSoon with DateTime.TryParse under the current culture: null or
    /// unparseable text gives false, and any date up to 30 days ahead gives true, past dates
    /// included.
    /// </summary>
    public string? ValidUntil { get; set; }
    public string? Description { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// Copy keeps this value as it is, so a copy still carries the number of the item it came from.
    /// </summary>
    public int Version { get; set; }
    public string? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }

    /// <summary>Lokalizovaný popisek kategorie z [Description] enumu.</summary>
    [JsonIgnore]
    public string CategoryName =>
        new UI.EnumDescriptionConverter(typeof(ClientItemCategory)).ConvertToString(Category) ?? Category.ToString();

    /// <summary>Platnost končí do měsíce (nebo už nastala) — kandidát na obnovu.</summary>
    [JsonIgnore]
    public bool ExpiresSoon => DateTime.TryParse(ValidUntil, out var d) && d.Date <= DateTime.Today.AddDays(30);

    /// <summary>Mělká kopie včetně původní Version.</summary>
    public ClientItem Copy() => (ClientItem)MemberwiseClone();
}
