using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Reports;

namespace RDPConnManager.Wpf.Views.Reports;

/// <summary>Report centre: saved reports of the server, run over a period, edited, scheduled and exported.</summary>
public partial class ReportsWindow : Window
{
    readonly ReportsViewModel _vm;

    public ReportsWindow(IMainHost host, string? reportId = null)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new ReportsViewModel(host));
        _vm.ScheduleEditor = (schedule, catalog, periods) =>
        {
            var model = new ReportScheduleViewModel(schedule, catalog, periods);
            new ReportScheduleWindow(model) { Owner = this }.ShowDialog();
            return model.Result;
        };
        // A column name picked above the SQL goes in at the caret.
        _vm.InsertRequested += text =>
        {
            var at = SqlBox.SelectionStart;
            SqlBox.SelectedText = text;
            SqlBox.Select(at + text.Length, 0);
            SqlBox.Focus();
        };
        if (reportId is not null) Loaded += (_, _) => _vm.Select(reportId);
    }

    /// <summary>Shows the report with this id in an open window.</summary>
    public void Select(string? reportId) => _vm.Select(reportId);
}
