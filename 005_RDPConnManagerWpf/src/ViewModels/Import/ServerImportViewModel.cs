/*
 * View model for a window that imports servers into one client's subtree of the connection tree.
 * The servers come from Active Directory or Hyper-V, read on a chosen host through a remote tools
 * session, or from a network scan. The constructor builds the host, folder and credential choice
 * lists from the tree and derives default picks. Load validates the inputs and reads an
 * ImportList, either in the background or through ReadRemote, and ShowList matches that list
 * against existing nodes to produce selectable rows. Import turns the selected rows into a plan,
 * confirms any deletions, saves in the background, reloads the host and shows the same list again.
 * The last list read is kept in _list and shared by ShowList, AddressMode and Import, and IsBusy
 * gates the commands while work runs.
 */
using System.Collections.ObjectModel;
using System.Threading;
using System.Net;
using RDPConnManager.Models;
using RDPConnManager.Link;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Import;
using RDPConnManager.Wpf.Services.RemoteTools;

namespace RDPConnManager.Wpf.ViewModels.Import;

public sealed class ServerImportViewModel : WindowViewModel
{
    //  0 = AD, 1 = Hyper-V, 2 = scan
    public const int SourceAd = 0, SourceHyperV = 1, SourceScan = 2;

    private readonly IMainHost _host;
    /// <summary>
    /// Cancelled by OnClosed; its token goes to session.RunAsync, so a remote read still running
    /// stops when the window closes, and ReadRemote then returns null without reporting anything.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();
    /// <summary>
    /// Stays null until a read succeeds; Import does nothing and AddressMode does not redraw while
    /// it is null.
    /// </summary>
    private ImportList? _list;

    public ServerImportViewModel(IMainHost host, ConnectionNode scope, int source = SourceAd)
    {
        _host = host;
        // Falls back to the given scope itself when ClientOf returns null, so every later tree
        // query is rooted at Client.
        Client = host.Tree.ClientOf(scope) ?? scope;
        _source = source;
        Title = ImportTexts.WindowTitleFor(Client.Name);
        ScopePath = host.Tree.PathOf(Client);
        // A non-null message here disables LoadCommand and ImportCommand and is shown as a warning
        // in OnLoaded.
        EditDenied = host.Access.CanEdit(Client) ? null : ImportTexts.NoEditRight;

        // Only nodes for which RemoteToolsAccess.NotApplicable returns null and the user has
        // access are offered, sorted by name case-insensitively in the current culture.
        foreach (var node in host.Tree.DescendantsAndSelf(Client)
                                   .Where(n => RemoteToolsAccess.NotApplicable(n) == null && host.Access.HasAccess(n))
                                   .OrderBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            Hosts.Add(new ImportChoice(node.Id, node.Name, node.Host?.Trim()));
        }
        // Picks the first host whose name or detail contains one of the words, else the first
        // host; with no hosts it stays null and Validate reports ChooseHost. For example,
        // "srv-dc01" matches "dc".
        _adHost = Hosts.FirstOrDefault(h => Likely(h, "dc", "ad", "domain", "kontroler")) ?? Hosts.FirstOrDefault();
        _hyperVHost = Hosts.FirstOrDefault(h => Likely(h, "hv", "hyper", "host")) ?? Hosts.FirstOrDefault();

        // The entry with a null Id stands for "create a new folder"; IsNewFolder tests exactly
        // that, and it is the default choice.
        Folders.Add(new ImportChoice(null, ImportTexts.NewFolderOption));
        foreach (var node in host.Tree.DescendantsAndSelf(Client)
                                   .Where(n => n.IsFolder)
                                   .OrderBy(n => host.Tree.PathOf(n), StringComparer.CurrentCultureIgnoreCase))
        {
            Folders.Add(new ImportChoice(node.Id, host.Tree.PathOf(node)));
        }
        _folder = Folders[0];

        // The entry with a null Id means no credential; its Id reaches ImportRunner.Plan as
        // Credential?.Id.
        Credentials.Add(new ImportChoice(null, ImportTexts.NoCredentialOption));
        foreach (var cred in host.Tree.CredentialsFor(Client))
        {
            Credentials.Add(new ImportChoice(cred.Id, cred.Name, cred.DisplayUser));
        }
        _credential = Credentials[0];

        var tunnel = RemoteChannel.TunnelOf(host, Client)?.Tunnel;
        RouteText = tunnel is not null ? ImportTexts.RouteTunnel(tunnel.Name) : ImportTexts.RouteDirect;
        var nets = Networks.Parse(tunnel?.Routes);
        NetworksText = nets.Count > 0 ? ImportTexts.ClientNetworks(string.Join(", ", nets)) : "";
        //  the first client network, widened to a /24 when it is larger than a /22
        var own = nets.FirstOrDefault();
        _scanRange = nets.Count == 0 ? "" : own.PrefixLength >= 22 ? own.ToString() : new IPNetwork(own.BaseAddress, 24).ToString();

        // SourceIndex replaces this default name with the default for the new source only while
        // the name still equals one of the default names.
        _newFolderName = ImportTexts.DefaultFolder(Kind, DateTime.Now);

        // IsBusy's setter calls RelayCommand.Refresh, so these predicates are evaluated again when
        // work starts and ends.
        LoadCommand = new AsyncRelayCommand(Load, () => !IsBusy && EditDenied is null);
        ImportCommand = new AsyncRelayCommand(Import, () => !IsBusy && EditDenied is null && Rows.Any(r => r.IsSelected));
        SelectNewCommand = new RelayCommand(() => Select(r => r.Status == ImportStatus.New), () => Rows.Count > 0);
        SelectNoneCommand = new RelayCommand(() => Select(_ => false), () => Rows.Count > 0);
    }

