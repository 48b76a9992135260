/*
 * Lists inventory data for connection nodes and searches installed programs across them. Load
 * picks the nodes in scope (a subtree, or the whole tree when scope is null), reads their
 * inventory records off the UI thread, and passes them to Show, which builds one InventoryRow per
 * node through RowOf and writes a summary to Status. Search queries every node off the UI thread,
 * then ShowHits keeps only the hits inside the scope and builds SearchStatus. Export writes the
 * shown hits to CSV. Load and search failures of the caught kinds are reported in the Info bar
 * instead of being thrown.
 */
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.RemoteTools;

namespace RDPConnManager.Wpf.ViewModels.RemoteTools;

/// <summary>Widok wiersza listy zebranych danych.</summary>
public sealed record InventoryRow(string NodeId, string Name, string Path,
    string Os, string Ram, string FreeSpace, bool LowDisk, string Erp, string Collected,
    bool Old, bool Missing);

/// <summary>Centralny rejestr zebranych danych i wyszukiwarka oprogramowania.</summary>
public sealed class InventoryViewModel : WindowViewModel
{
    private readonly IMainHost _host;
    /// <summary>
    /// Null means the whole tree; both Connections and ShowHits read this to limit results.
    /// </summary>
    private readonly ConnectionNode? _scope;
    private int _selectedTab;
    private InventoryRow? _selectedRow;
    private string _programQuery = "";
    private string _versionQuery = "";
    private string _status = "";
    private string _searchStatus = "";

    /// <summary>Pasek komunikatów.</summary>
    public InfoBarState Info { get; } = new();

    /// <summary>Węzły w zasięgu, z danymi.</summary>
    public ObservableCollection<InventoryRow> Rows { get; } = [];

    /// <summary>Wyniki wyszukania.</summary>
    public ObservableCollection<InventoryHit> Hits { get; } = [];

    /// <summary>Konstruktor — null to cała struktura.</summary>
    public InventoryViewModel(IMainHost host, ConnectionNode? scope, int tab = 0)
    {
        _host = host;
        _scope = scope;
        _selectedTab = tab;
        Title = scope == null ? L.T("remote.inventory.titleAll")
            : L.F("remote.inventory.titleScope", ("name", scope.Name));

        RefreshCommand = new AsyncRelayCommand(Load);
        // Search is enabled only when the trimmed query has at least two characters, so " a " is
        // disabled and "vs" is enabled.
        SearchCommand = new AsyncRelayCommand(Search, () => ProgramQuery.Trim().Length >= 2);
        // Export stays disabled until hits exist; ShowHits calls RelayCommand.Refresh so this
        // check runs again after each search.
        ExportCommand = new RelayCommand(Export, () => Hits.Count > 0);
        OpenToolsCommand = new RelayCommand<InventoryRow>(OpenTools);
    }

    public string Title { get; }

    public string ScopeText => _scope == null ? L.T("remote.inventory.scopeAll")
        : _host.Tree.PathOf(_scope);

    /// <summary>Odśwież listę.</summary>
    public AsyncRelayCommand RefreshCommand { get; }

    /// <summary>Wyszukaj program.</summary>
    public AsyncRelayCommand SearchCommand { get; }

    /// <summary>Eksport wyników.</summary>
    public RelayCommand ExportCommand { get; }

    /// <summary>Otwórz panel zdalnych narzędzi dla wybranego komputera.</summary>
    public RelayCommand<InventoryRow> OpenToolsCommand { get; }

    /// <summary>Indeks wybranej zakładki.</summary>
    public int SelectedTab
    {
        get => _selectedTab;
        set => Set(ref _selectedTab, value);
    }

    /// <summary>Wybrany wiersz listy.</summary>
    public InventoryRow? SelectedRow
    {
        get => _selectedRow;
        set => Set(ref _selectedRow, value);
    }

    /// <summary>Stan listy.</summary>
    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    /// <summary>Stan wyszukania.</summary>
    public string SearchStatus
    {
        get => _searchStatus;
        private set => Set(ref _searchStatus, value);
    }

