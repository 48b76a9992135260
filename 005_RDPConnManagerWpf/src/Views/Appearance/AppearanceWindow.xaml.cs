using System.Windows;
using System.Windows.Media;
using RDPConnManager.Data;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Appearance;

namespace RDPConnManager.Wpf.Views.Appearance;

/// <summary>
/// Theme, accent, tree density, presence badges and language, with a live preview of the main
/// window; nothing is applied until Save.
/// </summary>
public partial class AppearanceWindow : Window
{
    public AppearanceWindow(AppConfig config)
    {
        InitializeComponent();
        var vm = ViewBinding.Bind(this, new AppearanceViewModel(config));
        ShowPreview(vm.Preview);
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppearanceViewModel.Preview)) ShowPreview(vm.Preview);
        };
    }

    /// <summary>Dark or white text for a background of the given colour.</summary>
    public static Color OnColor(Color color) => AppearanceViewModel.OnColor(color);

    private void ShowPreview(AppearanceViewModel.PreviewState p) =>
        PreviewPane.Set(p.Dark, p.Accent, p.Density, p.Avatars, p.Galtevik);
}
