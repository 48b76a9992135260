using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Security;

namespace RDPConnManager.Tests;

/// <summary>
/// Test double of the product's API server: plays the server's side of the login handshake and the
/// sealed RPC envelope with <see cref="ApiCrypto"/>, the way the (absent) server does.
/// </summary>
internal sealed class FakeApiServer : HttpMessageHandler
{
    public const string Account = "admin";
    public const string Password = "S3cret-pass!";
    /// <summary>
    /// Salt and auth key are not readonly because setup and activation replace them.
    /// </summary>
    private byte[] _salt = RandomNumberGenerator.GetBytes(16);
    private byte[] _authKey;
    /// <summary>
    /// Challenge nonces keyed by cid. Login removes the entry whatever the outcome.
    /// </summary>
    private readonly Dictionary<string, byte[]> _challenges = [];
    /// <summary>
    /// Per session: its key and the highest request counter accepted so far.
    /// </summary>
    private readonly Dictionary<string, (byte[] Key, long Counter)> _sessions = [];

    /// <summary>
    /// Stores only the key derived from the password, as the server side does.
    /// </summary>
    public FakeApiServer(string password = Password) => _authKey = ApiCrypto.DeriveAuthKey(password, _salt, ApiCrypto.AuthIterations);

    /// <summary>RPC methods the test serves: method name → handler of the opened arguments.</summary>
    public Dictionary<string, Func<JsonElement, RpcResult>> Methods { get; } = [];
    public ServerInfo Info { get; set; } = new("fake", "6.3.0", 1, false, 8, "6.0.0");
    public List<string> Calls { get; } = [];
    public int Logins { get; private set; }
    public string? LastSid { get; private set; }
    public bool ForgeServerProof { get; set; }
    public bool TamperReplies { get; set; }
    public bool RequireCode { get; set; }
    /// <summary>When set, a login must carry a security-key assertion over this challenge.</summary>
    public SecurityKeyRequest? KeyRequest { get; set; }
    /// <summary>The account's data-key envelope that a login hands back, when set.</summary>
    public KeyEnvelope? Envelope { get; set; }

    /// <summary>Events queued for the event channel; a poll returns those after its bookmark.</summary>
    public List<ServerEvent> Queued { get; } = [];

    /// <summary>The one-time code that claims the server (setup) or an invited account (activation).</summary>
    public string SetupCode { get; set; } = "ABCD-EFGH-2345";
    /// <summary>
    /// The salt that activate-info hands out, together with an iteration count of 1000.
    /// </summary>
    public byte[] KeySalt { get; } = RandomNumberGenerator.GetBytes(16);
    public string? AdminLogin { get; private set; }
    public string? ActivatedKek { get; private set; }

    /// <summary>The deployment identity that signs Entra logins; the token it accepts.</summary>
    public ECDsa Identity { get; set; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public ECDsa? SigningIdentity { get; set; }
    public string EntraToken { get; set; } = "entra-token-1";

    public void ExpireSessions() => _sessions.Clear();

    public byte[] SessionKeyOf(string sid) => _sessions[sid].Key;

    /// <summary>The relay's check of a channel URL: its MAC over sid, id, time and nonce; returns the query fields.</summary>
    public Dictionary<string, string> VerifyChannelUrl(Uri uri, Func<byte[], string, string, long, string, string> mac, string idField)
    {
        // Each parameter splits at its first '=' only, and the value is unescaped. A repeated
        // field name throws in ToDictionary.
        var fields = uri.Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
        var expected = mac(SessionKeyOf(fields["sid"]), fields["sid"], fields[idField], long.Parse(fields["ts"]), fields["n"]);
        // A mismatch throws CryptographicException, so tests can assert that the wrong MAC is
        // rejected.
        if (expected != fields["mac"]) throw new CryptographicException("relay mac");
        return fields;
    }

    public static RpcResult Ok(object? value) => new(true, JsonSerializer.SerializeToElement(value, ApiCrypto.Json), null, null, null);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        => Task.FromResult(Send(request, cancel));

    /// <summary>When set, every request is answered with this status and an error text.</summary>
    public HttpStatusCode? ForcedStatus { get; set; }

    /// <summary>
    /// ForcedStatus bypasses routing entirely. Routing looks at the path only, not the HTTP method.
    /// </summary>
    protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancel)
        => ForcedStatus is { } forced ? Error(forced, new { error = "forced " + (int)forced }) : request.RequestUri!.AbsolutePath switch
        {
            "/api/info" => Json(Info),
            "/api/auth/challenge" => Challenge(Read<ChallengeRequest>(request)),
            "/api/auth/login" => Login(Read<LoginRequest>(request)),
            "/api/auth/setup" => Setup(Read<SetupRequest>(request)),
            "/api/auth/activate-info" => Json(new ActivationInfoResponse(ApiCrypto.B64(KeySalt), 1000)),
            "/api/auth/activate" => Activate(Read<SetupRequest>(request)),
            "/api/auth/options" => Json(new LoginOptions(EntraLoginMode.Mixed, "tenant", "client", null, null, ["acme.example"],
                Convert.ToBase64String(Identity.ExportSubjectPublicKeyInfo()), true)),
            "/api/auth/entra" => Entra(Read<EntraLoginRequest>(request)),
            "/api/rpc" => Rpc(Read<RpcRequest>(request)),
            "/api/events" => Events(Read<RpcRequest>(request)),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        };

