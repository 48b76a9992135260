/*
 * Hosts the admin sections inside one window, with a navigation list on the left and a single
 * content slot on the right. The view model raises PageRequested, and ShowPage then builds that
 * section once, caches it in _created and keeps it alive while it is hidden. Closing runs in two
 * stages: OnClosing lets any section that refuses to leave cancel the close, and the Closed
 * handler then notifies or closes every cached section. A width below CompactWidth switches the
 * navigation to icon tiles built in code.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Admin;

namespace RDPConnManager.Wpf.Views.Admin;

/// <summary>Okno zarządzania: lewa przewijana nav, prawy stały header i slot treści.</summary>
public partial class ManagerWindow : Window
{
	/// <summary>
	/// Window width in device-independent units below which the compact layout applies; for
	/// example, 1000 gives compact and 1200 gives full.
	/// </summary>
	private const double CompactWidth = 1180;

	/// <summary>
	/// Points to the most recently constructed window; the Closed handler clears it only if it
	/// still points at the window being closed.
	/// </summary>
	public static ManagerWindow? Current { get; set; }

	/// <summary>The users and groups sections once opened, so other ways into them reuse the same models.</summary>
	public UsersPageViewModel? Users { get; private set; }
	public GroupsPageViewModel? Groups { get; private set; }

	/// <summary>Widoki sekcji tworzone leniwie po kliknięciu w nav i tak pozostają otwarte przy przechodzeniu dalej.</summary>
	private readonly Dictionary<string, (FrameworkElement View, object Source)> _created = [];

	private readonly ManagerViewModel _vm;
	/// <summary>
	/// The XAML item template captured at construction, so that leaving compact mode can restore it
	/// after CompactTemplate replaced it.
	/// </summary>
	private readonly DataTemplate _fullTemplate;

	public ManagerWindow(List<ManagerPage> pages, string serverLabel, string? startPage = null)
	{
		InitializeComponent();
		TitleBarChrome.Attach(this, TitleBar, MinButton, MaxButton, CloseButton, RootGrid);
		_fullTemplate = Nav.ItemTemplate;
		_vm = ViewBinding.Bind(this, new ManagerViewModel(pages, serverLabel, startPage));
		_vm.PageRequested += ShowPage;
		SizeChanged += (_, _) => UpdateCompact();
		Current = this;
		Closed += (_, _) =>
		{
			if (Current == this)
				Current = null;
			// Hosted sections are unwrapped to their page model first; pages get PageClosed and
			// raw windows are closed. A failed close is logged so the remaining sections are still
			// processed, and cached error entries match neither case.
			foreach (var (_, source) in _created.Values)
				switch (PageOf(source) ?? source)
				{
					case IManagerPage page:
						page.PageClosed();
						break;
					case Window w:
						try { w.Close(); }
						catch (InvalidOperationException ex) { ErrorLog.Write("ManagerWindow – zamykanie sekcji", ex); }
						break;
				}
		};
	}

	protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
	{
		// Because && binds tighter than ||, each side is one check. The first section that refuses
		// to leave cancels the close, and base.OnClosing runs only if none refuses.
		foreach (var (_, source) in _created.Values)
			if (source is AdminWindow aw && !aw.CanLeave()
				|| (source as ContentControl)?.Content is AdminPageViewModel pm && !pm.CanLeave())
			{
				e.Cancel = true;
				return;
			}
		base.OnClosing(e);
	}

	public void Navigate(string key) => _vm.Navigate(key);

	private void UpdateCompact()
	{
		bool compact = ActualWidth < CompactWidth;
		// Only a change between compact and full is applied, so a resize that stays on one side
		// does not rebuild the template.
		if (compact == _vm.IsCompact)
			return;
		NavColumn.Width = new GridLength(compact ? 64 : 268);
		Nav.ItemTemplate = compact ? CompactTemplate() : _fullTemplate;
		// Pionowy odstęp od skraju mniejszy niż boczny.
		Host.Margin = compact ? new Thickness(16, 0, 16, 8) : new Thickness(32, 0, 32, 16);
		PageHeader.Margin = compact ? new Thickness(16, 16, 16, 12) : new Thickness(32, 24, 32, 16);
		// The state is stored last, so the next comparison reflects the layout that was actually
		// applied.
		_vm.IsCompact = compact;
	}

	/// <summary>
	/// Builds a 24x24 rounded tile whose background binds to Tile and tooltip to Title, with the
	/// Glyph centred in white in the icon font. A new template is built on each switch to compact.
	/// </summary>
	private static DataTemplate CompactTemplate()
	{
		var tile = new FrameworkElementFactory(typeof(Border));
		tile.SetValue(WidthProperty, 24.0);
		tile.SetValue(HeightProperty, 24.0);
		tile.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
		tile.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Tile"));
		tile.SetBinding(ToolTipProperty, new System.Windows.Data.Binding("Title"));
		var glyph = new FrameworkElementFactory(typeof(TextBlock));
		glyph.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Glyph"));
		glyph.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.IconFont");
		glyph.SetValue(TextBlock.FontSizeProperty, 13.0);
		glyph.SetValue(TextBlock.ForegroundProperty, Brushes.White);
		glyph.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
		glyph.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
		tile.AppendChild(glyph);
		return new DataTemplate { VisualTree = tile };
	}

	private void ShowPage(ManagerPage page)
	{
		// A section is built only on its first request; later requests reuse the cached view.
		if (!_created.TryGetValue(page.Key, out var current))
		{
			object created;
			FrameworkElement content;
			try
			{
				// Błąd otwieranego widoku to komunikat w zakładce, a nie wylot z całej sesji.
				created = page.Create();
				// ??= keeps the first users and groups models that were created, and later
				// sections never replace them.
				Users ??= page.Model as UsersPageViewModel;
				Groups ??= page.Model as GroupsPageViewModel;
				content = created switch
				{
					AdminWindow aw => aw.Embed(),
					Window w => WindowEmbedding.Embed(w),
					FrameworkElement fe => fe,
					_ => throw new InvalidOperationException(L.T("admin.manager.unknownSection"))
				};
			}
			catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
			{
				// The exception becomes the cached source, so later requests show the same error
				// bar without retrying. Other exception types propagate.
				created = ex;
				content = new InfoBar
				{
					Severity = InfoBarSeverity.Error,
					Title = L.T("admin.manager.openFailed"),
					Message = ex.Message,
					IsClosable = false,
					VerticalAlignment = VerticalAlignment.Top
				};
			}
			// The AdornerDecorator provides an adorner layer for the section's content.
			var (view, _) = current = (new AdornerDecorator { Child = content }, created);
			_created[page.Key] = current;
			Host.Children.Add(view);
		}
		// The other sections are collapsed rather than removed, so they keep their state.
		foreach (UIElement child in Host.Children)
			child.Visibility = ReferenceEquals(child, current.View) ? Visibility.Visible : Visibility.Collapsed;
		// The not pattern binds before or, so the entrance plays for a non-window source or an
		// AdminWindow, and only if the view contains no HwndHost.
		if (current.Source is not Window or AdminWindow
			&& !Motion.ContainsHwndHost(current.View))
			Motion.PlayEntrance(current.View, 10);
		// Only the first matching hook is called, checked in this order: an IManagerPage or hosted
		// page, then an AdminWindow, then a hosted AdminPageViewModel.
		if (PageOf(current.Source) is { } ip)
			ip.PageActivated();
		else if (current.Source is AdminWindow aw)
			aw.PageActivated();
		else if ((current.Source as ContentControl)?.Content is AdminPageViewModel pm)
			pm.PageActivated();
	}

	/// <summary>A section's page hooks: the page itself, or the model that a hosted section shows
	/// (<see cref="ManagerPageViewModel"/>.Hosted).</summary>
	private static IManagerPage? PageOf(object source) =>
		source as IManagerPage ?? (source as ContentControl)?.Content as IManagerPage;

	/// <summary>The logs list hands its selection to the model, which details a single selected entry.</summary>
	private void LogRows_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// Applies only the change in selection to SelectedRows, removals before additions, so the
		// model's set mirrors the multi-selection of the ListView.
		if (sender is not ListView { DataContext: LogsViewModel vm })
			return;
		foreach (var row in e.RemovedItems)
			vm.SelectedRows.Remove(row);
		foreach (var row in e.AddedItems)
			vm.SelectedRows.Add(row);
		vm.SelectionChanged();
	}

	/// <summary>The logs list lets go of its selection before the model replaces the rows.</summary>
	private void LogRows_Loaded(object sender, RoutedEventArgs e)
	{
		// Lets the model clear the list's selection through RowsReplacing before it swaps the
		// rows.
		if (sender is ListView { DataContext: LogsViewModel vm } list)
			vm.RowsReplacing += list.UnselectAll;
	}

	/// <summary>Przycisk otwarcia sekcji w jej pustym stanie.</summary>
	public static FrameworkElement LaunchPage(string glyph, string text, string button, System.Action open)
	{
		// The title is the button text without a trailing ellipsis, so "Open…" becomes "Open".
		var state = new EmptyState { Glyph = glyph, Title = button.TrimEnd('…'), Description = text, VerticalAlignment = VerticalAlignment.Center };
		var go = new Button { Content = button, Style = (Style)Application.Current.FindResource("Rcm.Button.Primary") };
		Ui.SetIcon(go, "\uE8A7"); // OpenInNewWindow
		go.Click += (_, _) => open();
		state.Content = go;
		return state;
	}

	/// <summary>Zamrożone kolory kafli nawigacji.</summary>
	public static class Tiles
	{
		private static SolidColorBrush Make(byte r, byte g, byte b)
		{
			var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
			// A frozen brush is read-only and can be shared across threads.
			brush.Freeze();
			return brush;
		}

		public static readonly Brush Blue = Make(37, 99, 235);
		public static readonly Brush Teal = Make(13, 148, 136);
		public static readonly Brush Slate = Make(71, 85, 105);
		public static readonly Brush Green = Make(22, 163, 74);
		public static readonly Brush Violet = Make(124, 58, 237);
		public static readonly Brush Amber = Make(217, 119, 6);
		public static readonly Brush Red = Make(220, 38, 38);
	}
}
