using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Tunnels;

namespace RDPConnManager.Wpf.Views.Tunnels;

/// <summary>The plan of a tunnel import: each tunnel of the file, where it lands and what happens to it.</summary>
public partial class TunnelImportWindow : Window
{
    internal TunnelImportWindow(TunnelImportViewModel model)
    {
        InitializeComponent();
        ViewBinding.Bind(this, model);
    }
}
