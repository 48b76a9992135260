/*
 * Backs the editor window for a one-time-password token. The constructor fills the fields from an
 * existing entry or from defaults and builds the place list. It then either fills the generator
 * checkboxes from the supplied users and groups, or marks them to be loaded in the background when
 * OnLoaded runs. Setting Secret, by typing or through ReadQr, runs ParseSecret, which normalizes
 * the secret, may copy otpauth parameters into the combo fields, and builds preview parameters
 * that a 500 ms timer turns into a live code. SaveAsync checks the normalized secret, builds an
 * AuthenticatorEntry, saves it on a worker thread and closes the window, while OnClosed stops the
 * timer and clears the secret state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Security;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Views.SecurityUi;

namespace RDPConnManager.Wpf.ViewModels.SecurityUi;

// VM okna tokenu: základní údaje, generátory (jen pro admina, seznam se případně načte na pozadí)
// a živý náhled vygenerovaného kódu. Chyby ukazuje v okně a oznamuje je přes ErrorShown.
public sealed class AuthenticatorEntryViewModel : WindowViewModel
{
    /// <summary>
    /// Label of place index 0, the choice that saves the token with no node.
    /// </summary>
    private static string PersonalPlace => L.T("security.authenticatorEntry.personalPlace");

    private readonly ApiConnectionStore _api;
    private readonly AuthenticatorEntry? _existing;
    private readonly bool _isAdmin;
    private readonly bool _loadGenerators;
    private readonly bool _readQrOnOpen;
    private readonly IReadOnlyList<(string Id, string Name)> _places;
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so UpdatePreview can set bound properties
    /// directly; it runs only while valid preview parameters exist.
    /// </summary>
    private readonly DispatcherTimer _previewTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };

    public InfoBarState Info { get; } = new();

    public AuthenticatorEntryViewModel(ApiConnectionStore api, AuthenticatorEntry? existing, bool isAdmin,
        IReadOnlyList<(string Id, string Name)> places, string? nodeId, bool readQrOnOpen = false,
        List<AppUser>? users = null, List<AccessGroup>? groups = null)
    {
        _api = api;
        _existing = existing;
        _isAdmin = isAdmin;
        // Reading a QR code on open applies only to new tokens, never when editing.
        _readQrOnOpen = readQrOnOpen && existing == null;
        WindowTitle = existing == null
            ? L.T("security.authenticatorEntry.new")
            : L.F("security.authenticator.titleClient", ("client", existing.Name));
        Heading = existing == null ? L.T("security.authenticatorEntry.new") : existing.Name;
        Subtitle = existing != null
            ? L.T("security.authenticatorEntry.subtitle.edit")
            : L.T("security.authenticatorEntry.subtitle.new");
        HasSavedSecret = existing?.HasSecret == true;
        SecretHint = HasSavedSecret
            ? L.T("security.authenticatorEntry.secret.savedHint")
            : L.T("security.authenticatorEntry.secret.hint");

        _name = existing?.Name ?? "";
        _issuer = existing?.Issuer ?? "";
        _account = existing?.Account ?? "";
        _notes = existing?.Notes ?? "";
        // Pick falls back to the first offered option when the stored value is not offered, so a
        // stored digit count of 7 shows as "6" and an unknown algorithm shows as "SHA1".
        _algorithm = Pick(Algorithms, existing?.Algorithm ?? "SHA1");
        _digits = Pick(DigitsOptions, (existing?.Digits ?? 6).ToString());
        _period = Pick(PeriodOptions, (existing?.Period ?? 30).ToString());

        // Places is offset by one against _places: index 0 is the personal place and index i maps
        // to _places[i - 1], which SaveAsync relies on when it resolves NodeId.
        var names = new List<string?> { PersonalPlace };
        names.AddRange(places.Select(p => p.Name));
        // FindIndex returns -1 for a node that is not listed, so the +1 yields 0; a node at
        // position 2 of places yields index 3.
        var placeIndex = nodeId == null
            ? 0 // soukromý token má předvolené osobní místo
            : places.ToList().FindIndex(p => p.Id == nodeId) + 1;
        // With two listed places and an unlisted node, the node is appended as a third name,
        // placeIndex becomes 3, and _places gains the node so that _places[2] resolves when
        // saving.
        if (placeIndex <= 0 && nodeId != null) // uzel v seznamu není — doplní se na konec
        {
            names.Add(existing?.NodeName ?? L.T("security.authenticatorEntry.place.client"));
            places = [.. places, (nodeId, existing?.NodeName ?? L.T("security.authenticatorEntry.place.client"))];
            placeIndex = names.Count - 1;
        }
        _places = places;
        Places = names;
        _placeIndex = placeIndex;
        // Místo lze měnit u nového tokenu, nebo když je na výběr víc než jedno místo.
        PlaceEnabled = existing == null || places.Count > 1;

        // Supplied lists take precedence, and a missing one counts as empty; without either list,
        // only admins load generators in the background.
        if (users != null || groups != null)
        {
            FillGenerators(users ?? [], groups ?? []);
        }
        else
        {
            _loadGenerators = isAdmin;
        }

        ReadQrCommand = new RelayCommand<OtpUi.QrSource>(ReadQr);
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        _previewTimer.Tick += (_, _) => UpdatePreview();
    }

    // Token po úspěšném uložení.
    public AuthenticatorEntry? Saved { get; private set; }

    public string WindowTitle { get; }
    public string Heading { get; }
    public string Subtitle { get; }
    public bool IsNew => _existing == null;

    public bool HasSavedSecret { get; }
    public string SecretHint { get; }

    private string? _secret;
    public string? Secret
    {
        get => _secret;
        set
        {
            // Null is stored as empty text, and an unchanged value does not reparse.
            if (!Set(ref _secret, value ?? "")) return;
            OnPropertyChanged(nameof(SecretHintVisible));
            ParseSecret();
        }
    }

    // Nápověda se ukazuje jen u prázdného pole.
    public bool SecretHintVisible => string.IsNullOrEmpty(_secret);

    private string _name;
    public string Name { get => _name; set => Set(ref _name, value); }

    private string _issuer;
    public string Issuer { get => _issuer; set => Set(ref _issuer, value); }

    private string _account;
    public string Account { get => _account; set => Set(ref _account, value); }

    private string _notes;
    public string Notes { get => _notes; set => Set(ref _notes, value); }

    // Parametry generátoru nabízené v ComboBoxech; VM drží jejich hodnotu jako řetězec.
    public IReadOnlyList<string> Algorithms { get; } = ["SHA1", "SHA256", "SHA512"];
    public IReadOnlyList<string> DigitsOptions { get; } = ["6", "8"];
    public IReadOnlyList<string> PeriodOptions { get; } = ["30", "60"];

    private string _algorithm;
    public string Algorithm { get => _algorithm; set => SetParameter(ref _algorithm, value); }

    private string _digits;
    public string Digits { get => _digits; set => SetParameter(ref _digits, value); }

    private string _period;
    public string Period { get => _period; set => SetParameter(ref _period, value); }

    // Nabídka míst: osobní místo, pak uzly.
    public IReadOnlyList<string> Places { get; }

    private int _placeIndex;
    public int PlaceIndex
    {
        get => _placeIndex;
        // GeneratorsVisible depends on the place index, so it is re-raised whenever the index
        // changes.
        set { if (Set(ref _placeIndex, value)) OnPropertyChanged(nameof(GeneratorsVisible)); }
    }

    public bool PlaceEnabled { get; }

    /// <summary>
    /// Treating any index at or below 0 as personal also covers -1 from a cleared selection, which
    /// then saves with a null NodeId.
    /// </summary>
    private bool IsPersonal => _placeIndex <= 0;
    public bool GeneratorsVisible => _isAdmin && !IsPersonal;

    private bool _generatorsLoading;
    public bool GeneratorsLoading
    {
        get => _generatorsLoading;
        private set => Set(ref _generatorsLoading, value);
    }

    /// <summary>
    /// One checkbox row for either a group or a user; when saving, Group decides whether Id goes
    /// into GeneratorGroupIds or GeneratorUserIds.
    /// </summary>
    public sealed class Generator(string id, bool group, string text, bool isChecked) : ObservableObject
    {
        private bool _checked = isChecked;

        public string Id { get; } = id;
        public bool Group { get; } = group;
        public string Text { get; } = text;
        public string Glyph => Group ? "\uE716" : "\uE77B";

        public bool Checked { get => _checked; set => Set(ref _checked, value); }
    }

    // Zaškrtnutelné uživatelské účty (ne admini — ti vidí každý token vždy) a skupiny.
    public ObservableCollection<Generator> Generators { get; } = [];

    // Při otevření s příznakem načte QR ze schránky, pokud v ní je obrázek.
    public void OnContentRendered()
    {
        if (_readQrOnOpen && SafeContainsImage())
        {
            ReadQr(OtpUi.QrSource.Clipboard);
        }
    }

    public ICommand ReadQrCommand { get; }

    public AsyncRelayCommand SaveCommand { get; }

    // Oznámí oknu, že se zobrazila chyba.
    public event Action? ErrorShown;

    // -- okno ----------------------------------------------------------------------------------------------------

    public override async void OnLoaded()
    {
        // OnLoaded is async void, so only the exception types caught inside LoadGeneratorsAsync
        // are handled.
        if (_loadGenerators)
        {
            await LoadGeneratorsAsync();
        }
    }

    public override void OnClosed()
    {
        // _closed stops a still-running generator load from touching the window; fields are
        // cleared directly rather than through Secret, so no reparse or notification happens.
        _closed = true;
        _previewTimer.Stop();
        _preview = null;
        _secret = null;
        _normalized = null;
    }

    // -- pomocné -------------------------------------------------------------------------------------------------

    private static string Pick(IReadOnlyList<string> options, string value)
        => options.FirstOrDefault(i => i == value) ?? options[0];

    // Změna parametru přepočítá náhled, pokud ji nevyvolalo samo čtení tajného klíče (`_parsing`).
    private void SetParameter(ref string field, string value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Set receives the caller's property name so the right property is raised; while
        // ParseSecret applies otpauth values, _parsing stops the recursion and ParseSecret reads
        // the new values itself afterwards.
        if (Set(ref field, value ?? "", name) && !_parsing) ParseSecret();
    }

    // -- QR a generátory -------------------------------------------------------------------------------------------

    // Schránka může být zrovna zamčená jiným procesem.
    private static bool SafeContainsImage()
    {
        try { return System.Windows.Clipboard.ContainsImage(); }
        catch (ExternalException) { return false; }
    }

    private async Task LoadGeneratorsAsync()
    {
        GeneratorsLoading = true;
        try
        {
            // Both API calls run on a thread-pool thread; SafeGroups turns a group-listing failure
            // into no groups so users still load, while a user-listing failure falls into the
            // catch below.
            var api = _api;
            (var users, var groups) = await Task.Run(() => (api.GetUsers(), SafeGroups(api)));
            // After the await the code is back on the dispatcher thread, but the window may have
            // closed in the meantime.
            if (!_closed) FillGenerators(users, groups);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or System.IO.IOException)
        {
            if (!_closed)
            {
                Info.Show(InfoBarSeverity.Warning, L.T("security.authenticatorEntry.generatorsFailed"), ex.Message);
            }
        }
        finally { GeneratorsLoading = false; }
    }

    private static List<AccessGroup> SafeGroups(ApiConnectionStore api)
    {
        // Groups are optional: the listed failures yield no group rows, and SaveAsync then keeps
        // the existing entry's group ids.
        try { return api.GetGroups(); }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or NotSupportedException) { return []; }
    }

    // Zaškrtnutelné uživatelské účty (ne admini — ti vidí každý token vždy) a skupiny.
    public void FillGenerators(List<AppUser> users, List<AccessGroup> groups)
    {
        // Clearing first makes a later call replace the rows. Groups come first, sorted by name;
        // then come active non-admin users, sorted by display name or login, both in
        // case-insensitive current-culture order. Each row starts checked when its id is already
        // in the existing entry's lists.
        Generators.Clear();
        foreach (var group in groups.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            Generators.Add(new Generator(group.Id, true,
                L.F("security.authenticatorEntry.generator.group", ("name", group.Name)),
                _existing?.GeneratorGroupIds.Contains(group.Id) == true));
        }

        foreach (var user in users.Where(u => u.Role != UserRole.Admin && u.IsActive).OrderBy(u => u.DisplayName ?? u.Login,
                     StringComparer.CurrentCultureIgnoreCase))
        {
            Generators.Add(new Generator(user.Id, false,
                string.IsNullOrWhiteSpace(user.DisplayName) ? user.Login : $"{user.DisplayName} ({user.Login})",
                _existing?.GeneratorUserIds.Contains(user.Id) == true));
        }
    }

    // Čtení QR je sdílené v `OtpUi.PickQr`; VM jen vloží `Uri` do pole — jeho setter převezme parametry
    // a spočte náhled.
    private void ReadQr(OtpUi.QrSource source)
    {
        // PickQr returns null when nothing was read; assigning the Uri to Secret runs ParseSecret,
        // which takes the otpauth parameters and starts the preview.
        var account = OtpUi.PickQr(Dialogs.Owner, WindowTitle, source, Info);
        if (account == null) return;
        Secret = account.Uri;
        Info.Show(InfoBarSeverity.Success, L.F("security.authenticatorEntry.read.title", ("name", account.Label)),
            L.T("security.authenticatorEntry.read.text"));
    }

    private void SetError(string title, string? message)
    {
        Info.Show(InfoBarSeverity.Error, title, message);
        ErrorShown?.Invoke();
    }

    private void RequestSecretFocus()
    {
        // Setting false and then true always raises a change, even if the value was already true,
        // so the view can move focus again on every failed save.
        FocusSecret = false;
        FocusSecret = true;
    }

    // -- náhled živého kódu ----------------------------------------------------------------------------------------

    private string? _normalized;
    private VpnOtp.Parameters? _preview;
    private string? _previewError;
    private bool _parsing;
    private bool _closed;

    private void ParseSecret()
    {
        // Resetting first means a failed parse leaves no stale normalized secret; SaveAsync treats
        // a null _normalized with typed text as invalid.
        _normalized = null;
        _preview = null;
        _previewError = null;
        var source = (_secret ?? "").Trim();
        // Empty input hides the preview and stops the timer; SaveAsync then depends on an already
        // saved secret.
        if (source.Length == 0)
        {
            _previewTimer.Stop();
            PreviewVisible = false;
            NotifyPreview();
            return;
        }

        _parsing = true;
        try
        {
            // Exceptions of the two listed types from Describe or FromBase32 become _previewError;
            // if only FromBase32 fails, _normalized stays set.
            var account = VpnOtp.Describe(source);
            _normalized = account.SecretBase32;
            // Z `otpauth://` převezme parametry; popisky (issuer, label) jen do prázdných polí.
            if (source.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase))
            {
                // These setters go through SetParameter, which skips reparsing while _parsing is
                // set; an unoffered value such as 7 digits falls back to "6".
                Algorithm = Pick(Algorithms, account.Algorithm);
                Digits = Pick(DigitsOptions, account.Digits.ToString());
                Period = Pick(PeriodOptions, account.Period.ToString());
                if (Issuer.Trim().Length == 0 && account.Issuer != null) Issuer = account.Issuer;
                if (Account.Trim().Length == 0 && account.Name != null) Account = account.Name;
                if (Name.Trim().Length == 0) Name = account.Issuer ?? account.Name ?? "";
            }

            // Uses the current field values, so for a plain secret the combo selections decide the
            // digits, period and algorithm.
            _preview = VpnOtp.FromBase32(account.SecretBase32, int.Parse(_digits), int.Parse(_period), _algorithm);
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException) { _previewError = ex.Message; }
        finally { _parsing = false; }

        // The preview stays visible on failure so that PreviewError can be shown.
        PreviewVisible = true;
        NotifyPreview();
        UpdatePreview();
        if (_preview != null) _previewTimer.Start(); else _previewTimer.Stop();
    }

    private void NotifyPreview()
    {
        OnPropertyChanged(nameof(PreviewOk));
        OnPropertyChanged(nameof(PreviewError));
    }

    public bool PreviewOk => _preview != null;
    public string? PreviewError => _previewError;

    private string _previewCodeA = "";
    private string _previewCodeB = "";
    private string _previewText = "";
    private int _previewPeriod = 30;
    private double _previewSecondsLeft;

    private bool _previewVisible;
    public bool PreviewVisible
    {
        get => _previewVisible;
        private set => Set(ref _previewVisible, value);
    }

    public string PreviewCodeA { get => _previewCodeA; private set => Set(ref _previewCodeA, value); }
    public string PreviewCodeB { get => _previewCodeB; private set => Set(ref _previewCodeB, value); }
    public string PreviewText { get => _previewText; private set => Set(ref _previewText, value); }
    public int PreviewPeriod { get => _previewPeriod; private set => Set(ref _previewPeriod, value); }
    public double PreviewSecondsLeft { get => _previewSecondsLeft; private set => Set(ref _previewSecondsLeft, value); }

    private bool _focusSecret;
    public bool FocusSecret
    {
        get => _focusSecret;
        private set => Set(ref _focusSecret, value);
    }

    private void UpdatePreview()
    {
        var preview = _preview;
        if (preview == null) return;
        var now = DateTimeOffset.UtcNow;
        var code = OtpUi.Group(VpnOtp.Code(preview, now));
        // The grouped code is split at its first space into two halves, so "123 456" gives "123"
        // and "456"; a code without a space leaves B empty.
        var pair = code.Split(' ', 2);
        PreviewCodeA = pair[0];
        PreviewCodeB = pair.Length > 1 ? pair[1] : "";
        var seconds = VpnOtp.SecondsLeft(preview, now);
        PreviewPeriod = preview.Period;
        // Subtracting the elapsed part of the current second gives a smooth countdown: 12 seconds
        // left at 400 ms past the second gives 11.6.
        PreviewSecondsLeft = seconds - (now.ToUnixTimeMilliseconds() % 1000) / 1000.0;
        PreviewText = L.F("security.authenticatorEntry.preview", ("seconds", seconds));
    }

    private async Task SaveAsync()
    {
        // A typed secret that failed to parse blocks saving, even when the entry already has a
        // saved secret.
        if ((_secret ?? "").Trim().Length > 0 && _normalized == null)
        {
            SetError(L.T("security.authenticatorEntry.errors.invalidSecret"), _previewError);
            RequestSecretFocus();
            return;
        }

        // A new entry, or one without a stored secret, needs a valid secret; an existing entry
        // with a stored secret and an empty field is sent with a null Secret.
        if (_existing?.HasSecret != true && _normalized == null)
        {
            SetError(L.T("security.authenticatorEntry.errors.noSecret"), L.T("security.authenticatorEntry.errors.noSecretText"));
            RequestSecretFocus();
            return;
        }

        // NodeId uses the one-position offset between Places and _places. Empty parameter fields
        // fall back to SHA1, 6 digits and 30 seconds. For an existing entry, user ids are kept
        // when no rows were loaded at all, and group ids when no group rows exist.
        var entry = new AuthenticatorEntry
        {
            Id = _existing?.Id ?? Guid.NewGuid().ToString(),
            // Osobní token nepatří žádnému uzlu.
            NodeId = IsPersonal ? null : _places[_placeIndex - 1].Id,
            Name = Name.Trim(),
            Issuer = Clean(Issuer),
            Account = Clean(Account),
            Secret = _normalized,
            Algorithm = _algorithm.Length > 0 ? _algorithm : "SHA1",
            Digits = int.Parse(_digits.Length > 0 ? _digits : "6"),
            Period = int.Parse(_period.Length > 0 ? _period : "30"),
            Notes = Clean(Notes),
            GeneratorUserIds = Generators.Count == 0 && _existing != null
                ? _existing.GeneratorUserIds
                : [.. Generators.Where(g => g.Checked && !g.Group).Select(g => g.Id)],
            GeneratorGroupIds = !Generators.Any(g => g.Group) && _existing != null
                ? _existing.GeneratorGroupIds
                : [.. Generators.Where(g => g.Checked && g.Group).Select(g => g.Id)],
        };
        try
        {
            var api = _api;
            // The save runs on a worker thread. Clearing Secret afterwards runs ParseSecret, which
            // stops the timer before the window closes with true; on the listed failures the
            // window stays open and shows the error.
            Saved = await Task.Run(() => api.SaveAuthenticatorEntry(entry));
            Secret = ""; // tajný klíč po uložení vymažeme z pole
            RequestClose(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or System.IO.IOException)
        {
            SetError(L.T("security.authenticatorEntry.errors.notSaved"), ex.Message);
        }
    }

    /// <summary>
    /// Blank text is saved as null, so "  " gives null and " x " gives "x".
    /// </summary>
    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
