/*
 * Defines records for remote disks and sessions, plus a parser that turns PowerShell JSON output
 * into lists of services, processes, events and disks, and turns quser text lines into sessions.
 * Items first reduces the JSON root to a flat list of elements. Each typed method then reads
 * properties through Str, Num or Date, drops entries without a name and sorts the result. Those
 * helpers all look properties up through TryGet, which treats a JSON null as missing so the
 * callers' fallbacks apply. Sessions works on plain text lines with regular expressions instead of
 * JSON.
 */
using System.Text.Json;
using RDPConnManager.Localization;
using System.Text.RegularExpressions;

namespace RDPConnManager.Models;

/// <summary>Pojedyncza partycja dysku zdalnego systemu.</summary>
public sealed record RemoteDisk(string Name, string? Label, string? FileSystem, double SizeGb, double FreeGb)
{
    /// <summary>Wolne miejsce w procentach.</summary>
    public double FreePercent => SizeGb <= 0 ? 0 : Math.Round(FreeGb * 100.0 / SizeGb, 1);

    /// <summary>Mało wolnego miejsca (poniżej 10%) — sygnał ostrzegawczy.</summary>
    public bool IsLow => SizeGb > 0 && FreePercent < 10;
}

/// <summary>Sesja użytkownika w systemie zdalnym (wiersz wyjścia quser).</summary>
public sealed record RemoteSession(
    string User, string? SessionName, int Id, string State, string? Idle,
    string? LogonTime, bool Current)
{
    /// <summary>
    /// The state must start with "Activ" or "Aktyw", compared case-insensitively; any other state
    /// counts as inactive, and StateText then shows the disconnected label.
    /// </summary>
    public bool IsActive => State.StartsWith("Activ", StringComparison.OrdinalIgnoreCase)
                         || State.StartsWith("Aktyw", StringComparison.OrdinalIgnoreCase);

    public string StateText => IsActive ? L.T("core.remoteTools.session.active") : L.T("core.remoteTools.session.disconnected");
}

/// <summary>
/// Konwersja surowego JSON-a z PowerShell (wyjście zdalnej komendy) na modele zdalnych narzędzi.
/// Parsowanie celowo odporne: pojedynczy obiekt (a nie tablica) oraz brakujące właściwości są
/// akceptowane, a elementy bez nazwy są pomijane.
/// </summary>
public static class RemoteToolsParser
{
    /// <summary>
    /// Web defaults match property names case-insensitively. Numbers may also be read from quoted
    /// strings, and null properties are left out when writing.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Wynik ConvertTo-Json w PowerShell: null, pojedynczy obiekt lub tablica.
    /// Zwraca jednolitą listę elementów (pustą przy null lub pustym wejściu).
    /// </summary>
    public static List<JsonElement> Items(string? json)
    {
        // Empty or whitespace input returns an empty list without parsing; any other text that is
        // not valid JSON makes JsonDocument.Parse throw.
        if (string.IsNullOrWhiteSpace(json)) return [];
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Elements are cloned because the document is disposed when the method returns. Null array
        // entries are dropped, and any non-array, non-null root becomes a one-element list.
        return root.ValueKind switch
        {
            JsonValueKind.Array => root.EnumerateArray()
                .Where(e => e.ValueKind != JsonValueKind.Null)
                .Select(e => e.Clone()).ToList(),
            JsonValueKind.Null => [],
            _ => [root.Clone()]
        };
    }

