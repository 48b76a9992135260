/*
 * Builds the certificate inventory window. It loads every certificate, the user list and the
 * certificate policy on a worker thread, then filters them by status, node and search text into
 * Rows, sorted by days left. Selecting a row fetches that certificate's full details, which fill
 * the editable form, the revoke fields and the detail lines. Commands either open child dialogs
 * through OpenDialog or call IRegistryApi inside Guard, which toggles IsBusy and shows expected
 * errors in Info. After a successful change, LoadAsync reloads everything and reselects by id.
 * OpenDialog and ConfirmCode must be set by the host; while OpenDialog is unset, the dialog
 * commands other than request do nothing.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Input;
using System.Windows.Media;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Registers;
using RDPConnManager.Wpf.ViewModels;

namespace RDPConnManager.Wpf.ViewModels.Registers;

/// <summary>
/// Evidencia de certificados: inventario con estado calculado, detalle completo y sus operaciones.
/// </summary>
public sealed partial class CertificatesViewModel : WindowViewModel
{
    private readonly IRegistryApi _api;
    private readonly IRegistryFiles _files;
    /// <summary>
    /// Copy delegate whose bool result chooses between the "copied" and "copy failed" messages for
    /// the CSR and thumbprint commands.
    /// </summary>
    private readonly Func<string, bool> _copy;
    /// <summary>
    /// Full node list as passed in, used for node-filter child matching and for the fetch dialog's
    /// node lookup, apart from the choice lists built from it.
    /// </summary>
    private readonly IReadOnlyList<RegistryNodeChoice> _nodes;
    /// <summary>
    /// Unfiltered result of the last load; ApplyFilter filters it and BuildLines looks up
    /// superseded and renewed neighbours in it.
    /// </summary>
    private List<CertificateEntry> _all = [];
    /// <summary>
    /// Filled once: LoadAsync only replaces it while it is empty and the load returned users, so
    /// Owners is built a single time.
    /// </summary>
    private List<AppUser> _users = [];
    private CertificatePolicy _policy = new();
    private string _search = "";
    private Option _statusFilter;
    private RegistryNodeChoice? _nodeFilter;
    private string _countText = "";
    private Row? _selected;
    private CertificateEntry? _details;
    /// <summary>
    /// Incremented by every detail request so that only the newest request's result or error is
    /// applied.
    /// </summary>
    private int _loadToken;

    // formulario de detalles editable
    private string _editName = "";
    private RegistryNodeChoice? _editNode;
    private UserChoice? _editOwner;
    private string _editNotes = "";
    private string _editEndpoint = "";

    // revocación
    private Option _revokeReason;
    private string _revokeNote = "";

    /// <summary>
    /// Changed through IsBusy so that every command's CanExecute is re-evaluated.
    /// </summary>
    private bool _busy;
    private IReadOnlyList<DetailLine> _lines = [];

    public CertificatesViewModel(IRegistryApi api, IRegistryFiles files, Func<string, bool> copy,
        IReadOnlyList<RegistryNodeChoice> nodes, bool isAdmin, string? nodeId)
    {
        _api = api;
        _files = files;
        _copy = copy;
        _nodes = nodes;
        IsAdmin = isAdmin;

        // Keys must match the cases in Matches; "current" is first and is the default filter.
        StatusFilters = new[]
        {
            new Option("current", L.T("certs.filter.current")),
            new Option("attention", L.T("certs.filter.attention")),
            new Option("pending", L.T("certs.filter.pending")),
            new Option("violations", L.T("certs.filter.violations")),
            new Option("archived", L.T("certs.filter.archived")),
            new Option("all", L.T("certs.filter.all"))
        };
        _statusFilter = StatusFilters[0];

        // The leading "*" entry means no node restriction in ApplyFilter.
        NodeFilters =
        [
            new RegistryNodeChoice("*", L.T("certs.filter.allNodes")),
            .. RegistryChoices.Nodes(nodes, isAdmin)
        ];
        // A null or unknown nodeId falls back to the "*" entry.
        _nodeFilter = nodeId is null ? NodeFilters[0] : NodeFilters.FirstOrDefault(n => n.Id == nodeId) ?? NodeFilters[0];
        EditNodes = RegistryChoices.Nodes(nodes, isAdmin);
        // Each key is the enum's integer value as an invariant string, which Revoke parses back; a
        // reason with value 2 has key "2".
        RevokeReasons = Enum.GetValues<CertificateRevocationReason>()
            .Select(r => new Option(((int)r).ToString(CultureInfo.InvariantCulture), RegistryText.ReasonName(r))).ToList();
        _revokeReason = RevokeReasons[0];

        // Refresh has no busy check, so it can start a load while another is running.
        RefreshCommand = new RelayCommand(() => _ = LoadAsync());
        ImportCommand = new RelayCommand(() => OpenImport(null), () => !_busy);
        RequestCommand = new RelayCommand(() => OpenRequest(null), () => !_busy);
        FetchCommand = new RelayCommand(OpenFetch, () => !_busy);
        PolicyCommand = new RelayCommand(OpenPolicy, () => IsAdmin && !_busy);

        // Each CanExecute reads _details and _busy; Details and IsBusy call RelayCommand.Refresh
        // whenever either one changes.
        SaveCommand = new RelayCommand(SaveDetails, () => _details is { CanEdit: true } && !_busy);
        RenewCommand = new RelayCommand(() => OpenRequest(_details), () => _details is { CanEdit: true, State: CertificateState.Active } && !_busy);
        ReplaceCommand = new RelayCommand(() => OpenImport(_details), () => _details is { CanEdit: true, State: CertificateState.Active } && !_busy);
        UploadSignedCommand = new RelayCommand(UploadSigned, () => _details is { CanEdit: true, State: CertificateState.Pending } && !_busy);
        CopyCsrCommand = new RelayCommand(() =>
        {
            var csr = _details?.CsrPem;
            SetInfo(csr is not null && _copy(csr) ? L.T("certs.ui.csrCopied") : L.T("certs.ui.copyFailed"), InfoBarSeverity.Success);
        }, () => _details?.CsrPem is not null);
        SavePublicCommand = new RelayCommand(SavePublic, () => _details?.CertificatePem is not null);
        ExportKeyCommand = new RelayCommand(ExportKey, () => _details is { CanExportKey: true } && !_busy);
        RevokeCommand = new RelayCommand(Revoke, () => _details is { CanEdit: true, State: CertificateState.Active or CertificateState.Pending } && !_busy);
        RestoreCommand = new RelayCommand(Restore, () => IsAdmin && _details is { State: CertificateState.Revoked } && !_busy);
        DeleteCommand = new RelayCommand(Delete, () => IsAdmin && _details is not null && !_busy);
        CopyThumbprintCommand = new RelayCommand(() =>
        {
            var pin = _details?.ThumbprintSha256;
            SetInfo(pin is not null && _copy(pin) ? L.T("certs.ui.thumbprintCopied") : L.T("certs.ui.copyFailed"), InfoBarSeverity.Success);
        }, () => _details?.ThumbprintSha256 is not null);
    }

    public bool IsAdmin { get; }
    /// <summary>
    /// Receives the export error and the certificate's node id (empty if none); returning true
    /// makes ExportKey retry the export once.
    /// </summary>
    public Func<Exception, string, bool>? ConfirmCode { get; set; }

    /// <summary>Abre un diálogo hijo y devuelve false si el usuario lo cancela.</summary>
    public Func<WindowViewModel, bool>? OpenDialog { get; set; }

    public IReadOnlyList<Option> StatusFilters { get; }
    public IReadOnlyList<RegistryNodeChoice> NodeFilters { get; }
    public IReadOnlyList<RegistryNodeChoice> EditNodes { get; }
    public IReadOnlyList<Option> RevokeReasons { get; }
    public ObservableCollection<Row> Rows { get; } = new();
    public IReadOnlyList<UserChoice> Owners { get; private set; } = Array.Empty<UserChoice>();
    public InfoBarState Info { get; } = new();

    public string Search
    {
        get => _search;
        // A null value becomes empty, and each change re-filters immediately.
        set { if (Set(ref _search, value ?? "")) ApplyFilter(); }
    }

    public Option StatusFilter
    {
        get => _statusFilter;
        // A null value resets the filter to the first status option.
        set { if (Set(ref _statusFilter, value ?? StatusFilters[0])) ApplyFilter(); }
    }

    public RegistryNodeChoice? NodeFilter
    {
        get => _nodeFilter;
        set { if (Set(ref _nodeFilter, value)) ApplyFilter(); }
    }

    public string CountText { get => _countText; private set => Set(ref _countText, value); }

    public bool IsBusy
    {
        get => _busy;
        private set { if (Set(ref _busy, value)) RelayCommand.Refresh(); }
    }

    public bool IsEmpty => Rows.Count == 0;

    public Row? Selected
    {
        get => _selected;
        set
        {
            // Each selection change starts a detail load for the row's id; a null row clears the
            // details.
            if (Set(ref _selected, value)) _ = LoadDetailsAsync(value?.Entry.Id);
        }
    }

    public CertificateEntry? Details
    {
        get => _details;
        private set
        {
            // Edit fields are reset through their backing fields, and all dependent properties are
            // notified together below.
            if (!Set(ref _details, value)) return;
            _editName = value?.Name ?? "";
            _editNotes = value?.Notes ?? "";
            _editEndpoint = value?.Endpoint ?? "";
            // If the certificate's node is not among EditNodes, a choice is made up from its id
            // and node name, using the id when there is no name, so the form still shows the node.
            _editNode = EditNodes.FirstOrDefault(n => n.Id == value?.NodeId)
                ?? (value?.NodeId is null ? null : new RegistryNodeChoice(value.NodeId, value.NodeName ?? value.NodeId));
            // An unknown or missing owner falls back to the first entry of Owners, or null when
            // Owners is empty.
            _editOwner = Owners.FirstOrDefault(o => o.Id == value?.OwnerUserId) ?? Owners.FirstOrDefault();
            _revokeNote = "";
            foreach (var p in new[]
            {
                nameof(EditName), nameof(EditNotes), nameof(EditEndpoint), nameof(EditNode), nameof(EditOwner), nameof(RevokeNote),
                nameof(HasDetails), nameof(IsPending), nameof(DetailsStatus), nameof(DetailsBrush), nameof(HasViolations),
                nameof(ViolationsText), nameof(CsrText), nameof(CanEditDetails), nameof(SanText), nameof(EkuText), nameof(IsRevoked),
                nameof(RevokedText)
            }) OnPropertyChanged(p);
            // Rebuilt on each change; BuildLines reads _all to name the renewed and superseded
            // neighbours.
            DetailLines = value is null ? new List<DetailLine>() : BuildLines(value);
            RelayCommand.Refresh();
        }
    }

    public bool HasDetails => _details is not null;
    public bool CanEditDetails => _details?.CanEdit == true;
    public bool IsPending => _details?.State == CertificateState.Pending;
    public bool IsRevoked => _details?.State == CertificateState.Revoked;
    public string RevokedText
    {
        get
        {
            var d = _details;
            if (d is null || d.State != CertificateState.Revoked) return "";
            // A missing revocation reason is shown as the enum's zero value.
            var text = L.F("certs.ui.revokedInfo", ("reason", RegistryText.ReasonName(d.RevocationReason ?? 0)),
                ("who", d.RevokedBy ?? ""), ("when", RegistryText.LocalDateTime(d.RevokedAt)));
            return text + (d.RevocationNote is { } note ? " – " + note : "");
        }
    }

    public string DetailsStatus => _details is null ? "" : RegistryText.StatusName(_details.Status);
    public Brush? DetailsBrush => _details is null ? null : RegistryText.StatusBrush(_details.Status);

    /// <summary>
    /// False when there are no details, because a null count compared with 0 is false.
    /// </summary>
    public bool HasViolations => _details?.Violations.Count > 0;
    public string ViolationsText => _details is null ? "" : string.Join(Environment.NewLine, _details.Violations.Select(v => "• " + v));
    public string CsrText => _details?.CsrPem ?? "";
    public string SanText => _details is null ? "" : string.Join(", ", _details.San);
    public string EkuText => _details is null ? "" : string.Join(", ", _details.Eku.Select(RegistryText.EkuName));
    public IReadOnlyList<DetailLine> DetailLines { get => _lines; private set => Set(ref _lines, value); }

    public string EditName { get => _editName; set => Set(ref _editName, value ?? ""); }
    public string EditNotes { get => _editNotes; set => Set(ref _editNotes, value ?? ""); }
    public string EditEndpoint { get => _editEndpoint; set => Set(ref _editEndpoint, value ?? ""); }
    public RegistryNodeChoice? EditNode { get => _editNode; set => Set(ref _editNode, value); }
    public UserChoice? EditOwner { get => _editOwner; set => Set(ref _editOwner, value); }
    public Option RevokeReason { get => _revokeReason; set => Set(ref _revokeReason, value); }
    public string RevokeNote { get => _revokeNote; set => Set(ref _revokeNote, value ?? ""); }
    public string RevokeHelp => L.T("certs.ui.revokeHelp");

    public ICommand RefreshCommand { get; }
    public ICommand ImportCommand { get; }
    public ICommand RequestCommand { get; }
    public ICommand FetchCommand { get; }
    public ICommand PolicyCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand RenewCommand { get; }
    public ICommand ReplaceCommand { get; }
    public ICommand UploadSignedCommand { get; }
    public ICommand CopyCsrCommand { get; }
    public ICommand SavePublicCommand { get; }
    public ICommand ExportKeyCommand { get; }
    public ICommand RevokeCommand { get; }
    public ICommand RestoreCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand CopyThumbprintCommand { get; }

    public override void OnLoaded() => _ = LoadAsync();

    private void SetInfo(string text, InfoBarSeverity severity = InfoBarSeverity.Success) => Info.Show(severity, null, text);
    private void ShowError(Exception ex) => Info.Show(InfoBarSeverity.Error, null, ex.Message);

    // --- carga ---------------------------------------------------------------

    public async Task LoadAsync(string? selectId = null)
    {
        // Keeps commands disabled for the whole reload, including the worker-thread part.
        IsBusy = true;
        try
        {
            // The three API calls run one after another on a worker thread. A user-list failure is
            // absorbed by SafeUsers, but a certificate or policy failure ends the load and keeps
            // the previous _all.
            var (certs, users, policy) = await Task.Run(() => (_api.GetCertificates(), SafeUsers(), _api.GetCertificatePolicy()));
            _all = certs;
            _policy = policy;
            if (_users.Count == 0 && users.Count > 0)
            {
                _users = users;
                Owners = RegistryChoices.Users(users, withNone: true);
                OnPropertyChanged(nameof(Owners));
            }
            // Reselects the requested id, or else the row that was selected before.
            ApplyFilter(selectId ?? _selected?.Entry.Id);
        }
        catch (Exception ex) when (RegistryText.IsExpected(ex)) { ShowError(ex); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Returns an empty list on an expected error so that certificates still load; since _users
    /// only fills while empty, a later load can still build Owners.
    /// </summary>
    private List<AppUser> SafeUsers()
    {
        try { return _api.GetUsers(); }
        catch (Exception ex) when (RegistryText.IsExpected(ex)) { return new List<AppUser>(); }
    }

    /// <summary>
    /// Filtro del inventario por estado.
    /// </summary>
    public static bool Matches(CertificateEntry e, string filter) => filter switch
    {
        "current" => e.Status is CertificateStatus.Active or CertificateStatus.RenewalDue or CertificateStatus.Expired
            or CertificateStatus.Pending or CertificateStatus.NotYetValid,
        "attention" => e.Status is CertificateStatus.RenewalDue or CertificateStatus.Expired
            || (e.Violations.Count > 0 && e.Status != CertificateStatus.Superseded),
        "pending" => e.Status == CertificateStatus.Pending,
        "violations" => e.Violations.Count > 0,
        "archived" => e.Status is CertificateStatus.Superseded or CertificateStatus.Revoked,
        _ => true
    };

    private void ApplyFilter(string? selectId = null) // El id explícito gana al seleccionado (borrar/restaurar lo invalida)
    {
        // With no explicit id, the current selection is kept if it survives the filter.
        selectId ??= _selected?.Entry.Id;
        var search = _search.Trim();
        var node = _nodeFilter?.Id;
        // Status uses Matches with the option key. Node "*" keeps all entries, while a null filter
        // or null id keeps only entries without a node. Otherwise an entry is kept when its NodeId
        // equals the filter or when ChildOf matches. Search is a case-insensitive substring test
        // over the listed fields and every SAN. Entries are sorted by DaysLeft with missing values
        // last, then by name; days -3, 5 and none sort in that order.
        var rows = _all
            .Where(e => Matches(e, _statusFilter.Key))
            .Where(e => node == "*" || (node is null ? e.NodeId is null
                : e.NodeId == node || _nodes.Any(n => n.Id == node) && ChildOf(e, node)))
            .Where(e => search.Length == 0 || new[]
            {
                e.Name, e.Subject, e.Issuer, e.NodeName, e.ClientName, e.ThumbprintSha256, e.ThumbprintSha1,
                e.SerialNumber, e.Endpoint
            }.Concat(e.San).Any(v => v?.Contains(search, StringComparison.CurrentCultureIgnoreCase) == true))
            .OrderBy(e => e.DaysLeft ?? int.MaxValue).ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(e => new Row(e)).ToList();
        // The same ObservableCollection is refilled so that bindings to Rows stay attached.
        Rows.Clear();
        foreach (var r in rows) Rows.Add(r);
        CountText = L.N("certs.ui.count", rows.Count);
        OnPropertyChanged(nameof(IsEmpty));
        // If the wanted id was filtered out, the first row is selected; if there are no rows,
        // nothing is selected.
        var select = rows.FirstOrDefault(r => r.Entry.Id == selectId) ?? rows.FirstOrDefault();
        // Clearing first makes Set report a change whenever a row is chosen. When no row exists,
        // Set sees null to null as no change, so the next line clears the details explicitly.
        _selected = null;
        Selected = select;
        if (select is null) _ = LoadDetailsAsync(null);
        OnPropertyChanged(nameof(Selected));
    }

    /// <summary>
    /// An entry counts as under a node when its ClientName equals that node's Name and it has any
    /// NodeId. For node "n1" named "srv", an entry with ClientName "srv" and NodeId "n7" matches.
    /// </summary>
    private bool ChildOf(CertificateEntry e, string nodeId)
    {
        var node = _nodes.FirstOrDefault(n => n.Id == nodeId);
        return node is not null && e.ClientName == node.Name && e.NodeId is not null;
    }

    private async Task LoadDetailsAsync(string? id)
    {
        // The token is taken before any await; a later call, including a clear with a null id,
        // bumps it so that this call's result and error are ignored.
        var token = ++_loadToken;
        if (id is null) { Details = null; return; }
        try
        {
            var details = await Task.Run(() => _api.GetCertificate(id));
            if (token == _loadToken) Details = details;
        }
        catch (Exception ex) when (RegistryText.IsExpected(ex))
        {
            if (token == _loadToken) { Details = null; ShowError(ex); }
        }
    }

    private List<DetailLine> BuildLines(CertificateEntry e)
    {
        // Lines with an empty value are dropped at the end, so a missing serial or signature
        // algorithm produces no line.
        var lines = new List<DetailLine>
        {
            new(L.T("certs.field.subject"), e.Subject ?? ""),
            new(L.T("certs.field.issuer"), e.Issuer ?? ""),
            new(L.T("certs.field.serial"), e.SerialNumber ?? "", Mono: true),
            new(L.T("certs.field.validFrom"), RegistryText.LocalDateTime(e.NotBefore)),
            new(L.T("certs.field.validTo"), RegistryText.LocalDateTime(e.NotAfter) + (e.DaysLeft is { } d ? " (" + RegistryText.DaysText(d) + ")" : "")),
            new(L.T("certs.field.key"), RegistryText.KeyText(e)),
            new(L.T("certs.field.signature"), e.SignatureAlgorithm ?? ""),
            new(L.T("certs.field.sha256"), e.ThumbprintSha256 ?? "", Mono: true),
            new(L.T("certs.field.sha1"), e.ThumbprintSha1 ?? "", Mono: true),
            new(L.T("certs.field.san"), string.Join(", ", e.San)),
            new(L.T("certs.field.eku"), string.Join(", ", e.Eku.Select(RegistryText.EkuName))),
            new(L.T("certs.field.material"), Material(e)),
            new(L.T("certs.field.added"), RegistryText.LocalDateTime(e.CreatedAt) + " · " + e.CreatedBy)
        };
        // The kind line joins the CA and self-signed texts and is only added when at least one
        // applies.
        if (e.IsCa || e.SelfSigned)
            lines.Add(new DetailLine(L.T("certs.field.kind"),
                string.Join(", ", new[] { e.IsCa ? L.T("certs.ui.ca") : null, e.SelfSigned ? L.T("certs.ui.selfSigned") : null }.Where(t => t is not null))));
        if (e.ChainCount > 0)
            lines.Add(new DetailLine(L.T("certs.field.chain"), L.N("certs.ui.chainCount", e.ChainCount)));
        // Neighbour names come from the loaded inventory; an id not found there adds no line.
        if (e.SupersededById is not null)
        {
            var next = _all.FirstOrDefault(c => c.Id == e.SupersededById);
            if (next is not null) lines.Add(new DetailLine(L.T("certs.field.supersededBy"), next.Name));
        }
        if (e.RenewsId is not null)
        {
            var prev = _all.FirstOrDefault(c => c.Id == e.RenewsId);
            if (prev is not null) lines.Add(new DetailLine(L.T("certs.field.renews"), prev.Name));
        }
        return lines.Where(l => l.Value.Length > 0).ToList();
    }

    /// <summary>Qué material técnico se conserva, sin exponer huellas: legible para no desarrollador.</summary>
    private static string Material(CertificateEntry e)
    {
        // Collects the texts for the private key, the original file with its format in upper case,
        // and the PFX password, in that order; with none of them, the public-only text is used.
        var parts = new List<string>();
        if (e.HasPrivateKey) parts.Add(L.T("certs.ui.hasKey"));
        if (e.HasOriginalFile) parts.Add(L.F("certs.ui.hasFile", ("format", (e.SourceFormat ?? "").ToUpperInvariant())));
        if (e.HasPfxPassword) parts.Add(L.T("certs.ui.hasPassword"));
        return parts.Count == 0 ? L.T("certs.ui.publicOnly") : string.Join(", ", parts);
    }

    /// <summary>
    /// Id of the node filter unless it is "*" or null; dialogs use it to preselect the node for a
    /// new certificate.
    /// </summary>
    private string? CurrentNodeId => _nodeFilter?.Id is { } id && id != "*" ? id : null;

    // --- diálogos ------------------------------------------------------------

    private void OpenImport(CertificateEntry? replaces)
    {
        // When Owners is empty, a single "none" choice is passed so the dialog always has an owner
        // list; replaces is null for a plain import.
        var dialog = new CertificateImportViewModel(_api, _files, EditNodes,
            Owners.Count > 0 ? Owners : new[] { new UserChoice(null, L.T("certs.ui.none")) }, CurrentNodeId, replaces);
        // A reload happens only when the dialog was confirmed and produced a result, and it
        // selects the new certificate.
        if (OpenDialog?.Invoke(dialog) == true && dialog.Result is not null)
        {
            SetInfo(L.F("certs.ui.imported", ("name", dialog.Result.Name)), InfoBarSeverity.Success);
            _ = LoadAsync(dialog.Result.Id);
        }
    }

    private void OpenRequest(CertificateEntry? renews)
    {
        var dialog = new CertificateRequestViewModel(_api, _files, _copy, EditNodes,
            Owners.Count > 0 ? Owners : new[] { new UserChoice(null, L.T("certs.ui.none")) }, CurrentNodeId, _policy, renews);
        // Here the reload depends only on Result, not on the dialog's return value, and no message
        // is shown.
        OpenDialog?.Invoke(dialog);
        if (dialog.Result is not null) _ = LoadAsync(dialog.Result.Id);
    }

    private void OpenFetch()
    {
        var node = _nodes.FirstOrDefault(n => n.Id == CurrentNodeId);
        var endpoint = _details?.Endpoint;
        string? host = null;
        int? port = null;
        // The endpoint is split at its last colon, so "srv01:3389" gives host "srv01" and port
        // 3389. No colon, a colon at index 0, or a non-numeric port leaves both host and port
        // null.
        if (endpoint is not null && endpoint.LastIndexOf(':') is > 0 and var colon
            && int.TryParse(endpoint[(colon + 1)..], out var p))
        {
            host = endpoint[..colon];
            port = p;
        }
        // The node comes from the filter, or else from the selected certificate.
        var dialog = new CertificateFetchViewModel(_api, EditNodes, IsAdmin, node?.Id ?? _details?.NodeId, host, port);
        if (OpenDialog?.Invoke(dialog) == true && dialog.Result is not null)
        {
            SetInfo(L.F("certs.ui.imported", ("name", dialog.Result.Name)), InfoBarSeverity.Success);
            _ = LoadAsync(dialog.Result.Id);
        }
    }

    private void OpenPolicy()
    {
        var dialog = new CertificatePolicyViewModel(_api, _policy);
        if (OpenDialog?.Invoke(dialog) == true && dialog.Result is not null)
        {
            // The new policy is used right away by later request dialogs; the reload then fetches
            // it again from the API.
            _policy = dialog.Result;
            SetInfo(L.T("certs.policy.saved"), InfoBarSeverity.Success);
            _ = LoadAsync();
        }
    }

    // --- operaciones sobre el certificado seleccionado ------------------------

    private void Guard(Action action)
    {
        // The action runs synchronously on the calling thread, and only expected exceptions are
        // turned into an error message.
        IsBusy = true;
        try { action(); }
        catch (Exception ex) when (RegistryText.IsExpected(ex)) { ShowError(ex); }
        finally { IsBusy = false; }
    }

    public void SaveDetails()
    {
        if (_details is null) return;
        Guard(() =>
        {
            // Sends the id and the trimmed editable fields; every other field of the entry is left
            // at its default.
            var saved = _api.SaveCertificate(new CertificateEntry
            {
                Id = _details.Id, Name = _editName.Trim(), NodeId = _editNode?.Id, OwnerUserId = _editOwner?.Id,
                Notes = _editNotes.Trim(), Endpoint = _editEndpoint.Trim()
            });
            SetInfo(L.F("certs.ui.saved", ("name", saved.Name)), InfoBarSeverity.Success);
            _ = LoadAsync(saved.Id);
        });
    }

    private void UploadSigned()
    {
        if (_details is not { } current) return;
        // A null path means the file dialog was cancelled; otherwise the file is sent as base64
        // together with its name.
        var path = _files.Open(L.T("certs.import.filter") + "|*.pfx;*.p12;*.pem;*.crt;*.cer;*.der;*.key");
        if (path is null) return;
        Guard(() =>
        {
            var completed = _api.CompleteCertificateRequest(current.Id, Path.GetFileName(path), Convert.ToBase64String(_files.Read(path)));
            SetInfo(L.F("certs.ui.completed", ("name", completed.Name)), InfoBarSeverity.Success);
            _ = LoadAsync(completed.Id);
        });
    }

    private void SavePublic()
    {
        var pem = _details?.CertificatePem;
        if (pem is null) return;
        // The suggested file name is the certificate name with unsafe characters replaced.
        var path = _files.Save(SafeName(_details!.Name) + ".crt", L.T("certs.ui.pemFilter") + "|*.crt;*.pem");
        if (path is not null)
            Guard(() => _files.Write(path, Encoding.ASCII.GetBytes(pem + (_details.ChainPem is { } chain ? "\n" + chain : ""))));
    }

    private void ExportKey()
    {
        if (_details is null) return;
        var details = _details;
        Guard(() =>
        {
            CertificateFile file;
            // An error that a confirmed code prompt answers is retried once.
            try { file = _api.ExportCertificateKey(details.Id, "pfx"); }
            catch (Exception ex) when (ConfirmCode?.Invoke(ex, details.NodeId ?? "") == true)
            { file = _api.ExportCertificateKey(details.Id, "pfx"); }
            // Cancelling the save dialog ends quietly, after the key has already been exported.
            if (_files.Save(file.FileName, L.T("certs.import.filter") + "|*.pfx;*.p12") is not { } path) return;
            // The exported data arrives as base64 and is decoded to bytes before writing.
            _files.Write(path, Convert.FromBase64String(file.Data));
            SetInfo(L.F("certs.export.saved", ("file", Path.GetFileName(path))), InfoBarSeverity.Success);
        });
    }

    /// <summary>
    /// An empty name becomes "certificate", and each invalid file-name character and '*' becomes
    /// '_'; on Windows "web:01/a" becomes "web_01_a".
    /// </summary>
    private static string SafeName(string name) => string.Concat((name.Length > 0 ? name : "certificate").Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '*' ? '_' : c));

    public void Revoke()
    {
        if (_details is null || _revokeReason is null) return;
        // Turns the option key back into the enum value, as built in the constructor.
        var reason = (CertificateRevocationReason)int.Parse(_revokeReason.Key, CultureInfo.InvariantCulture);
        // Nothing is sent unless the user confirms the destructive prompt.
        if (!Dialogs.Ask(L.F("certs.ui.revokeAsk", ("name", _details.Name), ("reason", _revokeReason.Name)),
                L.T("certs.ui.revokeTitle"), destructive: true)) return;
        Guard(() =>
        {
            // A note that is empty or only whitespace is sent as null; any other note is trimmed.
            var revoked = _api.RevokeCertificate(_details.Id, reason, string.IsNullOrWhiteSpace(_revokeNote) ? null : _revokeNote.Trim());
            SetInfo(L.F("certs.ui.revoked", ("name", revoked.Name)), InfoBarSeverity.Warning);
            _ = LoadAsync(revoked.Id);
        });
    }

    private void Restore()
    {
        if (_details is null) return;
        Guard(() =>
        {
            // No confirmation and no message; the reload selects the restored certificate.
            var restored = _api.RestoreCertificate(_details.Id);
            _ = LoadAsync(restored.Id);
        });
    }

    private void Delete()
    {
        if (_details is null) return;
        if (!Dialogs.Ask(L.F("certs.ui.deleteAsk", ("name", _details.Name)), L.T("certs.ui.deleteTitle"), destructive: true)) return;
        Guard(() =>
        {
            _api.DeleteCertificate(_details.Id);
            // Reloads without an id; the deleted entry no longer matches, so the first remaining
            // row is selected.
            _ = LoadAsync();
        });
    }

    /// <summary>
    /// Key drives filtering and parsing, and Name is the text shown.
    /// </summary>
    public sealed record Option(string Key, string Name);
    /// <summary>
    /// Mono marks values such as the serial number and thumbprints for monospaced display.
    /// </summary>
    public sealed record DetailLine(string Label, string Value, bool Mono = false);

    public sealed class Row
    {
        public Row(CertificateEntry entry) => Entry = entry;
        public CertificateEntry Entry { get; }
        public string Name => Entry.Name;
        /// <summary>
        /// No node gives the global-registry text. A missing client name, or one equal to the node
        /// name, gives the node name; otherwise the result reads "client › node".
        /// </summary>
        public string Where => Entry.NodeName is null ? L.T("certs.ui.globalRegistry")
            : Entry.ClientName is null || Entry.ClientName == Entry.NodeName ? Entry.NodeName! : Entry.ClientName + " › " + Entry.NodeName;
        public string Subject => Entry.Subject ?? "";
        public string Issuer => Entry.Issuer ?? "";
        public string ValidUntil => RegistryText.LocalDate(Entry.NotAfter);
        /// <summary>
        /// Blank for pending, superseded and revoked entries, where days left are not shown.
        /// </summary>
        public string Days => Entry.Status is CertificateStatus.Pending or CertificateStatus.Superseded or CertificateStatus.Revoked ? ""
            : RegistryText.DaysText(Entry.DaysLeft);
        public string StatusText => RegistryText.StatusName(Entry.Status);
        public Brush StatusBrush => RegistryText.StatusBrush(Entry.Status);
        public string KeyText => RegistryText.KeyText(Entry);
        public bool HasViolations => Entry.Violations.Count > 0;
        public string ViolationsText => string.Join(Environment.NewLine, Entry.Violations);
        public bool HasKey => Entry.HasPrivateKey;
    }
}
