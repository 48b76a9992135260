/*
 * Runs the database sign-in dialog from a LoginPromptRequest, which supplies defaults and every
 * callback: password authentication, Entra authentication, forgetting a remembered password, an
 * optional extra action and acceptance of a changed server identity. The constructor fixes the
 * Entra mode, which decides whether password fields, the Entra button or the break-glass link are
 * shown. Accept sends the input to Entra sign-in or to password authentication. SignInEntra holds
 * _busy for the length of its blocking callback and refreshes the commands, so the Entra,
 * extra-action and login paths cannot start it again while it runs. Events let a listener clear,
 * retry or refocus the password field, which this class does not manage.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.UI;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Common;

namespace RDPConnManager.Wpf.ViewModels.Login
{
    /// <summary>
    /// Dialog pro přihlášení k databázi.
    /// </summary>
    public sealed class LoginViewModel : WindowViewModel
    {
        private readonly LoginPromptRequest _request;
        private string _loginText;
        private bool _remember;
        private bool _canForget;
        private readonly EntraLoginMode _entraMode;
        /// <summary>
        /// Set only by BreakGlassCommand and never cleared here; once set, it reveals the password
        /// fields in EntraOnly mode.
        /// </summary>
        private bool _breakGlassShown;
        /// <summary>
        /// True only while SignInEntra is running its callback; it disables commands and makes
        /// Accept, LoginFieldLeft and SignInEntra return early.
        /// </summary>
        private bool _busy;
        private bool _canTrustNewKey;
        /// <summary>
        /// Holds the login for which Entra sign-in was last started automatically, so that leaving
        /// the field again with the same name does not start it again.
        /// </summary>
        private string _autoEntraLogin;
        private string _error = "";
        private string _notice = "";
        private string _domainHint = "";

        public LoginViewModel(LoginPromptRequest request)
        {
            _request = request;
            // Fills the mode, address and version texts before the other fields; if the store
            // cannot report them, only the database description is shown.
            ShowModeInfo(request.Store, request.DatabaseDescription);

            _loginText = request.LastLogin ?? "";
            RememberedPassword = request.RememberedPassword;
            // Remember starts checked when the request asks for it or when a password is already
            // remembered.
            _remember = request.RememberDefault || request.RememberedPassword != null;
            // Forgetting is offered only when the request provides a callback and there is a
            // remembered password, or when remembering is on by default.
            _canForget = request.ForgetRemembered != null
                && (request.RememberedPassword != null || request.RememberDefault);
            _error = request.Error ?? "";

            LoginCommand = new RelayCommand(Accept);
            ForgetCommand = new RelayCommand(Forget, () => CanForget);
            // Sets ChangeDatabaseRequested before closing with false, so the caller can tell a
            // database switch apart from a plain cancel.
            ChangeDatabaseCommand = new RelayCommand(() =>
            {
                ChangeDatabaseRequested = true;
                RequestClose(false);
            });

            // Without an Entra callback the mode is always RcmOnly, which hides every Entra
            // element; with a callback but no options it also falls back to RcmOnly.
            _entraMode = request.AuthenticateEntra != null
                ? request.EntraOptions?.Mode ?? EntraLoginMode.RcmOnly
                : EntraLoginMode.RcmOnly;
            EntraLoginCommand = new RelayCommand(() => SignInEntra(EntraHint()), () => ShowEntra && !_busy);
            // These properties are computed from _breakGlassShown, so they are notified by hand
            // after the field changes.
            BreakGlassCommand = new RelayCommand(() =>
            {
                _breakGlassShown = true;
                OnPropertyChanged(nameof(ShowPasswordFields));
                OnPropertyChanged(nameof(ShowBreakGlassLink));
                BreakGlassShown?.Invoke();
            });
            TrustNewKeyCommand = new RelayCommand(TrustNewKey, () => CanTrustNewKey);
            ExtraActionCommand = new RelayCommand(RunExtraAction, () => ShowExtraAction && !_busy);
            // Computes the hint for the prefilled last login, because the LoginText setter is not
            // run for the initial value.
            UpdateDomainHint();
        }

        public EntraLoginMode EntraMode => _entraMode;

        public bool ShowEntra => _entraMode != EntraLoginMode.RcmOnly;

        /// <summary>U PasswordOr je heslo i Entra zároveň — mezi nimi oddělovač.</summary>
        public bool ShowOrSeparator => _entraMode == EntraLoginMode.Mixed;

        /// <summary>
        /// True in every mode except EntraOnly, and in EntraOnly once break-glass has been chosen.
        /// </summary>
        public bool ShowPasswordFields => _entraMode != EntraLoginMode.EntraOnly || _breakGlassShown;

        public bool ShowBreakGlassLink => _entraMode == EntraLoginMode.EntraOnly && !_breakGlassShown;

        public bool ShowEntraOnlyHint => _entraMode == EntraLoginMode.EntraOnly;

        public string DomainHint
        {
            get => _domainHint;
            private set => Set(ref _domainHint, value);
        }

        public ICommand EntraLoginCommand { get; }

        public ICommand BreakGlassCommand { get; }

        public ICommand TrustNewKeyCommand { get; }

        /// <summary>The request's extra action (account activation), shown as a link under the password.</summary>
        public bool ShowExtraAction => _request.ExtraAction != null;

        public string ExtraActionCaption => _request.ExtraAction?.Item1 ?? "";

        public ICommand ExtraActionCommand { get; }

        public event Action BreakGlassShown;

        /// <summary>
        /// Always false when Entra is hidden; when the request has no Entra options, the domain
        /// list is empty.
        /// </summary>
        public bool IsEntraLogin => ShowEntra
            && EntraCrypto.IsEntraLogin(Login, (IEnumerable<string>)_request.EntraOptions?.Domains ?? new List<string>());

        public string[] Headline { get; } = { L.T("ui.login.headline1"), L.T("ui.login.headline2") };

        public string ModeGlyph { get; private set; } = "";

        public string ModeName { get; private set; } = "";

        public string ModeAddress { get; private set; } = "";

        public string VersionsText { get; private set; } = "";

        public string DatabaseText { get; private set; } = "";

        public bool ChangeDatabaseRequested { get; private set; }

        public bool ShowMode { get; private set; }

        public bool ShowDatabaseText { get; private set; }

        public string LoginText
        {
            get => _loginText;
            set
            {
                // Nothing happens when Set returns false, that is, when the value did not change.
                if (!Set(ref _loginText, value))
                    return;
                UpdateDomainHint();

                // If the field still holds the remembered password and the trimmed login no longer
                // matches the last login (ignoring case), the listener is asked to clear it. With
                // last login "Admin ", typing "admin" keeps the password and typing "bob" clears
                // it.
                if (RememberedPassword != null && Password == RememberedPassword
                    && !string.Equals(Login, _request.LastLogin?.Trim(), StringComparison.OrdinalIgnoreCase))
                    PasswordClearRequested?.Invoke();
            }
        }

        /// <summary>Uložené heslo předvyplněné v poli; po změně jména nebo zapomenutí se pole vyčistí.</summary>
        public string RememberedPassword { get; private set; }

        public bool CanForget
        {
            get => _canForget;
            private set => Set(ref _canForget, value);
        }

        public string Notice
        {
            get => _notice;
            private set => Set(ref _notice, value);
        }

        /// <summary>Zapomene uložené heslo pro poslední nebo zadané přihlašovací jméno.</summary>
        public ICommand ForgetCommand { get; }

        public event Action PasswordClearRequested;

        public string Password { get; set; } = "";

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

        public string Login => LoginText.Trim();

        public ICommand LoginCommand { get; }

        public ICommand ChangeDatabaseCommand { get; }

        public event Action RetryPasswordRequested;

        private void ShowModeInfo(IConnectionStore store, string description)
        {
            // Any InvalidOperationException or NotSupportedException raised while reading the
            // store leaves ShowMode false and falls back to the plain description; other
            // exceptions propagate out of the constructor.
            try
            {
                string glyph;
                string address;
                string versions;
                // For the API store the address is its URL; server version, protocol and schema
                // are appended only when LastInfo is present.
                if (store is ApiConnectionStore api)
                {
                    glyph = NodeIconCatalog.FindIcon("network")?.Glyph ?? "\uE968";
                    address = api.Url;
                    var info = api.LastInfo;
                    versions = L.F("ui.login.versionProgram", ("version", Versions.CurrentText));
                    if (info != null)
                    {
                        versions += "  ·  " + L.F("ui.login.versionServer", ("version", info.Version), ("protocol", info.Protocol))
                            + "  ·  " + L.F("ui.login.versionSchema", ("schema", info.SchemaVersion));
                    }
                }
                else
                {
                    // For any other store the glyph depends on whether it is shared. The address
                    // is the description after its first colon, trimmed: "File: C:\db" becomes
                    // "C:\db", and text without a colon is used whole.
                    glyph = !store.IsShared
                        ? "\uE8A5"
                        : NodeIconCatalog.FindIcon("people")?.Glyph ?? "\uE716";
                    address = description.Contains(":") ? description.Substring(description.IndexOf(':') + 1).Trim() : description;

                    int? schema = null;
                    // A failure to read the schema version is ignored, and the schema part is left
                    // out of the versions text.
                    try { schema = store.SchemaVersion; } catch (Exception) { }
                    versions = L.F("ui.login.versionProgram", ("version", Versions.CurrentText))
                        + (schema.HasValue ? "  ·  " + L.F("ui.login.versionSchema", ("schema", schema)) : "");
                }
                ModeGlyph = glyph;
                ModeName = L.F("ui.login.mode", ("mode", store.ModeName));
                ModeAddress = address;
                VersionsText = "✔ " + versions;
                ShowMode = true;
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is NotSupportedException)
            {
                // Režim nelze zjistit — zobrazí se aspoň popis databáze.
                DatabaseText = description;
                ShowDatabaseText = true;
            }
        }

        private void Forget()
        {
            // The callback receives the last login when there is one, otherwise the typed login; a
            // blank login skips the callback, but the local state below is still reset.
            var login = _request.LastLogin ?? Login;
            if (login.Trim().Length > 0)
                _request.ForgetRemembered?.Invoke(login);

            // The field is cleared only while it still holds the remembered value, so a password
            // the user typed is kept.
            if (RememberedPassword != null && Password == RememberedPassword)
                PasswordClearRequested?.Invoke();

            RememberedPassword = null;
            Remember = false;
            // Disables ForgetCommand through its CanExecute, so the password cannot be forgotten
            // twice.
            CanForget = false;
            Notice = L.T("ui.login.forgotten");
        }

        /// <summary>
        /// Nápověda jména pro přihlášení Entra — jen pokud jméno patří
        /// do některé z Entra domén.
        /// </summary>
        private string EntraHint() => IsEntraLogin ? Login : null;

        private void UpdateDomainHint()
        {
            var at = Login.LastIndexOf('@');
            DomainHint = IsEntraLogin && at > 0
                ? L.F("entraui.login.domainHint", ("domain", Login.Substring(at + 1)))
                : "";
        }

        private void Accept()
        {
            if (_busy)
                return;

            // A login in an Entra domain goes to Entra even if a password was typed, and is
            // recorded so that LoginFieldLeft will not start it a second time.
            if (IsEntraLogin)
            {
                _autoEntraLogin = Login;
                SignInEntra(Login);
                return;
            }

            // In EntraOnly mode without break-glass, no password can be entered, so Entra sign-in
            // starts without a login hint.
            if (!ShowPasswordFields)
            {
                SignInEntra(null);
                return;
            }

            if (Login.Length == 0 || Password.Length == 0)
            {
                Error = L.T("ui.login.missing");
                return;
            }

            WaitCursor.Show();
            try
            {
                // Authenticate returns null on success and an error message otherwise; on error
                // the dialog stays open, shows the message and raises RetryPasswordRequested.
                var result = _request.Authenticate(Login, Password);
                if (result != null)
                {
                    WaitCursor.Hide();
                    Error = result;
                    RetryPasswordRequested?.Invoke();
                    return;
                }

                RequestClose(true);
            }
            catch (Exception ex)
            {
                // An exception from the callback is shown as a database error, and the dialog
                // stays open.
                Error = L.F("ui.login.databaseError", ("error", ex.Message));
            }
            finally
            {
                WaitCursor.Hide();
            }
        }

        /// <summary>
        /// Runs the extra action with the typed login and password; its error is shown, and on
        /// success the same login and password sign in.
        /// </summary>
        private void RunExtraAction()
        {
            // Both fields are required before the action runs.
            if (Login.Length == 0 || Password.Length == 0)
            {
                Error = L.T("ui.login.missing");
                return;
            }

            Error = "";
            Notice = "";
            string? result;
            try
            {
                // The command is enabled only when ExtraAction is set, so the value is present
                // here when it runs through the command.
                result = _request.ExtraAction!.Value.Item2(Login, Password);
            }
            catch (Exception ex)
            {
                Error = L.F("ui.login.databaseError", ("error", ex.Message));
                return;
            }

            // On success Accept runs with the same input, so a login in an Entra domain would go
            // through Entra rather than the password.
            if (result != null)
                Error = result;
            else
                Accept();
        }

        /// <summary>
        /// Po opuštění pole se jménem z Entra domény spustí přihlášení Entra,
        /// pro totéž jméno jen jednou.
        /// </summary>
        public void LoginFieldLeft()
        {
            // Skips the call when the name is not in an Entra domain, when sign-in is already
            // running, or when the same name (ignoring case) was already tried automatically.
            if (!IsEntraLogin || _busy || string.Equals(_autoEntraLogin, Login, StringComparison.OrdinalIgnoreCase))
                return;

            _autoEntraLogin = Login;
            SignInEntra(Login);
        }
        public void SignInEntra(string loginHint)
        {
            // Does nothing without an Entra callback or while a sign-in is already running.
            if (_request.AuthenticateEntra == null || _busy)
                return;

            _busy = true;
            Error = "";
            Notice = "";
            // Refreshing after _busy is set disables every command whose CanExecute checks !_busy
            // while the callback blocks.
            RelayCommand.Refresh();
            WaitCursor.Show();
            try
            {
                // A null outcome means success and closes the dialog; any other outcome keeps it
                // open.
                var outcome = _request.AuthenticateEntra(loginHint, Remember);
                if (outcome == null)
                    RequestClose(true);
                else
                {
                    // A changed server identity enables the trust command only when the request
                    // can accept the change.
                    if (outcome.IdentityMismatch && _request.IdentityChange != null)
                        CanTrustNewKey = true;
                    // A cancelled sign-in leaves Error empty even if an error text is present.
                    if (!outcome.Cancelled && outcome.Error != null)
                        Error = outcome.Error;
                }
            }
            catch (Exception ex)
            {
                Error = L.F("entraui.login.failed", ("error", ex.Message));
            }
            finally
            {
                WaitCursor.Hide();
                // Cleared in finally so that both failures and exceptions enable the commands
                // again.
                _busy = false;
                RelayCommand.Refresh();
            }
        }
        public bool CanTrustNewKey
        {
            get => _canTrustNewKey;
            private set => Set(ref _canTrustNewKey, value);
        }

        private void TrustNewKey()
        {
            var change = _request.IdentityChange;
            if (change == null)
                return;
            // Shows the server and both fingerprints and goes on only if the user agrees; a
            // refusal changes nothing.
            if (!Dialogs.Ask(L.F("entraui.login.trustNewKeyQuestion",
                    ("server", change.Server),
                    ("old", change.OldFingerprint),
                    ("new", change.NewFingerprint)),
                L.T("ui.login.windowTitle"), true, DialogKind.Warning))
                return;

            // After the new key is accepted, the trust command is disabled and a notice is shown.
            // No sign-in starts here, so the user signs in again.
            change.Accept();
            CanTrustNewKey = false;
            Error = "";
            Notice = L.T("entraui.login.trustNewKeyDone");
        }
    }
}
