/*
 * Dashboard tile that runs one server report chosen by the user and shows its result and chart.
 * The report id and display name are kept in the tile settings. EditSettings lets the user pick a
 * report, saves both values, drops the old result and requests a reload. LoadRemoteAsync finds the
 * definition by id, runs the report, turns JSON cells into plain values, and then assigns the
 * definition and the result together. A tile with no report id counts as having data, so it does
 * not wait for a load that never starts.
 */
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Views.Reports;

namespace RDPConnManager.Wpf.ViewModels.Dashboard;

/// <summary>
/// Dlazdice "report jako dlazdice": libovolny report na dashboardu. Definice a data
/// jdou pres server. Bez nastaveneho reportu se nic nenacita.
/// </summary>
public sealed class ReportTileViewModel : DashTileViewModel
{
    private ReportResult? _result;
    private ReportDefinition? _report;

    public ReportTileViewModel(DashboardViewModel board, DashboardTile model) : base(board, model) { }

    public override TimeSpan? RefreshEvery => TimeSpan.FromMinutes(15);
    /// <summary>
    /// When a report is set, HasData is true only after a result has arrived.
    /// </summary>
    public override bool HasData => _result is not null || Setting("reportId") is null;
    public override string Title => Setting("name") ?? L.T("reports.dashboard.tile.report.name");
    public override bool HasSettings => true;

    public override Action? HeaderClick => () => Host.OpenReport(Setting("reportId"));

    public string? ReportId => Setting("reportId");
    public ReportResult? Result => _result;
    public ReportChartSpec? Chart => _report?.Chart;

    protected override Task LoadRemoteAsync()
    {
        var api = Host.Api;
        var id = ReportId;
        // If there is no API or no report is chosen, nothing loads.
        if (api is null || id is null) return Task.CompletedTask;
        return LoadAsync(() =>
        {
            // A missing id throws with a localized message, so the report is never run.
            var def = api.GetReports().FirstOrDefault(r => r.Id == id)
                ?? throw new InvalidOperationException(L.T("reports.errors.notFound"));
            // Cells are replaced in place inside the result's row arrays. Whole numbers that fit
            // become long and others become double, so 3 gives 3L and 2.5 gives 2.5. Strings and
            // booleans keep their value, and null, arrays and objects become null.
            var result = api.RunReport(id, null, null, null, null, 200, null);
            // JSON drzi radky jako JsonElement – pro render na ploche je to neprakticke: zpet na primitiva.
            foreach (var row in result.Rows)
                for (int i = 0; i < row.Length; i++)
                    if (row[i] is System.Text.Json.JsonElement j)
                        row[i] = j.ValueKind switch
                        {
                            System.Text.Json.JsonValueKind.String => j.GetString(),
                            System.Text.Json.JsonValueKind.Number => j.TryGetInt64(out var l) ? l : (object)j.GetDouble(),
                            System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False => j.GetBoolean(),
                            _ => null,
                        };
            // Both values travel in one tuple so the callback sets the definition and the result
            // together.
            return (def, result);
        }, r => { _report = r.def; _result = r.result; });
    }

    public override bool EditSettings()
    {
        if (Host.Api is not { } api) return false;
        List<ReportDefinition> reports;
        // If the list cannot be fetched, an error dialog is shown and false means the settings did
        // not change.
        try { reports = api.GetReports(); }
        catch (Exception ex) { Board.Dialogs.Error(L.T("reports.dashboard.reportsLoadFailed"), ex); return false; }
        var pick = ReportPicker.Pick(Host.Owner, reports, ReportId);
        // A cancelled picker leaves the settings untouched.
        if (pick is null) return false;
        SetSetting("reportId", pick.Id);
        SetSetting("name", pick.Name);
        // Clearing the result makes HasData false until the reload completes.
        _result = null;
        RefreshRemote(true);
        return true;
    }
}
