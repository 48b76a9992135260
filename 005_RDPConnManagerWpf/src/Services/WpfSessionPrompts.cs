using System.Windows.Input;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Services.Entra;
using RDPConnManager.Wpf.Views.Login;
using RDPConnManager.Wpf.Views.SecurityUi;

namespace RDPConnManager.Wpf.Services;

/// <summary>The program's session prompts: the store picker, login, code, security-key, master password and first-admin windows.</summary>
public sealed class WpfSessionPrompts : ISessionPrompts
{
    /// <summary>An update was installed during the login; the process ends.</summary>
    public bool UpdateInstalled { get; private set; }

    public bool ExitRequested { get; private set; }

    public bool ChangeStoreRequested { get; private set; }

    public bool ShiftPressed => Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

    public void SetStatus(string status) => SplashService.Show(status);

    public void HideSplash() => SplashService.Hide();

    public void Warning(string title, string message)
    {
        HideSplash();
        Dialogs.Warning(null, message, title);
    }

    public void Info(string title, string message)
    {
        HideSplash();
        Dialogs.Info(null, message, title);
    }

    public bool UpdateBecauseTooOld(ApiConnectionStore api, VersionMismatchException mismatch)
    {
        HideSplash();
        return UpdateInstalled = UpdateService.UpdateBecauseTooOld(null, api, mismatch);
    }

    public IConnectionStore? ChooseStore(AppConfig config)
    {
        HideSplash();
        ChangeStoreRequested = false;
        var window = new StartupWindow(config);
        var opened = window.ShowDialog() == true;
        UpdateInstalled |= window.UpdateInstalled;
        ExitRequested = !opened;
        return opened ? window.Store : null;
    }

    public PasswordPromptResult? MasterPassword(MasterPasswordRequest request)
    {
        HideSplash();
        var window = new MasterPasswordWindow(request);
        return window.ShowDialog() == true ? new PasswordPromptResult(window.Password ?? "", window.Remember) : null;
    }

    public PasswordPromptResult? Login(LoginPromptRequest request)
    {
        HideSplash();
        var window = new LoginWindow(request);
        var accepted = window.ShowDialog() == true;
        ChangeStoreRequested = window.ChangeDatabaseRequested;
        return accepted ? new PasswordPromptResult(window.Password ?? "", window.Remember) : null;
    }

    public string? Code(CodePromptRequest request)
    {
        HideSplash();
        var window = new LoginCodeWindow(request);
        return window.ShowDialog() == true ? window.Value : null;
    }

    public string? Text(string title, string prompt)
    {
        HideSplash();
        return Dialogs.Prompt(null, title, prompt, required: true);
    }

    public AdminSetupResult? AdminSetup(string databaseDescription)
    {
        HideSplash();
        var window = new AdminSetupWindow(databaseDescription);
        return window.ShowDialog() == true
            ? new AdminSetupResult(window.Login, window.DisplayName, window.Password ?? "", window.Remember)
            : null;
    }

    public bool SetupTotp(ApiConnectionStore api, string login)
    {
        new TotpWindow(api, login).ShowDialog();
        return api.GetTotpEnabled();
    }

    /// <summary>The system's security-key prompt over the server's challenge, after the previous
    /// attempt's error; null when the user closed it.</summary>
    public SecurityKeyPromptResult? SecurityKey(SecurityKeyRequest request, string login, string? error)
    {
        HideSplash();
        if (!WindowsWebAuthn.IsAvailable)
            return new SecurityKeyPromptResult(null, L.T("core.session.securityKeyUnsupported"));
        if (error is not null)
            Dialogs.Warning(null, error, L.T("core.session.securityKeyTitle"));
        try
        {
            return new SecurityKeyPromptResult(WindowsWebAuthn.GetAssertion(WindowsWebAuthn.ActiveWindowHandle(), request));
        }
        catch (WebAuthnException ex) when (ex.Cancelled)
        {
            return null;
        }
        catch (WebAuthnException ex)
        {
            return new SecurityKeyPromptResult(null, L.F("security.keys.deviceError", ("error", ex.Name.Length > 0 ? ex.Name : ex.Message)));
        }
    }

    public bool SetupSecurityKey(ApiConnectionStore api, string login, string? password)
    {
        var window = new SecurityKeysWindow(api, login, password);
        window.ShowDialog();
        return window.KeyAdded;
    }

    public IEntraAuth? CreateEntraAuth(LoginOptions options) => new MsalEntraAuth(options);
}