    /// <summary>
    /// Case-insensitive substring test on the choice's text or detail; a null detail counts as
    /// empty.
    /// </summary>
    private static bool Likely(ImportChoice choice, params string[] words) =>
        words.Any(w => choice.Text.Contains(w, StringComparison.OrdinalIgnoreCase)
                   || (choice.Detail ?? "").Contains(w, StringComparison.OrdinalIgnoreCase));

    public InfoBarState Info { get; } = new();
    public ObservableCollection<ImportChoice> Hosts { get; } = [];
    public ObservableCollection<ImportChoice> Folders { get; } = [];
    public ObservableCollection<ImportChoice> Credentials { get; } = [];
    public ObservableCollection<ImportRowViewModel> Rows { get; } = [];
    public IReadOnlyList<string> AddressModes { get; } = [ImportTexts.AddressDns, ImportTexts.AddressIp];

    public ConnectionNode Client { get; }
    public string Title { get; }
    public string ScopePath { get; }
    public string? EditDenied { get; }
    public string RouteText { get; }
    public string NetworksText { get; }
    public bool ScanAvailable => _host.Api is not null;

    public AsyncRelayCommand LoadCommand { get; }
    public AsyncRelayCommand ImportCommand { get; }
    public RelayCommand SelectNewCommand { get; }
    public RelayCommand SelectNoneCommand { get; }

    public string AdHint => ImportTexts.AdHint;
    public string HyperVHint => ImportTexts.HyperVHint;
    public string ScanHint => ImportTexts.ScanHint;
    /// <summary>
    /// Any index other than 1 or 2 maps to Active Directory, in line with Validate's default
    /// branch, which handles the scan.
    /// </summary>
    public ImportSourceKind Kind => SourceIndex switch { 1 => ImportSourceKind.HyperV, 2 => ImportSourceKind.NetworkScan, _ => ImportSourceKind.ActiveDirectory };

    private int _source;
    public int SourceIndex
    {
        get => _source;
        set
        {
            // Set returns false when the value is unchanged, so the folder name is not touched in
            // that case; a name the user typed matches no default and is kept.
            if (!Set(ref _source, value)) return;
            //  the folder name follows the source only while it is still one of the default names
            if (Enum.GetValues<ImportSourceKind>().Any(
                    k => NewFolderName == ImportTexts.DefaultFolder(k, DateTime.Now)))
                NewFolderName = ImportTexts.DefaultFolder(Kind, DateTime.Now);
        }
    }

