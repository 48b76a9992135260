/*
 * Builds an import plan from a tunnel export file and then carries it out. Each export entry
 * becomes a PlanRow by matching it to a folder node, first by id and then by path, and, for
 * gateway-located tunnels, to a gateway; entries that cannot be matched become skipped rows. The
 * user checks rows and toggles Overwrite, and Import saves the selection one row at a time through
 * the API store, updating each row's action and note in place. It then writes an audit entry. On
 * full success the window closes; otherwise it shows a warning and sets Changed.
 */
using System.IO;
using System.Net.Http;
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;

namespace RDPConnManager.Wpf.ViewModels.Tunnels;

/// <summary>
/// ViewModel okna "Import tuneli". Dopasowuje wpisy pliku eksportu do folderów drzewa
/// i bram tej instalacji, prezentuje plan (zaznaczenie, nadpisywanie) i importuje
/// wybrane wiersze.
/// </summary>
internal sealed class TunnelImportViewModel : WindowViewModel
{
    /// <summary>
    /// Used only for saving tunnels and writing the audit entry during Import.
    /// </summary>
    private readonly ApiConnectionStore _api;
    /// <summary>
    /// Read by ImportCommand's can-execute check and changed only through SetImporting, so the
    /// command is disabled while an import runs.
    /// </summary>
    private bool _importing;
    /// <summary>
    /// Defaults to true, so rows that already have a tunnel are updated unless the user turns this
    /// off.
    /// </summary>
    private bool _overwrite = true;
    private string _statusText = "";

    public InfoBarState Info { get; } = new InfoBarState();

    public TunnelImportViewModel(ApiConnectionStore api, NodeTree tree, IReadOnlyList<TunnelStatus> rows,
                                 TunnelExportFile file, List<GatewayDefinition> gateways, string fileName)
    {
        _api = api;
        Title = L.F("tunnels.import.title", ("file", fileName));

        var folders = tree.Nodes.Values.Where(n => n.IsFolder).ToList();
        Rows = file.Tunnels.Select(e =>
        {
            // An id match counts only when it resolves to a folder; a missing node or a non-folder
            // node falls back to the first folder whose tree path equals ClientPath, ignoring
            // case.
            var node = tree.Get(e.ClientId);
            if (node is not { IsFolder: true })
            {
                node = folders.FirstOrDefault(n => string.Equals(tree.PathOf(n), e.ClientPath, StringComparison.CurrentCultureIgnoreCase));
            }
            // At most one existing tunnel is taken per folder: the first status row whose tunnel
            // belongs to the matched node.
            var existing = node == null ? null : rows.Select(r => r.Tunnel).FirstOrDefault(t => t.NodeId == node.Id);
            GatewayDefinition? gateway = null;
            string? problem = null;
            if (node == null)
            {
                problem = L.F("tunnels.import.noClient", ("path", e.ClientPath));
            }
            else if (e.Location == TunnelLocation.Gateway)
            {
                // Matches a gateway by name, ignoring case. If no name matches and exactly one
                // gateway exists, that one is used even when the names differ. With zero gateways,
                // or several gateways and no match, the row gets a problem.
                gateway = gateways.FirstOrDefault(g => string.Equals(g.Name, e.GatewayName, StringComparison.CurrentCultureIgnoreCase))
                          ?? (gateways.Count == 1 ? gateways[0] : null);
                if (gateway == null)
                {
                    problem = gateways.Count == 0 ? L.T("tunnels.import.noPairedGateway") : L.F("tunnels.import.noGateway", ("name", e.GatewayName ?? ""));
                }
            }
            // A throwaway definition is built only to get the display name for the type, preset
            // and VPN protocol.
            var kind = TunnelPresets.DisplayName(new TunnelDefinition { Type = e.Type, Preset = e.Preset, VpnProtocol = e.VpnProtocol });
            // Rows with a problem get Checked false and CanImport false, and Import drops them
            // before touching Node. The null-forgiven Node is therefore never dereferenced for
            // them.
            return new PlanRow
            {
                Entry = e,
                Node = node!,
                Existing = existing,
                Gateway = gateway,
                Problem = problem,
                Path = node != null ? tree.PathOf(node) : e.ClientPath,
                Kind = kind,
                Action = L.T(problem != null ? "tunnels.import.actionSkipped" : existing != null ? "tunnels.import.actionUpdate" : "tunnels.import.actionNew"),
                ActionKind = problem != null ? "skip" : existing != null ? "update" : "new",
                Note = problem ?? (existing != null ? L.T("tunnels.import.secretsKept")
                                 : e.MissingSecrets.Count > 0 ? string.Join(", ", e.MissingSecrets) : "–"),
                NoteError = problem != null,
                Checked = problem == null
            };
        }).ToList();

        // The stored timestamp is parsed and shown in local time; an unparseable value throws from
        // the constructor.
        var exportedAt = DateTime.Parse(file.ExportedAt).ToLocalTime();
        var countInfo = L.N("tunnels.panel.tunnelsCount", file.Tunnels.Count);
        FileText = file.ExportedBy != null
            ? L.F("tunnels.import.fileInfoBy", ("file", fileName), ("date", exportedAt), ("by", file.ExportedBy), ("tunnels", countInfo))
            : L.F("tunnels.import.fileInfo", ("file", fileName), ("date", exportedAt), ("tunnels", countInfo));
        InfoText = L.T("tunnels.import.info");

        var counters = new List<Counter>();
        // Only non-zero counters are added. For example, 3 new rows and 1 skipped row give two
        // counters and no update counter.
        void add(int count, string key, string kind) { if (count > 0) counters.Add(new Counter(L.N(key, count), kind)); }
        add(Rows.Count(r => r.ActionKind == "new"), "tunnels.import.counterNew", "new");
        add(Rows.Count(r => r.ActionKind == "update"), "tunnels.import.counterUpdate", "update");
        add(Rows.Count(r => r.ActionKind == "skip"), "tunnels.import.counterSkipped", "skip");
        Counters = counters;

        ImportCommand = new RelayCommand(Import, () => !_importing);
    }

