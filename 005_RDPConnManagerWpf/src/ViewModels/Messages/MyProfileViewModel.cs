/*
 * Loads the signed-in user's profile on a background thread when the window loads and copies it
 * into bindable fields. On save it builds a new profile from those fields, sends it back, exposes
 * the saved notification settings through Saved and closes the window. Saving does nothing until a
 * load has succeeded. A Microsoft sign-in section uses the injected session state and the user's
 * auth source to decide whether it is shown and whether linking is offered. Linking gets an
 * interactive token, asks the server to link, copies the returned link fields onto the same user
 * object and recomputes the section.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Help;

namespace RDPConnManager.Wpf.ViewModels.Messages;

/// <summary>The signed-in user's own profile, e-mail, phone, position, avatar and notify prefs.</summary>
public sealed class MyProfileViewModel : WindowViewModel
{
    private readonly ApiConnectionStore _api;
    private MyProfile _profile = new();
    private string _email = "";
    private string _phone = "";
    private PositionItem? _position;
    private string _bio = "";
    private IReadOnlyList<PositionItem> _positions = [];
    private bool _mailMessages;
    private bool _mailOnlyOffline;
    private bool _mailAccess;
    private bool _mailFeedback;
    private bool _mailProblems;
    private bool _popup;
    private bool _sound;
    private string _errorText = "";
    private bool _isLoading;
    private bool _isSaving;
    /// <summary>
    /// Set only after GetMyProfile and Fill have both finished without an exception, so it stays
    /// false after a failed load.
    /// </summary>
    private bool _loaded;

    // --- microsoft entra user ui. -------------------------------------
    private readonly EntraSessionState? _entra;
    /// <summary>
    /// LinkEntra writes the new link fields straight onto this object, so the instance passed to
    /// the constructor sees them too.
    /// </summary>
    private AppUser? _user;
    private bool _canLinkEntra;
    private string _entraText = "";

    public MyProfileViewModel(
        ApiConnectionStore api,
        bool isAdmin,
        AppUser? user = null,
        EntraSessionState? entra = null)
    {
        _api = api;
        _entra = entra;
        _user = user;
        // The can-execute check reads CanLinkEntra, which only UpdateEntra sets, so the command
        // starts disabled until the call below runs.
        LinkEntraCommand = new RelayCommand(LinkEntra, () => CanLinkEntra);
        // Runs after _entra and _user are assigned, because it reads both.
        UpdateEntra();
        ShowMailProblems = isAdmin;
        AvatarLogin = user?.Login ?? "";
        // Falls back to the login when DisplayName is null, so the placeholder circle is never
        // given an empty name for a real user.
        AvatarName = user is not null ? user.DisplayName ?? user.Login : "";
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        // Without a user AvatarLogin is empty, so there is nobody whose picture could be changed.
        ChangeAvatarCommand = new RelayCommand(ChangeAvatar, () => user is not null);
    }

    /// <summary>True when the Microsoft sign-in section is shown.</summary>
    public bool ShowEntra { get; private set; }

    /// <summary>The account's Microsoft link state, for display.</summary>
    public string EntraText
    {
        get => _entraText;
        private set => Set(ref _entraText, value);
    }

    /// <summary>True when the account can be linked to the signed-in Microsoft account.</summary>
    public bool CanLinkEntra
    {
        get => _canLinkEntra;
        private set => Set(ref _canLinkEntra, value);
    }

    /// <summary>Links the account to the signed-in Microsoft account.</summary>
    public RelayCommand LinkEntraCommand { get; }

    /// <summary>
    /// Example: outside EntraOnly mode, a user whose source is Rcm gets no section, while a user
    /// whose source is Both sees it with the linked text.
    /// </summary>
    private void UpdateEntra()
    {
        var user = _user;
        ShowEntra = _entra is not null && user is not null &&
                    (_entra.Options.Mode == EntraLoginMode.EntraOnly ||
                     user.AuthSource != UserAuthSource.Rcm);
        // When the section is hidden nothing else is computed, and EntraText and CanLinkEntra keep
        // whatever they held before.
        if (!ShowEntra || user is null) return;

        var upn = user.EntraUpn ?? user.Login;
        // A break-glass account shows its own text whatever its auth source is.
        EntraText = user.BreakGlass
            ? L.T("entraui.profile.breakGlass")
            : user.AuthSource switch
            {
                UserAuthSource.Entra => L.F("entraui.profile.entraAccount", ("upn", upn)),
                UserAuthSource.Both => L.F("entraui.profile.linked", ("upn", upn)),
                _ => L.T("entraui.profile.notLinked"),
            };

        // _entra is non-null here because ShowEntra required it. Linking is offered only in
        // EntraOnly mode, for an Rcm account that is not break-glass; after a successful link the
        // auth source is no longer Rcm, so this turns false.
        CanLinkEntra = _entra!.Options.Mode == EntraLoginMode.EntraOnly
            && user.AuthSource == UserAuthSource.Rcm
            && !user.BreakGlass;
        // ShowEntra is an auto-property with no change notice of its own, so the notice is raised
        // here by hand.
        OnPropertyChanged(nameof(ShowEntra));
    }

    private void LinkEntra()
    {
        if (_entra is null || _user is null) return;
        ErrorText = string.Empty;
        try
        {
            var token = _entra.Token(interactive: true);
            // A null token ends the method with no message and no server call.
            if (token is null) return;
            var linked = _api.LinkEntraAccount(token);
            // Copies the server's link result onto the user, then UpdateEntra rebuilds the text
            // and disables the link command.
            _user.AuthSource = linked.AuthSource;
            _user.EntraUpn = linked.EntraUpn;
            _user.EntraObjectId = linked.EntraObjectId;
            UpdateEntra();
            Dialogs.Info(
                L.F("entraui.profile.linkDone", ("upn", linked.EntraUpn ?? linked.Login)),
                L.T("entraui.profile.header"));
        }
        catch (Exception ex) when (ex is EntraSignInException or InvalidOperationException or UnauthorizedAccessException
                                     or ApiAuthException or HttpRequestException)
        {
            // Only the listed exception types become error text shown in the window.
            ErrorText = L.F("entraui.profile.linkFailed", ("error", ex.Message));
        }
    }

    // --- profile pictures. --------------------------------------------
    /// <summary>Login of the person the avatar belongs to.</summary>
    public string AvatarLogin { get; }

    /// <summary>Name shown in the placeholder circle.</summary>
    public string AvatarName { get; }

    /// <summary>True when there is a person to show an avatar for.</summary>
    public bool HasAvatar => AvatarLogin.Length > 0;

    /// <summary>Opens the avatar dialog, then picks up the saved image.</summary>
    public RelayCommand ChangeAvatarCommand { get; }

    private void ChangeAvatar()
    {
        // The dialog gets the current stored image for this login. The stored avatars are reloaded
        // only when the dialog returns true and an owner window exists.
        var dialog = new AvatarWindow(_api, AvatarLogin, AvatarName, AvatarStore.Of(AvatarLogin));
        if (Dialogs.ShowDialog(dialog) == true &&
            Dialogs.Owner is { } owner)
            AvatarStore.Load(_api, owner);
    }

    /// <summary>The preferences that were saved, read by the caller after close.</summary>
    public NotificationPrefs? Saved { get; private set; }

    public string Email { get => _email; set => Set(ref _email, value); }
    public string Phone { get => _phone; set => Set(ref _phone, value); }
    /// <summary>
    /// Null is stored as an empty string, so the Trim in SaveAsync never meets null.
    /// </summary>
    public string Bio { get => _bio; set => Set(ref _bio, value ?? ""); }

    /// <summary>Maximum length of the description.</summary>
    public int BioMaxLength => 500;

    /// <summary>Positions available on the server, plus a "no position" entry at the top.</summary>
    public IReadOnlyList<PositionItem> Positions
    {
        get => _positions;
        private set => Set(ref _positions, value);
    }

    /// <summary>The position picked for the profile; a null id means none.</summary>
    public PositionItem? Position { get => _position; set => Set(ref _position, value); }

    public bool MailMessages { get => _mailMessages; set => Set(ref _mailMessages, value); }
    public bool MailOnlyOffline { get => _mailOnlyOffline; set => Set(ref _mailOnlyOffline, value); }
    public bool MailAccess { get => _mailAccess; set => Set(ref _mailAccess, value); }
    public bool MailFeedback { get => _mailFeedback; set => Set(ref _mailFeedback, value); }
    public bool MailProblems { get => _mailProblems; set => Set(ref _mailProblems, value); }
    public bool Popup { get => _popup; set => Set(ref _popup, value); }
    public bool Sound { get => _sound; set => Set(ref _sound, value); }

    /// <summary>Problem mails only concern administrators, so the rest gets no checkbox for it.</summary>
    public bool ShowMailProblems { get; }

    public string ErrorText { get => _errorText; private set => Set(ref _errorText, value); }
    public bool IsLoading { get => _isLoading; private set => Set(ref _isLoading, value); }
    public bool IsSaving { get => _isSaving; private set => Set(ref _isSaving, value); }

    public AsyncRelayCommand SaveCommand { get; }

    /// <summary>A position as offered in the list, with no position recorded as a null id.</summary>
    public sealed record PositionItem(string? Id, string Name);

    /// <inheritdoc />
    public override async void OnLoaded()
    {
        // The finally clears IsLoading whether the fetch succeeds or fails.
        IsLoading = true;
        try
        {
            try
            {
                // GetMyProfile runs on a thread-pool thread; the code after the await resumes on
                // the captured context, where Fill updates bound properties.
                _profile = await Task.Run(_api.GetMyProfile);
                Fill();
                _loaded = true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                         or IOException or HttpRequestException)
            {
                ErrorText = L.F("main.profile.loadFailed", ("error", ex.Message));
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void Fill()
    {
        Email = _profile.Email ?? "";
        Phone = _profile.Phone ?? "";
        Bio = _profile.Bio ?? "";

        // The "no position" entry always sits at index 0 with a null id.
        var list = new List<PositionItem> { new(null, L.T("main.profile.noPosition")) };
        list.AddRange(_profile.Positions.Select(p => new PositionItem(p.Id, p.Name)));
        // The list is replaced before Position is set, so the selected item belongs to the bound
        // list.
        Positions = list;
        // A null PositionId matches the null-id entry. An id missing from the server's list falls
        // back to list[0]. Example: PositionId "x" with no position "x" among the options selects
        // "no position".
        Position = list.FirstOrDefault(p => p.Id == _profile.PositionId) ?? list[0];

        var prefs = _profile.Notify;
        MailMessages = prefs.MailMessages;
        MailOnlyOffline = prefs.MailOnlyOffline;
        MailAccess = prefs.MailAccess;
        MailFeedback = prefs.MailFeedback;
        MailProblems = prefs.MailProblems;
        Popup = prefs.PopupMessages;
        Sound = prefs.Sound;
    }

    private async Task SaveAsync()
    {
        // Nothing is saved until the stored profile has been loaded into the fields.
        if (!_loaded) return;
        var notify = new NotificationPrefs
        {
            MailMessages = MailMessages,
            MailOnlyOffline = MailOnlyOffline,
            MailAccess = MailAccess,
            MailFeedback = MailFeedback,
            MailProblems = MailProblems,
            PopupMessages = Popup,
            Sound = Sound,
        };
        // Text fields are trimmed before sending. PositionId is null both for the "no position"
        // entry and when nothing is selected.
        var profile = new MyProfile
        {
            Email = Email.Trim(),
            Phone = Phone.Trim(),
            PositionId = Position?.Id,
            Bio = Bio.Trim(),
            Notify = notify,
        };
        IsSaving = true;

        try
        {
            // Saved is set and the window closed only after the server call returns. On failure
            // the window stays open and Saved keeps its previous value.
            await Task.Run(() => _api.SaveMyProfile(profile));
            Saved = notify;
            RequestClose(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                     or IOException or HttpRequestException)
        {
            // The raw exception message is shown, unlike a load failure, which is wrapped in
            // localized text.
            ErrorText = ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }
}
