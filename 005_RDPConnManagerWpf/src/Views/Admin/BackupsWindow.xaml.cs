/*
 * Lists backups in an admin window backed by a view model built from the API store. The Name and
 * Path cells use AdminUi.MonoCell templates, Preview passes a given backup list to the view model,
 * and PageActivated is forwarded to it.
 */
using System.Collections.Generic;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.ViewModels.Admin;
using static RDPConnManager.Localization.L;

namespace RDPConnManager.Wpf.Views.Admin;

public partial class BackupsWindow : AdminWindow
{
    private readonly BackupsViewModel _vm;

    public BackupsWindow(ApiConnectionStore api)
    {
        InitializeComponent();
        NameColumn.CellTemplate = AdminUi.MonoCell(nameof(BackupsViewModel.BackupRow.Name));
        PathColumn.CellTemplate = AdminUi.MonoCell(nameof(BackupsViewModel.BackupRow.Path));
        _vm = this.BindModel(new BackupsViewModel(api));
    }

    internal void Preview(List<BackupInfo> backups) => _vm.Preview(backups);

    public override void PageActivated() => _vm.PageActivated();
}
