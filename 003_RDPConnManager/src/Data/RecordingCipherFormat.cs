using System.Buffers.Binary;
using System.Security.Cryptography;

namespace RDPConnManager.Data;

/// <summary>
/// Format zaszyfrowanych nagrań RDPConnManager.
///
/// Plik: "RCMREC1\0" | nonce(12) | tag(16) | ciphertext;
/// kontekst powiązania (AAD) = "sessionId|seq" (plik z inną sesją/segmentem → błąd).
/// </summary>
public static class RecordingCipherFormat
{
    public static readonly byte[] Magic = "RCMREC1\0"u8.ToArray();

    /// <summary>
    /// 28 = nonce(12) + tag(16). Data holding the magic and header but no ciphertext still passes,
    /// since that is 36 bytes.
    /// </summary>
    public static bool IsEncrypted(ReadOnlySpan<byte> data) =>
        data.Length >= Magic.Length + 28 && data[..Magic.Length].SequenceEqual(Magic);

    /// <summary>Szybki test z pliku (czyta tylko pierwsze 8 bajtów).</summary>
    public static bool IsEncryptedFile(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // The buffer is 8 bytes, sized to the magic. A short Read is treated as not encrypted.
            Span<byte> head = stackalloc byte[Magic.Length];
            // The length check runs first, so files shorter than 36 bytes are never read.
            return fs.Length >= Magic.Length + 28
                && fs.Read(head) == head.Length
                && head.SequenceEqual(Magic);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A missing or locked file is reported as not encrypted rather than throwing. Other
            // exceptions, such as an invalid path, still propagate.
            return false;
        }
    }

    /// <summary>AAD wiążący plik z konkretną sesją i segmentem.</summary>
    public static string Context(string sessionId, int seq) => $"{sessionId}|{seq}";
}
