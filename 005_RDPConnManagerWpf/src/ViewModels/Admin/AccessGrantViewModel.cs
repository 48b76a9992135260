/*
 * A single page model serves both administrators and ordinary accounts, with the mode fixed at
 * construction by isAdmin. An administrator sees every access request and a global on/off switch
 * stored as a server setting. An ordinary account filters a list of requestable clients, picks a
 * duration and a reason, and submits a request. Reload fetches data on background threads, then
 * FillClients and FillGrants rebuild the bound lists and keep the current selection by id.
 * Approve, deny and revoke act on the selected row, report the result through Info and reload;
 * Preview fills the same state locally and blocks loading from OnLoaded.
 */
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>Žádosti o krátkodobý přístup k připojením (správa + žádosti účtu).</summary>
/// <remarks>
/// Správce má obrazovku celou: nastavení „psát žádosti" (<see cref="AccessGrantSettingKey"/>)
/// a seznam všech žádostí s rozhodnutím, potvrzením a odvoláním.
/// Běžný účet ten samý pohled používá jinak: vybere klienta, čas a důvod
/// a pošle žádost ke schválení; seznam je jen jeho vlastních žádostí.
/// </remarks>
public sealed class AccessGrantViewModel : AdminPageViewModel
{
    /// <summary>Nabídka dob v hodinách.</summary>
    private static readonly int[] HourChoices = { 1, 2, 4, 8, 24, 48, 72 };

    /// <summary>
    /// Key of the server setting behind AllowRequests: the stored value "off" disables requests,
    /// and any other value, including null, counts as enabled.
    /// </summary>
    private const string AccessGrantSettingKey = "access.requests";

    private readonly ApiConnectionStore _api;

    /// <summary>Obrazovka se jen posunula do popředí (<see cref="AdminPageViewModel.PageActivated"/>).</summary>
    public override void PageActivated() => RefreshFromServer();

    /// <summary>Znovu načte žádosti ze serveru.</summary>
    public void RefreshFromServer() => _ = Reload();