    /// <summary>Nazwa programu.</summary>
    public string ProgramQuery
    {
        get => _programQuery;
        // Command states are refreshed only when the value actually changed, so the Search button
        // follows the typed text.
        set { if (Set(ref _programQuery, value)) RelayCommand.Refresh(); }
    }

    /// <summary>Wersja — wybiórczo, jeśli puste szuka wszystkich wersji.</summary>
    public string VersionQuery
    {
        get => _versionQuery;
        set => Set(ref _versionQuery, value);
    }

    /// <inheritdoc />
    public override void OnLoaded() => _ = Load();

    /// <summary>Węzły objęte raportem.</summary>
    private List<ConnectionNode> Connections()
    {
        // Takes the scope node with its descendants, or every node. It keeps nodes for which
        // NotApplicable returns null and the user has access, then sorts them by tree path,
        // ignoring case, in the current culture.
        var nodes = _scope != null ? _host.Tree.DescendantsAndSelf(_scope) : _host.Tree.Nodes.Values;
        return nodes
            .Where(n => RemoteToolsAccess.NotApplicable(n) == null && _host.Access.HasAccess(n))
            .OrderBy(n => _host.Tree.PathOf(n), StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Wczytuje listę.</summary>
    private async Task Load()
    {
        var nodes = Connections();
        try
        {
            // The id list is built before Task.Run, so the background read gets a fixed list of
            // nodes.
            var records = await Task.Run(() =>
                RemoteToolsData.GetInventories(_host, nodes.Select(n => n.Id).ToList()));
            Show(nodes, records);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or DbException)
        {
            // Only these three exception types are caught here; any other exception is not handled
            // by this method.
            Info.Show(InfoBarSeverity.Error, L.T("remote.tools.inventoryLoadFailed"),
                RemoteToolsData.Friendly(ex).Message);
        }
    }

    /// <summary>Pokazuje dane; także do testów.</summary>
    public void Show(IReadOnlyList<ConnectionNode> nodes, IReadOnlyList<InventoryRecord> records)
    {
        // If several records share a NodeId, only the first one in input order is used; a node
        // with no record gets null.
        var byId = records.GroupBy(r => r.NodeId).ToDictionary(g => g.Key, g => g.First());
        Rows.Clear();
        foreach (var node in nodes)
        {
            // Every node gets a row, with or without data, so Rows.Count equals the number of
            // nodes.
            Rows.Add(RowOf(node, _host.Tree.PathOf(node), byId.GetValueOrDefault(node.Id)));
        }
        var low = Rows.Count(r => r.LowDisk);
        var hostsText = L.N("remote.inventory.hostsCount", Rows.Count);
        var haveCount = Rows.Count(r => !r.Missing);
        // For example, 10 nodes, 7 with records and 2 with low disk, use statusLow with
        // withInventory 7 and low 2; with 0 low-disk rows the plain status text is used.
        Status = low > 0
            ? L.F("remote.inventory.statusLow", ("hosts", hostsText), ("withInventory", haveCount), ("low", low))
            : L.F("remote.inventory.status", ("hosts", hostsText), ("withInventory", haveCount));
    }

    /// <summary>Wiersz pojedynczego węzła; także do testów.</summary>
    public static InventoryRow RowOf(ConnectionNode node, string path, InventoryRecord? record)
    {
        // A missing record gives empty fields, no low-disk flag, the localized "none" text as
        // Collected, Old false and Missing true.
        if (record == null)
            return new InventoryRow(node.Id, node.Name, path, "", "", "", false, "", L.T("remote.inventory.none"), false, true);

        var data = record.Data();
        // Stays null when the record has no UTC timestamp. In that case Collected falls back to
        // the raw CollectedAt string and Old is false.
        var collected = record.CollectedUtc?.ToLocalTime();
        // RAM uses the "0.#" format, so 7.96 becomes "8 GB" and 15.5 becomes "15.5 GB". A row is
        // Old when the local collection time is more than 30 days before now; 31 days ago counts
        // as old.
        return new InventoryRow(
            node.Id, node.Name, path,
            data.OsText,
            data.RamGb is { } ram ? $"{ram:0.#} GB" : "",
            data.FreeSpaceText,
            data.LowDisk,
            data.ErpText,
            collected?.ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture) ?? record.CollectedAt,
            collected is { } local && DateTime.Now - local > TimeSpan.FromDays(30),
            false);
    }

    /// <summary>Otwiera panel narzędzi dla wiersza.</summary>
    private void OpenTools(InventoryRow? row)
    {
        if (row == null) return;
        // If the node is no longer in the tree, nothing is opened.
        var node = _host.Tree.Get(row.NodeId);
        if (node != null)
            Features.Open("remote.tools", new FeatureContext(_host, node, "inventory"));
    }

    /// <summary>Szuka programu po wszystkich węzłach.</summary>
    private async Task Search()
    {
        var program = ProgramQuery.Trim();
        // A blank version becomes null, which searches all versions; any other value is trimmed.
        var version = string.IsNullOrWhiteSpace(VersionQuery) ? null : VersionQuery.Trim();
        try
        {
            // The search covers all nodes; the scope limit is applied afterwards in ShowHits.
            var hits = await Task.Run(() => RemoteToolsData.Search(_host, program, version));
            ShowHits(hits, program, version);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or DbException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("remote.inventory.searchFailed"),
                RemoteToolsData.Friendly(ex).Message);
        }
    }

