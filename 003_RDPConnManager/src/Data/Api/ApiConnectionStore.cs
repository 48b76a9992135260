using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RDPConnManager.Models;
using RDPConnManager.Security;

namespace RDPConnManager.Data.Api;

/// <summary>
/// Store against the RDPConnManager server – remote, shared database over HTTPS with an encrypted RPC
/// channel on top of TLS; the password itself never leaves the client.
/// </summary>
public sealed partial class ApiConnectionStore : IAuditApi, IConnectionStore, IMessagingApi, IFavoritesRemote, IDisposable
{
    /// <summary>
    /// One client serves every call; its 60 s timeout is why the download methods create their own
    /// longer-lived client.
    /// </summary>
    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    /// <summary>
    /// Guards the session fields (_login, _authKey, _sid, _sessionKey, _counter, _entraSession);
    /// every RPC holds it for its whole round trip, so calls run one at a time and counters reach
    /// the server in order.
    /// </summary>
    private readonly object _sync = new();

    private string? _login;
    private byte[]? _authKey;
    private string? _sid;
    private byte[]? _sessionKey;
    /// <summary>
    /// Per-session request counter, reset to 0 at each sign-in and incremented before use, so the
    /// first RPC of a session carries 1.
    /// </summary>
    private long _counter;
    /// <summary>
    /// True only for a session opened by LoginEntra; Relogin uses it together with a null _authKey
    /// to choose the Entra path.
    /// </summary>
    private bool _entraSession;

    // Re-sign-in state: the gate serializes relogins, _reloginPrompting marks a prompt in progress.
    private readonly object _reloginGate = new();
    /// <summary>
    /// Volatile because other threads read it without the gate to fail fast while a UI prompt is
    /// open, instead of queueing behind it.
    /// </summary>
    private volatile bool _reloginPrompting;
    /// <summary>
    /// Set five minutes ahead when the user declines a relogin prompt; until then Relogin throws
    /// instead of asking again.
    /// </summary>
    private DateTime _reloginDeclinedUntil;

    /// <summary>Name of the signed-in user.</summary>
    public string Actor { get; set; } = "";

    public ApiConnectionStore(string baseUrl) : this(baseUrl, null)
    {
    }

    internal ApiConnectionStore(string baseUrl, HttpMessageHandler? handler)
    {
        // The trailing slash makes relative paths such as "api/rpc" resolve under the base path;
        // without it Uri would replace the last segment.
        if (!Uri.TryCreate(baseUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
            throw new ArgumentException(L.T("core.api.invalidUrl"));
        // Plain http is accepted only for loopback addresses, so a remote server must use TLS.
        if (uri.Scheme == "http" && !uri.IsLoopback)
            throw new ArgumentException(L.F("core.api.httpsOnly", ("authority", uri.Authority)));
        _baseUri = uri;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.BaseAddress = uri;
        _http.Timeout = TimeSpan.FromSeconds(60);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("RDPConnManager/" + Versions.CurrentText);
        _http.DefaultRequestHeaders.Add("X-Rcm-Client", Versions.CurrentText);
    }

    public string Url => _baseUri.ToString().TrimEnd('/');
    public string Description => L.F("core.api.description", ("url", Url));
    /// <summary>
    /// Lower-cased so that URLs differing only in case map to the same profile.
    /// </summary>
    public string ProfileKey => "api:" + Url.ToLowerInvariant();
    public bool IsShared => true;
    public bool IsLoggedIn => _sessionKey is not null;
    /// <summary>Whether the connected server is 6.2 or newer.</summary>
    public bool Supports62 => Versions.ServerSupports62(LastInfo?.Version);
    public int? SchemaVersion => LastInfo?.SchemaVersion;
    public string ModeName => L.T("core.api.modeName");

    public void Dispose() => _http.Dispose();

    /// <summary><see cref="GetInfo"/> that returns null instead of throwing on transport or version errors.</summary>
    private ServerInfo? TryGetInfo()
    {
        // Only transport, parse and version failures become null; any other exception still
        // propagates.
        try { return GetInfo(); }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException
            or TaskCanceledException or System.Text.Json.JsonException
            or VersionMismatchException) { return null; }
    }

    // ------------------------------------------------------------------ § 20.3.1 login

    public ServerInfo GetInfo()
    {
        using var r = Send(new HttpRequestMessage(HttpMethod.Get, "api/info"));
        LastInfo = Read<ServerInfo>(r);
        return LastInfo;
    }

    /// <summary>§ 19.3 Stage 1: claim the server with the setup code and create the first owner.</summary>
    public void Setup(string setupCode, AppUser admin, string password)
    {
        // Only the credentials half of the tuple is used; the salt is also inside cred.AuthSalt.
        var cred = NewCredentials(password).cred;
        var payload = new SetupPayload(admin, cred.AuthSalt, cred.AuthIterations, cred.AuthKey);
        // A fresh 16-byte salt per request, sent in clear, so the key derived from the setup code
        // differs on every attempt.
        var salt = RandomNumberGenerator.GetBytes(16);
        var req = new SetupRequest(ApiCrypto.B64(salt),
            ApiCrypto.SealJson(ApiCrypto.SetupKey(setupCode, salt), payload, "RCM-SETUP"));

        var post = new HttpRequestMessage(HttpMethod.Post, "api/auth/setup");
        post.Content = JsonContent.Create(req, options: ApiCrypto.Json);
        using var resp = Send(post);
        // 403 here means the setup code was wrong; any other failure goes through EnsureOk.
        if (resp.StatusCode == HttpStatusCode.Forbidden)
            throw new ApiAuthException(L.T("core.api.badSetupCode"));
        EnsureOk(resp);
    }

    /// <summary>
    /// § 19.3.1 activation: derives the key-encryption key from the new password and the server's key
    /// salt, then seals it together with fresh credentials under the activation code.
    /// </summary>
    public void Activate(string activationCode, string login, string password)
    {
        login = login.Trim();
        const string aad = "RCM-ACTIVATE";
        var infoReq = new HttpRequestMessage(HttpMethod.Post, "api/auth/activate-info");
        infoReq.Content = JsonContent.Create(new ActivationInfoRequest(login), options: ApiCrypto.Json);
        using var infoResp = Send(infoReq);
        var info = Read<ActivationInfoResponse>(infoResp);
        // The key-encryption key is derived locally from the password with the server's salt and
        // iteration count, so the password never leaves the client.
        var masterKek = CryptoService.DeriveKek(password, new KeyEnvelope(info.KeySalt, info.It, ""));
        // Fresh auth credentials are generated in the same step, so the account's login key
        // matches the new password.
        var cred = NewCredentials(password).cred;
        var salt = RandomNumberGenerator.GetBytes(16);
        var payload = new ActivatePayload(login, ApiCrypto.B64(masterKek),
            cred.AuthSalt, cred.AuthIterations, cred.AuthKey);
        var req = new SetupRequest(ApiCrypto.B64(salt),
            ApiCrypto.SealJson(ApiCrypto.SetupKey(activationCode, salt), payload, aad));
        var post = new HttpRequestMessage(HttpMethod.Post, "api/auth/activate");
        post.Content = JsonContent.Create(req, options: ApiCrypto.Json);
        using var resp = Send(post);
        // Any non-success status fails activation; the server's error text is used when it sent
        // one.
        if (!resp.IsSuccessStatusCode)
            throw new ApiAuthException(ReadError(resp) ?? L.T("core.api.activationFailed"));
    }

    /// <summary>True after <see cref="Login"/> when the account still has to set up its authenticator code.</summary>
    public bool TotpSetupRequired { get; private set; }

    /// <summary>
    /// True after sign-in when the account still has to register a security key; taken from the
    /// login payload.
    /// </summary>
    public bool KeySetupRequired { get; private set; }

    /// <summary>
    /// § 20.3.1 login flow: challenge → KDF → proof M1. The server never sees the password.
    /// <paramref name="totp"/> is required only when the server answers "code needed" (2FA).
    /// </summary>
    public AppUser Login(string login, string password, string? totp = null, SecurityKeyAssertion? key = null)
    {
        login = login.Trim();

        var ch = new HttpRequestMessage(HttpMethod.Post, "api/auth/challenge");
        ch.Content = JsonContent.Create(new ChallengeRequest(login), options: ApiCrypto.Json);
        using var chResp = Send(ch);
        // 429 is checked before Read so rate limiting shows its own message instead of a generic
        // HTTP error.
        if (chResp.StatusCode == HttpStatusCode.TooManyRequests)
            throw new ApiAuthException(L.T("core.api.tooManyAttempts"));
        var challenge = Read<ChallengeResponse>(chResp);

        // KDF once – and into the key that identifies who we are to the server (may be slow)
        var salt = ApiCrypto.FromB64(challenge.Salt);
        // The derived key is the long-term secret for this session: it is kept in _authKey so
        // Relogin can sign back in without asking for the password.
        var authKey = ApiCrypto.DeriveAuthKey(password, salt, challenge.It);

        return CompleteLogin(login, authKey, challenge, totp, key);
    }

    /// <summary>
    /// Steps 3-5 of the login flow once the password-derived key is known: login proof, server-proof
    /// verification and opening the sealed login payload.
    /// </summary>
    private AppUser CompleteLogin(string localpart, byte[] authKey, ChallengeResponse challenge,
                                  string? totp = null, SecurityKeyAssertion? key = null)
    {
        var sn = ApiCrypto.FromB64(challenge.Sn);
        // A fresh 32-byte client nonce per attempt, so proofs and session keys are never reused
        // across logins.
        var cn = RandomNumberGenerator.GetBytes(32);
        var m1 = ApiCrypto.LoginProof(authKey, localpart, sn, cn);

        var lr = new HttpRequestMessage(HttpMethod.Post, "api/auth/login");
        lr.Content = JsonContent.Create(new LoginRequest(challenge.Cid, ApiCrypto.B64(cn), ApiCrypto.B64(m1), totp, localpart,
            L.Normalize(L.Language) ?? "pl", key), options: ApiCrypto.Json);
        using var lResp = Send(lr);
        // 401 and 403 are both decoded, because the body says whether a code or a security key is
        // needed rather than the password being wrong.
        if (lResp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            var (srvError, totpRequired, keyRequest) = ReadLoginError(lResp);
            if (keyRequest is not null)
            {
                // The key request is checked against this server's host before the user is asked
                // to use a security key.
                var mismatch = CheckSecurityKeyTarget(keyRequest.RpId, keyRequest.Origin);
                if (mismatch is not null) throw new ApiAuthException(mismatch);
                // A key request can also allow a code as the alternative; totpRequired passes that
                // on as TotpAllowed.
                throw new ApiTotpRequiredException(srvError ?? L.T("core.api.enterAuthenticatorCode"), keyRequest, totpRequired);
            }
            if (totpRequired)
                throw new ApiTotpRequiredException(srvError ?? L.T("core.api.enterAuthenticatorCode"), null, true);
            throw new ApiAuthException(srvError ?? L.T("core.api.badLogin"))
            {
                // A bare password attempt the server rejected, where no code was about to be offered
                // instead – the only case "your password has changed" is actually accurate for.
                PasswordRejected = lResp.StatusCode == HttpStatusCode.Unauthorized && totp is null && key is null,
            };
        }
        // 429 can also come from the login step itself, not only from the challenge.
        if (lResp.StatusCode == HttpStatusCode.TooManyRequests)
            throw new ApiAuthException(L.T("core.api.tooManyAttempts"));
        var logged = Read<LoginResponse>(lResp);

        // Mutual authentication: confirm that the server knows the password too (§ 20.3.1 / P1)
        var expectedSp = ApiCrypto.ServerProof(authKey, localpart, sn, cn);
        // Constant-time comparison; a server that cannot produce this proof is rejected before any
        // session state is stored.
        if (!CryptographicOperations.FixedTimeEquals(expectedSp, ApiCrypto.FromB64(logged.Sp)))
            throw new ApiAuthException(L.T("core.api.serverNotVerified"));

        var sessionKey = ApiCrypto.SessionKey(authKey, localpart, sn, cn);
        LoginPayload lp;
        // The associated data includes the SID, so a payload sealed for another session does not
        // open here.
        lp = ApiCrypto.OpenJson<LoginPayload>(sessionKey, logged.Payload, "RCM-LOGIN-PAYLOAD|" + logged.Sid);

        // All session fields change together under _sync, so no RPC sees a new SID with an old key
        // or counter.
        lock (_sync)
        {
            _login = localpart;
            _authKey = authKey;
            _sid = logged.Sid;
            _sessionKey = sessionKey;
            // Counters restart with each session because they are checked per SID.
            _counter = 0;
            _entraSession = false;
        }
        AuthMethod = lp.AuthMethod;
        // A password sign-in never carries an Entra data key, so one left from an earlier Entra
        // session is dropped.
        EntraDataKey = null;
        Actor = lp.User.Login;
        TotpSetupRequired = lp.TotpSetup;
        KeySetupRequired = lp.KeySetup;
        return lp.User;
    }

    /// <summary>
    /// Asks the caller (UI thread) for an authenticator code when an expired session needs one to sign
    /// back in; returns null to decline (for a while relogin then throws instead of asking again).
    /// </summary>
    public Func<string?, string?>? ReloginCodeProvider { get; set; }

    /// <summary>Asks the caller for a security-key assertion when an expired session's re-sign-in
    /// requires one; returns null to decline.</summary>
    public Func<SecurityKeyRequest, SecurityKeyAssertion?>? ReloginKeyProvider { get; set; }

    /// <summary>
    /// Establishes an authenticated replacement session after the server rejected <paramref name="expiredSid"/>.
    /// Normal sessions use the stored password-derived key; Entra (OIDC) sign-ins instead ask
    /// <see cref="EntraTokenProvider"/> for a fresh identity token. A TOTP-required (or
    /// key-assertion-required) challenge falls back to a same-user prompt.
    /// </summary>
    private void Relogin(string? expiredSid)
    {
        // An Entra session has no password-derived key; both conditions must hold, since a
        // password session also has _entraSession false.
        if (_entraSession && _authKey is null)
        {
            // Entra-OIDC session (no password-derived key to fall back on), so the only automatic path
            // back in is a token refresh or one interactive sign-in via the UI.
            // The gate serializes them so a burst of parallel requests prompts at most once.
            lock (_reloginGate)
            {
                lock (_sync)
                {
                    // If another thread already replaced the expired SID, this call just retries
                    // on the new session.
                    if (_sid is not null && _sid != expiredSid) return; // another thread got there first
                }
                ReloginEntra();
            }
            return;
        }
        // Read outside _sync; null means a logout or an Entra sign-in cleared the stored key, so
        // only a manual sign-in can help.
        if (_login is null || _authKey is null)
            throw new InvalidOperationException(L.T("core.api.sessionExpiredSignIn"));
        // Fails fast while a prompt is open rather than blocking a background call behind the UI.
        if (_reloginPrompting)
            throw new InvalidOperationException(L.T("core.api.sessionExpiredReloginInProgress"));
        // A login that's already in flight (without a prompt) – wait that out rather than giving up
        // on the call that found out along the way.
        if (!Monitor.TryEnter(_reloginGate))
        {
            if (_reloginPrompting) throw new InvalidOperationException(L.T("core.api.sessionExpiredReloginInProgress"));
            // Blocking wait: a relogin without a prompt is expected to finish quickly.
            Monitor.Enter(_reloginGate);
        }
        try
        {
            lock (_sync)
            {
                // Compares with the SID seen before the failed call; a different non-null SID
                // means the session was already renewed.
                if (_sid is not null && _sid != expiredSid) return; // another thread got there first
            }
            try
            {
                // A new challenge is needed every time, because the server nonce and Cid are
                // single-use.
                CompleteLogin(_login, _authKey, Challenge(_login));
            }
            catch (ApiTotpRequiredException ex)
            {
                Func<SecurityKeyRequest, SecurityKeyAssertion?>? keyProvider;
                // A key prompt is offered only when the server asked for a key, a provider is set
                // and no recent decline is still in force.
                if (ex.Key is not null && (keyProvider = ReloginKeyProvider) is not null &&
                    DateTime.UtcNow >= _reloginDeclinedUntil)
                {
                    _reloginPrompting = true;
                    SecurityKeyAssertion? assertion;
                    // The flag is cleared in finally so a throwing provider does not block later
                    // relogins.
                    try { assertion = keyProvider(ex.Key); }
                    finally { _reloginPrompting = false; }
                    if (assertion is not null)
                    {
                        // A refused assertion falls through to the code path only when the server
                        // also allows a code; otherwise the ApiAuthException reaches the outer
                        // handler.
                        try { CompleteLogin(_login, _authKey, Challenge(_login), key: assertion); return; }
                        catch (ApiAuthException) when (ex.TotpAllowed) { /* refused – the authenticator code may still stand in */ }
                    }
                    // The user declined the prompt: only an authenticator code could still let this
                    // proceed, and there is none to offer.
                    else if (!ex.TotpAllowed)
                    {
                        // Remembers the decline for five minutes so background calls do not keep
                        // prompting.
                        _reloginDeclinedUntil = DateTime.UtcNow.AddMinutes(5);
                        throw new InvalidOperationException(L.T("core.api.sessionExpiredNoCode"), ex);
                    }
                }

                if (!ex.TotpAllowed)
                    throw new InvalidOperationException(L.T("core.api.sessionExpiredCodeRequired"), ex);
                var provider = ReloginCodeProvider;
                // A recent decline, key or code, also suppresses the code prompt.
                if (provider is null || DateTime.UtcNow < _reloginDeclinedUntil)
                    throw new InvalidOperationException(L.T("core.api.sessionExpiredCodeRequired"), ex);

                string? problem = null;
                // At most three prompts; each retry shows the user why the previous code failed.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    _reloginPrompting = true;
                    string? code;
                    try { code = provider(problem); }
                    finally { _reloginPrompting = false; }
                    if (code is null)
                    {
                        // Null from the provider means the user cancelled; the same five-minute
                        // back-off applies.
                        _reloginDeclinedUntil = DateTime.UtcNow.AddMinutes(5);
                        throw new InvalidOperationException(L.T("core.api.sessionExpiredNoCode"), ex);
                    }
                    try { CompleteLogin(_login, _authKey, Challenge(_login), code); return; }
                    catch (ApiAuthException ex2) { problem = ex2 is ApiTotpRequiredException ? L.T("core.api.codeRequired") : ex2.Message; }
                }
                // problem is null only if no attempt ran, which cannot happen with three
                // iterations; the fallback message covers it.
                throw new InvalidOperationException(
                    problem is null ? L.T("core.api.sessionExpiredBadCode") : L.F("core.api.sessionExpiredReason", ("reason", problem)), ex);
            }
            catch (ApiAuthException ex)
            {
                throw new InvalidOperationException(L.F("core.api.sessionExpiredReason", ("reason", ex.Message)), ex);
            }
        }
        finally { Monitor.Exit(_reloginGate); }
    }

