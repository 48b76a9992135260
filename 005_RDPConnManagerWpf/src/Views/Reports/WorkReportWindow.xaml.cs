using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Reports;

namespace RDPConnManager.Wpf.Views.Reports;

/// <summary>Work report: RDP sessions by client, day or person over a period, with totals and export.</summary>
public partial class WorkReportWindow : Window
{
    readonly WorkReportViewModel _vm;

    public WorkReportWindow(IMainHost host)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new WorkReportViewModel(host));
    }

    /// <summary>The grid's selection is handed to the view model, which acts on the chosen sessions.</summary>
    void Rows_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        foreach (var row in e.RemovedItems) _vm.SelectedRows.Remove(row);
        foreach (var row in e.AddedItems) _vm.SelectedRows.Add(row);
    }
}
