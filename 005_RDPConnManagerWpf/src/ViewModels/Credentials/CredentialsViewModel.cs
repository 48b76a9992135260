/*
 * Lists and manages shared credentials, either the global ones (no client given) or those of one
 * client, on top of the host's store and in-memory tree. Reload pulls credentials from the store
 * into the tree, rebuilds the rows from the tree and restores the selection. Add, edit, delete,
 * attach and history restore all end by calling Reload. The selected row drives the "used by" list
 * and whether each command is enabled. Edit rights come from the host's access rules, and in
 * connect-only mode passwords are never copied.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;

using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Credentials;
using RDPConnManager.Wpf.Views.Reports;

namespace RDPConnManager.Wpf.ViewModels.Credentials;

/// <summary>Zarządzanie poświadczeniami: globalnymi i klienta – dodawanie/edycja przez okienko, powiązanie z połączeniami o tym samym loginie i historia.
/// Hasła bez podglądu – kopiowane do schowka; bez uprawnień do edycji lista jest tylko do odczytu.</summary>
public sealed class CredentialsViewModel : WindowViewModel
{
    private readonly IMainHost _host;
    /// <summary>
    /// A client window lists only credentials whose ClientId equals this client's Id, and gives new
    /// credentials that ClientId.
    /// </summary>
    private readonly ConnectionNode? _client; // null = globalne
    /// <summary>
    /// Credential to select on the first Reload only; Reload clears it, so later reloads keep the
    /// user's current selection instead.
    /// </summary>
    private string? _initialSelectId;
    private Row? _selected;
    private bool _isEmpty;
    private string _statusText = "";

    public CredentialsViewModel(IMainHost host, ConnectionNode? client, string? selectId = null)
    {
        _host = host;
        _client = client;
        _initialSelectId = selectId;
        WindowTitle = client == null ? L.T("security.credentials.globalTitle") : L.F("security.credentials.clientTitle", ("client", client.Name));
        Heading = client == null ? L.T("security.credentials.globalTitle") : L.T("security.credentials.sharedHeading");
        SubText = client == null ? L.T("security.credentials.globalSubtext") : L.F("security.credentials.clientSubtext", ("client", client.Name));

        AddCommand = new RelayCommand(Add, () => CanEdit);
        // Edit stays enabled without edit rights because EditDialog then opens read-only and
        // discards the result.
        EditCommand = new RelayCommand(Edit, () => _selected != null);
        DeleteCommand = new RelayCommand(Delete, () => _selected != null && CanEdit);
        CopyLoginCommand = new RelayCommand(CopyLogin, () => !string.IsNullOrEmpty(_selected?.Credential.Username));
        // Podgląd hasła wyłączony: hasło kopiowane do schowka bez pokazywania.
        CopyPasswordCommand = new RelayCommand(CopyPassword, () => _selected != null && !PasswordsHidden);
        AttachCommand = new RelayCommand(AttachSameLogin, () => _selected != null && CanEdit);
        HistoryCommand = new RelayCommand(ShowHistory, () => _selected != null);
        RefreshCommand = new RelayCommand(Reload);
        // Otwiera politykę rotacji dla WYBRANEGO poświadczenia.
        RotationCommand = new RelayCommand(() => Features.Open("rotation.policy", new FeatureContext(_host, null, null, _selected!.Credential)), () => _selected != null && ShowRotation);
    }

    /// <summary>Rotacja dostępna tylko, gdy host ją obsługuje.</summary>
    public bool ShowRotation => Features.RotationSupported(_host);
    public ICommand RotationCommand { get; }

    public InfoBarState Info { get; } = new();
    public ObservableCollection<Row> Rows { get; } = [];
    public ObservableCollection<string> UsedBy { get; } = [];

    public string WindowTitle { get; }
    public string Heading { get; }
    public string SubText { get; }

    /// <summary>Edycja poświadczeń: dla klienta – według uprawnień do klienta, dla globalnych – tylko admin.</summary>
    public bool CanEdit => _client != null ? _host.Access.CanEdit(_client) : _host.IsAdmin;

    /// <summary>Tryb „tylko połączenie": we współdzielonej bazie nie-admin nie dostaje haseł klienta z tym trybem.</summary>
    public bool PasswordsHidden => (_host.Db.Store.IsShared && !_host.IsAdmin) && (_client?.Client.ConnectOnlyPasswords ?? false);

    /// <summary>
    /// Changing the selection rebuilds UsedBy from the tree paths of connections using the
    /// credential, refreshes the title that embeds the usage text, and re-evaluates every command's
    /// enabled state.
    /// </summary>
    public Row? Selected
    {
        get => _selected;
        set
        {
            // Stops when Set reports no change, so reassigning the same row does not rebuild the
            // list.
            if (!Set(ref _selected, value)) return;
            UsedBy.Clear();
            if (value != null)
                foreach (var path in Credentials.CredentialLinking.UsedBy(_host.Tree, value.Credential))
                    UsedBy.Add(path);
            OnPropertyChanged(nameof(UsedByTitle));
            RelayCommand.Refresh();
        }
    }
    public string UsedByTitle => _selected != null ? L.F("security.credentials.usedBy.titleWith", ("used", _selected.UsedText)) : L.T("security.credentials.usedBy.title");

    public bool IsEmpty { get => _isEmpty; private set => Set(ref _isEmpty, value); }
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    public ICommand AddCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand CopyLoginCommand { get; }
    public ICommand CopyPasswordCommand { get; }
    public ICommand AttachCommand { get; }
    public ICommand HistoryCommand { get; }
    public ICommand RefreshCommand { get; }

    public override void OnLoaded() => Reload();

    public void Reload()
    {
        // The selected id is saved before Rows.Clear drops the old Row objects, so the same
        // credential can be found again by id.
        var selectedId = _selected?.Credential.Id ?? _initialSelectId;
        _initialSelectId = null;

        // Only the listed exception types are caught; such a load failure goes to the info bar,
        // and the rows are then built from whatever credentials the tree already holds.
        try { _host.Tree.SetCredentials(_host.Db.Store.GetCredentials()); }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or NotSupportedException or System.IO.IOException or System.Net.Http.HttpRequestException)
        { Info.Show(Controls.InfoBarSeverity.Error, L.T("security.credentials.loadFailed"), ex.Message); }

        Rows.Clear();
        // Rows are filtered to this window's scope and sorted by name, ignoring case in the
        // current culture. Each row gets its usage count computed once here.
        foreach (var credential in _host.Tree.Credentials.Where(Belongs).OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase))
            Rows.Add(new Row(credential, _host.Tree.ConnectionsUsing(credential.Id).Count));

        IsEmpty = Rows.Count == 0;
        // Re-selects the same credential by id. If it is gone (deleted, or an unknown initial id),
        // the first row is chosen, or null when the list is empty.
        Selected = Rows.FirstOrDefault(r => r.Credential.Id == selectedId) ?? Rows.FirstOrDefault();
        // The status line shows the count, then adds a read-only note without edit rights and a
        // connect-only note when passwords are hidden.
        StatusText = L.N("security.credentials.status.count", Rows.Count) + (CanEdit ? "" : " · " + L.T("security.credentialEdit.readOnly"))
            + (PasswordsHidden ? " · " + L.T("security.credentials.status.connectOnly") : "");
    }

    /// <summary>
    /// The global window accepts only credentials flagged IsGlobal, so credentials of other clients
    /// never appear in either scope.
    /// </summary>
    private bool Belongs(SharedCredential credential) => _client != null ? credential.ClientId == _client.Id : credential.IsGlobal;
    private string Scope => _client != null ? L.F("security.credentials.scopeClient", ("client", _client.Name)) : L.T("security.credentials.scopeGlobal");
    /// <summary>
    /// Audit description, prefixed with the client name in a client window.
    /// </summary>
    private string AuditText(SharedCredential credential) => (_client != null ? _client.Name + ": " : "") + "poświadczenie „" + credential.Name + "”";

    // =======================================================================
    private void Add()
    {
        var credential = new SharedCredential { ClientId = _client?.Id };
        // EditDialog returns false on cancel, without edit rights, or when saving fails; nothing
        // is then attached or reloaded.
        if (!EditDialog(credential, true)) return;

        // nowe poświadczenie można od razu związać z połączeniami o tym samym loginie
        var attached = Credentials.CredentialLinking.ProposeAttach(Dialogs, _host.Tree, credential, _host.Access.CanEdit, _host.SaveNode);
        Reload();
        StatusText = attached > 0 ? L.N("security.credentials.status.addedAttached", attached, ("name", credential.Name)) : L.F("security.credentials.status.added", ("name", credential.Name));
    }

    private void Edit()
    {
        var credential = _selected?.Credential;
        if (credential == null) return;
        // The dialog edits a copy, so cancelling or a failed save leaves the listed credential
        // untouched. On success SetCredential puts the saved copy into the tree.
        var working = credential.Copy();
        if (!EditDialog(working, false)) return;
        Reload();
    }

    /// <summary>Okienko pojedynczego poświadczenia; bez uprawnień do edycji otwiera się tylko do odczytu.</summary>
    private bool EditDialog(SharedCredential credential, bool isNew)
    {
        // hasło niedostępne w oknie: ukryte (tryb „tylko połączenie") albo nie ma go lokalnie przy połączeniu z serwerem
        var passwordUnavailable = PasswordsHidden || (!isNew && string.IsNullOrEmpty(credential.PasswordEnc) && _host.Api != null);
        var window = new CredentialEditWindow(credential, _host.Db.Crypto, Scope, !CanEdit, passwordUnavailable);
        // Every reveal of the secret in the dialog is written to the audit log, with a null client
        // id for global credentials.
        window.SecretRevealed += (_, _) => _host.Db.Audit("secret.reveal", _client?.Id, AuditText(credential));

        // Without edit rights the dialog was read-only, so a confirmed result is still discarded.
        if (Dialogs.ShowDialog(window) != true || !CanEdit) return false;

        try { _host.Db.Store.SaveCredential(credential); }
        catch (ConcurrencyException exception)
        {
            // Another change was stored first: warn with the text that WhoWhen builds from the
            // exception, then reload so the window shows the stored version.
            Dialogs.Warning(L.F("security.credentials.conflict", ("name", credential.Name), ("error", exception.Message), ("who", ClientCard.ClientCardViewModel.WhoWhen(exception))), WindowTitle);
            Reload();
            return false;
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or NotSupportedException or System.IO.IOException or System.Net.Http.HttpRequestException)
        { Dialogs.Error(L.F("security.credentials.saveFailed", ("name", credential.Name)), ex); return false; }

        // The tree is updated only after a successful save. A password change on a credential that
        // connections use is reported in the host status bar with that count.
        _host.Tree.SetCredential(credential);
        var used = _host.Tree.ConnectionsUsing(credential.Id).Count;
        if (window.PasswordChanged && used > 0) _host.SetStatus(L.N("security.credentials.status.passwordChanged", used, ("name", credential.Name)));
        return true;
    }

    private void Delete()
    {
        var credential = _selected?.Credential;
        if (credential == null) return;

        var used = _host.Tree.ConnectionsUsing(credential.Id);
        string prompt;
        if (used.Count == 0)
        {
            prompt = L.F("security.credentials.delete.question", ("name", credential.Name));
        }
        else
        {
            // At most 15 sorted paths are listed as bullets. For example, 20 users give 15 lines
            // plus one line for the 5 others.
            var list = string.Join("\n", used.Select(_host.Tree.PathOf).OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase).Take(15).Select(p => "• " + p))
                       + (used.Count > 15 ? "\n" + L.N("security.credentials.more", used.Count - 15) : "");
            prompt = L.N("security.credentials.delete.inUse", used.Count, ("name", credential.Name), ("list", list));
        }

        // When the credential is in use, the confirmation is shown as a warning rather than a
        // question.
        if (!Dialogs.Ask(prompt, WindowTitle, used.Count > 0, used.Count > 0 ? DialogKind.Warning : DialogKind.Question)) return;

        // odepnij połączenia, do których masz dostęp
        var detached = 0;
        // Only connections the user may edit are detached. Each clears its CredentialId and is
        // counted only when SaveNode reports success; the other connections are left as they are.
        foreach (var owner in used.Where(_host.Access.CanEdit))
        {
            owner.Settings.CredentialId = null;
            if (_host.SaveNode(owner)) detached++;
        }

        try
        {
            // Runs after detaching, so if deletion fails the detached connections stay saved; the
            // error is shown and the list still reloads.
            _host.Db.Store.DeleteCredential(credential.Id);
            _host.Tree.RemoveCredential(credential.Id);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or NotSupportedException or System.IO.IOException or System.Net.Http.HttpRequestException)
        { Dialogs.Error(L.F("security.credentials.delete.failed", ("name", credential.Name)), ex); }

        Reload();
        StatusText = detached > 0 ? L.N("security.credentials.status.deletedDetached", detached, ("name", credential.Name)) : L.F("security.credentials.status.deleted", ("name", credential.Name));
    }

    private void CopyLogin()
    {
        var credential = _selected?.Credential;
        if (credential == null || string.IsNullOrEmpty(credential.DisplayUser)) return;
        // The status changes only when SecretClipboard reports success.
        if (SecretClipboard.SetText(credential.DisplayUser)) StatusText = L.T("security.credentials.status.loginCopied");
    }

    private void CopyPassword()
    {
        var credential = _selected?.Credential;
        if (credential == null) return;
        // Re-checked at run time: in connect-only mode the user gets an info message and nothing
        // is copied.
        if (PasswordsHidden) { Dialogs.Info(L.T("security.credentials.connectOnlyInfo"), WindowTitle); return; }
        // The encrypted value is fetched through the host; an empty value means there is no
        // password to copy.
        var encrypted = _host.CredentialSecretEnc(credential);
        if (string.IsNullOrEmpty(encrypted)) { StatusText = L.T("security.credentials.status.noPassword"); return; }

        string plain;
        // A CryptographicException or FormatException shows an error and copies nothing.
        try { plain = _host.Db.Crypto.Decrypt(encrypted); }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException)
        { Dialogs.Error(L.T("security.credentials.decryptFailed"), WindowTitle); return; }

        // do schowka jako sekret
        if (!SecretClipboard.CopySecret(plain)) return;
        // The audit entry is written only after the clipboard copy succeeded.
        _host.Db.Audit("secret.copy", _client?.Id, AuditText(credential));
        StatusText = L.T("security.credentials.status.passwordCopied");
    }

    private void AttachSameLogin()
    {
        var credential = _selected?.Credential;
        if (credential == null) return;

        // Both calls use the same access filter. A zero result with candidates present means the
        // user declined or saving failed, so no extra message is shown.
        var attached = Credentials.CredentialLinking.ProposeAttach(Dialogs, _host.Tree, credential, _host.Access.CanEdit, _host.SaveNode);
        // informuj tylko, gdy nie ma żadnych połączeń z tym samym loginem
        if (attached == 0 && Credentials.CredentialLinking.SameLoginCandidates(_host.Tree, credential, _host.Access.CanEdit).Count == 0)
            Dialogs.Info(string.IsNullOrEmpty(credential.Username)
                ? L.T("security.credentials.attach.noLogin")
                : L.F(credential.IsGlobal ? "security.credentials.attach.none" : "security.credentials.attach.noneClient", ("login", credential.DisplayUser)), WindowTitle);

        // Reloads even when nothing was attached, so the usage counts match the tree.
        Reload();
        if (attached > 0) StatusText = L.N("security.credentials.status.attached", attached, ("name", credential.Name));
    }

    private void ShowHistory()
    {
        var credential = _selected?.Credential;
        if (credential == null) return;
        // Captured in a local so the history loader always queries this credential, even if the
        // selection changes while the window is open.
        var id = credential.Id;
        // Restoring an entry is allowed only with edit rights, checked through CanEdit each time
        // the predicate runs.
        var window = new HistoryWindow(_host.Db, L.F("security.credentials.historySubject", ("name", credential.Name)),
            () => _host.Db.Store.GetHistory("credential", id),
            _ => CanEdit);
        Dialogs.ShowDialog(window);
        // Only a restore changes stored data, so only then is the list reloaded.
        if (window.Restored != null) Reload();
    }

    /// <summary>
    /// Display wrapper around a credential. The usage count is fixed at construction, so it
    /// reflects the tree at the last Reload.
    /// </summary>
    public sealed class Row(SharedCredential credential, int usedCount)
    {
        public SharedCredential Credential { get; } = credential;
        public string Name => Credential.Name;
        public string User => string.IsNullOrEmpty(Credential.DisplayUser) ? "—" : Credential.DisplayUser;
        /// <summary>
        /// Never shows the password, only fixed dots when an encrypted value exists, or a dash
        /// otherwise.
        /// </summary>
        public string PasswordText => string.IsNullOrEmpty(Credential.PasswordEnc) ? "—" : "••••••••";
        public int UsedCount { get; } = usedCount;
        public string UsedText => UsedCount == 0 ? L.T("security.credentials.row.unused") : L.N("security.credentials.row.connections", UsedCount);
        public string Scope => Credential.IsGlobal ? L.T("security.credentials.row.global") : L.T("security.credentials.row.client");
        public string Description => Credential.Description ?? "";
        public string Modified
        {
            get
            {
                // A round-trip parse keeps a UTC marker, so the time is shown in local time as
                // yyyy-MM-dd HH:mm. The modifier follows in parentheses when known. A missing or
                // unparsable value gives an empty string.
                if (!DateTime.TryParse(Credential.ModifiedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var modified)) return "";
                return $"{modified.ToLocalTime():yyyy-MM-dd HH:mm}" + (string.IsNullOrEmpty(Credential.ModifiedBy) ? "" : " (" + Credential.ModifiedBy + ")");
            }
        }
    }
}