    /// <summary>Challenge half of the login flow: a fresh <see cref="ChallengeResponse"/> (Salt/It/Cid/Sn)
    /// for a new <see cref="CompleteLogin"/> during <see cref="Relogin"/>.</summary>
    private ChallengeResponse Challenge(string login)
    {
        var ch = new HttpRequestMessage(HttpMethod.Post, "api/auth/challenge");
        ch.Content = JsonContent.Create(new ChallengeRequest(login), options: ApiCrypto.Json);
        using var chResp = Send(ch);
        return Read<ChallengeResponse>(chResp);
    }

    public void Logout()
    {
        // A failed Logout RPC is ignored so the local state is still cleared below.
        try { Call<object?>("Logout"); } catch { /* session may already be closed */ }
        lock (_sync)
        {
            // _login is kept, but without _authKey Relogin refuses to sign back in.
            _sessionKey = null; _authKey = null; _sid = null; _entraSession = false;
        }
        EntraDataKey = null;
    }

    // ------------------------------------------------------------------ RPC transport (§ 19.9.2)

    private T Call<T>(string method, object? args = null)
    {
        // At most one relogin per call: a second SessionExpiredException propagates to the caller.
        int attempt = 0;
        while (true)
        {
            string? observedSid;
            // The SID seen before the call lets Relogin tell whether another thread already
            // renewed the session.
            lock (_sync) observedSid = _sid;
            try { return CallOnce<T>(method, args); }
            catch (SessionExpiredException) when (attempt == 0)
            {
                Relogin(observedSid);
                attempt++;
            }
        }
    }
    private void Call(string method, object? args = null) => Call<object?>(method, args);

    /// <summary>Like Call, but lets the caller name the result type itself – for callers
    /// that don't know it statically at the call site.</summary>
    internal T RawCall<T>(string method, object? args = null) => Call<T>(method, args);

    /// <summary>
    /// Internal signal between CallOnce and Call; it never reaches callers of Call on the first
    /// attempt.
    /// </summary>
    private sealed class SessionExpiredException : Exception
    {
    }

    /// <summary>One request with an automatically advanced <c>ctr</c>. § 18.10.6 – parallel calls are serialized.</summary>
    private T CallOnce<T>(string method, object? args)
    {
        // The lock covers counter increment, send and reply, so requests leave in counter order
        // and the reply is opened with the same key.
        lock (_sync)
        {
            if (_sessionKey is null || _sid is null)
                throw new InvalidOperationException(L.T("core.api.notLoggedIn"));
            // Pre-increment: the first request of a session uses 1.
            var ctr = ++_counter;
            // Despite the name, this is the current Unix time in seconds; it is bound into the
            // associated data below.
            var exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var call = new RpcCall(method, JsonSerializer.SerializeToElement(args ?? new { }, ApiCrypto.Json));
            // The associated data binds SID, counter, timestamp and path, so a sealed call cannot
            // be replayed under another counter or endpoint.
            var req = new RpcRequest(_sid, ctr, exp, ApiCrypto.SealJson(_sessionKey, call,
                ApiCrypto.RequestAad(_sid, ctr, exp, "api/rpc")));

            using var r = Send(new HttpRequestMessage(HttpMethod.Post, "api/rpc") { Content = JsonContent.Create(req, options: ApiCrypto.Json) });
            // HTTP 401 from the RPC endpoint means the session is gone; Call turns that into one
            // relogin and retry.
            if (r.StatusCode == HttpStatusCode.Unauthorized)
                throw new SessionExpiredException();
            var body = Read<RpcResponse>(r);
            // The response is bound to the same SID and counter, so a reply to another request
            // does not open.
            var res = ApiCrypto.OpenJson<RpcResult>(_sessionKey, body.Msg, ApiCrypto.ResponseAad(_sid, ctr));
            if (!res.Ok)
            {
                Exception ex = res.Kind switch
                {
                    "concurrency" => new ConcurrencyException(ApiErrors.Message(res, "core.api.conflict"),
                        res.Conflict?.ModifiedBy, res.Conflict?.ModifiedAt, res.Conflict?.Deleted ?? false),
                    "forbidden" => new ApiForbiddenException(ApiErrors.Message(res, "core.api.forbidden"), res.Code, res.Args, res.Error),
                    // § 22.2 – tunnel connection requires code provided at request time (not saved)
                    "connectcode" => new ConnectCodeRequiredException(ApiErrors.Message(res, "core.api.connectCodeRequired")),
                    "connectcode.setup" => new ConnectCodeSetupRequiredException(ApiErrors.Message(res, "core.api.connectCodeSetup")),
                    // § 22.2.4 – access requires entering the client password
                    "clientpassword" => new ClientPasswordRequiredException(ApiErrors.Message(res, "core.api.clientPasswordRequired")),
                    "session" => new SessionExpiredException(),
                    _ => new ApiRpcException(ApiErrors.Message(res, "core.api.serverError"), res.Kind, res.Code, res.Args, res.Error),
                };
                throw ex;
            }
            // A void method replies with a null result; deserializing that into T=object? would fail,
            // so it maps to default
            return res.Result is { ValueKind: not JsonValueKind.Null } r2 && typeof(T) != typeof(object)
                ? JsonSerializer.Deserialize<T>(r2, ApiCrypto.Json)!
                : default!;
        }
    }

