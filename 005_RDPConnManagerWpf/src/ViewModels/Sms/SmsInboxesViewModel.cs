/*
 * Drives an admin page that lists SMS inboxes and edits one at a time, talking to the server
 * through ISmsApi. LoadInboxes fills the sorted row list and selects a row. The SelectedRow setter
 * then goes through SelectInbox, which asks about unsaved edits in ConfirmDiscard before ShowInbox
 * copies the inbox into the editor fields. The shared _loading flag stops programmatic filling
 * from counting as an edit or starting another selection. _current is the inbox being edited; a
 * new one is not in _inboxes, and saving replaces _current with the reloaded object. Modem listing
 * and inbox tests run through Task.Run and drop their results if the gateway or inbox changed
 * meanwhile.
 */
using System.Collections.ObjectModel;
using L = RDPConnManager.Localization.L;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Input;
using RDPConnManager.Core;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Sms;
using RDPConnManager.Wpf.ViewModels.Admin;

namespace RDPConnManager.Wpf.ViewModels.Sms;

/// <summary>SMS inboxes admin page: the list of inboxes on the left and the editor
/// for the selected or a new inbox beside it.</summary>
public sealed class SmsInboxesViewModel : AdminPageViewModel
{
    /// <summary>
    /// Caption for this page's confirmation dialogs, looked up again on each read.
    /// </summary>
    private static string WindowTitle => L.T("smsui.admin.title");
    private readonly ISmsApi _api;
    /// <summary>
    /// Writes the webhook URL to the clipboard and returns whether that worked; the constructor
    /// falls back to SecretClipboard.CopySecret when none is given.
    /// </summary>
    private readonly Func<string, bool> _copy;
    /// <summary>
    /// Inboxes as last loaded from the server, sorted by name. A new unsaved inbox lives only in
    /// _current, so membership here is how commands tell a saved inbox from a new one.
    /// </summary>
    private readonly List<SmsInbox> _inboxes = [];
    /// <summary>
    /// The inbox shown in the editor, or null when nothing is shown; compared by reference to
    /// notice that a reload replaced it.
    /// </summary>
    private SmsInbox? _current;
    /// <summary>
    /// True while fields are filled by code; MarkDirty and the SelectedRow and Gateway setters
    /// check it, so filling is not counted as an edit and starts no selection or modem load.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Whether the editor holds unsaved changes; changed through SetDirty so IsDirty is notified.
    /// </summary>
    private bool _dirty;

    /// <summary>
    /// A list entry with its display text; an Id of null stands for a "none" choice such as no
    /// client or the first modem.
    /// </summary>
    public sealed record Choice(string? Id, string Text);

    /// <summary>
    /// One row in the inbox list. SourceText, Status and HasProblem are fixed when LoadInboxes
    /// builds the row, while the other properties read through to the inbox.
    /// </summary>
    public sealed class InboxRow(SmsInbox inbox, string sourceText, string status, bool problem)
    {
        public SmsInbox Inbox { get; } = inbox;
        public string Name => Inbox.Name;
        public string Phone => Inbox.PhoneNumber ?? "";
        public string SourceText { get; } = sourceText;
        public string Glyph => SmsText.SourceGlyph(Inbox.Source);
        public string Status { get; } = status;
        /// <summary>
        /// True when the inbox has a last error or is disabled, as computed by LoadInboxes.
        /// </summary>
        public bool HasProblem { get; } = problem;
        public bool IsDisabled => !Inbox.Enabled;
    }

    /// <summary>
    /// Message bar for load, save, delete, test and webhook results.
    /// </summary>
    public InfoBarState Info { get; } = new();
    public ObservableCollection<InboxRow> Rows { get; } = [];
    private InboxRow? _selectedRow;
    public InboxRow? SelectedRow
    {
        get => _selectedRow;
        set
        {
            if (!Set(ref _selectedRow, value)) return;
            // Only a user's pick of a different inbox loads the editor; selections made during
            // loading, or of the inbox already shown, are ignored.
            if (!_loading && value is not null && !ReferenceEquals(value.Inbox, _current))
                SelectInbox(value.Inbox);
        }
    }
    private string _countText = "0";
    public string CountText { get => _countText; private set => Set(ref _countText, value); }
    private bool _isEmptyPanel;
    public bool IsEmptyPanel { get => _isEmptyPanel; private set => Set(ref _isEmptyPanel, value); }
    private bool _isUnsupported;
    public bool IsUnsupported { get => _isUnsupported; private set => Set(ref _isUnsupported, value); }
    /// <summary>
    /// Computed from two fields, so every place that changes IsEmptyPanel or IsUnsupported also
    /// raises a change for this property.
    /// </summary>
    public bool IsEditorVisible => !_isEmptyPanel && !_isUnsupported;

    private string _titleText = "";
    public string TitleText { get => _titleText; private set => Set(ref _titleText, value); }
    public bool IsDirty => _dirty;
    private bool _focusName;
    /// <summary>
    /// A pulse for the view: RequestNameFocus sets it false and then true, so a change is raised
    /// even when it was already true.
    /// </summary>
    public bool FocusName { get => _focusName; private set => Set(ref _focusName, value); }

    // --- the item -----------------------------------------------------------------

    private string _name = "";
    public string Name
    {
        get => _name;
        // The title follows the name, so blanking the name shows the new-inbox title.
        set { if (!Set(ref _name, value ?? "")) return; MarkDirty(); UpdateTitle(); }
    }

    private string _phone = "";
    public string PhoneNumber
    {
        get => _phone;
        set { if (Set(ref _phone, value ?? "")) MarkDirty(); }
    }

    private bool _enabled = true;
    public bool Enabled
    {
        get => _enabled;
        set { if (Set(ref _enabled, value)) MarkDirty(); }
    }

