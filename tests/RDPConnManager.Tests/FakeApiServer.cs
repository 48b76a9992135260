using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;

namespace RDPConnManager.Tests;

/// <summary>
/// Test double of the product's API server: plays the server's side of the login handshake and the
/// sealed RPC envelope with <see cref="ApiCrypto"/>, the way the (absent) server does.
/// </summary>
internal sealed class FakeApiServer : HttpMessageHandler
{
    public const string Account = "admin";
    public const string Password = "S3cret-pass!";
    private readonly byte[] _salt = RandomNumberGenerator.GetBytes(16);
    private readonly byte[] _authKey;
    private readonly Dictionary<string, byte[]> _challenges = [];
    private readonly Dictionary<string, (byte[] Key, long Counter)> _sessions = [];

    public FakeApiServer(string password = Password) => _authKey = ApiCrypto.DeriveAuthKey(password, _salt, ApiCrypto.AuthIterations);

    /// <summary>RPC methods the test serves: method name → handler of the opened arguments.</summary>
    public Dictionary<string, Func<JsonElement, RpcResult>> Methods { get; } = [];
    public ServerInfo Info { get; set; } = new("fake", "6.3.0", 1, false, 8, "6.0.0");
    public List<string> Calls { get; } = [];
    public int Logins { get; private set; }
    public bool ForgeServerProof { get; set; }
    public bool TamperReplies { get; set; }
    public bool RequireCode { get; set; }

    public void ExpireSessions() => _sessions.Clear();

    public static RpcResult Ok(object? value) => new(true, JsonSerializer.SerializeToElement(value, ApiCrypto.Json), null, null, null);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        => Task.FromResult(Send(request, cancel));

    protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancel)
        => request.RequestUri!.AbsolutePath switch
        {
            "/api/info" => Json(Info),
            "/api/auth/challenge" => Challenge(Read<ChallengeRequest>(request)),
            "/api/auth/login" => Login(Read<LoginRequest>(request)),
            "/api/rpc" => Rpc(Read<RpcRequest>(request)),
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
        if (!CryptographicOperations.FixedTimeEquals(ApiCrypto.LoginProof(_authKey, login, sn, cn), ApiCrypto.FromB64(request.Proof)))
            return Error(HttpStatusCode.Unauthorized, new { error = "bad login" });
        if (RequireCode && request.Totp != "123456") return Error(HttpStatusCode.Unauthorized, new { totp = true });

        Logins++;
        var sid = Guid.NewGuid().ToString("N");
        var sessionKey = ApiCrypto.SessionKey(_authKey, login, sn, cn);
        _sessions[sid] = (sessionKey, 0);
        var proof = ApiCrypto.ServerProof(ForgeServerProof ? RandomNumberGenerator.GetBytes(32) : _authKey, login, sn, cn);
        var payload = new LoginPayload(new AppUser { Login = Account, Role = UserRole.Admin }, 30);
        return Json(new LoginResponse(sid, ApiCrypto.B64(proof), ApiCrypto.SealJson(sessionKey, payload, "RCM-LOGIN-PAYLOAD|" + sid)));
    }

    private HttpResponseMessage Rpc(RpcRequest request)
    {
        if (!_sessions.TryGetValue(request.Sid, out var session)) return Error(HttpStatusCode.Unauthorized, new { error = "session" });
        // Counters only go up within a session, and the AAD binds sid, counter, time and path.
        if (request.Ctr <= session.Counter) return Error(HttpStatusCode.BadRequest, new { error = "replay" });
        var call = ApiCrypto.OpenJson<RpcCall>(session.Key, request.Msg, ApiCrypto.RequestAad(request.Sid, request.Ctr, request.Ts, "api/rpc"));
        _sessions[request.Sid] = (session.Key, request.Ctr);
        Calls.Add(call.Method);
        var result = Methods.TryGetValue(call.Method, out var method) ? method(call.Args)
            : new RpcResult(false, null, "Unknown method", "unknownmethod", null, "server.errors.unknownMethod");
        var sealedResult = ApiCrypto.SealJson(session.Key, result, ApiCrypto.ResponseAad(request.Sid, request.Ctr));
        if (TamperReplies) sealedResult = sealedResult with { T = ApiCrypto.B64(RandomNumberGenerator.GetBytes(16)) };
        return Json(new RpcResponse(sealedResult));
    }

    private static T Read<T>(HttpRequestMessage request)
        => JsonSerializer.Deserialize<T>(request.Content!.ReadAsStream(), ApiCrypto.Json)!;

    private static HttpResponseMessage Json(object value) => new(HttpStatusCode.OK) { Content = JsonContent.Create(value, options: ApiCrypto.Json) };

    private static HttpResponseMessage Error(HttpStatusCode status, object body) => new(status) { Content = JsonContent.Create(body, options: ApiCrypto.Json) };
}
