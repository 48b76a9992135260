using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RDPConnManager.Data.Api;

/// <summary>
/// Wire layer of the server API (docs/server-api.md §4): password-proven handshake, AEAD seal/open and
/// the canonical AAD strings. It mirrors the server's crypto byte-for-byte: the handshake blobs are
/// `server/src/crypto.rs`, the setup/activate envelopes are `routes/setup.rs` and the per request
/// AEAD is `routes/mod.rs` and `tunnel/frames.rs`.
/// </summary>
public static class ApiCrypto
{
    /// <summary>The API protocol version this build speaks (the server's RCM_API_PROTOCOL).</summary>
    public const int ProtocolVersion = 1;

    /// <summary>The login PBKDF2 floor, and the default a server that sends no It is assumed to use.</summary>
    public const int AuthIterations = 210_000;

    /// <summary>Client nonce length: 32 random bytes like the server, sent base64 (server side b64_32).</summary>
    public const int NonceBytes = 32;

    /// <summary>AAD under which the login payload confusion key is sealed (protocol::aad::LOGIN_PAYLOAD).</summary>
    public const string LoginPayloadAad = "RCM-LOGIN-PAYLOAD";

    /// <summary>AAD under which the admin's mailbox password is sealed (protocol::aad::SETUP).</summary>
    public const string SetupAad = "RCM-SETUP";

    /// <summary>AAD for the account-create activation response (protocol::aad::ACTIVATE), bound to the claim's txn.</summary>
    public const string ActivateAad = "RCM-ACTIVATE";

    /// <summary>
    /// Five minutes either side of the current time.
    /// </summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

    /// <summary>The one shared serializer options: web defaults, with null members left out when writing.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>auth_key = PBKDF2-SHA256(utf8("RCM-AUTH\0" + password), salt, iterations, 32) — crypto.rs::derive_auth_key verbatim.</summary>
    public static byte[] DeriveAuthKey(string password, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes("RCM-AUTH\0" + password), salt, iterations, HashAlgorithmName.SHA256, NonceBytes);

    /// <summary>The handshake proofs: HMAC over 'RCM-&lt;TAG&gt;\0' + utf8(login.trim().toLowerCase()) + '\0' + serverNonce + clientNonce.</summary>
    public static byte[] LoginProof(byte[] authKey, string login, byte[] serverNonce, byte[] clientNonce)
        => Mac(authKey, "RCM-LOGIN", login, serverNonce, clientNonce);

    /// <summary>
    /// Proves the server also knows the auth key; the distinct label keeps it from ever equalling
    /// the client's login proof for the same nonces.
    /// </summary>
    public static byte[] ServerProof(byte[] authKey, string login, byte[] serverNonce, byte[] clientNonce)
        => Mac(authKey, "RCM-SERVER", login, serverNonce, clientNonce);

    /// <summary>
    /// Derived only after both proofs are exchanged, from the same inputs, so both ends arrive at
    /// one key without it crossing the wire.
    /// </summary>
    public static byte[] SessionKey(byte[] authKey, string login, byte[] serverNonce, byte[] clientNonce)
        => Mac(authKey, "RCM-SESSION", login, serverNonce, clientNonce);

    /// <summary>
    /// The login is trimmed and lowercased before hashing, so "Admin " and "admin" produce the same
    /// proofs and keys.
    /// </summary>
    private static byte[] Mac(byte[] key, string label, string login, byte[] serverNonce, byte[] clientNonce)
        => HMACSHA256.HashData(key.AsSpan(),
            [.. Encoding.UTF8.GetBytes(label + "\0" + login.Trim().ToLowerInvariant() + "\0"), ..serverNonce, ..clientNonce]);

