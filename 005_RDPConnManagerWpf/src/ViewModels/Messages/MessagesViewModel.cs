/*
 * Drives a messaging window: a grouped left-hand list of conversations, group chats, directory
 * people and a trash row, and a right-hand panel that shows either one open ChatThreadViewModel or
 * the trash contents. RefreshAsync loads every list from IMessagingApi on a worker thread and
 * stores it in fields. FillPeople then rebuilds the list view, and ShowThread or ShowTrash rebuild
 * the header and the panel. Actions such as trashing, restoring or purging go through Run, then
 * RefreshListOnly reloads conversations, chats and trash without reloading the directory. A null
 * _chats or _trash hides group and trash features. A 10-second timer reloads only the open thread.
 */
using System.Net.Http;
using System.IO;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RDPConnManager.Data.Api;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.UI;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Messages;

/// <summary>
/// Widok «Wiadomości»: lewa kolumna rozmów, grup i ludzi z katalogu, prawa rozmowa, obok kosz
/// rozmów. Odświeżanie co 10 s.
/// </summary>
public sealed class MessagesViewModel : WindowViewModel
{
    /// <summary>Identyfikator stałego wiersza kosza.</summary>
    public const string TrashId = "::kosz";

    /// <summary>
    /// Server access used for every load and action; calls are made inside Task.Run so the UI
    /// thread is not blocked.
    /// </summary>
    private readonly IMessagingApi _api;
    /// <summary>
    /// Current user's id; it is excluded from the directory section and passed to threads and group
    /// editors.
    /// </summary>
    private readonly string _myId;
    /// <summary>
    /// Callback handed to every thread view model and invoked on window close and after a
    /// conversation or group is trashed.
    /// </summary>
    private readonly Action _changed;

    /// <summary>
    /// Directory and conversations start empty, so FillPeople works before the first load.
    /// </summary>
    private List<DirectoryEntry> _directory = [];
    private List<Conversation> _conversations = [];
    /// <summary>
    /// Null means group chats are unavailable, either before the first load or because the server
    /// lacks the method; commands and list rows check this.
    /// </summary>
    private List<GroupChat>? _chats;
    /// <summary>
    /// Null means no trash support or not yet loaded; the trash row and TrashCount depend on it.
    /// </summary>
    private List<TrashedMessage>? _trash;
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so the tick handler may touch view-model state
    /// directly.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Set from outside; while false, the timer tick skips reloading the thread.
    /// </summary>
    public bool IsShown { get; set; } = true;

    private string _searchText = "";
    private ChatThreadViewModel? _thread;
    private bool _trashOpen;
    /// <summary>
    /// Re-entry guard for RefreshAsync: a second call while one is running returns at once rather
    /// than queuing.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True while FillPeople reselects a row in the rebuilt view, so the SelectedPerson setter does
    /// not open a thread or the trash.
    /// </summary>
    private bool _filling;
    private string _threadTitle = L.T("main.feature.messages");
    private string _threadSubtitle = L.T("main.messages.selectHint");
    private ICollectionView? _people;
    private PersonRow? _selectedPerson;
    private static string WindowTitle => L.T("main.feature.messages");

    /// <summary>Nazwy grup wierszy listy.</summary>
    public static string ConversationsGroup => L.T("main.messages.groupConversations");
    /// <summary>Nazwy grup wierszy listy.</summary>
    public static string TeamGroup => L.T("main.team.title");
    /// <summary>Nazwy grup wierszy listy.</summary>
    public static string TrashGroup => L.T("main.messages.trash");

    private IReadOnlyList<object> _trashItems = [];
    private string _emptyText = "";

    /// <summary>
    /// Commands are built here and their availability is re-evaluated through RelayCommand.Refresh
    /// whenever threads, chats or trash change.
    /// </summary>
    public MessagesViewModel(IMessagingApi api, string myId, Action changed, Action? openTeam = null)
    {
        _api = api;
        _myId = myId;
        _changed = changed;
        _openTeam = openTeam;

        // With a list row the row's id is used; with no argument the open thread's id is used, and
        // if neither exists TrashConversationAsync returns at once.
        TrashConversationCommand = new RelayCommand<PersonRow>(
            row => TrashConversationAsync(row?.UserId ?? _thread?.WithId),
            row => row?.CanTrash ?? _thread is not null);
        // Restore and purge accept only a single trashed message row or a whole trashed
        // conversation row.
        RestoreCommand = new RelayCommand<object>(item => RestoreAsync(item),
            item => item is TrashRow or TrashGroupRow);
        PurgeCommand = new RelayCommand<object>(item => PurgeAsync(item),
            item => item is TrashRow or TrashGroupRow);
        // Enabled only when the trash is loaded and holds at least one message.
        EmptyTrashCommand = new RelayCommand(() => EmptyTrashAsync(), () => _trash is { Count: > 0 });
        OpenTeamCommand = new RelayCommand(() => _openTeam?.Invoke(), () => _openTeam is not null);
        // Group creation stays disabled until a load reports group support.
        NewGroupChatCommand = new RelayCommand(() => NewGroupChatAsync(), () => _chats is not null);
        ManageGroupChatCommand = new RelayCommand(() => ManageGroupChatAsync(), () => _thread?.IsGroup == true);

        // Periodic refresh reloads only the open thread's messages; the list is refreshed by
        // RefreshAsync and after actions.
        _timer.Tick += (_, _) =>
        {
            if (_thread is not null && IsShown) _ = _thread.LoadAsync();
        };
        // No thread exists yet, so this sets the placeholder header and the select-a-conversation
        // empty text.
        ShowThread();
    }

