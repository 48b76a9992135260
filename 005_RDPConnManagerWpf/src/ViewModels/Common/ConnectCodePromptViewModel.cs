/*
 * Asks for a six-digit code, keeps only the digits typed, and has the server check that code for
 * the given node through the API store. On success the returned status goes into Result and the
 * window closes with true. On an InvalidOperationException or UnauthorizedAccessException the
 * exception message is shown and RetryCodeRequested is raised. When ApiErrors reports that the
 * sessions have ended, the OK command is disabled for the rest of this dialog.
 */
using System;
using System.Linq;
using System.Windows.Input;
using RDPConnManager.Data.Api;

namespace RDPConnManager.Wpf.ViewModels.Common;

/// <summary>Zugriffskontroll-Code prüfen: 6 Ziffern werden vom Server geprüft</summary>
public sealed class ConnectCodePromptViewModel : WindowViewModel
{
    private readonly ApiConnectionStore _api;
    private readonly string _nodeId;
    private bool _blocked;                       // Sitzung beendet/abgelaufen: Eingabe ist sinnlos

    public ConnectCodePromptViewModel(ApiConnectionStore api, string nodeId, string what, int minutes)
    {
        _api      = api;
        _nodeId   = nodeId;
        // A minutes value of 0 selects the each-time text and -1 selects the whole-session text;
        // any other value, such as 15, selects the minutes text with that count.
        var valid = minutes == 0  ? L.T("ui.connectCode.validEach")
                  : minutes == -1 ? L.T("ui.connectCode.validSession")
                  : L.N("ui.connectCode.validMinutes", minutes);
        InfoText  = L.F("ui.connectCode.info", ("what", what), ("validity", valid));
        OkCommand = new RelayCommand(Ok, () => !_blocked);
    }

    public string InfoText { get; }

    private string _code = "";
    public string Code { get => _code; set => Set(ref _code, value); }

    private string _error = "";
    public string Error { get => _error; private set => Set(ref _error, value); }

    /// <summary>Ergebnis der Code-Prüfung durch den Server</summary>
    public ConnectCodeStatus? Result { get; private set; }

    public ICommand OkCommand { get; }

    /// <summary>Der Server hat den Code abgelehnt</summary>
    public event Action? RetryCodeRequested;

    private void Ok()
    {
        // A null Code counts as empty. Spaces and dashes are dropped, so "123 456" becomes
        // "123456".
        var digits = new string((Code ?? "").Where(char.IsDigit).ToArray());
        // Input with five digits, such as "12345", sets the error and never reaches the server.
        if (digits.Length != 6) { Error = L.T("ui.connectCode.missing"); return; }
        try
        {
            WaitCursor.Show();
            Result = _api.VerifyConnectCode(digits, _nodeId);
            RequestClose(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            Error = ex.Message;
            RetryCodeRequested?.Invoke();
            // _blocked is never reset. Refresh runs after it is set so that the command's
            // can-execute check picks up the new value.
            if (ApiErrors.SessionsEnded(ex)) { _blocked = true; RelayCommand.Refresh(); }
        }
        finally { WaitCursor.Hide(); }
    }
}
