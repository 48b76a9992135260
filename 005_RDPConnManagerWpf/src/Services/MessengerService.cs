using System.Windows;
using System.Windows.Threading;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Views.Messages;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Messaging on a server back-end: the contacts dock beside the main window, the Messages, Team and
/// My profile windows (one of each), and the unread count the dashboard shows. Exists only while a
/// main window with a server connection is open.
/// </summary>
public sealed class MessengerService
{
    private static readonly TimeSpan UnreadInterval = TimeSpan.FromSeconds(30);

    private readonly IMainHost _host;
    private readonly ApiConnectionStore _api;
    private readonly string _myId;
    private readonly ChatDock _dock;
    private readonly DispatcherTimer _timer = new() { Interval = UnreadInterval };
    private MessagesWindow? _messages;
    private TeamWindow? _team;
    private int _unread = -1;

    private MessengerService(IMainHost host, ApiConnectionStore api, string myId)
    {
        _host = host;
        _api = api;
        _myId = myId;
        _dock = new ChatDock(host.Owner, api, myId, Changed, Show, () => Show(null), () => ShowTeam(null), host.Config);
        host.SetContactsRail(_dock.Rail);
        _timer.Tick += (_, _) => _ = RefreshUnreadAsync();
        _timer.Start();
        // Any message event refreshes the open lists and the count at once instead of at the next tick.
        host.ServerEvents += events =>
        {
            if (events.Any(e => e.Type is ServerEventType.Message or ServerEventType.Reaction
                                or ServerEventType.ChatMessage or ServerEventType.ChatReaction or ServerEventType.ChatChanged))
                host.Owner.Dispatcher.BeginInvoke(Changed);
        };
        _ = RefreshUnreadAsync();
    }

    /// <summary>The messenger of the open main window; null without a server.</summary>
    public static MessengerService? Current { get; private set; }

    /// <summary>The number of unread messages, raised when it changes.</summary>
    public event Action<int>? UnreadChanged;

    /// <summary>Starts messaging for a main window on a server back-end.</summary>
    public static void Attach(IMainHost host)
    {
        Current = null;
        if (host.Api is not { } api || host.Db.User?.Id is not { } myId) return;
        var messenger = new MessengerService(host, api, myId);
        Current = messenger;
        // Calls go with messaging: the same server, the same people.
        var calls = new Calls.CallManager(new Calls.ApiCallBackend(api), Calls.CallServices.Engine, myId,
            () => WpfSettings.Current.Audio);
        Calls.CallServices.Manager = calls;
        host.ServerEvents += calls.OnServerEvents;
        _ = calls.RefreshAsync();
        Calls.CallUiController.Attach(host.Owner, api, myId);
        // A conversation weaves in its call log with the person.
        ViewModels.Messages.ChatThreadViewModel.CallLog = withId => api.GetCallLog(withId);
        host.Owner.Closed += (_, _) =>
        {
            messenger.Close();
            _ = calls.HangUpAsync();
            if (ReferenceEquals(Calls.CallServices.Manager, calls)) Calls.CallServices.Manager = null;
            if (!ReferenceEquals(Current, messenger)) return;
            Current = null;
            ViewModels.Messages.ChatThreadViewModel.CallLog = null;
        };
    }

    /// <summary>Opens the Messages window, on a conversation when a user id is given.</summary>
    public void Show(string? userId)
    {
        if (_messages is null)
        {
            _messages = new MessagesWindow(_api, _myId, Changed, () => ShowTeam(null)) { Owner = _host.Owner };
            _messages.Closed += (_, _) => _messages = null;
            _messages.Show();
        }
        Bring(_messages);
        if (!string.IsNullOrEmpty(userId)) _messages.OpenWith(userId);
    }

    /// <summary>Opens the Team window, on a person's profile when a user id is given.</summary>
    public void ShowTeam(string? userId)
    {
        if (_team is null)
        {
            _team = new TeamWindow(_api, _myId, id => _dock.OpenChat(id), ShowProfile) { Owner = _host.Owner };
            _team.Closed += (_, _) => _team = null;
            _team.Show();
        }
        Bring(_team);
        if (!string.IsNullOrEmpty(userId)) _team.ShowPerson(userId);
    }

    /// <summary>Edits one's own profile; the Team window shows the change afterwards.</summary>
    public void ShowProfile()
    {
        new MyProfileWindow(_api, _host.IsAdmin, _host.Db.User, _host.Db.Entra) { Owner = _host.Owner }.ShowDialog();
        _team?.RefreshFromServer();
    }

    private static void Bring(Window window)
    {
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    /// <summary>Something was sent, read or received: the lists and the count catch up.</summary>
    private void Changed()
    {
        _dock.RefreshPanel();
        _messages?.RefreshFromServer();
        _ = RefreshUnreadAsync();
    }

    private async Task RefreshUnreadAsync()
    {
        int unread;
        try { unread = (await Task.Run(_api.GetConversations)).Sum(c => c.Unread); }
        catch (Exception ex) when (Sms.SmsText.IsExpected(ex)) { return; }
        if (unread == _unread) return;
        _unread = unread;
        UnreadChanged?.Invoke(unread);
    }

    private void Close()
    {
        _timer.Stop();
        _dock.CloseAll();
        _messages?.Close();
        _team?.Close();
    }
}