    /// <summary>Filtr listy (nazwa/login/stanowisko).</summary>
    public string SearchText
    {
        get => _searchText;
        // A null value is stored as an empty string, which FillPeople's Trim relies on; the list
        // is rebuilt only when Set reports a change.
        set { if (Set(ref _searchText, value ?? "")) FillPeople(); }
    }

    /// <summary>Pogrupowana lista rozmów i ludzi z katalogu.</summary>
    public ICollectionView? People
    {
        get => _people;
        private set => Set(ref _people, value);
    }

    /// <summary>Wybrany wiersz listy.</summary>
    public PersonRow? SelectedPerson
    {
        get => _selectedPerson;
        set
        {
            // Ignores unchanged values, null, and the reselection FillPeople does inside its
            // _filling window.
            if (!Set(ref _selectedPerson, value) || _filling || value is null) return;
            if (value.IsTrash)
            {
                // Selecting the trash row opens the trash only if it is not already open.
                if (!_trashOpen) { OpenTrash(); return; }
            }
            else if (value.UserId != _thread?.WithId)
            {
                // Group rows carry the chat id in UserId, which is why they go to OpenChat instead
                // of Open.
                if (value.IsGroup) OpenChat(value.UserId);
                else Open(value.UserId);
            }
        }
    }

    private string? _threadLogin;
    private bool _threadOnline;
    private bool _threadIsGroup;

    /// <summary>Nagłówek panelu — imię rozmówcy.</summary>
    public string ThreadTitle
    {
        get => _threadTitle;
        private set => Set(ref _threadTitle, value);
    }

    /// <summary>Login rozmówcy (pigułka pod imieniem) albo null.</summary>
    public string? ThreadLogin
    {
        get => _threadLogin;
        private set => Set(ref _threadLogin, value);
    }

    /// <summary>Tekst pigułki statusu.</summary>
    public string ThreadSubtitle
    {
        get => _threadSubtitle;
        private set => Set(ref _threadSubtitle, value);
    }

    /// <summary>Otwarty wątek jest grupą.</summary>
    public bool ThreadIsGroup
    {
        get => _threadIsGroup;
        private set => Set(ref _threadIsGroup, value);
    }

    /// <summary>Zielona kropka przy rozmówcy.</summary>
    public bool ThreadOnline
    {
        get => _threadOnline;
        private set => Set(ref _threadOnline, value);
    }

    /// <summary>Panel otwartej rozmowy albo null (pusty panel).</summary>
    public ChatThreadViewModel? Thread
    {
        get => _thread;
        private set
        {
            // Only a real change notifies IsThreadOpen and refreshes command availability, such as
            // trash and manage-group.
            if (!Set(ref _thread, value)) return;
            OnPropertyChanged(nameof(IsThreadOpen));
            RelayCommand.Refresh();
        }
    }

    /// <summary>Zawartość kosza (<c>TrashGroupRow</c> i <c>TrashRow</c>) albo pusta lista.</summary>
    public IReadOnlyList<object> TrashItems
    {
        get => _trashItems;
        private set => Set(ref _trashItems, value);
    }

    /// <summary>Tekst stanu pustego (wybór rozmowy / brak) — gdy nie ma nic do pokazania.</summary>
    public string EmptyText
    {
        get => _emptyText;
        private set => Set(ref _emptyText, value);
    }

    /// <summary>
    /// Computed properties; their change notifications are raised by hand in ShowThread and the
    /// Thread setter.
    /// </summary>
    public bool IsThreadOpen => _thread is not null;
    public bool IsTrashOpen => _trashOpen;

    /// <summary>Liczba wiadomości w koszu (do nagłówka modułu), null gdy serwer bez kosza.</summary>
    public int? TrashCount => _trash?.Count;

    // ----- polecenia

    /// <summary>Kosz rozmowy: argument to wiersz listy; bez argumentu — otwarty wątek (przycisk w nagłówku).</summary>
    public ICommand TrashConversationCommand { get; }
    /// <summary>Przywraca wiadomość/grupę: argument to <c>TrashRow</c> lub <c>TrashGroupRow</c>.</summary>
    public ICommand RestoreCommand { get; }
    /// <summary>Usuwa na stałe: argument to <c>TrashRow</c> lub <c>TrashGroupRow</c>.</summary>
    public ICommand PurgeCommand { get; }
    public ICommand EmptyTrashCommand { get; }

