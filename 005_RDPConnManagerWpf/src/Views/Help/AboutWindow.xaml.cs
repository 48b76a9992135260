/*
 * Shows the about window by building the XAML view and binding an AboutViewModel over the given
 * database session. BuildDetails returns that view model's details text without creating a window.
 */
using System.Windows;
using RDPConnManager.Data;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Help;

namespace RDPConnManager.Wpf.Views.Help;

public partial class AboutWindow : Window
{
    public AboutWindow(DatabaseSession db)
    {
        InitializeComponent();
        ViewBinding.Bind(this, new AboutViewModel(db));
    }

    /// <summary>Rein-Text-Variante (z. B. für Tests).</summary>
    public static string BuildDetails(DatabaseSession db) => AboutViewModel.BuildDetails(db);
}