    private ImportChoice? _adHost;
    public ImportChoice? AdHost { get => _adHost; set => Set(ref _adHost, value); }

    private ImportChoice? _hyperVHost;
    public ImportChoice? HyperVHost { get => _hyperVHost; set => Set(ref _hyperVHost, value); }

    private bool _adServersOnly = true;
    public bool AdServersOnly { get => _adServersOnly; set => Set(ref _adServersOnly, value); }

    private bool _adEnabledOnly = true;
    public bool AdEnabledOnly { get => _adEnabledOnly; set => Set(ref _adEnabledOnly, value); }

    private bool _adUseDays = true;
    public bool AdUseDays { get => _adUseDays; set => Set(ref _adUseDays, value); }

    private string _adDays = "90";
    public string AdDays { get => _adDays; set => Set(ref _adDays, value); }

    private string _adSearchBase = "";
    public string AdSearchBase { get => _adSearchBase; set => Set(ref _adSearchBase, value); }

    private bool _hyperVRunningOnly;
    public bool HyperVRunningOnly { get => _hyperVRunningOnly; set => Set(ref _hyperVRunningOnly, value); }

    private string _scanRange = "";
    public string ScanRange { get => _scanRange; set => Set(ref _scanRange, value); }

    private bool _scanReverseDns = true;
    public bool ScanReverseDns { get => _scanReverseDns; set => Set(ref _scanReverseDns, value); }

    private int _addressMode;
    public int AddressMode
    {
        get => _addressMode;
        set
        {
            if (!Set(ref _addressMode, value)) return;
            // Matches the current list again with the new address mode; the SourceKey is the same,
            // so ShowList keeps the row selections.
            if (_list is not null) ShowList(_list);
        }
    }
    /// <summary>
    /// Index 0 is the DNS entry, the first item in AddressModes.
    /// </summary>
    public bool PreferDns => AddressMode == 0;

    private ImportChoice? _folder;
    public ImportChoice? Folder
    {
        get => _folder;
        // IsNewFolder is derived from Folder, so the view is notified of it whenever the folder
        // changes.
        set { if (Set(ref _folder, value)) OnPropertyChanged(nameof(IsNewFolder)); }
    }
    public bool IsNewFolder => Folder?.Id is null;

    private string _newFolderName = "";
    public string NewFolderName { get => _newFolderName; set => Set(ref _newFolderName, value); }

