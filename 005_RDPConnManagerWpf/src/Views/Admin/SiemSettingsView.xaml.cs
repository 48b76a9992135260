using System.Windows.Controls;

namespace RDPConnManager.Wpf.Views.Admin;

/// <summary>Sekcja „Logi i SIEM” jako widok kafla nawigacji.</summary>
public partial class SiemSettingsView : UserControl
{
	/// <summary>Tworzy widok.</summary>
	public SiemSettingsView() => InitializeComponent();
}
