/*
 * Builds a BillingViewModel on the API connection store and binds it to the window once
 * InitializeComponent has loaded the XAML.
 */
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Reports;

namespace RDPConnManager.Wpf.Views.Reports;

public partial class BillingWindow
{
    public BillingWindow(ApiConnectionStore api)
    {
        InitializeComponent();
        ViewBinding.Bind(this, new BillingViewModel(api));
    }
}
