/*
 * Backs a dialog that creates a group chat or manages an existing one. The constructor copies the
 * directory, sets up a filtered view over candidate rows and the commands, then calls Fill. Fill
 * rebuilds the candidate and member rows from the current chat and raises change notifications.
 * Save, remove, admin toggle and leave all call the API through Run, which sets Busy while the
 * call runs on the thread pool and turns server errors into ErrorText. Remove and toggle keep the
 * dialog open and refill from the returned chat, while save and leave set Result or Left and
 * close.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;

using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Messages;

public sealed class GroupChatEditorViewModel : WindowViewModel
{
    private readonly IMessagingApi _api;
    private readonly string _myId;
    private readonly List<DirectoryEntry> _directory;
    private readonly List<ChatPickRow> _candidates = [];

    private GroupChat? _chat;
    private string _name;
    private string _description;
    private string _searchText = "";
    private string _errorText = "";
    private bool _busy;

    public GroupChatEditorViewModel(IMessagingApi api, string myId, IReadOnlyList<DirectoryEntry> directory,
        GroupChat? chat)
    {
        _api = api;
        _myId = myId;
        // The spread builds a new list, so Fill works from the entries as they were passed in.
        _directory = [.. directory];
        _chat = chat;
        _name = chat?.Name ?? "";
        _description = chat?.Description ?? "";

        Candidates = CollectionViewSource.GetDefaultView(_candidates);
        // An empty or blank search shows every row. Otherwise the trimmed text is matched
        // case-insensitively anywhere in "Name Login Detail", so " ann " matches a login of
        // "anna".
        Candidates.Filter = item => item is ChatPickRow candidate
            && (_searchText.Trim().Length == 0 || (candidate.Name + " " + candidate.Login + " " + candidate.Detail)
                .Contains(_searchText.Trim(), StringComparison.CurrentCultureIgnoreCase));

        // Every command is disabled while Busy is set. The tasks are discarded, so errors reach
        // the user only through the ErrorText that Run sets.
        SaveCommand = new RelayCommand(() => _ = SaveAsync(), () => !_busy);
        RemoveMemberCommand = new RelayCommand<ChatMemberRow>(row => _ = RemoveAsync(row),
            row => row?.CanRemove == true && !_busy);
        ToggleAdminCommand = new RelayCommand<ChatMemberRow>(row => _ = ToggleAdminAsync(row),
            row => row?.CanToggleAdmin == true && !_busy);
        LeaveCommand = new RelayCommand(() => _ = LeaveAsync(), () => !IsNew && !_busy);

        // Fill runs last because it refreshes Candidates and the commands, and both are assigned
        // above.
        Fill();
    }

    public bool IsNew => _chat is null;

    public string Title => IsNew ? L.T("main.groupChat.createTitle")
        : L.F("main.groupChat.manageTitle", ("name", _chat!.Name));

    public string SaveText => IsNew ? L.T("main.groupChat.create") : L.T("common.save");

    /// <summary>
    /// A new chat is always editable. An existing chat is editable only when the server reports
    /// CanManage for it.
    /// </summary>
    public bool CanEdit => IsNew || _chat!.CanManage;

    public bool ShowPicker => CanEdit && _candidates.Count > 0;

    public bool ShowMembers => !IsNew;

    public bool ShowManageHint => !CanEdit;

    public string PickerTitle => IsNew ? L.T("main.groupChat.people") : L.T("main.groupChat.addPeople");

    public string Name { get => _name; set => Set(ref _name, value ?? ""); }

    public string Description { get => _description; set => Set(ref _description, value ?? ""); }

    public int NameMaxLength => GroupChat.MaxName;

    public int DescriptionMaxLength => GroupChat.MaxDescription;

    public ObservableCollection<ChatMemberRow> Members { get; } = [];

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Refreshing only on a real change avoids re-running the filter when the search text
            // has not changed.
            if (Set(ref _searchText, value ?? ""))
            {
                Candidates.Refresh();
            }
        }
    }

    public ICollectionView Candidates { get; }

    public string MembersTitle => _chat is null ? "" : L.N("main.groupChat.membersCount", _chat.Members.Count);

    public string SelectedText => L.F("main.groupChat.selected", ("count", _candidates.Count(c => c.IsChecked)));

    public string ErrorText { get => _errorText; private set => Set(ref _errorText, value); }

    /// <summary>
    /// RelayCommand.Refresh re-evaluates CanExecute, so buttons disable at the start of a call and
    /// enable again when it ends.
    /// </summary>
    public bool Busy { get => _busy; private set { if (Set(ref _busy, value)) RelayCommand.Refresh(); } }

    public GroupChat? Result { get; private set; }

    public bool Left { get; private set; }

    public ICommand SaveCommand { get; }

    public ICommand RemoveMemberCommand { get; }

    public ICommand ToggleAdminCommand { get; }

    public ICommand LeaveCommand { get; }

    /// <summary>
    /// Ids that are not candidates are ignored, which includes the current user and existing
    /// members.
    /// </summary>
    public void Check(string userId)
    {
        var candidate = _candidates.FirstOrDefault(c => c.UserId == userId);

        if (candidate is not null)
        {
            candidate.IsChecked = true;
        }
    }

    private void Fill()
    {
        var members = _chat?.Members.Select(m => m.UserId).ToHashSet() ?? [];
        // Checked ids are read before the list is cleared, so the ticks survive a rebuild. A
        // checked person who has since become a member drops out because they are no longer a
        // candidate.
        var picked = _candidates.Where(c => c.IsChecked).Select(c => c.UserId).ToHashSet();

        _candidates.Clear();

        foreach (var entry in _directory
            .Where(d => d.Id != _myId && !members.Contains(d.Id))
            .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // Changed keeps the selected count current as boxes are ticked.
            _candidates.Add(new ChatPickRow(entry) { IsChecked = picked.Contains(entry.Id), Changed = () => OnPropertyChanged(nameof(SelectedText)) });
        }

        Candidates.Refresh();

        Members.Clear();

        if (_chat is not null)
        {
            var myRole = _chat.MyRole;

            foreach (var member in _chat.Members)
            {
                var mine = member.UserId == _myId;
                var role = member.Role == GroupChatRole.Owner ? L.T("main.groupChat.role.owner")
                    : member.Role == GroupChatRole.Admin ? L.T("main.groupChat.role.admin") : "";

                // Nobody can remove themselves or the owner. An owner can remove admins and
                // members, but an admin can remove only plain members, so an admin looking at
                // another admin gets CanRemove false.
                Members.Add(new ChatMemberRow(member.UserId, member.Login, mine ? member.Name + " (" + L.T("main.msg.you") + ")" : member.Name,
                    role, mine, member.Online,
                    CanRemove: !mine && member.Role != GroupChatRole.Owner
                        && (myRole == GroupChatRole.Owner || (myRole == GroupChatRole.Admin && member.Role == GroupChatRole.Member)),
                    CanToggleAdmin: !mine && myRole == GroupChatRole.Owner && member.Role != GroupChatRole.Owner,
                    IsAdmin: member.Role == GroupChatRole.Admin));
            }
        }

        // These properties depend on _chat, which Apply may have replaced.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(ShowPicker));
        OnPropertyChanged(nameof(ShowManageHint));
        OnPropertyChanged(nameof(MembersTitle));
        OnPropertyChanged(nameof(SelectedText));

        RelayCommand.Refresh();
    }

    public async Task SaveAsync()
    {
        ErrorText = "";

        var name = _name.Trim();
        var description = _description.Trim();
        var picked = _candidates.Where(c => c.IsChecked).Select(c => c.UserId).ToList();

        // A name is required only when the user can edit it. A new chat also needs at least one
        // person picked.
        if (CanEdit && name.Length == 0)
        {
            ErrorText = L.T("main.groupChat.nameRequired");
            return;
        }

        if (IsNew && picked.Count == 0)
        {
            ErrorText = L.T("main.groupChat.pickPeople");
            return;
        }

        // The background delegate uses these locals. The local chat is replaced by each result the
        // API returns.
        var api = _api;
        var chat = _chat;
        var result = await Run(() =>
        {
            if (chat is null)
            {
                // An empty description is sent as null.
                return api.CreateGroupChat(name, description.Length == 0 ? null : description, picked);
            }

            // A stored null description counts as "", so clearing an empty description triggers no
            // update.
            if (chat.CanManage && (name != chat.Name || description != (chat.Description ?? "")))
            {
                chat = api.UpdateGroupChat(chat.Id, name, description.Length == 0 ? null : description);
            }

            // Members are added after any rename, and the chat returned by this last call becomes
            // the result.
            if (chat.CanManage && picked.Count > 0)
            {
                chat = api.AddGroupChatMembers(chat.Id, picked);
            }

            return chat;
        });

        // Null means Run caught a server error and set ErrorText, so the dialog stays open.
        if (result is null)
        {
            return;
        }

        Result = result;
        RequestClose(true);
    }

    public async Task RemoveAsync(ChatMemberRow row)
    {
        // The removal is skipped when there is no chat or the user declines the confirmation.
        if (_chat is null || !Dialogs.Ask(L.F("main.groupChat.removeQuestion", ("name", row.Name), ("chat", _chat.Name)), Title, true))
        {
            return;
        }

        var api = _api;
        var chatId = _chat.Id;
        var result = await Run(() => api.RemoveGroupChatMember(chatId, row.UserId));

        if (result is not null)
        {
            Apply(result);
        }
    }

    public async Task ToggleAdminAsync(ChatMemberRow row)
    {
        if (_chat is null)
        {
            return;
        }

        var api = _api;
        var chatId = _chat.Id;
        // The requested admin flag is the inverse of the row's current IsAdmin.
        var result = await Run(() => api.SetGroupChatAdmin(chatId, row.UserId, !row.IsAdmin));

        if (result is not null)
        {
            Apply(result);
        }
    }

    public async Task LeaveAsync()
    {
        if (_chat is null)
        {
            return;
        }

        // An owner who leaves while other members remain gets a separate warning text.
        var question = _chat.MyRole == GroupChatRole.Owner && _chat.Members.Count > 1
            ? L.F("main.groupChat.leaveOwnerQuestion", ("name", _chat.Name))
            : L.F("main.groupChat.leaveQuestion", ("name", _chat.Name));

        if (!Dialogs.Ask(question, L.T("main.groupChat.leave"), true, DialogKind.Warning))
        {
            return;
        }

        var api = _api;
        var chatId = _chat.Id;
        var result = await Run(() =>
        {
            api.LeaveGroupChat(chatId);

            // Returning the chat gives a non-null value on success, which Run turns into null when
            // an error is caught.
            return _chat;
        });

        if (result is null)
        {
            return;
        }

        // Left tells the caller that the dialog closed because the user left the chat, not because
        // of a save.
        Left = true;

        RequestClose(true);
    }

    /// <summary>
    /// Result is updated too, so the caller sees the latest membership even if the user never
    /// saves.
    /// </summary>
    private void Apply(GroupChat updated)
    {
        _chat = updated;
        Result = updated;

        Fill();
    }

    /// <summary>
    /// Only exceptions that IsServerError accepts are caught and shown, and any other exception
    /// leaves Run. The finally block clears Busy on every path.
    /// </summary>
    private async Task<GroupChat?> Run(Func<GroupChat?> call)
    {
        Busy = true;

        try
        {
            return await Task.Run(call);
        }
        catch (Exception ex) when (ChatThreadViewModel.IsServerError(ex))
        {
            ErrorText = L.T("main.groupChat.failed") + " " + ex.Message;

            return null;
        }
        finally
        {
            Busy = false;
        }
    }
}
