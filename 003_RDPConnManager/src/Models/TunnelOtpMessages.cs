namespace RDPConnManager.Models;
using RDPConnManager.Localization;

/// <summary>
/// Rozpoznawanie błędów klucza tunelu wymagającego OTP. Te same wiadomości
/// wytwarza demon (Tunnels/TunnelManager/StartTunnelAsync), tutaj służą
/// klientom do automatycznego otwarcia promptu kodu — w kolejce, bibliotece
/// i PowerShell reagują tak samo jak menedżer Windows.
/// </summary>
public static class TunnelOtpMessages
{
    /// <summary>Wiadomość demona, gdy tunel nie zna bieżącego kodu OTP.</summary>
    public const string Required = "Tunel wymaga kodu jednorazowego (OTP)";

    /// <summary>Wiadomość demona, gdy podany kod został odrzucony lub wygasł.</summary>
    public const string Rejected = "Kod OTP został odrzucony albo wygasł";
    /// <summary>
    /// Keys whose texts also count as a "required" prefix in IsRequired, alongside the fixed text.
    /// </summary>
    public static readonly string[] RequiredKeys = [
        "server.errors.tunnelOtpRequired", "server.errors.tunnelOtpRequiredGenerate"];

    /// <summary>Klasyfikator stabilny (ochrona przed zmianą języka serwera). serverMessages.md §11.2.</summary>
    public const string RequiredKind = "otp-required";
    /// <summary>
    /// Both kinds are checked before any message text, so they must stay stable across languages.
    /// </summary>
    public const string RejectedKind = "otp-rejected";

    /// <summary>
    /// Prefix match with ordinal comparison, so text after the fixed part may vary. Each key counts
    /// only when it passes the Has check. Null is never "required".
    /// </summary>
    public static bool IsRequired(string? message)
        => message is not null
        && (message.StartsWith(Required, StringComparison.Ordinal)
         || RequiredKeys.Any(key => L.Has(key) && message.StartsWith(L.T(key), StringComparison.Ordinal)));

    /// <summary>
    /// Only the fixed text is matched here, with no keyed variants. Null returns false.
    /// </summary>
    public static bool IsRejected(string? message)
        => message?.StartsWith(Rejected, StringComparison.Ordinal) == true;

    /// <summary>
    /// Klasyfikator schema/1: preferuj stabilny LastErrorKind, wiadomość —
    /// wyłącznie fallback dla serwera schema/0.
    /// </summary>
    public static bool NeedsCode(TunnelStatus? status)
        => status is not null
        && (status.LastErrorKind is RequiredKind or RejectedKind
            || IsRequired(status.LastError) || IsRejected(status.LastError));
}