    /// <summary>
    /// Cloud covers both Twilio and SmsApi; _twilio picks between them.
    /// </summary>
    public enum SourceKind { Modem, Android, Cloud }
    private SourceKind _kind;

    /// <summary>Source kind, bound to radio buttons; changing it updates which fields are shown.</summary>
    public SourceKind Kind
    {
        get => _kind;
        set
        {
            if (!Set(ref _kind, value)) return;
            MarkDirty();
            SourceChanged();
        }
    }

    /// <summary>
    /// Radio-button adapters: setting one to true switches Kind, while false is ignored because a
    /// button is unchecked when another is checked.
    /// </summary>
    public bool IsModem { get => _kind == SourceKind.Modem; set { if (value) Kind = SourceKind.Modem; } }
    public bool IsAndroid { get => _kind == SourceKind.Android; set { if (value) Kind = SourceKind.Android; } }
    public bool IsCloud { get => _kind == SourceKind.Cloud; set { if (value) Kind = SourceKind.Cloud; } }

    private bool _twilio;
    public bool IsTwilio
    {
        get => _twilio;
        // IsSmsApi is the negation of this value, so it is notified here as well.
        set { if (!Set(ref _twilio, value)) return; OnPropertyChanged(nameof(IsSmsApi)); MarkDirty(); SourceChanged(); }
    }
    public bool IsSmsApi { get => !_twilio; set => IsTwilio = !value; }

    /// <summary>
    /// _twilio matters only for Cloud and keeps its value under the other kinds; for example Kind
    /// Cloud with _twilio false gives SmsApi, and switching to Modem and back to Cloud gives SmsApi
    /// again.
    /// </summary>
    public SmsSource Source => _kind switch
    {
        SourceKind.Modem => SmsSource.GatewayModem,
        SourceKind.Android => SmsSource.Android,
        _ => _twilio ? SmsSource.Twilio : SmsSource.SmsApi,
    };

    // --- which fields apply now ------------------------------------------------------

    public bool ShowModemFields => _kind == SourceKind.Modem;

    /// <summary>The Android app and the cloud sources deliver messages through the inbox's webhook.</summary>
    public bool ShowWebhookFields => _kind != SourceKind.Modem;

    /// <summary>
    /// Derived from Source rather than _twilio, so it stays false unless Kind is Cloud as well.
    /// </summary>
    public bool ShowTwilioFields => Source == SmsSource.Twilio;

    /// <summary>Setup hint for the source; after a webhook was generated, the hint returned
    /// with it is shown instead.</summary>
    public string SetupText
    {
        get
        {
            if (_webhookHint is { Length: > 0 } hint) return hint;
            return Source switch
            {
                SmsSource.GatewayModem => L.T("smsui.admin.setup.modem"),
                SmsSource.Android => L.T("smsui.admin.setup.android"),
                SmsSource.SmsApi => L.T("smsui.admin.setup.smsApi"),
                _ => L.T("smsui.admin.setup.twilio"),
            };
        }
    }
    /// <summary>
    /// Cleared by ShowInbox and set from the reply in GenerateWebhook.
    /// </summary>
    private string? _webhookHint;

    // --- modem binding -----------------------------------------------------------

    public List<Choice> Gateways { get; private set; } = [];
    private Choice? _gateway;
    public Choice? Gateway
    {
        get => _gateway;
        set
        {
            // A gateway picked by hand reloads its modems; while ShowInbox fills the editor,
            // _loading skips this and ShowInbox starts the load itself at the end.
            if (!Set(ref _gateway, value)) return;
            MarkDirty();
            // Not awaited; LoadModemsAsync catches the expected errors itself and discards its
            // result if the gateway changes again.
            if (!_loading) _ = LoadModemsAsync();
        }
    }

    /// <summary>
    /// The first entry has a null Id and stands for the first modem found; ShowInbox and
    /// LoadModemsAsync both rebuild the list that way.
    /// </summary>
    public ObservableCollection<Choice> Modems { get; } = [];
    private Choice? _modem;
    public Choice? Modem { get => _modem; set { if (Set(ref _modem, value)) MarkDirty(); } }

    private string _modemInfo = "";
    public string ModemInfo { get => _modemInfo; private set => Set(ref _modemInfo, value); }
    public bool HasGateways => Gateways.Count > 0;

    private string _simPin = "";
    /// <summary>
    /// An empty PIN means keep what is stored; BuildInbox then sends null.
    /// </summary>
    public string SimPin
    {
        get => _simPin;
        set { if (Set(ref _simPin, value ?? "")) MarkDirty(); }
    }

    /// <summary>
    /// Read from the loaded inbox's flag, so it reflects the server state, not the PIN typed here.
    /// </summary>
    public bool HasSimPin => _current?.HasSimPin == true;

    private bool _removeSimPin;
    /// <summary>Clears the stored PIN on save; the stored PIN itself is never sent back.</summary>
    public bool RemoveSimPin
    {
        get => _removeSimPin;
        set { if (Set(ref _removeSimPin, value)) MarkDirty(); }
    }

    public string SimPinNote
        => L.T(HasSimPin ? "smsui.admin.secret.saved" : "smsui.admin.modem.pinNone");

    // --- Twilio ----------------------------------------------------------------------

    private string _twilioToken = "";
    public string TwilioToken
    {
        get => _twilioToken;
        set { if (Set(ref _twilioToken, value ?? "")) MarkDirty(); }
    }

    public bool HasTwilioToken => _current?.HasTwilioAuthToken == true;

    private bool _removeTwilioToken;
    /// <summary>
    /// Same rule as RemoveSimPin: on save an empty string clears the stored token.
    /// </summary>
    public bool RemoveTwilioToken
    {
        get => _removeTwilioToken;
        set { if (Set(ref _removeTwilioToken, value)) MarkDirty(); }
    }

