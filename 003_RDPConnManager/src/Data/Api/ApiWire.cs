namespace RDPConnManager.Data.Api;

/// <summary>One AEAD'd, base64 encoded envelope: nonce (12 bytes), ciphertext (tag detached) and the 16 byte tag, all base64.</summary>
public sealed record SealedMessage(string N, string C, string T);

/// <summary>GET /api/info: the unauthenticated probe answer. Kept in step with the server's InfoResponse (docs/server-api.md §8).</summary>
public sealed record ServerInfo(
    string Name, string Version, int Protocol, bool SetupRequired, int SchemaVersion, string MinClientVersion,
    bool ScriptTunnels = true, bool AiSummaries = false);

/// <summary>POST /api/login step one: the login name (an account username or a device id) to challenge.</summary>
public sealed record ChallengeRequest(string Login);

/// <summary>POST /api/login step one answer: the challenge id and server nonce plus the account salt and its iteration count.</summary>
public sealed record ChallengeResponse(string Cid, string Sn, string Salt, int It);
