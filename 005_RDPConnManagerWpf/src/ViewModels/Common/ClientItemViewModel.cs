/*
 * Backs the window that shows or edits one ClientItem. The constructor copies the item's fields
 * into editable state, decrypting the secret unless hidden mode is on, and sets captions for the
 * item's category. Bindings change only these fields. The item itself is written back only by
 * Apply, which runs from OkCommand when the window is editable and the title is not blank.
 * GenerateCommand puts the result of PasswordGenerator.Generate(16) into the secret and reveals it
 * when revealing is allowed. Revealing a stored secret raises SecretRevealed at most once per
 * instance.
 */
using System.Security.Cryptography;
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Security;
using RDPConnManager.UI;

namespace RDPConnManager.Wpf.ViewModels.Common;

/// <summary>
/// Položka–záznam v invent. seznamu: specifická pro kategorii (popisky a hláška). Nemá SecretSet:
/// u Položek ve vynuceném režimu hodnota v tenantu vždy existuje, je pouze skrytá.
/// </summary>
public sealed class ClientItemViewModel : WindowViewModel
{
    private readonly ClientItem _item;
    private readonly CryptoService _crypto;
    private readonly bool _readOnly;
    private readonly bool _hideSecret;
    /// <summary>
    /// Set to true once SecretRevealed has fired and never reset, so the event is raised at most
    /// once for this instance.
    /// </summary>
    private bool _revealLogged;

    /// <summary>
    /// Becomes true after Generate, so that showing a freshly generated value is not reported as
    /// revealing the stored secret.
    /// </summary>
    private bool _generated;
    /// <summary>
    /// Assigned in the constructor from Categories, so it is never null after construction.
    /// </summary>
    private CategoryItem _category = null!;
    private string _itemTitle;
    private string _login = "";
    private string _secret = "";
    private bool _showSecret;
    private string _address = "";
    private string _phone = "";
    private string _email = "";
    private bool _hasValidUntil;
    private DateTime? _validUntil;
    private string _description = "";
    private string _errorText = "";
    private bool _focusTitle;
    private string _titleCaption = "";
    private string _addressCaption = "";
    private string _kindGlyph = "";
    private string _subText = "";

    /// <summary>Vyvolá se, když uživatel poprvé povolil zobrazení tajemství. <c>_revealLogged</c> omezuje událost na jednu za okno.</summary>
    public event EventHandler? SecretRevealed;

    public ClientItemViewModel(ClientItem item, CryptoService crypto, bool readOnly, bool hideSecret = false)
    {
        _item = item;
        _crypto = crypto;
        _readOnly = readOnly;
        _hideSecret = hideSecret;
        // A Version of 0 marks an item that was never saved, which selects the "new" window title
        // and heading; UpdateCaptions uses the same check for SubText.
        WindowTitle = item.Version == 0 ? L.T("main.clientItem.newWindowTitle") : L.F("main.clientItem.windowTitle", ("title", item.Title));
        Heading = item.Version == 0 ? L.T("main.clientItem.newHeading") : item.Title;
        // One entry for every enum value. It must be built before the lookup below, and First
        // throws if the item's category has no matching entry.
        Categories = Enum.GetValues<ClientItemCategory>().Select(c => new CategoryItem(c)).ToList();
        OkCommand = new RelayCommand(Ok, null);
        // Generating a password is disabled in read-only mode.
        GenerateCommand = new RelayCommand(Generate, () => !_readOnly);
        _category = Categories.First(c => c.Category == _item.Category);

        _itemTitle = _item.Title;
        _login = _item.Login ?? "";
        if (_hideSecret)
        {
            // Tajemství se nedešifruje; ukáže se jen, že hodnota v tenantu existuje a je skrytá.
            _secret = "";
            // Without an encrypted value there is nothing hidden, so no tooltip is set.
            SecretToolTip = string.IsNullOrEmpty(_item.SecretEnc) ? null : L.T("main.clientItem.secretHiddenTip");
        }
        else
        {
            try
            {
                // A missing value becomes an empty string. A decryption failure does not stop the
                // window from opening: the field stays empty and an error text is shown instead.
                _secret = crypto.DecryptOrNull(_item.SecretEnc) ?? "";
            }
            catch (CryptographicException)
            {
                _secret = "";
                _errorText = L.T("main.clientItem.decryptFailed");
            }
        }
        _address = _item.Address ?? "";
        _phone = _item.Phone ?? "";
        _email = _item.Email ?? "";
        // TryParse fails on null or unreadable text, which leaves the checkbox off. The picker
        // still gets today as its value, ready in case the user turns the date on. Apply writes
        // the date back in yyyy-MM-dd form.
        if (DateTime.TryParse(_item.ValidUntil, out var until))
        {
            _validUntil = until;
            _hasValidUntil = true;
        }
        else
        {
            _hasValidUntil = false;
            _validUntil = DateTime.Today;
        }
        // The stored text uses "\n" line breaks (see Apply), and the text box gets "\r\n"; Apply
        // converts back.
        _description = (_item.Description ?? "").ReplaceLineEndings("\r\n");
        UpdateCaptions();
    }

