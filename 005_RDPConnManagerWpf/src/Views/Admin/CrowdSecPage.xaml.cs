/*
 * Admin page showing decisions and alerts through a view model created from the API store. Both
 * lists share the admin row style, and the Banned column renders a badge from each alert's Banned
 * and BannedTone. Activation, closing and Fill all pass straight to the view model.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Data.Api;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Admin;
using static RDPConnManager.Localization.L;

namespace RDPConnManager.Wpf.Views.Admin;

public partial class CrowdSecPage : UserControl, IManagerPage
{
    private readonly CrowdSecViewModel _vm;

    public CrowdSecPage(ApiConnectionStore api)
    {
        InitializeComponent();
        AdminUi.ApplyRowStyle(DecisionList);
        AdminUi.ApplyRowStyle(AlertList);
        BannedColumn.CellTemplate = AdminUi.BadgeCell(nameof(CrowdSecViewModel.AlertRow.Banned), nameof(CrowdSecViewModel.AlertRow.BannedTone), false);
        _vm = this.Bind(new CrowdSecViewModel(api));
        // NewValue arrives boxed, so the pattern match reports only a true value as visible and
        // anything else as hidden.
        IsVisibleChanged += (_, e) => _vm.SetVisible(e.NewValue is true);
    }

    public void PageActivated() => _vm.PageActivated();

    public void PageClosed() => _vm.PageClosed();

    public void Fill(CrowdSecStatus status, IReadOnlyList<CrowdSecDecision> decisions, IReadOnlyList<CrowdSecAlert> alerts) => _vm.Fill(status, decisions, alerts);
}
