using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RDPConnManager.Models;

/// <summary>
/// Ocena stanu kopii zapasowych na podstawie danych inventory. Lista
/// sprawdzonych elementów trafia do okna i do eksportu, skondensowane
/// podsumowanie — do rejestru statusu. Przy BackupsChecked = false
/// podsumowanie oznacza „bez danych” (nie „brak kopii”).
/// </summary>
public static class BackupHealth
{
    /// <summary>Domyślny próg (godziny).</summary>
    public const int DefaultWarnHours = 26;

    /// <summary>
    /// Upper bound for a pinned threshold: 90 days expressed in hours (24 × 90 = 2160).
    /// </summary>
    public const int MaxWarnHours = 24 * 90;
    /// <summary>
    /// Cap on the label of the worst source written to the status summary; longer labels are cut,
    /// not rejected.
    /// </summary>
    public const int MaxWorstLength = 200;

    /// <summary>Maksymalna liczba elementów kopii odczytywanych z jednej odpowiedzi.</summary>
    public const int MaxEntries = 300;

    /// <summary>
    /// Efektywny próg (godziny) dla klienta: wartość przypięta w kliencie,
    /// klamrowana do 0..2160 h; bez niej — próg domyślny. 0 wyłącza alarm kopii.
    /// </summary>
    public static int WarnHoursFor(ClientInfo? client)
        => client?.BackupWarnHours is { } pinned
            ? Math.Clamp(pinned, 0, MaxWarnHours)
            : DefaultWarnHours;

    /// <summary>
    /// Analiza tablicy JSON w listę elementów kopii; odporna na
    /// niekompletne/brakujące pola.
    /// </summary>
    public static List<InventoryBackup> Parse(string? json)
        => RemoteToolsParser.Items(json)
            .Select(FromElement)
            .Where(b => b.Source.Length > 0)
            .Take(MaxEntries)
            .ToList();

