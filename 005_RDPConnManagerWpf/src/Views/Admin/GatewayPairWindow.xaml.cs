using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Admin;

namespace RDPConnManager.Wpf.Views.Admin;

/// <summary>Pairing a gateway agent: its code and an optional name.</summary>
public partial class GatewayPairWindow : System.Windows.Window
{
    private readonly GatewayPairViewModel _vm;

    public GatewayPairWindow()
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new GatewayPairViewModel());
        Loaded += (_, _) => CodeBox.Focus();
    }

    public string Code => _vm.Code;
    public string GatewayName => _vm.GatewayName;
}
