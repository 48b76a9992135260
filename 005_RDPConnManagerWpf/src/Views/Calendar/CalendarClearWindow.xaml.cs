/*
 * Code-behind for the calendar-clearing dialog: it keeps the given view model, passes window and
 * model to ViewBinding.Bind, and puts keyboard focus on ConfirmBox.
 */
using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Calendar;

namespace RDPConnManager.Wpf.Views.Calendar;

/// <summary>
/// Window for clearing calendar events.
/// </summary>
public partial class CalendarClearWindow : Window
{
	public CalendarClearViewModel Model { get; }

	public CalendarClearWindow(CalendarClearViewModel model)
	{
		InitializeComponent();
		Model = model;

		Wpf.Services.ViewBinding.Bind(this, model);
		// Focus waits for Loaded because controls can't reliably take focus before the window is
		// shown.
		Loaded += (_, _) =>
		{
			ConfirmBox.Focus();
		};
	}
}
