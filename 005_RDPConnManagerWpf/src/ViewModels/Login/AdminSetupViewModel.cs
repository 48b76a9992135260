/*
 * Collects the login, optional display name and password with confirmation for a new administrator
 * account, with the login prefilled from the current account name. The OK command checks the input
 * and closes the dialog only when the check passes; otherwise the message stays in Error and the
 * dialog remains open.
 */
using System.Windows.Input;
using RDPConnManager.UI;
using RDPConnManager.Wpf.ViewModels.Common;

namespace RDPConnManager.Wpf.ViewModels.Login
{
    /// <summary>
    /// Dialog pro založení administrátorského účtu. Zadání ověřuje
    /// <see cref="UserValidation"/>.
    /// </summary>
    public sealed class AdminSetupViewModel : WindowViewModel
    {
        private string _loginText;
        private bool _remember;
        private string _displayNameText = "";
        private string _error = "";

        public AdminSetupViewModel(string databaseDescription)
        {
            InfoText = L.F("ui.adminSetup.info", ("database", databaseDescription));
            // The suggested login is the current account's user name in lower case, for example
            // "Admin" becomes "admin", and the user can still edit it.
            _loginText = DisplayAccount.UserName.ToLowerInvariant();
            OkCommand = new RelayCommand(Ok);
        }

        public string InfoText { get; }

        public string LoginText
        {
            get => _loginText;
            set => Set(ref _loginText, value);
        }

        public string DisplayNameText
        {
            get => _displayNameText;
            set => Set(ref _displayNameText, value);
        }

        public string Password { get; set; } = "";

        public string Confirm { get; set; } = "";

        public string[] Headline { get; } = { L.T("ui.adminSetup.headline1"), L.T("ui.adminSetup.headline2") };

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

        /// <summary>
        /// Trimmed here so that surrounding spaces in the field never reach validation or the
        /// caller.
        /// </summary>
        public string Login => LoginText.Trim();

        /// <summary>
        /// A blank or whitespace-only display name comes out as null rather than an empty string,
        /// so the caller can tell that no name was entered.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(DisplayNameText) ? null : DisplayNameText.Trim();

        public ICommand OkCommand { get; }

        private void Ok()
        {
            // Validate returns null when the input is acceptable; the ?? turns that into "", so an
            // empty Error is the only case that closes the dialog.
            Error = UserValidation.Validate(Login, Password, Confirm, requirePassword: true) ?? "";
            if (Error.Length == 0)
                RequestClose(true);
        }
    }
}