    private bool _previewMode;
    /// <summary>
    /// Each API call goes through Task.Run so the blocking calls stay off the caller's thread. Only
    /// the three caught exception kinds end up as an error message in Info.
    /// </summary>
    private async Task Reload()
    {
        try
        {
            var grants = await Task.Run(_api.GetAccessGrants);
            if (IsAdmin)
            {
                string value = await Task.Run(() => _api.GetSetting(AccessGrantSettingKey));
                // The silent setter is used so that loading the value does not trigger the
                // AllowRequests setter, which would write it back to the server.
                SetAllowRequestsSilently(value is not "off");
            }
            else
            {
                // The full list is kept in _requestable so that changing Search can refilter
                // through FillClients without another server call.
                _requestable = await Task.Run(_api.GetRequestableClients);
                FillClients();
            }
            FillGrants(grants);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("admin.grants.loadFailed"), ex.Message);
        }
    }

    private List<RequestableClient> _requestable = new();
    private string _search = "";
    private IReadOnlyList<RequestableClient> _clients = Array.Empty<RequestableClient>();
    private RequestableClient? _selectedClient;
    private bool _clientsEmpty;
    private string _clientsEmptyTitle = L.T("admin.grants.clients.emptyTitle");
    private string _clientsEmptyDescription = L.T("admin.grants.clients.emptyDescription");
    private int _hoursIndex = 2;           // 4 hodiny
    private string _reason = "";
    private bool _focusReason;
    private IReadOnlyList<GrantRow> _grants = Array.Empty<GrantRow>();
    private GrantRow? _selectedGrant;
    private bool _grantsEmpty;
    /// <summary>
    /// The default matches the fallback of ApproveHours and is overwritten by UpdateButtons when a
    /// pending grant is selected.
    /// </summary>
    private string _approveHoursText = "4";
    private string _note = "";

    public AccessGrantViewModel(ApiConnectionStore api, bool isAdmin)
    {
        _api = api;
        IsAdmin = isAdmin;
        Title = isAdmin ? L.T("admin.grants.titleAdmin") : L.T("admin.grants.titleUser");
        if (!isAdmin)
        {
            GrantsEmptyTitle = L.T("admin.grants.list.mineEmptyTitle");
            GrantsEmptyDescription = L.T("admin.grants.list.mineEmptyDescription");
        }
        // HourOptions is built from HourChoices in the same order, so HoursIndex indexes both.
        HourOptions = HourChoices.Select(h => L.N("admin.grants.hourOption", h)).ToList();
        SendCommand = new AsyncRelayCommand(SendAsync);
        // Approve and deny are enabled only for an administrator with a pending grant selected,
        // and revoke only for an active grant. UpdateButtons re-evaluates these predicates through
        // RelayCommand.Refresh.
        ApproveCommand = new AsyncRelayCommand(() => DecideAsync(true), () => IsAdmin && Selected is { Status: AccessGrantStatus.Pending });
        DenyCommand = new AsyncRelayCommand(() => DecideAsync(false), () => IsAdmin && Selected is { Status: AccessGrantStatus.Pending });
        RevokeCommand = new AsyncRelayCommand(RevokeAsync, () => IsAdmin && Selected is { IsActive: true });
        // The row parameter is ignored, and the command acts on Selected. For a pending grant it
        // approves straight away with the hours from ApproveHoursText.
        ActivateGrantCommand = new RelayCommand<GrantRow>(async _ =>
        {
            if (IsAdmin && Selected is { Status: AccessGrantStatus.Pending })
                await DecideAsync(true);
        });
    }

    public InfoBarState Info { get; } = new();
    public bool IsAdmin { get; }
    public string Title { get; }

    private bool _allowRequests;
    /// <summary>Obecná pojistka — zapnuto (<c>null</c>); vypnutím se žádosti uživatelů odmítají.</summary>
    public bool AllowRequests
    {
        get => _allowRequests;
        // Set returns true only on a real change, so a save is sent only then. If the save fails,
        // SaveAllowRequestsAsync restores the old value.
        set { if (Set(ref _allowRequests, value)) _ = SaveAllowRequestsAsync(value); }
    }

    // --- žádost (běžný účet) -------------------------------------------------------

    /// <summary>Filtr seznamu klientů podle cesty.</summary>
    public string Search
    {
        get => _search;
        // Null becomes "", and each change refilters Clients.
        set { if (Set(ref _search, value ?? "")) FillClients(); }
    }

    public IReadOnlyList<RequestableClient> Clients
    {
        get => _clients;
        private set => Set(ref _clients, value);
    }

    public RequestableClient? SelectedClient
    {
        get => _selectedClient;
        set => Set(ref _selectedClient, value);
    }

    public bool IsClientsEmpty
    {
        get => _clientsEmpty;
        private set => Set(ref _clientsEmpty, value);
    }

    public string ClientsEmptyTitle { get => _clientsEmptyTitle; private set => Set(ref _clientsEmptyTitle, value); }

    public string ClientsEmptyDescription { get => _clientsEmptyDescription; private set => Set(ref _clientsEmptyDescription, value); }

    public IReadOnlyList<string> HourOptions { get; }

    public int HoursIndex { get => _hoursIndex; set => Set(ref _hoursIndex, value); }

    public string Reason { get => _reason; set => Set(ref _reason, value ?? ""); }

    public bool FocusReason { get => _focusReason; private set => Set(ref _focusReason, value); }

    public AsyncRelayCommand SendCommand { get; }

    private async Task SendAsync()
    {
        if (_selectedClient is not { } client)
        {
            Info.Show(InfoBarSeverity.Warning, L.T("admin.grants.selectClient"));
            return;
        }
        string reason = _reason.Trim();
        // The reason is checked after trimming, so "  ok " becomes "ok" with length 2 and is
        // rejected.
        if (reason.Length < 3)
        {
            Info.Show(InfoBarSeverity.Warning, L.T("admin.grants.reason.required"), L.T("admin.grants.reason.requiredHint"));
            // Resetting to false first makes the change to true raise a notification even when
            // FocusReason was already true, so a binding can move focus to the reason box again.
            FocusReason = false;
            FocusReason = true;
            return;
        }
        // Math.Max turns a negative index, such as -1 for no selection, into 0; the default index
        // 2 gives 4 hours.
        int hours = HourChoices[Math.Max(0, _hoursIndex)];
        try
        {
            await Task.Run(() => _api.RequestClientAccess(client.Id, hours, reason));
            Info.Show(InfoBarSeverity.Success, L.T("admin.grants.sent.title"), L.F("admin.grants.sent.text", ("client", client.Path)));
            // The reason is cleared only after a successful send, so the text stays for a retry if
            // the call fails.
            Reason = "";
            await Reload();
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("admin.grants.sendFailed"), ex.Message);
        }
    }

    // --- seznam žádostí -----------------------------------------------------------

    public IReadOnlyList<GrantRow> Grants
    {
        get => _grants;
        private set => Set(ref _grants, value);
    }

    public GrantRow? SelectedGrant
    {
        get => _selectedGrant;
        set { if (Set(ref _selectedGrant, value)) UpdateButtons(); }
    }

    public bool IsGrantsEmpty
    {
        get => _grantsEmpty;
        private set => Set(ref _grantsEmpty, value);
    }

    public string GrantsEmptyTitle { get; } = L.T("admin.grants.list.emptyTitle");

    public string GrantsEmptyDescription { get; } = L.T("admin.grants.list.emptyDescription");

    public string ApproveHoursText { get => _approveHoursText; set => Set(ref _approveHoursText, value ?? ""); }

    public string Note { get => _note; set => Set(ref _note, value ?? ""); }

    public AsyncRelayCommand ApproveCommand { get; }

    public AsyncRelayCommand DenyCommand { get; }

    public AsyncRelayCommand RevokeCommand { get; }

    public ICommand ActivateGrantCommand { get; }

    public override void OnLoaded()
    {
        // After Preview has set the flag, loading never contacts the server.
        if (!_previewMode)
            _ = Reload();
    }

    private AccessGrant? Selected => _selectedGrant?.Grant;

    /// <summary>
    /// The preview mode stays on for the life of the object. An administrator gets the switch set
    /// to on without a save, and the first row is selected when there is one.
    /// </summary>
    internal void Preview(List<AccessGrant> grants, List<RequestableClient> requestable)
    {
        _previewMode = true;
        Info.Close();
        _requestable = requestable;
        if (!IsAdmin)
            FillClients();
        else
            SetAllowRequestsSilently(true);
        FillGrants(grants);
        if (_grants.Count > 0)
            SelectedGrant = _grants[0];
    }

    private void SetAllowRequestsSilently(bool value)
    {
        _allowRequests = value;   // Set() by hodnotu znovu uložil na server
        OnPropertyChanged(nameof(AllowRequests));
    }

    /// <summary>
    /// The trimmed text is parsed and clamped to 1–72: "100" gives 72, "0" gives 1, and "" or "abc"
    /// gives 4.
    /// </summary>
    private int ApproveHours => int.TryParse(_approveHoursText.Trim(), out int hours) ? Math.Clamp(hours, 1, 72) : 4;

    private void UpdateButtons()
    {
        if (!IsAdmin)
            return;
        // Selecting a pending grant pre-fills the requested hours, clamped: a request for 96 hours
        // shows "72". Other statuses leave the text unchanged.
        if (Selected is { Status: AccessGrantStatus.Pending } g)
            ApproveHoursText = Math.Clamp(g.Hours, 1, 72).ToString();
        RelayCommand.Refresh();
    }

    private async Task DecideAsync(bool approve)
    {
        // This guard repeats the CanExecute rule, because ActivateGrantCommand and a delayed call
        // can reach this method too.
        if (Selected is not { Status: AccessGrantStatus.Pending } g)
            return;
        int hours = ApproveHours;
        // A blank note is sent as null, and any other note is sent trimmed.
        string? note = string.IsNullOrWhiteSpace(_note) ? null : _note.Trim();
        try
        {
            await Task.Run(() => _api.DecideAccessGrant(g.Id, approve, hours, note));
            if (approve)
                Info.Show(InfoBarSeverity.Success, L.T("admin.grants.approved.title"),
                          L.F("admin.grants.approved.text", ("user", g.UserName ?? g.UserLogin), ("node", g.NodeName), ("hours", hours)));
            else
                Info.Show(InfoBarSeverity.Informational, L.T("admin.grants.denied"), (g.UserName ?? g.UserLogin) + " → " + g.NodeName);
            // The note is cleared only after the server accepted the decision.
            Note = "";
            await Reload();
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("admin.grants.decisionFailed"), ex.Message);
        }
    }

    private async Task RevokeAsync()
    {
        if (Selected is not { IsActive: true } g)
            return;
        // Declining the destructive confirmation returns before any server call.
        if (!Dialogs.Ask(L.F("admin.grants.revoke.question", ("user", g.UserName ?? g.UserLogin), ("node", g.NodeName)), Title,
                destructive: true))
            return;
        try
        {
            await Task.Run(() => _api.RevokeAccessGrant(g.Id));
            Info.Show(InfoBarSeverity.Success, L.T("admin.grants.revoke.done"), (g.UserName ?? g.UserLogin) + " → " + g.NodeName);
            await Reload();
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("admin.grants.revoke.failed"), ex.Message);
        }
    }

    private async Task SaveAllowRequestsAsync(bool allow)
    {
        try
        {
            // On is stored as null and off as "off", which matches the check in Reload.
            await Task.Run(() => _api.SetSetting(AccessGrantSettingKey, allow ? null : "off"));
            Info.Show(InfoBarSeverity.Success,
                allow ? L.T("admin.grants.allow.on") : L.T("admin.grants.allow.off"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
        {
            // The switch is set back to its previous value without calling the setter, which would
            // start another save.
            SetAllowRequestsSilently(!allow);
            Info.Show(InfoBarSeverity.Error, L.T("admin.grants.settingFailed"), ex.Message);
        }
    }

    private void FillClients()
    {
        string search = _search.Trim();
        // The selected id is remembered so the selection survives refiltering. If the filter hides
        // that client, SelectedClient becomes null.
        string? selected = _selectedClient?.Id;
        var shown = _requestable
            .Where(c => search.Length == 0 || c.Path.Contains(search, StringComparison.CurrentCultureIgnoreCase))
            .ToList();
        Clients = shown;
        SelectedClient = shown.FirstOrDefault(c => c.Id == selected);
        IsClientsEmpty = shown.Count == 0;
        // The empty-list text tells apart having no requestable clients at all from having none
        // that match the search.
        if (_requestable.Count == 0)
        {
            ClientsEmptyTitle = L.T("admin.grants.clients.emptyTitle");
            ClientsEmptyDescription = L.T("admin.grants.clients.emptyDescription");
        }
        else
        {
            ClientsEmptyTitle = L.T("admin.grants.clients.noMatchTitle");
            ClientsEmptyDescription = L.F("admin.grants.clients.noMatchDescription", ("text", search));
        }
    }

    private void FillGrants(List<AccessGrant> grants)
    {
        // The selected grant's id is captured before the rows are replaced, so the same grant is
        // selected again afterwards.
        string? selectedId = Selected?.Id;
        // Pending requests sort first, active grants second and all others last. Within each group
        // the order is by RequestedAt descending, compared as strings with ordinal comparison.
        var rows = grants
            .OrderBy(g => g.Status == AccessGrantStatus.Pending ? 0 : g.IsActive ? 1 : 2)
            .ThenByDescending(g => g.RequestedAt, StringComparer.Ordinal)
            .Select(g => new GrantRow
            {
                Grant = g,
                ToolTip = string.IsNullOrEmpty(g.Reason) ? null : g.Reason,
                Bold = g.Status == AccessGrantStatus.Pending,
                StatusTone = g.Status == AccessGrantStatus.Pending ? Tone.Warning
                           : g.IsActive ? Tone.Success
                           : g.Status == AccessGrantStatus.Revoked ? Tone.Muted : Tone.Normal
            })
            .ToList();
        Grants = rows;
        SelectedGrant = rows.FirstOrDefault(r => r.Grant.Id == selectedId);
        IsGrantsEmpty = rows.Count == 0;
        // UpdateButtons is called even when the selection did not change, because a reload can
        // change the selected grant's status and therefore which commands are enabled.
        UpdateButtons();
    }

    /// <summary>Řádek seznamu žádostí.</summary>
    public sealed class GrantRow : ToneRow
    {
        /// <summary>
        /// A row wraps one AccessGrant and derives every display column from it. Only StatusTone
        /// and the ToneRow values are set when the row is created.
        /// </summary>
        public required AccessGrant Grant { get; init; }
        public string Client => Grant.NodeName;
        /// <summary>
        /// The display name is used when present; otherwise the login is shown.
        /// </summary>
        public string Who => Grant.UserName ?? Grant.UserLogin;
        public string Hours => L.F("admin.grants.hoursShort", ("hours", Grant.Hours));
        public string Reason => Grant.Reason;
        public string Status => AccessGrant.StatusName(Grant);
        public Tone StatusTone { get; init; }
        /// <summary>
        /// The request time is formatted from RequestedLocal, for example "2024-05-01 09:30".
        /// </summary>
        public string When => $"{Grant.RequestedLocal:yyyy-MM-dd HH:mm}";
        /// <summary>
        /// The text is empty for an undecided request, "name" when there is no note, and "name:
        /// note" when there is one.
        /// </summary>
        public string Decision =>
            Grant.DecidedBy is null ? ""
            : Grant.DecidedBy + (Grant.DecisionNote is null ? "" : ": " + Grant.DecisionNote);
    }
}
