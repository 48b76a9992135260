using RDPConnManager.Data;
using RDPConnManager.Data.Api;

namespace RDPConnManager.Data;

/// <summary>Result of <see cref="ISessionPrompts.MasterPassword"/> and <see cref="ISessionPrompts.Login"/>; the prompts return <c>null</c> when the user cancelled the dialog.</summary>
public sealed record PasswordPromptResult(string Password, bool Remember);

/// <summary>
/// Host-supplied prompts for a login session; default members let a host without a feature decline
/// it rather than implement it.
/// </summary>
public interface ISessionPrompts
{
    /// <summary>True while Shift is held.</summary>
    bool ShiftPressed { get; }

    /// <summary>Reports a session phase to the host's status display.</summary>
    void SetStatus(string status);
    /// <summary>Dismisses the startup splash after acquisition completes.</summary>
    void HideSplash();

    /// <summary>
    /// Fire-and-forget notices; no result is returned to the session.
    /// </summary>
    void Warning(string title, string message);
    void Info(string title, string message);

    /// <summary>When the API is older than this client: offer the update now (true = updating, exit) or defer (false).</summary>
    bool UpdateBecauseTooOld(ApiConnectionStore api, VersionMismatchException mismatch);

    /// <summary>Uncredentialed-connection question — which store to open; null when the user quit.</summary>
    IConnectionStore? ChooseStore(AppConfig config);

    /// <summary>
    /// A null result means the user cancelled, not an empty password.
    /// </summary>
    PasswordPromptResult? MasterPassword(MasterPasswordRequest request);

    /// <summary>
    /// Same cancel rule as MasterPassword: null means cancelled.
    /// </summary>
    PasswordPromptResult? Login(LoginPromptRequest request);
    /// <summary>
    /// Null return is treated as no code entered.
    /// </summary>
    string? Code(CodePromptRequest request);
    string? Text(string title, string prompt);

    /// <summary>First-run admin bootstrap choice; null when cancelled.</summary>
    AdminSetupResult? AdminSetup(string databaseDescription);

    /// <summary>True when the prompt layer has asked the session to exit ("Quit", nothing opened).</summary>
    bool ExitRequested => false;

    /// <summary>True when the user left the login asking for another store; the session then shows the store picker.</summary>
    bool ChangeStoreRequested => false;

    /// <summary>Setup-required session → the forced TOTP enrolment.</summary>
    bool SetupTotp(ApiConnectionStore api, string login) => false;

    /// <summary>A security-key challenge → the choose-key prompt; null when the prompt was closed.</summary>
    SecurityKeyPromptResult? SecurityKey(SecurityKeyRequest request, string login, string? error) =>
        new(null, L.T("core.session.securityKeyUnsupported"));

    /// <summary>Setup-required session → the forced security-key enrolment.</summary>
    bool SetupSecurityKey(ApiConnectionStore api, string login, string? password) => false;

    /// <summary>Entra token authority for this process; null where Entra is unsupported.</summary>
    IEntraAuth? CreateEntraAuth(LoginOptions options) => null;
}
