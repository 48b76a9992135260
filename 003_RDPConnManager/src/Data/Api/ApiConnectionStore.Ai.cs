using System.Text.Json;
using RDPConnManager.Models;
using RDPConnManager.Security;

namespace RDPConnManager.Data.Api;

public sealed partial class ApiConnectionStore
{
    /// <summary>Whether the connected server offers AI summaries.</summary>
    public bool SupportsAiSummaries => LastInfo?.AiSummaries ?? false;

    public AiSettings GetAiSettings() => Call<AiSettings>("GetAiSettings", new { }) ?? new AiSettings();
    /// <summary>
    /// A null answer yields fresh defaults, not the settings that were sent.
    /// </summary>
    public AiSettings SaveAiSettings(AiSettings settings) => Call<AiSettings>("SaveAiSettings", new { settings }) ?? new AiSettings();

    /// <summary>§ 38.3 – server-side summary of a session.</summary>
    public SessionSummaryResult SummarizeSession(string sessionId, string? note, string? language, List<SessionSnapshot>? snapshots) =>
        Call<SessionSummaryResult>("SummarizeSession", new { sessionId, note, language, snapshots }) ?? new SessionSummaryResult();

    public string RevokeAccess(string userId, string nodeId, string source, string sourceId) =>
        Call<string>("RevokeAccess", new { userId, nodeId, source, sourceId }) ?? "";

    public TunnelUsage GetTunnelUsage(string nodeId) =>
        Call<TunnelUsage>("GetTunnelUsage", new { nodeId }) ?? throw new InvalidOperationException(L.T("core.api.noTunnelState"));
    public void ReconnectTunnel(string nodeId, string? otp = null) => Call("ReconnectTunnel", new { nodeId, otp });

    /// <summary>
    /// Tests a tunnel end to end on the server side, optionally against one <paramref name="host"/>
    /// and with a trace route.
    /// </summary>
    public TunnelCheck CheckTunnel(string id, string? host = null, bool trace = false) =>
        Call<TunnelCheck>("CheckTunnel", new { id, host, trace }) ?? throw new InvalidOperationException(L.T("core.api.noResult"));

    /// <summary>The server's reasoning behind a failed <see cref="CheckTunnel"/>.</summary>
    public TunnelDiagnosis DiagnoseTunnel(string id, string? gatewayId = null) =>
        Call<TunnelDiagnosis>("DiagnoseTunnel", new { id, gatewayId }) ?? throw new InvalidOperationException(L.T("core.api.noResult"));

    /// <summary>
    /// Applies an administrator-approved correction to one field of a tunnel; the server validates the
    /// field and value.
    /// </summary>
    public TunnelDefinition ApplyTunnelFix(string id, string field, string value) =>
        Call<TunnelDefinition>("ApplyTunnelFix", new { id, field, value }) ?? throw new InvalidOperationException(L.T("core.api.noTunnel"));

    /// <summary>Opens a tunnel lease whose relay is served by the local listener; <paramref name="port"/>: the local port (null = automatically selected).</summary>
    public TunnelLease OpenTunnel(string nodeId, string? otp = null, int? port = null) =>
        (port is null ? Call<TunnelLease>("OpenTunnel", new { nodeId, otp }) : Call<TunnelLease>("OpenTunnel", new { nodeId, otp, port })) ??
        throw new InvalidOperationException(L.T("core.api.tunnelNotOpened"));
    public TunnelLease GetTunnelStatus(string leaseId) =>
        Call<TunnelLease>("TunnelStatus", new { leaseId }) ?? throw new InvalidOperationException(L.T("core.api.tunnelExpired"));
    public AuthenticatorCode GenerateTunnelOtp(string nodeId, string? tunnelId = null) =>
        Call<AuthenticatorCode>("GenerateTunnelOtp", new { nodeId, tunnelId }) ?? throw new InvalidOperationException(L.T("core.api.noCode"));
    public TunnelDefinition MoveTunnelOtpToAuthenticator(string id) =>
        Call<TunnelDefinition>("MoveTunnelOtpToAuthenticator", new { id }) ?? throw new InvalidOperationException(L.T("core.api.secretNotMoved"));

    public List<AuthenticatorEntry> GetAuthenticator(string? nodeId = null) =>
        Call<List<AuthenticatorEntry>>("GetAuthenticator", new { nodeId }) ?? [];
    public AuthenticatorEntry SaveAuthenticatorEntry(AuthenticatorEntry entry) =>
        Call<AuthenticatorEntry>("SaveAuthenticatorEntry", new { entry }) ?? throw new InvalidOperationException(L.T("core.api.entryNotSaved"));
    public void DeleteAuthenticatorEntry(string id) => Call("DeleteAuthenticatorEntry", new { id });
    /// <summary>Server-generated one-time password for an item with a stored TOTP secret (the secret itself is not transferred to the client).</summary>
    public AuthenticatorCode GenerateOtp(string id) =>
        Call<AuthenticatorCode>("GenerateOtp", new { id }) ?? throw new InvalidOperationException(L.T("core.api.noCode"));

