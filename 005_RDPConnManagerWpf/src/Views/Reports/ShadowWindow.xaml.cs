/*
 * Opens a window that binds a ShadowViewModel built from the caller's session name, host and
 * optional credentials.
 */
using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Reports;

namespace RDPConnManager.Wpf.Views.Reports;

/// <summary>Okno stínování vzdálené relace; údaje pro připojení předává volající.</summary>
public partial class ShadowWindow : Window
{
    public ShadowWindow(string name, string host,
        string? username = null, string? domain = null, string? password = null)
    {
        InitializeComponent();
        // Comes after InitializeComponent, so the XAML-defined elements already exist when the
        // view model is bound.
        ViewBinding.Bind(this, new ShadowViewModel(name, host, username, domain, password));
    }
}
