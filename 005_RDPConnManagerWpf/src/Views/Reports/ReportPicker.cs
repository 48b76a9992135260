using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Views.Dashboard;

namespace RDPConnManager.Wpf.Views.Reports;

/// <summary>Picks one of the saved reports, the current one preselected; a double-click or Enter confirms.</summary>
public sealed class ReportPicker : DashDialog
{
    private readonly ListBox _list;

    private ReportPicker(IReadOnlyList<ReportDefinition> reports, string? currentId)
        : base(L.T("reports.dashboard.chooseReport"), 420, 420, L.T("common.ok"))
    {
        _list = new ListBox
        {
            ItemsSource = reports,
            DisplayMemberPath = nameof(ReportDefinition.Name),
            Height = 300,
            SelectedItem = reports.FirstOrDefault(r => r.Id == currentId),
        };
        _list.MouseDoubleClick += (_, _) => { if (Accept()) DialogResult = true; };
        Body = _list;
    }

    protected override bool Accept() => _list.SelectedItem is not null;

    /// <summary>The chosen report, or <c>null</c> when the dialog was cancelled.</summary>
    public static ReportDefinition? Pick(Window? owner, IReadOnlyList<ReportDefinition> reports, string? currentId)
    {
        var dialog = new ReportPicker(reports, currentId) { Owner = owner };
        return dialog.ShowDialog() == true ? dialog._list.SelectedItem as ReportDefinition : null;
    }
}
