using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Wpf.ViewModels.Dashboard;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>
/// One user-chosen report, live. Charted reports use their own chart; anything else falls back to
/// the first column against the last numeric one.
/// </summary>
public sealed class ReportTile : DashTile
{
    ReportTileViewModel _vm = null!;

    public ReportTile(DashboardView board, ReportTileViewModel vm) : base(board, vm) => _vm = vm;

    protected override UIElement BuildBody()
    {
        if (_vm.ReportId is null)
        {
            return Message(L.T("reports.dashboard.chooseReport"), null, "\uE713");
        }
        var result = _vm.Result;
        // With no result yet, an error message takes precedence over the loading indicator.
        if (result is null)
        {
            var error = _vm.Error;
            return error is not null
                ? Message(error, DashColors.Err, "\uE783")
                : Loading();
        }
        if (result.Rows.Count == 0)
        {
            return Message(L.T("reports.dashboard.noReportData"), DashColors.Ok, "\uE73E");
        }

        // A report with a chart shows it; a click opens the report.
        var spec = _vm.Chart;
        if (spec is not null)
        {
            var chart = new Controls.ReportChart { Result = result, Spec = spec, Height = 146 };
            return Clickable(chart, () => _vm.HeaderClick(), result.PeriodText);
        }
        // Fallback: the first column as title, the second as detail unless it is the numeric one,
        // and the last numeric column on the right.
        var numeric = result.Columns.FindLastIndex(c => c.Type is "int" or "real");
        return Rows(result.Rows, row => (
                System.Convert.ToString(row[0], global::System.Globalization.CultureInfo.CurrentCulture) ?? "",
                result.Columns.Count > 1 && numeric != 1 ? System.Convert.ToString(row[1], global::System.Globalization.CultureInfo.CurrentCulture) : null,
                numeric <= 0 || row[numeric] is null ? null : row[numeric] is double d ? d.ToString("#,##0.##", global::System.Globalization.CultureInfo.CurrentCulture) : System.Convert.ToString(row[numeric]),
                (global::System.Windows.Media.Color?)null),
            null, _ => () => _vm.HeaderClick(), null, true);
    }
}
