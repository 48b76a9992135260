/*
 * User editor hosted as an admin section and bound to UsersViewModel. The model's events animate
 * the editor and scroll it to the top. Keyboard shortcuts cover saving, adding and clearing the
 * search, the selected row is kept in view, and leaving is decided by the model.
 */
using System.Windows.Controls;
using System.Windows.Input;
using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Admin;

namespace RDPConnManager.Wpf.Views.Admin;

public partial class UsersWindow : AdminWindow
{
	private readonly UsersViewModel _vm;

	public UsersWindow(DatabaseSession db, NodeTree tree)
	{
		InitializeComponent();
		_vm = AdminUi.Bind(this, Root, new UsersViewModel(db, tree));
		_vm.EditorShown += () => Motion.PlayEntrance(Editor, 8);
		_vm.ScrollToTopRequested += () => EditorScroll.ScrollToTop();
		if (_vm.IsEditorVisible)
			Motion.PlayEntrance(Editor, 8);

		// Skróty: Ctrl+S zapisuje, Ctrl+N dodaje nowego.
		Root.PreviewKeyDown += (_, e) =>
		{
			// The modifiers must be exactly Control, so Ctrl+Shift+S does not trigger a shortcut.
			if (Keyboard.Modifiers != ModifierKeys.Control)
				return;
			// Saving needs a current user; without one, Ctrl+S is left unhandled.
			if (e.Key == Key.S && _vm.HasCurrent)
			{
				_vm.SaveCommand.Execute(null);
				e.Handled = true;
			}
			else if (e.Key == Key.N)
			{
				_vm.NewCommand.Execute(null);
				e.Handled = true;
			}
		};

		// Escape w polu wyszukiwania najpierw je czyści.
		SearchBox.KeyDown += (_, e) =>
		{
			// Escape is consumed only when ClearSearch reports that it cleared something;
			// otherwise it passes on to other handlers.
			if (e.Key == Key.Escape && _vm.ClearSearch())
				e.Handled = true;
		};

		List.SelectionChanged += (_, _) =>
		{
			if (List.SelectedItem is not null)
				List.ScrollIntoView(List.SelectedItem);
		};
	}

	public override bool CanLeave() => _vm.CanLeave();

	/// <summary>Zaznacza na liście konta z aktywną konfiguracją kodów TOTP.</summary>
	internal void PreviewTotp(HashSet<string> userIds) => _vm.PreviewTotp(userIds);
}