    private HttpResponseMessage Send(HttpRequestMessage request)
    {
        // Synchronous Send; transport errors and timeouts become InvalidOperationException
        // carrying the server URL.
        try { return _http.Send(request); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { throw new InvalidOperationException(L.F("core.api.notResponding", ("url", Url), ("error", ex.Message)), ex); }
    }

    private static T Read<T>(HttpResponseMessage response)
    {
        EnsureOk(response);
        using var stream = response.Content.ReadAsStream();
        // A JSON "null" body is reported as an empty response rather than returned as null.
        return JsonSerializer.Deserialize<T>(stream, ApiCrypto.Json)
               ?? throw new InvalidOperationException(L.T("core.api.emptyResponse"));
    }

    private static void EnsureOk(HttpResponseMessage response)
    {
        // 426 is checked first so the client is told to update rather than shown a generic HTTP
        // error.
        if (response.StatusCode == HttpStatusCode.UpgradeRequired)
            throw new VersionMismatchException(ReadError(response) ?? L.T("core.api.clientTooOld"), serverSaysUpgradeClient: true);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(L.F("core.api.httpError",
                ("status", (int)response.StatusCode), ("error", ReadError(response) ?? response.ReasonPhrase)));
    }

    /// <summary>401 from <c>/api/auth/login</c> means either "a code is needed" (<c>totp: true</c>),
    /// a security-key request (<c>key</c>) or a plain bad password.</summary>
    private static (string? Error, bool Totp, SecurityKeyRequest? Key) ReadLoginError(HttpResponseMessage response)
    {
        try
        {
            // Blocks on the async read; any parse failure is treated as an empty error in the
            // catch below.
            using var doc = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            var key = doc.RootElement.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.Object
                ? JsonSerializer.Deserialize<SecurityKeyRequest>(k, ApiCrypto.Json) : null;
            return (doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null,
                    doc.RootElement.TryGetProperty("totp", out var t) && t.ValueKind == JsonValueKind.True,
                    // a key request without challenge or relying party can't be answered
                    key is { Challenge.Length: > 0, RpId.Length: > 0 } ? key : null);
        }
        catch (Exception) { return (null, false, null); }
    }

    private string CurrentAuthKey(string password)
    {
        // Proves the current password with the server's current salt and iteration count, not the
        // ones used at sign-in.
        var a = Call<ApiCredentials>("GetMyAuthSalt")
                ?? throw new InvalidOperationException(L.T("core.api.noAuthSalt"));
        return ApiCrypto.B64(ApiCrypto.DeriveAuthKey(password, ApiCrypto.FromB64(a.AuthSalt), a.AuthIterations));
    }

    // ----- § 24.8.1 – security keys registration (password plus previous security key step-up)

    public SecurityKeyOverview GetSecurityKeys() =>
        Call<SecurityKeyOverview>("GetMySecurityKeys") ?? new SecurityKeyOverview([], false, false, "", false);

    public SecurityKeyCreateOptions BeginSecurityKey(string password, string? code)
    {
        // An empty password sends a null proof, leaving it to the server whether a code alone is
        // enough.
        var opts = Call<SecurityKeyCreateOptions>("SecurityKeyBegin",
            new { a = string.IsNullOrEmpty(password) ? null : CurrentAuthKey(password), code })
            ?? throw new InvalidOperationException(L.T("core.api.noSecret"));
        // The creation options must name this server before they are handed to the authenticator.
        var mismatch = CheckSecurityKeyTarget(opts.RpId, opts.Origin);
        return mismatch is null ? opts : throw new InvalidOperationException(mismatch);
    }

    /// <summary>Checks that a security-key request targets the server this client connected to;
    /// null means it does, otherwise the message explaining the mismatch.</summary>
    public string? CheckSecurityKeyTarget(string rpId, string origin) => SecurityKeyTrust.Check(_baseUri.IdnHost, rpId, origin);

    public SecurityKeyInfo FinishSecurityKey(SecurityKeyAttestation attestation) =>
        Call<SecurityKeyInfo>("SecurityKeyFinish", new { attestation })!;

    public void RenameSecurityKey(string id, string name) => Call("RenameSecurityKey", new { id, name });

    public void DeleteSecurityKey(string id, string? password, string? code) =>
        Call("DeleteSecurityKey", new { id, a = string.IsNullOrEmpty(password) ? null : CurrentAuthKey(password), code });

    /// <summary>Administrator's view of another account's security keys without their authenticator secrets.</summary>
    public List<SecurityKeyInfo> GetUserSecurityKeys(string userId) =>
        Call<List<SecurityKeyInfo>>("GetUserSecurityKeys", new { userId }) ?? [];

    public int ResetSecurityKeys(string userId) => Call<int>("SecurityKeyReset", new { userId });

    public Dictionary<string, int> GetSecurityKeyUsers() =>
        Call<Dictionary<string, int>>("SecurityKeyUsers") ?? [];

    private static string? ReadError(HttpResponseMessage response)
    {
        try
        {
            using var doc = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>New salt + derived auth key (for adding/changing an account password).</summary>
    private static (byte[] salt, ApiCredentials cred) NewCredentials(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        // New credentials always use 210 000 iterations; existing accounts keep whatever count the
        // server reports in their challenge.
        var authKey = ApiCrypto.DeriveAuthKey(password, salt, ApiCrypto.AuthIterations);
        return (salt, new ApiCredentials(ApiCrypto.B64(salt), ApiCrypto.AuthIterations, ApiCrypto.B64(authKey)));
    }

    // ------------------------------------------------------------------ store: schema / version

    /// <summary>In API mode there is no local database schema to migrate – only compatibility with the server is checked (§ 19.9.2).</summary>
    public void EnsureSchema() => CheckCompatibility(GetInfo());

    /// <summary>
    /// Client ⇄ server compatibility against <see cref="ServerInfo"/>: the wire protocol (<c>protocol</c>)
    /// and, on top of it, the version range (<c>Versions</c>) and the schema version.
    /// </summary>
    public static void CheckCompatibility(ServerInfo info)
    {
        var server = Versions.Parse(info.Version);
        // Only protocol 1 is spoken; the direction of the mismatch decides whether the client or
        // the server must be updated.
        if (info.Protocol != 1)
            throw new VersionMismatchException(
                L.F(info.Protocol > 1 ? "core.api.protocolMismatchUpdateClient" : "core.api.protocolMismatchUpdateServer",
                    ("server", info.Version), ("serverProtocol", info.Protocol), ("client", Versions.CurrentText), ("clientProtocol", 1)),
                serverSaysUpgradeClient: info.Protocol > 1);
        // The server publishes the oldest client version it still accepts.
        if (Versions.Current < Versions.Parse(info.MinClientVersion))
            throw new VersionMismatchException(
                L.F("core.api.clientBelowMin", ("server", info.Version), ("minClient", info.MinClientVersion), ("client", Versions.CurrentText)),
                serverSaysUpgradeClient: true);
        // Checked after the client-side minimum, so a client the server refuses gets that message
        // first.
        if (server < Versions.MinServerVersion)
            throw new VersionMismatchException(
                L.F("core.api.serverBelowMin", ("client", Versions.CurrentText), ("minServer", Versions.MinServerVersion), ("server", info.Version)),
                serverSaysUpgradeClient: false);
        // Schema 8 is the newest this client understands; a newer server schema requires a newer
        // client.
        if (info.SchemaVersion > 8)
            throw new VersionMismatchException(
                L.F("core.api.schemaNewer", ("serverSchema", info.SchemaVersion), ("clientSchema", 8)),
                serverSaysUpgradeClient: true);
    }

    public ServerInfo? LastInfo { get; private set; }

    // ------------------------------------------------------------------ store: nodes

    // Last full tree received from the server; while it's unchanged the server returns only its stamp
    // and the client serves copies of this cache.
    private List<ConnectionNode>? _treeCache;
    private string? _treeStamp;
    private bool _treeStampUnsupported;

    public List<ConnectionNode> LoadAll()
    {
        // Once the server is known not to have LoadAllIfChanged, every later load goes straight to
        // LoadAll.
        if (!_treeStampUnsupported)
            try
            {
                // A stamp is sent only when a cache exists; otherwise the server must send the
                // full tree.
                var tree = _treeCache is null ? null : _treeStamp;
                var snapshot = Call<TreeSnapshot?>("LoadAllIfChanged", new { tree });
                if (snapshot is not null)
                {
                    // Nodes null = tree unchanged since the stamp we sent – the cached copy is still current
                    if (snapshot.Nodes is { } nodes) { _treeStamp = snapshot.Stamp; _treeCache = nodes; }
                    // Callers get copies, so their edits cannot change the cache used for later
                    // unchanged answers.
                    if (_treeCache is not null) { return _treeCache.Select(n => n.Copy()).ToList(); }
                }
            }
            catch (InvalidOperationException ex) when (ApiErrors.IsUnknownMethod(ex)) { _treeStampUnsupported = true; }
        return Call<List<ConnectionNode>>("LoadAll") ?? [];
    }

    public ConnectionNode? GetNode(string id) => Call<ConnectionNode?>("GetNode", new { id });

    public void Upsert(ConnectionNode node)
    {
        // Citrix items need a server that supports them; the version check is best-effort
        // (an unknown version is left to ServerSupportsCitrix to decide).
        if (node.Settings.Protocol == ConnectionProtocol.Citrix && !node.IsFolder
            && !Versions.ServerSupportsCitrix((LastInfo ?? TryGetInfo())?.Version))
            throw new InvalidOperationException(L.F("core.api.citrixServerTooOld", ("name", node.Name),
                ("server", LastInfo?.Version ?? "?"),
                ("min", Versions.CitrixMinServerVersion.ToString(3))));
        // Settings are serialized into the node's JSON before sending, so the server stores the
        // current values.
        node.SyncJson();
        var v = Call<ConnectionNode?>("Upsert", new { node });
        if (v is not null)
        {
            // Server-assigned concurrency fields are copied back so the next save is checked
            // against the right version.
            node.Version = v.Version; node.ModifiedAt = v.ModifiedAt; node.ModifiedBy = v.ModifiedBy;
        }
    }

    public void Delete(IReadOnlyCollection<string> ids) => Call("Delete", new { ids });

    // ------------------------------------------------------------------ store: client items

    public List<ClientItem> GetClientItems(string clientId) =>
        Call<List<ClientItem>>("GetClientItems", new { clientId }) ?? [];

    public void SaveClientItem(ClientItem item)
    {
        var v = Call<ClientItem?>("SaveClientItem", new { item });
        if (v is not null)
        {
            item.Version = v.Version; item.ModifiedAt = v.ModifiedAt; item.ModifiedBy = v.ModifiedBy;
        }
    }

    public void DeleteClientItem(ClientItem item) => Call("DeleteClientItem", new { id = item.Id });

    // ------------------------------------------------------------------ store: credentials

    // § 20.6 – reusable connection credentials (metadata; the secret is a separate RPC).
    public List<SharedCredential> GetCredentials()
    {
        try { return Call<List<SharedCredential>>("GetCredentials") ?? []; }
        catch (InvalidOperationException ex) when (ApiErrors.IsUnknownMethod(ex)) { return []; }
    }

    public void SaveCredential(SharedCredential credential)
    {
        var v = Call<SharedCredential?>("SaveCredential", new { credential });
        if (v is not null)
        {
            credential.Version = v.Version; credential.ModifiedAt = v.ModifiedAt; credential.ModifiedBy = v.ModifiedBy;
        }
    }

    public void DeleteCredential(string credentialId) => Call("DeleteCredential", new { id = credentialId });

    // § 20.7 – credential secrets (password/PIN/code) + history
    public string? GetCredentialSecret(string credentialId) => Call<string?>("GetCredentialSecret", new { id = credentialId });
    public List<HistoryEntry> GetHistory(string entityType, string entityId) =>
        Call<List<HistoryEntry>>("GetHistory", new { entityType, entityId }) ?? [];
    public List<HistoryEntry> GetClientHistory(string clientId) =>
        Call<List<HistoryEntry>>("GetClientHistory", new { clientId }) ?? [];
    public object? Restore(HistoryEntry entry)
    {
        var r = Call<RestoreResult?>("Restore", new { id = entry.Id });
        // Exactly one of the restored kinds is expected; none of them counts as failure.
        return (object?)r?.Node ?? (object?)r?.Item ?? r?.Credential ?? throw new InvalidOperationException(L.T("core.api.noRestored"));
    }

    // ------------------------------------------------------------------ store: users

    /// <summary>In API mode there is no local master envelope.</summary>
    public RDPConnManager.Security.KeyEnvelope? GetMasterEnvelope() => null;
    public void SetMasterEnvelope(RDPConnManager.Security.KeyEnvelope envelope) =>
        throw new InvalidOperationException(L.T("core.api.noMasterPassword"));

    /// <summary>Users exist once the server has been set up.</summary>
    public bool HasUsers() => !GetInfo().SetupRequired;

    public List<AppUser> GetUsers() => Call<List<AppUser>>("GetUsers") ?? [];

    public AppUser? FindUser(string login) => Call<AppUser?>("FindUser", new { login });

    public void SaveUser(AppUser user) => Call("SaveUser", new { user });

    public void SetUserCredentials(AppUser user, string password, string? currentPassword = null)
    {
        var (_, cred) = NewCredentials(password);
        // Password of the signed-in account: the current password must be confirmed first, and the
        // local auth key is renewed so the session can sign back in later.
        string? serverKey = null;
        // Case-insensitive match against the signed-in login decides whether this is the user's
        // own password.
        if (string.Equals(user.Login, _login, StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrEmpty(currentPassword))
                throw new InvalidOperationException(L.T("core.api.enterCurrentPassword"));
            var current = Call<ApiCredentials>("GetMyAuthSalt")
                          ?? throw new InvalidOperationException(L.T("core.api.noAuthSalt"));
            // Current-password proof under the salt the server holds now, sent so the server can
            // check it.
            serverKey = ApiCrypto.B64(ApiCrypto.DeriveAuthKey(currentPassword, ApiCrypto.FromB64(current.AuthSalt), current.AuthIterations));
        }
        Call("SaveUser", new { user, credentials = cred, currentPasswordKey = serverKey });
        // Only after the server accepted the change is the local key replaced, so Relogin keeps
        // working with the new password.
        if (string.Equals(user.Login, _login, StringComparison.OrdinalIgnoreCase))
            _authKey = ApiCrypto.FromB64(cred.AuthKey);
    }

    public void DeleteUser(string userId) => Call("DeleteUser", new { userId });

    public HashSet<string> GetUserNodes(string userId) =>
        (Call<List<string>>("GetUserNodes", new { userId }) ?? []).ToHashSet();

    public void SetUserNodes(string userId, IEnumerable<string> nodeIds) =>
        Call("SetUserNodes", new { userId, nodeIds = nodeIds.ToList() });

    /// <summary>
    /// Every node the signed-in user can see – direct grants plus everything reachable through a
    /// group. Older servers know only the direct set; callers get that rather than an error.
    /// </summary>
    public HashSet<string> GetAccessNodes(string userId)
    {
        try
        {
            return (Call<List<string>>("GetAccessNodes") ?? []).ToHashSet();
        }
        // Older servers don't know GetAccessNodes – fall back to the direct grants.
        catch (InvalidOperationException ex) when (ex.Message.Contains("GetAccessNodes", StringComparison.Ordinal))
        {
            return GetUserNodes(userId);
        }
    }

    // ---- access groups (§ 17); admin editing, members see their own groups on login

    public List<AccessGroup> GetGroups() => Call<List<AccessGroup>>("GetGroups") ?? [];

    public List<string> GetMyGroups(string userId)
    {
        try { return Call<List<string>>("GetMyGroups") ?? []; }
        // older server without GetMyGroups
        catch (InvalidOperationException ex) when (ex.Message.Contains("GetMyGroups", StringComparison.Ordinal)) { return []; }
    }

    public void SaveGroup(AccessGroup group) => Call("SaveGroup", new { group });

    public void DeleteGroup(string groupId) => Call("DeleteGroup", new { groupId });

    public void SetUserGroups(string userId, IEnumerable<string> groupIds) =>
        Call("SetUserGroups", new { userId, groupIds = groupIds.ToList() });

    public void SetUserTunnels(string userId, IEnumerable<string> tunnelIds) =>
        Call("SetUserTunnels", new { userId, tunnelIds = tunnelIds.ToList() });

    // ------------------------------------------------------------------ store: sessions

    public void StartSession(SessionInfo session)
    {
        var v = Call<SessionInfo?>("StartSession", new { session });
        if (v is not null)
        {
            session.StartedAt = v.StartedAt; session.LastSeen = v.LastSeen; session.UserLogin = v.UserLogin;
        }
    }

    public void TouchSessions(IReadOnlyCollection<string> sessionIds) => Call("TouchSessions", new { sessionIds });

    public void EndSession(string sessionId) => Call("EndSession", new { sessionId });

    public List<SessionInfo> GetActiveSessions() => Call<List<SessionInfo>>("GetActiveSessions") ?? [];

    // Log of connections (§ 7.12) – sessions since a date; omit clientId to return everything.
    public List<SessionInfo> GetSessionsSince(DateTime sinceUtc, string? clientId = null) =>
        Call<List<SessionInfo>>("GetSessionsSince", new { sinceUtc, clientId }) ?? [];

    public void SetSessionNote(string sessionId, string? workNote) =>
        Call("SetSessionNote", new { sessionId, workNote });

    // § 33
    public void AddRecordingSegment(string sessionId, RecordingSegment segment) =>
        Call("AddRecordingSegment", new { sessionId, segment });

    public Dictionary<string, int> GetRecordedSessions(DateTime sinceUtc) =>
        Call<Dictionary<string, int>>("GetRecordedSessions", new { sinceUtc }) ?? [];

    public RecordingInfo? GetRecording(string sessionId) => Call<RecordingInfo?>("GetRecording", new { sessionId });

    public List<RecordingEvent> GetRecordingEvents(string sessionId) =>
        Call<List<RecordingEvent>>("GetRecordingEvents", new { sessionId }) ?? [];

    public List<RecordingSearchHit> SearchRecordings(string text) =>
        Call<List<RecordingSearchHit>>("SearchRecordings", new { text }) ?? [];

    public byte[]? GetRecordingSegment(string sessionId, int seq) =>
        Call<byte[]?>("GetRecordingSegment", new { sessionId, seq });

    public void DeleteRecording(string sessionId) => Call("DeleteRecording", new { sessionId });

    public List<ExpiringItem> GetExpiringItems(DateTime untilDate) =>
        Call<List<ExpiringItem>>("GetExpiringItems", new { untilDate }) ?? [];

    // § 20.1.5 – client attachments as rows in the metadata database; the binary part is a separate RPC
    public List<Attachment> GetAttachments(string clientId) =>
        Call<List<Attachment>>("GetAttachments", new { clientId }) ?? [];
    public byte[]? GetAttachmentData(string attachmentId) =>
        Call<byte[]?>("GetAttachmentData", new { attachmentId });
    public void AddAttachment(Attachment attachment, byte[] data) =>
        Call("AddAttachment", new { attachment, data });
    public void DeleteAttachment(string attachmentId) => Call("DeleteAttachment", new { attachmentId });

    // ------------------------------------------------------------------ store: app settings

    // Account-independent settings persisted in the metadata database.
    public string? GetSetting(string key) => Call<string?>("GetSetting", new { key });
    public void SetSetting(string key, string value) => Call("SetSetting", new { key, value });

    // ------------------------------------------------------------------ store: audit

    /// <summary>
    /// Audit for record saves is filled in by the server from the session (§ 20.3.1); this call is only
    /// for events without their own record, and the server takes the user from the session.
    /// Failures are swallowed: the real work behind the audit line already succeeded.
    /// </summary>
    public void AddAudit(string userLogin, string action, string? nodeId = null, string? details = null)
    {
        try { Call("AddAudit", new { action, nodeId, details }); }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException) { }
    }
    public List<AuditEntry> GetAudit(int top) => Call<List<AuditEntry>>("GetAudit", new { top }) ?? [];
    // § 29 – filtering/paging on the database
    public List<AuditEntry> QueryAudit(AuditQuery query)
    {
        try { return Call<List<AuditEntry>>("QueryAudit", new { query }) ?? []; }
        catch (InvalidOperationException ex) when (ex.Message.Contains("QueryAudit", StringComparison.Ordinal))
        {
            // Filters locally over at most the 5000 newest entries, so older matches are not found
            // on such servers.
            return AuditFilter.Apply(GetAudit(5000), query); // server before this route – filter in the client
        }
    }

    // ------------------------------------------------------------------ § 30 reports

    /// <summary>§ 30.1 – password age from server metadata.</summary>
    public List<PasswordAge> GetPasswordAges() => Call<List<PasswordAge>>("GetPasswordAges") ?? [];

    /// <summary>§ 30.2 – access request for a node (§ 31.1).</summary>
    public int RequestAccess(string nodeId, string message) =>
        Call<int>("RequestAccess", new { nodeId, message });

    /// <summary>§ 30.2 – owner's decision.</summary>
    public void RespondAccess(string requestId, bool accepted, string? message) =>
        Call("RespondAccess", new { requestId, accepted, message });

    /// <summary>§ 21 – opens the client's real-time event channel.</summary>
    public ApiEventChannel OpenEvents()
    {
        var info = Call<EventChannelInfo>("OpenEventChannel")
                   ?? throw new InvalidOperationException(L.T("core.api.noEventChannel"));
        byte[] key;
        // The event-channel key is derived from the session key under _sync, so it belongs to the
        // same session as the SID.
        lock (_sync) key = ApiCrypto.EventKey(_sessionKey ?? throw new InvalidOperationException(L.T("core.api.notLoggedIn")));
        return new ApiEventChannel(_http, info.Sid, key, info.Seq);
    }

    // ------------------------------------------------------------------ § 35 self-update

    /// <summary>What the connected server currently offers this client – null means nothing newer and
    /// acceptable.</summary>
    public ClientUpdateInfo? GetClientUpdate()
    {
        var update = Call<ClientUpdateInfo?>("GetClientUpdate", new { current = Versions.CurrentText });
        // The server's offer is still checked locally, so a version the client would not accept is
        // reported as no update.
        return update is not null && Versions.IsAcceptableUpdate(update.Version, update.Rollback) ? update : null;
    }

    /// <summary>Checks for an update before any sign-in. Null on any failure (older server, bad
    /// response, transport) or when the offer is unsigned or not acceptable.</summary>
    public ClientUpdateInfo? GetPublicUpdate(TimeSpan timeout)
    {
        try
        {
            using var cancel = new CancellationTokenSource(timeout);
            using var response = _http.GetAsync(
                "api/update/info?version=" + Uri.EscapeDataString(Versions.CurrentText),
                cancel.Token).GetAwaiter().GetResult();
            if (response.StatusCode != HttpStatusCode.OK) return null;
            var json = response.Content.ReadAsStringAsync(cancel.Token).GetAwaiter().GetResult();
            var update = JsonSerializer.Deserialize<ClientUpdateInfo>(json, ApiCrypto.Json);
            // An unsigned offer is dropped here; the signature itself is checked only after
            // download.
            return update is { Signature.Length: > 0 } && Versions.IsAcceptableUpdate(update.Version, update.Rollback)
                ? update : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException
            or System.Text.Json.JsonException) { return null; }
    }

    /// <summary>Downloads <paramref name="update"/>'s installer to <paramref name="targetPath"/>, checking
    /// size, hash and signature; a file that fails any check is deleted.
    ///
    /// Signed in, the download is protected with the session. From the login screen the public endpoint
    /// is used instead.</summary>
    public void DownloadUpdate(ClientUpdateInfo update, string targetPath, IProgress<long>? progress,
        CancellationToken cancel)
    {
        string? sid;
        // The SID is read once; signed in, the session endpoint is used, otherwise the public one.
        lock (_sync) sid = _sid;
        using var request = new HttpRequestMessage(HttpMethod.Get,
            sid is not null ? "api/update/download" : "api/update/public");
        if (sid is not null) request.Headers.Add("X-Rcm-Sid", sid);
        // A separate client with a long timeout: _http's 60 s is too short for an installer-sized
        // download over a slow link.
        using var download = new HttpClient { BaseAddress = _baseUri, Timeout = TimeSpan.FromMinutes(30) };
        download.DefaultRequestHeaders.Add("X-Rcm-Client", Versions.CurrentText);
        // ResponseHeadersRead streams the body instead of buffering the whole installer in memory.
        using var response = download.Send(request, HttpCompletionOption.ResponseHeadersRead, cancel);
        EnsureOk(response);

        bool delivered = false;
        // Starts true so a size or hash mismatch reports the hash error, not the signature error.
        bool signatureOk = true;
        try
        {
            using var source = response.Content.ReadAsStream(cancel);
            using var target = File.Create(targetPath);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Checked per chunk so cancellation stops between reads; the finally then removes
                // the partial file.
                cancel.ThrowIfCancellationRequested();
                target.Write(buffer, 0, read);
                hash.AppendData(buffer, 0, read);
                total += read;
                progress?.Report(total);
            }
            var actualHash = Convert.ToHexString(hash.GetHashAndReset());
            // Size and hash are both compared; the hex comparison ignores case.
            delivered = total == update.Size && actualHash.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase);
            // The signature covers the hash computed here, not the server's stated one, so it
            // vouches for the bytes actually on disk.
            if (delivered) delivered = signatureOk = UpdateSignature.Verify("RDPConnManager.exe", update.Version, actualHash, update.Signature);
        }
        finally
        {
            // Any failure, including exceptions and cancellation, deletes the partly written or
            // rejected file.
            if (!delivered && File.Exists(targetPath)) File.Delete(targetPath);
        }
        if (!signatureOk) throw new CryptographicException(L.T("core.api.updateBadSignature"));
        if (!delivered) throw new CryptographicException(L.T("core.api.updateHashMismatch"));
    }

