/*
 * Backs a client card window: it copies one client node's administrative, policy and billing
 * values from the host's tree into bindable properties, tracks edits against a snapshot taken on
 * load, and on save validates the form, writes a new ClientInfo back through the host and reloads.
 * Alongside the form it fills tab lists of the client's predefined items, connections, recent
 * sessions and attachments from the local store. When a server API is present it also reads and
 * writes the client password, an inventory account and owner and review data. ReloadAll is the
 * hub: the constructor calls it, Save calls it with force after a successful write, and otherwise
 * it refuses to run while edits are unsaved. Property setters go through Field, which reruns the
 * snapshot comparison, so reverting an edit by hand clears the dirty state again.
 */
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Input;

using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.UI;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.RemoteTools;
using RDPConnManager.Wpf.ViewModels.Registers;
using RDPConnManager.Wpf.Views;
using RDPConnManager.Wpf.Views.Credentials;

namespace RDPConnManager.Wpf.ViewModels.ClientCard;

/// <summary>
/// Client card — administrative data, predefined-item register, password policy.
/// </summary>
public sealed class ClientCardViewModel : WindowViewModel
{
    /// <summary>
    /// Single gateway to the tree, access checks, local database, audit log and the optional server
    /// API; the card keeps no copy of the node and looks it up through this host every time.
    /// </summary>
    private readonly IMainHost _host;
    /// <summary>
    /// Only the id is held, so Client re-reads the node on each access and yields null once the
    /// node is gone from the tree.
    /// </summary>
    private readonly string _clientId;
    /// <summary>
    /// True only while ReloadAll assigns the fields; MarkDirty returns early then, so loading
    /// stored values never counts as an edit.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set by MarkDirty when the current snapshot differs from _loadedState. It enables SaveCommand
    /// and makes ReloadAll skip unless forced.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Starts true and is set false only by ReloadAll when the client can no longer be found.
    /// </summary>
    private bool _available = true;
    /// <summary>
    /// Cached copies of CanEdit and of CanEdit plus admin rights, taken in ReloadAll; bindings and
    /// command gates read these, so a change in rights shows only after the next reload.
    /// </summary>
    private bool _editable;
    private bool _adminEditable;

    // administrative data
    private string _name = "";
    private string _fullName = "";
    private string _taxId = "";
    private string _address = "";
    private string _phone = "";
    private string _email = "";
    private string _website = "";
    private string _manager = "";
    private string _contract = "";
    private string _supportHours = "";
    private string _systems = "";
    private string _tags = "";
    private string _notes = "";
    private string _accessHours = "";
    private string _recordFps = "";
    private string _hourlyRate = "";
    private string _currency = "";
    private string _roundMinutes = "";
    private string _minimumMinutes = "";
    private string _budgetHours = "";
    /// <summary>
    /// Starts at "80", the same value ParseInt falls back to for BudgetAlertPercent in Save.
    /// </summary>
    private string _budgetAlert = "80";
    /// <summary>
    /// -1 until the first load; the StatusIndex setter ignores negative values and Save clamps with
    /// Math.Max, so a cleared selection is never written as a negative status.
    /// </summary>
    private int _statusIndex = -1;
    private bool _noAiSummaries;
    private bool _requireReason;
    private bool _requireWorkNote;
    private bool _connectOnly;
    private bool _brokerOnly;
    private bool _recordSessions;
    private bool _blockClipboard;
    private bool _blockDrives;
    private bool _blockPrinters;
    private bool _recordingRequired;
    private bool _allowNoNla;
    private bool _requireConnectCode;
    private bool _requireClientPassword;
    private bool _requireEntraMfa;
    /// <summary>
    /// Only whether this is empty enters the snapshot, so typing the first character makes the card
    /// dirty and further characters do not change it again.
    /// </summary>
    private string _newClientPassword = "";
    /// <summary>
    /// Shown as status text, and also compared with the localized "set" text by
    /// ShowClientPasswordCommand to decide whether a stored password exists.
    /// </summary>
    private string _clientPasswordState = "";
    private string _title = "";
    private string _subtitle = "";
    private string _warningText = "";

    /// <summary>
    /// Empty arrays rather than null, so bindings have a list before the first load.
    /// </summary>
    private IReadOnlyList<ConnectionRow> _connections = Array.Empty<ConnectionRow>();
    private IReadOnlyList<AttachmentRow> _attachments = Array.Empty<AttachmentRow>();
    /// <summary>
    /// Replaced by an error header when LoadAttachments fails, and reset to this text on the next
    /// successful load.
    /// </summary>
    private string _attachmentsHeader = L.T("main.card.attachments");

    /// <summary>
    /// Builds option lists and all commands first and calls ReloadAll last, so every command exists
    /// by the time the reload ends with RelayCommand.Refresh.
    /// </summary>
    public ClientCardViewModel(IMainHost host, ConnectionNode client)
    {
        _host = host;
        _clientId = client.Id;

        // StatusIndex is cast directly to and from ClientStatus in ReloadAll and Save, so a
        // position in this list is treated as the enum's integer value.
        var statuses = new EnumDescriptionConverter(typeof(ClientStatus));
        StatusOptions = [.. Enum.GetValues<ClientStatus>().Select(s => statuses.ConvertToString(s)!)];

        var categories = new EnumDescriptionConverter(typeof(ClientItemCategory));
        // Each category gets its own command capturing that category, so choosing a menu entry
        // opens a new item already set to it.
        AddItemOptions = [.. Enum.GetValues<ClientItemCategory>()
            .Select(c => new CategoryOption(categories.ConvertToString(c)!, new RelayCommand(() => AddItem(c))))];

        // The button version needs unsaved edits and rights and closes the card on success; the
        // keyboard version skips those checks because Save itself returns early when there is
        // nothing to save.
        SaveCommand = new RelayCommand(SaveAndClose, () => _dirty && CanEdit);
        SaveKeyCommand = new RelayCommand(() => Save());
        HistoryCommand = new RelayCommand(ShowHistory);
        AddConnectionCommand = new RelayCommand(AddConnection, () => _editable);
        // Calls ReloadAll without force, so a refresh does nothing while edits are unsaved.
        RefreshCommand = new RelayCommand(() => ReloadAll());

        EditItemCommand = new RelayCommand(EditSelected);
        DeleteItemCommand = new RelayCommand(DeleteSelectedItem, () => _editable);
        CopyLoginCommand = new RelayCommand(CopyLogin);
        CopySecretCommand = new RelayCommand(CopySecret);
        ItemHistoryCommand = new RelayCommand(ShowItemHistory);

        // The row arrives as the command parameter from the connection list; its node is handed to
        // the host to connect.
        ConnectCommand = new RelayCommand<ConnectionRow>(row => _host.Connect(row.Node, false));
        RefreshSessionsCommand = new RelayCommand(LoadSessions);
        // Enabled only for an editing admin with an API, and only while the state text equals the
        // "set" text produced by LoadClientPasswordState.
        ShowClientPasswordCommand = new RelayCommand(ShowClientPassword,
            () => CanManageClientPassword && _clientPasswordState == ClientPasswordSet);
        MonitorCommand = new RelayCommand(() => _host.ShowMonitor(_clientId));
        // Enabled only when the selected session has an entry in _recorded.
        PlayRecordingCommand = new RelayCommand(OpenRecording, () => SelectedRecordedSession() is not null);

        // Passing null makes AddAttachments open a file picker; other callers can pass paths
        // directly.
        AddAttachmentCommand = new RelayCommand(() => AddAttachments(null), () => _editable);
        OpenAttachmentCommand = new RelayCommand(() => OpenAttachment(false));
        SaveAttachmentCommand = new RelayCommand(() => OpenAttachment(true));
        DeleteAttachmentCommand = new RelayCommand(DeleteAttachment, () => _editable);
        // The client id goes in as the context argument, so the authenticator feature opens for
        // this client.
        AuthenticatorCommand = new RelayCommand(() =>
            Features.Open("security.authenticator", new FeatureContext(_host, Client, _clientId)));
        ReloadAll();
    }

    /// <summary>
    /// Raised by UpdateHeader and when the dirty state flips, so a host can update the tab caption
    /// and unsaved marker.
    /// </summary>
    public event EventHandler? TitleChanged;
    /// <summary>
    /// Raised only after SaveAndClose gets true from Save, which includes the case where nothing
    /// needed saving.
    /// </summary>
    public event EventHandler? SaveClosed;

    public string ClientId => _clientId;
    public bool IsDirty => _dirty;
    public string ClientGlyph { get; } = NodeVisuals.Glyph("building", "\uE731");

    /// <summary>
    /// Looked up afresh on every access; null after the node has been removed.
    /// </summary>
    private ConnectionNode? Client => _host.Tree.Get(_clientId);
    /// <summary>
    /// Evaluated live, unlike _editable; Save, MarkDirty and the edit paths use this current value.
    /// </summary>
    public bool CanEdit => Client is not null && _host.Access.CanEdit(Client);

    /// <summary>Non-admin with the connect-only document — the server does not send passwords.</summary>
    private bool PasswordsHidden => Client?.Client.ConnectOnlyPasswords == true && !_host.Access.IsAdmin;

    public IReadOnlyList<string> StatusOptions { get; }
    public IReadOnlyList<CategoryOption> AddItemOptions { get; }

    /// <summary>
    /// Set false only when the client no longer exists, which lets the view disable the card.
    /// </summary>
    public bool IsAvailable { get => _available; private set => Set(ref _available, value); }
    public bool IsEditable => _editable;
    public bool IsReadOnly => !_editable;
    /// <summary>
    /// Admin-only fields are editable when the card is editable and the user is an admin;
    /// AccessHoursReadOnly is the inverse for the hours box.
    /// </summary>
    public bool AdminChecksEnabled => _adminEditable;
    public bool AccessHoursReadOnly => !_adminEditable;
    /// <summary>
    /// Depends on _recordSessions, which is why the RecordSessions setter raises a change for this
    /// property too.
    /// </summary>
    public bool RecordFpsEnabled => _editable && _recordSessions;
    public bool HasApi => _host.Api is not null;

