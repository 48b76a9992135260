using System.Security.Cryptography;
using System.Text;

namespace RDPConnManager.Security;

/// <summary>
/// Podpis aktualizacji kluczem wydawcy — ECDSA P-256 z SHA-256.
///
/// Klucz publiczny idzie <b>w kod programu</b>, więc podmiana paczki na serwerze nie wystarczy;
/// podpisywanie kluczem prywatnym nie istnieje w żadnym menu programu.
/// </summary>
public static class UpdateSignature
{
    /// <summary>Klucz publiczny wydawcy aktualizacji w SPKI/Base64.</summary>
    public const string PublisherKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEzZwPUE4SB029uySI0nxfQYRyatPeQ2ndbPgiuJqRGnQjlMg/sTTOkmtw4FoXUdlF/NH/JRoi97sVSJP1MIiUFg==";

    /// <summary>Klucz do sprawdzania podpisów w testach jednostkowych — używany zamiast klucza wydawcy.</summary>
    internal static string? TestPublisherKey;

    /// <summary>Najstarsza wersja agenta, która umie sprawdzić podpis.</summary>
    public const string MinAgentVersion = "3.2.2";

    /// <summary>Pole podpisu agenta: opcjonalny identyfikator klucza przed znakiem '|', za nim sam podpis.</summary>
    public static (string? KeyId, string SignatureText) ParseAgentSignature(string text)
    {
        int bar = text.IndexOf('|');
        // A bar at index 0 or no bar at all means no key id, so the whole text is taken as the
        // signature.
        return bar <= 0 ? (null, text.Trim()) : (text[..bar].Trim(), text[(bar + 1)..].Trim());
    }

    /// <summary>Podpisywany tekst: nazwa pliku, wersja i SHA-256 paczki.</summary>
    public static string Manifest(string fileName, string version, string sha256Hex)
        => $"RCM-UPDATE-1|{fileName}|{version}|{sha256Hex.ToUpperInvariant()}";

    /// <summary>Podpis kluczem prywatnym — używa go wyłącznie osobne narzędzie operatora.</summary>
    public static string Sign(ECDsa key, string fileName, string version, string sha256Hex)
        => Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(Manifest(fileName, version, sha256Hex)), HashAlgorithmName.SHA256));

    /// <param name="signature">Podpis z manifestu; brak lub zły = false, bez wyjątków na zepsutych danych ze strony.</param>
    public static bool Verify(string fileName, string version, string sha256Hex, string? signature, string? publisherKey = null)
    {
        // An empty signature is rejected before any key import.
        if (string.IsNullOrWhiteSpace(signature)) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(
                Convert.FromBase64String(publisherKey ?? TestPublisherKey ?? PublisherKey), out _);
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(Manifest(fileName, version, sha256Hex)),
                Convert.FromBase64String(signature.Trim()), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return false; }
    }
}