    public string Title { get; }
    public IReadOnlyList<PlanRow> Rows { get; }
    public IReadOnlyList<Counter> Counters { get; }
    public string FileText { get; }
    public string InfoText { get; }

    public bool Overwrite { get => _overwrite; set => Set(ref _overwrite, value); }

    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    /// <summary>Ustawiane po imporcie z błędami, gdy część wierszy została zapisana.</summary>
    public bool Changed { get; private set; }

    public ICommand ImportCommand { get; }

    /// <summary>
    /// Sets the flag and then asks RelayCommand to refresh, so the command's enabled state follows
    /// the flag.
    /// </summary>
    private void SetImporting(bool value)
    {
        _importing = value;
        RelayCommand.Refresh();
    }

    private async void Import()
    {
        // Only checked rows without a problem are taken. With Overwrite off, rows that have an
        // existing tunnel are dropped too. For example, 2 checked new rows plus 1 checked update
        // row gives 2 saves.
        var selected = Rows.Where(r => r.Checked && r.Problem == null).ToList();
        if (!Overwrite)
        {
            selected = selected.Where(r => r.Existing == null).ToList();
        }
        if (selected.Count == 0)
        {
            StatusText = L.T("tunnels.import.nothingStatus");
            // When Overwrite is off and some checked rows were dropped for already existing, the
            // detail explains that instead of asking the user to select rows.
            var detail = Overwrite || !Rows.Any(r => r.Checked && r.Existing != null)
                ? L.T("tunnels.import.selectRows")
                : L.T("tunnels.import.allExist");
            Info.Show(InfoBarSeverity.Informational, L.T("tunnels.import.nothing"), detail);
            return;
        }

        SetImporting(true);
        Mouse.OverrideCursor = Cursors.Wait;
        int created = 0, updated = 0, failed = 0;
        try
        {
            foreach (var row in selected)
            {
                // Existing is passed so an update is built on the current tunnel; for new rows the
                // gateway id is null when the entry is not gateway-located.
                var definition = row.Entry.ToDefinition(row.Node!.Id, row.Existing, row.Gateway?.Id);
                try
                {
                    // The save runs off the UI thread. The await resumes on the UI context, so the
                    // row property changes below raise notifications there.
                    await Task.Run(() => _api.SaveTunnel(definition));
                    row.Action = L.T(row.Existing != null ? "tunnels.import.actionUpdated" : "tunnels.import.actionAdded");
                    row.ActionKind = "done";
                    if (row.Existing != null) updated++;
                    else created++;
                }
                catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException)
                {
                    row.Action = L.T("tunnels.import.actionError");
                    row.ActionKind = "error";
                    row.Note = ex.Message;
                    row.NoteError = true;
                    failed++;
                }
                // Each attempted row is unchecked whatever the outcome, so a second Import after a
                // partial failure saves nothing unless rows are re-checked.
                row.Checked = false;
            }
            try
            {
                // The audit summary holds the created, updated and failed counts.
                _api.AddAudit(null, "tunnel.import", null, $"nowe: {created}, zaktualizowane: {updated}, błędy: {failed}");
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException)
            {
            }
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        StatusText = failed > 0
            ? L.F("tunnels.import.resultErrors", ("created", created), ("updated", updated), ("failed", failed))
            : L.F("tunnels.import.result", ("created", created), ("updated", updated));
        // On full success the dialog adds the fill-secrets reminder only when new tunnels were
        // created, then closes the window with true.
        if (failed == 0)
        {
            Dialogs.Info(StatusText + (created > 0 ? "\n\n" + L.T("tunnels.import.fillSecrets") : ""), Title);
            RequestClose(true);
            return;
        }
        // On partial failure the window stays open with the command re-enabled. Changed is true
        // only if at least one row was saved.
        Info.Show(InfoBarSeverity.Warning, L.T("tunnels.import.partial"), L.F("tunnels.import.partialDetail", ("status", StatusText)));
        SetImporting(false);
        Changed = created + updated > 0;
    }

    public sealed class PlanRow : ObservableObject
    {
        private bool _checked;
        private string _action = "";
        private string _actionKind = "";
        private string _note = "";
        private bool _noteError;
        public required TunnelExportEntry Entry { get; init; }
        public ConnectionNode? Node { get; init; }
        public TunnelDefinition? Existing { get; init; }
        public GatewayDefinition? Gateway { get; init; }
        public string? Problem { get; init; }
        public string Name => Entry.Name;
        public required string Path { get; init; }
        public required string Kind { get; init; }
        public string Login => Entry.Username ?? "";
        public bool CanImport => Problem == null;
        public string? Tip => Gateway != null ? L.F("tunnels.import.gatewayTip", ("name", Gateway.Name)) : null;

        /// <summary>
        /// The value is ANDed with CanImport, so a row with a problem can never become checked,
        /// even from the grid.
        /// </summary>
        public bool Checked { get => _checked; set => Set(ref _checked, value && CanImport); }

        public string Action { get => _action; set => Set(ref _action, value); }

        /// <summary>new / update / error / skip / done.</summary>
        public string ActionKind { get => _actionKind; set => Set(ref _actionKind, value); }

        public string Note { get => _note; set => Set(ref _note, value); }

        public bool NoteError { get => _noteError; set => Set(ref _noteError, value); }
    }

    /// <summary>Licznik w nagłówku okna: tekst i rodzaj.</summary>
    public sealed record Counter(string Text, string Kind);
}
