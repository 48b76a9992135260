/*
 * Drives the admin panel's user management page: a filterable list of accounts and an editor for
 * one account, both read from and written to the session's connection store. The constructor loads
 * positions, the access tree, groups and users in that order, and a 30-second timer keeps the
 * list's connected-session texts current. Selecting a row, creating an account, managing groups
 * and closing or leaving the page all pass through ConfirmDiscard, which can save, drop or cancel
 * unsaved edits tracked by the dirty flag. The shared _loading flag stops dirty marking, header
 * refreshes and reentrant list reloads while code, not the user, writes the bound properties. TOTP
 * reset, security keys, connection codes and Entra ID linking work only when the store is an
 * ApiConnectionStore.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Security;
using RDPConnManager.UI;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Admin;
using RDPConnManager.Wpf.Views.Login;
using RDPConnManager.Wpf.Views.Messages;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>Page of the user management in the admin panel.</summary>
public sealed partial class UsersViewModel : AdminPageViewModel
{
    /// <summary>
    /// Expression-bodied, so L.T runs on every read and dialog captions follow the current
    /// language; used as the caption of the confirmation dialogs below.
    /// </summary>
    private static string WindowTitle => L.T("admin.users.title");

    /// <summary>
    /// Summary of connected sessions for the list — as the last line the latest one, as the tooltip all.
    /// </summary>
    public static (string Connected, string Tooltip) DescribeSessions(
        IReadOnlyList<SessionInfo> sessions)
    {
        // No sessions yields two empty strings, which UserRow reads as "not connected" because
        // IsConnected only checks the length.
        if (sessions.Count == 0) return ("", "");
        // Newest first: StartedAt is compared as plain text with an ordinal comparer, so the order
        // follows the characters of the timestamp, which matches time order for a fixed-width
        // round-trip format.
        var sorted = sessions.OrderByDescending(s => s.StartedAt, StringComparer.Ordinal).ToList();
        var latest = sorted[0];
        // One session shows the node alone, or node plus client when a client name is set; several
        // sessions give a plural text with the count and the newest node, e.g. three sessions
        // produce the "connectedMany" form for 3.
        var connected = sessions.Count == 1
            ? string.IsNullOrWhiteSpace(latest.ClientName)
                ? latest.NodeName
                : L.F("admin.users.row.connectedOn",
                    ("node", latest.NodeName), ("client", latest.ClientName))
            : L.N("admin.users.row.connectedMany", sessions.Count, ("node", latest.NodeName));
        // Each session becomes one tooltip line, in the same newest-first order as sorted.
        var lines = sorted.Select(s =>
        {
            // RoundtripKind keeps a trailing Z or offset, so ToLocalTime converts a UTC value
            // correctly; a session started today shows only HH:mm, an older one the culture's
            // short "g" date and time, and an unparseable value shows a dash.
            var since = DateTime.TryParse(s.StartedAt, null, DateTimeStyles.RoundtripKind, out var t)
                ? t.ToLocalTime().ToString(t.ToLocalTime().Date == DateTime.Today ? "HH:mm" : "g")
                : "—";
            // The three known modes map to localized labels; any other mode is shown upper-cased
            // as it arrives.
            var mode = s.Mode switch
            {
                "tab" => L.T("admin.users.row.mode.tab"),
                "mstsc" => L.T("admin.users.row.mode.mstsc"),
                "web" => L.T("admin.users.row.mode.web"),
                _ => s.Mode.ToUpperInvariant(),
            };
            // Blank client names drop the client part so the line does not show an empty
            // placeholder.
            return string.IsNullOrWhiteSpace(s.ClientName)
                ? L.F("admin.users.row.connectedLineNoClient",
                    ("node", s.NodeName), ("mode", mode), ("since", since))
                : L.F("admin.users.row.connectedLine",
                    ("node", s.NodeName), ("client", s.ClientName),
                    ("mode", mode), ("since", since));
        });
        // The tooltip is a localized heading line followed by one line per session, joined with
        // newlines.
        return (connected,
            L.T("admin.users.row.connectedTip") + "\n" + string.Join("\n", lines));
    }

    /// <summary>
    /// Display model of one list row, filled once by LoadUsers through init setters, so the list
    /// binds to plain precomputed strings and flags.
    /// </summary>
    public sealed class UserRow : ToneRow
    {
        public required AppUser User { get; init; }

        public string Login => User.Login;
        /// <summary>
        /// Falls back to the login when the display name is null or empty.
        /// </summary>
        public string Name => User.DisplayName is { Length: > 0 } n ? n : User.Login;
        public Tone RoleTone { get; init; }
        public string Role { get; init; } = "";
        public string LastLogin { get; init; } = "";
        public string Groups { get; init; } = "";
        public bool HasTotp { get; init; }
        /// <summary>Wait window of the connection code; empty when the account needs none.</summary>
        public string ConnectCode { get; init; } = "";
        /// <summary>
        /// HasCode, HasLoginKind and IsConnected derive visibility from whether the matching text
        /// is empty, so LoadUsers marks "not applicable" by leaving that text empty.
        /// </summary>
        public bool HasCode => ConnectCode.Length > 0;
        public bool IsActive => User.IsActive;

        /// <summary>How the account signs in; empty without Entra ID.</summary>
        public string LoginKind { get; init; } = "";
        public string LoginKindTip { get; init; } = "";
        public bool HasLoginKind => LoginKind.Length > 0;

        /// <summary>Active sessions for the last line of the row; empty when nobody is signed in.</summary>
        public string Connected { get; init; } = "";
        public string ConnectedTip { get; init; } = "";
        public bool IsConnected => Connected.Length > 0;
    }

    /// <summary>
    /// One checkbox per access group in the editor; a user click goes through IsChecked and
    /// notifies the owner, while loading code uses SetSilently so the form is not marked dirty.
    /// </summary>
    public sealed class GroupCheck : ObservableObject
    {
        private readonly UsersViewModel owner;
        private bool _isChecked;

        public GroupCheck(
            UsersViewModel owner, AccessGroup group, string toolTip, string summary)
        {
            this.owner = owner;
            Group = group;
            ToolTip = toolTip;
            Summary = summary;
        }

        public AccessGroup Group { get; }
        public string Name => Group.Name;
        public string Description => Group.Description;
        /// <summary>
        /// Name and description joined with an en dash; the name alone when the description is null
        /// or empty.
        /// </summary>
        public string Text => Group.Description is { Length: > 0 } d
            ? $"{Group.Name} – {d}" : Group.Name;
        public string ToolTip { get; }
        /// <summary>Member count and the assigned connections — shown after the name.</summary>
        public string Summary { get; }

        public bool IsChecked
        {
            get => _isChecked;
            // Set returns true only on an actual change, so assigning the same value neither
            // recomputes coverage nor marks the form dirty.
            set { if (Set(ref _isChecked, value)) owner.GroupsChanged(); }
        }

        /// <summary>
        /// Updates the value and raises the notification for the binding but skips GroupsChanged,
        /// so loading an account's groups does not count as an edit.
        /// </summary>
        internal void SetSilently(bool value)
        {
            _isChecked = value;
            OnPropertyChanged(nameof(IsChecked));
        }
    }

    /// <summary>
    /// Item of the position combo box; a null Id is the "no position" entry. ToString supplies the
    /// display text of the combo.
    /// </summary>
    public sealed record Choice(string? Id, string Name)
    {
        public override string ToString() => Name;
    }

    /// <summary>Choice of the connection code window — a number instead of an index; localized at creation.</summary>
    public sealed record WindowChoice(int Minutes, string Name)
    {
        public override string ToString() => Name;
    }

    /// <summary>Item of the role combo box — a role value instead of an index, the name with localization.</summary>
    public sealed record RoleItem(UserRole Role)
    {
        /// <summary>
        /// Builds a converter on each call and uses the localized enum description, falling back to
        /// the enum name when the converter returns null.
        /// </summary>
        public override string ToString() =>
            new EnumDescriptionConverter(typeof(UserRole)).ConvertToString(Role) ?? Role.ToString();
    }

    /// <summary>Item of the group filter list; <c>null</c> is "all users".</summary>
    public sealed record GroupFilterItem(AccessGroup? Group)
    {
        /// <summary>
        /// A null group renders as the localized "all users" entry, which LoadGroups always puts
        /// first.
        /// </summary>
        public override string ToString() =>
            Group is { } g
                ? g.Description is { Length: > 0 } d ? $"{g.Name} – {d}" : g.Name
                : L.T("admin.users.filter.all");
    }

    // ===== State =====
    private List<Position> _positions = new();
    /// <summary>
    /// Cache of the store's full user list; search and group filtering run against it without a new
    /// query unless LoadUsers is asked to reload.
    /// </summary>
    private List<AppUser> _users = new();
    /// <summary>
    /// Ids of accounts with TOTP set up; filled only on server connections and replaceable through
    /// PreviewTotp.
    /// </summary>
    private HashSet<string> _totpUsers = new();
    /// <summary>
    /// Count of registered security keys per user id; an id that is absent counts as zero in
    /// ResetKeysEnabled.
    /// </summary>
    private Dictionary<string, int> _keyUsers = new();
    /// <summary>
    /// Active sessions keyed by login with a case-insensitive comparer, so the lookup by user.Login
    /// in LoadUsers matches whatever case the server reports.
    /// </summary>
    private Dictionary<string, List<SessionInfo>> _sessions =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Fires RefreshSessions every 30 seconds; started in the constructor and stopped in OnClosed.
    /// </summary>
    private readonly DispatcherTimer _sessionsTimer = new() { Interval = TimeSpan.FromSeconds(30) };

    /// <summary>Whether the last refresh of the session list lies unanswered — so as not to pile up simultaneous queries.</summary>
    private bool _sessionsRefreshing;

    private string _search = "";
    private IReadOnlyList<GroupFilterItem> _groupFilters = Array.Empty<GroupFilterItem>();

    /// <summary>
    /// _current is the account in the editor, a fresh unsaved AppUser while _isNew is true; _dirty
    /// marks unsaved form edits; _loading is set while code fills the form or list so setters do
    /// not treat those writes as user edits or trigger reloads.
    /// </summary>
    private AppUser? _current;
    private bool _isNew;
    private bool _dirty;
    private bool _loading;

    // ===== User list =====
    public ObservableCollection<UserRow> Rows { get; } = new();

    private UserRow? _selectedRow;
    public UserRow? SelectedRow
    {
        get => _selectedRow;
        set
        {
            // During loading the setter only stores the row; a user click on a different account
            // goes through SelectUser, which may refuse and move the cursor back.
            if (!Set(ref _selectedRow, value) || _loading) return;
            // Comparing by reference skips reopening when the row already wraps the edited
            // instance, as after LoadUsers reselects it.
            if (value is not null && !ReferenceEquals(value.User, _current))
                SelectUser(value.User);
        }
    }

    private string _countText = "";
    public string Search
    {
        get => _search;
        // Each change refilters the cached list without a store query and keeps the edited account
        // selected; null is stored as an empty string.
        set { if (Set(ref _search, value ?? "") && !_loading) LoadUsers(_current?.Id, reload: false); }
    }

    public IReadOnlyList<GroupFilterItem> GroupFilters
    {
        get => _groupFilters;
        private set => Set(ref _groupFilters, value);
    }

    private GroupFilterItem? _selectedGroupFilter;
    public GroupFilterItem? SelectedGroupFilter
    {
        get => _selectedGroupFilter;
        // Changing the group filter refilters from cache the same way; during LoadGroups the
        // _loading flag suppresses this reload.
        set { if (Set(ref _selectedGroupFilter, value) && !_loading) LoadUsers(_current?.Id, reload: false); }
    }

    /// <summary>
    /// Hidden both when the store has no groups and when it does not support them (_groups null).
    /// </summary>
    public bool IsGroupFilterVisible => _groups is { Count: > 0 };

    public string CountText
    {
        get => _countText;
        private set => Set(ref _countText, value);
    }

    private string _listFooter = "";
    public string ListFooter
    {
        get => _listFooter;
        private set => Set(ref _listFooter, value);
    }

    private bool _listEmpty;
    public bool IsListEmpty
    {
        get => _listEmpty;
        private set => Set(ref _listEmpty, value);
    }

    private string _listEmptyDescription = L.T("admin.users.listEmptyDescription");
    public string ListEmptyDescription
    {
        get => _listEmptyDescription;
        private set => Set(ref _listEmptyDescription, value);
    }

    // ===== Editor =====
    public bool HasCurrent => _current is not null;

    private bool _editorVisible;
    public bool IsEditorVisible
    {
        get => _editorVisible;
        private set => Set(ref _editorVisible, value);
    }

    private bool _editorEnabled = true;
    public bool IsEditorEnabled
    {
        get => _editorEnabled;
        private set => Set(ref _editorEnabled, value);
    }

    private string _login = "";
    public string Login
    {
        get => _login;
        // Login and display name feed the editor header, so their changes refresh it; the other
        // text fields below only mark the form dirty.
        set { if (Set(ref _login, value ?? "")) FieldChanged(true); }
    }

    private string _displayName = "";
    public string DisplayName
    {
        get => _displayName;
        set { if (Set(ref _displayName, value ?? "")) FieldChanged(true); }
    }

    private string _windowsAccount = "";
    /// <summary>Login in the <c>DOMAIN\name</c> form — separate from the editor login.</summary>
    public string WindowsAccount
    {
        get => _windowsAccount;
        set { if (Set(ref _windowsAccount, value ?? "")) FieldChanged(); }
    }

    private string _email = "";
    public string Email
    {
        get => _email;
        set { if (Set(ref _email, value ?? "")) FieldChanged(); }
    }

    private string _phone = "";
    public string Phone
    {
        get => _phone;
        set { if (Set(ref _phone, value ?? "")) FieldChanged(); }
    }

    /// <summary>
    /// One item per UserRole value in enum order; ShowCurrent sets RoleIndex by casting the role to
    /// int, so index and role agree while the enum values run 0, 1, 2 … in declaration order.
    /// </summary>
    public IReadOnlyList<RoleItem> Roles { get; }

    private int _roleIndex = -1;
    public int RoleIndex
    {
        get => _roleIndex;
        set
        {
            // A role change rewrites the access hint, whose admin sentence depends on it, and
            // outside loading updates the header's role badge.
            if (!Set(ref _roleIndex, value)) return;
            MarkDirty();
            UpdateAccessHint();
            if (!_loading) UpdateHeader();
        }
    }

    private bool _isActive;
    public bool IsActive
    {
        get => _isActive;
        set { if (Set(ref _isActive, value)) FieldChanged(updateHeader: true); }
    }

    /// <summary>
    /// The role cannot be changed on one's own account or on an Entra-managed one; being computed,
    /// it is re-announced by ShowCurrent and ShowEntra.
    /// </summary>
    public bool IsRoleEditable => !_isSelf && !IsEntraManaged;

    // ===== Position =====
    private IReadOnlyList<Choice> _positionChoices = Array.Empty<Choice>();
    public IReadOnlyList<Choice> PositionChoices
    {
        get => _positionChoices;
        private set => Set(ref _positionChoices, value);
    }

    private Choice? _selectedPosition;
    public Choice? SelectedPosition
    {
        get => _selectedPosition;
        set { if (Set(ref _selectedPosition, value)) FieldChanged(); }
    }

    // ===== Connection confirmation (server) =====
    /// <summary>Choice of the wait window — offered only when connecting to the server.</summary>
    public IReadOnlyList<WindowChoice> ConnectCodeChoices { get; }

    private bool _requireConnectCode;
    public bool RequireConnectCode
    {
        get => _requireConnectCode;
        set
        {
            // The connection-code window list is bound to IsConnectCodeWindowEnabled, which
            // mirrors this flag, so it must be re-announced here.
            if (!Set(ref _requireConnectCode, value)) return;
            // The wait choice is active only with the requirement ticked off — grey out the list.
            OnPropertyChanged(nameof(IsConnectCodeWindowEnabled));
            MarkDirty();
        }
    }

    public bool IsConnectCodeWindowEnabled => _requireConnectCode;

    private bool _requireTotp;
    public bool RequireTotp
    {
        get => _requireTotp;
        set { if (Set(ref _requireTotp, value)) MarkDirty(); }
    }

    /// <summary>
    /// Whether the account must have a registered security key (Windows Hello, a FIDO2 key).</summary>
    private bool _requireSecurityKey;
    public bool RequireSecurityKey
    {
        get => _requireSecurityKey;
        set { if (Set(ref _requireSecurityKey, value)) MarkDirty(); }
    }

    private bool _allowClientNetwork;
    public bool AllowClientNetwork
    {
        get => _allowClientNetwork;
        set { if (Set(ref _allowClientNetwork, value)) MarkDirty(); }
    }

    private bool _allowCalls;
    public bool AllowCalls
    {
        get => _allowCalls;
        set { if (Set(ref _allowCalls, value)) MarkDirty(); }
    }

    private WindowChoice? _selectedConnectCodeWindow;
    public WindowChoice? SelectedConnectCodeWindow
    {
        get => _selectedConnectCodeWindow;
        set { if (Set(ref _selectedConnectCodeWindow, value)) FieldChanged(); }
    }

    // ===== Password =====
    private string _password = "";
    public string Password
    {
        get => _password;
        set { if (Set(ref _password, value ?? "")) FieldChanged(); }
    }

    private string _confirm = "";
    public string Confirm
    {
        get => _confirm;
        set { if (Set(ref _confirm, value ?? "")) FieldChanged(); }
    }

    /// <summary>
    /// Starts true; ShowCurrent overwrites it for each account, forcing it on for new accounts.
    /// </summary>
    private bool _mustChange = true;
    public bool MustChange
    {
        get => _mustChange;
        set { if (Set(ref _mustChange, value)) FieldChanged(); }
    }

    private string _passwordLabel = L.T("admin.users.password.new");
    public string PasswordLabel
    {
        get => _passwordLabel;
        private set => Set(ref _passwordLabel, value);
    }

    private string _passwordHint = "";
    public string PasswordHint
    {
        get => _passwordHint;
        private set => Set(ref _passwordHint, value);
    }

    private string _deleteToolTip = L.T("admin.users.deleteTip");
    public string DeleteToolTip
    {
        get => _deleteToolTip;
        private set => Set(ref _deleteToolTip, value);
    }

    private string _accessHint = "";
    public string AccessHint
    {
        get => _accessHint;
        private set => Set(ref _accessHint, value);
    }

    /// <summary>
    /// Shared message bar for validation errors, save results and the self-account notice.
    /// </summary>
    public InfoBarState Info { get; } = new();

    /// <summary>Folder tree with checkboxes of the assigned connections.</summary>
    public AccessTreeViewModel AccessTree { get; } = new();

    public string MineText { get; }

    /// <summary>
    /// Read-only view of _dirty; SetDirty raises its notification because the field is written
    /// directly.
    /// </summary>
    public bool IsDirty => _dirty;

    // ===== Access groups =====
    /// <summary>
    /// Checkboxes of the access groups — one for every group of the store, in creation order.
    /// </summary>
    public ObservableCollection<GroupCheck> GroupChecks { get; } = new();

    /// <summary>
    /// Access groups of the store; <c>null</c> when the store does not support groups.
    /// </summary>
    private List<AccessGroup>? _groups;

    /// <summary>Whether the store supports access groups.</summary>
    public bool HasGroupsStore => _groups is not null;

    /// <summary>
    /// True only when the store supports groups but has none; an unsupported store (null) is false.
    /// </summary>
    public bool IsNoGroups => _groups is { Count: 0 };

    /// <summary>Placeholder of the "Groups" header — the number of checked groups, empty when there are none.</summary>
    private string? _groupsBadge;
    public string? GroupsBadge
    {
        get => _groupsBadge;
        private set => Set(ref _groupsBadge, value);
    }

    // ===== Editor header =====
    /// <summary>The selected account's login — the avatar initials are derived from it; empty for a new account.</summary>
    private string? _headerAvatarLogin;
    public string? HeaderAvatarLogin
    {
        get => _headerAvatarLogin;
        private set => Set(ref _headerAvatarLogin, value);
    }

    private string _headerName = "";
    public string HeaderName
    {
        get => _headerName;
        private set => Set(ref _headerName, value);
    }

    private string _headerLogin = "";
    public string HeaderLogin
    {
        get => _headerLogin;
        private set => Set(ref _headerLogin, value);
    }

    private string _headerRoleText = "";
    public string HeaderRoleText
    {
        get => _headerRoleText;
        private set => Set(ref _headerRoleText, value);
    }

    private Tone _headerRoleTone;
    public Tone HeaderRoleTone
    {
        get => _headerRoleTone;
        private set => Set(ref _headerRoleTone, value);
    }

    private string _headerStateText = "";
    public string HeaderStateText
    {
        get => _headerStateText;
        private set => Set(ref _headerStateText, value);
    }

    private Tone _headerStateTone;
    public Tone HeaderStateTone
    {
        get => _headerStateTone;
        private set => Set(ref _headerStateTone, value);
    }

    private bool _headerTotp;
    public bool IsHeaderTotp
    {
        get => _headerTotp;
        private set => Set(ref _headerTotp, value);
    }

    private string _headerLastLogin = "";
    public string HeaderLastLogin
    {
        get => _headerLastLogin;
        private set => Set(ref _headerLastLogin, value);
    }

    private string? _headerLastLoginToolTip;
    public string? HeaderLastLoginToolTip
    {
        get => _headerLastLoginToolTip;
        private set => Set(ref _headerLastLoginToolTip, value);
    }

    public bool IsNew => _isNew;
    public bool IsSelf => _isSelf;
    private bool _isSelf;
    /// <summary>
    /// NewUser toggles this false then true so the view sees a change and moves focus to the login
    /// field on every new account.
    /// </summary>
    public bool FocusLogin { get => _focusLogin; private set => Set(ref _focusLogin, value); }
    private bool _focusLogin;

    // ===== Commands =====
    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand ResetTotpCommand { get; }
    public ICommand PositionsCommand { get; }
    public ICommand ManageGroupsCommand { get; }
    public ICommand MineCommand { get; }

    // ===== Construction =====
    public UsersViewModel(DatabaseSession db, NodeTree tree)
    {
        // _api is set first because the connection-code choices depend on it; InitEntra checks the
        // store type on its own.
        _db = db;
        _tree = tree;
        _api = db.Store is ApiConnectionStore;
        InitEntra();
        // Without a server connection the code choices stay empty, and SaveCurrent uses that
        // emptiness to skip all server-only account fields.
        ConnectCodeChoices = _api
            ? ConnectCodeWindow.Choices
                .Select(c => new WindowChoice(c.Minutes, c.Label)).ToList()
            : new List<WindowChoice>();
        // Roles are built once from the enum values; RoleItem localizes each name when it is
        // displayed.
        Roles = Enum.GetValues<UserRole>().Select(r => new RoleItem(r)).ToList();
        MineText = L.F("admin.users.mine",
            ("account", DisplayAccount.Domain + "\\" + DisplayAccount.UserName));

        // The checkbox toggle already keeps AccessTree.Explicit up to date — refresh only the editor's dirty flag.
        AccessTree.Changed += (_, _) => MarkDirty();

        // RelayCommand.Refresh is called after state changes so these CanExecute predicates (not
        // new, not self, TOTP or keys present) are re-evaluated.
        NewCommand = new RelayCommand(NewUser);
        SaveCommand = new RelayCommand(() => SaveCurrent());
        DeleteCommand = new RelayCommand(DeleteUser, () => !_isNew && !_isSelf);
        ResetTotpCommand = new RelayCommand(ResetTotp, () => ResetTotpEnabled);
        PositionsCommand = new RelayCommand(EditPositions);
        ManageGroupsCommand = new RelayCommand(ManageGroups);
        // Fills the Windows account field with DisplayAccount's domain and user name joined by a
        // backslash; the setter marks the form dirty like a typed edit.
        MineCommand = new RelayCommand(() => WindowsAccount = DisplayAccount.Domain + "\\" + DisplayAccount.UserName);

        // Order matters: positions and the access tree must exist before the editor is filled, and
        // groups before rows list group names and the editor ticks group checkboxes.
        LoadPositions();
        AccessTree.Build(_tree);
        LoadGroups();
        // Opens the editor on the signed-in account when it is in the list, since LoadUsers calls
        // SelectUser when nothing is being edited yet.
        LoadUsers(db.User?.Id);

        // Sessions refresh on their own while the page stays open.
        _sessionsTimer.Tick += (_, _) => RefreshSessions();
        // The timer keeps running while the page is open, and RefreshSessions skips a tick that
        // overlaps a running refresh or a load.
        _sessionsTimer.Start();
    }

    public override void PageActivated()
    {
        base.PageActivated();
        // A page returning to view gets an immediate refresh instead of waiting up to 30 seconds
        // for the next tick.
        RefreshSessions();
    }

    public override void OnClosed()
    {
        // Stopping the timer ends the periodic store queries once the page is closed.
        _sessionsTimer.Stop();
        base.OnClosed();
    }

    // ===== Data =====
    /// <summary>
    /// Replaces the set of accounts with TOTP set up and refreshes the list and the header.
    /// </summary>
    internal void PreviewTotp(HashSet<string> userIds)
    {
        // Rows are rebuilt from cache so their TOTP flags follow the new set; the header TOTP
        // badge is recomputed only when an account is open.
        _totpUsers = userIds;
        LoadUsers(_current?.Id, reload: false);
        if (_current is not null) UpdateHeader();
    }

    /// <summary>Raised when the editor has shown an account.</summary>
    public event Action? EditorShown;

    /// <summary>
    /// Closing the page runs the same save/discard/cancel prompt as leaving it.
    /// </summary>
    public override bool CanClose() => ConfirmDiscard();

    /// <summary>Whether the page may be left — asks about unsaved changes first.</summary>
    public override bool CanLeave() => ConfirmDiscard();

    /// <summary>Return to the top of the page — after switching accounts and erroneous saving the invalid part is hidden above.</summary>
    public event Action? ScrollToTopRequested;

    public bool IsApi => _api;
    private readonly bool _api;
    private readonly DatabaseSession _db;
    private readonly NodeTree _tree;

    /// <summary>
    /// Null while RoleIndex is out of range, such as the initial -1; callers fall back to the
    /// account's stored role or to User.
    /// </summary>
    private UserRole? SelectedRole =>
        _roleIndex is >= 0 && _roleIndex < Roles.Count ? Roles[_roleIndex].Role : null;

    /// <summary>
    /// Marks the form dirty; fields shown in the header also refresh it, but not while the form is
    /// being filled.
    /// </summary>
    private void FieldChanged(bool updateHeader = false)
    {
        MarkDirty();
        if (updateHeader && !_loading) UpdateHeader();
    }
}

public sealed partial class UsersViewModel
{
    // ===== Data =====
    private void LoadPositions()
    {
        // A setting that cannot be read or parsed leaves an empty list of positions, not an error
        // on the page.
        // The server keeps positions behind its own endpoint, as EditPositions saves them.
        try { _positions = _db.Store is ApiConnectionStore api ? api.GetPositions() : PositionsWindow.Parse(_db.Store.GetSetting("users.positions")); }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException)
        { _positions = new List<Position>(); }
        // Saves and restores the caller's _loading instead of clearing it, so a call nested inside
        // another load does not end that load early; meanwhile assigning SelectedPosition does not
        // mark the form dirty.
        var loading = _loading;
        _loading = true;
        // Keeps the current choice across reloads by matching its Id; a position that was removed
        // falls back to the "none" item at index 0.
        var selected = _selectedPosition?.Id;
        // The "none" item with a null Id is always first, so PositionChoices is never empty after
        // this method.
        var choices = new List<Choice> { new(null, L.T("admin.users.positionNone")) };
        choices.AddRange(_positions.Select(p => new Choice(p.Id, p.Name)));
        PositionChoices = choices;
        SelectedPosition = choices.FirstOrDefault(p => p.Id == selected) ?? choices[0];
        _loading = loading;
    }

    private void EditPositions()
    {
        // The dialog receives the current positions and all users; nothing is saved unless it
        // returns true.
        var wnd = new PositionsWindow(_positions, _db.Store.GetUsers());
        if (Dialogs.ShowDialog(wnd) != true) return;
        try
        {
            // A server keeps positions behind its API; a local store keeps them as JSON in the
            // users.positions setting, the same key LoadPositions reads.
            if (_db.Store is ApiConnectionStore api) api.SavePositions(wnd.Result);
            else _db.Store.SetSetting("users.positions", PositionsWindow.ToJson(wnd.Result));
            // Reloading rebuilds the combo items so renamed or removed positions appear at once,
            // with the current selection kept by Id.
            LoadPositions();
        }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException)
        { Info.Show(InfoBarSeverity.Error, L.T("admin.users.positionsSaveFailed"), e.Message); }
    }

    /// <summary>
    /// Enabled only for a stored account whose id is in the cached TOTP set.
    /// </summary>
    private bool ResetTotpEnabled => _current is not null && !_isNew &&
        _totpUsers.Contains(_current.Id);

    private void ResetTotp()
    {
        // Does nothing outside a server connection, without an open account, or on an unsaved one.
        if (_db.Store is not ApiConnectionStore api || _current is null || _isNew) return;
        // Re-checks the cached set and explains with an informational message when the account has
        // no TOTP.
        if (!_totpUsers.Contains(_current.Id))
        { Info.Show(InfoBarSeverity.Informational, L.T("admin.users.resetTotp.offTitle"),
            L.F("admin.users.resetTotp.offText", ("login", _current.Login))); return; }
        if (!Dialogs.Ask(L.F("admin.users.resetTotp.question", ("login", _current.Login)),
            WindowTitle, true, DialogKind.Warning)) return;
        try
        {
            api.ResetTotp(_current.Id);
            // A full reload fetches the new TOTP state from the server before the header badge and
            // command state are recomputed.
            LoadUsers(_current.Id, reload: true);
            UpdateHeader();
            Info.Show(InfoBarSeverity.Success, L.T("admin.users.resetTotp.doneTitle"),
                L.F("admin.users.resetTotp.doneText", ("login", _current.Login)));
        }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException)
        { Info.Show(InfoBarSeverity.Error, L.T("admin.users.resetTotp.failed"), e.Message); }
    }

    /// <summary>
    /// Enabled only when the cached key count for the open account is above zero.
    /// </summary>
    private bool ResetKeysEnabled => _current is not null && !_isNew &&
        _keyUsers.GetValueOrDefault(_current.Id) > 0;

    private ICommand? _resetKeysCommand;
    /// <summary>
    /// Created on first access by the binding, then reused.
    /// </summary>
    public ICommand ResetKeysCommand => _resetKeysCommand ??= new RelayCommand(
        ResetKeys, () => ResetKeysEnabled);

    private void ResetKeys()
    {
        if (_db.Store is not ApiConnectionStore api || _current is not { } user || _isNew) return;
        if (!Dialogs.Ask(L.F("admin.users.resetKeys.question", ("login", user.Login)),
            WindowTitle, true, DialogKind.Warning)) return;
        try
        {
            // The server returns how many keys it removed, which feeds the plural success text.
            var removed = api.ResetSecurityKeys(user.Id);
            LoadUsers(user.Id, reload: true);
            UpdateHeader();
            Info.Show(InfoBarSeverity.Success, L.T("admin.users.resetKeys.doneTitle"),
                L.N("admin.users.resetKeys.doneText", removed));
        }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException)
        { Info.Show(InfoBarSeverity.Error, L.T("admin.users.resetKeys.failed"), e.Message); }
    }

    /// <summary>
    /// A store that cannot list groups leaves _groups null, which hides all group UI; an empty list
    /// means groups are supported but none exist.
    /// </summary>
    private void LoadGroups()
    {
        try { _groups = _db.Store.GetGroups(); }
        catch (Exception e)
            when (e is InvalidOperationException or NotSupportedException or System.Data.Common.DbException)
        { _groups = null; }

        OnPropertyChanged(nameof(HasGroupsStore));
        var loading = _loading;
        _loading = true;
        // Ticked ids are read before the checkboxes are rebuilt, so the user's unsaved ticks
        // survive a reload.
        var assigned = CheckedGroups().Select(g => g.Id).ToHashSet();
        GroupChecks.Clear();
        foreach (var group in _groups ?? new List<AccessGroup>())
        {
            // Each assigned node id is resolved in the tree and turned into its path; ids that are
            // missing or not connections are dropped.
            var nodes = group.NodeIds
                .Select(_tree.Get).OfType<ConnectionNode>()
                .Select(_tree.PathOf).ToList();
            var people = L.N("admin.users.groups.people", group.UserIds.Count);
            // Tooltip: name and member count, then at most 15 connection paths; with 20
            // connections it lists 15 and adds a "more" line for 5, and with none an "empty" line.
            var toolTip = group.Name + ": " + people + "\n"
                + (nodes.Count == 0
                    ? L.T("admin.users.groups.empty")
                    : string.Join("\n", nodes.Take(15)) +
                      (nodes.Count > 15 ? "\n" + L.N("admin.users.groups.more", nodes.Count - 15) : ""));
            var summary = L.N("admin.users.groups.items", nodes.Count) + " · " + people;
            var check = new GroupCheck(this, group, toolTip, summary);
            // Restored silently so rebuilding the list does not count as an edit.
            check.SetSilently(assigned.Contains(group.Id));
            GroupChecks.Add(check);
        }

        OnPropertyChanged(nameof(IsNoGroups));
        // Keeps the selected filter by group id across reloads, else the "all users" item;
        // _loading stops the SelectedGroupFilter setter from reloading the list here.
        var filterId = _selectedGroupFilter?.Group?.Id;
        var filters = new List<GroupFilterItem> { new(null) };
        filters.AddRange((_groups ?? new List<AccessGroup>()).Select(g => new GroupFilterItem(g)));
        GroupFilters = filters;
        SelectedGroupFilter = filters.FirstOrDefault(g => g.Group?.Id == filterId) ?? filters[0];
        OnPropertyChanged(nameof(IsGroupFilterVisible));
        _loading = loading;
    }

    private List<AccessGroup> CheckedGroups() =>
        GroupChecks.Where(g => g.IsChecked).Select(g => g.Group).ToList();

    /// <summary>
    /// Primary source of the access preview — represents the current unsaved state of the checkboxes.
    /// </summary>
    internal void GroupsChanged()
    {
        // The access tree marks the connections reachable through the ticked groups, so the
        // preview reflects unsaved ticks before saving.
        AccessTree.SetCovered(CheckedGroups());
        UpdateGroupsBadge();
        MarkDirty();
    }

    private void UpdateGroupsBadge()
    {
        var count = GroupChecks.Count(g => g.IsChecked);
        // Null instead of "0" so the header shows no badge when nothing is ticked.
        GroupsBadge = count > 0 ? count.ToString() : null;
    }

    private void ShowGroupsOf(AppUser user)
    {
        // Ticks exactly the groups whose member list contains the account; SetSilently bypasses
        // GroupsChanged, so coverage and badge are updated directly below.
        foreach (var check in GroupChecks)
            check.SetSilently(check.Group.UserIds.Contains(user.Id));
        AccessTree.SetCovered(CheckedGroups());
        UpdateGroupsBadge();
    }

    private void ManageGroups()
    {
        // Unsaved edits must be resolved first because the editor is re-read from the store
        // afterwards.
        if (!ConfirmDiscard()) return;
        // The dialog result is ignored: groups may have changed either way, so groups, users and
        // the editor are reloaded after it closes.
        Dialogs.ShowDialog(new GroupsWindow(_db, _tree, groupId: null));
        LoadGroups();
        LoadUsers(_current?.Id, reload: true);
        // An unsaved new account has no stored assignments, so only a stored account is re-read.
        if (_current is not null && !_isNew)
            ShowCurrent(_db.Store.GetUserNodes(_current.Id));
    }

    /// <summary>
    /// Currently active sessions grouped by account login. When they cannot be read
    /// (server offline, no access) the result is empty, not an error — the list must not block.
    /// </summary>
    private Dictionary<string, List<SessionInfo>> LoadSessions()
    {
        try
        {
            // Keeps only sessions without an end time and groups them by login case-insensitively.
            return _db.Store.GetActiveSessions()
                .Where(s => s.EndedAt is null)
                .GroupBy(s => s.UserLogin, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is InvalidOperationException
            or UnauthorizedAccessException or HttpRequestException or IOException
            or System.Data.Common.DbException or NotSupportedException)
        { return new Dictionary<string, List<SessionInfo>>(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Refreshes only the list of connected — without reloading the whole page.
    /// An unchanged fingerprint of the sessions skips the redrawing.
    /// The query to the server runs on a thread from the pool — the page must not freeze while the request is waiting.
    /// </summary>
    private async void RefreshSessions()
    {
        // Skips while an earlier refresh is still waiting or while the page is loading, so ticks
        // never overlap a query or a form fill.
        if (_sessionsRefreshing || _loading) return;
        _sessionsRefreshing = true;
        try
        {
            // Task.Run moves the store query off the UI thread; the await resumes on the
            // dispatcher, where the list may be touched.
            var sessions = await Task.Run(LoadSessions);
            // When the fingerprint is unchanged the list is not rebuilt, so rows are not redrawn
            // for nothing.
            if (Fingerprint(sessions) == Fingerprint(_sessions)) return;
            _sessions = sessions;
            // Refilters from cache with the new sessions and keeps the selected account selected.
            LoadUsers(SelectedRow?.User.Id, reload: false);
        }
        finally { _sessionsRefreshing = false; }
    }

    /// <summary>
    /// Logins sorted case-insensitively, each expanded to "login:sessionId" pairs joined by "|",
    /// e.g. sessions s1 and s2 of alice give "alice:s1|alice:s2"; fields other than the id do not
    /// enter it.
    /// </summary>
    private static string Fingerprint(Dictionary<string, List<SessionInfo>> d) =>
        string.Join("|", d.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                          .SelectMany(p => p.Value.Select(s => p.Key + ":" + s.Id)));

    private void LoadUsers(string? selectId, bool reload = true)
    {
        // Queries the store on request or when the cache is empty; otherwise only filtering and
        // row texts are redone from cached users and sessions.
        if (reload || _users.Count == 0)
        {
            _users = _db.Store.GetUsers();
            _sessions = LoadSessions();
            // Only a connection to the server offers the per-account properties.
            if (_db.Store is ApiConnectionStore api)
            {
                // A failed TOTP or key lookup leaves an empty set or map, so the list still loads
                // without those badges.
                try { _totpUsers = api.GetTotpUsers(); }
                catch (InvalidOperationException) { _totpUsers = new HashSet<string>(); }
                try { _keyUsers = api.GetSecurityKeyUsers(); }
                catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException)
                { _keyUsers = new Dictionary<string, int>(); }
            }
        }

        // The caller's _loading is saved and restored around the rebuild, as in LoadPositions.
        var loading = _loading;
        _loading = true;
        Rows.Clear();
        var search = _search.Trim();
        var filter = _selectedGroupFilter?.Group;
        // Active accounts first (false sorts before true), then by display name or login,
        // case-insensitive in the current culture.
        foreach (var user in _users.OrderBy(u => !u.IsActive).ThenBy(
            u => u.DisplayName ?? u.Login, StringComparer.CurrentCultureIgnoreCase))
        {
            // The search matches a substring of the login or display name, ignoring case; an empty
            // search matches every account.
            if (search.Length > 0 &&
                !user.Login.Contains(search, StringComparison.CurrentCultureIgnoreCase) &&
                !(user.DisplayName?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false))
                continue;
            // With a group filter only that group's members are listed.
            if (filter is not null && !filter.UserIds.Contains(user.Id)) continue;

            // Comma-separated names of the groups containing the account; empty when groups are
            // unsupported.
            var groups = string.Join(", ", (_groups ?? new List<AccessGroup>())
                .Where(g => g.UserIds.Contains(user.Id)).Select(g => g.Name));
            var (connected, connectedTip) = DescribeSessions(
                _sessions.TryGetValue(user.Login, out var active) ? active : new List<SessionInfo>());
            // An admin in no groups shows an "all" text instead of an empty group column; the code
            // window shows only on a server account requiring a code, and the login kind only with
            // Entra for a non-local or break-glass account.
            Rows.Add(new UserRow
            {
                User = user,
                Role = AdminUi.RoleShort(user.Role),
                RoleTone = AdminUi.RoleTone(user.Role),
                LastLogin = string.IsNullOrEmpty(user.LastLoginAt)
                    ? L.T("admin.users.row.neverSignedIn")
                    : L.F("admin.users.row.lastSignIn",
                        ("when", AdminUi.Relative(user.LastLoginAt))),
                Groups = user.Role == UserRole.Admin && groups.Length == 0
                    ? L.T("admin.users.row.adminAll") : groups,
                HasTotp = _totpUsers.Contains(user.Id),
                ConnectCode = _api && user.RequireConnectCode
                    ? ConnectCodeWindow.Name(user.ConnectCodeMinutes) : "",
                LoginKind = _entra && (user.AuthSource != UserAuthSource.Rcm || user.BreakGlass)
                    ? EntraAccountText.LoginKind(user) : "",
                LoginKindTip = _entra ? EntraAccountText.LoginKindTip(user) : "",
                Connected = connected,
                ConnectedTip = connectedTip,
                Tone = user.IsActive ? Tone.Normal : Tone.Muted,
                ToolTip = user.Login
                    + "\n" + L.F("admin.users.row.lastSignInTip",
                        ("when", string.IsNullOrEmpty(user.LastLoginAt)
                            ? "—" : AdminUi.Local(user.LastLoginAt, "yyyy-MM-dd HH:mm")))
                    + (groups.Length > 0
                        ? "\n" + L.F("admin.users.row.groupsTip", ("groups", groups)) : ""),
            });
        }

        // The row of the previously selected account, if it is still shown after filtering.
        var reselect = Rows.FirstOrDefault(r => r.User.Id == selectId);
        _loading = loading;
        // The footer always counts all users, and the "shown" part appears only while a search or
        // group filter is active.
        UpdateCounts(search.Length > 0 || filter is not null);

        // With _current cleared and _loading set, assigning SelectedRow only moves the list
        // cursor, and _current is then restored so the editor keeps its possibly unsaved state.
        if (reselect is not null)
        {
            var wasCurrent = _current;
            _current = null;
            _loading = true;
            SelectedRow = reselect;
            _loading = loading;
            _current = wasCurrent;
            // When nothing was being edited and the caller is not loading, the row is opened
            // through SelectUser, which is how the first load shows the signed-in account.
            if (_current is null && !loading) SelectUser(reselect.User);
        }
    }

    private void UpdateCounts(bool filtered)
    {
        // With 10 users, 8 active, 2 active admins and a filter showing 3, the footer reads "3 of
        // 10 · 8 active · 2 locked · 2 admins" in localized form; the locked part is omitted when
        // every account is active.
        var active = _users.Count(u => u.IsActive);
        CountText = _users.Count.ToString();
        ListFooter = (filtered
            ? L.F("admin.users.footer.shown",
                ("shown", Rows.Count), ("total", _users.Count)) + " · "
            : "")
            + L.N("admin.users.footer.active", active)
            + (_users.Count > active
            ? " · " + L.F("admin.users.footer.locked", ("count", _users.Count - active))
            : "")
            + " · " + L.F("admin.users.footer.admins",
                ("count", _users.Count(u => u.IsActive && u.Role == UserRole.Admin)));

        IsListEmpty = Rows.Count == 0;
        // With a search the empty state names the trimmed query; otherwise, for example a group
        // filter without members, it says there are no members.
        ListEmptyDescription = _search.Trim() is { Length: > 0 } query
            ? L.F("admin.users.noMatch", ("text", query))
            : L.T("admin.users.noMembers");
    }

    /// <summary>Clears the text query — Esc in the list: a second press closes the panel.</summary>
    public bool ClearSearch()
    {
        // Returns false when there is nothing to clear, so the caller can treat the key press as
        // closing the panel instead.
        if (_search.Length == 0) return false;
        Search = "";
        return true;
    }

    // ===== Switching and editing =====
    private void SelectUser(AppUser user)
    {
        // When the user cancels the prompt, the list cursor is moved back to the account being
        // edited.
        if (!ConfirmDiscard()) { ReselectCurrent(); return; }
        // Saving reloads the list with new instances, so the chosen account is looked up again
        // by id.
        _current = _users.FirstOrDefault(u => u.Id == user.Id) ?? user;
        _isNew = false;
        ShowCurrent(_db.Store.GetUserNodes(user.Id));
        // When the row held a stale instance, the cursor is moved to the row that wraps the fresh
        // one.
        if (!ReferenceEquals(_current, user))
            ReselectCurrent();
    }

    /// <summary>
    /// The new account replaces the editor only after unsaved edits of the current one are
    /// resolved.
    /// </summary>
    private void NewUser()
    {
        if (!ConfirmDiscard()) return;
        _loading = true;
        // Clearing the selection under _loading keeps the setter from opening anything.
        SelectedRow = null;
        _loading = false;
        // A new account starts as an ordinary user that must change its password; TOTP is required
        // only on a server connection.
        _current = new AppUser
        {
            Role = UserRole.User,
            MustChangePassword = true,
            // On a connection to the server a new account requires TOTP.
            RequireTotp = _api,
        };
        _isNew = true;
        // A new account has no stored assignments, so the access tree starts with nothing
        // explicitly ticked.
        ShowCurrent(Array.Empty<string>());
        // Move the keyboard focus to the login field — reset first so the change is raised again.
        FocusLogin = false;
        FocusLogin = true;
    }

    private void ShowCurrent(IEnumerable<string> assigned)
    {
        // Callers set _current and _isNew first; every field below is written under _loading, so
        // none counts as an edit and no header refresh runs until UpdateHeader at the end.
        var user = _current!;
        _loading = true;
        IsEditorEnabled = true;
        IsEditorVisible = true;
        Login = user.Login;
        DisplayName = user.DisplayName ?? "";
        WindowsAccount = user.WindowsAccount ?? "";
        Email = user.Email ?? "";
        Phone = user.Phone ?? "";
        // Matches the account's position by Id; an unknown or null position falls back to the
        // first item, the "none" entry.
        SelectedPosition = _positionChoices.FirstOrDefault(p => p.Id == user.PositionId)
            ?? (_positionChoices.Count > 0 ? _positionChoices[0] : null);
        RoleIndex = (int)user.Role;
        IsActive = user.IsActive;
        RequireConnectCode = user.RequireConnectCode;
        RequireTotp = user.RequireTotp;
        RequireSecurityKey = user.RequireSecurityKey;
        AllowClientNetwork = user.AllowClientNetwork;
        AllowCalls = user.AllowCalls;
        // The stored minutes are matched after ConnectCodeWindow.Normalize; without a match
        // nothing is selected and SaveCurrent then stores 15 minutes.
        SelectedConnectCodeWindow = ConnectCodeChoices.FirstOrDefault(
            c => c.Minutes == ConnectCodeWindow.Normalize(user.ConnectCodeMinutes));
        // Password fields are always cleared when an account is shown, so a typed password never
        // carries over to another account.
        Password = Confirm = "";
        // New accounts always start with the must-change flag set.
        MustChange = _isNew || user.MustChangePassword;
        PasswordLabel = _isNew ? L.T("admin.users.password.initial") : L.T("admin.users.password.reset");
        PasswordHint = _isNew
            ? L.F("admin.users.password.initialHint",
                ("requirements", PasswordPolicy.Requirements))
            : L.F("admin.users.password.resetHint",
                ("requirements", PasswordPolicy.Requirements));
        // Self-editing is detected by comparing ids with the signed-in user and drives the delete
        // and role restrictions.
        _isSelf = user.Id == _db.User?.Id;
        OnPropertyChanged(nameof(IsSelf));
        ShowEntra(user);
        OnPropertyChanged(nameof(IsRoleEditable));
        OnPropertyChanged(nameof(IsNew));
        OnPropertyChanged(nameof(HasCurrent));
        DeleteToolTip = _isSelf
            ? L.T("admin.users.deleteSelfTip")
            : L.T("admin.users.deleteTip");
        // Explicit assignments come from the store, group coverage from the group checkboxes via
        // ShowGroupsOf.
        AccessTree.SetExplicit(assigned);
        ShowGroupsOf(user);
        UpdateAccessHint();
        UpdateHeader();
        if (_isSelf)
            Info.Show(InfoBarSeverity.Informational,
                L.T("admin.users.self.title"),
                L.T("admin.users.self.text"));
        else Info.Close();
        // After switching accounts the view returns to the top of the form.
        ScrollToTopRequested?.Invoke();
        _loading = false;
        // The dirty flag is reset only after loading ends, so the freshly shown account starts
        // clean.
        SetDirty(false);
        // Re-evaluates command availability for the newly shown account (delete, TOTP and key
        // resets, unlink).
        RelayCommand.Refresh();
        EditorShown?.Invoke();
    }

    private void UpdateHeader()
    {
        if (_current is not { } user) return;
        // The header shows the form's current contents, so changing the name or role is visible immediately.
        var name = _displayName.Trim();
        name = name.Length > 0 ? name : _login.Trim();
        // A new account with empty name and login shows a "new account" placeholder; otherwise the
        // display name, then the typed login, then the stored login.
        HeaderName = _isNew && name.Length == 0
            ? L.T("admin.users.header.newAccount")
            : name.Length > 0 ? name : user.Login;
        HeaderLogin = _isNew ? "" : user.Login;
        HeaderAvatarLogin = _isNew ? null : user.Login;
        // The role badge follows the unsaved combo choice, falling back to the stored role.
        var role = SelectedRole ?? user.Role;
        HeaderRoleText = AdminUi.RoleShort(role);
        HeaderRoleTone = AdminUi.RoleTone(role);
        // The state badge uses the form's unsaved active flag, shown as success when active and as
        // a warning when locked.
        var active = _isActive;
        HeaderStateText = _isNew
            ? L.T("admin.users.header.stateNew")
            : active ? L.T("admin.users.header.stateActive") : L.T("admin.users.header.stateLocked");
        HeaderStateTone = _isNew ? Tone.Normal : active ? Tone.Success : Tone.Warning;
        // The TOTP badge and last sign-in texts are left empty for a new account, which has no
        // history.
        IsHeaderTotp = !_isNew && _totpUsers.Contains(user.Id);
        HeaderLastLogin = _isNew
            ? ""
            : string.IsNullOrEmpty(user.LastLoginAt)
            ? L.T("admin.users.header.neverSignedIn")
            : L.F("admin.users.row.lastSignIn",
                ("when", AdminUi.Relative(user.LastLoginAt)));
        HeaderLastLoginToolTip = _isNew || string.IsNullOrEmpty(user.LastLoginAt)
            ? null
            : L.F("admin.users.row.lastSignInTip",
                ("when", AdminUi.Local(user.LastLoginAt, "yyyy-MM-dd HH:mm")));
        RelayCommand.Refresh();
    }

    /// <summary>
    /// Returns the list selection to the account being edited — when switching is cancelled
    /// the cursor otherwise stays on the other row. Deferred so it runs after the cancelled
    /// selection has been applied.
    /// </summary>
    private void ReselectCurrent() => Deferred.Run(() =>
    {
        // Assigns the selection under _loading so the setter does not call SelectUser and prompt
        // again.
        _loading = true;
        SelectedRow = Rows.FirstOrDefault(r => ReferenceEquals(r.User, _current));
        _loading = false;
    });

    /// <summary>Every user edit of the form — only during loading <see cref="_dirty"/> does not change.</summary>
    private void MarkDirty()
    {
        // Programmatic writes while loading never set the dirty flag; only user edits do.
        if (!_loading) SetDirty(true);
    }

    private void SetDirty(bool dirty)
    {
        // Raises IsDirty explicitly because the field is written directly.
        _dirty = dirty;
        OnPropertyChanged(nameof(IsDirty));
    }

    private bool ConfirmDiscard()
    {
        // Returns true when the caller may go on: nothing to lose, changes saved, or changes
        // discarded. Cancel returns false, as does a failed save, so the editor stays on the
        // account.
        if (!_dirty || _current is null) return true;
        var answer = Dialogs.AskYesNoCancel(L.T("admin.users.saveQuestion"), WindowTitle);
        if (answer is null) return false;
        if (answer == true) return SaveCurrent();
        SetDirty(false);
        return true;
    }

    private void UpdateAccessHint()
    {
        var admin = SelectedRole == UserRole.Admin;
        // The admin sentence is prepended only when the selected role is admin, and the groups
        // sentence only when the store supports groups.
        AccessHint = (admin ? L.T("admin.users.accessHint.admin") + " " : "")
            + L.T("admin.users.accessHint.direct")
            + (_groups is not null ? " " + L.T("admin.users.accessHint.groups") : "");
    }

    /// <summary>
    /// Validates, writes the form into _current, stores it, audits and then reloads everything;
    /// returns false on a validation error, a cancelled current-password prompt or a store error.
    /// </summary>
    private bool SaveCurrent()
    {
        // With no account open there is nothing to save, which counts as success for
        // ConfirmDiscard.
        if (_current is null) return true;

        var login = _login.Trim();
        // The password and confirmation are checked against each other; _isNew is passed along
        // with them.
        var validation = UserValidation.Validate(login, _password, _confirm, _isNew);
        var role = SelectedRole ?? UserRole.User;
        var active = _isActive;

        // Login uniqueness is checked only once basic validation has passed; matching one's own id
        // is not a conflict.
        if (validation is null)
        {
            var other = _db.Store.FindUser(login);
            if (other is not null && other.Id != _current.Id)
                validation = L.F("admin.users.errors.loginTaken", ("login", login));
        }
        // An existing admin may not be demoted or locked when no other active admin exists; the
        // check reads users fresh from the store, not the cache.
        if (validation is null && !_isNew && _current.Role == UserRole.Admin
            && (role != UserRole.Admin || !active) && !OtherActiveAdminExists(_current.Id))
            validation = L.T("admin.users.errors.lastAdminRole");

        if (validation is not null)
        {
            Info.Show(InfoBarSeverity.Error, L.T("admin.users.errors.notSaved"), validation);
            // The error appears in the info bar at the top, so the view scrolls there.
            ScrollToTopRequested?.Invoke();
            return false;
        }

        try
        {
            var user = _current;
            user.Login = login;
            // Blank optional text fields are stored as null, others trimmed.
            user.DisplayName = string.IsNullOrWhiteSpace(_displayName) ? null : _displayName.Trim();
            user.WindowsAccount = string.IsNullOrWhiteSpace(_windowsAccount) ? null : _windowsAccount.Trim();
            user.Email = string.IsNullOrWhiteSpace(_email) ? null : _email.Trim();
            user.Phone = string.IsNullOrWhiteSpace(_phone) ? null : _phone.Trim();
            user.PositionId = _selectedPosition?.Id;
            user.Role = role;
            user.IsActive = active;
            // Non-empty code choices mean a server connection, so only then are the server-only
            // fields copied.
            if (ConnectCodeChoices.Count > 0)
            {
                // Offered only by a connection to the server.
                user.RequireTotp = _requireTotp;
                user.RequireSecurityKey = _requireSecurityKey;
                user.AllowClientNetwork = _allowClientNetwork;
                user.AllowCalls = _allowCalls;
                user.RequireConnectCode = _requireConnectCode;
                // Falls back to 15 minutes when no window is selected.
                user.ConnectCodeMinutes =
                    _selectedConnectCodeWindow?.Minutes ?? 15;
            }
            // The break-glass flag is written only when Entra is available.
            if (_entra) user.BreakGlass = _breakGlass;

            var password = _password;
            var changePassword = password.Length > 0;
            // A typed password gets a new envelope and MustChangePassword follows the checkbox;
            // without a password the checkbox can only clear the flag, never set it.
            if (changePassword)
            {
                user.Envelope = _db.Crypto.Wrap(password);
                user.MustChangePassword = _mustChange;
            }
            else if (!_mustChange) user.MustChangePassword = false;

            if (changePassword)
            {
                // A change of one's own password needs the current password, asked for separately.
                string? currentPassword = null;
                // Changing one's own password requires the current one, checked locally against
                // the signed-in user's envelope before the store call.
                if (user.Id == _db.User?.Id)
                {
                    var envelope = _db.User.Envelope!;
                    var dlg = new MasterPasswordWindow(new MasterPasswordRequest(
                        MasterPasswordMode.Unlock,
                        _db.Store.Description,
                        IsShared: true, RememberDefault: false,
                        Validate: pwd => CryptoService.TryUnlock(pwd, envelope) is not null,
                        Title: L.T("admin.users.currentPassword.title"),
                        Info: L.F("admin.users.currentPassword.info",
                            ("login", user.Login))));
                    // Cancelling the prompt aborts the save before any store write.
                    if (Dialogs.ShowDialog(dlg) != true) return false;
                    currentPassword = dlg.Password;
                }
                // The store receives the new password and, for the signed-in user only, the
                // current password.
                _db.Store.SetUserCredentials(user, password, currentPassword);
            }
            else _db.Store.SaveUser(user);

            // Entra account — assignments are managed by Azure, not from the panel.
            var managed = IsEntraManaged;
            // Entra-managed accounts keep their explicit assignments and groups untouched; other
            // accounts get both replaced by the form's state.
            if (!managed)
                _db.Store.SetUserNodes(user.Id, AccessTree.Explicit);
            var checkedGroups = CheckedGroups();
            if (_groups is not null && !managed)
                _db.Store.SetUserGroups(user.Id, checkedGroups.Select(g => g.Id).ToList());

            // The audit detail lists login, role, active flag, explicit assignment count, group
            // names when groups are supported, and a note when a password was set.
            _db.Audit(_isNew ? "user.create" : "user.save", null,
                $"{user.Login}: rola={role}, aktywne={active}, przypisań={AccessTree.Explicit.Count}" +
                (_groups is not null
                    ? ", grupy=" + string.Join("/", checkedGroups.Select(g => g.Name))
                    : "") +
                (changePassword ? ", nadano hasło" : ""));

            // created captures the new-account state before _isNew is cleared; groups reload first
            // so member lists include this account, then users reload and the editor is reshown
            // from the store.
            var created = _isNew;
            SetDirty(false);
            _isNew = false;
            LoadGroups();
            LoadUsers(user.Id, reload: true);
            _current = user;
            ShowCurrent(_db.Store.GetUserNodes(user.Id));
            // The success message names the account and the local time, with a separate text when
            // a password was set.
            Info.Show(InfoBarSeverity.Success,
                created ? L.T("admin.users.saved.created") : L.T("admin.users.saved.title"),
                changePassword
                    ? L.F("admin.users.saved.withPassword",
                        ("login", user.Login), ("time", DateTime.Now.ToString("T")))
                    : L.F("admin.users.saved.text",
                        ("login", user.Login), ("time", DateTime.Now.ToString("T"))));
            return true;
        }
        catch (Exception e)
        {
            // Any store failure ends here with the error in the info bar; the form keeps its edits
            // and stays dirty.
            Info.Show(InfoBarSeverity.Error, L.T("admin.users.saveError"), e.Message);
            ScrollToTopRequested?.Invoke();
            return false;
        }
    }

    /// <summary>
    /// Reads users fresh from the store and excludes the given account.
    /// </summary>
    private bool OtherActiveAdminExists(string exceptId) =>
        _db.Store.GetUsers().Any(u =>
            u.Id != exceptId && u.IsActive && u.Role == UserRole.Admin);

    private void DeleteUser()
    {
        // Only a stored account can be deleted.
        if (_current is null || _isNew) return;
        // Deleting one's own account is refused with a warning instead of a dialog.
        if (_current.Id == _db.User?.Id)
        {
            Info.Show(InfoBarSeverity.Warning, L.T("admin.users.delete.notDeleted"),
                L.T("admin.users.delete.self"));
            return;
        }
        // The last active admin cannot be deleted.
        if (_current.Role == UserRole.Admin && !OtherActiveAdminExists(_current.Id))
        {
            Info.Show(InfoBarSeverity.Warning, L.T("admin.users.delete.notDeleted"),
                L.T("admin.users.delete.lastAdmin"));
            return;
        }
        if (!Dialogs.Ask(L.F("admin.users.delete.question", ("login", _current.Login)),
            WindowTitle, true, DialogKind.Warning)) return;

        // A store error shows the message and leaves the editor and list unchanged.
        try { _db.Store.DeleteUser(_current.Id); }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException
            or NotSupportedException or System.Data.Common.DbException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("admin.users.delete.failed"), e.Message);
            return;
        }
        // Auditing happens only after a successful delete, then the editor is emptied and hidden
        // and the list reloaded with nothing selected.
        _db.Audit("user.delete", null, _current.Login);
        _current = null;
        OnPropertyChanged(nameof(HasCurrent));
        SetDirty(false);
        IsEditorEnabled = false;
        IsEditorVisible = false;
        LoadUsers(null, reload: true);
    }
}

/// <summary>
/// Entra ID sections — in strict mode the assignments of linked accounts are managed by Azure,
/// not from the panel. The platform roles stay local.
/// </summary>
public sealed partial class UsersViewModel
{
    /// <summary>
    /// _entra means the server supports Entra; _entraStrict means the tenant requires assignments
    /// from Azure. Both are set once by InitEntra from the constructor.
    /// </summary>
    private bool _entra;
    private bool _entraStrict;

    /// <summary>Whether the connection works with Entra ID — Entra sections are shown only then.</summary>
    public bool IsEntra => _entra;

    /// <summary>
    /// Whether the open account is linked with Entra ID so that its access is managed by Azure;
    /// locally created accounts stay with the panel. In strict mode the assignment is absolute — the
    /// connections of such an account cannot be changed even from the panel.
    /// </summary>
    public bool IsEntraManaged => _entraStrict && _current is { } u
        && u.AuthSource != UserAuthSource.Rcm && !_isNew;

    /// <summary>
    /// The assignment tree is editable whenever the account is not Entra-managed.
    /// </summary>
    public bool IsAssignmentsEditable => !IsEntraManaged;

    /// <summary>How the open account is allowed to sign in — password, Entra ID, or both.</summary>
    public string EntraLoginKindText => _current is { } u && !_isNew
        ? L.F("entraui.users.loginKind", ("kind", EntraAccountText.LoginKind(u)))
        : "";

    /// <summary>The synchronized UPN — a placeholder when the account is not bound to Azure.</summary>
    public string EntraUpnText => _current?.EntraUpn is { Length: > 0 } upn
        ? L.F("entraui.users.upn", ("upn", upn))
        : L.T("entraui.users.noUpn");

    /// <summary>
    /// Shown when sync has disabled the account in Entra.
    /// </summary>
    public bool IsEntraDisabledBySync => _current?.EntraDisabled == true;

    private bool _breakGlass;
    /// <summary>
    /// Break-glass account: signs in with the password even in the required-Entra mode, for
    /// recovery if sign-in through Azure fails.
    /// </summary>
    public bool BreakGlass
    {
        get => _breakGlass;
        // ShowEntra sets this under _loading, so showing an account does not mark the form dirty.
        set { if (Set(ref _breakGlass, value)) MarkDirty(); }
    }

    /// <summary>Whether the Unlink button is active — only an Entra-bound account of an existing account.</summary>
    public bool CanUnlinkEntra =>
        _entra && _current is { } u && u.AuthSource != UserAuthSource.Rcm && !_isNew;

    private ICommand? _unlinkEntraCommand;
    /// <summary>
    /// Created on first access and guarded by CanUnlinkEntra.
    /// </summary>
    public ICommand UnlinkEntraCommand => _unlinkEntraCommand ??= new RelayCommand(
        UnlinkEntra, () => CanUnlinkEntra);

    /// <summary>
    /// Enables the Entra sections when the server has the feature; the strict mode comes from
    /// the tenant settings and is off when they cannot be read.
    /// </summary>
    private void InitEntra()
    {
        // Entra stays off for local stores and for servers whose reported version lacks the
        // feature.
        if (_db.Store is not ApiConnectionStore api ||
            !Versions.ServerSupportsEntra(api.LastInfo?.Version)) return;
        _entra = true;
        // Strict only when the settings ask for strict assignments and the login mode is not
        // RcmOnly; a read failure leaves it off.
        try
        { _entraStrict = api.GetEntraSettings() is { StrictAssignments: true, Mode: not EntraLoginMode.RcmOnly }; }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException
            or HttpRequestException)
        { _entraStrict = false; }
    }

    private void ShowEntra(AppUser user)
    {
        // Called from ShowCurrent under _loading, so copying the break-glass flag does not count
        // as an edit.
        BreakGlass = user.BreakGlass;
        // These properties are computed from _current and the Entra flags, so each is re-announced
        // after switching accounts.
        foreach (var name in new[] { nameof(IsEntraManaged), nameof(IsAssignmentsEditable),
            nameof(IsRoleEditable), nameof(EntraLoginKindText), nameof(EntraUpnText),
            nameof(IsEntraDisabledBySync), nameof(CanUnlinkEntra) })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// Unlinks the account from Entra ID. The unlink drops unsaved changes of the form,
    /// hence the confirmation and the re-reading of the account.
    /// </summary>
    private void UnlinkEntra()
    {
        // Unlinking needs a server connection and a stored account.
        if (_db.Store is not ApiConnectionStore api || _current is not { } user || _isNew) return;
        if (!Dialogs.Ask(L.F("entraui.users.unlinkQuestion",
            ("login", user.Login), ("upn", user.EntraUpn ?? "—")),
            L.T("entraui.users.header"), true, DialogKind.Warning)) return;
        // A failed unlink shows the server error and leaves the form untouched.
        try { api.UnlinkEntraAccount(user.Id); }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException
            or HttpRequestException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("entraui.users.header"),
                L.F("entraui.users.unlinkFailed", ("error", e.Message)));
            return;
        }
        // The dirty flag is cleared first so the reload and re-read raise no save prompt for edits
        // the fresh copy replaces.
        SetDirty(false);
        // Full reload fetches the account's new state from the server.
        LoadUsers(user.Id);
        // The editor reopens on the fresh copy so the login kind, UPN and managed state reflect
        // the unlink; if the account is no longer listed, the editor keeps the old object.
        if (_users.FirstOrDefault(u => u.Id == user.Id) is { } fresh)
        {
            _current = fresh;
            ShowCurrent(_db.Store.GetUserNodes(fresh.Id));
        }
        Info.Show(InfoBarSeverity.Success, L.T("entraui.users.header"),
            L.F("entraui.users.unlinkDone", ("login", user.Login)));
    }
}
