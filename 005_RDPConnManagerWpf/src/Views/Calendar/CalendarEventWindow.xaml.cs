/*
 * Code-behind for the calendar event editor: it keeps and binds the view model, focuses and
 * selects the title only when the model allows editing, and opens the add-reminder menu on click.
 */
using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Calendar;

namespace RDPConnManager.Wpf.Views.Calendar;

/// <summary>
/// Window for creating or editing a calendar event.
/// </summary>
public partial class CalendarEventWindow : Window
{
	public CalendarEventEditorViewModel Model { get; }

	public CalendarEventWindow(CalendarEventEditorViewModel model)
	{
		InitializeComponent();
		Model = model;

		Wpf.Services.ViewBinding.Bind(this, model);
		Loaded += (_, _) =>
		{
			// When editing is off, no control gets initial focus.
			if (model.CanEdit)
			{
				TitleBox.Focus();
				TitleBox.SelectAll();
			}
		};
	}

	private void AddReminderButton_Click(object sender, RoutedEventArgs e)
	{
		if (AddReminderButton.ContextMenu is { } menu)
		{
			menu.PlacementTarget = AddReminderButton;
			menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
			// A context menu sits outside the window's visual tree and doesn't inherit
			// DataContext, so it is copied here for the menu items' bindings to resolve.
			menu.DataContext = DataContext;
			menu.IsOpen = true;
		}
	}
}
