using System;
using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Common;

namespace RDPConnManager.Wpf.Views.Common;

/// <summary>
/// Notice shown while the client is in maintenance, with the end time and the admin
/// message. The caller passes the action that disconnects.
/// </summary>
public partial class MaintenanceWindow
{
    public MaintenanceWindow(DateTime untilUtc, string message, Action disconnect)
    {
        InitializeComponent();
        // The window only binds. The end time is in UTC, and whether or when disconnect runs is up
        // to the view model.
        ViewBinding.Bind(this, new MaintenanceViewModel(untilUtc, message, disconnect));
    }
}
