using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Tunnels;
using UserControl = System.Windows.Controls.UserControl;

namespace RDPConnManager.Wpf.Views.Tunnels;

/// <summary>SNS site enumeration modal exposing the selected Config and Address.</summary>
public partial class StormshieldImportWindow : Window
{
    readonly StormshieldImportViewModel _vm;

    /// <summary>
    /// The parameterless constructor enumerates the sites itself. The internal one accepts a ready
    /// list.
    /// </summary>
    public StormshieldImportWindow() : this(StormshieldImport.Sites()) { }
    internal StormshieldImportWindow(List<StormshieldImport.Site> sites)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new StormshieldImportViewModel(sites));
    }

    /// <summary>Selected site configuration.</summary>
    public string Config => _vm.Config;

    /// <summary>Declared IPsec remote address.</summary>
    public string Address => _vm.Address;
}
