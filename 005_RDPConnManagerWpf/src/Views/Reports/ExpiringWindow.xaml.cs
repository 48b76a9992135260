/*
 * Binds a new ExpiringViewModel, built on the main host, to the window after its XAML is
 * initialized.
 */
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Reports;

namespace RDPConnManager.Wpf.Views.Reports;

public partial class ExpiringWindow
{
    public ExpiringWindow(IMainHost host)
    {
        InitializeComponent();
        ViewBinding.Bind(this, new ExpiringViewModel(host));
    }
}
