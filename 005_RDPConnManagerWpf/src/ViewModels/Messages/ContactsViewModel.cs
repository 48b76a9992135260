using System.Windows.Input;
using System.Windows.Threading;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Sms;

namespace RDPConnManager.Wpf.ViewModels.Messages;

/// <summary>One person in the contacts rail and panel.</summary>
public sealed record ContactRow(string Id, string Name, string Detail, bool Online, int Unread)
{
    public bool HasUnread => Unread > 0;

    public override string ToString() => Name;
}

/// <summary>
/// The people one can message, for the contacts rail and its panel: the directory without oneself,
/// unread conversations first, then who is online, then by name. The panel keeps it fresh while it
/// is shown; picking a person opens the chat.
/// </summary>
public sealed class ContactsViewModel : WindowViewModel
{
    private readonly IMessagingApi _api;
    private readonly string _myId;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(15) };
    private List<DirectoryEntry> _people = [];
    private IReadOnlyList<ContactRow> _rows = [];
    private IReadOnlyList<ContactRow> _contacts = [];
    private string _searchText = "";
    private string _collapsedTitle = "";
    private bool _isPanelOpen;

    public ContactsViewModel(IMessagingApi api, string myId, Action<string> openChat, Action openMessages, Action openTeam)
    {
        _api = api;
        _myId = myId;
        OpenChatCommand = new RelayCommand<ContactRow>(row => openChat(row!.Id), row => row != null);
        OpenMessagesCommand = new RelayCommand(openMessages);
        OpenTeamCommand = new RelayCommand(openTeam);
        _timer.Tick += (_, _) => _ = RefreshAsync();
    }

    public ICommand OpenChatCommand { get; }
    public ICommand OpenMessagesCommand { get; }
    public ICommand OpenTeamCommand { get; }

    /// <summary>Everyone, in list order.</summary>
    public IReadOnlyList<ContactRow> Rows
    {
        get => _rows;
        private set { if (Set(ref _rows, value)) Filter(); }
    }

    /// <summary>The rows the search leaves.</summary>
    public IReadOnlyList<ContactRow> Contacts
    {
        get => _contacts;
        private set => Set(ref _contacts, value);
    }

    public string SearchText
    {
        get => _searchText;
        set { if (Set(ref _searchText, value ?? "")) Filter(); }
    }

    /// <summary>What the closed rail says: the unread count, or else how many are online.</summary>
    public string CollapsedTitle
    {
        get => _collapsedTitle;
        private set => Set(ref _collapsedTitle, value);
    }

    public bool IsPanelOpen
    {
        get => _isPanelOpen;
        set => Set(ref _isPanelOpen, value);
    }

    public DirectoryEntry? Person(string userId) => _people.FirstOrDefault(p => p.Id == userId);

    /// <summary>A person's position and presence: online, a status other than available, or
    /// when they were last seen.</summary>
    public static string DetailOf(DirectoryEntry person, DateTime now)
    {
        var presence = !person.Online ? TeamViewModel.LastSeenText(person.LastSeenAt, now)
            : person.Status == PresenceStatus.Available ? L.T("main.team.online")
            : MyPresence.NameOf(person.Status);
        return string.IsNullOrWhiteSpace(person.Position) ? presence : person.Position + " · " + presence;
    }

    /// <summary>Every word of the query is found in the name, login, position or e-mail.</summary>
    public static bool Matches(DirectoryEntry person, string query) =>
        query.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(word =>
            new[] { person.Name, person.Login, person.Position, person.Email }
                .Any(field => field?.Contains(word, StringComparison.CurrentCultureIgnoreCase) == true));

    /// <summary>The panel is shown: refresh now and keep refreshing.</summary>
    public void Activate()
    {
        _ = RefreshAsync();
        _timer.Start();
    }

    public void Deactivate() => _timer.Stop();

    public async Task RefreshAsync()
    {
        List<DirectoryEntry> people;
        List<Conversation> conversations;
        try
        {
            (people, conversations) = await Task.Run(() => (_api.GetDirectory(), _api.GetConversations()));
        }
        // The list keeps what it showed; the next refresh tries again.
        catch (Exception ex) when (SmsText.IsExpected(ex)) { return; }
        _people = people;
        Rows = Build(people, conversations, _myId);
        var unread = conversations.Sum(c => c.Unread);
        CollapsedTitle = unread > 0
            ? L.N("main.messages.count", unread)
            : L.F("main.team.onlineCount", ("count", Rows.Count(r => r.Online)));
    }

    /// <summary>The directory as rows: without oneself, unread first, then online, then by name.</summary>
    public static IReadOnlyList<ContactRow> Build(IEnumerable<DirectoryEntry> people, IEnumerable<Conversation> conversations, string myId)
    {
        var unread = conversations.GroupBy(c => c.UserId).ToDictionary(g => g.Key, g => g.Sum(c => c.Unread));
        return people.Where(p => p.Id != myId)
            .Select(p => new ContactRow(p.Id, p.Name, DetailOf(p, DateTime.Now), p.Online, unread.GetValueOrDefault(p.Id)))
            .OrderByDescending(r => r.Unread > 0).ThenByDescending(r => r.Online)
            .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private void Filter()
    {
        Contacts = _searchText.Trim().Length == 0 ? _rows
            : _rows.Where(r => Person(r.Id) is { } p && Matches(p, _searchText)).ToList();
    }
}