    public string TwilioTokenNote
        => L.T(HasTwilioToken ? "smsui.admin.secret.saved" : "smsui.admin.twilio.tokenNone");

    // --- webhook ---------------------------------------------------------------------

    private string _webhookUrl = "";
    /// <summary>
    /// Filled only right after GenerateWebhook; ShowInbox clears it, so the URL is shown once.
    /// </summary>
    public string WebhookUrl { get => _webhookUrl; private set => Set(ref _webhookUrl, value); }

    public string WebhookState
    {
        get
        {
            // A freshly generated URL wins; otherwise the text tells whether a webhook exists.
            if (_webhookUrl.Length > 0) return L.T("smsui.admin.webhook.shownOnce");
            return _current?.HasWebhook == true ? L.T("smsui.admin.webhook.exists") : L.T("smsui.admin.webhook.none");
        }
    }

    /// <summary>
    /// Offers regenerating once a webhook exists or was just generated.
    /// </summary>
    public string GenerateText
        => L.T(_current?.HasWebhook == true || _webhookUrl.Length > 0
            ? "smsui.admin.webhook.regenerate" : "smsui.admin.webhook.generate");

    // --- access ------------------------------------------------------------------

    public IReadOnlyList<Choice> Clients { get; }
    private Choice? _client;
    public Choice? Client
    {
        get => _client;
        // HasClient depends on the client, so it is notified alongside.
        set { if (!Set(ref _client, value)) return; OnPropertyChanged(nameof(HasClient)); MarkDirty(); }
    }
    /// <summary>
    /// The "no client" entry has a null Id, so it counts as no client.
    /// </summary>
    public bool HasClient => _client?.Id is not null;

    private bool _allowClientViewers;
    public bool AllowClientViewers
    {
        get => _allowClientViewers;
        set { if (Set(ref _allowClientViewers, value)) MarkDirty(); }
    }

    /// <summary>
    /// Checkbox for a user or group that may view the inbox. User clicks go through IsChecked and
    /// mark the owner dirty, while Load sets the value without that.
    /// </summary>
    public sealed class AccessOption(SmsInboxesViewModel owner, string id, string name, string detail)
        : ObservableObject
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string Detail { get; } = detail;

        private bool _isChecked;
        public bool IsChecked
        {
            get => _isChecked;
            set { if (Set(ref _isChecked, value)) owner.MarkDirty(); }
        }

