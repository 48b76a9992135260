/*
 * Sound-settings page whose code only loads its XAML-defined layout.
 */
namespace RDPConnManager.Wpf.Views.Appearance;

/// <summary>Strona ustawień dźwięków.</summary>
public partial class SoundSettingsView
{
    public SoundSettingsView()
    {
        InitializeComponent();
    }
}
