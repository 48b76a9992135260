using System.Security.Cryptography;
using System.Text;

namespace RDPConnManager.Data.Api;

/// <summary>
/// Sid, ServerKey and Sn are the server's half of the transcript that Verify checks against the
/// identity key.
/// </summary>
public sealed record EntraLoginResponse(string Sid, string ServerKey, string Sn, string Sig, SealedMessage Payload);

/// <summary>
/// One-shot logon via a user's Microsoft Entra account. Trust root is the manager's OWN account signature: the client
/// knows its login email (which IS the Entra UPN), asks the server for a challenge, and the per-user identity key pins
/// the session to that exact account.
/// </summary>
public static class EntraCrypto
{
    public const int NonceBytes = 32;

    public static ECDiffieHellman NewKey() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public static string PublicKey(ECDiffieHellman key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// Salt is the client nonce followed by the server nonce, so swapping cn and sn derives a
    /// different key; the sid in the info string keeps keys from two sessions apart.
    /// </summary>
    public static byte[] SessionKey(ECDiffieHellman own, string otherPublicKeyB64, byte[] cn, byte[] sn, string sid)
    {
        using var other = ECDiffieHellman.Create();
        // Imports with the default curve object; the imported key carries its own curve, and a key
        // on another curve fails at DeriveRawSecretAgreement.
        other.ImportSubjectPublicKeyInfo(Convert.FromBase64String(otherPublicKeyB64), out var consumed);
        var shared = own.DeriveRawSecretAgreement(other.PublicKey);
        try
        {
            var salt = new byte[cn.Length + sn.Length];
            cn.CopyTo(salt, 0);
            sn.CopyTo(salt, cn.Length);
            // Output length reuses NonceBytes, giving a 32-byte key suitable for AES-256.
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, NonceBytes, salt,
                Encoding.UTF8.GetBytes("RCM-ENTRA-SESSION|" + sid));
        }
        finally { CryptographicOperations.ZeroMemory(shared); }
    }

    /// <summary>
    /// Both sides must build this byte for byte the same: order, separators and case all matter,
    /// and a field containing '|' can shift boundaries.
    /// </summary>
    public static byte[] Transcript(string sid, string serverKey, string clientKey, string cn, string sn) =>
        Encoding.UTF8.GetBytes(string.Concat("RCM-ENTRA-LOGIN|" + sid + "|" + serverKey + "|" + clientKey + "|" + cn + "|" + sn));

    /// <summary>
    /// Fixed-field P1363 gives a 64-byte r||s on P-256 rather than DER; Verify must use the same
    /// format.
    /// </summary>
    public static string Sign(ECDsa identity, byte[] transcript) =>
        Convert.ToBase64String(identity.SignData(transcript, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    /// <summary>
    /// Malformed base64 or key bytes yield false instead of an exception, so callers treat them
    /// like a bad signature.
    /// </summary>
    public static bool Verify(string identityKeyB64, byte[] transcript, string signatureB64)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(identityKeyB64), out _);
            return ecdsa.VerifyData(transcript, Convert.FromBase64String(signatureB64), HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception e) when (e is CryptographicException or FormatException) { return false; }
    }

    /// <summary>Decide the way in by the email's own domain (the UPN domain, which IS the account's tenant domain).</summary>
    public static bool IsEntraLogin(string? login, IEnumerable<string> domains)
    {
        // LastIndexOf so a quoted local part with '@' still splits at the domain; at 0 means no
        // local part and counts as not Entra.
        var at = login?.Trim().LastIndexOf('@') ?? -1;
        if (at <= 0) return false;
        var domain = login!.Trim()[(at + 1)..];
        // Configured domains may be written with or without a leading '@'; "@contoso.com" and
        // "contoso.com" both match.
        return domains.Any(d => string.Equals(d.Trim().TrimStart('@'), domain, StringComparison.OrdinalIgnoreCase));
    }
}