    /// <summary>Seals plaintext with AES-256-GCM under a fresh 12 byte nonce, with the AAD as the bound associated data.</summary>
    public static SealedMessage Seal(byte[] key, byte[] plain, string aad)
    {
        // A new random 12 byte nonce per call; reusing a nonce under one GCM key would break
        // confidentiality, so none is ever kept or counted here.
        var nonce = RandomNumberGenerator.GetBytes(12);
        // GCM ciphertext is exactly as long as the plaintext because the tag is carried
        // separately.
        var ciphertext = new byte[plain.Length];
        var tag = new byte[16];
        // The tag size given here must match the 16 byte tag buffer, or Encrypt throws.
        using var aes = new AesGcm(key, 16); // 16 byte tag: AES-GCM-16 per docs/server-api.md §4
        aes.Encrypt(nonce, plain, ciphertext, tag, Encoding.UTF8.GetBytes(aad));
        return new SealedMessage(
            Convert.ToBase64String(nonce), Convert.ToBase64String(ciphertext), Convert.ToBase64String(tag));
    }

    /// <summary>Opens a sealed message; the aad on either side must match or the tag fails.</summary>
    public static byte[] Open(byte[] key, SealedMessage message, string aad)
    {
        // Throws FormatException on malformed base64 before any decryption is tried.
        var ciphertext = Convert.FromBase64String(message.C);
        var plain = new byte[ciphertext.Length];
        using var aes = new AesGcm(key, 16);
        // Throws AuthenticationTagMismatchException, a CryptographicException, when the key,
        // nonce, tag, ciphertext or AAD differ in any byte; no plaintext is returned then.
        aes.Decrypt(Convert.FromBase64String(message.N), ciphertext, Convert.FromBase64String(message.T),
            plain, Encoding.UTF8.GetBytes(aad));
        return plain;
    }

    /// <summary>Seals a JSON body.</summary>
    public static SealedMessage SealJson<T>(byte[] key, T value, string aad)
        => Seal(key, JsonSerializer.SerializeToUtf8Bytes(value, Json), aad);

    /// <summary>Opens a sealed message and reads it as JSON; throws CryptographicException on a tag failure.</summary>
    public static T OpenJson<T>(byte[] key, SealedMessage message, string aad)
        => JsonSerializer.Deserialize<T>(Open(key, message, aad), Json)
           ?? throw new CryptographicException(L.T("core.api.emptyMessage"));

    /// <summary>The event channel key: HMAC-SHA256 of 'RCM-EVENTS' under the session key.</summary>
    public static byte[] EventKey(byte[] sessionKey) => HMACSHA256.HashData(sessionKey, Encoding.UTF8.GetBytes("RCM-EVENTS"));

    /// <summary>The AAD the client seals each request under: 'RCM-REQ|sid|counter|ts|path' (routes/mod.rs::request_aad).</summary>
    public static string RequestAad(string sid, long counter, long timestamp, string path)
        => $"RCM-REQ|{sid}|{counter}|{timestamp}|{path}";

    /// <summary>The AAD the client opens each response under: 'RCM-RESP|sid|counter' (routes/mod.rs::response_aad).</summary>
    public static string ResponseAad(string sid, long counter)
        => $"RCM-RESP|{sid}|{counter}";

    /// <summary>The setup envelope (routes/setup.rs::init_accept): key = PBKDF2-SHA256(utf8(normalized code), salt, 200k, 32), content AAD 'RCM-SETUP'.</summary>
    public static byte[] SetupKey(string setupCode, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(NormalizeSetupCode(setupCode)), salt, 200_000, HashAlgorithmName.SHA256, NonceBytes);

    /// <summary>Keeps only the letters and digits of the code, uppercased: the key is derived from the normalized form, never from what the admin typed.</summary>
    public static string NormalizeSetupCode(string code)
        => new([.. code.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant)]);

    /// <summary>Standard padded base64 of raw key/nonce bytes.</summary>
    public static string B64(byte[] data) => Convert.ToBase64String(data);

    /// <summary>
    /// Throws FormatException on input that is not valid base64.
    /// </summary>
    public static byte[] FromB64(string data) => Convert.FromBase64String(data);
}