    /// <summary>
    /// DisplayName falls back to Name, then to an empty string, so sorting never meets a null.
    /// </summary>
    public static List<RemoteService> Services(string? json)
        => Items(json)
            .Select(e => new RemoteService(
                Str(e, "Name") ?? "", Str(e, "DisplayName") ?? Str(e, "Name") ?? "",
                Str(e, "State") ?? "", Str(e, "StartMode") ?? "", Str(e, "Account")))
            .Where(s => s.Name.Length > 0)
            .OrderBy(s => s.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>
    /// A missing Id or SessionId becomes 0 and an empty User becomes null. A missing Cpu stays null
    /// but sorts as 0, so Cpu 5 comes before a null Cpu, and ties are ordered by memory, largest
    /// first.
    /// </summary>
    public static List<RemoteProcess> Processes(string? json)
        => Items(json)
            .Select(e => new RemoteProcess(
                Str(e, "Name") ?? "", (int)(Num(e, "Id") ?? 0),
                Num(e, "Cpu"), Num(e, "MemoryMb") ?? 0,
                Str(e, "User") is { Length: > 0 } u ? u : null,
                (int)(Num(e, "SessionId") ?? 0)))
            .Where(p => p.Name.Length > 0)
            .OrderByDescending(p => p.Cpu ?? 0).ThenByDescending(p => p.MemoryMb).ToList();

    /// <summary>
    /// An unreadable Time becomes DateTime.MinValue, so such events sort last. Events are not
    /// filtered on any field.
    /// </summary>
    public static List<RemoteEvent> Events(string? json)
        => Items(json)
            .Select(e => new RemoteEvent(
                Date(e, "Time") ?? DateTime.MinValue, (int)(Num(e, "Level") ?? 0),
                Str(e, "Source") ?? "", (int)(Num(e, "EventId") ?? 0),
                (Str(e, "Message") ?? "").Trim()))
            .OrderByDescending(e => e.Time).ToList();

    public static List<RemoteDisk> Disks(string? json)
        => Items(json).Select(Disk)
            .Where(d => d.Name.Length > 0)
            .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Missing sizes become 0, which gives FreePercent 0 and IsLow false.
    /// </summary>
    internal static RemoteDisk Disk(JsonElement e)
        => new(Str(e, "Name") ?? "", Str(e, "Label"), Str(e, "FileSystem"),
               Num(e, "SizeGb") ?? 0, Num(e, "FreeGb") ?? 0);

    /// <summary>
    /// Analiza wyjścia <c>quser</c>. Kolumny oddzielone są spacjami, a kolumna
    /// SESSIONNAME może być pusta (np. przy sesji rozłączonej). Wiersz bieżącej sesji
    /// oznaczony jest znakiem > w pierwszej kolumnie.
    /// </summary>
    public static List<RemoteSession> Sessions(IEnumerable<string> lines)
    {
        var result = new List<RemoteSession>();
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();
            // After the trailing whitespace is trimmed, lines shorter than 3 characters are
            // skipped. The first character is the current-session marker column and is cut off
            // before matching.
            if (line.Length < 3) continue;
            var current = line[0] == '>';
            var body = line[1..];
            // The strict pattern lets the idle column hold two tokens separated by a single space,
            // but only if two or more spaces follow it. When the session column is blank, the
            // optional group is skipped and the ID comes straight after the user.
            var m = Regex.Match(body,
                @"^(?<user>\S.*?)\s{2,}(?:(?<session>\S+)\s+)?(?<id>\d+)\s+(?<state>\S+)\s+(?<idle>\S+(?:\s\S+)??)\s{2,}(?<logon>\S.*)$");
            // The fallback accepts single spaces between idle and logon, with a one-token idle
            // value.
            if (!m.Success)
                m = Regex.Match(body,
                    @"^(?<user>\S.*?)\s{2,}(?:(?<session>\S+)\s+)?(?<id>\d+)\s+(?<state>\S+)\s+(?<idle>\S+)\s+(?<logon>\S.*)$");
            // A line that fails both patterns is skipped. So is an ID too large for int.
            if (m.Success && int.TryParse(m.Groups["id"].Value, out var id))
                result.Add(new RemoteSession(
                    m.Groups["user"].Value.Trim(),
                    m.Groups["session"].Success ? m.Groups["session"].Value : null,
                    id, m.Groups["state"].Value,
                    m.Groups["idle"].Value.Trim(),
                    m.Groups["logon"].Value.Trim(), current));
        }
        return result;
    }

    /// <summary>
    /// Numbers and booleans come back as raw text: 12.5 gives "12.5" and true gives "true". Arrays
    /// are joined with ", ", and objects give null.
    /// </summary>
    internal static string? Str(JsonElement e, string name)
    {
        if (!TryGet(e, name, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(),
            JsonValueKind.Array => string.Join(", ", v.EnumerateArray()
                .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : x.GetRawText())),
            _ => null
        };
    }

    internal static double? Num(JsonElement e, string name)
    {
        if (!TryGet(e, name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
        // A decimal comma is replaced before the invariant parse, so "12,5" becomes 12.5.
        if (v.ValueKind == JsonValueKind.String
            && double.TryParse(v.GetString()?.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out d))
            return d;
        return null;
    }

    internal static DateTime? Date(JsonElement e, string name)
    {
        var s = Str(e, name);
        if (string.IsNullOrWhiteSpace(s)) return null;
        // ConvertTo-Json w PowerShell koduje daty jako /Date(1234567890000)/
        var net = Regex.Match(s, @"Date\((?<ms>-?\d+)");
        // A millisecond count from the Unix epoch is converted to local time. Any other text goes
        // through a round-trip parse, and only UTC results are shifted to local time.
        if (net.Success && long.TryParse(net.Groups["ms"].Value, out var ms))
            return DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
        if (!DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var dt)) return null;
        return dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt;
    }

    /// <summary>
    /// The first property whose name matches, ignoring case, wins. A non-object element, a missing
    /// property or a JSON null all return false.
    /// </summary>
    internal static bool TryGet(JsonElement e, string name, out JsonElement value)
    {
        value = default;
        if (e.ValueKind != JsonValueKind.Object) return false;
        foreach (var p in e.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = p.Value;
                return value.ValueKind != JsonValueKind.Null;
            }
        return false;
    }
}
