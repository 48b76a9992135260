/*
 * Asks for a client password and checks it through ApiConnectionStore.VerifyClientPassword for the
 * given node, closing with true on success. On an InvalidOperationException or
 * UnauthorizedAccessException it shows the message, clears the field and raises RetryRequested.
 * When the error means sessions ended or no password is set, OK stays disabled for the rest of
 * this instance's life.
 */
using RDPConnManager.Data.Api;
using RDPConnManager.Security;
using RDPConnManager.UI;
using System.Windows.Input;

namespace RDPConnManager.Wpf.ViewModels.Common;

/// <summary>
/// Dotaz na heslo ke klientu. Heslo ověřuje API; když relace skončily nebo heslo není nastaveno, potvrzení se zablokuje.
/// </summary>
public sealed class ClientPasswordPromptViewModel : WindowViewModel
{
    private readonly ApiConnectionStore _api;
    private readonly string _nodeId;
    /// <summary>
    /// Read by OkCommand's can-execute condition and never reset once set.
    /// </summary>
    private bool _blocked;
    private string _password = "";
    private string _error = "";

    public ClientPasswordPromptViewModel(ApiConnectionStore api, string nodeId, string what)
    {
        _api = api;
        _nodeId = nodeId;
        InfoText = L.F("ui.clientPassword.info", ("what", what));
        OkCommand = new RelayCommand(Ok, () => !_blocked);
    }

    public string InfoText { get; }

    public string Password { get => _password; set => Set(ref _password, value); }

    public string Error { get => _error; private set => Set(ref _error, value); }

    public ICommand OkCommand { get; }

    /// <summary>
    /// Vyvolá se po neplatném pokusu.
    /// </summary>
    public event Action? RetryRequested;

    private void Ok()
    {
        // An empty password is rejected here, without calling the API.
        if (Password.Length == 0)
        {
            Error = L.T("ui.clientPassword.missing");
            return;
        }
        try
        {
            // The finally block hides the cursor on every path, including exceptions that are not
            // caught here.
            WaitCursor.Show();
            _api.VerifyClientPassword(_nodeId, Password);
            RequestClose(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            Error = ex.Message;
            Password = "";
            RetryRequested?.Invoke();
            // Refresh is called after setting _blocked so that OkCommand's condition is evaluated
            // again.
            if (ApiErrors.SessionsEnded(ex) || ApiErrors.ClientPasswordNotSet(ex)) { _blocked = true; RelayCommand.Refresh(); }
        }
        finally { WaitCursor.Hide(); }
    }
}
