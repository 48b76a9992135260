using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.ViewModels.Admin;

namespace RDPConnManager.Wpf.Views.Admin;

/// <summary>The server's gateway agents: pairing, state and removal.</summary>
public partial class GatewaysWindow : AdminWindow
{
    private readonly GatewaysViewModel _vm;

    public GatewaysWindow(ApiConnectionStore api)
    {
        InitializeComponent();
        AdminUi.ApplyRowStyle(List);
        _vm = AdminUi.Bind(this, Root, new GatewaysViewModel(api));
    }

    public override void PageActivated() => _vm.PageActivated();
}