    public string WindowTitle { get; }
    public string Heading { get; }

    public bool IsReadOnly => _readOnly;
    public bool IsEditable => !_readOnly;
    public string OkText => _readOnly ? L.T("common.close") : L.T("common.save");

    /// <summary>Ve skrytém režimu se tajemství neukazuje vůbec.</summary>
    public bool CanShowSecret => !_hideSecret;

    /// <summary>Nápověda u skrytého tajemství; <c>null</c>, když hodnota chybí.</summary>
    public string? SecretToolTip { get; }

    public IReadOnlyList<CategoryItem> Categories { get; }
    public CategoryItem SelectedCategory
    {
        get => _category;
        set
        {
            // Null is ignored, and the captions are rebuilt only when Set reports an actual
            // change.
            if (value is not null && Set(ref _category, value))
                UpdateCaptions();
        }
    }

    /// <summary>Popisky vstupů a ikona se mění s kategorií.</summary>
    public string TitleCaption { get => _titleCaption; private set => Set(ref _titleCaption, value); }
    public string AddressCaption { get => _addressCaption; private set => Set(ref _addressCaption, value); }
    public string KindGlyph { get => _kindGlyph; private set => Set(ref _kindGlyph, value); }
    public string SubText { get => _subText; private set => Set(ref _subText, value); }