    // ------------------------------------------------------------------ two-factor (TOTP)

    public bool GetTotpEnabled() => Call<bool>("TotpStatus");
    public TotpSetupInfo BeginTotp() =>
        Call<TotpSetupInfo>("TotpBegin") ?? throw new InvalidOperationException(L.T("core.api.noSecret"));
    public void ConfirmTotp(string code) => Call("TotpConfirm", new { code });
    public void DisableTotp(string code) => Call("TotpDisable", new { code });

    /// <summary>
    /// Administrator-side recovery: forgets <paramref name="userId"/>'s registered secret. Distinct from
    /// <see cref="DisableTotp"/>, which proves the secret's holder is willing to give it up; this one
    /// is for cases (say, a lost phone) where they can't.
    /// </summary>
    public void ResetTotp(string userId) => Call("TotpReset", new { userId });
    public HashSet<string> GetTotpUsers() => (Call<List<string>>("TotpUsers") ?? []).ToHashSet();

    // § 23 – registered personal connect code of the signed-in user (not of the node)
    public ConnectCodeStatus GetConnectCodeStatus(string nodeId) =>
        Call<ConnectCodeStatus>("GetConnectCodeStatus", new { nodeId }) ?? new ConnectCodeStatus(false, false, null, false, 15);
    public ConnectCodeStatus VerifyConnectCode(string code, string nodeId)
    {
        return Call<ConnectCodeStatus>("VerifyConnectCode", new { code, nodeId })
               ?? throw new InvalidOperationException(L.T("core.api.codeNotConfirmed"));
    }