    /// <summary>
    /// Needs both an API and a server version that Versions.ServerSupportsEntra accepts; a missing
    /// LastInfo passes a null version.
    /// </summary>
    public bool HasEntra => _host.Api is { } a && Versions.ServerSupportsEntra(a.LastInfo?.Version);

    public string Title { get => _title; private set => Set(ref _title, value); }
    public string Subtitle { get => _subtitle; private set => Set(ref _subtitle, value); }
    public string WarningText { get => _warningText; private set => Set(ref _warningText, value); }

    /// <summary>
    /// Computed, so every place that changes _dirty raises DirtyText explicitly.
    /// </summary>
    public string DirtyText => _dirty ? L.T("main.card.unsaved") : "";

    // administrative data
    public string Name { get => _name; set => Field(ref _name, value); }
    public string FullName { get => _fullName; set => Field(ref _fullName, value); }
    public string TaxId { get => _taxId; set => Field(ref _taxId, value); }
    public string Address { get => _address; set => Field(ref _address, value); }
    public string Phone { get => _phone; set => Field(ref _phone, value); }
    public string Email { get => _email; set => Field(ref _email, value); }
    public string Website { get => _website; set => Field(ref _website, value); }
    public string Manager { get => _manager; set => Field(ref _manager, value); }
    /// <summary>
    /// Negative values are ignored, so a list that loses its selection and reports -1 leaves the
    /// stored index unchanged.
    /// </summary>
    public int StatusIndex { get => _statusIndex; set { if (value >= 0) Field(ref _statusIndex, value); } }
    public string Contract { get => _contract; set => Field(ref _contract, value); }
    public string SupportHours { get => _supportHours; set => Field(ref _supportHours, value); }
    public string Systems { get => _systems; set => Field(ref _systems, value); }
    public string Tags { get => _tags; set => Field(ref _tags, value); }
    public string Notes { get => _notes; set => Field(ref _notes, value); }
    public bool RequireReason { get => _requireReason; set => Field(ref _requireReason, value); }
    public bool RequireWorkNote { get => _requireWorkNote; set => Field(ref _requireWorkNote, value); }
    public bool NoAiSummaries { get => _noAiSummaries; set => Field(ref _noAiSummaries, value); }
    public bool ConnectOnly { get => _connectOnly; set => Field(ref _connectOnly, value); }
    public bool BrokerOnly { get => _brokerOnly; set => Field(ref _brokerOnly, value); }
    /// <summary>
    /// Field returns true only on a real change, and only then is RecordFpsEnabled refreshed.
    /// </summary>
    public bool RecordSessions { get => _recordSessions; set { if (Field(ref _recordSessions, value)) OnPropertyChanged(nameof(RecordFpsEnabled)); } }
    public bool BlockClipboard { get => _blockClipboard; set => Field(ref _blockClipboard, value); }
    public bool BlockDrives { get => _blockDrives; set => Field(ref _blockDrives, value); }
    public bool BlockPrinters { get => _blockPrinters; set => Field(ref _blockPrinters, value); }
    public bool RecordingRequired { get => _recordingRequired; set => Field(ref _recordingRequired, value); }
    public bool AllowNoNla { get => _allowNoNla; set => Field(ref _allowNoNla, value); }
    public bool RequireConnectCode { get => _requireConnectCode; set => Field(ref _requireConnectCode, value); }
    public bool RequireClientPassword { get => _requireClientPassword; set => Field(ref _requireClientPassword, value); }
    public bool RequireEntraMfa { get => _requireEntraMfa; set => Field(ref _requireEntraMfa, value); }
    /// <summary>
    /// Kept in the form only until the next reload, which clears it after a successful save.
    /// </summary>
    public string NewClientPassword { get => _newClientPassword; set => Field(ref _newClientPassword, value); }
    private int _concurrencyIndex;
    /// <summary>Index into the policy list (the first entry means “client default”).</summary>
    public int ConcurrencyIndex { get => _concurrencyIndex; set => Field(ref _concurrencyIndex, Math.Clamp(value, 0, 3)); }
    /// <summary>
    /// Built in enum order, with the plain enum name used when the converter returns null; the
    /// index chosen here is what ConcurrencyIndex stores.
    /// </summary>
    public IReadOnlyList<string> ConcurrencyChoices { get; } = Enum.GetValues<ConcurrencyPolicy>()
        .Select(p => (new EnumDescriptionConverter(typeof(ConcurrencyPolicy)).ConvertToString(p) ?? p.ToString()))
        .ToList();
    /// <summary>
    /// Shown only when the API object reports Supports62.
    /// </summary>
    public bool ShowConcurrency => _host.Api is { Supports62: true };
    /// <summary>
    /// Re-localized on every access, so the comparison in ShowClientPasswordCommand uses the
    /// current language on both sides.
    /// </summary>
    private static string ClientPasswordSet => L.T("main.card.clientPasswordSet");
    private static string CardTitle => L.T("main.tabs.card");
    /// <summary>
    /// Requires an API and admin edit rights as cached at the last reload.
    /// </summary>
    public bool CanManageClientPassword => HasApi && _adminEditable;
    public string ClientPasswordState { get => _clientPasswordState; private set => Set(ref _clientPasswordState, value); }
    public ICommand ShowClientPasswordCommand { get; }
    public string AccessHours { get => _accessHours; set => Field(ref _accessHours, value); }

    // telemetry and billing
    public string RecordFps { get => _recordFps; set => Field(ref _recordFps, value); }
    public string HourlyRate { get => _hourlyRate; set => Field(ref _hourlyRate, value); }
    public string Currency { get => _currency; set => Field(ref _currency, value); }
    public string RoundMinutes { get => _roundMinutes; set => Field(ref _roundMinutes, value); }
    public string MinimumMinutes { get => _minimumMinutes; set => Field(ref _minimumMinutes, value); }
    public string BudgetHours { get => _budgetHours; set => Field(ref _budgetHours, value); }
    public string BudgetAlert { get => _budgetAlert; set => Field(ref _budgetAlert, value); }

    // ---- dirty tracking -----------------------------------------------------

