using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Admin;

namespace RDPConnManager.Wpf.Views.Admin;

/// <summary>
/// Dwie zakładki analizy haseł: wiek haseł i ich użycie.
/// </summary>
public partial class PasswordAuditWindow : AdminWindow
{
	private readonly PasswordAuditViewModel _vm;

	public PasswordAuditWindow(Data.DatabaseSession db, NodeTree tree, Action<PasswordAge> open)
	{
		InitializeComponent();
		AdminUi.ApplyRowStyle(AgesList);

		DaysColumn.CellTemplate = AdminUi.BadgeCell("Days", "DaysTone", true);

		_vm = AdminUi.Bind(this, Root, new PasswordAuditViewModel(db, tree, open));
		// Enter pushes the typed value to the view model at once instead of waiting for focus
		// loss.
		MaxAgeBox.KeyDown += (_, e) =>
		{
			if (e.Key != System.Windows.Input.Key.Enter) return;
			// Enter ma ten sam skutek co opuszczenie pola.
			MaxAgeBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
			// Marked handled so Enter does not also reach a default button or parent handler.
			e.Handled = true;
		};
	}

	/// <summary>Przekazuje listę wieków haseł do podglądu.</summary>
	internal void Preview(List<PasswordAge> ages) => _vm.Preview(ages);
}