    // Client password – verified by the server for access to a client's material.
    public void VerifyClientPassword(string nodeId, string password) => Call("VerifyClientPassword", new { nodeId, password });

    // The client's own client password, as stored on the server.
    public bool HasClientPassword(string clientId) => Call<bool>("HasClientPassword", new { clientId });
    public string? GetClientPassword(string clientId) => Call<string?>("GetClientPassword", new { clientId });
    public void SetClientPassword(string clientId, string? password) => Call("SetClientPassword", new { clientId, password });

    // § 22.2 – codes of a secured node
    public List<NodeSecret> GetConnectSecrets(string nodeId) =>
        Call<List<NodeSecret>>("GetConnectSecrets", new { nodeId }) ?? [];
    public string? GetItemSecret(string itemId) => Call<string?>("GetItemSecret", new { itemId });

    /// <summary>
    /// Single-use web-view ticket for node <paramref name="nodeId"/> with <paramref name="dataKey"/>
    /// (node data key – § 20.6.4). The buffer is zeroed after the call
    /// (<see cref="CryptographicOperations.ZeroMemory(Span{byte})"/>).
    /// </summary>
    public Uri CreateWebTicket(string nodeId, byte[] dataKey)
    {
        try
        {
            var path = Call<string>("CreateWebTicket", new { nodeId, dataKey })
                       ?? throw new InvalidOperationException(L.T("core.api.noTicket"));
            // The leading slash is trimmed so the path stays under the base URI's path instead of
            // replacing it.
            return new Uri(_baseUri, path.TrimStart('/'));
        }
        finally { CryptographicOperations.ZeroMemory(dataKey); }
    }

    // ----- messages between users (§ 25)

    public List<DirectoryEntry> GetDirectory() => Call<List<DirectoryEntry>>("GetDirectory") ?? [];

    public List<Conversation> GetConversations() => Call<List<Conversation>>("GetConversations") ?? [];

    public List<UserMessage> GetMessages(string withUserId, string? before = null, int limit = 100, bool markRead = true) =>
        Call<List<UserMessage>>("GetMessages", new { withUserId, before, limit, markRead }) ?? [];

    public UserMessage SendMessage(string toUserId, string text, MessageImageUpload? image = null) =>
        Call<UserMessage>("SendMessage", image is null ? new { toUserId, text } : new { toUserId, text, image });
    public MessageImageData GetMessageImage(string imageId, bool thumb) =>
        Call<MessageImageData>("GetMessageImage", new { imageId, thumb })!;
    public int MarkMessagesRead(string withUserId) => Call<int>("MarkMessagesRead", new { withUserId });
    public UnreadSummary GetUnreadMessages() => Call<UnreadSummary>("GetUnreadMessages") ?? new(0, []);

    public void SetTyping(string toUserId) => Call("SetTyping", new { toUserId });
    public bool GetTyping(string withUserId) => Call<bool>("GetTyping", new { withUserId });
    public UserMessage ReactToMessage(string messageId, string emoji) =>
        Call<UserMessage>("ReactToMessage", new { messageId, emoji });

    public List<TrashedMessage> GetTrash() => Call<List<TrashedMessage>>("GetMessageTrash") ?? [];
    public int TrashMessages(IReadOnlyCollection<string> ids) => Call<int>("TrashMessages", new { ids });
    public int TrashConversation(string withUserId) => Call<int>("TrashConversation", new { withUserId });
    public int RestoreMessages(IReadOnlyCollection<string> ids) => Call<int>("RestoreMessages", new { ids });
    public int PurgeMessages(IReadOnlyCollection<string> ids) => Call<int>("PurgeMessages", new { ids });
    public int EmptyTrash() => Call<int>("EmptyMessageTrash");

    // ----- group conversations (§ 25.8)

    public List<GroupChat> GetGroupChats() => Call<List<GroupChat>>("GetGroupChats") ?? [];

    public GroupChat? GetGroupChat(string chatId) => Call<GroupChat?>("GetGroupChat", new { chatId });

    public GroupChat CreateGroupChat(string name, string description, IReadOnlyCollection<string> memberIds) =>
        Call<GroupChat>("CreateGroupChat", new { name, description, memberIds });

    public GroupChat UpdateGroupChat(string chatId, string name, string description) =>
        Call<GroupChat>("UpdateGroupChat", new { chatId, name, description });

    public GroupChat AddGroupChatMembers(string chatId, IReadOnlyCollection<string> userIds) =>
        Call<GroupChat>("AddGroupChatMembers", new { chatId, userIds });

    public GroupChat RemoveGroupChatMember(string chatId, string userId) =>
        Call<GroupChat>("RemoveGroupChatMember", new { chatId, userId });

    public GroupChat SetGroupChatAdmin(string chatId, string userId, bool admin) =>
        Call<GroupChat>("SetGroupChatAdmin", new { chatId, userId, admin });

    public void LeaveGroupChat(string chatId) => Call("LeaveGroupChat", new { chatId });

    public List<UserMessage> GetGroupChatMessages(string chatId, string? before = null, int limit = 100, bool markRead = true) =>
        Call<List<UserMessage>>("GetGroupChatMessages", new { chatId, before, limit, markRead }) ?? [];

    public UserMessage SendGroupChatMessage(string chatId, string text, MessageImageUpload? image = null) =>
        Call<UserMessage>("SendGroupChatMessage", image is null ? new { chatId, text } : new { chatId, text, image });

    public int MarkGroupChatRead(string chatId) => Call<int>("MarkGroupChatRead", new { chatId });

    public void SetGroupChatTyping(string chatId) => Call("SetGroupChatTyping", new { chatId });

    public List<string> GetGroupChatTyping(string chatId) =>
        Call<List<string>>("GetGroupChatTyping", new { chatId }) ?? [];

    public int TrashGroupChat(string chatId) => Call<int>("TrashGroupChat", new { chatId });

    public List<TrashedMessage> GetTrashWithChats() => Call<List<TrashedMessage>>("GetMessageTrash", new { withChats = true }) ?? [];

    public int EmptyTrashWithChats() => Call<int>("EmptyMessageTrash", new { withChats = true });

    public UnreadSummary GetUnreadMessagesWithChats() =>
        Call<UnreadSummary>("GetUnreadMessages", new { withChats = true }) ?? new(0, []);

    // ----- start-page design (§ 26) – the layout is kept between sessions

    public DashboardLayout GetMyDashboard() => Call<DashboardLayout>("GetMyDashboard") ?? new();
    public DashboardLayout SaveMyDashboard(DashboardLayout layout) => Call<DashboardLayout>("SaveMyDashboard", new { layout }) ?? layout;
    public DashboardLayout ResetMyDashboard() => Call<DashboardLayout>("ResetMyDashboard") ?? new();

    // ------------------------------------------------------------------ account favourites

    public AccountFavorites GetMyFavorites() => Call<AccountFavorites>("GetMyFavorites")!;
    public AccountFavorites SaveMyFavorites(AccountFavorites favorites) =>
        Call<AccountFavorites>("SaveMyFavorites", new { favorites }) ?? favorites;

    // ----- search from the client's start page – a single query, results with access rights applied.

    public List<ContentHit> SearchContent(string query, int limit = 20) =>
        Call<List<ContentHit>>("SearchContent", new { query, limit }) ?? [];

    // ----- weather – geocoding and the weather report are proxied through the server.

    public List<WeatherPlace> FindPlaces(string query) => Call<List<WeatherPlace>>("FindPlaces", new { query }) ?? [];

    public WeatherReport GetWeather(double latitude, double longitude) => Call<WeatherReport>("GetWeather", new { latitude, longitude })!;

    // ------------------------------------------------------------------ user profile card

    public MyProfile GetMyProfile() => Call<MyProfile>("GetMyProfile") ?? new MyProfile();

    public void SaveMyProfile(MyProfile profile) => Call("SaveMyProfile", new { profile });

    // Stores the account's UI language on the server.
    public void SetMyLanguage(string language) => Call("SetMyLanguage", new { language });

    public List<Position> GetPositions() => Call<List<Position>>("GetPositions") ?? [];

    public List<Position> SavePositions(List<Position> positions) =>
        Call<List<Position>>("SavePositions", new { positions }) ?? [];

    /// <summary>§ 33 – uploads the account's avatar image.</summary>
    public void SetMyAvatar(byte[] data) => Call("SetMyAvatar", new { data });