    private bool Field<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Set returns false when the value is unchanged, and then no dirty check runs; the bool is
        // passed on so callers such as RecordSessions can react only to real changes.
        if (!Set(ref field, value, name))
            return false;
        MarkDirty();
        return true;
    }

    /// <summary>Snapshot of the editable fields, compared with the state captured on load.</summary>
    private string FieldsState() => string.Join("\u001F", new[]
    {
        _name, _fullName, _taxId, _address, _phone, _email, _website, _manager,
        _contract, _supportHours, _systems, _tags, _notes, _accessHours,
        _hourlyRate, _recordFps, _roundMinutes, _minimumMinutes, _currency, _budgetHours, _budgetAlert,
        _backupWarnHours, _passwordMaxAge, _passwordOwner,
        _statusIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
        string.Concat(new[]
        {
            _connectOnly, _brokerOnly, _blockClipboard, _blockDrives, _blockPrinters, _recordingRequired,
            _allowNoNla, _requireConnectCode, _requireReason, _requireWorkNote, _recordSessions,
            _requireClientPassword, _newClientPassword.Length > 0, _noAiSummaries, _requireEntraMfa,
        }.Select(b => b ? "1" : "0")),
        _concurrencyIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
    });

    /// <summary>Re-snapshot the baseline after an external edit (tree rename) so switching tabs doesn't ask.</summary>
    public void CaptureLoadedState()
    {
        // With unsaved edits the old baseline stays, so those edits are still measured against the
        // values loaded from storage.
        if (!_dirty)
            _loadedState = FieldsState();
    }

    // ---- predefined items ---------------------------------------------------

    private ICollectionView? _items;
    /// <summary>
    /// Replaced as a whole on each LoadItems with a new view grouped by ItemRow.Group.
    /// </summary>
    public ICollectionView? Items { get => _items; private set => Set(ref _items, value); }
    private ItemRow? _selectedItem;
    /// <summary>
    /// Backs SelectedItem, which the edit, delete, copy and history actions read.
    /// </summary>
    public ItemRow? SelectedItemRow { get => _selectedItem; set => Set(ref _selectedItem, value); }
    private string _itemsBadge = "";

    private int _selectedTabIndex;
    /// <summary>Index of the card's tab — follows a contextual "Find in client".</summary>
    public int SelectedTabIndex { get => _selectedTabIndex; set => Set(ref _selectedTabIndex, value); }

    /// <summary>Selects the tab and the matching row of a contextual "Find in client" query.</summary>
    public void Reveal(string kind, string id, string? entityType = null, string? entityId = null)
    {
        // Tab numbers 1, 2 and 5 are fixed positions of the card's tabs; unknown kinds change
        // nothing. The item lookups go through Items.SourceCollection, so when items failed to
        // load the tab still switches but no row is selected.
        switch (kind)
        {
            case "item":
                SelectedTabIndex = 1;
                if (Items?.SourceCollection is IEnumerable<ItemRow> items
                    && items.FirstOrDefault(r => r.Item.Id == id) is { } row)
                {
                    SelectedItemRow = row;
                    // Opens the item dialog right away instead of only selecting the row.
                    EditSelected();
                }
                break;
            case "attachment":
                SelectedTabIndex = 5;
                // A missing id sets the selection to null, clearing any previous pick.
                SelectedAttachment = Attachments.FirstOrDefault(a => a.Attachment.Id == id);
                break;
            case "note":
                SelectedTabIndex = 2;
                break;
            case "history":
                // Item history is shown only when the entity is an item and its row is in the
                // list; any other case, including an unknown item id, falls back to the client
                // card's history.
                if (entityType == "item" && Items?.SourceCollection is IEnumerable<ItemRow> its
                    && its.FirstOrDefault(r => r.Item.Id == entityId) is { } ir)
                {
                    SelectedTabIndex = 1;
                    SelectedItemRow = ir;
                    ShowItemHistory();
                }
                else
                    HistoryCommand.Execute(null);   // history of the client card
                break;
        }
    }

    /// <summary>
    /// Null when there are no items, rather than "0".
    /// </summary>
    public string ItemsBadge { get => _itemsBadge; private set => Set(ref _itemsBadge, value); }

    public IReadOnlyList<ConnectionRow> Connections { get => _connections; private set => Set(ref _connections, value); }
    private string _connectionsBadge = "";
    public string ConnectionsBadge { get => _connectionsBadge; private set => Set(ref _connectionsBadge, value); }

    private ICollectionView? _sessions;
    public ICollectionView? Sessions { get => _sessions; private set => Set(ref _sessions, value); }
    private SessionRow? _selectedSession;
    /// <summary>
    /// PlayRecordingCommand checks this selection through SelectedRecordedSession.
    /// </summary>
    public SessionRow? SelectedSession { get => _selectedSession; set => Set(ref _selectedSession, value); }
    private string _sessionsBadge = "";
    public string SessionsBadge { get => _sessionsBadge; private set => Set(ref _sessionsBadge, value); }
    private string _sessionsToolTip = "";
    public string SessionsToolTip { get => _sessionsToolTip; private set => Set(ref _sessionsToolTip, value); }
    /// <summary>
    /// Only a change to true reloads the sessions; leaving the tab does nothing.
    /// </summary>
    private bool _sessionsTabSelected;

    /// <summary>Reloaded whenever the Sessions tab is opened.</summary>
    public bool SessionsTabSelected { get => _sessionsTabSelected; set { if (Set(ref _sessionsTabSelected, value) && value) LoadSessions(); } }

    public IReadOnlyList<AttachmentRow> Attachments { get => _attachments; private set => Set(ref _attachments, value); }
    private AttachmentRow? _selectedAttachment;
    public AttachmentRow? SelectedAttachment { get => _selectedAttachment; set => Set(ref _selectedAttachment, value); }
    private string _attachmentsBadge = "";

    /// <summary>
    /// Focus moves to the name field only on request and only after the card content has rendered;
    /// rebuilding the content while the window is not yet active loses the focus.
    /// </summary>
    private bool _focusName;
    /// <summary>
    /// RequestNameFocus sets this false and then true, so a binding sees a change on each request
    /// even if the value was already true.
    /// </summary>
    public bool FocusName { get => _focusName; private set => Set(ref _focusName, value); }
    private bool _focusNameOnLoad;
    private bool _loaded;
    /// <summary>
    /// Before OnLoaded has run, the request is only remembered; OnLoaded replays it once the window
    /// has rendered.
    /// </summary>
    public void RequestNameFocus()
    {
        if (!_loaded)
        {
            _focusNameOnLoad = true;
            return;
        }

        FocusName = false;
        FocusName = true;
    }
    public string AttachmentsBadge { get => _attachmentsBadge; private set => Set(ref _attachmentsBadge, value); }
    public string AttachmentsHeader { get => _attachmentsHeader; private set => Set(ref _attachmentsHeader, value); }

    private bool _focusAccessHours;
    /// <summary>
    /// Save toggles this the same way after an access-hours error, so focus returns to that field
    /// on each failed attempt.
    /// </summary>
    public bool FocusAccessHours { get => _focusAccessHours; private set => Set(ref _focusAccessHours, value); }

    // ---- commands -----------------------------------------------------------

    public ICommand SaveCommand { get; }
    /// <summary>
    /// Set by ApplyOwners and StartReview. A non-null id disables StartReviewCommand and is passed
    /// to the reviews feature so it opens that review.
    /// </summary>
    private string? _openReviewId;

    private ICommand? _knowledgeCallback;
    /// <summary>
    /// Created once on first use; it runs only for a client with a positive Version for which
    /// KnowledgeDenied returns null, and the execute body checks Version again.
    /// </summary>
    public ICommand KnowledgeCommand => _knowledgeCallback ??= new RelayCommand(
        () =>
        {
            var client = Client;
            if (client is { Version: > 0 })
                Features.OpenKnowledge(_host, client);
        },
        () => Client is { Version: > 0 } c && Features.KnowledgeDenied(_host, c) is null);

    private ICommand? _sharedCredentials;
    /// <summary>
    /// Opens the shared credentials dialog for this client, under the same positive-Version
    /// condition.
    /// </summary>
    public ICommand SharedCredentialsCommand => _sharedCredentials ??= new RelayCommand(
        () =>
        {
            var client = Client;
            if (client is { Version: > 0 })
                Dialogs.ShowDialog(new CredentialsWindow(_host, client));
        },
        () => Client is { Version: > 0 });
    public ICommand SaveKeyCommand { get; }
    public ICommand HistoryCommand { get; }
    public ICommand AddConnectionCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand EditItemCommand { get; }
    public ICommand DeleteItemCommand { get; }
    public ICommand CopyLoginCommand { get; }
    public ICommand CopySecretCommand { get; }
    public ICommand ItemHistoryCommand { get; }
    public ICommand ConnectCommand { get; }
    public ICommand RefreshSessionsCommand { get; }
    public ICommand MonitorCommand { get; }
    public ICommand PlayRecordingCommand { get; }
    public ICommand AddAttachmentCommand { get; }
    public ICommand OpenAttachmentCommand { get; }
    public ICommand SaveAttachmentCommand { get; }
    public ICommand DeleteAttachmentCommand { get; }
    public ICommand AuthenticatorCommand { get; }

    public override void OnLoaded()
    {
        // Marks the view as rendered, then handles a focus request made earlier, clearing the flag
        // first so it runs once.
        _loaded = true;
        if (!_focusNameOnLoad) return;
        _focusNameOnLoad = false;
        // the focus target is built after the first layout
        RequestNameFocus();
    }

    private void SaveAndClose()
    {
        // Closing is signalled only when Save returns true; a validation or save failure keeps the
        // card open.
        if (Save())
            SaveClosed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Loads the stored values into form fields. Called on open and on Refresh.
    /// </summary>
    public void ReloadAll(bool force = false)
    {
        // Unless forced, a reload while dirty is skipped entirely, which is how Refresh and
        // ShowHistory avoid wiping edits.
        if (_dirty && !force)
            return;     // never overwrite unsaved edits without asking

        var client = Client;
        // For a missing client only IsAvailable and Title change; the fields keep their last
        // values.
        if (client is null)
        {
            IsAvailable = false;
            Title = L.T("main.card.deleted");
            return;
        }

        // Every setter below goes through Field, and _loading stops each of those calls from
        // marking the card dirty.
        _loading = true;
        var info = client.Client;

        Name = client.Name;
        FullName = info.FullName ?? "";
        TaxId = info.TaxId ?? "";
        // Multi turns stored line endings into CRLF for the text boxes; Save turns them back into
        // LF through Clean.
        Address = Multi(info.Address);
        Phone = info.Phone ?? "";
        Email = info.Email ?? "";
        Website = info.Website ?? "";
        Manager = info.AccountManager ?? "";
        // The enum value becomes the index into StatusOptions directly.
        StatusIndex = (int)info.Status;
        Contract = Multi(info.Contract);
        SupportHours = info.SupportHours ?? "";
        Systems = Multi(info.Systems);
        Tags = info.Tags ?? "";
        Notes = Multi(client.Notes);
        RequireReason = info.RequireConnectReason;
        RequireWorkNote = info.RequireWorkNote;
        NoAiSummaries = info.NoAiSummaries;
        ConnectOnly = info.ConnectOnlyPasswords;
        BrokerOnly = info.BrokerOnly;
        RecordSessions = info.RecordSessions;
        BlockClipboard = info.BlockClipboard;
        BlockDrives = info.BlockDrives;
        BlockPrinters = info.BlockPrinters;
        RecordingRequired = info.RecordingRequired;
        AllowNoNla = info.AllowRdpWithoutNla;
        RequireConnectCode = info.RequireConnectCode;
        RequireClientPassword = info.RequireClientPassword;
        RequireEntraMfa = info.RequireEntraMfa;
        // A null concurrency setting maps to index 0, the "client default" entry.
        ConcurrencyIndex = (int)(info.Concurrency ?? 0);
        // Clears any pending client password, so it cannot be sent again on a later save.
        NewClientPassword = "";
        AccessHours = info.AccessHours ?? "";

        // The stored frame rate goes through SessionRecording.ClampFps before display; Save later
        // clamps typed input to 2..25 with fallback 10.
        var fps = SessionRecording.ClampFps(info.RecordFps);
        RecordFps = fps.ToString(System.Globalization.CultureInfo.CurrentCulture);
        // "0.##" drops trailing zeros, so 12.50 shows as "12.5", or "12,5" in a comma-decimal
        // culture; no rate shows as empty.
        HourlyRate = info.HourlyRate.HasValue ? info.HourlyRate.Value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) : "";
        // A null currency shows as "PLN", and that text is also in the baseline, so saving the
        // card writes "PLN".
        Currency = info.Currency ?? "PLN";
        // These ranges match the ParseInt bounds in Save: 0..240 and 0..480 minutes, and 1..200
        // percent for the budget alert.
        RoundMinutes = Math.Clamp(info.BillingRoundMinutes, 0, 240).ToString(System.Globalization.CultureInfo.CurrentCulture);
        MinimumMinutes = Math.Clamp(info.BillingMinimumMinutes, 0, 480).ToString(System.Globalization.CultureInfo.CurrentCulture);
        BudgetHours = info.MonthlyHoursBudget.HasValue ? info.MonthlyHoursBudget.Value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) : "";
        BudgetAlert = Math.Clamp(info.BudgetAlertPercent, 1, 200).ToString(System.Globalization.CultureInfo.CurrentCulture);
        BackupWarnHours = BackupWarnHoursText(info.BackupWarnHours);
        PasswordMaxAge = PasswordMaxAgeText(info.PasswordMaxAgeDays);
        PasswordOwner = info.PasswordOwnerLogin ?? "";

        // Order matters: loading ends and _dirty is cleared before the baseline snapshot, which
        // has to see the fully loaded values.
        _loading = false;
        _dirty = false;
        _loadedState = FieldsState();
        OnPropertyChanged(nameof(DirtyText));

        // Rights are cached here and the computed properties that read them are raised in one
        // loop, since none of them have setters.
        _editable = CanEdit;
        _adminEditable = _editable && _host.Access.IsAdmin;
        foreach (var p in new[] { nameof(IsEditable), nameof(IsReadOnly), nameof(AdminChecksEnabled), nameof(AccessHoursReadOnly), nameof(RecordFpsEnabled), nameof(CanManageClientPassword) })
            OnPropertyChanged(p);
        // Server-backed parts load first, then the header and the local lists; the final Refresh
        // re-checks every command's CanExecute against the new state.
        LoadClientPasswordState();
        LoadInventoryAccount();
        LoadOwners();
        UpdateHeader();
        LoadItems();
        LoadConnections();
        LoadSessions();
        LoadAttachments();
        RelayCommand.Refresh();
    }

    /// <summary>
    /// Null becomes an empty string, so the text boxes never bind null.
    /// </summary>
    private static string Multi(string? text) =>
        (text ?? "").ReplaceLineEndings("\r\n");

    /// <summary>
    /// Blank or whitespace-only text becomes null, otherwise it is trimmed with LF endings; for
    /// example "  a\r\nb " becomes "a\nb".
    /// </summary>
    private static string? Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        return text.Trim().ReplaceLineEndings("\n");
    }

    /// <summary>
    /// Built from the stored node, not from the form, so the header shows the last saved state
    /// while edits are pending.
    /// </summary>
    private void UpdateHeader()
    {
        var client = Client;
        if (client is null)
            return;

        Title = client.Name;
        var info = client.Client;
        // Empty parts are dropped; with a full name "F", a tax id and an email but no phone, the
        // subtitle reads "F  •  <tax id text>  •  <email>".
        var parts = new[] { info.FullName, string.IsNullOrEmpty(info.TaxId) ? null : L.F("main.card.taxId", ("id", info.TaxId)), info.Phone, info.Email }
            .Where(p => !string.IsNullOrWhiteSpace(p));
        // The status prefix appears only for non-active clients, in square brackets followed by
        // two spaces.
        var status = info.Status == ClientStatus.Active ? ""
            : $"[{new EnumDescriptionConverter(typeof(ClientStatus)).ConvertToString(info.Status)}]  ";
        // The read-only suffix uses the live CanEdit.
        Subtitle = status + string.Join("  •  ", parts) + (CanEdit ? "" : $"   {L.T("main.card.readOnlySuffix")}");
        OnPropertyChanged(nameof(DirtyText));
        TitleChanged?.Invoke(this, EventArgs.Empty);
    }

    private string _loadedState = "";

    /// <summary>
    /// Compares the whole snapshot with the baseline, so an edit typed back to its loaded value
    /// clears the dirty state; events are raised only when the state flips.
    /// </summary>
    private void MarkDirty()
    {
        // A card without edit rights never becomes dirty, whatever the bindings write.
        if (_loading || !CanEdit)
            return;
        var dirty = FieldsState() != _loadedState;
        if (dirty == _dirty)
            return;
        _dirty = dirty;
        OnPropertyChanged(nameof(DirtyText));
        RelayCommand.Refresh();
        TitleChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Unparseable text returns the fallback, and parsed text is clamped. For example ("500", 0,
    /// 240, 0) gives 240 and ("abc", 0, 240, 0) gives 0; NumberStyles.Integer rejects group
    /// separators, so "1 000" also gives the fallback.
    /// </summary>
    private static int ParseInt(string text, int min, int max, int fallback) =>
        int.TryParse(text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out var value)
            ? Math.Clamp(value, min, max) : fallback;

    /// <summary>Returns false when validation stops the save.</summary>
    public bool Save()
    {
        var client = Client;
        // Nothing to save counts as success, which lets SaveAndClose close a clean card.
        if (client is null || !_dirty || !CanEdit)
            return true;

        // Checks run in order: name, then access hours, then the server-side client password, and
        // only after all of them the local write.
        if (string.IsNullOrWhiteSpace(_name))
        {
            Dialogs.Warning(L.T("main.card.nameRequired"), CardTitle);
            return false;
        }
        // The parsed hours are discarded; what gets stored is the cleaned text.
        if (!ClientPolicy.TryParseHours(_accessHours, out _, out var hoursError))
        {
            Dialogs.Warning(L.F("main.card.accessHoursError", ("error", hoursError)), CardTitle);
            FocusAccessHours = false;
            FocusAccessHours = true;
            return false;
        }

        if (CanManageClientPassword && _newClientPassword.Length > 0 && _host.Api is { } api)
        {
            // a failing write must not leave local fields half-updated — save then fails too
            try
            {
                api.SetClientPassword(client.Id, _newClientPassword);
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
            {
                Dialogs.Warning(L.F("main.card.clientPasswordError", ("error", ex.Message)), CardTitle);
                return false;
            }
        }

        client.Name = _name.Trim();
        // A fresh ClientInfo built from the form replaces the node's Client. Negative status
        // becomes 0, concurrency index 0 becomes null, and money and budget values have spaces
        // removed and must be positive, so "1 250,50" in a comma-decimal culture gives 1250.50
        // while "0" gives null. Currency is upper-cased.
        client.Client = new ClientInfo
        {
            FullName = Clean(_fullName),
            TaxId = Clean(_taxId),
            Address = Clean(_address),
            Phone = Clean(_phone),
            Email = Clean(_email),
            Website = Clean(_website),
            AccountManager = Clean(_manager),
            Status = (ClientStatus)Math.Max(0, _statusIndex),
            Contract = Clean(_contract),
            SupportHours = Clean(_supportHours),
            Systems = Clean(_systems),
            Tags = Clean(_tags),
            RequireConnectReason = _requireReason,
            RequireWorkNote = _requireWorkNote,
            NoAiSummaries = _noAiSummaries,
            ConnectOnlyPasswords = _connectOnly,
            BrokerOnly = _brokerOnly,
            RecordSessions = _recordSessions,
            BlockClipboard = _blockClipboard,
            BlockDrives = _blockDrives,
            BlockPrinters = _blockPrinters,
            RecordingRequired = _recordingRequired,
            AllowRdpWithoutNla = _allowNoNla,
            RequireConnectCode = _requireConnectCode,
            RequireClientPassword = _requireClientPassword,
            RequireEntraMfa = _requireEntraMfa,
            Concurrency = _concurrencyIndex == 0 ? null : (ConcurrencyPolicy)_concurrencyIndex,
            AccessHours = Clean(_accessHours),
            RecordFps = ParseInt(_recordFps, 2, 25, 10),
            HourlyRate = decimal.TryParse(_hourlyRate.Trim().Replace(" ", ""), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var rate) && rate > 0 ? rate : null,
            Currency = Clean(_currency)?.ToUpperInvariant(),
            BillingRoundMinutes = ParseInt(_roundMinutes, 0, 240, 0),
            BillingMinimumMinutes = ParseInt(_minimumMinutes, 0, 480, 0),
            MonthlyHoursBudget = decimal.TryParse(_budgetHours.Trim().Replace(" ", ""), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var budget) && budget > 0 ? budget : null,
            BudgetAlertPercent = ParseInt(_budgetAlert, 1, 200, 80),
            BackupWarnHours = ParseBackupWarnHours(_backupWarnHours),
            PasswordMaxAgeDays = ParsePasswordMaxAge(_passwordMaxAge),
            PasswordOwnerLogin = Clean(_passwordOwner),
        };
        // Blank notes are stored as null, other notes with LF endings and without trimming.
        client.Notes = string.IsNullOrWhiteSpace(_notes) ? null : _notes.ReplaceLineEndings("\n");

        // SaveNode returning false leaves _dirty set and the form untouched, so the user can retry
        // or copy the edits.
        if (!_host.SaveNode(client))
            return false;   // conflict with another client — dropping the edit silently would lose data
        // _dirty is cleared first and the reload is forced, so the fields, baseline and lists are
        // rebuilt from what was stored.
        _dirty = false;
        ReloadAll(force: true);
        return true;
    }

    private void LoadClientPasswordState()
    {
        // Without admin edit rights or an API the state text is empty, which also keeps
        // ShowClientPasswordCommand disabled.
        if (!CanManageClientPassword || _host.Api is not { } api)
        {
            ClientPasswordState = "";
            return;
        }
        try
        {
            // Sets either the "set" text, which ShowClientPasswordCommand compares against, or the
            // "not set" text.
            ClientPasswordState = api.HasClientPassword(_clientId) ? ClientPasswordSet : L.T("main.card.clientPasswordNotSet");
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            // On a server error the text carries the message, and the show command stays disabled
            // because the text no longer equals the "set" text.
            ClientPasswordState = L.F("main.card.clientPasswordStateFailed", ("error", ex.Message));
        }
        // The show command's gate depends on the text just set, so CanExecute is re-checked here.
        RelayCommand.Refresh();
    }

    private void ShowClientPassword()
    {
        if (_host.Api is not { } api)
            return;
        try
        {
            // A null password from the server shows nothing; the name is read from the live node.
            if (api.GetClientPassword(_clientId) is { } password)
                Dialogs.Info(L.F("main.card.clientPasswordShow", ("client", Client?.Name), ("password", password)), L.T("main.card.clientPasswordTitle"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            Dialogs.Warning(L.F("main.card.clientPasswordShowFailed", ("error", ex.Message)), CardTitle);
        }
    }

    private void ShowHistory()
    {
        if (Client is not { } client)
            return;
        // After the history window closes the card reloads, which applies only when no edits are
        // pending.
        _host.ShowNodeHistory(client);
        ReloadAll();
    }

    private void AddConnection()
    {
        // Delegates to the host; the Connections list is rebuilt only on the next reload.
        if (Client is { } client)
            _host.AddConnectionTo(client);
    }

    // ---- predefined items ---------------------------------------------------

    private void LoadItems()
    {
        List<ClientItem> items;
        try
        {
            // A failed read puts the error into WarningText and leaves the previous Items view in
            // place.
            items = _host.Db.Store.GetClientItems(_clientId);
        }
        catch (Exception ex)
        {
            WarningText = L.F("main.card.itemsLoadFailed", ("error", ex.Message));
            return;
        }

        // The selected id is kept so the same item can be selected again in the rebuilt rows; if
        // it has gone, the selection becomes null.
        var previous = _selectedItem?.Item.Id;
        var converter = new EnumDescriptionConverter(typeof(ClientItemCategory));
        // Rows are sorted by the category's integer value, so groups follow enum order. A key mark
        // prefixes titles with a stored secret, the Description column shows only the first line,
        // and the full description becomes the tooltip.
        var rows = items.OrderBy(i => (int)i.Category)
            .Select(i => new ItemRow(
                i, (string.IsNullOrEmpty(i.SecretEnc) ? "" : "🔑 ") + i.Title,
                i.Login ?? "", i.Address ?? "", i.Phone ?? "", i.Email ?? "", i.ValidUntil ?? "",
                (i.Description ?? "").Split('\n', 2)[0],
                converter.ConvertToString(i.Category) ?? i.Category.ToString(),
                i.Description, i.ExpiresSoon))
            .ToList();

        Items = Grouped(rows, nameof(ItemRow.Group));
        SelectedItemRow = rows.FirstOrDefault(r => r.Item.Id == previous);
        ItemsBadge = items.Count > 0 ? items.Count.ToString() : null;

        // The expiry count replaces whatever WarningText held before, including a previous load
        // error or the copy notice.
        var expiring = items.Count(i => i.ExpiresSoon);
        WarningText = expiring == 0 ? "" : L.N("main.card.itemsExpiring", expiring);
    }

    /// <summary>
    /// Groups rows by the named property; LoadItems and LoadSessions both use it.
    /// </summary>
    private static ListCollectionView Grouped<T>(List<T> rows, string groupProperty)
    {
        var view = new ListCollectionView(rows);
        view.GroupDescriptions.Add(new PropertyGroupDescription(groupProperty));
        return view;
    }

    private ClientItem? SelectedItem => _selectedItem?.Item;

    private void AddItem(ClientItemCategory category)
    {
        // The dialog edits this new object in place; on cancel it is simply dropped.
        var item = new ClientItem { ClientId = _clientId, Category = category };
        if (Dialogs.ShowDialog(new ClientItemWindow(item, _host.Db.Crypto, readOnly: false, false)) != true)
            return;
        SaveItem(item);
    }

    private void EditSelected()
    {
        if (SelectedItem is not { } item)
            return;
        // The dialog works on a copy, so cancelling leaves the listed item unchanged. It is
        // read-only without edit rights, hides passwords in connect-only mode, and each reveal of
        // the secret is written to the audit log.
        var copy = item.Copy();
        var window = new ClientItemWindow(copy, _host.Db.Crypto, readOnly: !CanEdit, PasswordsHidden);
        window.SecretRevealed += (_, _) => _host.Db.Audit("secret.reveal", _clientId, Client?.Name + ": " + copy.Title);
        if (Dialogs.ShowDialog(window) != true)
            return;
        SaveItem(copy);
    }

    /// <summary>
    /// A conflict shows who changed the item and when, and any other error shows a generic message.
    /// The list reloads either way, so it always shows what is actually stored.
    /// </summary>
    private void SaveItem(ClientItem item)
    {
        try
        {
            _host.Db.Store.SaveClientItem(item);
        }
        catch (ConcurrencyException ex)
        {
            Dialogs.Warning(L.F("main.card.itemConflict", ("error", ex.Message), ("who", WhoWhen(ex))), CardTitle);
        }
        catch (Exception ex)
        {
            Dialogs.Error(L.F("main.card.itemSaveFailed", ("error", ex.Message)), CardTitle);
        }
        LoadItems();
    }

    /// <summary>
    /// For a deleted record only the empty text is returned. Otherwise ModifiedAt is parsed as
    /// round-trip time and shown in local "yyyy-MM-dd HH:mm", or left empty when it does not parse.
    /// </summary>
    public static string WhoWhen(ConcurrencyException ex) =>
        ex.Deleted
            ? ""
            : L.F("main.card.changedBy", ("who", ex.ModifiedBy),
                ("at", DateTime.TryParse(ex.ModifiedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var at)
                    ? at.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : ""));

    private void DeleteSelectedItem()
    {
        // Both the selection and the live rights are checked again, since the command gate uses
        // the cached _editable.
        if (SelectedItem is not { } item || !CanEdit)
            return;
        if (!Dialogs.Ask(L.F("main.card.itemDeleteQuestion", ("title", item.Title)), CardTitle, destructive: true))
            return;
        try
        {
            _host.Db.Store.DeleteClientItem(item);
        }
        catch (Exception ex)
        {
            Dialogs.Error(L.F("main.card.deleteFailed", ("error", ex.Message)), CardTitle);
        }
        LoadItems();
    }

    private void CopyLogin()
    {
        // Copies only a non-empty login.
        if (SelectedItem?.Login is { Length: > 0 } login)
            SecretClipboard.SetText(login);
    }

    private void CopySecret()
    {
        if (SelectedItem is not { } item)
            return;
        // In connect-only mode for a non-admin the user gets an explanation instead of a copy.
        if (PasswordsHidden)
        {
            // connect-only: the password never reaches this client machine
            Dialogs.Info(L.T("main.card.connectOnlyInfo"), CardTitle);
            return;
        }
        // The ciphertext comes from the host for this item rather than from the row's own field;
        // an empty result copies nothing.
        var ciphertext = _host.ItemSecretEnc(item);
        if (string.IsNullOrEmpty(ciphertext))
            return;
        string plain;
        try
        {
            // A decryption failure shows an error and copies nothing.
            plain = _host.Db.Crypto.Decrypt(ciphertext);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            Dialogs.Error(L.T("main.card.decryptFailed"), CardTitle);
            return;
        }
        // The audit entry and the notice are written only after SecretClipboard reports that the
        // copy succeeded; the notice reuses the warning line.
        if (!SecretClipboard.CopySecret(plain))
            return;
        _host.Db.Audit("secret.copy", _clientId, Client?.Name + ": " + item.Title);
        WarningText = L.T("main.card.passwordCopied");
    }

    private void ShowItemHistory()
    {
        if (SelectedItem is not { } item)
            return;
        // The history feature receives "item:" plus the id as its context key, and the items
        // reload afterwards.
        Features.Open("reports.history", new FeatureContext(_host, Client, "item:" + item.Id));
        LoadItems();
    }

    // ---- connections --------------------------------------------------------

    private void LoadConnections()
    {
        var client = Client;
        if (client is null)
            return;
        var tree = _host.Tree;
        // Covers the client node and all of its descendants that are not folders and that the user
        // can access, sorted case-insensitively by tree path.
        var all = tree.DescendantsAndSelf(client)
            .Where(n => !n.IsFolder && _host.Access.HasAccess(n))
            .ToList();
        Connections = all.OrderBy(tree.PathOf, StringComparer.CurrentCultureIgnoreCase)
            .Select(n =>
            {
                var folder = tree.Get(tree.EffectiveParentId(n));
                // The default RDP port 3389 is left out of the host column: host "srv" with port
                // 3389 shows "srv", with port 3390 it shows "srv:3390". The folder column is the
                // path of the effective parent, and notes show their first line only.
                return new ConnectionRow(n, n.Name, n.Port == 3389 ? n.Host ?? "" : $"{n.Host}:{n.Port}",
                    folder is null ? "" : tree.PathOf(folder), (n.Notes ?? "").Split('\n', 2)[0]);
            })
            .ToList();
        ConnectionsBadge = all.Count > 0 ? all.Count.ToString() : null;
    }

    private void LoadSessions()
    {
        List<SessionInfo> sessions;
        try
        {
            // Sessions from the last 7 days for this client, plus active ones not already in that
            // set, matched by id so none appears twice.
            sessions = _host.Db.Store.GetSessionsSince(DateTime.UtcNow.AddDays(-7), _clientId);
            // …plus sessions still open — a console that has been connected longer than a week
            // must not disappear from the client card
            var known = sessions.Select(s => s.Id).ToHashSet();
            sessions.AddRange(_host.Db.Store.GetActiveSessions()
                .Where(s => s.ClientId == _clientId && !known.Contains(s.Id)));
        }
        catch (Exception ex)
        {
            WarningText = L.F("main.card.sessionsLoadFailed", ("error", ex.Message));
            return;
        }

        try
        {
            // A failed read of recordings gives an empty map without a warning: no recording
            // column text, and PlayRecordingCommand stays disabled.
            _recorded = _host.Db.Store.GetRecordedSessions(DateTime.UtcNow.AddDays(-7));
        }
        catch (Exception)
        {
            _recorded = new Dictionary<string, int>();
        }

        // Active sessions come first, then newest start. The Recording column shows a mark and the
        // recorded length for sessions found in _recorded.
        var rows = sessions.OrderByDescending(s => s.IsActive).ThenByDescending(s => s.StartedLocal)
            .Select(s => new SessionRow(s, s.UserLabel, s.NodeName, s.RdpUser ?? "", s.Machine ?? "",
                s.StartedLocal.ToString("yyyy-MM-dd HH:mm"), SessionInfo.FormatDuration(s.Duration),
                s.IsActive ? L.T("main.card.sessionActive") : L.F("main.card.sessionEnded", ("at", s.EndedLocal ?? s.LastSeenLocal)),
                _recorded.TryGetValue(s.Id, out var seconds) ? "⏺ " + SessionInfo.FormatDuration(TimeSpan.FromSeconds(seconds)) : "",
                s.IsActive ? L.T("main.card.sessionsGroupActive") : L.T("main.card.sessionsGroupRecent"),
                s.Host + "  •  " + (s.Mode == "mstsc" ? "mstsc" : L.T("main.card.sessionModeTab")), s.IsActive))
            .ToList();

        // The selection is cleared before the view is replaced, so it never points at a row from
        // the old view.
        SelectedSession = null;
        Sessions = Grouped(rows, nameof(SessionRow.Group));
        var active = sessions.Count(s => s.IsActive);
        // The badge counts only active sessions; null hides the count when there are none.
        SessionsBadge = active > 0 ? active.ToString() : null;
        SessionsToolTip = active > 0 ? L.F("main.card.sessionsActiveTip", ("count", active)) : null;
        RelayCommand.Refresh();
    }

    /// <summary>Session id → recording length in seconds, for the card list.</summary>
    private Dictionary<string, int> _recorded = new();

    private SessionInfo? SelectedRecordedSession() =>
        _selectedSession is { } s && _recorded.ContainsKey(s.Session.Id) ? s.Session : null;

    private void OpenRecording()
    {
        if (SelectedRecordedSession() is not { } session)
            return;
        // Opens the recording report with both the session id and the session itself, then reloads
        // the list.
        Features.Open("reports.recording", new FeatureContext(_host, Client, session.Id, session));
        LoadSessions();
    }

    // ---- attachments --------------------------------------------------------

    private void LoadAttachments()
    {
        try
        {
            // On failure only the header changes to the error text; the previous list and badge
            // stay.
            var attachments = _host.Db.Store.GetAttachments(_clientId);
            Attachments = attachments.Select(a => new AttachmentRow(a, a.FileName, Attachment.FormatSize(a.Size),
                a.Description ?? "", a.AddedBy + ", " + (DateTime.TryParse(a.AddedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d.ToLocalTime().ToString("yyyy-MM-dd") : ""))).ToList();
            AttachmentsHeader = L.T("main.card.attachments");
            AttachmentsBadge = attachments.Count == 0 ? null : attachments.Count.ToString();
        }
        catch (Exception)
        {
            AttachmentsHeader = L.T("main.card.attachmentsError");
        }
    }

    /// <summary>
    /// Rights are checked here as well, since callers other than the command can reach it. Paths
    /// that do not exist are skipped silently, and each remaining file is checked, described and
    /// stored on its own, so one failure does not stop the rest.
    /// </summary>
    public void AddAttachments(string[]? files)
    {
        if (!CanEdit)
            return;
        if (files is null)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = L.T("main.card.attachFilesTitle"), Multiselect = true };
            if (dialog.ShowDialog(Dialogs.Owner) != true)
                return;
            files = dialog.FileNames;
        }
        foreach (var path in files.Where(File.Exists))
        {
            // The size is read before the type check, for each existing file.
            var size = new FileInfo(path).Length;
            if (!AttachmentPolicy.IsAllowed(path))
            {
                Dialogs.Warning(L.F("main.card.attachmentTypeNotAllowed",
                    ("file", Path.GetFileName(path)), ("types", AttachmentPolicy.AllowedList)), L.T("main.card.attachments"));
                continue;
            }
            // The limit is 25 MiB, 26,214,400 bytes; a larger file gets a warning with both sizes
            // and is skipped.
            if (size > 25 * 1024 * 1024)
            {
                Dialogs.Warning(L.F("main.card.attachmentTooLarge",
                    ("file", Path.GetFileName(path)), ("size", Attachment.FormatSize(size)), ("limit", Attachment.FormatSize(25 * 1024 * 1024))), L.T("main.card.attachments"));
                continue;
            }
            // Asked once per accepted file; an empty answer is stored as a null description.
            var description = Dialogs.Prompt(L.T("main.card.attachmentDescriptionTitle"), L.F("main.card.attachmentDescriptionPrompt", ("file", Path.GetFileName(path))));
            try
            {
                _host.Db.Store.AddAttachment(new Attachment
                {
                    ClientId = _clientId,
                    FileName = Path.GetFileName(path),
                    Description = string.IsNullOrEmpty(description) ? null : description,
                }, File.ReadAllBytes(path));
                // The audit entry is written only after the store accepted the file.
                _host.Db.Audit("attachment.add", _clientId, Client?.Name + ": " + Path.GetFileName(path));
            }
            catch (Exception ex)
            {
                Dialogs.Error(L.F("main.card.attachmentAddFailed", ("error", ex.Message)), L.T("main.card.attachments"));
            }
        }
        LoadAttachments();
    }

    /// <summary>
    /// A disallowed type is always saved rather than opened, and opening an archive needs
    /// confirmation. Missing data throws FileNotFoundException, which the catch below shows as an
    /// error.
    /// </summary>
    private void OpenAttachment(bool saveAs)
    {
        if (SelectedAttachment is not { } row)
            return;
        var attachment = row.Attachment;
        var fileName = Path.GetFileName(attachment.FileName);
        // a disallowed file type is saved instead of opened
        if (!saveAs && !AttachmentPolicy.IsAllowed(fileName))
        {
            Dialogs.Warning(L.F("main.card.attachmentUnsafeType", ("file", fileName)), L.T("main.card.attachments"));
            saveAs = true;
        }
        else if (!saveAs && AttachmentPolicy.IsArchive(fileName)
            && !Dialogs.Ask(L.F("main.card.attachmentArchiveQuestion", ("file", fileName)), L.T("main.card.attachments"), destructive: true))
            return;
        try
        {
            var data = _host.Db.Store.GetAttachmentData(attachment.Id)
                ?? throw new FileNotFoundException(L.T("main.card.attachmentMissing"));
            if (saveAs)
            {
                var dialog = new Microsoft.Win32.SaveFileDialog { FileName = fileName };
                if (dialog.ShowDialog(Dialogs.Owner) != true)
                    return;
                // Written through SafeFileOpen.WriteMarked rather than a plain file write.
                SafeFileOpen.WriteMarked(dialog.FileName, data);
            }
            else
            {
                // Opened from a temp copy; when OpenMarked returns false the same unsafe-type
                // warning is shown.
                var path = SafeFileOpen.TempCopyPath("zalaczniki", fileName);
                File.WriteAllBytes(path, data);
                if (!SafeFileOpen.OpenMarked(path))
                    Dialogs.Warning(L.F("main.card.attachmentUnsafeType", ("file", fileName)), L.T("main.card.attachments"));
            }
        }
        catch (Exception ex)
        {
            Dialogs.Error(ex.Message, L.T("main.card.attachments"));
        }
    }

    private void DeleteAttachment()
    {
        // The live rights are checked because the command gate uses the cached _editable.
        if (!CanEdit || SelectedAttachment is not { } row)
            return;
        var attachment = row.Attachment;
        if (!Dialogs.Ask(L.F("main.card.attachmentDeleteQuestion", ("file", attachment.FileName)), L.T("main.card.attachments"), destructive: true))
            return;
        try
        {
            // The audit entry follows only a successful delete; the list reloads in both cases.
            _host.Db.Store.DeleteAttachment(attachment.Id);
            _host.Db.Audit("attachment.delete", _clientId, Client?.Name + ": " + attachment.FileName);
        }
        catch (Exception ex)
        {
            Dialogs.Error(ex.Message, L.T("main.card.attachments"));
        }
        LoadAttachments();
    }

    // ---- inventory account --------------------------------------------------

    public bool CanManageInventoryAccount =>
        HasApi && _host.Access.IsAdmin && Client is { IsClient: true };

    /// <summary>
    /// These setters turn null into an empty string, so the string checks in SaveInventoryAccount
    /// never meet null.
    /// </summary>
    public string InventoryAccountUser { get => _invUser; set => Set(ref _invUser, value ?? ""); }
    public string InventoryAccountDomain { get => _invDomain; set => Set(ref _invDomain, value ?? ""); }
    public string InventoryAccountPassword { get => _invPassword; set => Set(ref _invPassword, value ?? ""); }
    public bool InventoryAccountHttps { get => _invHttps; set => Set(ref _invHttps, value); }
    public string InventoryAccountState { get => _invState; private set => Set(ref _invState, value); }
    public string? InventoryAccountTestResult { get => _invTestResult; private set => Set(ref _invTestResult, value); }

    public IReadOnlyList<InventoryHostChoice> InventoryAccountHosts { get => _invHosts; private set => Set(ref _invHosts, value); }

    public InventoryHostChoice? InventoryAccountHost
    {
        get => _invHost;
        set => Set(ref _invHost, value);
    }

    public bool InventoryAccountBusy
    {
        get => _invBusy;
        // A change in the busy flag re-checks the commands, which all require it to be false.
        private set { if (Set(ref _invBusy, value)) RelayCommand.Refresh(); }
    }

    /// <summary>
    /// _invExists reflects the last ApplyInventoryAccount; it gates delete and test and decides
    /// whether a password is required on save.
    /// </summary>
    private string _invUser = "", _invDomain = "", _invPassword = "", _invState = "";
    private bool _invHttps, _invExists, _invBusy;
    private string? _invTestResult;
    private IReadOnlyList<InventoryHostChoice> _invHosts = Array.Empty<InventoryHostChoice>();
    private InventoryHostChoice? _invHost;
    private ICommand? _invSave, _invDelete, _invTest, _invScript;

    public ICommand SaveInventoryAccountCommand => _invSave ??= new RelayCommand(
        SaveInventoryAccount, () => CanManageInventoryAccount && !_invBusy);
    public ICommand DeleteInventoryAccountCommand => _invDelete ??= new RelayCommand(
        DeleteInventoryAccount, () => CanManageInventoryAccount && _invExists && !_invBusy);
    public ICommand TestInventoryAccountCommand => _invTest ??= new RelayCommand(
        () => _ = TestInventoryAccountAsync(), () => CanManageInventoryAccount && _invExists && !_invBusy && _invHost is not null);
    public ICommand InventoryHostScriptCommand => _invScript ??= new RelayCommand(
        ShowHostScript, () => CanManageInventoryAccount);

    private void LoadInventoryAccount()
    {
        // Raised first because CanManageInventoryAccount is computed from the live client and
        // rights. The password and test result are cleared on every reload, even when the section
        // is hidden.
        OnPropertyChanged(nameof(CanManageInventoryAccount));
        InventoryAccountTestResult = null;
        InventoryAccountPassword = "";
        if (!CanManageInventoryAccount || _host.Api is not { } api)
            return;

        var client = Client!;
        // Offers the client and its descendants for which RemoteToolsAccess.NotApplicable returns
        // null, sorted by name; the current pick stays if its node is still listed, otherwise the
        // first entry is taken, or null when the list is empty.
        InventoryAccountHosts = _host.Tree.DescendantsAndSelf(client)
            .Where(n => RemoteToolsAccess.NotApplicable(n) is null)
            .OrderBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(n => new InventoryHostChoice(n.Id, n.Name))
            .ToList();
        if (_invHost is null || InventoryAccountHosts.All(h => h.NodeId != _invHost.NodeId))
            InventoryAccountHost = InventoryAccountHosts.FirstOrDefault();

        try
        {
            ApplyInventoryAccount(api.GetInventoryAccount(_clientId));
        }
        catch (InvalidOperationException ex) when (ApiErrors.IsUnknownMethod(ex))
        {
            // When the server does not know the method, the host list is emptied and no account is
            // assumed, which disables delete and test.
            InventoryAccountHosts = Array.Empty<InventoryHostChoice>();
            _invExists = false;
            InventoryAccountState = L.F("remote.invAccount.stateFailed", ("error", ex.Message));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
        {
            // Other errors keep the host list and the previous _invExists and only show the
            // message.
            InventoryAccountState = L.F("remote.invAccount.stateFailed", ("error", ex.Message));
        }
        RelayCommand.Refresh();
    }

    private void ApplyInventoryAccount(InventoryAccount? account)
    {
        // Null means no account: fields are emptied and the "none" state is shown. Otherwise the
        // state names the account, who updated it (or "?") and when, in local short time (or "?"
        // when the time does not parse).
        _invExists = account is not null;
        InventoryAccountUser = account?.Username ?? "";
        InventoryAccountDomain = account?.Domain ?? "";
        InventoryAccountHttps = account?.Https ?? false;
        InventoryAccountState = account is null
            ? L.T("remote.invAccount.stateNone")
            : L.F("remote.invAccount.stateSet", ("account", account.Account), ("by", account.UpdatedBy ?? "?"),
                ("at", InventoryStatus.ParseUtc(account.UpdatedAt)?.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? "?"));
        RelayCommand.Refresh();
    }

    private void SaveInventoryAccount()
    {
        if (_host.Api is not { } api) return;
        // A username is required; spaces alone count as empty.
        if (_invUser.Trim().Length == 0)
        {
            Dialogs.Warning(L.T("remote.invAccount.usernameRequired"), L.T("remote.invAccount.title"));
            return;
        }
        // a password is required only when the account is first created
        if (!_invExists && _invPassword.Length == 0)
        {
            Dialogs.Warning(L.T("remote.invAccount.passwordRequired"), L.T("remote.invAccount.title"));
            return;
        }
        try
        {
            // An empty password field is sent as null; username and domain are trimmed first.
            ApplyInventoryAccount(api.SetInventoryAccount(_clientId, _invUser.Trim(), _invDomain.Trim(), _invPassword.Length == 0 ? null : _invPassword, _invHttps));
            InventoryAccountPassword = "";      // the stored value stays on the server only
            InventoryAccountTestResult = L.T("remote.invAccount.saved");
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
        {
            Dialogs.Warning(L.F("remote.invAccount.saveFailed", ("error", ex.Message)), L.T("remote.invAccount.title"));
        }
    }

    private void DeleteInventoryAccount()
    {
        if (_host.Api is not { } api) return;
        if (!Dialogs.Ask(L.F("remote.invAccount.deleteQuestion", ("client", Client?.Name)), L.T("remote.invAccount.title"), destructive: true))
            return;
        try
        {
            // The local state is cleared only after the server call succeeds.
            api.DeleteInventoryAccount(_clientId);
            ApplyInventoryAccount(null);
            InventoryAccountPassword = "";
            InventoryAccountTestResult = null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
        {
            Dialogs.Warning(L.F("remote.invAccount.deleteFailed", ("error", ex.Message)), L.T("remote.invAccount.title"));
        }
    }

    private async Task TestInventoryAccountAsync()
    {
        if (_host.Api is not { } api || _invHost is not { } target) return;
        // The busy flag disables the other inventory commands until the finally block resets it,
        // also after an error.
        InventoryAccountBusy = true;
        InventoryAccountTestResult = L.F("remote.invAccount.testRunning", ("name", target.Name));
        try
        {
            // The blocking API call runs on a worker thread via Task.Run, and the await returns
            // here to set the result text.
            var result = await Task.Run(() => api.TestInventoryAccount(target.NodeId));
            InventoryAccountTestResult = result.Text;
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or TaskCanceledException)
        {
            InventoryAccountTestResult = L.F("remote.invAccount.testFailed", ("error", ex.Message));
        }
        finally
        {
            InventoryAccountBusy = false;
        }
    }

    /// <summary>The script carries no secret — it names the account only.</summary>
    private void ShowHostScript()
    {
        // The script is built from the current username and domain fields, even if they are not
        // saved yet.
        var script = InventoryHostPreparation.Script(_invUser, _invDomain);
        // A clipboard failure is ignored; the script is still shown in the dialog.
        try { System.Windows.Clipboard.SetText(script); } catch (System.Runtime.InteropServices.ExternalException) { }
        Dialogs.Prompt(L.T("remote.invAccount.scriptTitle"), L.T("remote.invAccount.scriptIntro"),
            false, true, script, L.T("remote.invAccount.close"));
    }

    /// <summary>
    /// One entry in the inventory test target list: the node id and its display name.
    /// </summary>
    public sealed record InventoryHostChoice(string NodeId, string Name);

    // ---- owners and review (client only) -------------------------------------

    public bool ShowOwners => _ownersSupported && Client is { IsClient: true };
    /// <summary>
    /// Owner editing needs the owners section visible and admin rights; this does not depend on the
    /// card's own edit rights.
    /// </summary>
    public bool CanEditOwners => ShowOwners && _host.Access.IsAdmin;
    public bool OwnersReadOnly => !CanEditOwners;

    public IReadOnlyList<UserChoice> OwnerUsers { get => _ownerUsers; private set => Set(ref _ownerUsers, value); }
    public string LastReview { get => _lastReview; set => Set(ref _lastReview, value ?? ""); }
    public string NextReview { get => _nextReview; set => Set(ref _nextReview, value ?? ""); }
    public string ReviewMonths { get => _reviewMonths; set => Set(ref _reviewMonths, value ?? ""); }
    public string OwnersNotes { get => _ownersNotes; set => Set(ref _ownersNotes, value ?? ""); }
    public string OwnersInfo { get => _ownersInfo; private set => Set(ref _ownersInfo, value); }
    public string OwnersGroups { get => _ownersGroups; private set => Set(ref _ownersGroups, value); }
    public bool OwnersOverdue { get => _ownersOverdue; private set => Set(ref _ownersOverdue, value); }
    public bool OwnersBusy
    {
        get => _ownersBusy;
        // Same pattern as InventoryAccountBusy: each change re-checks command availability.
        private set { if (Set(ref _ownersBusy, value)) RelayCommand.Refresh(); }
    }

    /// <summary>
    /// Set in LoadOwners from the server version; ShowOwners also requires the node to be a client.
    /// </summary>
    private bool _ownersSupported;

    /// <summary>One responsibility line — chosen person and free name.</summary>
    public sealed class OwnerField : ObservableObject
    {
        /// <summary>
        /// One responsibility line: a user picked from the list, a free-text name and contact, and
        /// a display line built from the values the server returned.
        /// </summary>
        public OwnerField(string label) => Label = label;
        public string Label { get; }
        private UserChoice? _user;
        public UserChoice? User { get => _user; set => Set(ref _user, value); }
        private string _name = "";
        public string Name { get => _name; set => Set(ref _name, value ?? ""); }
        private string _contact = "";
        public string Contact { get => _contact; set => Set(ref _contact, value ?? ""); }
        private string _display = "";
        public string Display { get => _display; set => Set(ref _display, value ?? ""); }

        /// <summary>
        /// Normalized gets the last say, and its result is declared nullable.
        /// </summary>
        public OwnerRef? Build() => new OwnerRef
        {
            UserId = _user?.Id, Name = _name, Contact = _contact,
        }.Normalized();

        /// <summary>
        /// The matching user is picked, or the first in the list when there is no match; with an
        /// empty list User is null.
        /// </summary>
        public void Load(OwnerRef? owner, IReadOnlyList<UserChoice> users, string? name, string? contact)
        {
            User = users.FirstOrDefault(u => u.Id == owner?.UserId) ?? users.FirstOrDefault();
            Name = owner?.Name ?? "";
            Contact = owner?.Contact ?? "";
            // The display joins only the non-blank server name and contact with " · ".
            Display = string.Join(" · ", new[] { name, contact }.Where(t => !string.IsNullOrWhiteSpace(t)));
        }
    }

    /// <summary>
    /// The three lines are created once with localized labels and reused across reloads.
    /// </summary>
    public OwnerField BusinessOwner { get; } = new(L.T("certs.owners.business"));
    public OwnerField TechnicalOwner { get; } = new(L.T("certs.owners.technical"));
    public OwnerField CredentialsOwner { get; } = new(L.T("certs.owners.credentials"));

    private string _lastReview = "";
    private string _nextReview = "";
    private string _reviewMonths = "12";
    private string _ownersNotes = "";
    private string _ownersInfo = "";
    private string _ownersGroups = "";
    private IReadOnlyList<UserChoice> _ownerUsers = Array.Empty<UserChoice>();
    private bool _ownersOverdue;
    private bool _ownersBusy;

    public ICommand SaveOwnersCommand => _saveOwners ??= new RelayCommand(
        SaveOwners, () => CanEditOwners && !_ownersBusy);
    public ICommand StartReviewCommand => _startReview ??= new RelayCommand(
        StartReview, () => CanEditOwners && _openReviewId is null && !_ownersBusy);
    public ICommand OpenReviewsCommand => _openReviews ??= new RelayCommand(
        () => Features.Open("registers.reviews", new FeatureContext(_host, Client, _openReviewId)),
        () => ShowOwners);
    public ICommand OpenCertificatesCommand => _openCertificates ??= new RelayCommand(
        () => Features.Open("registers.certificates", new FeatureContext(_host, Client)),
        () => ShowOwners);

    private ICommand? _saveOwners, _startReview, _openReviews, _openCertificates;

    /// <summary>
    /// A new wrapper around the current API on each access, or null without an API.
    /// </summary>
    private Services.Registers.IRegistryApi? RegistryApi =>
        _host.Api is { } api ? new Services.Registers.ApiRegistryApi(api) : null;

    /// <summary>Loads users for the pickers (only for the admin who can edit).</summary>
    private void LoadOwners()
    {
        // Support depends on a server version check, and the three dependent properties are raised
        // before anything is loaded.
        _ownersSupported = _host.Api is { } a && Versions.ServerSupports62(a.LastInfo?.Version);
        foreach (var p in new[] { nameof(ShowOwners), nameof(CanEditOwners), nameof(OwnersReadOnly) })
            OnPropertyChanged(p);
        if (!ShowOwners || RegistryApi is not { } api)
            return;
        try
        {
            // Users are fetched once and only for an editing admin; for others the list stays
            // empty, so each OwnerField gets a null user.
            if (CanEditOwners && _ownerUsers.Count == 0)
                OwnerUsers = RegistryChoices.Users(api.GetUsers(), true);
            // Owner data is requested again on every reload.
            ApplyOwners(api.GetClientOwners(_clientId));
        }
        catch (Exception ex) when (Services.Registers.RegistryText.IsExpected(ex))
        {
            OwnersInfo = L.F("certs.owners.loadFailed", ("error", ex.Message));
        }
    }

    /// <summary>
    /// Copies one register row into the owner lines and review fields and keeps its open review id
    /// for the review commands.
    /// </summary>
    private void ApplyOwners(OwnerRegisterRow row)
    {
        var owners = row.Owners;
        BusinessOwner.Load(owners.Business, _ownerUsers, row.BusinessName, row.BusinessContact);
        TechnicalOwner.Load(owners.Technical, _ownerUsers, row.TechnicalName, row.TechnicalContact);
        CredentialsOwner.Load(owners.Credentials, _ownerUsers, row.CredentialsName, row.CredentialsContact);
        LastReview = owners.LastReview ?? "";
        NextReview = owners.NextReview ?? "";
        ReviewMonths = owners.ReviewMonths.ToString(System.Globalization.CultureInfo.CurrentCulture);
        OwnersNotes = owners.Notes ?? "";
        _openReviewId = row.OpenReviewId;
        OwnersOverdue = row.Overdue;
        OwnersGroups = row.AccessGroups.Count == 0
            ? L.T("certs.owners.noGroups")
            : string.Join(", ", row.AccessGroups);
        // The summary line lists the people count, then either the overdue date or the days to the
        // next review, then a note when a review is open, all joined with " · ".
        var info = new List<string> { L.N("certs.owners.peopleCount", (double)row.People) };
        if (row.Overdue)
            info.Add(L.F("certs.owners.overdue", ("date", owners.NextReview ?? "")));
        else if (row.DaysToReview is { } days)
            info.Add(L.F("certs.owners.nextIn", ("days", Services.Registers.RegistryText.DaysText(days))));
        if (row.OpenReviewId is not null)
            info.Add(L.T("certs.owners.openReview"));
        OwnersInfo = string.Join(" · ", info);
        RelayCommand.Refresh();
    }

    /// <summary>Owner data as entered, ready to be saved.</summary>
    public ClientOwners BuildOwners() => new()
    {
        Business = BusinessOwner.Build(),
        Technical = TechnicalOwner.Build(),
        Credentials = CredentialsOwner.Build(),
        LastReview = string.IsNullOrWhiteSpace(_lastReview) ? null : _lastReview.Trim(),
        NextReview = string.IsNullOrWhiteSpace(_nextReview) ? null : _nextReview.Trim(),
        ReviewMonths = int.TryParse(_reviewMonths.Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.CurrentCulture, out var months) ? months : 12,
        Notes = string.IsNullOrWhiteSpace(_ownersNotes) ? null : _ownersNotes.Trim(),
    };

    /// <summary>
    /// The saved row returned by the server is applied directly, so the form shows what was stored.
    /// </summary>
    private void SaveOwners()
    {
        if (RegistryApi is not { } api) return;
        // The busy flag disables the owner commands during the call and is reset in finally.
        OwnersBusy = true;
        try
        {
            ApplyOwners(api.SaveClientOwners(_clientId, BuildOwners()));
            _host.SetStatus(L.T("certs.owners.saved"));
        }
        catch (Exception ex) when (Services.Registers.RegistryText.IsExpected(ex))
        {
            Dialogs.Error(L.T("certs.owners.saveFailed"), ex);
        }
        finally
        {
            OwnersBusy = false;
        }
    }

    /// <summary>
    /// Runs only after confirmation; the server call passes null and 14.
    /// </summary>
    private void StartReview()
    {
        if (RegistryApi is not { } api) return;
        if (!Dialogs.Ask(L.F("certs.owners.startAsk", ("client", Client?.Name ?? "")), L.T("certs.review.ui.title")))
            return;
        OwnersBusy = true;
        try
        {
            var review = api.StartAccessReview(_clientId, null, 14);
            // The new review id is kept so the start command disables at once, and the owners data
            // reloads after the reviews window opens.
            _openReviewId = review.Id;
            // the review card walks through carrying over access
            Features.Open("registers.reviews", new FeatureContext(_host, Client, review.Id));
            LoadOwners();
        }
        catch (Exception ex) when (Services.Registers.RegistryText.IsExpected(ex))
        {
            Dialogs.Error(L.T("certs.owners.startFailed"), ex);
        }
        finally
        {
            OwnersBusy = false;
        }
    }

    // ---- password age and owner (client only) ---------------------------------

    private string _passwordMaxAge = "";
    /// <summary>
    /// These three fields are part of the snapshot and go through Field, so editing them makes the
    /// card dirty like the other form fields.
    /// </summary>
    private string _passwordOwner = "";
    private string _backupWarnHours = "";

    /// <summary>Empty disables the warning. Option only from 6.2.1 server.</summary>
    public string PasswordMaxAge { get => _passwordMaxAge; set => Field(ref _passwordMaxAge, value ?? ""); }
    /// <summary>Login in the client's registered account base.</summary>
    public string PasswordOwner { get => _passwordOwner; set => Field(ref _passwordOwner, value ?? ""); }
    /// <summary>
    /// Uses the same version check as the owners section.
    /// </summary>
    public bool ShowPasswordAge => _host.Api is { } a && Versions.ServerSupports62(a.LastInfo?.Version);

    /// <summary>
    /// A stored value is clamped to 0..3650 for display, so 5000 shows as "3650"; null shows as
    /// empty.
    /// </summary>
    public static string PasswordMaxAgeText(int? days) =>
        days is { } d ? Math.Clamp(d, 0, 3650).ToString(System.Globalization.CultureInfo.CurrentCulture) : "";
    /// <summary>
    /// Empty or unparseable text gives null, which turns the warning off; "-3" gives 0 and "4000"
    /// gives 3650.
    /// </summary>
    public static int? ParsePasswordMaxAge(string text) =>
        int.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.CurrentCulture, out var days) ? Math.Clamp(days, 0, 3650) : null;
    public string BackupWarnHours { get => _backupWarnHours; set => Field(ref _backupWarnHours, value ?? ""); }
    /// <summary>
    /// The hint is the number 26 formatted in the current culture.
    /// </summary>
    public string BackupWarnHoursHint =>
        26.ToString(System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Same pattern with a 0..2160 range: 3000 shows as "2160" and null as empty.
    /// </summary>
    public static string BackupWarnHoursText(int? hours) =>
        hours is { } h ? Math.Clamp(h, 0, 2160)
            .ToString(System.Globalization.CultureInfo.CurrentCulture) : "";
    /// <summary>
    /// Empty or unparseable text gives null; parsed values are clamped to 0..2160.
    /// </summary>
    public static int? ParseBackupWarnHours(string text) =>
        int.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.CurrentCulture, out var h)
            ? Math.Clamp(h, 0, 2160) : null;

    // ---- rows ---------------------------------------------------------------

    public sealed record ItemRow(ClientItem Item, string Title, string Login, string Address, string Phone,
        string Email, string ValidUntil, string Description, string Group, string ToolTip, bool Expiring);

    /// <summary>Session table row; Group keeps “in progress” and “recent” apart.</summary>
    public sealed record SessionRow(SessionInfo Session, string Who, string Node, string RdpUser, string Machine,
        string Started, string Duration, string State, string Recording, string Group, string? ToolTip, bool IsActive);

    /// <summary>
    /// Connection list row: the node, for ConnectCommand, plus preformatted name, host, folder and
    /// first note line.
    /// </summary>
    public sealed record ConnectionRow(ConnectionNode Node, string Name, string Host, string Folder, string Notes);

    /// <summary>
    /// Attachment list row: the stored attachment plus preformatted name, size, description and
    /// "who, date".
    /// </summary>
    public sealed record AttachmentRow(Attachment Attachment, string FileName, string Size, string Description, string AddedBy);

    /// <summary>
    /// Menu entry for adding an item: the category's display text and the command that adds an item
    /// of that category.
    /// </summary>
    public sealed record CategoryOption(string Header, System.Windows.Input.ICommand Command);
}
