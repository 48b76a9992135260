/*
 * Manages the sidebar that holds the connection tree and fits the custom title bar to the window
 * width. The sidebar has three modes: Pinned keeps LeftPane in MainGrid column 0 with a splitter,
 * Hidden collapses that column, and AutoHide moves LeftPane into a lazily built Popup that a
 * narrow rail opens. Two shared timers, a process-wide count of open context menus and
 * KeepOverlayOpen decide when that overlay may close. Mode changes go through ApplySidebarMode,
 * which also saves the mode and width. Title-bar fitting tries levels 0 to 5 and measures every
 * part at each level, stopping at the first level whose total width fits RootGrid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels;

namespace RDPConnManager.Wpf.Views;

public partial class MainWindow
{
    /// <summary>
    /// Subscribes every sidebar trigger, then applies the saved mode last with save false, so
    /// startup does not rewrite the settings file.
    /// </summary>
    private void InitSidebar()
    {
        // Seeds the remembered width from the XAML column width, clamped to the sidebar range.
        _sidebarWidth = Math.Clamp(LeftColumn.Width.Value, SidebarMinWidth, SidebarMaxWidth);
        InstallMenuTracking();

        SidebarButton.Click += (_, _) => ToggleSidebar();
        SidebarButton.ContextMenu = BuildSidebarMenu();
        SidebarButton.ContextMenuOpening += (_, _) => RefreshSidebarMenu(SidebarButton.ContextMenu);
        InputBindings.Add(new KeyBinding(new RelayCommand(ToggleSidebar), Key.B, ModifierKeys.Control));

        // Hovering the rail only starts the show timer, so passing over it briefly does not open
        // the overlay. A click opens it at once and focuses the tree.
        SidebarRail.MouseEnter += (_, _) => _sidebarShowTimer.Start();
        SidebarRail.MouseLeave += (_, _) =>
        {
            _sidebarShowTimer.Stop();
            // Leaving the rail starts the hide timer only when the overlay is open; the host's own
            // MouseEnter stops that timer again when the pointer moves onto the overlay.
            if (IsOverlayOpen)
                _sidebarHideTimer.Start();
        };
        SidebarRail.MouseLeftButtonUp += (_, e) =>
        {
            _sidebarShowTimer.Stop();
            ShowSidebarOverlay(focusTree: true);
            e.Handled = true;
        };
        SidebarRail.ContextMenu = BuildSidebarMenu();
        SidebarRail.ContextMenuOpening += (_, _) => RefreshSidebarMenu(SidebarRail.ContextMenu);

        _sidebarShowTimer.Tick += (_, _) =>
        {
            _sidebarShowTimer.Stop();
            // The mode and the pointer are checked again on the tick, because either may have
            // changed during the delay.
            if (_sidebarMode == SidebarMode.AutoHide && SidebarRail.IsMouseOver)
                ShowSidebarOverlay(focusTree: false);
        };

        _sidebarHideTimer.Tick += (_, _) =>
        {
            _sidebarHideTimer.Stop();
            if (!IsOverlayOpen) return;
            // While something still needs the overlay, the timer restarts instead of closing it,
            // so it polls until KeepOverlayOpen returns false.
            if (KeepOverlayOpen())
            {
                _sidebarHideTimer.Start();
                return;
            }

            HideSidebarOverlay();
        };
        LeftPane.IsKeyboardFocusWithinChanged += LeftPane_FocusWithinChanged;

        // Losing activation, minimizing and switching tabs all close the overlay. Moves and
        // resizes keep it open but re-place it over MainGrid.
        Deactivated += (_, _) => HideSidebarOverlay();
        LocationChanged += (_, _) => RepositionOverlay();
        MainGrid.SizeChanged += (_, _) => RepositionOverlay();
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized)
                HideSidebarOverlay();
        };

        // Switching tabs closes the overlay.
        if (DataContext is INotifyPropertyChanged inpc)
            inpc.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "SelectedTab")
                    HideSidebarOverlay();
            };

        ApplySidebarMode(ParseMode(WpfSettings.Current.SidebarMode), save: false);
    }

    /// <summary>
    /// A null, empty or unrecognized setting falls back to Pinned, and letter case is ignored.
    /// </summary>
    private static SidebarMode ParseMode(string text)
        => Enum.TryParse<SidebarMode>(text, ignoreCase: true, out var mode)
            ? mode
            : SidebarMode.Pinned;

    /// <summary>
    /// Pinned and Hidden swap with each other. In AutoHide the mode stays the same and only the
    /// overlay opens or closes.
    /// </summary>
    private void ToggleSidebar()
    {
        switch (_sidebarMode)
        {
            case SidebarMode.Pinned:
                ApplySidebarMode(SidebarMode.Hidden);
                break;
            case SidebarMode.Hidden:
                ApplySidebarMode(SidebarMode.Pinned);
                FocusTree();
                break;
            default:
                if (IsOverlayOpen)
                    HideSidebarOverlay();
                else
                    ShowSidebarOverlay(focusTree: true);
                break;
        }
    }

    /// <summary>
    /// Makes the tree visible for callers that work with tree nodes:
    /// AutoHide opens the overlay, Hidden switches back to Pinned.
    /// </summary>
    private void RevealSidebar()
    {
        if (_sidebarMode == SidebarMode.AutoHide)
            ShowSidebarOverlay(focusTree: false);
        else if (_sidebarMode == SidebarMode.Hidden)
            ApplySidebarMode(SidebarMode.Pinned);
    }

    /// <summary>
    /// When the current mode is Pinned, the live column width is saved first, then any open overlay
    /// is closed before the new layout is applied. For example, dragging the splitter to 300 px and
    /// choosing AutoHide gives an overlay that is 300 px wide.
    /// </summary>
    private void ApplySidebarMode(SidebarMode mode, bool save = true)
    {
        // Pinned splitter resizing writes straight to LeftColumn.Width; remember it
        // so leaving Pinned does not snap back to the stale _sidebarWidth.
        if (_sidebarMode == SidebarMode.Pinned && LeftPane.Parent == MainGrid && LeftColumn.ActualWidth > 0)
            _sidebarWidth = Math.Clamp(LeftColumn.ActualWidth, SidebarMinWidth, SidebarMaxWidth);
        HideSidebarOverlay();
        _sidebarMode = mode;

        // In AutoHide, column 0 shrinks to the rail width and LeftPane lives in the popup host.
        // The splitter is collapsed, but its column keeps 8 px.
        if (mode == SidebarMode.AutoHide)
        {
            MovePaneToOverlay();
            LeftColumn.MinWidth = 0;
            LeftColumn.Width = new GridLength(SidebarRailWidth);
            SplitterColumn.Width = new GridLength(8);
            LeftSplitter.Visibility = Visibility.Collapsed;
            SidebarRail.Visibility = Visibility.Visible;
        }
        else
        {
            // Pinned and Hidden both put LeftPane back in the grid. Only Pinned restores the
            // remembered width, the minimum width and the 8 px splitter column; Hidden sets all of
            // them to zero.
            MovePaneToGrid();
            SidebarRail.Visibility = Visibility.Collapsed;
            bool visible = mode == SidebarMode.Pinned;
            LeftPane.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            LeftSplitter.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            LeftColumn.MinWidth = visible ? SidebarMinWidth : 0;
            LeftColumn.Width = new GridLength(visible ? _sidebarWidth : 0);
            SplitterColumn.Width = new GridLength(visible ? 8 : 0);
        }

        SidebarButton.Content = mode == SidebarMode.Hidden ? "\uE76C" : "\uE700";
        // The saved width is _sidebarWidth, which the first step of this method has already
        // refreshed when leaving Pinned.
        if (save)
        {
            WpfSettings.Current.SidebarMode = mode.ToString();
            WpfSettings.Current.LeftPanelWidth = _sidebarWidth;
            WpfSettings.Current.Save();
        }
    }

    /// <summary>
    /// In Pinned mode the live column width is reported, because splitter drags are not copied into
    /// _sidebarWidth until the mode changes.
    /// </summary>
    private double SidebarWidthForSettings()
        => _sidebarMode == SidebarMode.Pinned && LeftColumn.ActualWidth > 0
            ? LeftColumn.ActualWidth
            : _sidebarWidth;

    private bool IsOverlayOpen => _sidebarPopup?.IsOpen == true;

    /// <summary>
    /// Builds the overlay once: a Border with a shadow around a Grid that holds LeftPane, a hidden
    /// resize thumb and the pin button, inside a Popup placed relative to MainGrid. Later calls
    /// return at once.
    /// </summary>
    private void EnsureOverlay()
    {
        if (_sidebarPopup != null) return;

        var splitter = new Thumb
        {
            Width = 6,
            Cursor = Cursors.SizeWE,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Opacity = 0,
        };
        // The upper bound is never below SidebarMinWidth. For example, with MainGrid at 400 px the
        // upper bound is at most 280, unless SidebarMinWidth is larger, in which case the width is
        // held at SidebarMinWidth.
        splitter.DragDelta += (_, e) =>
        {
            // The overlay width stays within the sidebar range and, where the minimum width
            // allows, leaves at least 120 px of MainGrid uncovered.
            _sidebarWidth = Math.Clamp(_sidebarWidth + e.HorizontalChange, SidebarMinWidth,
                Math.Max(SidebarMinWidth, Math.Min(SidebarMaxWidth, MainGrid.ActualWidth - 120)));
            // The host is 12 px wider than the pane because its right padding leaves room for the
            // flyout shadow.
            if (_sidebarHost != null) _sidebarHost.Width = _sidebarWidth + 12;
        };
        // The width is saved once, when the drag ends, rather than on every DragDelta.
        splitter.DragCompleted += (_, _) =>
        {
            WpfSettings.Current.LeftPanelWidth = _sidebarWidth;
            WpfSettings.Current.Save();
        };

        // Pin-back button in the top-right corner, kept clear of the tree's scroll bar.
        var pin = new Button
        {
            Style = (Style)FindResource("Rcm.IconButton"),
            Content = "\uE718",
            FontSize = 13,
            Width = 28,
            Height = 28,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, TreeScrollBarGap, 0),
            ToolTip = L.T("main.sidebar.pinTip"),
            Focusable = false,
        };
        AutomationPropertiesName(pin, L.T("main.sidebar.pin"));
        pin.Click += (_, _) => ApplySidebarMode(SidebarMode.Pinned);
        Panel.SetZIndex(pin, 2);

        var host = new Grid();
        host.Children.Add(splitter);
        host.Children.Add(pin);
        _sidebarHost = new Border
        {
            Width = _sidebarWidth + 12,
            Padding = new Thickness(0, 0, 12, 0),
            Background = Brushes.Transparent,
            Child = host,
        };
        // Pointer movement over the overlay controls the hide timer in the same way the rail does.
        _sidebarHost.SetResourceReference(UIElement.EffectProperty, "Rcm.Shadow.Flyout");
        _sidebarHost.MouseEnter += (_, _) => _sidebarHideTimer.Stop();
        _sidebarHost.MouseLeave += (_, _) => _sidebarHideTimer.Start();
        _sidebarHost.PreviewKeyDown += (_, e) =>
        {
            // Escape is left to text boxes; anywhere else in the overlay it closes the overlay.
            if (e.Key == Key.Escape && Keyboard.FocusedElement is not System.Windows.Controls.Primitives.TextBoxBase)
            {
                HideSidebarOverlay();
                e.Handled = true;
            }
            else if (e.Key == Key.B && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Handling Ctrl+B here closes the overlay. Marking the key handled stops the
                // window's Ctrl+B binding from then calling ToggleSidebar, which would reopen it.
                HideSidebarOverlay();
                e.Handled = true;
            }
        };

        _sidebarPopup = new Popup
        {
            Placement = PlacementMode.Relative,
            PlacementTarget = MainGrid,
            AllowsTransparency = true,
            StaysOpen = true,
            PopupAnimation = PopupAnimation.Slide,
            Child = _sidebarHost,
            Focusable = false,
        };
        // Adding the popup to MainGrid gives it a place in the window's tree, so it is not an
        // orphan.
        MainGrid.Children.Add(_sidebarPopup);
    }

    private static void AutomationPropertiesName(DependencyObject element, string name)
        => System.Windows.Automation.AutomationProperties.SetName(element, name);

    /// <summary>
    /// LeftPane is detached from whichever Panel holds it, made visible in case Hidden collapsed
    /// it, and inserted first so the thumb and pin button draw above it.
    /// </summary>
    private void MovePaneToOverlay()
    {
        EnsureOverlay();
        var host = (Grid)_sidebarHost!.Child;
        if (LeftPane.Parent == host) return;
        if (LeftPane.Parent is Panel oldParent) oldParent.Children.Remove(LeftPane);
        LeftPane.Visibility = Visibility.Visible;
        host.Children.Insert(0, LeftPane);
    }

    /// <summary>
    /// The grid column is set before LeftPane is re-added. The caller sets its visibility.
    /// </summary>
    private void MovePaneToGrid()
    {
        if (LeftPane.Parent == MainGrid) return;
        if (LeftPane.Parent is Panel oldParent) oldParent.Children.Remove(LeftPane);
        Grid.SetColumn(LeftPane, 0);
        MainGrid.Children.Add(LeftPane);
    }

    private void ShowSidebarOverlay(bool focusTree)
    {
        // Does nothing outside AutoHide or while minimized, so hover and click handlers can call
        // it without checking first.
        if (_sidebarMode != SidebarMode.AutoHide || WindowState == WindowState.Minimized) return;
        EnsureOverlay();
        _sidebarHideTimer.Stop();
        _sidebarHost!.Width = _sidebarWidth + 12;
        // Height and width are set again on each open, because the window or the remembered width
        // may have changed since the last open.
        _sidebarHost.Height = MainGrid.ActualHeight;
        _sidebarPopup!.HorizontalOffset = 0;
        _sidebarPopup.VerticalOffset = 0;
        _sidebarPopup.IsOpen = true;
        if (focusTree)
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(FocusTree));
    }

    private void LeftPane_FocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only focus leaving the pane while the overlay is open is of interest.
        if (e.NewValue is true || !IsOverlayOpen)
            return;
        // WPF may report a transient false while Tab moves the focus inside the pane.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            // The deferred check closes the overlay only if focus is still outside the pane, and
            // nothing such as a pressed button or open menu is keeping it open.
            if (IsOverlayOpen && !LeftPane.IsKeyboardFocusWithin && !KeepOverlayOpen())
                HideSidebarOverlay();
        });
    }

    /// <summary>
    /// Stopping both timers keeps an earlier Tick from reopening or re-closing the overlay after
    /// this call.
    /// </summary>
    private void HideSidebarOverlay()
    {
        _sidebarShowTimer.Stop();
        _sidebarHideTimer.Stop();
        if (_sidebarPopup?.IsOpen == true)
            _sidebarPopup.IsOpen = false;
    }

    private bool KeepOverlayOpen()
    {
        // Any of these keeps the overlay open: the pointer over the overlay or the rail, an open
        // context menu anywhere (menus open as separate popups, so the pointer leaves the host),
        // or a pressed left button, for example during a thumb drag.
        if (_sidebarHost?.IsMouseOver == true || SidebarRail.IsMouseOver || _openMenus > 0
            || Mouse.LeftButton == MouseButtonState.Pressed)
            return true;
        // Keyboard focus in a text box inside the pane also keeps it open, even when the pointer
        // is elsewhere.
        return LeftPane.IsKeyboardFocusWithin && Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase;
    }

    private void RepositionOverlay()
    {
        if (!IsOverlayOpen) return;
        // Only the height follows MainGrid here; the width is not changed.
        _sidebarHost!.Height = MainGrid.ActualHeight;
        // Re-evaluate popup geometry after main-window moves/resizes.
        _sidebarPopup!.HorizontalOffset += 0.01;
        _sidebarPopup.HorizontalOffset -= 0.01;
    }

    /// <summary>
    /// Class handlers apply to every ContextMenu in the process and cannot be removed, so a static
    /// flag installs them only once.
    /// </summary>
    private static void InstallMenuTracking()
    {
        if (_menuTrackingInstalled) return;
        _menuTrackingInstalled = true;
        // Counts open context menus. Closing clamps the count at zero, so a Closed event without a
        // matching Opened cannot make it negative.
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent,
            new RoutedEventHandler((_, _) => _openMenus++));
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.ClosedEvent,
            new RoutedEventHandler((_, _) => _openMenus = Math.Max(0, _openMenus - 1)));
    }

    /// <summary>
    /// Builds a fresh menu on each call, so the button, the rail and the main menu each get their
    /// own items. Each mode item carries its mode in Tag and applies it on click.
    /// </summary>
    private ContextMenu BuildSidebarMenu()
    {
        var menu = new ContextMenu();
        var modes = new[]
        {
            (SidebarMode.Pinned, L.T("main.sidebar.modePinned"), ""),
            (SidebarMode.AutoHide, L.T("main.sidebar.modeAutoHide"), ""),
            (SidebarMode.Hidden, L.T("main.sidebar.modeHidden"), ""),
        };
        foreach (var (mode, header, gesture) in modes)
        {
            var item = new MenuItem { Header = header, IsCheckable = true, Tag = mode, InputGestureText = gesture };
            item.Click += (_, _) => ApplySidebarMode(mode);
            menu.Items.Add(item);
        }
        // The toggle item has no Tag, so the refresh code that checks mode items leaves it alone.
        menu.Items.Add(new Separator());
        var toggle = new MenuItem { Header = L.T("main.sidebar.toggle"), InputGestureText = "Ctrl+B" };
        toggle.Click += (_, _) => ToggleSidebar();
        menu.Items.Add(toggle);
        return menu;
    }

    /// <summary>
    /// Called when the menu opens, so the check mark always shows the current mode.
    /// </summary>
    private void RefreshSidebarMenu(ContextMenu? menu)
    {
        if (menu is null) return;
        // Scoped to the mode items: only they carry a Tag.
        foreach (var item in menu.Items.OfType<MenuItem>().Where(i => i.Tag is SidebarMode))
            item.IsChecked = (SidebarMode)item.Tag == _sidebarMode;
    }

    /// <summary>Sidebar mode as a submenu for the main menu.</summary>
    private MenuItem SidebarViewMenu()
    {
        var root = new MenuItem
        {
            Header = L.T("main.sidebar.tree"),
            Icon = new TextBlock { Text = "\uE700", Style = (Style)FindResource("Rcm.Icon") },
        };
        // The items are copied to a list first, because each one must be removed from the built
        // menu before it can be added to the submenu.
        var menu = BuildSidebarMenu();
        foreach (var item in menu.Items.Cast<object>().ToList())
        {
            menu.Items.Remove(item);
            root.Items.Add(item);
        }
        root.SubmenuOpened += (_, _) =>
        {
            // Same Tag scoping: the Toggle item has no Tag.
            foreach (var item in root.Items.OfType<MenuItem>().Where(i => i.Tag is SidebarMode))
                item.IsChecked = (SidebarMode)item.Tag == _sidebarMode;
        };
        return root;
    }

    /// <summary>
    /// Level 5 is the level FitTitleBar reaches when none of the levels 0 to 4 fits the window.
    /// </summary>
    public bool IsMainMenuCollapsed => _titleLevel >= 5;

    /// <summary>Hamburger item that holds the main menu while it is folded.</summary>
    public MenuItem MainMenuButton => _menuButton;

    /// <summary>Dock target for a top-level main-menu item by name, even after it was
    /// folded into the hamburger container; null when the item does not exist.</summary>
    public FrameworkElement? MainMenuTarget(string name)
    {
        // The name is checked first, so an unknown name returns null even while the menu is folded
        // into the hamburger.
        var item = TopMenuItems().FirstOrDefault(m => m.Name == name);
        if (item is null)
            return null;
        // While the menu is folded, the hamburger stands in as the dock target for every item.
        return IsMainMenuCollapsed ? _menuButton : item;
    }   

    /// <summary>
    /// Sets up the hamburger item in front of the main menu, and re-fits the title bar whenever a
    /// part changes size or a pill shows or hides. _titleFitReady is set last, so size changes
    /// during setup do not trigger a fit.
    /// </summary>
    private void InitTitleFit()
    {
        _menuButton.Header = GlyphIcon("\uE700");
        _menuButton.ToolTip = L.T("main.titleBar.menuTip");
        _menuButton.Visibility = Visibility.Collapsed;
        System.Windows.Automation.AutomationProperties.SetName(_menuButton, L.T("main.titleBar.mainMenu"));
        // The placeholder gives the hamburger a child item while the real menu items are still
        // elsewhere.
        _menuButton.Items.Add(_menuPlaceholder);
        _menuButton.SubmenuOpened += MenuButton_SubmenuOpened;
        _menuButton.SubmenuClosed += MenuButton_SubmenuClosed;
        MainMenu.Items.Insert(0, _menuButton);

        foreach (var element in new FrameworkElement[] { RootGrid, TitleBar, TitleLogo, MainMenu, TitlePills, RightMenu })
            element.SizeChanged += (_, _) => FitTitleBar();
        // Pills that show or hide change the width the title bar needs.
        TunnelsPill.IsVisibleChanged += (_, _) => QueueTitleFit();
        CalendarPill.IsVisibleChanged += (_, _) => QueueTitleFit();
        ManagerPill.IsVisibleChanged += (_, _) => QueueTitleFit();
        PreviewKeyDown += TitleBar_PreviewKeyDown;
        _titleFitReady = true;
    }

    /// <summary>Refits the title bar once the current dispatcher work has finished.</summary>
    private void QueueTitleFit()
    {
        // Repeated requests before the queued fit runs are merged into that one fit.
        if (!_titleFitReady || _titleFitQueued)
            return;
        _titleFitQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, () =>
        {
            _titleFitQueued = false;
            FitTitleBar();
        });
    }

    private void FitTitleBar()
    {
        double width = RootGrid.ActualWidth;
        // Fitting is skipped during a fit in progress, before layout has given RootGrid a width,
        // and while _menuMoved holds any items.
        if (!_titleFitReady || _titleFitting || _menuMoved.Count > 0 || width <= 0)
            return;
        // The flag stops re-entry, because applying a level and measuring parts can raise the
        // SizeChanged events that call this method.
        _titleFitting = true;
        try
        {
            int level = 0;
            // For example, with width 900, if level 0 needs 1000 and level 1 needs 880, the loop
            // stops at 1. If no level from 0 to 4 fits, the loop ends with level 5.
            for (; level < 5; level++)
            {
                ApplyTitleLevel(level);
                if (TitleNeededWidth() <= width)
                    break;
            }
            // The chosen level is applied after the loop, which covers level 5, the one the loop
            // never applies itself.
            ApplyTitleLevel(level);
            TitleNeededWidth(); // re-measure the parts at the chosen level
            _titleLevel = level;
        }
        finally { _titleFitting = false; }
    }

    /// <summary>Width the whole title bar needs at the current level; each part is
    /// re-measured after its stale descendants are invalidated.</summary>
    private double TitleNeededWidth()
    {
        // Infinite width asks each part for its natural width. Before layout, the height falls
        // back to TitleBar.Height.
        var constraint = new Size(double.PositiveInfinity,
            TitleBar.ActualHeight > 0 ? TitleBar.ActualHeight : TitleBar.Height);
        // The total starts with TitleDragMin, space reserved beyond the widths of the parts.
        double needed = TitleDragMin;
        foreach (var part in new FrameworkElement[] { TitleLogo, MainMenu, TitlePills, RightMenu, CaptionButtons })
        {
            // Without this step, Measure could return a cached DesiredSize for a part whose own
            // measure is still valid, even though a child changed when the level was applied.
            MarkDirtyAncestors(part, part);
            part.Measure(constraint);
            needed += part.DesiredSize.Width;
        }
        return needed;
    }

    /// <summary>
    /// Returns true when this node or any descendant has an invalid measure. It then invalidates
    /// every valid element on the way back up, so the next Measure of the part reaches the stale
    /// descendants.
    /// </summary>
    private static bool MarkDirtyAncestors(DependencyObject node, UIElement part)
    {
        bool dirty = node is UIElement element && !element.IsMeasureValid;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            dirty |= MarkDirtyAncestors(VisualTreeHelper.GetChild(node, i), part);
        if (dirty && node is UIElement e && e.IsMeasureValid)
            e.InvalidateMeasure();
        return dirty;
    }
}