    /// <summary>Avatars of the accounts in one round trip, keyed case-insensitively.</summary>
    public Dictionary<string, byte[]> GetAvatars() =>
        new(Call<Dictionary<string, byte[]>>("GetAvatars") ?? [], StringComparer.OrdinalIgnoreCase);

    // ------------------------------------------------------------------ § 31 – access requests

    /// <summary>Everything the signed-in user can request access to; the server decides which clients
    /// qualify.</summary>
    public List<RequestableClient> GetRequestableClients() =>
        Call<List<RequestableClient>>("GetRequestableClients") ?? [];

    /// <summary>Requests a time-limited grant for one client.
    /// <paramref name="hours"/> = 0 means until manually revoked.</summary>
    public AccessGrant RequestClientAccess(string nodeId, int hours, string reason) =>
        Call<AccessGrant>("RequestClientAccess", new { nodeId, hours, reason })
        ?? throw new InvalidOperationException(L.T("core.api.requestNotAccepted"));

    /// <summary>Management view of access grants; the server decides which ones the caller sees.</summary>
    public List<AccessGrant> GetAccessGrants() => Call<List<AccessGrant>>("GetAccessGrants") ?? [];

    /// <summary>Approve (optionally overriding hours; 0 = until manually revoked) or deny; a decision
    /// can carry a note.</summary>
    public AccessGrant DecideAccessGrant(string id, bool approve, int? hours, string? note) =>
        Call<AccessGrant>("DecideAccessGrant", new { id, approve, hours, note })
        ?? throw new InvalidOperationException(L.T("core.api.decisionNotSaved"));

    public void RevokeAccessGrant(string id) => Call("RevokeAccessGrant", new { id });

    // ------------------------------------------------------------------ § 31.2 – alerts

    public AlertSettings GetAlertSettings() => Call<AlertSettings>("GetAlertSettings") ?? new AlertSettings();
    public AlertSettings SaveAlertSettings(AlertSettings settings) =>
        Call<AlertSettings>("SaveAlertSettings", new { settings }) ?? settings;
    /// <summary>Submits a test e-mail and returns the server's answer.</summary>
    public string TestMail(string to) => Call<string>("TestMail", new { to }) ?? "";

    // ------------------------------------------------------------------ § 34.2 – reminders (password expiration)

    public ReminderSettings GetReminderSettings() => Call<ReminderSettings>("GetReminderSettings") ?? new ReminderSettings();
    public ReminderSettings SaveReminderSettings(ReminderSettings settings) =>
        Call<ReminderSettings>("SaveReminderSettings", new { settings }) ?? settings;
    /// <summary>Administrator: send reminders to users immediately.</summary>
    public string SendRemindersNow() => Call<string>("SendRemindersNow") ?? "";

    // ------------------------------------------------------------------ § 34.3 – share settings

    public ShareSettingsInfo GetShareSettings() =>
        Call<ShareSettingsInfo>("GetShareSettings") ?? new(new ShareSettings(), 0);
    public ShareSettings SaveShareSettings(ShareSettings settings) =>
        Call<ShareSettings>("SaveShareSettings", new { settings }) ?? settings;

    /// <summary>Administrator: maintenance announcement to everyone.</summary>
    public string AnnounceMaintenance(int seconds, string message) =>
        Call<string>("AnnounceMaintenance", new { seconds, message }) ?? "";

    /// <summary>§ 34.4.4 – "Test delivery method" for each alert channel.</summary>
    public List<AlertChannelResult> TestAlerts() =>
        Call<List<AlertChannelResult>>("TestAlerts") ?? [];

    /// <summary>§ 34.4.3 – latest alert attempts.</summary>
    public List<AlertEntry> GetAlertHistory() => Call<List<AlertEntry>>("GetAlertHistory") ?? [];

    /// <summary>§ 36 – submits a report with its attached files to the server's inbox.</summary>
    public string SubmitFeedback(FeedbackReport report, IReadOnlyCollection<FeedbackUpload> files) =>
        Call<string>("SubmitFeedback", new { report, files }) ?? throw new InvalidOperationException(L.T("core.api.feedbackNotAccepted"));

    /// <summary>§ 36.2 – lists reports; attachments not included.</summary>
    public List<FeedbackReport> GetFeedback(bool mine = false) => Call<List<FeedbackReport>>("GetFeedback", new { mine }) ?? [];

    /// <summary>§ 36.2 – details of the report with attachments and remarks.</summary>
    public FeedbackDetails GetFeedbackDetails(string id) =>
        Call<FeedbackDetails>("GetFeedbackDetails", new { id }) ?? throw new InvalidOperationException(L.T("core.api.feedbackNotFound"));

    public byte[] GetFeedbackFile(string fileId) =>
        Call<byte[]>("GetFeedbackFile", new { fileId }) ?? throw new InvalidOperationException(L.T("core.api.fileNotFound"));

    public void AddFeedbackFiles(string id, IReadOnlyCollection<FeedbackUpload> files) =>
        Call("AddFeedbackFiles", new { id, files });

    /// <summary>§ 36.2 – a remark; an administrator can also change the status in one step.</summary>
    public void AddFeedbackComment(string id, string text, FeedbackStatus? status = null) =>
        Call("AddFeedbackComment", new { id, text, status });

    public void DeleteFeedback(string id) => Call("DeleteFeedback", new { id });

    // § 22 – Tunnels (SSH / SOCKS proxy).
    public string ServerHost => _baseUri.Host;

    public List<TunnelStatus> GetTunnels() => Call<List<TunnelStatus>>("GetTunnels") ?? [];
    /// <summary>Allocates the ports and starts immediately – no separate open stage.</summary>
    public void ConnectTunnel(string nodeId, string? otp = null) => Call("ConnectTunnel", new { nodeId, otp });
    public TunnelLog GetTunnelLog(string id) => Call<TunnelLog>("GetTunnelLog", new { id }) ?? throw new InvalidOperationException(L.T("core.api.noLog"));
    public TunnelDefinition SaveTunnel(TunnelDefinition tunnel) =>
        Call<TunnelDefinition>("SaveTunnel", new { tunnel }) ?? tunnel;
    public void DeleteTunnel(string id) => Call("DeleteTunnel", new { id });

    /// <summary>Per-host health as reported by the server.</summary>
    public List<HostHealth> GetHostHealth() => Call<List<HostHealth>>("GetHostHealth") ?? [];

    /// <summary>Connection quality history of a tunnel over the last <paramref name="days"/>.</summary>
    public List<TunnelHistoryPoint> GetTunnelHistory(string id, int days) =>
        Call<List<TunnelHistoryPoint>>("GetTunnelHistory", new { id, days }) ?? [];

    /// <summary>Fast connection test.</summary>
    public void TestTunnel(string id, string? otp = null) => Call("TestTunnel", new { id, otp });
    public void DisconnectTunnel(string id) => Call("DisconnectTunnel", new { id });

    /// <summary>Per-tunnel data volume, computed on the server.</summary>
    public List<TunnelDataSummary> GetTunnelDataSummary() => Call<List<TunnelDataSummary>>("GetTunnelDataSummary") ?? [];

    public TunnelDataReset ResetTunnelData(string id, bool counters, bool stats, bool events) =>
        Call<TunnelDataReset>("ResetTunnelData", new { id, counters, stats, events }) ?? new TunnelDataReset(0, 0, 0);

    // ------------------------------------------------------------------ retention

    public List<CleanupPreview> GetCleanupPreview(Dictionary<string, int> days) =>
        Call<List<CleanupPreview>>("GetCleanupPreview", new { days }) ?? [];
    public int RunCleanup(string kind, int days) => Call<int>("RunCleanup", new { kind, days });

    /// <summary>Client versions the server knows and their blocking state (§ 35.7).</summary>
    public ClientVersionsInfo GetClientVersions() =>
        Call<ClientVersionsInfo>("GetClientVersions") ?? throw new InvalidOperationException(L.T("core.api.noVersions"));
    public ClientVersionsInfo SetClientVersionBlocked(string version, bool blocked) =>
        Call<ClientVersionsInfo>("SetClientVersionBlocked", new { version, blocked }) ?? throw new InvalidOperationException(L.T("core.api.noVersions"));

    // ------------------------------------------------------------------ reports

    public ReportCatalog GetReportCatalog() =>
        Call<ReportCatalog>("GetReportCatalog") ?? throw new InvalidOperationException(L.T("core.api.noReportCatalog"));
    public List<ReportDefinition> GetReports() => Call<List<ReportDefinition>>("GetReports") ?? [];
    public ReportDefinition SaveReport(ReportDefinition report) =>
        Call<ReportDefinition>("SaveReport", new { report }) ?? report;
    public void DeleteReport(string id) => Call("DeleteReport", new { id });
    public ReportResult RunReport(string id, ReportDefinition? draft, string period,
        string? from = null, string? to = null, int? maxRows = null,
        IReadOnlyDictionary<string, string?>? values = null) =>
        Call<ReportResult>("RunReport", new { id, draft, period, from, to, maxRows, values }) ?? throw new InvalidOperationException(L.T("core.api.noResult"));
    public string BuildReportSql(ReportBuilderSpec builder) =>
        Call<string>("BuildReportSql", new { builder }) ?? "";
    public ReportFile ExportReport(string id, ReportDefinition? draft, string period,
        string from, string to, string format, IReadOnlyDictionary<string, string?>? values = null) =>
        Call<ReportFile>("ExportReport", new { id, draft, period, from, to, format, values }) ?? throw new InvalidOperationException(L.T("core.api.noFile"));
    public string SendReportNow(string id) => Call<string>("SendReportNow", new { id }) ?? "";

    // ------------------------------------------------------------------ billing visualisation

    public List<TunnelTimeline> GetTunnelTimeline(int days = 7) =>
        Call<List<TunnelTimeline>>("GetTunnelTimeline", new { days }) ?? [];
    public BillingMonth GetBillingMonth(string month) =>
        Call<BillingMonth>("GetBillingMonth", new { month }) ?? throw new InvalidOperationException(L.T("core.api.noBilling"));

    // § 22.5.11 billing calendar closure

    /// <summary>§ B.6 – every closed month.</summary>
    public List<BillingClosure> GetBillingClosures() =>
        Call<List<BillingClosure>>("GetBillingClosures") ?? [];

    /// <summary>§ B.6 – closes a month.</summary>
    public BillingClosure CloseBillingMonth(string month, string? note) =>
        Call<BillingClosure>("CloseBillingMonth", new { month, note })
        ?? throw new InvalidOperationException(L.T("core.api.monthNotClosed"));

    public void ReopenBillingMonth(string month) => Call("ReopenBillingMonth", new { month });

    public ClientWorkReportFile GetClientWorkReport(string clientId, string month) =>
        Call<ClientWorkReportFile>("GetClientWorkReport", new { clientId, month }) ?? throw new InvalidOperationException(L.T("core.api.noBilling"));

    public List<ClientBudget> GetClientBudgets() =>
        Call<List<ClientBudget>>("GetClientBudgets") ?? [];
    /// <summary>§ 22.5.10 – forgotten notes: connections of the last days without a work note.</summary>
    public List<MissingWorkNote> GetMissingWorkNotes(int days = 7) =>
        Call<List<MissingWorkNote>>("GetMissingWorkNotes", new { days }) ?? [];

    // ----------------------------------------------------------- presence

    /// <summary>Server status as reported by the server itself.</summary>
    public ServerStatus GetServerStatus() =>
        Call<ServerStatus>("GetServerStatus") ?? throw new InvalidOperationException(L.T("core.api.noStatus"));
    public MyPresence GetMyPresence() => Call<MyPresence>("GetMyPresence") ?? new MyPresence(PresenceStatus.Available, null, false);

    public void SetMyPresence(PresenceStatus status, string? text, bool auto = false) =>
        Call("SetMyPresence", new { status, text, auto });

    // § 28.2.1 – client-side errors into the shared database.
    public int ReportClientErrors(List<ClientErrorReport> errors) => Call<int>("ReportClientErrors", new { errors });
    public List<ClientErrorGroup> GetClientErrors() => Call<List<ClientErrorGroup>>("GetClientErrors") ?? [];
    public int DeleteClientErrors(List<string> ids) => Call<int>("DeleteClientErrors", new { ids });

