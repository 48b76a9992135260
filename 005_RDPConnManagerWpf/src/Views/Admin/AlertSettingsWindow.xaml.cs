/*
 * Code-behind for the alert settings page: the constructor styles the history rows and State
 * badges, then binds a new view model, and both Preview methods hand their data straight to it.
 */
namespace RDPConnManager.Wpf.Views.Admin;

using System.Collections.Generic;
using RDPConnManager.Models;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>Alert and notification settings, with the alert history.</summary>
public partial class AlertSettingsWindow
{
    private readonly AlertSettingsViewModel _vm;

    public AlertSettingsWindow(ApiConnectionStore api)
    {
        InitializeComponent();
        AdminUi.ApplyRowStyle(HistoryList);
        // Each history row needs State text and a StateTone; Normal or Muted tones give a neutral
        // badge with no glyph.
        StateColumn.CellTemplate = AdminUi.BadgeCell("State", "StateTone");
        _vm = ViewBinding.Bind(this, new AlertSettingsViewModel(api));
    }

    internal void Preview(AlertSettings settings) => _vm.Preview(settings);

    internal void PreviewHistory(List<AlertEntry> entries) => _vm.PreviewHistory(entries);
}
