/*
 * Holds an entry's current code, seconds remaining, period and digit count.
 */
namespace RDPConnManager.Models;

public sealed record AuthenticatorCode(
    string EntryId,
    string Code,
    int SecondsLeft,
    int Period,
    int Digits);