    // § 28.3.2 – API request diagnostics.
    public ApiDiagnostics GetApiDiagnostics(ApiRequestFilter? filter = null) =>
        Call<ApiDiagnostics>("GetApiDiagnostics", new { filter }) ?? throw new InvalidOperationException(L.T("core.api.noApiDiagnostics"));

    // ------------------------------------------------------------ § 28.2.2 – server health

    public void SetSecurityTask(string title, bool done) => Call("SetSecurityTask", new { title, done });

    // § 29.3 – monitoring of security alerts (CrowdSec).
    public CrowdSecStatus GetCrowdSecStatus() => Call<CrowdSecStatus>("GetCrowdSecStatus") ?? new CrowdSecStatus();
    public List<CrowdSecAlert> GetCrowdSecAlerts(int limit, int sinceHours) =>
        Call<List<CrowdSecAlert>>("GetCrowdSecAlerts", new { limit, sinceHours }) ?? [];
    public List<CrowdSecDecision> GetCrowdSecDecisions() => Call<List<CrowdSecDecision>>("GetCrowdSecDecisions") ?? [];
    public int UnbanIp(string ip) => Call<int>("UnbanIp", new { ip });
    public void BanIp(string ip, int hours, string reason) => Call("BanIp", new { ip, hours, reason });
    public List<LogFileInfo> GetLogFiles() => Call<List<LogFileInfo>>("GetLogFiles") ?? [];
    public LogChunk ReadLog(string? file, int lines, string? level, string? filter) =>
        Call<LogChunk>("ReadLog", new { file, lines, level, filter }) ?? new LogChunk(file ?? "", [], false, 0);

    /// <summary>A gateway's own log as last reported to the server. Empty if the gateway hasn't
    /// reported one yet.</summary>
    public LogChunk GetGatewayLog(string gatewayId, int lines, string? level, string? filter) =>
        Call<LogChunk>("GetGatewayLog", new { gatewayId, lines, level, filter }) ?? new LogChunk("", [], false, 0);

    /// <summary>Metadata of the current agent installer for <paramref name="os"/> (size/hash/signature
    /// are checked on download).</summary>
    public AgentDownloadInfo GetAgentDownload(string os) => Call<AgentDownloadInfo>("GetAgentDownload", new { os });

