using RDPConnManager.Localization;

namespace RDPConnManager.Models;

/// <summary>Concurrency policy helpers for connections.</summary>
public static class Concurrency
{
    /// <summary>Seconds a lease lives without renewal.</summary>
    public const int LeaseSeconds = 120;

    /// <summary>Interval of lease renewal, in seconds.</summary>
    public const int RenewSeconds = 45;

    /// <summary>The connection's own policy wins; the client one serves when it has none.</summary>
    public static ConcurrencyPolicy Effective(ConcurrencyPolicy? connection, ConcurrencyPolicy? client) =>
        connection ?? client.GetValueOrDefault();

    /// <summary>
    /// Null maps to Inherit; other values are cast by number, so the two enums must share the
    /// numeric values of their policies.
    /// </summary>
    public static ConnectionConcurrency ToEditor(ConcurrencyPolicy? value) =>
        value is { } policy ? (ConnectionConcurrency)policy : ConnectionConcurrency.Inherit;

    /// <summary>
    /// Inherit or any number outside ConnectionConcurrency turns into null, meaning the client
    /// policy applies.
    /// </summary>
    public static ConcurrencyPolicy? FromEditor(ConnectionConcurrency value) =>
        value == ConnectionConcurrency.Inherit || !Enum.IsDefined(value) ? null : (ConcurrencyPolicy)value;

    /// <summary>
    /// Only the two blocking policies limit concurrent access; any other policy lets every request
    /// through.
    /// </summary>
    public static bool Blocks(ConcurrencyPolicy policy) =>
        policy == ConcurrencyPolicy.BlockAccount || policy == ConcurrencyPolicy.BlockResource;
}