    private ImportChoice? _credential;
    public ImportChoice? Credential { get => _credential; set => Set(ref _credential, value); }

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; private set { if (Set(ref _isBusy, value)) RelayCommand.Refresh(); } }

    private string? _busyText;
    public string? BusyText { get => _busyText; private set => Set(ref _busyText, value); }

    private string _status = "";
    public string Status { get => _status; private set => Set(ref _status, value); }

    /// <summary>
    /// Recomputed on every read; the PropertyChanged handlers attached in ShowList raise it when a
    /// row's selection changes.
    /// </summary>
    public int SelectedCount => Rows.Count(r => r.IsSelected);

    public override void OnLoaded()
    {
        if (EditDenied is not null)
            Info.Show(InfoBarSeverity.Warning, ImportTexts.WindowTitle, EditDenied);
    }

    public override void OnClosed() => _closed.Cancel();

    /// <summary>
    /// Returns null when the inputs for the current source are usable, otherwise the message to
    /// show. For AD with days enabled, "90" passes, while "0", "4000" and non-numbers fail the
    /// 1–3650 range check.
    /// </summary>
    public string? Validate()
    {
        switch (SourceIndex)
        {
            case SourceAd:
                if (AdHost?.Id is null) return ImportTexts.ChooseHost;
                if (AdUseDays && (!int.TryParse(AdDays.Trim(), System.Globalization.NumberStyles.Integer,
                                                System.Globalization.CultureInfo.CurrentCulture, out var days) || days < 1 || days > 3650))
                    return ImportTexts.InvalidDays;
                if (!ImportScripts.ValidSearchBase(AdSearchBase)) return ImportTexts.InvalidSearchBase;
                return null;

            case SourceHyperV:
                return HyperVHost?.Id is null ? ImportTexts.ChooseHost : null;

            default:
                if (!ScanAvailable) return ImportTexts.ScanNeedsApi;
                return NetworkScan.TryParseRange(ScanRange, out _, out var rangeError) ? null : rangeError;
        }
    }

    private async Task Load()
    {
        // Validation failures appear as a warning, and nothing is read.
        if (Validate() is { } invalid)
        {
            Info.Show(InfoBarSeverity.Warning, ImportTexts.ReadFailed, invalid);
            return;
        }
        Info.Close();
        IsBusy = true;
        try
        {
            ImportList? list;
            if (SourceIndex == SourceScan)
            {
                BusyText = ImportTexts.BusyScan;
                // The range and reverse DNS flag are read on the calling thread, so the background
                // scan works from fixed values.
                var range = ScanRange.Trim();
                var reverse = ScanReverseDns;
                list = await Task.Run(() => ImportRunner.Scan(_host, Client, range, reverse));
            }
            else
            {
                // The null-forgiving operators rest on Validate having rejected a host with a null
                // Id.
                var nodeId = SourceIndex == SourceAd ? AdHost!.Id! : HyperVHost!.Id!;
                // If the node is no longer in the tree, Load returns quietly; finally still clears
                // the busy state.
                if (_host.Tree.Get(nodeId) is not { } node) return;
                BusyText = SourceIndex == SourceAd ? ImportTexts.BusyAd : ImportTexts.BusyHyperV;
                list = await ReadRemote(node);
            }
            // A null list means ReadRemote has already shown its error, or the window was closed.
            if (list is null) return;
            ShowList(list);
            if (list.Partial) Info.Show(InfoBarSeverity.Warning, ImportTexts.SourceScan, ImportTexts.ScanTruncated);
            else if (list.Items.Count == 0) Info.Show(InfoBarSeverity.Informational, ImportTexts.SourceName(list.Kind), ImportTexts.NothingFound);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Cancellations and timeouts are shown as NoAnswer, other errors by their message;
            // OutOfMemoryException is not caught.
            Info.Show(InfoBarSeverity.Error, ImportTexts.ReadFailed,
                      e is OperationCanceledException or TimeoutException ? ImportTexts.NoAnswer : e.Message);
        }
        finally
        {
            IsBusy = false;
            BusyText = null;
        }
    }

    /// <summary>
    /// Reads the Active Directory or Hyper-V list from the chosen host through a remote tools session,
    /// asking the user about an untrusted certificate or a TrustedHosts entry when the session needs it.
    /// </summary>
    private Task<ImportList?> ReadRemote(ConnectionNode node)
    {
        // These checks run before any session exists; a refusal is shown and a completed task with
        // null is returned.
        var deny = Features.RemoteToolsDenied(_host, node);
        if (deny is not null) { Info.Show(InfoBarSeverity.Error, ImportTexts.ReadFailed, deny); return Task.FromResult<ImportList?>(null); }

        if (RemoteToolsSession.Create(_host, node, out var denial) is not { } session)
        {
            if (denial is not null) Info.Show(InfoBarSeverity.Error, ImportTexts.ReadFailed, denial);
            return Task.FromResult<ImportList?>(null);
        }

        // The session calls these callbacks to let the user accept an untrusted certificate or a
        // TrustedHosts entry; the certificate question is shown as destructive.
        session.ConfirmInsecureCertificate = message =>
            Dialogs.Ask(L.F("remote.features.certQuestion",
                            ("name", node.Name),
                            ("message", message)),
                        L.T("remote.tools.certTitle"),
                        destructive: true, DialogKind.Warning);
        session.ConfirmTrustedHosts = message =>
            Dialogs.Ask(L.F("remote.features.trustedHostsQuestion",
                            ("message", message),
                            ("entry", TrustedHostsSetup.Entry)),
                        "WinRM – TrustedHosts", destructive: false, DialogKind.Question);

        // Run is a local function; await using disposes the session when Run ends, whether it
        // returns, fails or is cancelled.
        return Run();

        async Task<ImportList?> Run()
        {
            await using (session)
            {
                try
                {
                    // Active Directory queries get four minutes and Hyper-V queries three.
                    var timeout = TimeSpan.FromMinutes(SourceIndex == SourceAd ? 4 : 3);
                    // int.Parse does not throw here because Validate has already parsed the same
                    // text with the current culture; a blank search base is passed as null.
                    var reply = SourceIndex == SourceAd
                        ? ImportScripts.ActiveDirectory(ImportScripts.AdFilter(AdServersOnly, AdEnabledOnly,
                              AdUseDays ? int.Parse(AdDays.Trim(), System.Globalization.CultureInfo.CurrentCulture) : null,
                              DateTime.UtcNow),
                          string.IsNullOrWhiteSpace(AdSearchBase) ? null : AdSearchBase)
                        : ImportScripts.HyperV(HyperVRunningOnly);
                    var json = await session.RunAsync(reply, _closed.Token, timeout);
                    return SourceIndex == SourceAd
                        ? ImportParser.ActiveDirectory(json, ServerImport.HostOf(node))
                        : ImportParser.HyperV(json, ServerImport.HostOf(node));
                }
                catch (OperationCanceledException) when (_closed.IsCancellationRequested) { return null; }
                catch (Exception e) when (e is not OutOfMemoryException and not System.Text.Json.JsonException)
                {
                    Info.Show(InfoBarSeverity.Error, ImportTexts.ReadFailed, session.Explain(e));
                    return null;
                }
            }
        }
    }

    /// <summary>Puts a freshly read list in the table — also after switching the address mode, keeping the choices already made.</summary>
    public void ShowList(ImportList list)
    {
        // Earlier selections carry over only when the new list has the same SourceKey; otherwise
        // each row starts selected exactly when its status is New.
        var previous = _list?.SourceKey == list.SourceKey
            ? Rows.ToDictionary(r => RowKey(r.Match), r => r.IsSelected)
            : new Dictionary<string, bool>();
        _list = list;

        Rows.Clear();
        foreach (var match in ServerImport.Match(list, _host.Tree.DescendantsAndSelf(Client), PreferDns))
        {
            var row = new ImportRowViewModel(match, previous.TryGetValue(RowKey(match), out var was)
                ? was : match.Status == ImportStatus.New);
            row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ImportRowViewModel.IsSelected)) OnPropertyChanged(nameof(SelectedCount)); };
            Rows.Add(row);
        }

        // Statuses that do not occur get a count of zero from GetValueOrDefault.
        var counts = Rows.GroupBy(r => r.Status).ToDictionary(g => g.Key, g => g.Count());
        var found = ImportTexts.Found(list.Items.Count,
            counts.GetValueOrDefault(ImportStatus.New),
            counts.GetValueOrDefault(ImportStatus.AddressChanged),
            counts.GetValueOrDefault(ImportStatus.Missing));
        // The list's own summary, when non-empty, comes before the found counts.
        Status = list.Summary is { Length: > 0 } summary ? summary + " " + found : found;
        OnPropertyChanged(nameof(SelectedCount));
        // The row count and selection changed, so can-execute of SelectNew, SelectNone and Import
        // is queried again.
        RelayCommand.Refresh();
    }

    /// <summary>
    /// Keys a row by its <i>candidate</i>, falling back to the matched node, so a choice survives
    /// re-matching after the address mode changes.
    /// </summary>
    private static string RowKey(ImportMatch match) => match.Candidate?.Key ?? "node:" + match.Node?.Id;

    /// <summary>
    /// Sets IsSelected on every row, so each row's handler raises SelectedCount.
    /// </summary>
    private void Select(Func<ImportRowViewModel, bool> rule)
    {
        foreach (var row in Rows) row.IsSelected = rule(row);
    }

    private async Task Import()
    {
        if (_list is null) return;
        var chosen = Rows.Where(r => r.IsSelected).Select(r => r.Match).ToList();
        if (chosen.Count == 0) { Info.Show(InfoBarSeverity.Warning, ImportTexts.WindowTitle, ImportTexts.NothingSelected); return; }

        // When the new-folder option is chosen its Id is null, so the client itself is the folder
        // whose create right is checked.
        var folderId = Folder?.Id ?? Client.Id;
        var newFolder = IsNewFolder ? NewFolderName.Trim() : null;
        // An empty new-folder name is accepted when only updates or deletions are chosen.
        if (IsNewFolder && string.IsNullOrEmpty(newFolder))
        {
            //  new servers need a named folder to go into
            if (chosen.Any(m => m.Status == ImportStatus.New))
            {
                Info.Show(InfoBarSeverity.Warning, ImportTexts.WindowTitle, ImportTexts.FolderNameRequired);
                return;
            }
        }
        if (chosen.Any(m => m.Status == ImportStatus.New) && !_host.Access.CanCreateIn(folderId))
        {
            Info.Show(InfoBarSeverity.Warning, ImportTexts.WindowTitle, ImportTexts.NoCreateRight);
            return;
        }

        // Missing rows that still have a node are deletions. Declining the prompt drops only those
        // rows, and the rest are imported. With 20 of them, 15 names are listed, followed by "…".
        var doomed = chosen.Where(m => m.Status == ImportStatus.Missing && m.Node is not null).ToList();
        if (doomed.Count > 0)
        {
            var preview = string.Join('\n', doomed.Take(15).Select(m => "• " + m.Node!.Name))
                + (doomed.Count > 15 ? "\n…" : "");
            if (!Dialogs.Ask(ImportTexts.ConfirmDelete(doomed.Count, preview), ImportTexts.ConfirmDeleteTitle,
                             true, DialogKind.Warning))
                chosen = chosen.Except(doomed).ToList();
        }

        // New nodes are placed after the existing children: sort orders 0, 3 and 5 give 6, and an
        // empty folder gives -1 + 1 = 0.
        var sortOrder = _host.Tree.Children(folderId).Select(n => n.SortOrder).DefaultIfEmpty(-1).Max() + 1;
        var plan = ImportRunner.Plan(chosen, _list, folderId, newFolder, Credential?.Id, sortOrder, DateTime.Now);
        // A plan with no nodes and no deletions ends the import without any message.
        if (plan.Nodes.Count == 0 && plan.Deletions.Count == 0) return;
        var summary = ImportTexts.Summary(ImportTexts.SourceName(_list.Kind), _list.SourceKey, plan.Created, plan.Updated);

        IsBusy = true;
        BusyText = ImportTexts.BusySave;
        try
        {
            // Saving runs in the background; on failure the error is shown and the method returns
            // before any reload.
            await Task.Run(() => ImportRunner.Save(_host, plan, summary, _list.SourceKey));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Info.Show(InfoBarSeverity.Error, ImportTexts.SaveFailed, e.Message);
            return;
        }
        finally
        {
            IsBusy = false;
            BusyText = null;
        }
        // The tree is reloaded first, so the folder lookups below and ShowList see the saved
        // state.
        _host.ReloadFromStore();
        if (plan.FolderId is not null && plan.Created > 0) _host.SelectInTree(plan.FolderId);
        //  the new folder goes into the list too and becomes the chosen target
        if (newFolder is not null && plan.Created > 0 && plan.FolderId is not null)
        {
            // The path is taken from the reloaded tree when the folder is found there, else the
            // typed name is used.
            var created = new ImportChoice(plan.FolderId,
                _host.Tree.Get(plan.FolderId) is { } node ? _host.Tree.PathOf(node) : newFolder);
            Folders.Add(created);
            // The Folder setter also raises IsNewFolder, so later imports go into this folder
            // instead of creating another.
            Folder = created;
        }
        // Matches the same list against the updated tree so statuses reflect what was saved; the
        // same SourceKey keeps the current selections.
        ShowList(_list);
        var outcome = ImportTexts.Saved(plan.Created, plan.Updated, plan.Deletions.Count);
        Info.Show(InfoBarSeverity.Success, ImportTexts.SavedTitle, outcome);
        _host.SetStatus(outcome);
    }
}
