/*
 * Titlebar button that draws a day number, a count pill and a meeting dot in a small grid. Refresh
 * re-derives CalendarBadgeState from Source and pushes it into those children, the tooltip and the
 * automation properties. Three things trigger it: a 30-second timer, CalendarService.AnyChanged,
 * and Loaded. The context menu is rebuilt from the last computed State each time it opens. Between
 * refreshes, its event list can therefore lag the service by up to a timer tick.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Calendar;
using RDPConnManager.Wpf.ViewModels.Calendar;

namespace RDPConnManager.Wpf.Views.Calendar;

/// <summary>The titlebar badge: a day number, a today count, a meeting dot and a hover card;
/// click opens the calendar, right-click a menu of today's events.</summary>
public sealed class CalendarTitleButton : Button
{
	private readonly TextBlock _day;
	private readonly Border _count;
	private readonly TextBlock _countText;
	private readonly Ellipse _dot;
	private readonly DispatcherTimer _timer;
	public CalendarBadgeState State { get; private set; } = CalendarBadgeState.Hidden;
	/// <summary>
	/// Evaluated again on every Refresh and BuildMenu, so a new delegate takes effect at the next
	/// refresh or menu opening.
	/// </summary>
	public System.Func<CalendarService?> Source { get; set; } = () => CalendarService.Current;

	public CalendarTitleButton()
	{
		Click += (_, _) => Features.OpenCalendar(null);
		// The menu is built on open, not at startup.
		ContextMenu = new ContextMenu();
		ContextMenuOpening += (_, _) => BuildMenu();
		AutomationProperties.SetName(this, L.T("calendar.main.name"));
		var root = new Grid { Width = 24, Height = 20 };
		_day = new TextBlock { FontSize = 9, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) };
		// Draws only a 1.5-unit top rule. It is not hit-testable, so clicks reach the button. Its
		// brush is a resource reference, so a theme switch recolors it.
		root.Children.Add(new Border { BorderThickness = new Thickness(0, 1.5, 0, 0), Margin = new Thickness(2, 0, 2, 8),
			Background = Brushes.Transparent, IsHitTestVisible = false });
		(root.Children[^1] as Border)!.SetResourceReference(Border.BorderBrushProperty, "Rcm.Surface.HeaderRule.Brush");
		root.Margin = new Thickness(0, 2, 0, 2);
		root.Children.Add(_day);
		// CornerRadius 6.5 is half the 13-unit height, so a single digit gives a circle and "9+"
		// stretches into a capsule. Negative margins push the pill past the top-right corner.
		_count = new Border { MinWidth = 13, Height = 13, CornerRadius = new CornerRadius(6.5), Padding = new Thickness(2, 0, 2, 0),
			HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -2, -1, 0) };
		_count.SetResourceReference(Border.BackgroundProperty, "Rcm.Accent.ActiveBrush");
		_countText = new TextBlock { FontSize = 8, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		_countText.SetResourceReference(TextBlock.ForegroundProperty, "Rcm.Accent.ActiveForegroundBrush");
		_count.Child = _countText;
		root.Children.Add(_count);
		_dot = new Ellipse { Width = 5, Height = 5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 3, 0) };
		_dot.SetResourceReference(Shape.FillProperty, "Rcm.Status.Failure.Brush");
		root.Children.Add(_dot);
		Content = root;
		_timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
		_timer.Tick += (_, _) => Refresh();
		// The static event would otherwise hold the button. Loaded removes the handler before
		// adding it, so after the constructor's subscription it is registered once. Unloaded
		// detaches it and stops the timer, and a later Loaded restores both.
		CalendarService.AnyChanged += OnChanged;
		Loaded += (_, _) => { CalendarService.AnyChanged -= OnChanged; CalendarService.AnyChanged += OnChanged; _timer.Start(); Refresh(); };
		Unloaded += (_, _) => { CalendarService.AnyChanged -= OnChanged; _timer.Stop(); };
	}

	/// <summary>
	/// Refresh touches UI elements, so a change raised off the dispatcher thread is queued with
	/// BeginInvoke instead of run directly.
	/// </summary>
	private void OnChanged()
	{
		if (Dispatcher.CheckAccess())
			Refresh();
		else
			_ = Dispatcher.BeginInvoke(Refresh);
	}

	public void Refresh()
	{
		// When the state is not visible, the whole button collapses and the child elements keep
		// stale values until the next visible refresh.
		State = CalendarBadgeState.Of(Source());
		Visibility = State.Visible ? Visibility.Visible : Visibility.Collapsed;
		if (!State.Visible)
			return;
		_day.Text = State.Day.ToString(L.Culture);
		// The pill holds at most two characters: 12 remaining events show "9+".
		_countText.Text = State.TodayLeft > 9 ? "9+" : State.TodayLeft.ToString(L.Culture);
		_count.Visibility = State.TodayLeft > 0 ? Visibility.Visible : Visibility.Collapsed;
		_dot.Visibility = State.MeetingDot ? Visibility.Visible : Visibility.Collapsed;
		ToolTip = State.ToolTip;
		AutomationProperties.SetName(this, State.AutomationName);
		AutomationProperties.SetHelpText(this, State.ToolTip);
	}

	internal void BuildMenu()
	{
		ContextMenu menu = ContextMenu!;
		// Items are cleared first so repeated openings don't pile up entries.
		menu.Items.Clear();
		CalendarService? service = Source();
		menu.Items.Add(new MenuItem { Header = L.T("calendar.main.today"), IsEnabled = false, FontWeight = FontWeights.SemiBold });
		if (State.Today.Count == 0)
			menu.Items.Add(new MenuItem { Header = L.T("calendar.main.nothingToday"), IsEnabled = false });
		// At most 10 events are listed, in State.Today order: all-day first, then by start.
		foreach (CalendarOccurrence occurrence in State.Today.Take(10))
		{
			var dot = new Ellipse { Width = 8, Height = 8 };
			// A null service or an unknown calendar passes null to ColorOf through the
			// null-conditional calls.
			dot.Fill = CalendarText.Brush(CalendarText.ColorOf(service?.Calendar(occurrence.Event.CalendarId)?.Color));
			var item = new MenuItem
			{
				Header = (occurrence.AllDay ? L.T("calendar.text.allDay") : CalendarText.Time(occurrence.Start)) + "   " + occurrence.Event.Title,
				Icon = dot,
				InputGestureText = occurrence.Event.Meeting ? L.T("calendar.meeting.badge") : ""
			};
			// Each foreach iteration has its own occurrence variable, so every item opens its own
			// event.
			item.Click += (_, _) => Features.OpenCalendarEvent(occurrence);
			menu.Items.Add(item);
		}
		menu.Items.Add(new Separator());
		menu.Items.Add(Item(L.T("calendar.window.new"), "\uE710", Features.OpenCalendarNewEvent, "Ctrl+N"));
		// Starting a meeting now is offered only when the service reports meeting support and
		// CalendarMeetings.CanStartNow holds.
		if (service?.SupportsMeetings == true && CalendarMeetings.CanStartNow)
			menu.Items.Add(Item(L.T("calendar.meeting.newNow"), "\uE717", () => CalendarMeetings.StartNow(Window.GetWindow(this)), null));
		menu.Items.Add(Item(L.T("calendar.main.open"), "\uE787", () => Features.OpenCalendar(null), "Ctrl+Shift+D"));
	}

	/// <summary>
	/// Builds a menu entry whose icon is a glyph in the themed icon font. A null gesture becomes an
	/// empty string.
	/// </summary>
	private static MenuItem Item(string text, string glyph, System.Action action, string? gesture)
	{
		var icon = new TextBlock { Text = glyph, FontSize = 14 };
		icon.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.IconFont");
		var item = new MenuItem { Header = text, Icon = icon, InputGestureText = gesture ?? "" };
		item.Click += (_, _) => action();
		return item;
	}
}
