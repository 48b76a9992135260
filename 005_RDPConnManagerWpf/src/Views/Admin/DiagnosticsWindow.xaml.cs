/*
 * Window that binds a view model built from the main host and adds no behaviour of its own.
 */
using System.Windows;
using RDPConnManager.Localization;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Admin;
using static RDPConnManager.Localization.L;

namespace RDPConnManager.Wpf.Views.Admin;

public partial class DiagnosticsWindow : Window
{
    public DiagnosticsWindow(IMainHost host)
    {
        InitializeComponent();
        this.Bind(new DiagnosticsViewModel(host));
    }
}
