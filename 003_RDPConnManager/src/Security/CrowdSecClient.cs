/*
 * Talks to the CrowdSec Local API as a watcher. Each public call builds a path or body, passes it
 * to SendAsync, and turns the reply text into models through CrowdSecLapi. SendAsync gets a bearer
 * token from TokenAsync, which logs in under a one-slot semaphore and caches the token together
 * with its expiry. If the first try returns 401, one fresh login is forced and the request is sent
 * again. ExchangeAsync does the raw HTTP round trip and turns transport failures and timeouts into
 * CrowdSecException, and ErrorText shortens error bodies for those exceptions.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using RDPConnManager.Models;

namespace RDPConnManager.Security;

/// <summary>
/// Klient CrowdSec Local API. Přihlašuje se jako watcher a získaný token před vypršením
/// obnovuje.
/// </summary>
public sealed class CrowdSecClient
{
	/// <summary>
	/// A cached token counts as stale once the clock is within two minutes of _expires, so it is
	/// replaced before it lapses.
	/// </summary>
	private static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(2);

	private readonly HttpClient _http;
	private readonly string _machine;
	private readonly string _password;
	private readonly Func<DateTime> _utcNow;
	private readonly SemaphoreSlim _loginLock = new(1, 1);
	/// <summary>
	/// Written only while _loginLock is held; null until the first successful login.
	/// </summary>
	private string? _token;
	private DateTime _expires;

	public CrowdSecClient(HttpClient http, string url, string machine, string password, Func<DateTime>? utcNow = null)
	{
		_http = http;
		// Every request path starts with '/', so a trailing slash here would produce a doubled
		// slash in the URL.
		Url = url.TrimEnd('/');
		_machine = machine;
		_password = password;
		// The clock is injectable, so token expiry, decision filtering and ban timestamps can
		// follow a supplied time; the default is system UTC.
		_utcNow = utcNow ?? (() => DateTime.UtcNow);
	}

	public string Url { get; }

	/// <summary>Počet provedených přihlášení.</summary>
	public int Logins { get; private set; }

	public async Task<List<CrowdSecAlert>> GetAlertsAsync(int limit, int sinceHours, CancellationToken cancel)
	{
		// Limit is clamped to 1..1000, e.g. 0 becomes 1 and 5000 becomes 1000; sinceHours 24 adds
		// "&since=24h", and zero or a negative value drops the filter.
		string path = $"/v1/alerts?include_capi=false&limit={Math.Clamp(limit, 1, 1000)}" + (sinceHours > 0 ? $"&since={sinceHours}h" : "");
		return CrowdSecLapi.ParseAlerts(await SendAsync(HttpMethod.Get, path, null, cancel));
	}

	public async Task<List<CrowdSecDecision>> GetActiveDecisionsAsync(CancellationToken cancel, int limit = 1000)
	{
		// Same clamp as alerts but with an upper bound of 5000.
		string path = $"/v1/alerts?has_active_decision=true&include_capi=false&limit={Math.Clamp(limit, 1, 5000)}";
		return CrowdSecLapi.ParseActiveDecisions(await SendAsync(HttpMethod.Get, path, null, cancel), _utcNow());
	}

	public async Task<int> DeleteDecisionsAsync(string value, bool isRange, CancellationToken cancel)
	{
		string path = "/v1/decisions?" + (isRange ? "range" : "ip") + "=" + Uri.EscapeDataString(value);
		return CrowdSecLapi.ParseDeleted(await SendAsync(HttpMethod.Delete, path, null, cancel));
	}

	public async Task BanAsync(string value, bool isRange, TimeSpan duration, string reason, string actor, CancellationToken cancel)
	{
		await SendAsync(HttpMethod.Post, "/v1/alerts", CrowdSecLapi.BuildBanAlert(value, isRange, duration, reason, actor, _utcNow()), cancel);
	}

	/// <summary>Pošle požadavek s tokenem; je-li token vypršelý či zrušený, zkusí jednou nový login.</summary>
	private async Task<string> SendAsync(HttpMethod method, string path, string? body, CancellationToken cancel)
	{
		// Runs at most twice: attempt 0 uses the cached token and attempt 1 forces a login; a
		// second 401 reaches the status check and throws.
		for (int attempt = 0; ; attempt++)
		{
			string token = await TokenAsync(force: attempt > 0, cancel);
			using HttpRequestMessage request = new(method, Url + path);
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
			if (body is not null)
				request.Content = new StringContent(body, Encoding.UTF8, "application/json");
			(HttpStatusCode status, string text) = await ExchangeAsync(request, cancel);
			if (status == HttpStatusCode.Unauthorized && attempt == 0)
				continue;
			if ((int)status is < 200 or > 299)
				throw new CrowdSecException("core.crowdSec.httpError", null, ("status", (int)status), ("message", ErrorText(text)));
			return text;
		}
	}

	/// <summary>Vrátí platný token; nový login dělá nejvýš jedno vlákno naráz.</summary>
	private async Task<string> TokenAsync(bool force, CancellationToken cancel)
	{
		// Lock-free fast path for a still-valid token.
		if (!force && _token is not null && _utcNow() < _expires - RenewBefore)
			return _token;
		await _loginLock.WaitAsync(cancel);
		try
		{
			// Checked again after waiting, because another caller may have logged in while this
			// one waited.
			if (!force && _token is not null && _utcNow() < _expires - RenewBefore)
				return _token;
			string body = JsonSerializer.Serialize(new { machine_id = _machine, password = _password, scenarios = Array.Empty<string>() });
			using HttpRequestMessage request = new(HttpMethod.Post, Url + "/v1/watchers/login") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
			(HttpStatusCode status, string text) = await ExchangeAsync(request, cancel);
			// A rejected login (401/403) is reported with the machine id; any other non-2xx status
			// gives the generic HTTP error.
			if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
				throw new CrowdSecException("core.crowdSec.loginFailed", null, ("machine", _machine), ("message", ErrorText(text)));
			if ((int)status is < 200 or > 299)
				throw new CrowdSecException("core.crowdSec.httpError", null, ("status", (int)status), ("message", ErrorText(text)));

			string? token = null;
			DateTime? expire = null;
			try
			{
				using JsonDocument doc = JsonDocument.Parse(text);
				if (doc.RootElement.TryGetProperty("token", out JsonElement t) && t.ValueKind == JsonValueKind.String)
					token = t.GetString();
				// An expire value without an offset is read as UTC.
				if (doc.RootElement.TryGetProperty("expire", out JsonElement e) && e.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(e.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset exp))
					expire = exp.UtcDateTime;
			}
			catch (JsonException ex)
			{
				throw new CrowdSecException("core.crowdSec.badResponse", ex);
			}
			// Even a 2xx reply without a non-empty token is treated as a bad response.
			if (string.IsNullOrEmpty(token))
				throw new CrowdSecException("core.crowdSec.badResponse", null);
			Logins++;
			_token = token;
			// Without a usable expire field, the token is assumed to last 55 minutes from now.
			_expires = expire ?? _utcNow().AddMinutes(55);
			return token;
		}
		finally
		{
			// Released in finally, so a failed login never leaves the semaphore held.
			_loginLock.Release();
		}
	}

	/// <summary>Odešle požadavek; nedostupnost LAPI nebo vypršení času převede na <c>CrowdSecException</c>.</summary>
	private async Task<(HttpStatusCode, string)> ExchangeAsync(HttpRequestMessage request, CancellationToken cancel)
	{
		// A User-Agent is added only if the request has none.
		if (request.Headers.UserAgent.Count == 0)
			request.Headers.UserAgent.ParseAdd("rdpconnmanager-server/" + Versions.CurrentText);
		try
		{
			using HttpResponseMessage response = await _http.SendAsync(request, cancel);
			string text = await response.Content.ReadAsStringAsync(cancel);
			return (response.StatusCode, text);
		}
		catch (Exception ex) when (ex is HttpRequestException or IOException || ex is TaskCanceledException && !cancel.IsCancellationRequested)
		{
			// A TaskCanceledException arrives here only when the caller did not cancel, which is
			// reported as a timeout; caller cancellation propagates unchanged. For other errors,
			// the inner exception's message is preferred.
			string reason = ex is TaskCanceledException ? "timeout" : (ex.InnerException?.Message ?? ex.Message);
			throw new CrowdSecException("core.crowdSec.unreachable", ex, ("url", Url), ("error", reason));
		}
	}

	/// <summary>LAPI chyby vrací jako <c>{"message":"..."}</c>; jinak nejvýš 200 znaků textu.</summary>
	private static string ErrorText(string text)
	{
		try
		{
			using JsonDocument doc = JsonDocument.Parse(text);
			// Returns the message only when the body is a JSON object with a string "message".
			if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("message", out JsonElement m) && m.ValueKind == JsonValueKind.String)
				return m.GetString() ?? "";
		}
		catch (JsonException) { }
		// Non-JSON bodies and other shapes fall back to the raw text, cut to its first 200
		// characters.
		return text.Length <= 200 ? text : text[..200];
	}
}

/// <summary>Souhrn rozhodnutí: celkový počet, vypsaná rozhodnutí a počet dalších.</summary>
public sealed record CrowdSecDigest(int Count, IReadOnlyList<CrowdSecDecision> Listed, int More);