    /// <summary>Downloads the agent installer to <paramref name="targetPath"/>, checking signature,
    /// minimum version, size and hash.</summary>
    public void DownloadAgent(AgentDownloadInfo agent, string targetPath, CancellationToken cancel)
    {
        // A valid session alone cannot make the client save data that is not a signed release.
        if (!UpdateSignature.Verify(agent.FileName, agent.Version, agent.Sha256, agent.Signature))
            throw new CryptographicException(L.T("core.api.agentBadSignature"));
        // Agents older than 3.2.2 are refused.
        if (Versions.Parse(agent.Version) < Versions.Parse("3.2.2"))
            throw new CryptographicException(L.F("core.api.agentTooOld", ("version", agent.Version)));
        string sid;
        lock (_sync) sid = _sid ?? throw new InvalidOperationException(L.T("core.api.notLoggedIn"));
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/agent/download?os=" + Uri.EscapeDataString(agent.Os));
        request.Headers.Add("X-Rcm-Sid", sid);
        using var download = new HttpClient { BaseAddress = _baseUri, Timeout = TimeSpan.FromMinutes(30) };
        download.DefaultRequestHeaders.Add("X-Rcm-Client", Versions.CurrentText);
        using var response = download.Send(request, HttpCompletionOption.ResponseHeadersRead, cancel);
        EnsureOk(response);
        bool ok = false;
        try
        {
            using var source = response.Content.ReadAsStream(cancel);
            using var target = File.Create(targetPath);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancel.ThrowIfCancellationRequested();
                target.Write(buffer, 0, read);
                hash.AppendData(buffer, 0, read);
                total += read;
            }
            ok = total == agent.Size && Convert.ToHexString(hash.GetHashAndReset()).Equals(agent.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        finally { if (!ok && File.Exists(targetPath)) File.Delete(targetPath); }
        if (!ok) throw new CryptographicException(L.T("core.api.agentHashMismatch"));
    }

    /// <summary>One-time enrollment for the agent of tunnel <paramref name="tunnelId"/>; replacing an
    /// existing enrollment requires <paramref name="replace"/>.</summary>
    public AgentEnrollment EnrollAgent(string tunnelId, bool replace) =>
        Call<AgentEnrollment>("EnrollAgent", new { tunnelId, replace }) ?? throw new InvalidOperationException(L.T("core.api.noEnrollCode"));
    public List<BackupInfo> GetBackups() => Call<List<BackupInfo>>("GetBackups") ?? [];
    public BackupInfo RunBackup() => Call<BackupInfo>("RunBackup") ?? throw new InvalidOperationException(L.T("core.api.noBackup"));
    public RestoreTestResult? GetRestoreTest() => Call<RestoreTestResult?>("GetRestoreTest");
    public RestoreTestResult RunRestoreTest() => Call<RestoreTestResult>("RunRestoreTest") ?? throw new InvalidOperationException(L.T("core.api.noRestoreTest"));

    // ------------------------------------------------------------------ § 41 – Microsoft Entra sign-in

    /// <summary>Identity key the server must present (kept from an earlier sign-in).</summary>
    public string? PinnedIdentityKey { get; set; }
    public string? IdentityKey { get; private set; }
    public string? RefreshEntraToken(string token) =>
        Call<string?>("RefreshEntraToken", new { token });

    /// <summary>Links an Entra account to the current account.</summary>
    public AppUser LinkEntraAccount(string token) =>
        Call<AppUser>("LinkEntraAccount", new { token }) ?? throw new InvalidOperationException("LinkEntraAccount");
    public void UnlinkEntraAccount(string userId) => Call("UnlinkEntraAccount", new { userId });

    /// <summary>Entra administration – only for administrators.</summary>
    public EntraSettings GetEntraSettings() => Call<EntraSettings>("GetEntraSettings") ?? new EntraSettings();
    public EntraSettings SaveEntraSettings(EntraSettings settings) =>
        Call<EntraSettings>("SaveEntraSettings", new { settings }) ?? settings;

    /// <summary>§ 20.10.6 option b – submits the data key (Base64) obtained at Entra sign-in.</summary>
    public void SetEntraDataKey(byte[] dataKey) =>
        Call("SetEntraDataKey", new { dataKey = Convert.ToBase64String(dataKey) });

    /// <summary>Removes the account's data key from the server.</summary>
    public void DeleteEntraDataKey() => Call<object?>("DeleteEntraDataKey");

    /// <summary>Entra integration diagnostics (§ 41.2) without signing a user in.</summary>
    public EntraStatus TestEntraConnection() => Call<EntraStatus>("TestEntraConnection") ?? new EntraStatus();

    /// <summary>Status of the last sign-in attempt (§ 41.14) – admin only.</summary>
    public EntraStatus GetEntraStatus() => Call<EntraStatus>("GetEntraStatus") ?? new EntraStatus();
    public List<EntraDirectoryGroup> SearchEntraGroups(string query) =>
        Call<List<EntraDirectoryGroup>>("SearchEntraGroups", new { query }) ?? [];

    /// <summary>Preview of membership/account changes (no changes); <see cref="RunEntraSync"/> applies.</summary>
    public EntraSyncPlan PreviewEntraSync() => Call<EntraSyncPlan>("PreviewEntraSync") ?? new EntraSyncPlan();
    public EntraSyncPlan RunEntraSync(bool confirm = false) =>
        Call<EntraSyncPlan>("RunEntraSync", new { confirm }) ?? new EntraSyncPlan();
    public List<EntraLinkCandidate> LinkEntraAccountsByEmail(bool apply = false, List<string>? userIds = null) =>
        Call<List<EntraLinkCandidate>>("LinkEntraAccountsByEmail", new { apply, userIds }) ?? [];

    /// <summary>§ 41.14.7 – generate a new keypair and certificate.</summary>
    public EntraCertificateInfo GenerateEntraCertificate(int years = 2) =>
        Call<EntraCertificateInfo>("GenerateEntraCertificate", new { years }) ?? throw new InvalidOperationException("GenerateEntraCertificate");
    public EntraSetupInfo GetEntraSetupInfo() => Call<EntraSetupInfo>("GetEntraSetupInfo") ?? new EntraSetupInfo();

    /// <summary>What the login screen needs before any credentials have been entered, including the
    /// server's identity key, answered unauthenticated.
    /// Null for a server that predates this endpoint or one that can't be reached at all – either way
    /// local login stays available.</summary>
    public LoginOptions? GetLoginOptions()
    {
        try
        {
            using var r = Send(new HttpRequestMessage(HttpMethod.Post, "api/auth/options")
                { Content = JsonContent.Create(new { }, options: ApiCrypto.Json) });
            // 404 and 405 mean an older server without this endpoint; other failures still throw
            // from Read.
            if (r.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.MethodNotAllowed)
                return null; // an older server with no optional authentication information
            return Read<LoginOptions>(r);
        }
        catch (HttpRequestException) { return null; }
    }

    /// <summary>Acquires an Entra token (argument: whether an interactive sign-in is allowed).
    /// Assigned by the login screen; used to sign back in after the session expires (§ 41).</summary>
    public Func<bool, string?>? EntraTokenProvider { get; set; }

    public RDPConnManager.Models.SessionAuthMethod AuthMethod { get; private set; }
    public byte[]? EntraDataKey { get; private set; }

    /// <param name="totp">Required only when the server answers "code needed" (2FA).</param>
    public AppUser LoginEntra(string token, string? totp = null, SecurityKeyAssertion? key = null)
    {
        var options = GetLoginOptions() ?? throw new ApiAuthException(L.T("core.api.badLogin"));
        // Entra sign-in requires a deployment identity key, since it is the only way to verify the
        // server here.
        if (options.IdentityKey is null) throw new ApiAuthException(L.T("core.api.serverNotVerified"));
        // A repeat sign-in through the same connection must continue to expect the same deployment.
        if (PinnedIdentityKey is not null && PinnedIdentityKey != options.IdentityKey)
            throw new ApiAuthException(L.T("core.api.serverNotVerified"));
        using var ecdh = EntraCrypto.NewKey();
        var clientKey = EntraCrypto.PublicKey(ecdh);
        // A 32-byte client nonce per attempt, mixed into both the signed transcript and the
        // session key.
        var clientNonce = RandomNumberGenerator.GetBytes(32);
        var clientNonceText = ApiCrypto.B64(clientNonce);
        using var r = Send(new HttpRequestMessage(HttpMethod.Post, "api/auth/entra") { Content = JsonContent.Create(
            new EntraLoginRequest(token, clientKey, clientNonceText, L.Normalize(L.Language) ?? "pl", totp, key),
            options: ApiCrypto.Json) });
        if (r.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            var (srvError, totpRequired, keyRequest) = ReadLoginError(r);
            if (keyRequest is not null)
            {
                var mismatch = CheckSecurityKeyTarget(keyRequest.RpId, keyRequest.Origin);
                if (mismatch is not null) throw new ApiAuthException(mismatch);
                throw new ApiTotpRequiredException(srvError ?? L.T("core.api.enterAuthenticatorCode"), keyRequest, totpRequired);
            }
            if (totpRequired) throw new ApiTotpRequiredException(srvError ?? L.T("core.api.enterAuthenticatorCode"), null, true);
            throw new ApiAuthException(srvError ?? L.T("core.api.badLogin"));
        }
        if (r.StatusCode == HttpStatusCode.TooManyRequests)
            throw new ApiAuthException(L.T("core.api.tooManyAttempts"));
        var logged = Read<EntraLoginResponse>(r);
        // The server must prove possession of the configured deployment identity. Checking it before the
        // session is stored prevents a forged response from becoming this client's active server.
        var transcript = EntraCrypto.Transcript(logged.Sid, logged.ServerKey, clientKey, clientNonceText, logged.Sn);
        // The transcript covers SID, both DH keys, client nonce and server nonce, so a signature
        // from another exchange does not verify.
        if (!EntraCrypto.Verify(options.IdentityKey, transcript, logged.Sig))
            throw new ApiAuthException(L.T("core.api.serverNotVerified"));
        // Session key = Entra-DH + 32-byte client nonce + server nonce + SID.
        var sessionKey = EntraCrypto.SessionKey(ecdh, logged.ServerKey, clientNonce, ApiCrypto.FromB64(logged.Sn), logged.Sid);
        var lp = ApiCrypto.OpenJson<LoginPayload>(sessionKey, logged.Payload, "RCM-LOGIN-PAYLOAD|" + logged.Sid);

        lock (_sync)
        {
            _login = lp.User.Login;
            _authKey = null;               // no password-derived key (option b)
            _sid = logged.Sid;
            _sessionKey = sessionKey;
            _counter = 0;
            _entraSession = true;          // no password to fall back on if the session ever expires
        }
        IdentityKey = options.IdentityKey;
        AuthMethod = lp.AuthMethod;
        // § 41.13 – the data key is private and goes only to clients.
        EntraDataKey = lp.DataKey is null ? null : Convert.FromBase64String(lp.DataKey);
        Actor = lp.User.Login;
        TotpSetupRequired = lp.TotpSetup;
        KeySetupRequired = lp.KeySetup;
        return lp.User;
    }

    /// <summary>
    /// Same role as <see cref="Relogin(string)"/>'s password path, but for an Entra-OIDC session:
    /// a fresh Entra token (silent first, then interactive) is the only credential to sign back in with.
    /// </summary>
    private void ReloginEntra()
    {
        var provider = EntraTokenProvider ?? throw new InvalidOperationException(L.T("core.api.sessionExpiredSignIn"));
        // Silent acquisition first; the interactive prompt only if that returns null.
        var token = provider(false) ?? provider(true) ?? throw new InvalidOperationException(L.T("core.api.sessionExpiredSignIn"));
        // A server that asks for a code or key during Entra relogin yields
        // ApiTotpRequiredException, an ApiAuthException, so it is reported as expired.
        try { LoginEntra(token); }
        catch (ApiAuthException ex) { throw new InvalidOperationException(L.F("core.api.sessionExpiredReason", ("reason", ex.Message)), ex); }
    }

    /// <summary>Address used to connect to the server (§ 20.5).</summary>
    public Uri ServerUri => _baseUri;

    // ------------------------------------------------------------------ session locks

    public SessionLockResult AcquireSessionLock(string nodeId, string kind = "program", bool takeOver = false, string? machine = null) =>
        Call<SessionLockResult>("AcquireSessionLock", new { nodeId, kind, takeOver, machine = machine ?? Environment.MachineName })
        ?? throw new InvalidOperationException("AcquireSessionLock");

    public List<SessionLockLost> RenewSessionLocks(IReadOnlyCollection<string> leaseIds) =>
        leaseIds.Count == 0 ? [] : Call<List<SessionLockLost>>("RenewSessionLocks", new { leaseIds }) ?? [];

    public void ReleaseSessionLock(string leaseId) => Call("ReleaseSessionLock", new { leaseId });

    public List<SessionLockHolder> GetSessionLocks(string? nodeId = null) =>
        Call<List<SessionLockHolder>>("GetSessionLocks", new { nodeId }) ?? [];

    // ------------------------------------------------------------------ SIEM export and integrity

    public SiemConfig GetSiemSettings() => Call<SiemConfig>("GetSiemSettings") ?? new SiemConfig();

    public SiemConfig SaveSiemSettings(SiemSettings settings) =>
        Call<SiemConfig>("SaveSiemSettings", new { settings }) ?? new SiemConfig { Settings = settings };

    public SiemTestResult TestSiem(SiemSettings settings) =>
        Call<SiemTestResult>("TestSiem", new { settings }) ?? new SiemTestResult();

    public List<SiemApiKey> GetSiemApiKeys() => Call<List<SiemApiKey>>("GetSiemApiKeys") ?? [];

    public SiemApiKeyCreated CreateSiemApiKey(string name) =>
        Call<SiemApiKeyCreated>("CreateSiemApiKey", new { name }) ?? throw new InvalidOperationException("CreateSiemApiKey");

    public void RevokeSiemApiKey(string id) => Call("RevokeSiemApiKey", new { id });

    public AuditIntegrityResult VerifyAuditIntegrity() =>
        Call<AuditIntegrityResult>("VerifyAuditIntegrity") ?? new AuditIntegrityResult();

    public RecordingIntegrityResult VerifyRecording(string sessionId) =>
        Call<RecordingIntegrityResult>("VerifyRecording", new { sessionId }) ?? new RecordingIntegrityResult { SessionId = sessionId };

    // ------------------------------------------------------------------ calendar

    public CalendarConfig GetCalendarConfig() => Call<CalendarConfig>("GetCalendarConfig") ?? new CalendarConfig();

    public CalendarSettings GetCalendarSettings() => Call<CalendarSettings>("GetCalendarSettings") ?? new CalendarSettings();

    public CalendarSettings SaveCalendarSettings(CalendarSettings settings) =>
        Call<CalendarSettings>("SaveCalendarSettings", new { settings }) ?? settings;

    public List<CalendarInfo> GetCalendars() => Call<List<CalendarInfo>>("GetCalendars") ?? [];

    public List<CalendarInfo> GetCalendars(bool includePeople) =>
        Call<List<CalendarInfo>>("GetCalendars", new { includePeople }) ?? [];

    public CalendarInfo SaveCalendar(CalendarInfo calendar) =>
        Call<CalendarInfo>("SaveCalendar", new { calendar }) ?? calendar;

    public void DeleteCalendar(string calendarId) => Call("DeleteCalendar", new { calendarId });

    public List<CalendarEvent> GetCalendarEvents(DateTime fromUtc, DateTime toUtc, IReadOnlyCollection<string>? calendarIds = null) =>
        Call<List<CalendarEvent>>("GetCalendarEvents", new
        {
            fromUtc = fromUtc.ToUniversalTime(),
            toUtc = toUtc.ToUniversalTime(),
            calendarIds = calendarIds?.ToList(),
        }) ?? [];

    public CalendarEvent SaveCalendarEvent(CalendarEvent ev) =>
        Call<CalendarEvent>("SaveCalendarEvent", new { ev }) ?? ev;

    public void DeleteCalendarEvent(string eventId) => Call("DeleteCalendarEvent", new { eventId });

    public CalendarFeedLink CreateCalendarFeed() => Call<CalendarFeedLink>("CreateCalendarFeed") ?? new CalendarFeedLink();

    public void RevokeCalendarFeed() => Call("RevokeCalendarFeed");

    public List<SessionInfo> GetConnectionLog(DateTime fromUtc, DateTime toUtc, string? userId = null) =>
        Call<List<SessionInfo>>("GetConnectionLog", new
        {
            fromUtc = fromUtc.ToUniversalTime(),
            toUtc = toUtc.ToUniversalTime(),
            userId,
        }) ?? [];

    public CalendarEventCount CountCalendarEvents(string calendarId) =>
        Call<CalendarEventCount>("CountCalendarEvents", new { calendarId }) ?? new CalendarEventCount();

    public CalendarEventCount ClearCalendar(string calendarId) =>
        Call<CalendarEventCount>("ClearCalendar", new { calendarId }) ?? new CalendarEventCount();

    // ------------------------------------------------------------------ meetings and calls

    public List<CalendarMeetingState> GetActiveMeetings() =>
        Call<List<CalendarMeetingState>>("GetActiveMeetings") ?? [];

    public CallInfo JoinMeeting(string eventId, string occurrenceKey) =>
        Call<CallInfo>("JoinMeeting", new { eventId, occurrenceKey, sfu = true }) ?? throw new InvalidOperationException("JoinMeeting");

    public CallInfo JoinAdhocMeeting(string meetingId) =>
        Call<CallInfo>("JoinMeeting", new { meetingId, sfu = true }) ?? throw new InvalidOperationException("JoinMeeting");

    public CallInfo StartMeeting(IReadOnlyCollection<string> userIds, string title) =>
        Call<CallInfo>("StartMeeting", new { userIds = userIds.ToList(), title, sfu = true }) ?? throw new InvalidOperationException("StartMeeting");

    public CallConfig GetCallConfig() =>
        Call<CallConfig>("GetCallConfig") ?? new CallConfig(false, false, false, 0, null, true, false);

    public CallInfo StartCall(IReadOnlyCollection<string> userIds) =>
        Call<CallInfo>("StartCall", new { userIds = userIds.ToList(), sfu = true }) ?? throw new InvalidOperationException("StartCall");

    public CallInfo AnswerCall(string callId, bool accept, string? message = null) =>
        Call<CallInfo>("AnswerCall", new { callId, accept, message, sfu = true }) ?? throw new InvalidOperationException("AnswerCall");

    public CallSfuAccess GetCallSfuToken(string callId) =>
        Call<CallSfuAccess>("GetCallSfuToken", new { callId }) ?? throw new InvalidOperationException("GetCallSfuToken");

    public CallInfo InviteToCall(string callId, string userId) =>
        Call<CallInfo>("InviteToCall", new { callId, userId }) ?? throw new InvalidOperationException("InviteToCall");

    public void LeaveCall(string callId) => Call("LeaveCall", new { callId });

    public void SendCallSignal(string callId, string toUserId, CallSignal signal) =>
        Call("SendCallSignal", new { callId, toUserId, signal });

    public void SetCallMuted(string callId, bool muted) => Call("SetCallMuted", new { callId, muted });

    public void SetCallMedia(string callId, bool video, bool screen) => Call("SetCallMedia", new { callId, video, screen });

    public List<CallInfo> GetMyCalls() => Call<List<CallInfo>>("GetMyCalls") ?? [];

    public List<CallLogEntry> GetCallLog(string withUserId, int limit = 50) =>
        Call<List<CallLogEntry>>("GetCallLog", new { withUserId, limit }) ?? [];

    public CallSettings GetCallSettings() => Call<CallSettings>("GetCallSettings") ?? new CallSettings();

    public CallSettings SaveCallSettings(CallSettings settings) =>
        Call<CallSettings>("SaveCallSettings", new { settings }) ?? settings;

    // ------------------------------------------------------------------ client network attachments

    public ClientNetAttachment ClientNetAttach(string nodeId, string mode, string? otp = null) =>
        Call<ClientNetAttachment>("ClientNetAttach", new { nodeId, mode, otp }) ?? throw new InvalidOperationException(L.T("core.clientNet.noResult"));

    public ClientNetAttachment? ClientNetStatus(string id) => Call<ClientNetAttachment?>("ClientNetStatus", new { id });

    public void ClientNetDetach(string id) => Call("ClientNetDetach", new { id });

    public List<ClientNetAttachment> ClientNetList(bool all = false) =>
        Call<List<ClientNetAttachment>>("ClientNetList", new { all }) ?? [];

    public ClientNetCheatSheet ClientNetCheatSheet(string nodeId) =>
        Call<ClientNetCheatSheet>("ClientNetCheatSheet", new { nodeId }) ?? throw new InvalidOperationException(L.T("core.clientNet.noResult"));

    /// <summary>URL and keys of the relay channel for a client network attachment.</summary>
    public (Uri Uri, byte[] SendKey, byte[] ReceiveKey) PrepareNetRelay(string attachmentId)
    {
        string sid;
        byte[] session;
        lock (_sync)
        {
            sid = _sid ?? throw new InvalidOperationException(L.T("core.api.notLoggedIn"));
            session = _sessionKey ?? throw new InvalidOperationException(L.T("core.api.notLoggedIn"));
        }
        var query = NetChannel.Query(session, sid, attachmentId, out var nonce);
        var uri = new UriBuilder(new Uri(_baseUri, "api/network/relay"))
        { Scheme = _baseUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws", Query = query }.Uri;
        var (client, server) = NetChannel.Keys(session, attachmentId, nonce);
        return (uri, client, server);
    }

    public sealed record RestoreResult(ConnectionNode? Node, ClientItem? Item, SharedCredential? Credential = null);
}
