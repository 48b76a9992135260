/*
 * Team editor hosted as an admin section. The editor plays its entrance when the model raises
 * TeamShown, and also at start unless the empty panel is shown. The selected team is scrolled into
 * view, and leaving is decided by the model.
 */
using System.Windows.Controls;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Admin;

namespace RDPConnManager.Wpf.Views.Admin;

public partial class TeamsWindow : AdminWindow
{
	private readonly TeamsViewModel _vm;

	public TeamsWindow(ApiConnectionStore api, string? selectTeamId = null)
	{
		InitializeComponent();
		_vm = AdminUi.Bind(this, Root, new TeamsViewModel(api, selectTeamId));
		_vm.TeamShown += () => Motion.PlayEntrance(Editor, 8);
		if (!_vm.IsEmptyPanel)
			Motion.PlayEntrance(Editor, 8);
		List.SelectionChanged += (_, _) =>
		{
			if (List.SelectedItem is not null)
				List.ScrollIntoView(List.SelectedItem);
		};
	}

	public override bool CanLeave() => _vm.CanLeave();
}
