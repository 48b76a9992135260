using System.Windows.Controls;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Admin;

namespace RDPConnManager.Wpf.Views.Admin;

/// <summary>Strona stanu usług w oknie zarządzania.</summary>
public partial class ServicesPage : UserControl, IManagerPage
{
	private readonly ServicesViewModel _vm;
	/// <summary>Łączy kartę z modelem i ustawia szablon kolumny stanu.</summary>
	public ServicesPage(ApiConnectionStore api, Action<string> navigate)
	{
		InitializeComponent();
		AdminUi.ApplyRowStyle(List);

		StateColumn.CellTemplate = AdminUi.BadgeCell("State", "StateTone", true);

		_vm = Services.ViewBinding.Bind(this, new ServicesViewModel(api, navigate));
	}

	/// <inheritdoc />
	public void PageActivated() => _vm.PageActivated();
	/// <inheritdoc />
	public void PageClosed() => _vm.PageClosed();

	/// <summary>Wypełnia listę wynikami sprawdzenia usług.</summary>
	internal void Fill(List<ServiceCheck> services) => _vm.Fill(services);
}
