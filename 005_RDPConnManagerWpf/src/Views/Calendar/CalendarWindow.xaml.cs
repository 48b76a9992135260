using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Calendar;
using RDPConnManager.Wpf.ViewModels.Calendar;

namespace RDPConnManager.Wpf.Views.Calendar;

/// <summary>
/// The calendar: period navigation and views, the calendars to show, and the time grid, month
/// rows or agenda of the chosen view. Its size and place are kept between openings.
/// </summary>
public partial class CalendarWindow : Window
{
    public CalendarWindow(CalendarService service, IMainHost host, DateTime? day)
    {
        InitializeComponent();
        Model = ViewBinding.Bind(this, new CalendarViewModel(service, host, day));
        TimeGrid.Model = Model;
        // A picked empty slot has already begun the view model's quick add; the form opens beside it.
        TimeGrid.QuickAddRequested += (anchor, rect) =>
        {
            QuickPopup.PlacementTarget = anchor;
            QuickPopup.PlacementRectangle = rect;
        };
        QuickPopup.Opened += (_, _) => QuickTitleBox.Focus();
        QuickPopup.Closed += (_, _) => TimeGrid.ClearSelection();
        if (WpfSettings.Current.CalendarBounds is [var left, var top, var width, var height])
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            (Left, Top, Width, Height) = (left, top, width, height);
        }
        if (WpfSettings.Current.CalendarMaximized) WindowState = WindowState.Maximized;
        Closing += (_, _) =>
        {
            var bounds = RestoreBounds;
            WpfSettings.Current.CalendarBounds = [bounds.Left, bounds.Top, bounds.Width, bounds.Height];
            WpfSettings.Current.CalendarMaximized = WindowState == WindowState.Maximized;
            WpfSettings.Current.Save();
        };
    }

    public CalendarViewModel Model { get; }
}