        /// <summary>
        /// Used by ShowInbox to load the stored choice; change notification is still raised, but
        /// MarkDirty is not called.
        /// </summary>
        internal void Load(bool value) => Set(ref _isChecked, value);
    }

    public List<AccessOption> ViewUsers { get; private set; } = [];
    public List<AccessOption> ViewGroups { get; private set; } = [];
    /// <summary>
    /// Empty unless no candidates exist or loading them failed, in which case it holds the
    /// explanation.
    /// </summary>
    public string AccessInfo { get; private set; } = "";

    // --- filters -------------------------------------------------------------------

    public string Senders
    {
        get => _senders;
        set { if (Set(ref _senders, value ?? "")) MarkDirty(); }
    }
    private string _senders = "";

    public string CodePattern
    {
        get => _pattern;
        // The preview is recomputed because it depends on the pattern.
        set { if (!Set(ref _pattern, value ?? "")) return; MarkDirty(); UpdatePreview(); }
    }
    private string _pattern = "";

    public string SampleText
    {
        get => _sample;
        // The sample only feeds the preview and is never saved, so it does not mark the inbox
        // dirty.
        set { if (Set(ref _sample, value ?? "")) UpdatePreview(); }
    }
    private string _sample;

    /// <summary>
    /// These have plain setters; UpdatePreview raises their change notifications itself.
    /// </summary>
    public string PreviewText { get; private set; } = "";
    public bool PreviewFound { get; private set; }
    public bool PreviewInvalid { get; private set; }

    public string DefaultPattern => SmsCode.DefaultPattern;

    // --- retention and status state ------------------------------------------------------

    private string _retention = "7";
    /// <summary>
    /// Kept as text for the edit box; BuildInbox parses it and accepts 1 to 90.
    /// </summary>
    public string RetentionDays { get => _retention; set { if (Set(ref _retention, value ?? "")) MarkDirty(); } }

    private string _lastReceived = "";
    public string LastReceived { get => _lastReceived; private set => Set(ref _lastReceived, value); }

    private string _lastError = "";
    public string LastError { get => _lastError; private set => Set(ref _lastError, value); }

    private string _modemStatus = "";
    public string ModemStatus { get => _modemStatus; private set => Set(ref _modemStatus, value); }

    private string _messageCount = "";
    public string MessageCount { get => _messageCount; private set => Set(ref _messageCount, value); }

    private bool _testing;
    public bool IsTesting { get => _testing; private set => Set(ref _testing, value); }

    // --- commands -------------------------------------------------------------------

    public ICommand NewCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand RevertCommand { get; }
    public ICommand SaveCommand { get; }
    /// <summary>
    /// Async commands, so the view can run them without blocking on the API calls.
    /// </summary>
    public AsyncRelayCommand TestCommand { get; }
    public ICommand GenerateWebhookCommand { get; }
    public ICommand CopyWebhookCommand { get; }
    public AsyncRelayCommand RefreshModemsCommand { get; }

    /// <summary>Raised after an inbox or a new one has been shown in the editor.</summary>
    public event Action? InboxShown;

    /// <summary>
    /// selectId picks the row to show first; when it is null or not found, the first row is shown.
    /// </summary>
    public SmsInboxesViewModel(ISmsApi api,
        IEnumerable<Choice> clients, Func<string, bool>? copy = null, string? selectId = null)
    {
        _api = api;
        // Clipboard writer used for the webhook URL; see _copy.
        _copy = copy ?? SecretClipboard.CopySecret;
        _sample = L.T("smsui.admin.sampleDefault");

        // The list starts with a "no client" entry with a null Id, followed by the supplied
        // clients in their given order.
        List<Choice> clientList = new() { new(null, L.T("smsui.admin.noClient")) };
        clientList.AddRange(clients);
        Clients = clientList.AsReadOnly();

        NewCommand = new RelayCommand(NewInbox, () => !_isUnsupported);
        // Deleting and testing need a saved inbox, which membership in _inboxes stands for; a new
        // inbox is not in that list.
        DeleteCommand = new RelayCommand(DeleteInbox, () => _current is not null && _inboxes.Contains(_current));
        RevertCommand = new RelayCommand(Revert, () => _current is not null);
        SaveCommand = new RelayCommand(() => SaveCurrent(), () => _current is not null);
        TestCommand = new AsyncRelayCommand(TestAsync, () => _current is not null
            && _inboxes.Contains(_current) && !_testing);
        // Only the Android and cloud sources use a webhook, so the command is off for a modem
        // inbox.
        GenerateWebhookCommand = new RelayCommand(GenerateWebhook,
            () => _current is not null && ShowWebhookFields);
        CopyWebhookCommand = new RelayCommand(() => Copy(_webhookUrl), () => _webhookUrl.Length > 0);
        // Refresh needs a real gateway; a null Id means none is chosen.
        RefreshModemsCommand = new AsyncRelayCommand(LoadModemsAsync, () => _gateway?.Id is not null);

        // Lists load first, because ShowInbox matches the inbox's gateway and access IDs against
        // them.
        LoadLists();
        LoadInboxes(selectId);
    }

    public override bool CanClose() => ConfirmDiscard();
    public override bool CanLeave() => ConfirmDiscard();

    public override void PageActivated()
    {
        // Reloads on returning to the page to pick up server changes, but not while edits are
        // pending, since a reload shows the inbox afresh and would drop them.
        if (!_dirty && !_isUnsupported) LoadInboxes(_current?.Id);
    }

    // --- loading --------------------------------------------------------------------

    /// <summary>Access candidates and gateways are loaded independently; a failure in one
    /// does not block the other list.</summary>
    private void LoadLists()
    {
        try
        {
            // Admins and inactive users are left out; each remaining user shows "editor" for the
            // Editor role and "user" otherwise.
            ViewUsers = _api.GetUsers()
                .Where(u => u.Role != UserRole.Admin && u.IsActive)
                .OrderBy(u => u.Label, StringComparer.CurrentCultureIgnoreCase)
                .Select(u => new AccessOption(this, u.Id, u.Label,
                    u.Role == UserRole.Editor ? L.T("smsui.admin.access.roleEditor") : L.T("smsui.admin.access.roleUser")))
                .ToList();
            // Each group shows its member count as the detail text.
            ViewGroups = _api.GetGroups()
                .OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(g => new AccessOption(this, g.Id, g.Name,
                    L.N("smsui.admin.access.people", g.UserIds.Count)))
                .ToList();
            // The hint for an empty list is shown only when both lists came back empty.
            AccessInfo = ViewUsers.Count == 0 && ViewGroups.Count == 0
                ? L.T("smsui.admin.access.empty") : "";
        }
        catch (Exception ex) when (SmsText.IsExpected(ex))
        {
            ViewUsers = [];
            ViewGroups = [];
            // A failure leaves both lists empty and reports it in AccessInfo; gateways below are
            // still tried.
            AccessInfo = L.F("smsui.admin.access.loadFailed", ("error", ex.Message));
        }

        try
        {
            // Offline gateways stay selectable but get a label that marks them offline.
            Gateways = _api.GetGateways()
                .OrderBy(g => g.Gateway.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(g => new Choice(g.Gateway.Id, g.Online ? g.Gateway.Name
                    : L.F("smsui.admin.modem.gatewayOffline", ("name", g.Gateway.Name))))
                .ToList();
        }
        catch (Exception ex) when (SmsText.IsExpected(ex))
        {
            Gateways = [];
            // The error is shown in the modem info line instead of the message bar.
            ModemInfo = ex.Message;
        }
    }

    private void LoadInboxes(string? selectId)
    {
        List<SmsInbox> inboxes;
        try { inboxes = _api.GetSmsInboxes(); }
        catch (Exception ex) when (ApiErrors.IsUnknownMethod(ex))
        {
            // An unknown-method error means the server has no SMS inbox API; the page switches to
            // the unsupported state and builds no rows.
            IsUnsupported = true;
            IsEmptyPanel = false;
            OnPropertyChanged(nameof(IsEditorVisible));
            RelayCommand.Refresh();
            return; // not a failure — the daemon does not support SMS inboxes
        }
        catch (Exception ex) when (SmsText.IsExpected(ex))
        {
            Info.Show(InfoBarSeverity.Error, L.T("smsui.admin.loadFailed"), ex.Message);
            // Continues with an empty list, so old rows are cleared rather than left on screen.
            inboxes = [];
        }

        _inboxes.Clear();
        _inboxes.AddRange(inboxes.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase));

        // Any selection change the view makes while rows are rebuilt passes through the
        // SelectedRow setter without loading an inbox.
        _loading = true;
        Rows.Clear();
        foreach (SmsInbox inbox in _inboxes)
            Rows.Add(new InboxRow(inbox, SmsText.SourceName(inbox.Source), RowStatus(inbox),
                inbox.LastError is not null || !inbox.Enabled));
        _loading = false;

        CountText = _inboxes.Count.ToString();
        // The empty panel appears only when there are no inboxes and nothing is being edited.
        IsEmptyPanel = _inboxes.Count == 0 && _current is null;
        OnPropertyChanged(nameof(IsEditorVisible));

        // For example, a selectId not in the list falls back to the first row; with no rows
        // nothing is selected and the editor is left as it is.
        InboxRow? wanted = Rows.FirstOrDefault(r => r.Inbox.Id == selectId) ?? Rows.FirstOrDefault();
        if (wanted is not null)
        {
            // Clearing _current makes the setter's reference check fail, so the row is shown even
            // for the same inbox, and ConfirmDiscard passes without asking.
            _current = null;
            SelectedRow = wanted;
        }
        RelayCommand.Refresh();
    }

    private static string RowStatus(SmsInbox inbox)
    {
        // Order of precedence: disabled, then last error, then nothing received, then last time
        // and message count.
        if (!inbox.Enabled) return L.T("smsui.admin.row.disabled");
        if (inbox.LastError is { Length: > 0 } error) return error;
        return inbox.LastReceivedAt is null
            ? L.T("smsui.admin.row.nothing")
            : L.F("smsui.admin.row.last", ("time", SmsText.LocalTime(inbox.LastReceivedAt)), ("count", inbox.MessageCount));
    }

    // --- editor --------------------------------------------------------------------

    private void SelectInbox(SmsInbox inbox)
    {
        SmsInbox? before = _current;
        // Cancelling puts the selection back on the current row. Choosing to save runs
        // SaveCurrent, which reloads the list and replaces _current; that is what the check below
        // notices.
        if (!ConfirmDiscard()) { ReselectCurrent(); return; }
        if (!ReferenceEquals(_current, before))
        {
            // Saving reloaded the list, so the clicked inbox is picked again from the new rows.
            InboxRow? row = Rows.FirstOrDefault(r => r.Inbox.Id == inbox.Id);
            // Setting the row re-enters SelectInbox, which now finds nothing unsaved and shows the
            // reloaded inbox.
            if (row is not null) SelectedRow = row;
            return;
        }
        ShowInbox(inbox);
    }

    private void ShowInbox(SmsInbox inbox)
    {
        // _loading keeps the setters below from marking the inbox dirty or starting a modem load.
        _loading = true;
        _current = inbox;
        IsEmptyPanel = false;
        OnPropertyChanged(nameof(IsEditorVisible));

        Name = inbox.Name;
        PhoneNumber = inbox.PhoneNumber ?? "";
        Enabled = inbox.Enabled;
        // _kind and _twilio are set directly to skip their setters; SourceChanged below notifies
        // once for both.
        _kind = inbox.Source switch
        {
            SmsSource.GatewayModem => SourceKind.Modem,
            SmsSource.Android => SourceKind.Android,
            _ => SourceKind.Cloud,
        };
        _twilio = inbox.Source == SmsSource.Twilio;

        // For example, an inbox bound to a gateway "gw1" that is not in Gateways gets a "missing"
        // entry added, so the ID survives a save.
        Gateway = Gateways.FirstOrDefault(g => g.Id == inbox.GatewayId)
            ?? (inbox.GatewayId is null ? null : AddMissingGateway(inbox.GatewayId));
        Modems.Clear();
        // Besides the placeholder, the stored modem is listed so the selection holds before the
        // gateway's real list arrives.
        Modems.Add(new Choice(null, L.T("smsui.admin.modem.first")));
        string? storedModem = inbox.ModemId;
        if (storedModem is { Length: > 0 })
            Modems.Add(new Choice(storedModem, storedModem));
        Modem = Modems.FirstOrDefault(m => m.Id == inbox.ModemId) ?? Modems[0];
        ModemInfo = "";
        // Secret inputs start empty, which means keep what is stored.
        SimPin = "";
        RemoveSimPin = false;
        TwilioToken = "";
        RemoveTwilioToken = false;
        WebhookUrl = "";
        _webhookHint = null;

        // A node ID not among Clients is shown as an entry whose text is the ID itself, so it is
        // kept on save.
        Client = Clients.FirstOrDefault(c => c.Id == inbox.NodeId)
            ?? (inbox.NodeId is null ? Clients[0] : new Choice(inbox.NodeId, inbox.NodeId));
        AllowClientViewers = inbox.AllowClientViewers;
        // A null ID list leaves every option unchecked.
        foreach (AccessOption option in ViewUsers)
            option.Load(inbox.ViewUserIds?.Contains(option.Id) == true);
        foreach (AccessOption option in ViewGroups)
            option.Load(inbox.ViewGroupIds?.Contains(option.Id) == true);

        // One sender per line; ParseSenders splits them back on save.
        Senders = string.Join(Environment.NewLine, inbox.AllowedSenders);
        CodePattern = inbox.CodePattern ?? "";
        RetentionDays = inbox.RetentionDays.ToString();

        ShowState(inbox);
        Info.Close();

        // _loading is cleared first, and SetDirty(false) then resets the flag regardless of what
        // the setters above did.
        _loading = false;
        SetDirty(false);
        UpdateTitle();
        // Notifies every source-dependent property, since _kind and _twilio were set without their
        // setters.
        SourceChanged();
        UpdatePreview();
        RelayCommand.Refresh();
        InboxShown?.Invoke();

        // Loaded after the editor is filled, so Modem already holds the stored modem that
        // LoadModemsAsync keeps as the selection.
        if (inbox.Source == SmsSource.GatewayModem && inbox.GatewayId is not null)
            _ = LoadModemsAsync();
    }

    /// <summary>Adds an entry for a gateway that is not in the list, so the inbox
    /// keeps its bound gateway ID.</summary>
    private Choice AddMissingGateway(string id)
    {
        Choice missing = new(id, L.F("smsui.admin.modem.gatewayMissing", ("id", id)));
        // A new list is assigned and notified, because a List raises no change events of its own.
        Gateways = [.. Gateways, missing];
        OnPropertyChanged(nameof(Gateways));
        OnPropertyChanged(nameof(HasGateways));
        return missing;
    }

    private void ShowState(SmsInbox inbox)
    {
        LastReceived = inbox.LastReceivedAt is null ? L.T("smsui.admin.state.never") : SmsText.LocalTime(inbox.LastReceivedAt);
        LastError = inbox.LastError ?? "";
        ModemStatus = inbox.ModemStatus ?? "";
        // Formatted as a count-aware text through L.N.
        MessageCount = L.N("smsui.admin.state.messages", inbox.MessageCount);
    }

    private void SourceChanged()
    {
        // Many properties depend on Kind, _twilio or _current, so they are all notified together;
        // the command refresh updates GenerateWebhookCommand, which depends on ShowWebhookFields.
        foreach (string property in new[]
        {
            nameof(IsModem), nameof(IsAndroid), nameof(IsCloud), nameof(IsTwilio), nameof(IsSmsApi),
            nameof(Source), nameof(ShowModemFields), nameof(ShowWebhookFields), nameof(ShowTwilioFields),
            nameof(SetupText), nameof(WebhookState), nameof(GenerateText),
            nameof(HasSimPin), nameof(SimPinNote), nameof(HasTwilioToken), nameof(TwilioTokenNote),
        })
            OnPropertyChanged(property);
        RelayCommand.Refresh();
    }

    private void UpdatePreview()
    {
        // A blank pattern is previewed with the default pattern, matching BuildInbox, which saves
        // a blank pattern as null.
        string pattern = string.IsNullOrWhiteSpace(_pattern) ? SmsCode.DefaultPattern : _pattern;
        PreviewInvalid = !IsValidPattern(pattern);
        string? code = PreviewInvalid ? null : SmsCode.Extract(_sample, pattern);
        PreviewFound = code is not null;
        PreviewText = PreviewInvalid ? L.T("smsui.admin.code.invalid")
            : code is not null ? L.F("smsui.admin.code.found", ("code", code)) : L.T("smsui.admin.code.notFound");
        OnPropertyChanged(nameof(PreviewInvalid));
        OnPropertyChanged(nameof(PreviewFound));
        OnPropertyChanged(nameof(PreviewText));
    }

    internal static bool IsValidPattern(string pattern)
    {
        // Only checks that the pattern compiles; construction throws ArgumentException on bad
        // syntax, and the 200 ms value is the match timeout.
        try { _ = new Regex(pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)); return true; }
        catch (ArgumentException) { return false; }
    }

    private async Task LoadModemsAsync()
    {
        // The gateway and inbox are captured before the await, so the result can be checked
        // against them afterwards.
        string? gatewayId = _gateway?.Id;
        if (gatewayId is null) return;
        // The modem chosen before the reload, restored as the selection afterwards.
        string? keep = _modem?.Id;
        SmsInbox? inbox = _current;
        ModemInfo = L.T("smsui.admin.modem.loading");
        try
        {
            List<SmsModemInfo> modems = await Task.Run(() => _api.GetSmsModems(gatewayId));
            if (_gateway?.Id != gatewayId || !ReferenceEquals(_current, inbox)) return; // the gateway or inbox has changed in the meantime
            // _loading keeps the Modem assignment from marking the inbox dirty; the previous value
            // is restored rather than cleared.
            bool was = _loading; _loading = true;
            Modems.Clear();
            Modems.Add(new Choice(null, L.T("smsui.admin.modem.first")));
            foreach (var m in modems) Modems.Add(new Choice(m.Id, ModemText(m)));
            // For example, a stored modem "m7" that the gateway no longer reports is added back
            // with a "missing" label, so the binding is not lost.
            if (keep is not null && Modems.All(m => m.Id != keep)) Modems.Add(new Choice(keep, L.F("smsui.admin.modem.missing", ("id", keep))));
            Modem = Modems.FirstOrDefault(m => m.Id == keep) ?? Modems[0];
            _loading = was;
            // Counts the modems the gateway reported, not the placeholder entries.
            ModemInfo = modems.Count == 0 ? L.T("smsui.admin.modem.noneFound") : L.N("smsui.admin.modem.found", modems.Count);
        }
        catch (Exception ex) when (ApiErrors.IsUnknownMethod(ex))
        {
            // An unknown-method error here means the gateway cannot list modems.
            ModemInfo = L.T("smsui.admin.modem.gatewayTooOld");
        }
        catch (Exception ex) when (SmsText.IsExpected(ex))
        {
            ModemInfo = L.F("smsui.admin.modem.loadFailed", ("error", ex.Message));
        }
    }

    internal static string ModemText(SmsModemInfo m)
    {
        // For example, Manufacturer "Acme" with a blank Model gives "Acme"; when both are blank
        // the modem's Id is used.
        string head = string.Join(" ", new[] { m.Manufacturer, m.Model }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (head.Length == 0) head = m.Id;
        List<string> parts = [head];
        if (m.PhoneNumber is { Length: > 0 } number) parts.Add(number);
        if (m.Operator is { Length: > 0 } op)
            parts.Add(m.SignalPercent is { } pct ? L.F("smsui.admin.modem.signal", ("operator", op), ("signal", pct)) : op);
        // A locked SIM is shown instead of the modem state.
        if (m.SimLocked) parts.Add(L.T("smsui.admin.modem.simLocked"));
        else if (m.State is { Length: > 0 } state) parts.Add(state);
        return string.Join(" · ", parts);
    }

    // --- dirty management ----------------------------------------------------------------

    private void UpdateTitle()
    {
        string name = _name.Trim();
        TitleText = name.Length == 0 ? L.T("smsui.admin.newInbox") : name;
        OnPropertyChanged(nameof(IsDirty));
    }

    private void RequestNameFocus()
    {
        // Setting false first guarantees a change to true, which the view can react to each time.
        FocusName = false;
        FocusName = true;
    }

    private void NewInbox()
    {
        // Switching to a new inbox follows the same unsaved-changes prompt as picking a row.
        if (!ConfirmDiscard()) return;
        // Clears the list selection while _loading is set, so the setter does not react.
        _loading = true;
        SelectedRow = null;
        _loading = false;
        // The new inbox is not added to _inboxes; that keeps Delete and Test disabled and makes
        // GenerateWebhook save first.
        ShowInbox(new SmsInbox
        {
            Name = "",
            Source = SmsSource.GatewayModem,
            GatewayId = Gateways.FirstOrDefault()?.Id,
        });
        // ShowState filled in "never" and a message count; they are blanked because a new inbox
        // has no history.
        LastReceived = "";
        MessageCount = "";
        // Marked dirty so that leaving prompts even without edits.
        SetDirty(true);
        UpdateTitle();
        RelayCommand.Refresh();
        RequestNameFocus();
    }

    private void Revert()
    {
        if (_current is null) return;
        // The editor edits its own fields, not the inbox object, so showing the stored inbox again
        // restores it; a new inbox has no stored copy and is dropped with a reload.
        SmsInbox? saved = _inboxes.FirstOrDefault(i => i.Id == _current.Id);
        if (saved is not null) ShowInbox(saved);
        else { _current = null; SetDirty(false); LoadInboxes(null); }
    }

    /// <summary>Selects the current inbox's row again after a cancelled switch.</summary>
    private void ReselectCurrent()
        => Deferred.Run(() =>
        {
            _loading = true;
            // Runs under _loading so the selection change does not start another switch.
            SelectedRow = Rows.FirstOrDefault(r => ReferenceEquals(r.Inbox, _current));
            _loading = false;
        });

    private void SetDirty(bool dirty)
    {
        _dirty = dirty;
        OnPropertyChanged(nameof(IsDirty));
    }

    internal void MarkDirty()
    {
        // Ignores changes while fields are loaded by code or when no inbox is shown.
        if (_loading || _current is null) return;
        SetDirty(true);
    }

    /// <summary>Asks about unsaved changes. Returns false when the current inbox should stay.</summary>
    private bool ConfirmDiscard()
    {
        if (!_dirty || _current is null) return true;
        // Yes saves and stays only if saving fails, No discards the edits, and Cancel (null) keeps
        // the current inbox.
        bool? answer = Dialogs.AskYesNoCancel(L.F("smsui.admin.saveQuestion", ("name", _name.Trim())), WindowTitle);
        if (answer is null) return false;
        if (answer.Value) return SaveCurrent();
        SetDirty(false);
        return true;
    }

    internal static List<string> ParseSenders(string text)
        => text.Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    internal SmsInbox? BuildInbox()
    {
        // Each validation failure shows a message and returns null, so SaveCurrent does not call
        // the API.
        if (_current is null) return null;
        string name = _name.Trim();
        if (name.Length == 0)
        {
            Info.Show(InfoBarSeverity.Error, L.T("smsui.admin.notSaved"), L.T("smsui.admin.errors.nameRequired"));
            RequestNameFocus();
            return null;
        }
        // For example " 7 " passes as 7, while "0", "91" or "abc" are rejected.
        if (!int.TryParse(_retention.Trim(), out int retention) || retention is < 1 or > 90)
        {
            Info.Show(InfoBarSeverity.Error, L.T("smsui.admin.notSaved"), L.T("smsui.admin.errors.retention"));
            return null;
        }
        string pattern = _pattern.Trim();
        if (pattern.Length > 0 && !IsValidPattern(pattern))
        {
            Info.Show(InfoBarSeverity.Error, L.T("smsui.admin.notSaved"), L.T("smsui.admin.errors.pattern"));
            return null;
        }

        SmsSource source = Source;
        bool modem = source == SmsSource.GatewayModem;
        // A modem inbox must name a gateway; the modem may stay null, the "first modem" choice.
        if (modem && _gateway?.Id is null)
        {
            Info.Show(InfoBarSeverity.Error, L.T("smsui.admin.notSaved"), L.T("smsui.admin.errors.gateway"));
            return null;
        }

        // When no users or groups were available, or loading them failed, the ID lists are sent as
        // null instead of empty lists.
        bool chosenAccess = ViewUsers.Count > 0 || ViewGroups.Count > 0;
        return new SmsInbox
        {
            Id = _current.Id,
            Name = name,
            PhoneNumber = string.IsNullOrWhiteSpace(_phone) ? null : _phone.Trim(),
            Source = source,
            Enabled = _enabled,
            NodeId = _client?.Id,
            AllowClientViewers = _client?.Id is not null && _allowClientViewers,
            ViewUserIds = chosenAccess
                ? ViewUsers.Where(o => o.IsChecked).Select(o => o.Id).ToList()
                : null,
            ViewGroupIds = chosenAccess
                ? ViewGroups.Where(o => o.IsChecked).Select(o => o.Id).ToList()
                : null,
            AllowedSenders = ParseSenders(_senders),
            CodePattern = pattern.Length == 0 ? null : pattern,
            RetentionDays = retention,
            GatewayId = modem ? _gateway?.Id : null,
            ModemId = modem ? _modem?.Id : null,
            SimPin = modem ? (_removeSimPin ? "" : _simPin.Length > 0 ? _simPin : null) : null,
            TwilioAuthToken = source == SmsSource.Twilio
                ? (_removeTwilioToken ? "" : _twilioToken.Length > 0 ? _twilioToken : null)
                : null,
        };
    }

    private bool SaveCurrent()
    {
        SmsInbox? inbox = BuildInbox();
        if (inbox is null) return false;
        try
        {
            // The returned inbox supplies the ID to reselect, which matters for a new inbox.
            SmsInbox saved = _api.SaveSmsInbox(inbox);
            SetDirty(false);
            // Clearing _current lets LoadInboxes show the saved inbox without a prompt, and tells
            // SelectInbox that the list was reloaded.
            _current = null;
            LoadInboxes(saved.Id);
            Info.Show(InfoBarSeverity.Success,
                L.F("smsui.admin.saved.title", ("time", DateTime.Now)),
                L.T("smsui.admin.saved.text"));
            return true;
        }
        catch (Exception ex) when (SmsText.IsExpected(ex))
        {
            Info.Show(InfoBarSeverity.Error, L.T("smsui.admin.saveError"), ex.Message);
            return false;
        }
    }

    private void DeleteInbox()
    {
        if (_current is null || !_inboxes.Contains(_current)) return;
        // The warning dialog must be confirmed before anything is deleted.
        if (!Dialogs.Ask(L.F("smsui.admin.delete.question", ("name", _current.Name)),
                WindowTitle, true, DialogKind.Warning)) return;
        try
        {
            _api.DeleteSmsInbox(_current.Id);
            // The name is kept for the success message before _current is cleared.
            string name = _current.Name;
            _current = null;
            SetDirty(false);
            LoadInboxes(null);
            if (_inboxes.Count == 0) { IsEmptyPanel = true; OnPropertyChanged(nameof(IsEditorVisible)); }
            Info.Show(InfoBarSeverity.Success, L.T("smsui.admin.delete.done"), L.F("smsui.admin.quoted", ("name", name)));
        }
        catch (Exception ex) when (SmsText.IsExpected(ex))
        {
            Info.Show(InfoBarSeverity.Error, L.T("smsui.admin.delete.failed"), ex.Message);
        }
    }

    private void GenerateWebhook()
    {
        if (_current is null) return;
        // A webhook needs a saved inbox, so unsaved edits or a new inbox must be saved first.
        if (_dirty || !_inboxes.Contains(_current))
        {
            if (!Dialogs.Ask(L.T("smsui.admin.webhook.saveFirst"), WindowTitle)) return;
            // After saving, _current is the reloaded object, or null if the reload selected
            // nothing.
            if (!SaveCurrent() || _current is null) return;
        }
        // Regenerating replaces an existing webhook, so that needs a separate warning.
        if ((_current.HasWebhook || _webhookUrl.Length > 0) &&
            !Dialogs.Ask(L.T("smsui.admin.webhook.regenerateQuestion"), WindowTitle, true, DialogKind.Warning))
            return;
        try
        {
            SmsWebhookInfo info = _api.RegenerateSmsWebhook(_current.Id);
            // Set locally so the texts switch to "regenerate" without a reload.
            _current.HasWebhook = true;
            WebhookUrl = info.Url;
            _webhookHint = info.Hint;
            // Refreshes WebhookState, GenerateText and SetupText, which now show the new URL and
            // the hint.
            SourceChanged();
            Info.Show(InfoBarSeverity.Success, L.T("smsui.admin.webhook.done"), L.T("smsui.admin.webhook.doneText"));
        }
        catch (Exception ex) when (SmsText.IsExpected(ex))
        {
            Info.Show(InfoBarSeverity.Error, L.T("smsui.admin.webhook.failed"), ex.Message);
        }
    }

    private void Copy(string text)
    {
        if (text.Length == 0) return;
        // A failed copy is reported as a warning with no detail text.
        if (_copy(text)) Info.Show(InfoBarSeverity.Success, L.T("smsui.admin.webhook.copied"), L.T("smsui.admin.webhook.copiedText"));
        else Info.Show(InfoBarSeverity.Warning, L.T("smsui.copyFailed"));
    }

    private async Task TestAsync()
    {
        if (_current is null || !_inboxes.Contains(_current)) return;
        // The ID is captured because the user may switch inboxes while the test runs.
        string id = _current.Id;
        IsTesting = true;
        // TestCommand's state depends on _testing, so commands are refreshed while the test runs.
        RelayCommand.Refresh();
        try
        {
            SmsInbox info = await Task.Run(() => _api.TestSmsInbox(id));
            // A result for an inbox no longer shown is dropped.
            if (_current?.Id != id) return;
            // Copied into _current so that reverting or reshowing this inbox keeps the tested
            // state.
            _current.LastReceivedAt = info.LastReceivedAt;
            _current.LastError = info.LastError;
            _current.ModemStatus = info.ModemStatus;
            _current.MessageCount = info.MessageCount;
            ShowState(info);
            if (info.LastError is { Length: > 0 } error)
                Info.Show(InfoBarSeverity.Warning, L.T("smsui.admin.test.problem"), error);
            else
                Info.Show(InfoBarSeverity.Success, L.T("smsui.admin.test.ok"),
                    info.ModemStatus is { Length: > 0 } status ? status : L.F("smsui.admin.test.lastText", ("time", LastReceived)));
        }
        catch (Exception ex) when (SmsText.IsExpected(ex))
        {
            Info.Show(InfoBarSeverity.Error, L.T("smsui.admin.test.failed"), ex.Message);
        }
        finally
        {
            // Runs on every path, so the test button is enabled again after errors too.
            IsTesting = false;
            RelayCommand.Refresh();
        }
    }
}
