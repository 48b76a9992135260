/*
 * Dialog that binds a ban view model supplied by its caller. Once loaded, it focuses the address
 * box and selects its text so typing replaces it.
 */
using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Localization;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Admin;
using static RDPConnManager.Localization.L;

namespace RDPConnManager.Wpf.Views.Admin;

public partial class CrowdSecBanWindow : Window
{
    public CrowdSecBanWindow(CrowdSecBanViewModel model)
    {
        InitializeComponent();
        this.Bind(model);
        Loaded += (_, _) =>
        {
            AddressBox.Focus();
            AddressBox.SelectAll();
        };
    }
}
