using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RDPConnManager.Data;

/// <summary>
/// Łańcuch hashy dziennika audytu (sha256). Wpis dziennika łączy się w łańcuch
/// przez hash poprzednika; segment nagrania łączy kolejne fragmenty w jednym seansie –
/// zmiana/wstawienie/skasowanie pośrodku psuje kolejne hashe.
/// </summary>
public static class AuditChain
{
    /// <summary>Hash wpisu dziennika: [previous, at, user, action, nodeId, details] –
    /// SERIALIZOWANE JSONem, nie konkatenowane stringi. Konkatenacja byłaby
    /// jednoznaczna tylko przy zakazie separatorów w polach; JSON nie wymaga tego założenia.</summary>
    public static string Entry(string previous, string at, string? userLogin, string action,
        string? nodeId, string? details) =>
        Hex(JsonSerializer.Serialize(new[] { previous ?? "", at, userLogin ?? "", action, nodeId ?? "", details ?? "" }));

    /// <summary>Hash segmentu nagrania: [previous, sessionId, seq, contentHash, size];
    /// previous wiąże go z poprzednim segmentem sesji.</summary>
    public static string Segment(string previous, string sessionId, int seq, string contentHash, long size) =>
        Hex(JsonSerializer.Serialize(new object[] { previous ?? "", sessionId, seq, contentHash, size }));

    /// <summary>sha256 treści (hex, małe litery).</summary>
    public static string Content(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>
    /// The output is lowercase hex of SHA-256 over the UTF-8 bytes: 64 characters.
    /// </summary>
    private static string Hex(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
