/*
 * Builds the team directory screen from the server's directory. RefreshAsync fetches the entries
 * off the calling thread, turns each into a PersonCard with a ready status line and cover brush,
 * and keeps them in _all. Filter then derives the visible Cards and the CountText from the search
 * words and the online-only flag. Selected switches the view between the list and one profile. The
 * card commands fall back to Selected when they get no parameter, so the same command serves a
 * list card and the open profile. ShowOnLoad is used once by the next refresh to open a given
 * profile after loading.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels;
using RDPConnManager.Wpf.ViewModels.Calls;
using RDPConnManager.Wpf.Views.Help;

namespace RDPConnManager.Wpf.ViewModels.Messages;

/// <summary>
/// Карточка сотрудника на экране «Команда чатов». Строится из <see cref="DirectoryEntry"/>.
/// </summary>
public sealed record PersonCard(
    string Id, string Login, string Name, string Position, string Email, string Phone,
    string Bio, bool Online, string StatusText, Brush Cover, bool IsMe,
    PresenceStatus Status = PresenceStatus.Available, string? Note = null)
{
    /// <summary>Название статуса присутствия.</summary>
    public string StatusName => MyPresence.NameOf(Status);

    /// <summary>Заметка показывается, только когда она есть.</summary>
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);

    /// <summary>Подпись под именем: должность, а если её нет — логин.</summary>
    public string Subtitle => !string.IsNullOrWhiteSpace(Position) ? Position : Login;

    public bool HasBio => !string.IsNullOrWhiteSpace(Bio);

    /// <summary>Подсказка к кнопке звонка: контакт в сети / офлайн.
    /// Реестр живых вызовов — синглтон.</summary>
    public string CallToolTip => CallUiState.Instance.ToolTipFor(Name, Online, Id);
}

/// <summary>
/// Экран «Команда чатов»: каждый сотрудник — карточка с кнопками Написать / Почта / Call.
/// Данные тянутся с сервера (<see cref="IMessagingApi.GetDirectory"/>).
/// </summary>
public sealed class TeamViewModel : WindowViewModel
{
    private readonly IMessagingApi _api;
    private readonly string _myId;
    /// <summary>
    /// Receives the Id of the chosen card, never one's own card.
    /// </summary>
    private readonly Action<string> _openChat;
    private readonly Action? _editProfile;
    /// <summary>
    /// Receives the full URI, for example "mailto:" followed by the address.
    /// </summary>
    private readonly Action<string> _openUri;

    /// <summary>
    /// Full unfiltered list, replaced as a whole on each refresh; Cards is always rebuilt from it,
    /// never edited in place.
    /// </summary>
    private List<PersonCard> _all = [];
    private IReadOnlyList<PersonCard> _cards = [];
    private PersonCard? _selected;
    private string _searchText = "";
    private bool _onlineOnly;
    private string _countText = "";
    private string _errorText = "";
    private bool _isLoading;

    public TeamViewModel(IMessagingApi api, string myId, Action<string> openChat,
        Action? editProfile = null, Action<string>? openUri = null)
    {
        _api = api;
        _myId = myId;
        _openChat = openChat;
        _editProfile = editProfile;
        // The default opener uses shell execute, so the OS handler registered for the scheme opens
        // it; the failure when no handler exists is handled in Open.
        _openUri = openUri ?? (uri => Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }));

        OpenCommand = new RelayCommand<PersonCard>(card => Selected = card, card => card != null);
        BackCommand = new RelayCommand(() => Selected = null, () => _selected != null);
        // The parameter is null when the command is invoked from the open profile, so the selected
        // card is used instead; cards with IsMe are excluded, which keeps a user from messaging
        // themself.
        MessageCommand = new RelayCommand<PersonCard>(card => Message(card ?? _selected),
            card => (card ?? _selected) is { IsMe: false });
        MailCommand = new RelayCommand<PersonCard>(card => Open("mailto:", (card ?? _selected)?.Email),
            card => !string.IsNullOrWhiteSpace((card ?? _selected)?.Email));
        // Spaces are stripped from the phone number, so "+7 900 123" becomes "tel:+7900123".
        CallCommand = new RelayCommand<PersonCard>(card => Open("tel:", (card ?? _selected)?.Phone?.Replace(" ", "")),
            card => !string.IsNullOrWhiteSpace((card ?? _selected)?.Phone));
        EditProfileCommand = new RelayCommand(() => _editProfile?.Invoke(),
            () => _editProfile != null && _selected is { IsMe: true });
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
    }

    public string SearchText
    {
        get => _searchText;
        // Null becomes "", so the Split in Filter never sees null; the list is refiltered only
        // when the text actually changed.
        set { if (Set(ref _searchText, value ?? "")) Filter(); }
    }

    public bool OnlineOnly
    {
        get => _onlineOnly;
        set { if (Set(ref _onlineOnly, value)) Filter(); }
    }

    public IReadOnlyList<PersonCard> Cards
    {
        get => _cards;
        private set => Set(ref _cards, value);
    }

    /// <summary>Открытая карточка. null — показываем список сотрудников, иначе — её профиль.</summary>
    public PersonCard? Selected
    {
        get => _selected;
        set
        {
            // Set returns false for an unchanged value, so re-selecting the same card raises no
            // further notifications.
            if (!Set(ref _selected, value)) return;
            // Шапка списка/профиля и доступность кнопок завязаны на выбор — переспрашиваем всё.
            OnPropertyChanged(nameof(IsProfileOpen));
            OnPropertyChanged(nameof(CanEditProfile));
            RelayCommand.Refresh();
        }
    }

    public bool IsProfileOpen => _selected != null;

    /// <summary>Открыт свой профиль и хост умеет его править — тогда предлагаем «Редактировать».</summary>
    public bool CanEditProfile => _editProfile != null && _selected is { IsMe: true };

    /// <summary>Число сотрудников и сколько сейчас онлайн.</summary>
    public string CountText
    {
        get => _countText;
        private set => Set(ref _countText, value);
    }

    public string ErrorText
    {
        get => _errorText;
        private set => Set(ref _errorText, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set => Set(ref _isLoading, value);
    }

    public ICommand OpenCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand MessageCommand { get; }
    public ICommand MailCommand { get; }
    public ICommand CallCommand { get; }
    public ICommand EditProfileCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }

    /// <summary>
    /// RefreshAsync has no catch of its own, so this is where a load failure from the loaded event
    /// becomes ErrorText.
    /// </summary>
    public override async void OnLoaded()
    {
        try { await RefreshAsync(); }
        catch (Exception ex) { ErrorText = ex.Message; }
    }

    public string? ShowOnLoad { get; set; }

    public async Task RefreshAsync()
    {
        IsLoading = true;
        ErrorText = "";
        try
        {
            var now = DateTime.Now;
            // ShowOnLoad is taken and cleared before the fetch, so it is applied at most once even
            // if the fetch throws.
            var show = ShowOnLoad;
            ShowOnLoad = null;
            // All cards share one `now`. An online Available user gets the localized "online"
            // text, another online status gets its lower-cased name, and an offline user gets
            // LastSeenText.
            _all = [.. (await Task.Run(_api.GetDirectory)).Select(d => new PersonCard(
                d.Id, d.Login, d.Name, d.Position, d.Email, d.Phone, d.Bio, d.Online,
                d.Online ? d.Status == PresenceStatus.Available ? L.T("main.team.online")
                    : MyPresence.NameOf(d.Status).ToLower(L.Culture) : LastSeenText(d.LastSeenAt, now),
                CoverBrush(d.Login), d.Id == _myId, d.Status, d.StatusText))];
            Filter();
            // An unknown id leaves the current selection as it was.
            if (show != null && _all.Find(c => c.Id == show) is { } card) Selected = card;
        }
        finally
        {
            // Runs on failure too, so the loading state never sticks.
            IsLoading = false;
        }
    }

    /// <summary>Слова запроса ищутся по всему профилю сотрудника: ФИО, логину, должности,
    /// почте, телефону. Свой профиль — в конце, среди остальных сначала онлайн, затем по имени.</summary>
    private void Filter()
    {
        // "  ivan  ops " gives ["ivan", "ops"]. An empty search gives no words, and All over no
        // words is true, so every card matches.
        var words = _searchText.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // OrderBy puts false before true, so one's own card sorts last; ThenByDescending puts
        // online people first.
        Cards = [.. _all.Where(c => (!_onlineOnly || c.Online) && Hit(c))
            .OrderBy(c => c.IsMe)
            .ThenByDescending(c => c.Online)
            .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)];
        var online = _all.Count(c => c.Online);
        // With 10 people, 3 online and 4 shown, the text is the people count, then 3 online, then
        // 4 shown. The shown part is dropped when the filter shows everyone.
        CountText = $"{PeopleText(_all.Count)} • "
            + L.F("main.team.onlineCount", ("count", online))
            + (_cards.Count != _all.Count ? $" • {L.F("main.team.shown", ("count", _cards.Count))}" : "");

        bool Hit(PersonCard c)
        {
            // Bio and status are not part of the searched text; every word must occur somewhere in
            // it, case-insensitively.
            var text = $"{c.Name} {c.Login} {c.Position} {c.Email} {c.Phone}";
            return words.All(w => text.Contains(w, StringComparison.CurrentCultureIgnoreCase));
        }
    }

    /// <summary>«Сотрудник / Сотрудника / Сотрудников» по числу — для счётчика под списком.</summary>
    public static string PeopleText(int n)
        => L.N("main.team.people", n);

    /// <summary>«Был в сети сегодня в 14:30», «…вчера…», несколько дней назад, через неделю уже датой.
    /// Битую отметку не выдумываем — честное «не в сети».</summary>
    public static string LastSeenText(string? iso, DateTime now)
    {
        // A null or unparseable timestamp yields the plain offline text.
        if (!DateTime.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out var at))
            return L.T("main.team.offline");
        // ToLocalTime treats a timestamp without a zone as UTC.
        var when = at.ToLocalTime();
        // Counts calendar days, not elapsed hours: a timestamp of 23:50 yesterday against a `now`
        // of 00:10 gives 1, that is "yesterday".
        var days = (now.Date - when.Date).Days;
        var time = when.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        // 7 or more days shows the date, 2 to 6 shows days ago, 1 shows yesterday, and 0 or a
        // negative count from a future timestamp shows today.
        return days switch
        {
            > 1 and var d when d >= 7 => L.F("main.team.lastSeen.date", ("date", when)),
            > 1 => L.N("main.team.lastSeen.daysAgo", days),
            1 => L.F("main.team.lastSeen.yesterday", ("time", time)),
            _ => L.F("main.team.lastSeen.today", ("time", time)),
        };
    }

    /// <summary>Обложка карточки — градиент, детерминированный логином: у одного человека
    /// одна обложка на любом компе, без картинок.</summary>
    public static Brush CoverBrush(string login)
    {
        // Seeding with login + "#" gives a second colour that is also fixed per login; it is then
        // pulled 45% toward near-black.
        var a = AvatarImages.PersonColor(login);
        var b = Mix(AvatarImages.PersonColor(login + "#"), Color.FromRgb(0x17, 0x18, 0x1C), .45);
        var brush = new LinearGradientBrush(
            [new GradientStop(a, 0), new GradientStop(Mix(a, b, .5), .55), new GradientStop(b, 1)],
            new Point(0, 0), new Point(1, 1));
        // A frozen brush is immutable and can be used from any thread, and cards are built after
        // awaiting a background task.
        brush.Freeze();
        return brush;

        // Blends each channel linearly and truncates the result. For example, R = 200 mixed with
        // 0x17 (23) at t = .45 gives 200 + (23 − 200) × .45 = 120.35, stored as 120.
        static Color Mix(Color a, Color b, double t) => Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
    }

    private void Message(PersonCard? card)
    {
        // Repeats the IsMe check from the command predicate, so a direct call cannot open a chat
        // with oneself.
        if (card is { IsMe: false }) _openChat(card.Id);
    }

    private void Open(string scheme, string? value)
    {
        // A blank value silently does nothing, with no warning.
        if (string.IsNullOrWhiteSpace(value)) return;
        // The filter catches only these two exception types; any other failure propagates to the
        // caller.
        try { _openUri(scheme + value.Trim()); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Схема не зарегистрирована (нет почтового клиента / приложения для звонков) — честно
            // сообщаем, а не делаем вид, что всё прошло.
            Dialogs.Warning(L.F(scheme == "tel:" ? "main.team.openPhoneFailed" : "main.team.openMailFailed",
                ("error", ex.Message)), L.T("main.team.title"));
        }
    }
}
