using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Appearance;
namespace RDPConnManager.Wpf.Views.Appearance { public partial class IconPickerWindow : Window { private readonly IconPickerViewModel _vm; public string SelectedIcon => _vm.SelectedIcon; public string SelectedColor => _vm.SelectedColor; public IconPickerWindow(string nodeName, string icon, string color, string defaultGlyph, System.Windows.Media.Brush defaultBrush) { InitializeComponent(); _vm = RDPConnManager.Wpf.Services.ViewBinding.Bind(this, new IconPickerViewModel(nodeName, icon, color, defaultGlyph, defaultBrush)); } } }
