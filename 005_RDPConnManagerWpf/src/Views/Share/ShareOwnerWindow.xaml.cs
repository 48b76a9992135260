/*
 * Opens the control panel for the host of a shared screen, binding it to a view model built from
 * the sharing session and the stop callback.
 */
using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Share;
using RDPConnManager.Wpf.ViewModels.Share;

namespace RDPConnManager.Wpf.Views.Share;

/// <summary>Panel de control del organizador de una pantalla compartida.</summary>
public partial class ShareOwnerWindow : Window
{
    public ShareOwnerWindow(ShareOwnerSession session, Action stop)
    {
        InitializeComponent();
        ViewBinding.Bind(this, new ShareOwnerViewModel(session, stop));
    }
}