    public string ItemTitle { get => _itemTitle; set => Set(ref _itemTitle, value ?? ""); }
    public string Login { get => _login; set => Set(ref _login, value ?? ""); }
    public string Secret
    {
        get => _secret;
        set => Set(ref _secret, value ?? "");
    }
    public bool ShowSecret
    {
        get => _showSecret;
        set
        {
            // Set returns false when the value is unchanged, so setting the same value again does
            // nothing.
            if (!Set(ref _showSecret, value)) return;
            // Fires only the first time showing is turned on, only if no password was generated in
            // this window, and only if a stored encrypted value exists.
            if (value && !_revealLogged && !_generated && !string.IsNullOrEmpty(_item.SecretEnc))
            {
                _revealLogged = true;
                SecretRevealed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
    public string Address { get => _address; set => Set(ref _address, value ?? ""); }
    public string Phone { get => _phone; set => Set(ref _phone, value ?? ""); }
    public string Email { get => _email; set => Set(ref _email, value ?? ""); }
    public bool HasValidUntil
    {
        get => _hasValidUntil;
        set
        {
            // ValidUntilEnabled is derived from this flag, so it needs its own change
            // notification.
            if (Set(ref _hasValidUntil, value)) OnPropertyChanged(nameof(ValidUntilEnabled));
        }
    }
    /// <summary>
    /// The date can be edited only when it is turned on and the window is not read-only.
    /// </summary>
    public bool ValidUntilEnabled => _hasValidUntil && !_readOnly;
    public DateTime? ValidUntil { get => _validUntil; set => Set(ref _validUntil, value); }
    public string Description { get => _description; set => Set(ref _description, value ?? ""); }
    public string ErrorText { get => _errorText; private set => Set(ref _errorText, value); }
    public bool FocusTitle { get => _focusTitle; private set => Set(ref _focusTitle, value); }

    public ICommand OkCommand { get; }
    public ICommand GenerateCommand { get; }

    private void UpdateCaptions()
    {
        // Maps the category to captions and an icon glyph. Link uses the literal caption "URL",
        // and any unlisted category falls back to generic name and address captions.
        var (title, address, glyph) = _category.Category switch
        {
            ClientItemCategory.Contact => (L.T("main.clientItem.captionContactTitle"), L.T("main.clientItem.captionContactAddress"), "\uE77B"),
            ClientItemCategory.Access => (L.T("main.clientItem.captionAccessTitle"), L.T("main.clientItem.captionAccessAddress"), "\uE968"),
            ClientItemCategory.Credential => (L.T("main.clientItem.captionCredentialTitle"), L.T("main.clientItem.captionCredentialAddress"), "\uE8D7"),
            ClientItemCategory.License => (L.T("main.clientItem.captionLicenseTitle"), L.T("main.clientItem.captionLicenseAddress"), "\uEB95"),
            ClientItemCategory.Device => (L.T("main.clientItem.captionDeviceTitle"), L.T("main.clientItem.captionDeviceAddress"), "\uE7F8"),
            ClientItemCategory.Link => (L.T("main.clientItem.captionName"), "URL", "\uE71B"),
            _ => (L.T("main.clientItem.captionName"), L.T("main.clientItem.captionAddress"), "\uE8FD"),
        };
        TitleCaption = title;
        AddressCaption = address;
        KindGlyph = glyph;
        // The category name comes from CategoryItem.ToString, so it uses the enum's description
        // text.
        SubText = L.F(_item.Version == 0 ? "main.clientItem.subTextNew" : "main.clientItem.subText", ("category", _category.ToString()));
    }

    private void Generate()
    {
        // Must be set before the secret is shown on the next lines, so that this reveal does not
        // raise SecretRevealed.
        _generated = true;
        Secret = PasswordGenerator.Generate(16);
        // In hidden mode the generated value stays masked. It is still saved, because any
        // non-empty entry replaces the stored secret.
        if (!_showSecret && CanShowSecret) ShowSecret = true;
    }

    private void Ok()
    {
        // In read-only mode the window closes with false and nothing is applied.
        if (_readOnly) { RequestClose(false); return; }
        if (Apply()) RequestClose(true);
    }

    private bool Apply()
    {
        // A blank or whitespace title leaves the item untouched and keeps the window open.
        if (string.IsNullOrWhiteSpace(_itemTitle))
        {
            ErrorText = L.T("main.clientItem.nameRequired");
            FocusTitle = false;
            FocusTitle = true;                          // opakované nastavení z false znovu spustí hlášení ve view
            return false;
        }
        _item.Category = _category.Category;
        _item.Title = _itemTitle.Trim();
        _item.Login = Clean(_login);
        // Ve skrytém režimu se původní hodnota nezná; přepíše se jen tehdy, když je zadána nová.
        var originalSecret = _hideSecret ? null : SafeDecrypt(_item.SecretEnc);
        var entered = _secret;
        if (_hideSecret ? entered.Length > 0 : entered != (originalSecret ?? ""))
            _item.SecretEnc = _crypto.EncryptOrNull(entered);
        _item.Address = Clean(_address);
        _item.Phone = Clean(_phone);
        _item.Email = Clean(_email);
        // Both an unchecked box and a cleared picker (null date) store null.
        _item.ValidUntil = _hasValidUntil ? _validUntil?.ToString("yyyy-MM-dd") : null;
        // Whitespace-only text is stored as null.
        _item.Description = string.IsNullOrWhiteSpace(_description) ? null : _description.ReplaceLineEndings("\n");
        return true;
    }

    /// <summary>
    /// Unlike the constructor, which shows an error, this returns null when decryption fails.
    /// </summary>
    private string? SafeDecrypt(string? enc)
    {
        try { return _crypto.DecryptOrNull(enc); }
        catch (CryptographicException) { return null; }
    }

    /// <summary>
    /// Whitespace-only text becomes null, and any other text is trimmed: "  x " becomes "x".
    /// </summary>
    private static string? Clean(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public sealed record CategoryItem(ClientItemCategory Category)
    {
        /// <summary>
        /// Uses the enum's description text and falls back to the plain member name when that is
        /// null.
        /// </summary>
        public override string ToString() => new EnumDescriptionConverter(typeof(ClientItemCategory)).ConvertToString(Category) ?? Category.ToString();
    }
}
