using System;
using System.Collections.Generic;
using RDPConnManager.Models;

namespace RDPConnManager.Data.Api;

/// <summary>Jedno zdarzenie pulpitu.</summary>
public sealed record ServerEvent(
    long Seq, string Type, string At,
    string? FromLogin = null, string? FromName = null, string? ToLogin = null,
    string? NodeId = null, string? NodeName = null, string? RequestId = null,
    string? Message = null, bool? Accepted = null,
    // Docelowo tekst jest renderowany na kliencie językowym (klucz + argumenty) —
    // [Message] zostaje dla zgodności ze starymi klientami i serwerem.
    string? Code = null, string? Key = null, Dictionary<string, string>? Args = null);

/// <summary>
/// Maps a desktop event to display text and classifies it; every check also accepts events without
/// Key, which carry only the Polish Message text.
/// </summary>
public static class ServerEventTexts
{
    /// <summary>Tekst do wyświetlenia: klucz lokalizacji (gdy znany) rozwiązany na kliencie,
    /// inaczej [<see cref="ServerEvent.Message"/>].</summary>
    public static string? Text(ServerEvent e)
    {
        // An unknown key, say from a newer host, falls back to Message instead of showing the raw
        // key.
        var k = e.Key;
        // Key wins only when non-empty and known locally via L.Has; otherwise Message is returned,
        // which may be null. Args with no entries resolve through L.T rather than L.F.
        return !string.IsNullOrEmpty(k) && L.Has(k)
            ? (e.Args is { Count: > 0 } a ? L.F(k, a) : L.T(k))
            : e.Message;
    }

    /// <summary>Prośba o dostęp — zdarzenia bez [Key] (starsze serwery) rozpoznawane są
    /// po polskim tekście w [Message].</summary>
    public static bool IsAccessRequest(ServerEvent e)
        => e.Key == "server.events.accessRequest" || (e.Key is null && (e.Message?.StartsWith("Prośba", StringComparison.Ordinal) ?? false));

    /// <summary>Powiadomienie o nowym zgłoszeniu — styl alertu, nie zwykłego informatora.</summary>
    public static bool IsNewFeedback(ServerEvent e)
        => e.Key?.StartsWith("server.events.feedbackNew", StringComparison.Ordinal) == true
           || (e.Key is null && (e.Message?.StartsWith("Nowe zgłoszenie", StringComparison.Ordinal) ?? false));
}

/// <summary>Żądanie zdarzeń nowszych niż podany numer.</summary>
public sealed record EventsRequest(long Since);

/// <summary>Migawka zasięgu: drzewo połączeń widoczne dla pilota + znacznik, by nie
/// słać jej ponownie, gdy nic się nie zmieniło.</summary>
public sealed record TreeSnapshot(string Stamp, List<ConnectionNode> Nodes);

/// <summary>Paczka zdarzeń + znacznik ostatniego.</summary>
public sealed record EventsBatch(long Seq, List<ServerEvent> Events);

/// <summary>Powiązanie kanału pulpitu: id sesji oraz Seq zdarzeń, od którego klient
/// ciągnie dalej zdarzenia.</summary>
public sealed record EventChannelInfo(string Sid, long Seq);

/// <summary>Aktualizacja klienta: wersja, suma SHA-256, rozmiar i opcjonalny podpis.
/// [Rollback] dopuszcza powrót do starszej wersji.</summary>
public sealed record ClientUpdateInfo(string Version, string Sha256, long Size, string? Signature = null, bool Rollback = false);
