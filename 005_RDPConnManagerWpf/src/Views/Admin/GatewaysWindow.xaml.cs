using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Admin;

namespace RDPConnManager.Wpf.Views.Admin;

/// <summary>The server's gateway agents: pairing, state and removal.</summary>
public partial class GatewaysWindow : AdminWindow
{
    public GatewaysWindow(ApiConnectionStore api)
    {
        InitializeComponent();
        AdminUi.ApplyRowStyle(List);
        ViewBinding.Bind(this, new GatewaysViewModel(api));
    }
}