    /// <summary>
    /// Elementy kopii z gotowego elementu JSON: tablica albo pojedynczy obiekt.
    /// </summary>
    internal static List<InventoryBackup> FromJson(JsonElement e)
    {
        // Non-object array items are dropped here; any other kind (string, null, number) yields an
        // empty list rather than throwing.
        IEnumerable<JsonElement> items = e.ValueKind == JsonValueKind.Array
            ? e.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object)
            : e.ValueKind == JsonValueKind.Object ? new[] { e } : Enumerable.Empty<JsonElement>();
        // Entries without a Source are discarded before the MaxEntries cap, so blank items never
        // use up the 300 slots.
        return items.Select(FromElement).Where(b => b.Source.Length > 0)
            .Take(MaxEntries).ToList();
    }

    private static InventoryBackup FromElement(JsonElement e)
    {
        // Empty or missing fields become null after trimming; a whitespace-only value trims to ""
        // rather than null.
        string? Str(string name)
        {
            string? v = RemoteToolsParser.Str(e, name);
            return v is { Length: > 0 } ? v.Trim() : null;
        }
        string? message = Str("Message");
        // Long messages are cut to 500 characters plus an ellipsis, giving at most 501 characters.
        if (message is { Length: > 500 }) message = message[..500] + "…";
        return new InventoryBackup
        {
            Source = Str("Source") ?? "",
            Name = Str("Name"),
            Instance = Str("Instance"),
            LastSuccess = Iso(Str("LastSuccess")),
            LastRun = Iso(Str("LastRun")),
            LastResult = Str("LastResult"),
            Message = message,
            RecoveryModel = Str("RecoveryModel")?.ToUpperInvariant(),
            LastFull = Iso(Str("LastFull")),
            LastDiff = Iso(Str("LastDiff")),
            LastLog = Iso(Str("LastLog"))
        };
    }

    // Daty z kolektora (ISO albo „/Date(ms)/") zapisywane jednolicie
    // w formacie roundtrip "o" w UTC; daty sprzed roku 2000 są pomijane.
    private static string? Iso(string? text)
    {
        // Blank input yields null, so a missing date behaves the same as an unparsable one.
        if (string.IsNullOrWhiteSpace(text)) return null;
        DateTime? parsed = null;
        // „/Date(ms)/" — milisekundy od epoki Unix, UTC.
        Match ms = Regex.Match(text, @"Date\((?<ms>-?\d+)");
        // The "/Date(ms)/" form takes precedence; for example "/Date(946684800000)/" becomes
        // 2000-01-01T00:00:00.0000000Z. Negative values parse but fall before 2000 and are
        // dropped.
        if (ms.Success && long.TryParse(ms.Groups["ms"].Value, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out long epoch))
            parsed = DateTimeOffset.FromUnixTimeMilliseconds(epoch).UtcDateTime;
        else if (DateTime.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dt))
            parsed = dt;
        // Dates before 2000 (including DateTime.MinValue-like placeholders) are treated as absent.
        return parsed is { Year: >= 2000 } value
            ? value.ToString("o", CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// All stored dates go through the same parser as the status register, so comparisons here and
    /// in StateOf agree.
    /// </summary>
    private static DateTime? Utc(string? iso) => InventoryStatus.ParseUtc(iso);

    /// <summary>
    /// Only these recovery models require a log backup; RecoveryModel was upper-cased at parse
    /// time, so the comparison is exact.
    /// </summary>
    private static bool NeedsLog(InventoryBackup b)
        => b.RecoveryModel is "FULL" or "BULK_LOGGED";

    /// <summary>
    /// Stan jednej kopii: nieodczytane (Unavailable) → null; niepowodzenie →
    /// błąd, chyba że ostatnia udana kopia jest nowsza od ostatniej próby;
    /// SQL — nowsza z pełnej/różnicowej, a przy FULL/BULK_LOGGED wymagany jest
    /// też log i ograniczeniem jest starszy z nich; brak udanej kopii — Missing.
    /// </summary>
    private static (DateTime? LastSuccess, bool Failed, bool Missing, BackupLimit Limit)?
        Assess(InventoryBackup b)
    {
        // Unavailable means the source could not be read; returning null keeps it out of both
        // evaluation and the summary counts.
        if (b.LastResult == "Unavailable") return null;
        if (b.Source == "SQL")
        {
            DateTime? full = Utc(b.LastFull), diff = Utc(b.LastDiff), log = Utc(b.LastLog);
            // The newer of full and diff is taken, but a diff without any full backup counts as no
            // backup.
            DateTime? current = full is null ? null
                : (diff ?? full.Value) > full.Value ? diff!.Value : full.Value;
            if (current is null) return (null, false, true, BackupLimit.Full);
            if (!NeedsLog(b)) return (current, false, false, BackupLimit.Full);
            // FULL/BULK_LOGGED with no log counts as Missing even though a full backup exists.
            if (log is null) return (current, false, true, BackupLimit.Log);
            // The older of log and full/diff limits freshness, so a stale log makes the whole
            // database stale.
            return log < current
                ? (log, false, false, BackupLimit.Log)
                : (current, false, false, BackupLimit.Full);
        }
        DateTime? lastSuccess = Utc(b.LastSuccess);
        // Failed only if the last run is not older than the last success; a success newer than a
        // failed run clears the failure.
        bool failed = b.LastResult == "Failed"
            && (lastSuccess is not { } success || Utc(b.LastRun) is not { } run || run >= success);
        // A failed item is never also reported as Missing.
        return (lastSuccess, failed, !failed && lastSuccess is null, BackupLimit.None);
    }

    /// <summary>
    /// Ocena pojedynczej kopii: Failed → Missing → Stale → Ok;
    /// Unavailable albo wyłączony próg → None.
    /// </summary>
    public static BackupCheck Evaluate(InventoryBackup b, DateTime referenceUtc, int warnHours)
    {
        (DateTime? LastSuccess, bool Failed, bool Missing, BackupLimit Limit)? assessed = Assess(b);
        // Unreadable items get state None with no dates, so they sort last in the list.
        if (assessed is not { } a)
            return new BackupCheck(b, BackupState.None, null, null, BackupLimit.None);
        // Age is rounded to 0.1 h and floored at 0 so clock skew never produces negative hours.
        double? hours = a.LastSuccess is { } value
            ? Math.Max(0, Math.Round((referenceUtc - value).TotalHours, 1))
            : null;
        // Order matters: a threshold of 0 hides every alarm, Failed outranks Missing, and Missing
        // outranks Stale. Comparing null hours is false, so null never counts as Stale.
        BackupState state = warnHours <= 0 ? BackupState.None
            : a.Failed ? BackupState.Failed
            : a.Missing ? BackupState.Missing
            : hours > warnHours ? BackupState.Stale
            : BackupState.Ok;
        return new BackupCheck(b, state, a.LastSuccess, hours, a.Limit);
    }

    /// <summary>Oceń wszystkie kopie (porównanie do godziny zebrania).</summary>
    public static List<BackupCheck> Evaluate(InventoryData data, DateTime? collectedUtc,
        int warnHours)
    {
        // Age is measured against the collection time, so old inventory data does not age further
        // when viewed later.
        DateTime reference = collectedUtc ?? DateTime.UtcNow;
        return data.Backups
            .Select(b => Evaluate(b, reference, warnHours))
            .OrderByDescending(c => c.State)
            .ThenBy(c => c.LastSuccessUtc ?? DateTime.MinValue)
            .ThenBy(c => c.Label, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Kondensat do rejestru statusu i wiersza raportu.
    /// BackupsChecked == false → brak liczby źródeł.
    /// </summary>
    public static BackupSummary Summarize(InventoryData data)
    {
        // No check performed gives null sources, which differs from 0 (checked, nothing usable).
        if (!data.BackupsChecked)
            return new BackupSummary(null, null, 0, 0, null);
        List<(InventoryBackup Item, (DateTime? LastSuccess, bool Failed, bool Missing, BackupLimit Limit) Status)> usable =
            data.Backups.Select(b => (Item: b, Status: Assess(b)))
                .Where(x => x.Status is not null)
                .Select(x => (x.Item, x.Status!.Value))
                .ToList();
        // Every item was Unavailable: zero sources, which StateOf maps to None.
        if (usable.Count == 0)
            return new BackupSummary(0, null, 0, 0, null);
        // DefaultIfEmpty yields default(DateTime) when no item has a success, and this is written
        // out as null.
        DateTime oldest = usable
            .Where(x => x.Status.LastSuccess is not null)
            .Select(x => x.Status.LastSuccess!.Value)
            .DefaultIfEmpty()
            .Min();
        // Worst is the first failed item, then missing, then the oldest success; items with no
        // date sort as the oldest.
        string worst = usable
            .OrderByDescending(x => x.Status.Failed)
            .ThenByDescending(x => x.Status.Missing)
            .ThenBy(x => x.Status.LastSuccess ?? DateTime.MinValue)
            .First().Item.Label;
        // Truncation keeps the status register within its field limit.
        if (worst.Length > MaxWorstLength) worst = worst[..MaxWorstLength];
        return new BackupSummary(
            usable.Count,
            oldest == default ? null : oldest.ToString("o", CultureInfo.InvariantCulture),
            usable.Count(x => x.Status.Failed),
            usable.Count(x => x.Status.Missing),
            worst);
    }

    /// <summary>
    /// Stan kopii na podstawie kondensatu rejestru: None przy braku źródeł
    /// lub wyłączonym progu; brak ostatniej udanej kopii — Missing;
    /// kopia starsza niż próg — Stale.
    /// </summary>
    public static BackupState StateOf(InventoryStatus? status, int warnHours)
    {
        // Zero or unknown sources, or a disabled threshold, give None before any counters are
        // looked at.
        if (status is not { BackupSources: > 0 } || warnHours <= 0)
            return BackupState.None;
        if (status.BackupFailed is > 0) return BackupState.Failed;
        if (status.BackupMissing is > 0) return BackupState.Missing;
        // Sources exist but no success date is recorded, which is treated as Missing.
        if (Utc(status.BackupLastSuccess) is not { } success) return BackupState.Missing;
        // Unlike Evaluate, age here is not rounded, so a value just above the threshold becomes
        // Stale.
        return (((status.CollectedUtc ?? DateTime.UtcNow) - success).TotalHours > warnHours)
            ? BackupState.Stale
            : BackupState.Ok;
    }

    /// <summary>
    /// Efektywny próg (godziny) dla rejestru statusu: wartość ze statusu
    /// wygrywa; bez niej — WarnHoursFor(client).
    /// </summary>
    public static int WarnHoursFor(InventoryStatus? status, ClientInfo? client)
        => status?.BackupWarnHours is { } pinned
            ? Math.Clamp(pinned, 0, MaxWarnHours)
            : WarnHoursFor(client);

    /// <summary>Tekst kompaktowy dla raportu CSV (kolumna Backup).</summary>
    public static string ReportText(BackupState state, bool disabled) => disabled
        ? "wyłączone"
        : state switch
        {
            BackupState.Failed => "błąd",
            BackupState.Missing => "brak",
            BackupState.Stale => "nieaktualna",
            BackupState.Ok => "ok",
            _ => "nieznany"
        };

    /// <summary>Zlokalizowany opis stanu kopii.</summary>
    public static string Describe(Localizer l, InventoryStatus s, BackupState state, int hours)
    {
        // "?" marks a missing worst-source label and "—" a missing last success date in the
        // localized text.
        string source = s.BackupWorst ?? "?";
        string last = InventoryStatus.ParseUtc(s.BackupLastSuccess)?.ToLocalTime()
            .ToString("g", l.Culture) ?? "—";
        string collected = s.CollectedUtc?.ToLocalTime().ToString("g", l.Culture) ?? "?";
        string textKey = state switch
        {
            BackupState.Failed => "remote.backup.describe.failed",
            BackupState.Missing => "remote.backup.describe.missing",
            BackupState.Stale => "remote.backup.describe.stale",
            _ => "remote.backup.describe.ok"
        };
        // Hours are passed in invariant format and any missing counters as 0, so the template
        // always gets numbers.
        return l.F(textKey,
            ("source", source), ("last", last),
            ("hours", hours.ToString(CultureInfo.InvariantCulture)),
            ("collected", collected), ("failed", s.BackupFailed ?? 0),
            ("missing", s.BackupMissing ?? 0));
    }
}
