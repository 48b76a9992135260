using System.Security.Cryptography;
using System.Text;

namespace RDPConnManager.Link.Stations;

/// <summary>
/// The viewer's half of the station key agreement. The viewer sends an ephemeral P-256 public key
/// (through the server, in the connect request); the agent answers over the relay with its own
/// ephemeral key, signed with the station key the server knows from enrollment. Both ends derive
/// the two direction keys from their ECDH secret, so the relay only ever carries ciphertext.
/// </summary>
public sealed class StationHandshake : IDisposable
{
    private readonly ECDiffieHellman _key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public StationHandshake(string sessionId)
    {
        SessionId = sessionId;
        PublicKey = _key.ExportSubjectPublicKeyInfo();
    }

    /// <summary>Known only once the server has answered the connect request.</summary>
    public string SessionId { get; set; }

    /// <summary>SubjectPublicKeyInfo of the viewer's ephemeral key.</summary>
    public byte[] PublicKey { get; }

    /// <summary>The bytes the agent signs: session id and both ephemeral keys, so a reply cannot be
    /// replayed into another session or paired with another viewer.</summary>
    public static byte[] Transcript(string sessionId, byte[] viewerKey, byte[] agentKey) =>
        Encoding.UTF8.GetBytes("RCM-STATION|" + sessionId + "|" + Convert.ToBase64String(viewerKey)
            + "|" + Convert.ToBase64String(agentKey));

    /// <summary>Checks the agent's signature with the station key and derives the session keys.</summary>
    /// <exception cref="CryptographicException">The signature does not match the station key.</exception>
    public StationKeys Complete(byte[] agentKey, byte[] signature, byte[] stationKey)
    {
        using (var station = ECDsa.Create())
        {
            station.ImportSubjectPublicKeyInfo(stationKey, out _);
            if (!station.VerifyData(Transcript(SessionId, PublicKey, agentKey), signature, HashAlgorithmName.SHA256))
                throw new CryptographicException(L.T("stations.api.badSignature"));
        }
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(agentKey, out _);
        return Derive(_key.DeriveRawSecretAgreement(peer.PublicKey), SessionId);
    }

    /// <summary>Both ends' key schedule: HKDF-SHA256 over the ECDH secret, salted with the session id.</summary>
    public static StationKeys Derive(byte[] secret, string sessionId)
    {
        var prk = HKDF.Extract(HashAlgorithmName.SHA256, secret, Encoding.UTF8.GetBytes(sessionId));
        byte[] Expand(string label, int length) =>
            HKDF.Expand(HashAlgorithmName.SHA256, prk, length, Encoding.UTF8.GetBytes("rcm-station " + label));
        var sas = Expand("sas", 4);
        var number = (((uint)sas[0] << 24) | ((uint)sas[1] << 16) | ((uint)sas[2] << 8) | sas[3]) % 1_000_000;
        return new StationKeys(Expand("viewer-to-agent", 32), Expand("agent-to-viewer", 32), number.ToString("000 000"));
    }

    public void Dispose() => _key.Dispose();
}

/// <summary>The derived keys: one per direction, and the short authentication string both users can compare.</summary>
public sealed record StationKeys(byte[] Send, byte[] Receive, string Sas);