    private HttpResponseMessage Challenge(ChallengeRequest request)
    {
        var cid = Guid.NewGuid().ToString("N");
        var sn = RandomNumberGenerator.GetBytes(ApiCrypto.NonceBytes);
        _challenges[cid] = sn;
        return Json(new ChallengeResponse(cid, ApiCrypto.B64(sn), ApiCrypto.B64(_salt), ApiCrypto.AuthIterations));
    }

    private HttpResponseMessage Login(LoginRequest request)
    {
        // A challenge answers one login only.
        if (!_challenges.Remove(request.Cid, out var sn)) return Error(HttpStatusCode.Unauthorized, new { error = "challenge" });
        var cn = ApiCrypto.FromB64(request.Cn);
        var login = request.Login ?? "";
        // The proof is compared in fixed time. A missing login is proved as the empty string.
        if (!CryptographicOperations.FixedTimeEquals(ApiCrypto.LoginProof(_authKey, login, sn, cn), ApiCrypto.FromB64(request.Proof)))
            return Error(HttpStatusCode.Unauthorized, new { error = "bad login" });
        // The code is checked only after the password proof. The reply flags totp so the client
        // knows to ask for one.
        if (RequireCode && request.Totp != "123456") return Error(HttpStatusCode.Unauthorized, new { totp = true });
        // The assertion counts only if its signature is "signed:" plus the challenge. The refusal
        // carries the request and whether TOTP may stand in for it.
        if (KeyRequest is not null && request.Key?.Signature != "signed:" + KeyRequest.Challenge)
            return Error(HttpStatusCode.Unauthorized, new { key = KeyRequest, totp = KeyRequest.TotpAllowed });

        Logins++;
        var sid = Guid.NewGuid().ToString("N");
        // Derived from the same inputs as the proof, so the client can compute the same key.
        var sessionKey = ApiCrypto.SessionKey(_authKey, login, sn, cn);
        // The counter starts at 0, so the first RPC must use 1 or more.
        _sessions[sid] = (sessionKey, 0);
        LastSid = sid;
        // ForgeServerProof uses a random key, so the client's check of the server proof must fail.
        var proof = ApiCrypto.ServerProof(ForgeServerProof ? RandomNumberGenerator.GetBytes(32) : _authKey, login, sn, cn);
        var user = new AppUser { Login = Account, Role = UserRole.Admin };
        if (Envelope is not null) user.Envelope = Envelope;
        var payload = new LoginPayload(user, 30);
        // The AAD names the sid, tying the sealed payload to this session.
        return Json(new LoginResponse(sid, ApiCrypto.B64(proof), ApiCrypto.SealJson(sessionKey, payload, "RCM-LOGIN-PAYLOAD|" + sid)));
    }

    private HttpResponseMessage Rpc(RpcRequest request)
    {
        if (!_sessions.TryGetValue(request.Sid, out var session)) return Error(HttpStatusCode.Unauthorized, new { error = "session" });
        // Counters only go up within a session, and the AAD binds sid, counter, time and path.
        if (request.Ctr <= session.Counter) return Error(HttpStatusCode.BadRequest, new { error = "replay" });
        // The counter is stored only after the message opens. A request that fails to open does
        // not use up its counter.
        var call = ApiCrypto.OpenJson<RpcCall>(session.Key, request.Msg, ApiCrypto.RequestAad(request.Sid, request.Ctr, request.Ts, "api/rpc"));
        _sessions[request.Sid] = (session.Key, request.Ctr);
        Calls.Add(call.Method);
        // An unknown method still gets a sealed reply, carrying an error and a message key.
        var result = Methods.TryGetValue(call.Method, out var method) ? method(call.Args)
            : new RpcResult(false, null, "Unknown method", "unknownmethod", null, "server.errors.unknownMethod");
        // The reply AAD binds sid and counter, so a reply cannot be paired with another request.
        var sealedResult = ApiCrypto.SealJson(session.Key, result, ApiCrypto.ResponseAad(request.Sid, request.Ctr));
        return Json(new RpcResponse(TamperReplies ? Tampered(sealedResult) : sealedResult));
    }