    /// <summary>
    /// Otwiera widok zespołu; bez podłączonej akcji polecenie jest niedostępne.
    /// </summary>
    public ICommand OpenTeamCommand { get; }
    public bool CanOpenTeam => _openTeam is not null;
    private readonly Action? _openTeam;

    /// <summary>
    /// Nowa grupa — edytor bez wybranych osób; dostępne, gdy serwer obsługuje grupy.
    /// </summary>
    public ICommand NewGroupChatCommand { get; }
    public bool CanGroupChat => _chats is not null;

    /// <summary>
    /// Edycja uczestników otwartej grupy.
    /// </summary>
    public ICommand ManageGroupChatCommand { get; }

    /// <summary>
    /// Pokazuje edytor grupy; bez podłączonego edytora nowa grupa ani edycja nic nie zmieniają.
    /// </summary>
    public Func<GroupChatEditorViewModel, bool?>? ShowGroupChatEditor { get; set; }

    // ----- cykl życia

    public override void OnLoaded()
    {
        // The first load starts before the timer, so the first tick finds data already requested.
        RefreshFromServer();
        _timer.Start();
    }

    public override void OnClosed()
    {
        // Stops periodic reloads before closing the thread, then notifies the owner.
        _timer.Stop();
        _thread?.Close();
        _changed();
    }

    // ----- powiadomienia

    public void ShowTyping(string fromUserId) => _thread?.ShowTyping(fromUserId);
    public void OnReaction(string messageId, string fromUserId) => _thread?.OnReaction(messageId, fromUserId);
    public void ShowGroupTyping(string chatId, string name) => _thread?.ShowGroupTyping(chatId, name);
    public void OnChatReaction(string chatId) => _thread?.OnChatActivity(chatId);

    /// <summary>
    /// Zmiana grupy u odbiorcy: usunięcie — wyczyszczony panel, potem zawsze odświeżenie listy.
    /// </summary>
    public void OnChatChanged(string chatId, bool member)
    {
        // Only removal from the group that is currently open clears the panel; other changes just
        // refresh.
        if (!member && _thread?.IsGroup == true && _thread.WithId == chatId)
        {
            _thread.Close();
            Thread = null;
            ShowThread();
            // Set after ShowThread, because ShowThread would otherwise overwrite the empty text
            // with the select hint.
            EmptyText = L.T("main.groupChat.removedInfo");
        }
        RefreshFromServer();
    }

    // ----- dane

    /// <summary>Alias <see cref="RefreshAsync"/> bez czekania.</summary>
    public void RefreshFromServer() => _ = RefreshAsync();

    public async Task RefreshAsync()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            // Niedostępny serwer — komunikat w pigułce statusu.
            var (directory, conversations, chats) = await Task.Run(() =>
                (_api.GetDirectory(), _api.GetConversations(), TryGetChats(_api)));
            // Trash is fetched after chats because whether group messages are included depends on
            // whether the chat call succeeded.
            var trash = await Task.Run(() => TryGetTrash(_api, chats is not null));

            // CanGroupChat and commands are refreshed only when group support changed between the
            // old and new load.
            var hadChats = _chats is not null;
            _directory = directory;
            _conversations = conversations;
            _chats = chats;
            _trash = trash;
            if (hadChats != (chats is not null))
            {
                OnPropertyChanged(nameof(CanGroupChat));
                RelayCommand.Refresh();
            }
            // The list is rebuilt only after all four fields are assigned, so rows and the trash
            // entry use the same load.
            FillPeople();