    /// <summary>Pokazuje wyniki; także do testów.</summary>
    public void ShowHits(IReadOnlyList<InventoryHit> hits, string program, string? version)
    {
        Hits.Clear();
        // With no scope, allowed stays null and every hit is kept; otherwise the subtree ids go
        // into a set for lookup.
        var allowed = _scope == null ? null
            : _host.Tree.DescendantsAndSelf(_scope).Select(n => n.Id).ToHashSet();
        foreach (var hit in hits.Where(h => allowed == null || allowed.Contains(h.NodeId)))
            Hits.Add(hit);

        // Counts distinct nodes, so one host with two matching versions gives two results but one
        // host.
        var hostsFound = Hits.Select(h => h.NodeId).Distinct().Count();
        if (Hits.Count == 0)
        {
            SearchStatus = version == null
                ? L.F("remote.inventory.notFound", ("program", program))
                : L.F("remote.inventory.notFoundVersion", ("program", program), ("version", version));
        }
        else
        {
            var resultsText = L.N("remote.inventory.resultsCount", Hits.Count);
            var hostsText = L.N("remote.inventory.onHostsCount", hostsFound);
            // A null version is shown as "?". Duplicate versions are removed, the rest are sorted,
            // and at most eight are listed.
            var versions = string.Join(", ", Hits.Select(h => h.Version ?? "?").Distinct()
                .OrderBy(v => v).Take(8));
            SearchStatus = version == null
                ? L.F("remote.inventory.found", ("program", program), ("results", resultsText), ("hosts", hostsText), ("versions", versions))
                : L.F("remote.inventory.foundVersion", ("program", program), ("version", version), ("results", resultsText), ("hosts", hostsText), ("versions", versions));
        }
        // Lets ExportCommand check Hits.Count again now that the list has changed.
        RelayCommand.Refresh();
    }

    /// <summary>Eksportuje wyniki do CSV.</summary>
    private void Export()
    {
        // The suggested file name is built from the trimmed query, passed through SafeName, and
        // the current time.
        var dialog = new SaveFileDialog
        {
            FileName = L.F("remote.inventory.searchFileName",
                ("name", RemoteToolsViewModel.SafeName(ProgramQuery.Trim())), ("date", DateTime.Now)),
            Filter = L.T("remote.tools.csvFilter")
        };
        var owner = Dialogs.Owner;
        // The dialog is attached to the owner window when one exists; a cancelled dialog returns
        // before anything is written.
        if ((owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) != true) return;
        try
        {
            // Writes the scope-filtered Hits as shown, in UTF-8 with a byte order mark.
            File.WriteAllText(dialog.FileName, InventorySearch.ToCsv(Hits), new UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The failing file name is used as the bar title and the exception message as its
            // text.
            Info.Show(InfoBarSeverity.Error, dialog.FileName, ex.Message);
            return;
        }
        // This success message is reached only when the write did not throw.
        Info.Show(InfoBarSeverity.Success, L.T("remote.tools.saved"), dialog.FileName);
    }
}
