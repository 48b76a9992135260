/*
 * Code-behind for the calendar management dialog: the constructor builds the XAML, keeps the view
 * model in Model, then passes window and model to ViewBinding.Bind.
 */
using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Calendar;

namespace RDPConnManager.Wpf.Views.Calendar;

/// <summary>
/// Calendar management dialog.
/// </summary>
public partial class CalendarManageWindow : Window
{
	public CalendarManageViewModel Model { get; }

	public CalendarManageWindow(CalendarManageViewModel model)
	{
		InitializeComponent();
		Model = model;

		Wpf.Services.ViewBinding.Bind(this, model);
	}
}