            // An open thread gets fresh person or group details, then reloads messages; otherwise
            // an open trash view is redrawn from the new data.
            if (_thread is not null)
            {
                UpdateThreadPerson();
                await _thread.LoadAsync();
            }
            else if (_trashOpen)
            {
                ShowTrash();
            }
        }
        catch (Exception ex) when (IsServerError(ex))
        {
            ThreadSubtitle = L.F("main.messages.loadFailed", ("error", ex.Message));
        }
        finally
        {
            // Cleared in finally so a failed load does not block later refreshes.
            _loading = false;
        }
    }

    /// <summary>Grupy: serwer bez metody grup → null.</summary>
    private static List<GroupChat>? TryGetChats(IMessagingApi api)
    {
        // A server that does not know the group method yields null, meaning no groups; other
        // errors reach RefreshAsync.
        try { return api.GetGroupChats(); }
        catch (Exception ex) when (ApiErrors.IsUnknownMethod(ex))
        {
            return null;
        }
    }

    /// <summary>Kosz: serwer bez <c>GetMessageTrash</c> → null.</summary>
    private static List<TrashedMessage>? TryGetTrash(IMessagingApi api, bool withChats = false)
    {
        // withChats selects the variant that also returns group-chat messages; only an
        // InvalidOperationException whose message mentions GetMessageTrash is treated as missing
        // trash support.
        try { return withChats ? api.GetTrashWithChats() : api.GetTrash(); }
        catch (InvalidOperationException ex) when (ex.Message.Contains("GetMessageTrash", StringComparison.Ordinal))
        {
            return null;
        }
    }

    /// <summary>
    /// The set of exception types treated as server or connection failures by every catch in this
    /// class.
    /// </summary>
    private static bool IsServerError(Exception ex) =>
        ex is InvalidOperationException or UnauthorizedAccessException or IOException or HttpRequestException;

    /// <summary>
    /// Lista: rozmowy i grupy (ostatnia wiadomość, czas, licznik), potem katalog bez rozmówców;
    /// wyszukiwarka filtruje po nazwie/loginie/stanowisku.
    /// </summary>
    private void FillPeople()
    {
        // An empty query matches every row; otherwise matching is a case-insensitive substring
        // test in the current culture.
        var query = _searchText.Trim();
        bool Matches(string text) =>
            query.Length == 0 || text.Contains(query, StringComparison.CurrentCultureIgnoreCase);
        var rows = new List<PersonRow>();
        // Built from all conversations before filtering, so a person with a conversation never
        // appears in the directory section, even when the search hides their conversation.
        var withTalk = _conversations.Select(c => c.UserId).ToHashSet();

        var talks = new List<(string At, PersonRow Row)>();
        foreach (var c in _conversations.Where(c => Matches(c.Name + " " + c.Login + " " + c.Position)))
        {
            // Online state comes from the directory; a conversation partner missing there shows
            // offline.
            var online = _directory.FirstOrDefault(d => d.Id == c.UserId)?.Online == true;
            // The unread badge caps at "99+": 150 unread gives "99+", 5 gives "5", 0 gives no
            // badge, and any unread count makes the name bold.
            talks.Add((c.LastAt ?? "", new PersonRow(
                c.UserId, ConversationsGroup, c.Name,
                c.LastMine ? L.F("main.msg.youPrefix", ("text", FirstLine(c.LastBody))) : FirstLine(c.LastBody),
                RelativeTime(c.LastAt, DateTime.Now),
                c.Unread > 0 ? (c.Unread > 99 ? "99+" : c.Unread.ToString(System.Globalization.CultureInfo.CurrentCulture)) : null,
                online,
                Initials(c.Name),
                AvatarBrush(c.Login),
                c.Unread > 0 ? FontWeights.Bold : FontWeights.SemiBold,
                c.LastBody,
                c.Login)));
        }
        // Groups match on their name or any member's name or login; a group without messages sorts
        // by its creation time.
        foreach (var g in (_chats ?? []).Where(g => Matches(g.Name + " " + string.Join(" ", g.Members.Select(m => m.Name + " " + m.Login)))))
        {
            talks.Add((g.LastAt ?? g.CreatedAt, ChatRow(g)));
        }
        // Timestamps are compared as ordinal strings, so ISO-8601 values in one format sort newest
        // first, and a conversation with no LastAt ("") sorts last.
        rows.AddRange(talks.OrderByDescending(t => t.At, StringComparer.Ordinal).Select(t => t.Row));

        // The directory section leaves out the current user and anyone already listed with a
        // conversation; its subtitle is the position, else "active now" when online, else the
        // login.
        foreach (var d in _directory.Where(d => d.Id != _myId && !withTalk.Contains(d.Id)
                                                          && Matches(d.Name + " " + d.Login + " " + d.Position)))
        {
            rows.Add(new PersonRow(d.Id, TeamGroup, d.Name,
                d.Position ?? (d.Online ? L.T("main.msg.activeNow") : d.Login),
                "", null, d.Online, Initials(d.Name), AvatarBrush(d.Login),
                FontWeights.Normal, null, d.Login));
        }

        // Stały wiersz kosza pod wszystkimi rozmowami.
        if (_trash is not null)
            rows.Add(new PersonRow(TrashId, TrashGroup, L.T("main.messages.trash"),
                TrashDetail(_trash.Count), "", null, false, "",
                Brushes.Transparent, _trashOpen ? FontWeights.SemiBold : FontWeights.Normal,
                L.T("main.messages.trashTip"), "",
                IsTrash: true));

        // Selection is restored inside the _filling window so the setter does not treat it as a
        // user click.
        _filling = true;
        try
        {
            // A new view is built each time, grouped by the Group property with no sort, so rows
            // keep the order built above.
            var view = new ListCollectionView(rows) { GroupDescriptions = { new PropertyGroupDescription(nameof(PersonRow.Group)) } };
            People = view;
            // Restores the highlight on the trash row or on the open thread's row; if search hid
            // that row the selection becomes null.
            SelectedPerson = _trashOpen
                ? rows.FirstOrDefault(r => r.IsTrash)
                : rows.FirstOrDefault(r => r.UserId == _thread?.WithId);
        }
        finally { _filling = false; }

        // Trash count and command availability follow the trash list just assigned.
        OnPropertyChanged(nameof(TrashCount));
        RelayCommand.Refresh();
    }

    /// <summary>Wiersz grupy na liście rozmów.</summary>
    private PersonRow ChatRow(GroupChat g)
    {
        // Subtitle prefers the last message: "you" prefix for own messages, sender-name prefix for
        // others, plain text when the sender is unknown, and the member list when the group has no
        // message.
        var sub = g.LastBody is not null
            ? (g.LastMine ? L.F("main.msg.youPrefix", ("text", FirstLine(g.LastBody)))
               : g.LastFromName is not null ? L.F("main.groupChat.fromPrefix", ("name", g.LastFromName), ("text", FirstLine(g.LastBody)))
               : FirstLine(g.LastBody))
            : ChatThreadViewModel.MembersText(g, _myId);
        // The avatar colour is keyed on the group id, since groups have no login; the member list
        // doubles as the tooltip text.
        return new PersonRow(g.Id, ConversationsGroup, g.Name, sub,
            RelativeTime(g.LastAt, DateTime.Now),
            g.Unread > 0 ? (g.Unread > 99 ? "99+" : g.Unread.ToString(System.Globalization.CultureInfo.CurrentCulture)) : null,
            false, Initials(g.Name), AvatarBrush(g.Id),
            g.Unread > 0 ? FontWeights.Bold : FontWeights.SemiBold,
            ChatThreadViewModel.MembersText(g, _myId),
            "", ChatId: g.Id, Members: g.Members.Count);
    }

    /// <summary>Opis wiersza kosza: liczba wiadomości albo pusty kosz.</summary>
    public static string TrashDetail(int count) =>
        count == 0 ? L.T("main.messages.trashEmptyDetail") : L.N("main.messages.count", count);

    /// <summary>
    /// Null gives "", and Trim also strips a trailing '\r' left by Windows line ends.
    /// </summary>
    private static string FirstLine(string? text) => (text ?? "").Split('\n')[0].Trim();

    /// <summary>Data względna; <paramref name="now"/> to chwila odniesienia.</summary>
    public static string RelativeTime(string? iso, DateTime now)
    {
        // Null or unparsable input gives "". RoundtripKind keeps the UTC marker, so ToLocalTime
        // converts correctly.
        if (!DateTime.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)) return "";
        var time = parsed.ToLocalTime();
        var delta = now - time;
        // A future timestamp gives a negative delta and also shows as "now".
        if (delta < TimeSpan.FromMinutes(1)) return L.T("main.msg.time.now");
        // Example: now 14:30, message at 14:05 gives 25 minutes.
        if (delta < TimeSpan.FromHours(1)) return L.F("main.msg.time.minutes", ("minutes", (int)delta.TotalMinutes));
        // Same calendar day but over an hour: 09:00 seen at 14:30 shows 5 hours. Just after
        // midnight the minutes branch above still wins, so 23:50 seen at 00:10 shows 20 minutes,
        // not yesterday.
        if (time.Date == now.Date) return L.F("main.msg.time.hours", ("hours", (int)delta.TotalHours));
        // Calendar-day difference, not elapsed hours: 1 means yesterday, 2 to 6 show the weekday
        // abbreviation, older dates show the day and month, adding the year if it differs.
        var days = (now.Date - time.Date).Days;
        if (days == 1) return L.T("main.msg.time.yesterday");
        if (days < 7) return L.F("main.msg.time.weekday", ("day", time.ToString("ddd", L.Culture)));
        if (time.Year != now.Year) return L.F("main.msg.time.fullDate", ("date", time));
        return L.F("main.msg.time.dayMonth", ("date", time));
    }

    /// <summary>Dwie litery inicjałów z nazwy.</summary>
    private static string Initials(string name)
    {
        // Splits on space, dot, underscore and hyphen. "Jan Kowalski" and "jan.kowalski" both give
        // "JK", "Admin" gives "AD", "J" gives "J", and an empty name gives "".
        var parts = name.Split([' ', '.', '_', '-'], StringSplitOptions.RemoveEmptyEntries);
        var initials = parts.Length >= 2
            ? $"{parts[0][0]}{parts[1][0]}"
            : name.Length >= 2 ? name[..2] : name;
        return initials.ToUpperInvariant();
    }

    /// <summary>Stały kolor z loginu; modulo na uint, by indeks nie był ujemny.</summary>
    private static Brush AvatarBrush(string login)
    {
        // Multiply-by-31 hash over the lower-cased login, so the colour does not depend on case.
        // Overflow wraps because of unchecked, and an empty login hashes to 0, picking the first
        // colour.
        int hash = 0;
        foreach (var ch in login.ToLowerInvariant()) unchecked { hash = hash * 31 + ch; }
        // Casting to uint before the modulo keeps the index within 0..Length-1 even when the hash
        // wrapped negative.
        return RDPConnManager.Wpf.Services.NodeVisuals.BrushOf(
            NodeIconCatalog.Colors[(int)((uint)hash % (uint)NodeIconCatalog.Colors.Length)].Color);
    }

    // ----- wątek

    /// <summary>Otwiera wątek z osobą.</summary>
    public void Open(string userId)
    {
        // Opening a thread leaves trash mode and closes the previous thread before a new one
        // replaces it.
        _trashOpen = false;
        TrashItems = [];
        _thread?.Close();

        // Prefers the directory entry; a partner missing from the directory gets a minimal entry
        // built from the conversation, shown offline, and an unknown id passes null.
        var entry = _directory.FirstOrDefault(d => d.Id == userId);
        if (entry is null)
        {
            var fromTalk = _conversations.FirstOrDefault(c => c.UserId == userId);
            if (fromTalk is not null)
                entry = new DirectoryEntry(fromTalk.UserId, fromTalk.Login, fromTalk.Name, null, null,
                    fromTalk.Position, false, null, null, default, null, null);
        }
        // The thread gets Dialogs lazily and calls RefreshListOnly after its own deletions.
        Thread = new ChatThreadViewModel(_api, _myId, userId, entry, _changed, () => Dialogs, RefreshListOnly);
        ShowThread();
        // Messages load in the background after the header is already shown.
        _ = Thread.LoadAsync();
    }

    /// <summary>Otwiera wątek grupowy; gdy grupy nie ma w pamięci, ściąga listę.</summary>
    public void OpenChat(string chatId)
    {
        _trashOpen = false;
        TrashItems = [];
        _thread?.Close();
        // An unknown group id gets a placeholder with a fallback name, so the panel can open at
        // once.
        var chat = _chats?.FirstOrDefault(c => c.Id == chatId)
                   ?? new GroupChat { Id = chatId, Name = L.T("main.groupChat.fallback") };
        Thread = new ChatThreadViewModel(_api, _myId, chat, _changed, () => Dialogs, () => RefreshListOnly());
        ShowThread();
        _ = Thread.LoadAsync();
        // A full refresh fetches the missing group, and UpdateThreadPerson then replaces the
        // placeholder's details.
        if (_chats is null || !_chats.Any(c => c.Id == chatId)) _ = RefreshAsync();
    }

    /// <summary>
    /// Nowa grupa: edytor, dopisanie utworzonej grupy do listy i otwarta rozmowa.
    /// </summary>
    public async Task NewGroupChatAsync(string? withUserId = null)
    {
        // A null chat puts the editor in create mode; withUserId pre-selects one person.
        var editor = new GroupChatEditorViewModel(_api, _myId, _directory, null);
        if (withUserId is not null) editor.Check(withUserId);
        // Nothing changes unless the editor was confirmed and produced a chat.
        if (ShowGroupChatEditor?.Invoke(editor) != true || editor.Result is not { } chat) return;

        // The new chat replaces any entry with the same id so it shows at once, before the server
        // refresh. This also makes _chats non-null.
        _chats = [.. (_chats ?? []).Where(c => c.Id != chat.Id), chat];
        FillPeople();
        OpenChat(chat.Id);
        await RefreshListOnly();
    }

    /// <summary>
    /// Uczestnicy otwartej grupy; opuszczenie grupy wraca pustym panelem.
    /// </summary>
    public async Task ManageGroupChatAsync()
    {
        // Works only on an open group whose chat details are known.
        if (_thread?.IsGroup != true || _thread.Chat is not { } chat) return;
        var editor = new GroupChatEditorViewModel(_api, _myId, _directory, chat);
        // Captured before inspecting the editor, because a confirmed dialog alone is enough to
        // require a refresh.
        var memberChanged = ShowGroupChatEditor?.Invoke(editor) == true;
        // Leaving the group closes the panel; an edit is applied only if that group is still the
        // open thread.
        if (editor.Left)
        {
            _thread.Close();
            Thread = null;
            ShowThread();
        }
        else if (editor.Result is { } edited && _thread?.WithId == edited.Id)
        {
            _thread.UpdateChat(edited);
            ShowThread();
        }
        // A full refresh runs when the dialog was confirmed or the editor produced a result.
        if (memberChanged || editor.Result is not null) await RefreshAsync();
    }

    /// <summary>
    /// Rebuilds header, status pill and empty text from the current thread, and from trash mode
    /// when no thread is open.
    /// </summary>
    private void ShowThread()
    {
        OnPropertyChanged(nameof(IsThreadOpen));
        OnPropertyChanged(nameof(IsTrashOpen));
        RelayCommand.Refresh();
        if (_thread is null)
        {
            ThreadIsGroup = false;
            ThreadTitle = L.T("main.feature.messages");
            ThreadLogin = null;
            ThreadOnline = false;
            ThreadSubtitle = L.T("main.messages.selectHint");
            // Panel rozmowy żyje ponad zawartością kosza — pusty stan musi pasować do widoku.
            EmptyText = _trashOpen ? EmptyText : L.T("main.messages.selectEmpty");
            return;
        }
        EmptyText = "";
        ThreadIsGroup = _thread.IsGroup;
        if (_thread.Chat is { } g)
        {
            // Grupa: nazwa grupy, w pigułce stan i opis.
            ThreadTitle = g.Name;
            ThreadLogin = null;
            ThreadOnline = false;
            // Joins only non-blank parts with a bullet separator: a status with no description
            // gives the status alone.
            ThreadSubtitle = string.Join("  •  ", new[] { _thread.StatusText, g.Description }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            return;
        }
        // Position, e-mail and phone come from the current directory, not from the thread.
        var extra = _directory.FirstOrDefault(d => d.Id == _thread.WithId);
        ThreadTitle = _thread.Name;
        ThreadLogin = _thread.Login;
        ThreadOnline = _thread.Online;
        // Pigułka: stan, stanowisko, e-mail i telefon z katalogu.
        ThreadSubtitle = string.Join("  •  ", new[] { _thread.StatusText, extra?.Position, extra?.Email, extra?.Phone }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// Pushes freshly loaded data into the open thread, then redraws the header; for a person a
    /// missing directory entry is passed as null.
    /// </summary>
    private void UpdateThreadPerson()
    {
        if (_thread is null) { return; }
        if (_thread.IsGroup)
        {
            // Skład mógł się zmienić od otwarcia wątku — świeże dane z listy.
            if (_chats?.FirstOrDefault(c => c.Id == _thread.WithId) is { } chat) _thread.UpdateChat(chat);
        }
        else _thread.UpdatePerson(_directory.FirstOrDefault(d => d.Id == _thread.WithId));
        ShowThread();
    }

    /// <summary>Sam stan listy po akcji usunięcia (bez przeładowania wątku).</summary>
    private async Task RefreshListOnly()
    {
        try
        {
            var withChats = _chats is not null;
            var hadTrash = _trash is not null;
            var (conversations, chats, trash) = await Task.Run(() =>
                (_api.GetConversations(), withChats ? TryGetChats(_api) : null, hadTrash ? TryGetTrash(_api, withChats) : null));
            _conversations = conversations;
            _trash = trash;
            // Chats are replaced only when groups are supported, so a null from the skipped call
            // does not clear them.
            if (withChats) _chats = chats;
            if (_thread?.IsGroup == true && _chats?.FirstOrDefault(c => c.Id == _thread.WithId) is { } chat)
            {
                _thread.UpdateChat(chat);
                ShowThread();
            }
            FillPeople();
        }
        catch (Exception ex) when (IsServerError(ex))
        {
        }
    }

    // ----- akcje

    /// <summary>Usuwa u mnie jedną wiadomość otwartego wątku.</summary>
    public Task TrashMessageAsync(BubbleRow row) => _thread?.TrashMessageAsync(row) ?? Task.CompletedTask;

    /// <summary>
    /// Usuwa rozmowę lub grupę u mnie po pytaniu: znika z listy, a rozmowa także z otwartego wątku.
    /// </summary>
    public async Task TrashConversationAsync(string? userId)
    {
        // The id is checked against groups first; only ids not found there take the one-to-one
        // path.
        if (userId is null) return;
        if (_chats?.FirstOrDefault(c => c.Id == userId) is { } chat)
        {
            if (!Dialogs.Ask(L.F("main.groupChat.trashQuestion", ("name", chat.Name)),
                    WindowTitle, false, DialogKind.Question)) return;
            // Run returns null on a server error, which has already been shown, so the flow stops.
            if (await Run(() => _api.TrashGroupChat(chat.Id),
                    L.T("main.messages.trashConversationFailed")) is null) return;
            // A trashed group stays open and reloads, unlike a trashed one-to-one thread, which is
            // closed below.
            if (_thread?.WithId == chat.Id) await _thread.LoadAsync();
            await RefreshListOnly();
            _changed();
            return;
        }
        // The confirmation name comes from the conversation, then the directory, then a generic
        // phrase.
        var name = _conversations.FirstOrDefault(c => c.UserId == userId)?.Name
                   ?? _directory.FirstOrDefault(d => d.Id == userId)?.Name
                   ?? L.T("main.messages.thisPerson");
        if (!Dialogs.Ask(L.F("main.messages.trashConversationQuestion", ("name", name)),
                WindowTitle, false, DialogKind.Question)) return;
        if (await Run(() => _api.TrashConversation(userId),
                L.T("main.messages.trashConversationFailed")) is null) return;
        if (_thread?.WithId == userId)
        {
            _thread.Close();
            Thread = null;
            ShowThread();
        }
        await RefreshListOnly();
        _changed();
    }

    // ----- kosz rozmów

    public void OpenTrash()
    {
        // Trash mode is set before ShowThread so it keeps the trash empty text, and the header is
        // then overwritten with the trash title.
        _thread?.Close();
        Thread = null;
        _trashOpen = true;
        ShowThread();
        ThreadTitle = L.T("main.messages.trash");
        ThreadSubtitle = L.T("main.messages.trashSubtitle");
        OnPropertyChanged(nameof(IsTrashOpen));
        // Draws the cached trash at once, then fetches fresh lists and redraws.
        ShowTrash();
        _ = AfterTrashChange();
    }

    /// <summary>
    /// Kosz pogrupowany według rozmowy: nagłówek z nazwą i liczbą wiadomości, pod nim wiadomości
    /// od najstarszej; w podpisie autor, czas wysłania i czas usunięcia.
    /// </summary>
    private void ShowTrash()
    {
        // One header row per conversation or group, keyed by ChatId or else the other user's id;
        // groups are ordered by their latest deletion time, newest first, using ordinal string
        // order.
        var culture = L.Culture;
        var rows = new List<object>();
        var groups = (_trash ?? [])
            .GroupBy(t => t.ChatId ?? t.OtherUserId)
            .OrderByDescending(g => g.Max(t => t.DeletedAt), StringComparer.Ordinal);
        foreach (var group in groups)
        {
            var first = group.First();
            var count = group.Count();
            // The first item decides whether the whole group is a group chat or a one-to-one
            // conversation.
            var isGroup = first.ChatId is not null;
            var title = isGroup ? first.ChatName ?? L.T("main.groupChat.fallback") : first.OtherName;
            // The header row carries every message id of the group, so restore or purge on it acts
            // on the whole conversation.
            rows.Add(new TrashGroupRow(
                group.Key, isGroup ? "" : first.OtherLogin, title,
                title + " • " + TrashDetail(count), [.. group.Select(t => t.Id)]));
            // Messages inside a group run oldest first by sending time.
            foreach (var item in group.OrderBy(t => t.SentAt, StringComparer.Ordinal))
            {
                var sent = Local(item.SentAt);
                var deleted = Local(item.DeletedAt);
                // Grupa: autor wiadomości; rozmowa: kierunek wiadomości.
                var who = isGroup
                    ? (item.Mine ? L.T("main.msg.you") : item.OtherName)
                    : item.Mine ? L.F("main.messages.toPerson", ("name", item.OtherName)) : item.OtherName;
                // The deletion time omits the date when it falls on today.
                var stamp = $"{who} • {sent.ToString("d MMM yyyy, HH:mm", culture)} • " +
                            L.F("main.messages.inTrashSince",
                                ("time", deleted.ToString(deleted.Date == DateTime.Today ? "HH:mm" : "d MMM, HH:mm", culture)));
                rows.Add(new TrashRow(item.Id, item.Body, stamp, item.Mine,
                    item.Mine ? "" : item.OtherLogin, item.OtherName));
            }
        }
        TrashItems = rows;
        // An empty trash shows the empty-trash text in the panel; otherwise the text is cleared.
        EmptyText = rows.Count == 0 ? L.T("main.messages.trashEmpty") : "";
        OnPropertyChanged(nameof(TrashCount));
        RelayCommand.Refresh();
    }

    /// <summary>
    /// Unparsable or null timestamps show as the current local time.
    /// </summary>
    private static DateTime Local(string? iso) =>
        DateTime.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? d.ToLocalTime() : DateTime.Now;

    /// <summary>
    /// Any other object gives no ids, which makes restore and purge return without a call.
    /// </summary>
    private static IReadOnlyList<string> IdsOf(object item) => item switch
    {
        TrashRow r => [r.Id],
        TrashGroupRow g => g.Ids,
        _ => []
    };

    public async Task RestoreAsync(object item)
    {
        var ids = IdsOf(item);
        if (ids.Count == 0) return;
        // A non-null result from Run means the call succeeded, and only then is the list and trash
        // reloaded.
        if (await Run(() => _api.RestoreMessages(ids), L.T("main.messages.restoreFailed")) is not null)
            await AfterTrashChange();
    }

    public async Task PurgeAsync(object item)
    {
        var ids = IdsOf(item);
        if (ids.Count == 0) return;
        // Purging a whole conversation names it and states how many messages go; a single message
        // gets a generic question.
        var question = item is TrashGroupRow g
            ? L.F("main.messages.purgeConversationQuestion", ("name", g.Name), ("count", ids.Count))
            : L.T("main.messages.purgeMessageQuestion");
        if (!Dialogs.Ask(question, L.T("main.messages.purgeTitle"), true, DialogKind.Warning)) return;
        if (await Run(() => _api.PurgeMessages(ids), L.T("main.messages.purgeFailed")) is not null)
            await AfterTrashChange();
    }

    public async Task EmptyTrashAsync()
    {
        // Returns when the trash is unsupported or empty; otherwise the pattern captures the list
        // for the count in the question.
        if (_trash is not { Count: > 0 } trash) return;
        if (!Dialogs.Ask(L.F("main.messages.emptyTrashQuestion", ("detail", TrashDetail(trash.Count))),
                L.T("main.messages.emptyTrash"), true, DialogKind.Warning)) return;
        // The group-aware variant is used when group chats are supported.
        if (await Run(_chats is not null ? _api.EmptyTrashWithChats : _api.EmptyTrash,
                L.T("main.messages.emptyTrashFailed")) is not null)
            await AfterTrashChange();
    }

    /// <summary>
    /// The list is reloaded first so ShowTrash draws from the new trash data.
    /// </summary>
    private async Task AfterTrashChange()
    {
        await RefreshListOnly();
        if (_trashOpen) ShowTrash();
    }

    /// <summary>
    /// Runs the API call on a worker thread; a server error is shown as a warning with its message
    /// and gives null, while other exceptions propagate to the caller.
    /// </summary>
    private async Task<int?> Run(Func<int> call, string error)
    {
        try { return await Task.Run(call); }
        catch (Exception ex) when (IsServerError(ex))
        {
            Dialogs.Warning(error + "\n\n" + ex.Message, WindowTitle);
            return null;
        }
    }
}
