/*
 * Code-behind for a UserControl whose constructor only loads its XAML layout.
 */
using System.Windows.Controls;
using RDPConnManager.Wpf.ViewModels.Appearance;

namespace RDPConnManager.Wpf.Views.Appearance
{
    public partial class AudioSettingsView : UserControl
	{
        public AudioSettingsView()
        {
            InitializeComponent();
        }
	}
}
