/*
 * Converts between CrowdSec LAPI JSON and the app's models. The parsers read alert arrays
 * leniently through the small helpers Str, Long, Bool and Empty, which yield null, 0 or false for
 * missing or mistyped fields, so a partial alert still produces an entry. Only malformed JSON
 * throws, and it does so through Parse. ParseActiveDecisions works out each decision's end time
 * and drops expired or simulated ones. BuildBanAlert writes the POST body for a manual ban tagged
 * with RcmOrigin. Go-style durations are read by ParseGoDuration and written by FormatGoDuration.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using RDPConnManager.Models;

namespace RDPConnManager.Security;

/// <summary>Převody odpovědí a požadavků CrowdSec Local API (LAPI): výpisy alertů, rozhodnutí a zápis banu.</summary>
public static partial class CrowdSecLapi
{
	/// <summary>Hodnota pole <c>origin</c> zapisovaná u všech rozhodnutí, která RDPConnManager vydává.
	/// Podle ní poznáme vlastní bany v přehledu (protistrana <c>cscli</c> má <c>cscli</c>, <c>CAPI</c> atd.).</summary>
	public const string RcmOrigin = "rcm";

	/// <summary>
	/// Matches each number-unit pair; "ms" is listed before "m" and "s", so "5ms" is not split into
	/// minutes and seconds.
	/// </summary>
	[GeneratedRegex(@"(\d+(?:\.\d+)?)(ns|us|µs|ms|s|m|h)")]
	private static partial Regex GoDurationPart();

	/// <summary>
	/// Accepts text only if it consists entirely of number-unit pairs, optionally led by '-'; stray
	/// characters make ParseGoDuration return null.
	/// </summary>
	[GeneratedRegex(@"^-?((\d+(?:\.\d+)?)(ns|us|µs|ms|s|m|h))+$")]
	private static partial Regex GoDurationWhole();

	/// <summary>Parsuje dobu ve formátu Go (<c>4h53m3.5s</c>); nerozpoznaný text vrací <c>null</c>.</summary>
	public static TimeSpan? ParseGoDuration(string? text)
	{
		if (string.IsNullOrWhiteSpace(text))
			return null;
		text = text.Trim();
		// A bare "0" has no unit and would fail the whole-text regex, so it is handled here.
		if (text is "0" or "0s")
			return TimeSpan.Zero;
		if (!GoDurationWhole().IsMatch(text))
			return null;
		double ms = 0;
		// "4h53m3.5s" sums 14400000 + 3180000 + 3500 = 17583500 ms, i.e. 4:53:03.5.
		foreach (Match m in GoDurationPart().Matches(text))
		{
			double value = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
			ms += m.Groups[2].Value switch
			{
				"h" => value * 3600000,
				"m" => value * 60000,
				"s" => value * 1000,
				"ms" => value,
				"us" or "µs" => value / 1000,
				_ => value / 1000000,
			};
		}
		// The part regex never captures the sign, so a leading '-' is applied to the total.
		return TimeSpan.FromMilliseconds(text.StartsWith('-') ? -ms : ms);
	}

	/// <summary>Doba platnosti banu ve formátu Go (<c>30m</c>, <c>1h</c>).</summary>
	public static string FormatGoDuration(TimeSpan duration)
		=> duration.TotalMinutes % 60 != 0
			? $"{(long)Math.Ceiling(duration.TotalMinutes)}m"
			: $"{(long)duration.TotalHours}h";

	/// <summary>Přepočítá odpověď <c>GET /v1/alerts</c> na alerty, od nejnovějšího.</summary>
	public static List<CrowdSecAlert> ParseAlerts(string json)
	{
		List<CrowdSecAlert> alerts = [];
		using JsonDocument doc = Parse(json);
		// A non-array root, such as an object, yields an empty list.
		if (doc.RootElement.ValueKind != JsonValueKind.Array)
			return alerts;
		foreach (JsonElement a in doc.RootElement.EnumerateArray())
		{
			// A missing source becomes default(JsonElement), which Str treats as absent, so the
			// fields built from it fall back to "" or null.
			JsonElement source = a.TryGetProperty("source", out JsonElement s) && s.ValueKind == JsonValueKind.Object ? s : default;
			// Origin is taken from the first decision whatever its type.
			List<JsonElement> decisions = Decisions(a).ToList();
			// Banned needs a non-simulated decision of type "ban", matched case-insensitively;
			// FirstOrDefault otherwise returns an Undefined element, which makes Banned false.
			JsonElement ban = decisions.FirstOrDefault(d => string.Equals(Str(d, "type"), "ban", StringComparison.OrdinalIgnoreCase) && !Bool(d, "simulated"));
			alerts.Add(new CrowdSecAlert
			{
				Id = Long(a, "id"),
				CreatedAt = Iso(Str(a, "created_at") ?? Str(a, "start_at")) ?? "",
				Source = SourceValue(source),
				Scope = Str(source, "scope") ?? "",
				Country = Empty(Str(source, "cn")),
				AsName = Empty(Str(source, "as_name")),
				AsNumber = Empty(Str(source, "as_number")),
				Scenario = Str(a, "scenario") ?? "",
				Message = Str(a, "message"),
				EventsCount = (int)Long(a, "events_count"),
				Banned = ban.ValueKind == JsonValueKind.Object,
				Origin = decisions.Count > 0 ? Str(decisions[0], "origin") : null,
				Simulated = Bool(a, "simulated"),
			});
		}
		// CreatedAt is fixed-format UTC text, so ordinal order is chronological; unparseable times
		// become "" and sort last, and ties go by Id descending.
		return alerts.OrderByDescending(a => a.CreatedAt, StringComparer.Ordinal).ThenByDescending(a => a.Id).ToList();
	}

	/// <summary>Přepočítá aktivní rozhodnutí (<c>GET /v1/alerts?has_active_decision=true</c>) na
	/// plochý seznam; simulovaná a již vypršelá rozhodnutí vynechá.</summary>
	public static List<CrowdSecDecision> ParseActiveDecisions(string json, DateTime nowUtc)
	{
		// Keyed by decision id, so a decision repeated under several alerts is kept once, and the
		// last one seen wins.
		Dictionary<long, CrowdSecDecision> byId = [];
		using JsonDocument doc = Parse(json);
		if (doc.RootElement.ValueKind != JsonValueKind.Array)
			return [];
		foreach (JsonElement a in doc.RootElement.EnumerateArray())
		{
			JsonElement source = a.TryGetProperty("source", out JsonElement s) && s.ValueKind == JsonValueKind.Object ? s : default;
			foreach (JsonElement d in Decisions(a))
			{
				if (Bool(d, "simulated"))
					continue;
				// Pole until se bere jako UTC i bez označení zóny; chybí-li nebo je neplatné,
				// dopočte se konec z nowUtc a zbývající doby v poli duration.
				DateTime until;
				// An until value dated year 2000 or earlier is ignored, and the end time is taken
				// from duration instead.
				if (Str(d, "until") is { } u && DateTimeOffset.TryParse(u, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset utcUntil) && utcUntil.Year > 2000)
					until = utcUntil.UtcDateTime;
				else if (ParseGoDuration(Str(d, "duration")) is { } left)
					until = nowUtc + left;
				else
					continue;
				// Decisions that have already ended are dropped.
				if (until <= nowUtc)
					continue;
				long id = Long(d, "id");
				byId[id] = new CrowdSecDecision
				{
					Id = id,
					AlertId = Long(a, "id"),
					Value = Str(d, "value") ?? SourceValue(source),
					Scope = Str(d, "scope") ?? "",
					Type = Str(d, "type") ?? "",
					Origin = Str(d, "origin") ?? "",
					Scenario = Str(d, "scenario") ?? Str(a, "scenario") ?? "",
					Until = until.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
					Country = Empty(Str(source, "cn")),
					AsName = Empty(Str(source, "as_name")),
				};
			}
		}
		// Fixed-format UTC strings make this ordinal sort chronological: the latest end comes
		// first, with ties ordered by value.
		return byId.Values.OrderByDescending(d => d.Until, StringComparer.Ordinal).ThenBy(d => d.Value, StringComparer.Ordinal).ToList();
	}

	/// <summary>Počet smazaných rozhodnutí z odpovědi <c>DELETE /v1/decisions</c>.</summary>
	public static int ParseDeleted(string json)
	{
		using JsonDocument doc = Parse(json);
		// nbDeleted is accepted as a JSON number or a numeric string; anything else counts as 0.
		return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("nbDeleted", out JsonElement n)
			? n.ValueKind switch
			{
				JsonValueKind.String when int.TryParse(n.GetString(), CultureInfo.InvariantCulture, out int v) => v,
				JsonValueKind.Number when n.TryGetInt32(out int v) => v,
				_ => 0,
			}
			: 0;
	}

	/// <summary>Tělo ručního banu pro <c>POST /v1/alerts</c>. LAPI ban vytvoří z pole
	/// <c>decisions</c>; bez něj by šlo jen o alert bez rozhodnutí.</summary>
	public static string BuildBanAlert(string value, bool isRange, TimeSpan duration, string reason, string actor, DateTime nowUtc)
	{
		string scope = isRange ? "Range" : "Ip";
		string when = nowUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
		// 90 minutes gives "90m", 2 hours gives "2h", and 45 seconds rounds up to "1m".
		string goDuration = FormatGoDuration(duration);
		// The body is a list of alerts with one entry; its source fills either ip or range
		// according to isRange and leaves the other empty.
		Dictionary<string, object?>[] alert =
		[
			new()
			{
				["scenario"] = reason,
				["scenario_hash"] = "",
				["scenario_version"] = "",
				["message"] = $"{actor} (RDPConnManager): ban {scope} {value} for {goDuration}: {reason}",
				["events_count"] = 1,
				["start_at"] = when,
				["stop_at"] = when,
				["capacity"] = 0,
				["leakspeed"] = "0",
				["simulated"] = false,
				["remediation"] = true,
				["events"] = Array.Empty<object>(),
				["source"] = new Dictionary<string, object?> { ["scope"] = scope, ["value"] = value, ["ip"] = isRange ? "" : value, ["range"] = isRange ? value : "" },
				["decisions"] = new[]
				{
					new Dictionary<string, object?> { ["duration"] = goDuration, ["type"] = "ban", ["scope"] = scope, ["value"] = value, ["origin"] = RcmOrigin, ["scenario"] = reason, ["simulated"] = false },
				},
			},
		];
		return JsonSerializer.Serialize(alert);
	}

	private static JsonDocument Parse(string json)
	{
		try
		{
			// An empty, whitespace-only or literal "null" body is read as an empty array, so
			// callers get an empty list instead of an error.
			return JsonDocument.Parse(string.IsNullOrWhiteSpace(json) || json.Trim() == "null" ? "[]" : json);
		}
		catch (JsonException ex)
		{
			// Malformed JSON is reported as a bad response.
			throw new CrowdSecException("core.crowdSec.badResponse", ex);
		}
	}

	/// <summary>
	/// A missing or non-array decisions field gives an empty sequence.
	/// </summary>
	private static IEnumerable<JsonElement> Decisions(JsonElement alert) =>
		alert.TryGetProperty("decisions", out JsonElement d) && d.ValueKind == JsonValueKind.Array ? d.EnumerateArray() : [];

	/// <summary>
	/// Prefers value, then ip, then range, and falls back to "", so the result is never null.
	/// </summary>
	private static string? SourceValue(JsonElement source) => Empty(Str(source, "value")) ?? Empty(Str(source, "ip")) ?? Empty(Str(source, "range")) ?? "";
	/// <summary>
	/// Numbers come back as their raw JSON text, e.g. as_number 12345 gives "12345"; other kinds
	/// give null.
	/// </summary>
	private static string? Str(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v) ? v.ValueKind switch { JsonValueKind.String => v.GetString(), JsonValueKind.Number => v.GetRawText(), _ => null } : null;
	/// <summary>
	/// Accepts a number or a numeric string; anything else, including values too large for Int64,
	/// gives 0.
	/// </summary>
	private static long Long(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v) ? v.ValueKind switch { JsonValueKind.Number when v.TryGetInt64(out long n) => n, JsonValueKind.String when long.TryParse(v.GetString(), CultureInfo.InvariantCulture, out long n) => n, _ => 0 } : 0;
	/// <summary>
	/// Only a literal JSON true counts; the string "true" gives false.
	/// </summary>
	private static bool Bool(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.True;
	private static string? Empty(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

	/// <summary>
	/// Turns any parseable time into UTC text at second precision; a "+02:00" offset is shifted to
	/// Z, and text without a zone is taken as UTC.
	/// </summary>
	private static string? Iso(string? text) => text is not null && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset t)
		? t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
		: null;
}
