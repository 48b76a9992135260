using System.Security.Cryptography;
using RDPConnManager.Models;
using RDPConnManager.Security;
using RDPConnManager.UI;

namespace RDPConnManager.Wpf.ViewModels.Credentials;

/// <summary>ViewModel pro dialog editace sdíleného přihlášení (nové i stávající).</summary>
public sealed class CredentialEditViewModel : WindowViewModel
{
    private readonly SharedCredential _credential;
    private readonly CryptoService _crypto;
    private readonly bool _readOnly;
    private readonly bool _hideSecret;
    private bool _revealLogged;
    private bool _generated;

    public CredentialEditViewModel(SharedCredential credential, CryptoService crypto, string scopeText,
        bool readOnly, bool hideSecret)
    {
        _credential = credential;
        _crypto = crypto;
        _readOnly = readOnly;
        _hideSecret = hideSecret;
        // A record whose Version is 0 is treated as new, which drives the titles, the tooltip and
        // PasswordChanged.
        IsNew = credential.Version == 0;

        WindowTitle = IsNew ? L.T("security.credentialEdit.newTitle")
            : L.F("security.credentialEdit.editTitle", ("name", credential.Name));
        Heading = IsNew ? L.T("security.credentialEdit.newHeading") : credential.Name;
        SubText = scopeText;

        _name = credential.Name;
        _username = credential.Username ?? "";
        _domain = credential.Domain ?? "";
        // The description is shown with CRLF line endings, and Apply converts it back to LF.
        _description = (credential.Description ?? "").ReplaceLineEndings("\r\n");

        if (_hideSecret)
        {
            // The tooltip is null only for a new record without a stored password, because then
            // nothing is hidden.
            SecretToolTip = string.IsNullOrEmpty(credential.PasswordEnc) && IsNew
                ? null : L.T("security.credentialEdit.hiddenTip");
        }
        else
        {
            // If decryption fails, the field stays empty and the error is shown. Apply then
            // compares "" with SafeDecrypt's null as "", so the password is kept unless the user
            // types one.
            try { _secret = _crypto.DecryptOrNull(credential.PasswordEnc) ?? ""; }
            catch (CryptographicException) { _errorText = L.T("security.credentialEdit.decryptFailed"); }
        }

        OkCommand = new RelayCommand(Ok);
        GenerateCommand = new RelayCommand(Generate, () => !_readOnly);
    }

    /// <summary>Událost volaná při prvním odhalení uloženého hesla.</summary>
    public event EventHandler SecretRevealed;

    public bool IsNew { get; }
    public string WindowTitle { get; }
    public string Heading { get; }
    public string SubText { get; }
    public bool IsReadOnly => _readOnly;
    public bool IsEditable => !_readOnly;
    public string OkText => _readOnly ? L.T("common.close") : L.T("common.save");
    public bool CanShowSecret => !_hideSecret;
    public string SecretToolTip { get; }

    private string _name;
    public string Name
    {
        get => _name;
        set => Set(ref _name, value ?? "");
    }

    private string _username;
    public string Username
    {
        get => _username;
        set => Set(ref _username, value ?? "");
    }

    private string _domain;
    public string Domain
    {
        get => _domain;
        set => Set(ref _domain, value ?? "");
    }

    private string _secret = "";
    public string Secret
    {
        get => _secret;
        set => Set(ref _secret, value ?? "");
    }

    private bool _showSecret;
    public bool ShowSecret
    {
        get => _showSecret;
        set
        {
            // Set returns false when the value did not change, so assigning true again does not
            // raise the event a second time.
            if (!Set(ref _showSecret, value)) return;
            // A generated password is not the stored one, so showing it is not reported.
            if (value && !_revealLogged && !_generated && !string.IsNullOrEmpty(_credential.PasswordEnc))
            {
                _revealLogged = true;
                SecretRevealed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    private string _description;
    public string Description
    {
        get => _description;
        set => Set(ref _description, value ?? "");
    }

    private string _errorText = "";
    public string ErrorText
    {
        get => _errorText;
        private set => Set(ref _errorText, value);
    }

    private bool _focusName;
    public bool FocusName
    {
        get => _focusName;
        private set => Set(ref _focusName, value);
    }

    /// <summary>Nastaveno na true jen při skutečné změně hesla u stávajícího záznamu.</summary>
    public bool PasswordChanged { get; private set; }

    public System.Windows.Input.ICommand OkCommand { get; }
    public System.Windows.Input.ICommand GenerateCommand { get; }

    private void Generate()
    {
        // The flag is set before ShowSecret is switched on, so the reveal check below sees it and
        // raises no event.
        _generated = true;
        Secret = PasswordGenerator.Generate(16);
        if (!_showSecret && CanShowSecret) ShowSecret = true;
    }

    private void Ok()
    {
        if (_readOnly)
        {
            RequestClose(false);
            return;
        }
        if (Apply()) RequestClose(true);
    }

    /// <summary>Zapíše hodnoty do záznamu. false = validace (chyba se nastaví do <see cref="ErrorText"/>).</summary>
    public bool Apply()
    {
        if (string.IsNullOrWhiteSpace(_name))
        {
            ErrorText = L.T("security.credentialEdit.nameRequired");
            // Setting false and then true always produces a change notification, so the name field
            // gets focus again even when FocusName was already true.
            FocusName = false;
            FocusName = true;
            return false;
        }

        (string dom, string user) = SplitLogin(_domain, _username);

        _credential.Name = _name.Trim();
        _credential.Username = user;
        _credential.Domain = dom;

        // Heslo šifrujeme jen při skutečné změně: při skrytém hesle se nedešifrovalo,
        // takže prázdné pole znamená beze změny.
        string current = _hideSecret ? null : SafeDecrypt(_credential.PasswordEnc);
        // With a hidden password, an empty field means no change. Otherwise the field is compared
        // with the decrypted value: stored "abc" and field "abc" keeps the ciphertext, while field
        // "abd" re-encrypts it.
        if (_hideSecret ? _secret.Length > 0 : _secret != (current ?? ""))
        {
            _credential.PasswordEnc = _crypto.EncryptOrNull(_secret);
            // For a new record this stays false even though the password was set.
            PasswordChanged = !IsNew;
        }

        // A blank description is stored as null.
        _credential.Description = string.IsNullOrWhiteSpace(_description)
            ? null : _description.ReplaceLineEndings("\n");
        return true;
    }

    /// <summary>
    /// Oddělí doménu z přihlašovacího jména ve tvaru «DOM\user», pokud doména není vyplněna zvlášť.
    /// Vyplněná doména se nepřepisuje.
    /// </summary>
    public static (string domain, string username) SplitLogin(string domain, string login)
    {
        string dom = Clean(domain);
        string user = Clean(login);
        // A domain given separately always wins, and a backslash in the login is then kept as
        // typed.
        if (dom == null && user != null)
        {
            int slash = user.IndexOf('\\');
            // The backslash must have text on both sides. "CORP\jane" gives ("CORP", "jane"),
            // while "\jane" and "CORP\" are returned unchanged.
            if (slash > 0 && slash < user.Length - 1)
                return (user[..slash], user[(slash + 1)..]);
        }
        return (dom, user);
    }

    /// <summary>Dešifrace pro porovnání se starým heslem — rozbitý záznam = nepoužitelné heslo.</summary>
    private string SafeDecrypt(string enc)
    {
        try { return _crypto.DecryptOrNull(enc); }
        catch (CryptographicException) { return null; }
    }

    /// <summary>
    /// Turns blank or whitespace-only input into null and trims everything else.
    /// </summary>
    private static string Clean(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
