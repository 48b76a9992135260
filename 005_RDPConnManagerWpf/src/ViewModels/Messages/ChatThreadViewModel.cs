using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Messages;

/// <summary>Messages and calls with one person or one group chat: an oldest-first list of bubble rows, a compose box with a
/// typing indicator, and image sends.</summary>
public sealed class ChatThreadViewModel : ObservableObject
{
    /// <summary>What the main button sends when nothing is typed and no image is waiting.</summary>
    public const string QuickLike = "👍";

    /// <summary>
    /// The size of both the newest page and each older page; a page this full means more history
    /// may exist.
    /// </summary>
    public const int PageSize = 100;

    private static CultureInfo Culture =>
        L.Culture;
    private static string Title => L.T("main.feature.messages");

    /// <summary>A message this page has asked the server for and not heard back about yet. The server assigns real ids, so a
    /// locally created one has to be told apart from a real one by shape; the GUID part keeps two in flight from colliding.</summary>
    private const string PendingPrefix = "pending:";

    private readonly IMessagingApi _api;
    private readonly string _myId;
    private readonly Action _changed;
    private readonly Func<Task>? _listChanged;
    private readonly Func<IDialogService> _dialogs;
    private DirectoryEntry? _person;
    private GroupChat? _chat;
    private bool _loaded;
    private bool _closed;
    private readonly DispatcherTimer _typingTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };

    /// <summary>The rows of the conversation, oldest first.</summary>
    public ObservableCollection<object> Items { get; } = [];

    public ChatThreadViewModel(IMessagingApi api, string myId, string withId, DirectoryEntry? person, Action changed,
        Func<IDialogService> dialogs, Func<Task>? listChanged = null)
    {
        _api = api;
        _myId = myId;
        WithId = withId;
        _person = person;
        _changed = changed;
        _dialogs = dialogs;
        _listChanged = listChanged;
        SendCommand = new RelayCommand(() =>
        {
            _ = SendAsync(_composeText, _pendingImage);
        }, () =>
        {
            return _composeText.Trim().Length > 0 || _pendingImage is not null;
        });
        SendOrLikeCommand = new RelayCommand(() =>
        {
            // Sends the like only when neither text nor an image is waiting.
            _ = SendAsync(IsComposeEmpty && _pendingImage is null ? QuickLike : _composeText, _pendingImage);
        });
        ReactCommand = new RelayCommand<ReactionOption>(option =>
        {
            _ = ReactAsync(option!);
        },
            option =>
        {
            return option is { Row.CanReact: true };
        });
        TrashMessageCommand = new RelayCommand<BubbleRow>(row =>
        {
            _ = TrashMessageAsync(row!);
        },
            row =>
        {
            // A bubble still pending has no server id to delete.
            return row is not null && !row.Pending;
        });
        CopyMessageCommand = new RelayCommand<BubbleRow>(row =>
        {
            try
            {
                // Setting the clipboard throws ExternalException when another process holds it
                // open; the copy is then simply skipped.
                Clipboard.SetText(row!.Body);
            }
            catch (ExternalException)
            {
            }
        },
            row =>
        {
            return row is not null && row.HasText;
        });
        RetryCommand = new RelayCommand<FailedRow>(row =>
        {
            _ = RetryAsync(row!.MessageId);
        },
            row =>
        {
            return row is not null;
        });
        DiscardCommand = new RelayCommand<FailedRow>(row =>
        {
            Discard(row!.MessageId);
        },
            row =>
        {
            return row is not null;
        });
        RemoveImageCommand = new RelayCommand(() => PendingImage = null, () => _pendingImage is not null);
        OpenImageCommand = new RelayCommand<BubbleRow>(row => ImageOpenRequested?.Invoke(row!.Image!, row!.Mine ? L.T("main.msg.you") : Name),
            row => row?.Image is not null);
        _typingTimer.Tick += (_, _) =>
        {
            // The timer ticks every 500 ms and hides the indicator once the 6-second window from
            // the last typing notice has passed. Each new notice extends that window.
            if (DateTime.UtcNow >= _typingUntil)
            {
                TypingVisible = false;
                _typingTimer.Stop();
            }
        };
        CallCommand = new RelayCommand(() => Calls.CallUiState.Instance.CallAsync(WithId, Name), () => Calls.CallUiState.Instance.CanCall(WithId, Online));
        // A weak subscription to every property of the shared call state, so that singleton does
        // not keep this page alive. Close removes it.
        PropertyChangedEventManager.AddHandler(Calls.CallUiState.Instance, OnCallStateChanged, "");
    }

    public ChatThreadViewModel(IMessagingApi api, string myId, GroupChat chat, Action changed,
        Func<IDialogService> dialogs, Func<Task>? listChanged = null)
        : this(api, myId, chat.Id, person: null, changed, dialogs, listChanged)
    {
        _chat = chat;
    }

    /// <summary>True when the thread is a <see cref="GroupChat"/> rather than one person.</summary>
    public bool IsGroup => _chat is not null;

    /// <summary>The group chat this thread shows, with its members. Null for a thread with one person.</summary>
    public GroupChat? Chat => _chat;

    /// <summary>Takes over what the server said about the group: its name, its members. The thread belongs to the group's id, so an update
    /// for another group is ignored.</summary>
    public void UpdateChat(GroupChat chat)
    {
        // A thread with one person never becomes a group thread through this.
        if (_chat is null || chat.Id != WithId) return;
        _chat = chat;
        OnPropertyChanged(nameof(Chat));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(EmptyText));
        if (_loaded) Rebuild(animate: false);
    }

    /// <summary>The thread's call log with this person. Wired by the shell; once it is, a <see cref="CallRow"/> is woven into the
    /// bubbles by start time.</summary>
    public static Func<string, IReadOnlyList<CallLogEntry>>? CallLog { get; set; }

    /// <summary>Places this person's call.</summary>
    public ICommand CallCommand { get; }

    /// <summary>Whether this person's call button shows: calling has to be available, and a group chat has no one person to call.</summary>
    public bool CallVisible => !IsGroup && Calls.CallUiState.Instance.Available;

    /// <summary>The call button's tooltip, from the call state.</summary>
    public string CallToolTip => Calls.CallUiState.Instance.ToolTipFor(Name, Online, WithId);

    /// <summary>The call button's icon, from the call state.</summary>
    public string CallGlyph => Calls.CallUiState.Instance.PersonActionGlyph;

    private void OnCallStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(CallVisible));
        OnPropertyChanged(nameof(CallToolTip));
        OnPropertyChanged(nameof(CallGlyph));
    }

    /// <summary>Asks a person for help, given their login and name. Wired by the shell.</summary>
    public static Action<string, string>? AskForHelp { get; set; }

    private ICommand? _askForHelpCommand;

    /// <summary>Asks this person for help through the shell. A group has no login, so it cannot be asked.</summary>
    public ICommand AskForHelpCommand => _askForHelpCommand ??= new RelayCommand(
        () => AskForHelp?.Invoke(Login, Name), () => AskForHelp is not null && Login.Length > 0);

    public string WithId { get; }

    public string Name => _chat?.Name ?? _person?.Name ?? L.T("main.chat.personFallback");

    private string? _typingName;
    public string Login => _chat is null ? _person?.Login ?? "" : "";
    public bool Online => _person?.Online == true;
    public string? Position => _person?.Position;
    public PresenceStatus Status => _person?.Status ?? PresenceStatus.Available;

    /// <summary>A person's presence text without the position, which has its own place under the header; a group's member count
    /// and members.</summary>
    public string StatusText => _chat is null
        ? _person is null ? "" : ContactsViewModel.DetailOf(_person with { Position = null }, DateTime.Now)
        : MembersText(_chat, _myId);

    /// <summary>A chat participants line: a member count and the names, the user itself first and as "You".</summary>
    public static string MembersText(GroupChat chat, string myId) =>
        L.N("main.groupChat.membersCount", chat.Members.Count) + ": " +
        string.Join(", ", chat.Members.OrderBy(m => m.UserId == myId ? 0 : 1)
            .Select(m => m.UserId == myId ? L.T("main.msg.you") : m.Name));

    public bool IsEmpty => _loaded && _messages.Count == 0 && _outbox.Count == 0 && _calls.Count == 0;
    public string EmptyText => IsGroup
        ? L.F("main.groupChat.empty", ("name", Name))
        : L.F("main.chat.empty", ("name", Name));

    private string? _error;
    public string? Error
    {
        get => _error;
        private set
        {
            if (Set(ref _error, value))
                OnPropertyChanged(nameof(HasError));
        }
    }
    public bool HasError => _error is not null;

    private bool _hasMoreHistory;
    /// <summary>True while older messages may still be on the server.</summary>
    public bool HasMoreHistory
    {
        get => _hasMoreHistory;
        private set { Set(ref _hasMoreHistory, value); }
    }

    private bool _loadingOlder;
    public bool IsLoadingOlder
    {
        get => _loadingOlder;
        private set { Set(ref _loadingOlder, value); }
    }

    private bool _typingVisible;
    public bool TypingVisible
    {
        get => _typingVisible;
        private set { Set(ref _typingVisible, value); }
    }

    public string TypingToolTip => L.F("main.chat.typing", ("name", IsGroup ? _typingName ?? "" : Name));

    /// <summary>How long a single message may be.</summary>
    public int ComposeMaxLength => 4000;

    private string _composeText = "";
    /// <summary>Bound two ways by the view.</summary>
    public string ComposeText
    {
        get => _composeText;
        set
        {
            bool wasEmpty = IsComposeEmpty;
            if (!Set(ref _composeText, value ?? "")) return;
            if (wasEmpty != IsComposeEmpty) OnPropertyChanged(nameof(IsComposeEmpty));
            RelayCommand.Refresh();
            // A typing ping goes out at most once every 3 seconds, and never for whitespace.
            if (_composeText.Trim().Length == 0 || DateTime.UtcNow - _typingSent < TimeSpan.FromSeconds(3))
                return;
            _typingSent = DateTime.UtcNow;
            // Captured on the UI thread before Task.Run, so the background call does not read the
            // view model. A failed ping is dropped.
            IMessagingApi api = _api;
            string to = WithId;
            bool group = IsGroup;
            _ = Task.Run(() =>
            {
                try
                {
                    if (group) api.SetGroupChatTyping(to); else api.SetTyping(to);
                }
                catch (Exception ex) when (IsServerError(ex))
                {
                }
            });
        }
    }

    /// <summary>Nothing typed and no image waiting: the send button has nothing to send, so the main button likes instead.</summary>
    public bool IsComposeEmpty => _composeText.Trim().Length == 0 && _pendingImage is null;

    private ChatImageDraft? _pendingImage;
    /// <summary>An image chosen but not sent yet; sent together with the message text.</summary>
    public ChatImageDraft? PendingImage
    {
        get => _pendingImage;
        set
        {
            if (!Set(ref _pendingImage, value)) return;
            OnPropertyChanged(nameof(HasPendingImage));
            OnPropertyChanged(nameof(IsComposeEmpty));
            RelayCommand.Refresh();
        }
    }
    public bool HasPendingImage => _pendingImage is not null;

    public bool IsSending => _outbox.Any(o => o.State == SendState.Sending);

    public ICommand SendCommand { get; }
    public ICommand SendOrLikeCommand { get; }
    public ICommand ReactCommand { get; }
    public ICommand TrashMessageCommand { get; }
    public ICommand CopyMessageCommand { get; }
    public ICommand RetryCommand { get; }
    public ICommand DiscardCommand { get; }
    public ICommand RemoveImageCommand { get; }
    public ICommand OpenImageCommand { get; }

    /// <summary>The emoji catalog offered by the compose box, in groups.</summary>
    public static IReadOnlyList<EmojiGroup> EmojiGroups => EmojiCatalog.Groups;

    /// <summary>Asks the message list to keep its end in view after the rows behind it changed.</summary>
    public event Action? ScrollToEndRequested;

    /// <summary>Newer messages from the other side arrived after the first load; carries how many.</summary>
    public event Action<int>? MessagesArrived;

    /// <summary>Raised before older messages go in above, so the view can keep what is being read in place.</summary>
    public event Action? HistoryPrepending;
    /// <summary>Raised once the older messages are in the rows.</summary>
    public event Action? HistoryPrepended;
    /// <summary>Asks the view to put the caret back in the message box, once a send has finished.</summary>
    public event Action? FocusComposeRequested;
    /// <summary>An image in the conversation was opened: the image, and what its sender is called, for the viewer's title.</summary>
    public event Action<ChatImageItem, string>? ImageOpenRequested;

    /// <summary>Takes over what the server currently says about the person this page is written to. Called for every contact change,
    /// so one about somebody else is ignored.</summary>
    public void UpdatePerson(DirectoryEntry person)
    {
        if (person == null || person.Id != WithId) return;
        // Only an online change needs more than property notifications: the call command's state
        // and the delivered/sent labels depend on it.
        bool changed = _person?.Online != person.Online;
        _person = person;
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Login));
        OnPropertyChanged(nameof(Online));
        OnPropertyChanged(nameof(Position));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(TypingToolTip));
        OnPropertyChanged(nameof(EmptyText));
        OnPropertyChanged(nameof(CallToolTip));
        // Re-evaluates CanExecute, which for the call button depends on Online.
        if (changed) RelayCommand.Refresh();
        if (changed && _loaded) Rebuild(animate: false);  // the sent messages underneath have to follow
    }

    public void Close()
    {
        _closed = true;
        _typingTimer.Stop();
        PropertyChangedEventManager.RemoveHandler(Calls.CallUiState.Instance, OnCallStateChanged, "");
    }

    private DateTime _typingUntil;
    /// <summary>The other person is writing to this one; shown below the bubbles for a few seconds.</summary>
    public void ShowTyping(string fromUserId)
    {
        // A group thread ignores this; its typing comes through ShowGroupTyping with a name.
        if (fromUserId != WithId || _closed || IsGroup) return;
        _typingUntil = DateTime.UtcNow.AddSeconds(6);
        TypingVisible = true;
        _typingTimer.Start();
    }

    /// <summary>A participant of this group is writing to it; shown with the participant's name.</summary>
    public void ShowGroupTyping(string chatId, string name)
    {
        if (!IsGroup || chatId != WithId || _closed) return;
        _typingName = name;
        OnPropertyChanged(nameof(TypingToolTip));
        _typingUntil = DateTime.UtcNow.AddSeconds(6);
        TypingVisible = true;
        _typingTimer.Start();
    }

    /// <summary>Something happened in this group chat while it is open; loads it again.</summary>
    public void OnChatActivity(string chatId)
    {
        if (!IsGroup || chatId != WithId || _closed) return;
        _lastKey = "";  // forces the rows to be rebuilt from the next load
        _ = LoadAsync();
    }

    public void OnReaction(string messageId, string fromUserId)
    {
        if (_closed) return;
        if (IsGroup) return;  // a chat's reactions have no push of their own; they arrive with the load

        // A reaction to a message that is not loaded, and not from the other person, changes nothing shown.
        if (_messages.All(m => m.Id != messageId) && fromUserId != WithId)
            return;
        _lastKey = "";
        _ = LoadAsync();
    }

    private List<UserMessage> _messages = [];
    private List<CallLogEntry> _calls = [];
    private string _lastKey = "";

    /// <summary>
    /// Id, read time and reactions together, so a read receipt or a reaction counts as a change
    /// even when the set of ids is the same.
    /// </summary>
    private static string KeyOf(IEnumerable<UserMessage> messages) =>
        string.Join("|", messages.Select(m => m.Id + m.ReadAt + m.Reactions));

    public async Task LoadAsync()
    {
        if (_closed) return;
        try
        {
            IMessagingApi api = _api;
            string withId = WithId;
            bool needPerson = _person == null && !IsGroup;
            bool group = IsGroup;
            var (latest, directory) = await Task.Run(() =>
                (
                    group
                        ? api.GetGroupChatMessages(withId, null, PageSize, true)
                        : api.GetMessages(withId, null, PageSize, true),
                    needPerson ? api.GetDirectory() : null));
            // The thread may have been closed while the request ran; nothing is applied then.
            if (_closed) return;
            // The directory is only fetched when the person was not known yet. UpdatePerson
            // ignores a null entry, so a person missing from the directory changes nothing.
            if (directory != null) UpdatePerson(directory.FirstOrDefault(d => d.Id == withId)!);
            Error = null;
            // Joined with what is loaded already, so older pages read in stay.
            List<UserMessage> merged = MergeLatest(_messages, latest, PageSize);
            string key = KeyOf(merged);
            // After the first load an unchanged key means nothing to redraw, so the list does not
            // move under the reader.
            if (key == _lastKey && _loaded) return;
            bool first = !_loaded;
            // Decided only on the first load. A full page means older messages may still be on the
            // server; later pages decide it in LoadOlderAsync.
            if (first) HasMoreHistory = latest.Count >= PageSize;
            // Messages from the other side that were not there before count as arrived.
            HashSet<string> known = [.. _messages.Select(m => m.Id)];
            // In a group, any message not from me and not a system line counts as arrived. With
            // one person, only theirs counts. The first load always counts zero, so the initial
            // page is not announced as new.
            int arrived = first ? 0 : merged.Count(m => (IsGroup ? m.FromUserId != _myId && !m.IsSystem : m.FromUserId == WithId) && !known.Contains(m.Id));
            _lastKey = key;
            _messages = merged;
            _loaded = true;
            if (arrived > 0)
            {
                // whatever they were typing has arrived
                _typingUntil = DateTime.MinValue;
                TypingVisible = false;
            }
            Rebuild(animate: !first);
            if (first)
            {
                ScrollToEndRequested?.Invoke();
                // Not awaited: the messages show at once, and the calls are woven in when they
                // arrive.
                ReloadCallsAsync();  // The call log arrives as its own request; it joins in once it is there.
            }
            else if (arrived > 0)
            {
                MessagesArrived?.Invoke(arrived);
            }

            // The list is told only after later loads, not after opening the thread.
            if (!first && _listChanged is not null)
                await _listChanged();
            _changed();
        }
        catch (Exception ex) when (IsServerError(ex))
        {
            Error = L.F("main.chat.loadFailed", ("error", ex.Message));
        }
    }

    /// <summary>This conversation's calls, asked for on their own so they can be placed among the messages by time. A failure
    /// leaves the calls as they were.</summary>
    public async Task ReloadCallsAsync()
    {
        if (_closed || IsGroup || CallLog is not { } load) return;
        try
        {
            string withId = WithId;
            IReadOnlyList<CallLogEntry> latest = await Task.Run(() => load(withId));
            if (_closed) return;
            List<CallLogEntry> merged = [.. latest];
            // Nothing changed: no redraw, so what is being read does not move.
            if (merged.Select(c => c.CallId + c.DurationSeconds + c.Missed)
                .SequenceEqual(_calls.Select(c => c.CallId + c.DurationSeconds + c.Missed)))
                return;
            // only a call that was not there before scrolls to the end
            bool arrived = merged.Count > _calls.Count;
            _calls = merged;
            // A call log alone counts as loaded, so IsEmpty takes the calls into account.
            _loaded = true;
            Rebuild(animate: false);
            if (arrived)
                ScrollToEndRequested?.Invoke();
        }
        catch (Exception ex) when (IsServerError(ex))
        {
        }
    }

    /// <summary>Loads the messages from before everything shown, so the conversation can be scrolled up to them.</summary>
    public async Task LoadOlderAsync()
    {
        // Needs a loaded oldest message to page back from, and lets only one older load run at a
        // time.
        if (_closed || !_hasMoreHistory || _loadingOlder || _messages.Count == 0) return;
        IsLoadingOlder = true;
        try
        {
            IMessagingApi api = _api;
            string withId = WithId;
            // Pages back from the send time of the oldest loaded message.
            string before = _messages[0].SentAt;
            bool group = IsGroup;
            List<UserMessage> older = await Task.Run(() => group
                ? api.GetGroupChatMessages(withId, before, PageSize, false)
                : api.GetMessages(withId, before, PageSize, false));
            if (_closed) return;
            // A short page means the start of the conversation has been reached.
            HasMoreHistory = older.Count >= PageSize;
            if (older.Count == 0) return;
            HistoryPrepending?.Invoke();
            _messages = MergeOlder(older, _messages);
            // The key is recomputed so the next LoadAsync, whose merge keeps these older messages,
            // does not rebuild for nothing.
            _lastKey = KeyOf(_messages);
            Rebuild(animate: false);
            HistoryPrepended?.Invoke();
        }
        catch (Exception ex) when (IsServerError(ex))
        {
            Error = L.F("main.chat.loadFailed", ("error", ex.Message));
        }
        finally
        {
            IsLoadingOlder = false;
        }
    }

    /// <summary>The newest page joined with what is already loaded before it: loaded messages older than the page's oldest stay,
    /// everything from there on is taken from the page.</summary>
    public static List<UserMessage> MergeLatest(IReadOnlyList<UserMessage> current, IReadOnlyList<UserMessage> latest, int limit)
    {
        // A short page is the whole conversation, not an edge of it.
        if (latest.Count < limit || current.Count == 0) return [.. latest];
        // Keeps loaded messages that are strictly older than the page's oldest and not in the
        // page, then takes the page whole. For example, with 250 loaded and a 100-message page
        // starting at T, the loaded ones sent before T stay, and from T on the page wins. Edits,
        // reactions and read times in that range then come from the server.
        string oldest = latest[0].SentAt;
        HashSet<string> ids = [.. latest.Select(m => m.Id)];

        // Ordinal, so the timestamps are compared the same way in every culture.
        return
        [
            .. current.Where(m => string.CompareOrdinal(m.SentAt, oldest) < 0 &&
                                   !ids.Contains(m.Id)),
            .. latest
        ];
    }

    /// <summary>Older messages put before the loaded ones, leaving out any that are loaded already.</summary>
    public static List<UserMessage> MergeOlder(IReadOnlyList<UserMessage> older, IReadOnlyList<UserMessage> current)
    {
        HashSet<string> ids = [.. current.Select(m => m.Id)];
        return
        [
            .. older.Where(m => !ids.Contains(m.Id)),
            .. current
        ];
    }

    /// <summary>How far apart two messages may be before a time separator goes between them.</summary>
    public static readonly TimeSpan SeparatorGap = TimeSpan.FromMinutes(15);

    private void Rebuild(bool animate)
    {
        // Outbox messages are always drawn after every server message, whatever their send times.
        IReadOnlyList<UserMessage> shown = _outbox.Count == 0
            ? _messages
            : [.. _messages, .. _outbox.Select(o => o.Message)];
        DateTime now = DateTime.Now;
        List<object> rows = BuildRows(shown, _myId, Name, Login, Online, now,
            StateOf, ImageOf, _chat is null ? null : NameOfMember);
        List<object> merged =
            MergeCallRows(rows, _calls, _myId, now, _hasMoreHistory && _messages.Count > 0 ? Local(_messages[0].SentAt) : null);
        // Only a bubble not shown before animates in; a rebuild is not a new message.
        foreach (BubbleRow bubble in merged.OfType<BubbleRow>())
        {
            if (_shownIds.Contains(bubble.Id)) continue;
            bubble.Animate = animate;
            _shownIds.Add(bubble.Id);
        }
        ApplyRows(Items, merged);
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(IsSending));
    }

    /// <summary>The name a group member goes by: from the group's members first, then from any loaded message of theirs that
    /// carries the name.</summary>
    private string NameOfMember(string userId) =>
        _chat?.Members.FirstOrDefault(m => m.UserId == userId)?.Name
        ?? _messages.FirstOrDefault(m => m.FromUserId == userId && m.FromName is not null)?.FromName ?? "?";

    /// <summary>The state a message is drawn in: sending and failed ones are the outbox's, a confirmed one is simply sent.</summary>
    private (SendState State, string? Error) StateOf(UserMessage m)
    {
        OutboxItem? item = _outbox.FirstOrDefault(o => o.Message.Id == m.Id);
        return item is null ? (SendState.Sent, null) : (item.State, item.Error);
    }

    /// <summary>The picture a message is drawn with, if it carries one: while sending the image itself as chosen, otherwise its
    /// thumbnail. Thumbnails are kept by image id, so the same picture is not pulled from the server twice.</summary>
    private ChatImageItem? ImageOf(UserMessage m)
    {
        OutboxItem? item = _outbox.FirstOrDefault(o => o.Message.Id == m.Id);
        // While sending, the bubble draws the picture exactly as chosen.
        if (item?.ImageItem is { } sending) return sending;
        if (m.Image is not { } meta) return null;
        // One item per image id, so repeated rebuilds share it and its thumbnail is fetched only
        // once.
        if (!_images.TryGetValue(meta.Id, out ChatImageItem? item2))
            _images[meta.Id] = item2 = new ChatImageItem(meta, LoadThumbnailAsync);
        return item2;
    }

    /// <summary>The small version of a picture, downloaded on its own. A failed download leaves the placeholder up.</summary>
    private async Task LoadThumbnailAsync(ChatImageItem item)
    {
        BitmapSource? image = null;
        try
        {
            IMessagingApi api = _api;
            string id = item.Meta.Id;
            MessageImageData data = await Task.Run(() => api.GetMessageImage(id, thumb: true));
            image = ChatImages.Decode(data.Data);
        }
        catch (Exception ex) when (IsServerError(ex))
        {
        }
        // Called with null on failure too, so the item always learns that the download ended.
        item.SetThumbnail(image);
    }

    /// <summary>The full picture, from what was just sent if still in memory, otherwise from the server.</summary>
    public async Task<byte[]> LoadFullImageAsync(ChatImageItem item)
    {
        // Errors from the server are not caught here; they reach the caller.
        if (item.LocalData is { } local) return local;
        IMessagingApi api = _api;
        string id = item.Meta.Id;
        return (await Task.Run(() => api.GetMessageImage(id, thumb: false))).Data;
    }

    /// <summary>Evens an observable list to match a new list of rows while disturbing it as little as possible.
    /// Identical rows at the start and the end keep their place and their container, so the view does not rebuild them.</summary>
    public static void ApplyRows(ObservableCollection<object> items, IReadOnlyList<object> rows)
    {
        bool Same(object a, object b)
        {
            // A bubble carries its own signature: where it falls in a run of messages from the same person
            // decides its corners, so the same message below a new reply is a different bubble.
            return a is BubbleRow x && b is BubbleRow y ? x.Signature == y.Signature : Equals(a, b);
        }

        // Finds the longest run of equal rows at the start, then at the end, and replaces only the
        // middle. For example, items [A,B,C,D] against rows [A,X,D] gives prefix 1 and suffix 1: C
        // and B are removed and X is inserted at 1. The suffix is bounded by Count − prefix on
        // both sides, so the two runs never overlap, even when one list is a plain extension of
        // the other.
        int prefix = 0;
        for (; prefix < items.Count && prefix < rows.Count && Same(items[prefix], rows[prefix]); prefix++) ;

        int suffix = 0;
        for (; suffix < items.Count - prefix && suffix < rows.Count - prefix
            && Same(items[items.Count - 1 - suffix], rows[rows.Count - 1 - suffix]); suffix++) ;

        // Removes from the back so the indices still to be removed do not shift. Inserts then go
        // in forward order, so each row lands at its final index.
        for (int i = items.Count - suffix - 1; i >= prefix; i--)
            items.RemoveAt(i);
        for (int i = prefix; i < rows.Count - suffix; i++)
            items.Insert(i, rows[i]);
    }

    /// <summary>The rows a conversation is drawn with, oldest first: time separators, bubbles, system lines, failed sends and
    /// receipts. Static, so which corner is sharp and where the markers go can be tested without the view.</summary>
    public static List<object> BuildRows(IReadOnlyList<UserMessage> messages, string myId, string name, string login, bool online,
        DateTime now, Func<UserMessage, (SendState State, string? Error)>? stateOf = null,
        Func<UserMessage, ChatImageItem?>? imageOf = null, Func<string, string>? memberName = null)
    {
        bool group = memberName is not null;
        var rows = new List<object>();
        List<DateTime> times = [.. messages.Select(m => Local(m.SentAt))];
        bool[] breakBefore = new bool[messages.Count];
        for (int i = 0; i < messages.Count; i++)
            breakBefore[i] = i == 0 || times[i] - times[i - 1] > SeparatorGap;

        // A group has no receipts: who has seen what is a person's marker.
        (int sentAt, int seenAt) = group ? (-1, -1) : ReceiptPositions(messages, myId);

        // Two neighbours form one run: same sender, no separator between them, neither a system line.
        bool Joined(int a, int b) =>
            a >= 0 && b < messages.Count && messages[a].FromUserId == messages[b].FromUserId && !breakBefore[b]
            && !messages[a].IsSystem && !messages[b].IsSystem;

        string Who(string userId) => userId == myId ? L.T("main.msg.you") : group ? memberName!(userId) : name;

        for (int i = 0; i < messages.Count; i++)
        {
            UserMessage m = messages[i];
            if (breakBefore[i])
                rows.Add(new TimeRow(SeparatorText(times[i], now)));
            string full = Capitalize(times[i].ToString("dddd, d MMMM yyyy, HH:mm", Culture));
            if (m.IsSystem)
            {
                rows.Add(new SystemRow(m.Body, full));
                continue;
            }

            bool mine = m.FromUserId == myId;
            // In a group the name on the message is used first, then the member lookup.
            string sender = group ? m.FromName ?? memberName!(m.FromUserId) : name;
            string senderLogin = group ? m.FromLogin ?? "" : login;
            bool withPrevious = Joined(i - 1, i);
            bool withNext = Joined(i, i + 1);
            BubblePosition position = (withPrevious, withNext) switch
            {
                (false, false) => BubblePosition.Single,
                (false, true) => BubblePosition.First,
                (true, true) => BubblePosition.Middle,
                _ => BubblePosition.Last
            };
            Dictionary<string, string> reactions = ParseReactions(m.Reactions);
            // Chips are ordered by count, then by the allowed-reactions order. An emoji outside
            // that list gets index −1 and goes first among equal counts.
            List<ReactionChip> chips =
            [
                .. reactions.Values.GroupBy(e => e)
                    .Select(g => new ReactionChip(g.Key, g.Count()))
                    .OrderByDescending(c => c.Count)
                    .ThenBy(c => Array.IndexOf(UserMessage.AllowedReactions, c.Emoji))
            ];
            (SendState state, string? error) = stateOf?.Invoke(m)
                ?? (m.Id.StartsWith(PendingPrefix, StringComparison.Ordinal) ? SendState.Sending : SendState.Sent, null);
            bool sending = state == SendState.Sending;

            rows.Add(new BubbleRow
            {
                Id = m.Id,
                Body = m.Body,
                Mine = mine,
                Login = mine ? "" : senderLogin,
                Name = mine ? L.T("main.msg.you") : sender,
                SenderLabel = group && !mine && !withPrevious ? sender : null,
                SentAt = times[i],
                Position = position,
                Corners = CornersFor(position, mine),
                ShowAvatar = !mine && position is BubblePosition.Single or BubblePosition.Last,
                GroupStart = !withPrevious,
                IsEmojiOnly = EmojiCatalog.IsEmojiOnly(m.Body),
                State = state,
                Image = imageOf?.Invoke(m),
                TimeToolTip = sending ? L.F("main.chat.sendingAt", ("time", full)) : full,
                Reactions = chips,
                ReactionCount = reactions.Count,
                MyReaction = reactions.GetValueOrDefault(myId),
                ReactionsToolTip = reactions.Count == 0
                    ? null
                    : string.Join("\n", reactions.OrderBy(r => r.Key == myId ? 1 : 0).Select(r => Who(r.Key) + ": " + r.Value))
            });

            if (state == SendState.Failed)
            {
                rows.Add(new FailedRow(m.Id, L.T("main.chat.sendFailed"), L.F("main.chat.sendFailedTip", ("error", error ?? ""))));
                // A failed send gets the failed row instead of any sent or seen marker.
                continue;
            }
            if (i == sentAt)
            {
                // The label depends on whether the person is online now. This is why UpdatePerson
                // rebuilds the rows when that changes.
                string label = sending ? L.T("main.chat.sending") : online ? L.T("main.chat.delivered") : L.T("main.chat.sent");
                string tip = sending
                    ? L.T("main.chat.sendingTip")
                    : online
                        ? L.F("main.chat.deliveredTip", ("name", name))
                        : L.F("main.chat.sentTip", ("time", times[i].ToString("HH:mm", Culture)));
                rows.Add(new ReceiptRow(false, label, login, name, tip));
            }
            if (i == seenAt)
            {
                // The seen position is only ever a message with a non-empty ReadAt, so the read
                // time is present here.
                DateTime read = Local(m.ReadAt!);
                string time = read.ToString("HH:mm", Culture);
                string tip = read.Date == now.Date
                    ? L.F("main.chat.seenToday", ("name", name), ("time", time))
                    : read.Date == now.Date.AddDays(-1)
                        ? L.F("main.chat.seenYesterday", ("name", name), ("time", time))
                        : L.F("main.chat.seenDate", ("name", name), ("date", read.ToString("d MMMM", Culture)), ("time", time));
                rows.Add(new ReceiptRow(true, L.T("main.chat.seen"), login, name, tip));
            }
        }
        return rows;
    }

    /// <summary>Puts call rows among the message rows by start time: a call goes before the first bubble sent after it, ahead of
    /// that bubble's separator. A call before <paramref name="notBefore"/> — the oldest loaded message while older ones may still
    /// come — is left out, since its place among messages not loaded yet is not known.</summary>
    public static List<object> MergeCallRows(List<object> rows, IReadOnlyList<CallLogEntry> calls, string myId, DateTime now,
        DateTime? notBefore = null)
    {
        if (calls.Count == 0) return rows;
        // Calls are sorted by local start time, so the single pass over the rows keeps them in
        // order.
        List<(DateTime At, CallLogEntry Call)> queue = [.. calls.Select(c => (Local(c.StartedAt), c)).Where(c => notBefore is not { } n || c.Item1 >= n).OrderBy(c => c.Item1)];
        var merged = new List<object>(rows.Count + queue.Count);
        int next = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            // A separator stands for the bubble right after it, so a call goes ahead of both.
            DateTime? cutoff = rows[i] switch
            {
                BubbleRow bubble => bubble.SentAt,
                TimeRow when i + 1 < rows.Count && rows[i + 1] is BubbleRow after => after.SentAt,
                _ => null
            };
            // Strictly earlier: a call started at the same moment as a bubble goes after it. For
            // example, a call at 10:05 between bubbles at 10:00 and 10:07 goes right before the
            // 10:07 bubble, or before its separator if it has one.
            while (cutoff is { } c && next < queue.Count && queue[next].At < c)
                merged.Add(CallRowOf(queue[next].Call, queue[next++].At, myId, now));
            merged.Add(rows[i]);
        }
        // Calls after the last message go at the end.
        while (next < queue.Count)
            merged.Add(CallRowOf(queue[next].Call, queue[next++].At, myId, now));
        return merged;
    }

    public static CallRow CallRowOf(CallLogEntry entry, DateTime at, string myId, DateTime now)
    {
        string text = entry.Missed
            ? L.T(entry.FromUserId == myId ? "calls.history.noAnswer" : "calls.history.missed")
            : L.F(entry.ParticipantIds.Distinct().Count() > 2 ? "calls.history.groupCall"
                : "calls.history.call",
                ("duration", Calls.CallUiState.Duration(TimeSpan.FromSeconds(entry.DurationSeconds))));
        return new CallRow(entry.CallId, text, SeparatorText(at, now), entry.Missed, Capitalize(at.ToString("dddd, d MMMM yyyy, HH:mm", Culture)));
    }

    /// <summary>Where the "sent" and "seen" markers go: the last own message while it is unread, and the last own message that was
    /// read. Neither when the other person wrote last.</summary>
    public static (int Sent, int Seen) ReceiptPositions(IReadOnlyList<UserMessage> messages, string myId)
    {
        int lastMine = -1;
        int lastTheirs = -1;
        int lastRead = -1;
        for (int i = 0; i < messages.Count; i++)
        {
            if (messages[i].FromUserId == myId)
            {
                lastMine = i;
                if (!string.IsNullOrEmpty(messages[i].ReadAt)) lastRead = i;
            }
            else
            {
                lastTheirs = i;
            }
        }

        // No marker at all when nothing here is mine, or when the other side wrote after my last
        // message.
        if (lastMine < 0 || lastMine < lastTheirs) return (-1, -1);

        // Only the last own message is marked sent, and only while it is unread.
        int sent = string.IsNullOrEmpty(messages[lastMine].ReadAt) ? lastMine : -1;
        // Seen goes only to a read own message that comes after the other side's last one. For
        // example, [mine read, theirs, mine unread] gives lastMine 2, lastTheirs 1 and lastRead 0.
        // That means sent = 2 and seen = −1.
        int seen = lastRead > lastTheirs ? lastRead : -1;
        return (sent, seen);
    }

    public static CornerRadius CornersFor(BubblePosition position, bool mine)
    {
        const double standard = 18;
        // a message joined to the previous one gets a small top corner on the speaker's side,
        // one joined to the next a small bottom corner
        double outer = position is BubblePosition.Middle or BubblePosition.Last ? 4 : standard;
        double bottom = position is BubblePosition.First or BubblePosition.Middle ? 4 : standard;
        // CornerRadius runs top-left, top-right, bottom-right, bottom-left, so mine shape the
        // right side and theirs the left. For example, a middle bubble of mine gets (18, 4, 4,
        // 18).
        return mine
            ? new CornerRadius(standard, outer, bottom, standard)
            : new CornerRadius(outer, standard, standard, bottom);
    }

    public static string SeparatorText(DateTime at, DateTime now)
    {
        // Counts calendar days, not elapsed time. For example, 23:50 yesterday seen at 00:10 is
        // one day and reads as yesterday.
        int days = (now.Date - at.Date).Days;
        if (days == 0) return at.ToString("HH:mm", Culture);
        if (days == 1) return L.F("main.chat.separatorYesterday", ("time", at.ToString("HH:mm", Culture)));
        if (days is > 1 and < 7) return L.F("main.chat.separatorWeekday", ("day", Capitalize(at.ToString("ddd", Culture))), ("time", at.ToString("HH:mm", Culture)));
        // Seven days or more back, and any date after today, get a full date; the year is shown
        // only outside the current year.
        return at.ToString(at.Year == now.Year ? "d MMM, HH:mm" : "d MMM yyyy, HH:mm", Culture);
    }

    public static Dictionary<string, string> ParseReactions(string? json)
    {
        // The JSON maps user id to emoji. Entries with an empty emoji are dropped, and malformed
        // JSON yields no reactions.
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json)?
                       .Where(r => !string.IsNullOrEmpty(r.Value))
                       .ToDictionary(r => r.Key, r => r.Value)
                   ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Only the first character is upper-cased, in the interface culture, so day names that the
    /// culture writes in lower case start with a capital.
    /// </summary>
    private static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpper(text[0], L.Culture) + text[1..];

    /// <summary>Timestamps are kept in UTC; the bubbles show local time. An unreadable one counts as now.</summary>
    private static DateTime Local(string iso)
    {
        // RoundtripKind keeps a trailing Z as UTC, so ToLocalTime shifts it correctly. An
        // unparseable value is placed at now rather than failing the whole list.
        return DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out DateTime parsed)
            ? parsed.ToLocalTime()
            : DateTime.Now;
    }

    /// <summary>Takes in a picture, e.g. from the clipboard or a dropped file, and holds it as the pending one. False when it
    /// cannot be used: a dialog says why, and what was pending before stays.</summary>
    public bool AttachImage(BitmapSource image, string? fileName = null)
    {
        try
        {
            PendingImage = ChatImages.Prepare(image, fileName);
            return true;
        }
        catch (InvalidOperationException ex)
        {
            _dialogs().Warning(ex.Message, Title);
            return false;
        }
    }

    /// <summary>A picked file: a picture becomes the pending image; anything else gets a dialog. False unless it was taken.</summary>
    public bool AttachFile(byte[] data, string fileName)
    {
        try
        {
            ChatImageDraft? image = ChatImages.FromFile(data, fileName);
            if (image is not null)
            {
                PendingImage = image;
                return true;
            }
            _dialogs().Warning(L.T("main.chat.notImage"), Title);
        }
        catch (InvalidOperationException ex)
        {
            _dialogs().Warning(ex.Message, Title);
        }
        return false;
    }

    public async Task SendAsync(string text, ChatImageDraft? image = null)
    {
        text = text.Trim();
        // Text is trimmed first, so whitespace alone with no image sends nothing.
        if ((text.Length == 0 && image is null) || _closed) return;

        // Cleared only when the box still holds what is sent; text typed meanwhile stays.
        if (text == _composeText.Trim()) ComposeText = "";
        // Likewise the image: cleared only when it is still the one attached.
        if (image is not null && ReferenceEquals(image, _pendingImage)) PendingImage = null;
        // The GUID keeps two pending messages apart until the server replaces them with real ones.
        UserMessage optimistic = new UserMessage
        {
            Id = PendingPrefix + Guid.NewGuid().ToString("N"),
            FromUserId = _myId,
            ToUserId = WithId,
            Body = text,
            SentAt = DateTime.UtcNow.ToString("o"),
            ChatId = _chat?.Id
        };
        ChatImageItem? imageItem = null;
        if (image is not null)
        {
            // A local one until the server has given the image its own id: thumbnail and full alike are the picture as chosen.
            imageItem = new ChatImageItem(
                new MessageImage("local:" + Guid.NewGuid().ToString("N"), image.ContentType, image.Size,
                    image.Width, image.Height, image.FileName),
                null, image.Preview, image.Data);
        }
        OutboxItem item = new OutboxItem { Message = optimistic, Image = image, ImageItem = imageItem };
        _outbox.Add(item);
        _loaded = true;
        Rebuild(animate: true);
        ScrollToEndRequested?.Invoke();
        await SendItemAsync(item);
    }

    /// <summary>
    /// Guards SendItemAsync so sends and retries go out one by one.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly List<OutboxItem> _outbox = [];
    /// <summary>The pictures of this conversation, keyed by their id on the server.</summary>
    private readonly Dictionary<string, ChatImageItem> _images = [];
    /// <summary>Message ids already shown, so a rebuild does not animate them in again.</summary>
    private readonly HashSet<string> _shownIds = [];
    private DateTime _typingSent;

    private async Task SendItemAsync(OutboxItem item)
    {
        // One send at a time, so messages reach the server in the order they were queued. A retry
        // waits behind a send already in flight.
        await _sendLock.WaitAsync();
        try
        {
            // Checked after the wait, since the thread may have been closed while this send was
            // queued.
            if (_closed) return;  // the conversation is gone — no dialog about a send nobody is waiting for
            IMessagingApi api = _api;
            string withId = WithId;
            string text = item.Message.Body;
            MessageImageUpload? upload = item.Image?.ToUpload();
            bool group = IsGroup;
            UserMessage sent = await Task.Run(() => group
                ? api.SendGroupChatMessage(withId, text, upload)
                : api.SendMessage(withId, text, upload));
            // Stored under the server's image id, because the outbox entry is removed next.
            // ImageOf then finds the picture by that id and shows the local preview and data
            // without downloading the thumbnail.
            if (sent.Image is not null && item.ImageItem is not null)
                _images[sent.Image.Id] = new ChatImageItem(sent.Image, LoadThumbnailAsync, item.ImageItem.Thumbnail, item.ImageItem.LocalData);
            _outbox.Remove(item);
            // The confirmed message has a new id. Marking it shown keeps it from animating in a
            // second time in place of the pending bubble.
            _shownIds.Add(sent.Id);
            // A load that finished while the send was in flight may already have brought this
            // message in; it is not added twice.
            if (_messages.All(m => m.Id != sent.Id))
            {
                var updated = new List<UserMessage>(_messages.Count + 1);
                updated.AddRange(_messages);
                updated.Add(sent);
                _messages = updated;
            }
            _lastKey = KeyOf(_messages);
            Rebuild(animate: false);
            if (_listChanged is not null) await _listChanged();
        }
        catch (Exception ex) when (IsServerError(ex))
        {
            item.State = SendState.Failed;
            item.Error = ex.Message;
            Rebuild(animate: false);
        }
        finally
        {
            _sendLock.Release();
            // Raised after every send attempt, failed or skipped ones too, so the caret always
            // returns to the box.
            FocusComposeRequested?.Invoke();
        }
    }

    public async Task RetryAsync(string messageId)
    {
        OutboxItem? item = _outbox.FirstOrDefault(o => o.Message.Id == messageId);
        // Only a failed send can be retried; one still sending is left alone.
        if (item is null || item.State != SendState.Failed) return;
        // Reset before the wait on the send lock, so the bubble shows sending again right away.
        item.State = SendState.Sending;
        item.Error = null;
        Rebuild(animate: false);
        await SendItemAsync(item);
    }

    /// <summary>Drops a message that did not go out. Its text goes back into the compose box, but only into an empty one, so what
    /// has been typed since is never overwritten.</summary>
    public void Discard(string messageId)
    {
        OutboxItem? item = _outbox.FirstOrDefault(o => o.Message.Id == messageId);
        if (item is null || item.State != SendState.Failed) return;
        _outbox.Remove(item);
        if (_composeText.Length == 0) ComposeText = item.Message.Body;
        Rebuild(animate: false);
    }

    public async Task ReactAsync(ReactionOption option)
    {
        // Choosing the reaction already selected sends null, which takes my reaction back.
        string? requestEmoji = option.Selected ? null : option.Emoji;
        string id = option.Row.Id;
        try
        {
            IMessagingApi api = _api;
            UserMessage updated = await Task.Run(() => api.ReactToMessage(id, requestEmoji));
            if (_closed) return;
            // The answer may come without the image; the one already known is kept.
            if (updated.Image is null)
                updated.Image = _messages.FirstOrDefault(m => m.Id == id)?.Image;
            // Replaces the one message by id in a new list, keeping the rest as they were.
            _messages = _messages.Select(m => m.Id == id ? updated : m).ToList();
            _lastKey = KeyOf(_messages);
            Rebuild(animate: false);
        }
        catch (Exception ex) when (IsServerError(ex))
        {
            _dialogs().Warning(L.T("main.chat.reactionFailed") + "\n\n" + ex.Message, Title);
        }
    }

    /// <summary>Deletes a message and loads the conversation again.</summary>
    public async Task TrashMessageAsync(BubbleRow row)
    {
        try
        {
            IMessagingApi api = _api;
            await Task.Run(() => api.TrashMessages([row.Id]));
        }
        catch (Exception ex) when (IsServerError(ex))
        {
            _dialogs().Warning(L.T("main.chat.trashFailed") + "\n\n" + ex.Message, Title);
            return;
        }
        // Dropped locally before reloading, because MergeLatest keeps loaded messages older than
        // the new page. Without this the deleted one would survive the reload.
        _messages = _messages.Where(m => m.Id != row.Id).ToList();
        // An empty key forces the reload to rebuild even though the remaining messages match.
        _lastKey = "";
        await LoadAsync();
    }

    /// <summary>Errors the API surfaces.</summary>
    internal static bool IsServerError(Exception ex) =>
        ex is InvalidOperationException or UnauthorizedAccessException or IOException or HttpRequestException;

    /// <summary>A message that was composed here and is being sent, or was refused by the server.</summary>
    private sealed class OutboxItem
    {
        public required UserMessage Message { get; init; }

        /// <summary>The chosen picture, if any, sent with the message.</summary>
        public ChatImageDraft? Image { get; init; }

        /// <summary>What the bubble draws while sending: the picture itself.</summary>
        public ChatImageItem? ImageItem { get; init; }
        /// <summary>
        /// A new outbox entry starts out sending; only a server error moves it to failed.
        /// </summary>
        public SendState State { get; set; } = SendState.Sending;
        public string? Error { get; set; }
    }
}
