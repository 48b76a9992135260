/*
 * Shows off-site backup targets through a view model bound to the window. The target list gets the
 * shared admin row style. Its Last column renders a badge from each row's Last and LastTone, and
 * Preview hands a given status to the view model.
 */
using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Data.Api;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Admin;
using static RDPConnManager.Localization.L;

namespace RDPConnManager.Wpf.Views.Admin;

public partial class BackupOffsiteWindow : Window
{
    private readonly BackupOffsiteViewModel _vm;

    public BackupOffsiteWindow(ApiConnectionStore api)
    {
        InitializeComponent();
        AdminUi.ApplyRowStyle(TargetList);
        LastColumn.CellTemplate = AdminUi.BadgeCell(nameof(BackupOffsiteViewModel.TargetRow.Last), nameof(BackupOffsiteViewModel.TargetRow.LastTone), true);
        _vm = this.Bind(new BackupOffsiteViewModel(api));
    }

    internal void Preview(BackupOffsiteStatus status) => _vm.Preview(status);
}