    // ------------------------------------------------------------------ tunnel-gateway

    public List<GatewayStatus> GetGateways() => Call<List<GatewayStatus>>("GetGateways") ?? [];
    public GatewayDefinition PairGateway(string code, string name) =>
        Call<GatewayDefinition>("PairGateway", new { code, name }) ?? throw new InvalidOperationException(L.T("core.api.gatewayNotPaired"));
    public void DeleteGateway(string id) => Call("DeleteGateway", new { id });

    /// <summary>
    /// URL and keys for the local listener's relay channel of a tunnel lease: the query is
    /// authenticated with a MAC over the session key, lease, timestamp and nonce.
    /// </summary>
    public (Uri Uri, byte[] SendKey, byte[] ReceiveKey) PrepareRelay(string leaseId)
    {
        string sid;
        byte[] session;
        lock (_sync)
        {
            sid = _sid ?? throw new InvalidOperationException(L.T("core.api.notLoggedIn"));
            session = _sessionKey ?? throw new InvalidOperationException(L.T("core.api.notLoggedIn"));
        }
        // A new nonce per relay, so the MAC and the channel keys differ each time.
        var nonce = RelayChannel.NewNonce();
        // The timestamp enters the MAC so the server can refuse old URLs.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var mac = RelayChannel.Mac(session, sid, leaseId, ts, nonce);
        var uri = new UriBuilder(new Uri(_baseUri, "api/tunnel/relay"))
        { Scheme = _baseUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
          Query = $"sid={Uri.EscapeDataString(sid)}&lease={Uri.EscapeDataString(leaseId)}&ts={ts}&n={nonce}&mac={mac}" }.Uri;
        // The channel keys come from the session key, lease and nonce, so only this session can
        // read the relay.
        var (client, server) = RelayChannel.Keys(session, leaseId, nonce);
        return (uri, client, server);
    }

    // ------------------------------------------------------------------ § 19.9.9 cloud relay

    public ShareInfo StartShare(string nodeId) =>
        Call<ShareInfo>("StartShare", new { nodeId }) ?? throw new InvalidOperationException(L.T("core.api.shareNotStarted"));

    public ShareInfo JoinShare(string code) =>
        Call<ShareInfo>("JoinShare", new { code }) ?? throw new InvalidOperationException(L.T("core.api.shareCodeNotAccepted"));

    public void StopShare(string code) => Call("StopShare", new { code });

    /// <summary>§ B.1 – position+text mark in a recording.</summary>
    public void AddRecordingMark(string sessionId, long atMs, string text) => Call("AddRecordingMark", new { sessionId, atMs, text });

    /// <summary>
    /// Looks a shared session up by its code for anyone signed in; the server decides whether the
    /// caller rejoins it or has to ask to be let in.
    /// </summary>
    public ShareInfo FindShare(string code) =>
        Call<ShareInfo>("FindShare", new { code }) ?? throw new InvalidOperationException(L.T("core.api.shareNotFound"));

    public void RequestShare(string sessionId, string message) => Call("RequestShare", new { sessionId, message });
    public void RespondShareRequest(string requestId, bool accepted, string? message, string? code) =>
        Call("RespondShareRequest", new { requestId, accepted, message, code });
    public void InviteToShare(string code, string login, string? message) => Call("InviteToShare", new { code, login, message });
    public ShareInfo? AnswerShareInvite(string inviteId, bool accepted, string? message) =>
        Call<ShareInfo>("AnswerShareInvite", new { inviteId, accepted, message });

    /// <summary>
    /// URL of the share channel for the local listener: the query carries the role (owner/viewer) and is
    /// authenticated with a MAC over the session key, code, role, timestamp and nonce.
    /// </summary>
    public Uri PrepareShare(string code, bool owner)
    {
        string sid;
        byte[] session;
        lock (_sync)
        {
            sid = _sid ?? throw new InvalidOperationException(L.T("core.api.notLoggedIn"));
            session = _sessionKey ?? throw new InvalidOperationException(L.T("core.api.notLoggedIn"));
        }
        var role = owner ? "owner" : "viewer";
        var nonce = RelayChannel.NewNonce();
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Code and role are in the MACed string, so a viewer URL cannot be rewritten into an owner
        // URL.
        var mac = RelayChannel.Mac(session, sid, "share:" + code + ":" + role, ts, nonce);
        return new UriBuilder(new Uri(_baseUri, "api/share"))
        { Scheme = _baseUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
          Query = $"sid={Uri.EscapeDataString(sid)}&code={code}&role={role}&ts={ts}&n={nonce}&mac={mac}" }.Uri;
    }
}