    private HttpResponseMessage Entra(EntraLoginRequest request)
    {
        if (request.Token != EntraToken) return Error(HttpStatusCode.Unauthorized, new { error = "token" });
        Logins++;
        // Each Entra login uses a fresh ECDH key. SigningIdentity lets a test sign with a key
        // other than the one /api/auth/options advertises.
        using var ecdh = EntraCrypto.NewKey();
        var sid = Guid.NewGuid().ToString("N");
        var sn = RandomNumberGenerator.GetBytes(EntraCrypto.NonceBytes);
        var serverKey = EntraCrypto.PublicKey(ecdh);
        var sessionKey = EntraCrypto.SessionKey(ecdh, request.ClientKey, ApiCrypto.FromB64(request.Cn!), sn, sid);
        _sessions[sid] = (sessionKey, 0);
        LastSid = sid;
        var signature = EntraCrypto.Sign(SigningIdentity ?? Identity, EntraCrypto.Transcript(sid, serverKey, request.ClientKey, request.Cn!, ApiCrypto.B64(sn)));
        // Unlike password login, this payload hands the data key back directly.
        var payload = new LoginPayload(new AppUser { Login = "jan@acme.example" }, 30, DataKey: ApiCrypto.B64(new byte[32]), AuthMethod: SessionAuthMethod.Entra);
        return Json(new EntraLoginResponse(sid, serverKey, ApiCrypto.B64(sn), signature,
            ApiCrypto.SealJson(sessionKey, payload, "RCM-LOGIN-PAYLOAD|" + sid)));
    }

    private HttpResponseMessage Setup(SetupRequest request)
    {
        SetupPayload payload;
        // The key comes from the code and the client's salt. A wrong code fails to open and gets
        // 403.
        try { payload = ApiCrypto.OpenJson<SetupPayload>(ApiCrypto.SetupKey(SetupCode, ApiCrypto.FromB64(request.Salt)), request.Msg, ApiCrypto.SetupAad); }
        catch (CryptographicException) { return Error(HttpStatusCode.Forbidden, new { error = "code" }); }
        AdminLogin = payload.Admin.Login;
        (_salt, _authKey) = (ApiCrypto.FromB64(payload.AuthSalt), ApiCrypto.FromB64(payload.AuthKey));
        return Json(new { ok = true });
    }

    private HttpResponseMessage Activate(SetupRequest request)
    {
        ActivatePayload payload;
        try { payload = ApiCrypto.OpenJson<ActivatePayload>(ApiCrypto.SetupKey(SetupCode, ApiCrypto.FromB64(request.Salt)), request.Msg, ApiCrypto.ActivateAad); }
        catch (CryptographicException) { return Error(HttpStatusCode.Forbidden, new { error = "Invalid activation code" }); }
        ActivatedKek = payload.Kek;
        (_salt, _authKey) = (ApiCrypto.FromB64(payload.AuthSalt), ApiCrypto.FromB64(payload.AuthKey));
        return Json(new { ok = true });
    }

    private HttpResponseMessage Events(RpcRequest request)
    {
        if (!_sessions.TryGetValue(request.Sid, out var session)) return Error(HttpStatusCode.Unauthorized, new { error = "session" });
        // Events are sealed under a key derived from the session key, not the session key itself.
        // Their counter is not tracked.
        var key = ApiCrypto.EventKey(session.Key);
        var since = ApiCrypto.OpenJson<EventsRequest>(key, request.Msg, ApiCrypto.RequestAad(request.Sid, request.Ctr, request.Ts, "api/events")).Since;
        var batch = Queued.Where(e => e.Seq > since).ToList();
        // The returned bookmark is the last event's Seq, or the same since value when nothing is
        // new.
        var reply = ApiCrypto.SealJson(key, new EventsBatch(batch.Count == 0 ? since : batch[^1].Seq, batch), ApiCrypto.ResponseAad(request.Sid, request.Ctr));
        return Json(new RpcResponse(TamperReplies ? Tampered(reply) : reply));
    }

    /// <summary>
    /// Replaces the tag with random bytes so the client's open must fail.
    /// </summary>
    private static SealedMessage Tampered(SealedMessage message) => message with { T = ApiCrypto.B64(RandomNumberGenerator.GetBytes(16)) };

    private static T Read<T>(HttpRequestMessage request)
        => JsonSerializer.Deserialize<T>(request.Content!.ReadAsStream(), ApiCrypto.Json)!;

    private static HttpResponseMessage Json(object value) => new(HttpStatusCode.OK) { Content = JsonContent.Create(value, options: ApiCrypto.Json) };

    private static HttpResponseMessage Error(HttpStatusCode status, object body) => new(status) { Content = JsonContent.Create(body, options: ApiCrypto.Json) };
}
