/*
 * Handles the master password in three modes taken from the request: Create, Change and Unlock.
 * The constructor chooses the title, info text, captions, headline and whether the confirmation
 * field is shown, based on the mode; a title or info text in the request overrides the default. OK
 * checks the input for the mode and closes the dialog only when the check passes, leaving the
 * message in Error otherwise. Unlock delegates the check to an optional callback, while Create and
 * Change apply the password policy and then compare the password with the confirmation.
 */
using System;
using System.Windows.Input;
using RDPConnManager.Data;
using RDPConnManager.Security;
using RDPConnManager.UI;
using RDPConnManager.Wpf.ViewModels.Common;

namespace RDPConnManager.Wpf.ViewModels.Login
{
    /// <summary>
    /// Dialog pro master heslo — tvorba a změna (s potvrzením a kontrolou
    /// hesla), odemknutí (jen jedno pole). Titulek i vysvětlení jsou volitelné,
    /// jinak se použije výchozí text podle režimu.
    /// </summary>
    public sealed class MasterPasswordViewModel : WindowViewModel
    {
        private readonly MasterPasswordRequest _request;
        private bool _remember;
        private string _error = "";

        public MasterPasswordViewModel(MasterPasswordRequest request)
        {
            _request = request;
            var mode = request.Mode;
            // Any mode that is neither Create nor Change falls through to the Unlock texts.
            Title = request.Title ?? (mode == MasterPasswordMode.Create
                ? L.T("ui.master.titleCreate")
                : mode == MasterPasswordMode.Change ? L.T("ui.master.titleChange") : L.T("ui.master.titleUnlock"));
            DatabaseText = request.DatabaseDescription;
            InfoText = request.Info ?? (mode == MasterPasswordMode.Create
                ? L.T("ui.master.infoCreate")
                : mode == MasterPasswordMode.Change ? L.T("ui.master.infoChange") : L.T("ui.master.infoUnlock"));
            PasswordCaption = mode == MasterPasswordMode.Change ? L.T("ui.master.newPassword") : L.T("ui.master.password");
            // The confirmation field appears for Create and Change; Unlock needs one field only.
            ShowConfirm = mode != MasterPasswordMode.Unlock;
            OkText = mode == MasterPasswordMode.Unlock ? L.T("ui.master.unlock") : L.T("ui.master.savePassword");
            _remember = request.RememberDefault;
            // Here, by contrast, any mode that is neither Create nor Unlock gets the Change
            // headline.
            Headline = mode == MasterPasswordMode.Create
                ? new[] { L.T("ui.master.headlineCreate1"), L.T("ui.master.headlineCreate2") }
                : mode == MasterPasswordMode.Unlock
                    ? new[] { L.T("ui.master.headlineUnlock1"), L.T("ui.master.headlineUnlock2") }
                    : new[] { L.T("ui.master.headlineChange1"), L.T("ui.master.headlineChange2") };
            OkCommand = new RelayCommand(Ok);
        }

        public string Title { get; }

        public string DatabaseText { get; }

        public string InfoText { get; }

        public string PasswordCaption { get; }

        public bool ShowConfirm { get; }

        public string OkText { get; }

        public string[] Headline { get; }

        public string Password { get; set; } = "";

        public string Confirm { get; set; } = "";

        public bool Remember
        {
            get => _remember;
            set => Set(ref _remember, value);
        }

        public string Error
        {
            get => _error;
            private set => Set(ref _error, value);
        }

        public ICommand OkCommand { get; }

        public event Action RetryPasswordRequested;

        private void Ok()
        {
            // Cleared first so that an old message does not stay visible when this attempt
            // succeeds and the dialog closes.
            Error = "";
            if (_request.Mode == MasterPasswordMode.Unlock)
            {
                // Without a Validate callback any password unlocks; a false result shows the
                // wrong-password message and asks a listener to retry.
                if (_request.Validate != null && !_request.Validate(Password))
                {
                    Error = L.T("ui.master.wrong");
                    RetryPasswordRequested?.Invoke();
                    return;
                }
            }
            else
            {
                // The policy check runs with the login and comes before the confirmation check, so
                // a password that breaks the policy reports the policy error even when the
                // confirmation also differs.
                var error = PasswordPolicy.Check(Password, _request.Login);
                if (error != null)
                {
                    Error = error;
                    return;
                }
                // The password and confirmation are compared exactly, including case and spaces,
                // so "Secret1" against "secret1" fails.
                if (Password != Confirm)
                {
                    Error = L.T("ui.master.mismatch");
                    return;
                }
            }

            RequestClose(true);
        }
    }
}
