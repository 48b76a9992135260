/*
 * Adapts the main window's title bar to shrinking width and wires the interaction of the
 * connection tree. ApplyTitleLevel hides or compacts title parts in cumulative stages. At the top
 * stage the top-level menu items are moved under a single menu button while its submenu is open,
 * and moved back once it closes. The tree side handles selection, right-click, double-click, drag
 * to favorites with an adorner ghost and edge auto-scroll, and the keys of inline rename.
 * _titleMargins remembers natural margins so compaction can be undone, and a non-empty _menuMoved
 * marks items currently parented under the menu button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels;
using RDPConnManager.Wpf.Views.Reports;

namespace RDPConnManager.Wpf.Views {
public partial class MainWindow : Window, INodePageActions, IMainHost, ViewModels.Main.IMainView, Reports.IConnectSecretsHost {
    /// <summary>
    /// Levels are cumulative. For example, level 3 drops the tunnels label, tightens the tunnel
    /// margins and hides the title and mode chip, while the menu text still shows; level 4 also
    /// strips menu header text down to icons, and level 5 swaps the whole menu for the button.
    /// </summary>
    private void ApplyTitleLevel(int level) {
        bool stationSpace = level >= 2;
        SetVisible(TunnelsLabel, !stationSpace);
        SetMargin(TunnelsCount, stationSpace ? new Thickness(0) : null);
        SetMargin(TunnelsDotBox, stationSpace ? new Thickness(0, 0, 6, 0) : null);
        SetVisible(AppTitle, level < 3);
        SetVisible(ModeChip, level < 3);
        bool iconsOnly = level >= 4;
        foreach (var item in RightMenu.Items.OfType<MenuItem>()) {
            if (item.Header is not Panel panel) continue;
            var icons = TryFindResource("Rcm.IconFont");
            foreach (var child in panel.Children.OfType<TextBlock>()) {
                // Icon glyphs are told apart from labels by a font family equal to the icon font
                // resource. Icons stay visible and only lose their right margin; every other text
                // block in the header panel is hidden.
                if (Equals((object)child.FontFamily, icons))
                    SetMargin(child, iconsOnly ? new Thickness(child.Margin.Left, child.Margin.Top, 0, child.Margin.Bottom) : null);
                else SetVisible(child, !iconsOnly);
            }
        }
        bool menuButton = level >= 5;
        // TopMenuItems yields the moved items while they sit under the button, so their visibility
        // is still set at that time.
        foreach (var item in TopMenuItems()) SetVisible(item, !menuButton);
        SetVisible(_menuButton, menuButton);
    }
    private static void SetVisible(UIElement element, bool visible) {
        var value = visible ? Visibility.Visible : Visibility.Collapsed;
        // Writes only when the value differs, so repeated calls at the same level leave the
        // property alone.
        if (element.Visibility != value) element.Visibility = value;
    }
    /// <summary>
    /// A null compact restores. TryAdd keeps the first margin seen, so compacting twice never
    /// records a compact value as natural. Restoring removes the entry, and an element that was
    /// never compacted is left unchanged.
    /// </summary>
    private void SetMargin(FrameworkElement element, Thickness? compact) {
        if (compact is { } margin) {
            _titleMargins.TryAdd(element, element.Margin);
            if (element.Margin != margin) element.Margin = margin;
        } else if (_titleMargins.Remove(element, out var natural) && element.Margin != natural) {
            element.Margin = natural;
        }
    }
    private IEnumerable<MenuItem> TopMenuItems() => _menuMoved.Count > 0 ? _menuMoved
        : MainMenu.Items.OfType<MenuItem>().Where(m => m != _menuButton);
    /// <summary>
    /// SubmenuOpened bubbles up from nested items, so only the button's own opening counts. A
    /// non-empty _menuMoved means the move already happened. Each item is removed from MainMenu
    /// before being added, because an element can have only one parent. The placeholder leaves only
    /// after real items are present.
    /// </summary>
    private void MenuButton_SubmenuOpened(object sender, RoutedEventArgs e) {
        if (!ReferenceEquals(e.OriginalSource, _menuButton) || _menuMoved.Count > 0) return;
        _menuMoved.AddRange(MainMenu.Items.OfType<MenuItem>().Where(m => m != _menuButton));
        foreach (var item in _menuMoved) {
            MainMenu.Items.Remove(item);
            item.Visibility = Visibility.Visible;
            // These local values are set for the dropdown only and are cleared with ClearValue on
            // restore, so styled values apply again.
            item.MinWidth = 200;
            item.Margin = new Thickness(0);
            _menuButton.Items.Add(item);
        }
        _menuButton.Items.Remove(_menuPlaceholder);
    }
    private void MenuButton_SubmenuClosed(object sender, RoutedEventArgs e) {
        if (!ReferenceEquals(e.OriginalSource, _menuButton)) return;
        // The restore is deferred to Background priority. RestoreMenuItems rechecks IsSubmenuOpen,
        // so if the button reopens first, for example through OpenMainMenuItem, the items stay
        // where they are.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)RestoreMenuItems);
    }
    private void RestoreMenuItems() {
        if (_menuMoved.Count == 0 || _menuButton.IsSubmenuOpen) return;
        // The placeholder goes back before the items leave, so the button's item list is never
        // empty.
        _menuButton.Items.Add(_menuPlaceholder);
        foreach (var item in _menuMoved) {
            _menuButton.Items.Remove(item);
            // Visibility is recomputed here because the title level may have changed while the
            // items were away. QueueTitleFit then re-measures the title with the restored items.
            item.Visibility = IsMainMenuCollapsed ? Visibility.Collapsed : Visibility.Visible;
            item.ClearValue(MinWidthProperty);
            item.ClearValue(MarginProperty);
            MainMenu.Items.Add(item);
        }
        _menuMoved.Clear();
        QueueTitleFit();
    }
    /// <summary>
    /// While the menu is collapsed and not open, Alt+letter is matched by hand; with Alt held, WPF
    /// reports Key.System and puts the real key in SystemKey. For example, Alt+F gives "f", which
    /// matches a "_File" header (access key "F") case-insensitively.
    /// </summary>
    private void TitleBar_PreviewKeyDown(object sender, KeyEventArgs e) {
        if (!IsMainMenuCollapsed || _menuMoved.Count > 0 || e.Key != Key.System ||
            Keyboard.Modifiers != ModifierKeys.Alt) return;
        string? letter = KeyLetter(e.SystemKey);
        if (letter == null) return;
        var target = TopMenuItems().FirstOrDefault(m => m.IsEnabled &&
            string.Equals(AccessKeyOf(m), letter, StringComparison.CurrentCultureIgnoreCase));
        if (target == null) return;
        e.Handled = true;
        OpenMainMenuItem(target);
    }
    /// <summary>
    /// When expanded, the target opens directly. When collapsed, opening the button first moves the
    /// items in via SubmenuOpened. Input-priority callbacks then focus and open the target and
    /// afterwards its first enabled, visible child; each waits for the earlier step. The
    /// IsSubmenuOpen check stops the sequence if the button closed meanwhile.
    /// </summary>
    public void OpenMainMenuItem(MenuItem target) {
        if (!IsMainMenuCollapsed) {
            target.Focus();
            target.IsSubmenuOpen = true;
            return;
        }
        _menuButton.Focus();
        _menuButton.IsSubmenuOpen = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() => {
            if (!_menuButton.IsSubmenuOpen) return;
            target.Focus();
            target.IsSubmenuOpen = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Input, (Func<bool?>)(() =>
                target.Items.OfType<MenuItem>().FirstOrDefault(m => m.IsEnabled && m.IsVisible)?.Focus()));
        }));
    }
    /// <summary>
    /// Only string headers count, and the key is the character after the first underscore. "_File"
    /// gives "F", while "Save_" and non-string headers give null.
    /// </summary>
    private static string? AccessKeyOf(MenuItem item) {
        string? text = item.Header as string;
        int index = text?.IndexOf('_') ?? -1;
        return index >= 0 && index + 1 < text!.Length ? text[index + 1].ToString() : null;
    }
    /// <summary>Ne olduğu bilinmeyen anahtar kavramı harften başkasını kabul etmemek için (A-Z).</summary>
    private static string? KeyLetter(Key key) => key is >= Key.A and <= Key.Z
        ? ((char)('a' + (key - Key.A))).ToString() : null;

    /// <summary>
    /// Station nodes get the station menu; any other node, or no selection, gets the general tree
    /// menu.
    /// </summary>
    private void UseMenuFor(TreeNodeItem? item) => Tree.ContextMenu = item?.IsStation == true ? _stationMenu : _treeMenu;
    private void BuildTreeTools() {
        Controls.Ui.SetIcon(VpnButton, NodeVisuals.Glyph("network", "\uE968"));
        // Outside API mode the VPN button is removed from the toolbar entirely.
        if (!_vm.IsApi) TreeTools.Children.Remove(VpnButton);
    }
    private void RecentButton_Click(object sender, RoutedEventArgs e) =>
        ShowQuickMenu(RecentButton, _vm.RecentEntries(), L.T("main.tree.noRecent"));
    /// <summary>
    /// A fresh menu is built on each click and placed below the button. An empty list shows one
    /// disabled item carrying emptyText.
    /// </summary>
    private static void ShowQuickMenu(Button button, IReadOnlyList<ViewModels.Main.MainViewModel.QuickEntry> entries, string emptyText) {
        var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
        if (entries.Count == 0) menu.Items.Add(new MenuItem { Header = emptyText, IsEnabled = false });
        foreach (var entry in entries) menu.Items.Add(QuickMenuItem(entry));
        menu.IsOpen = true;
    }
    private static MenuItem QuickMenuItem(ViewModels.Main.MainViewModel.QuickEntry entry) {
        var item = new MenuItem { Header = entry.Header, ToolTip = entry.ToolTip };
        item.Click += (_, _) => entry.Open();
        return item;
    }
    /// <summary>
    /// The gap is recomputed on load and whenever extent or viewport height changes, which decides
    /// whether a vertical scrollbar shows; plain offset scrolling is ignored.
    /// </summary>
    private void KeepTreeClearOfScrollBar() {
        Tree.Loaded += (_, _) => UpdateTreeScrollBarGap();
        Tree.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) => {
            if (e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0) UpdateTreeScrollBarGap();
        }));
    }
    /// <summary>
    /// Depth-first pre-order search; it returns the first match or null.
    /// </summary>
    private static T? FindTreeChild<T>(DependencyObject root) where T : DependencyObject {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T found) return found;
            if (FindTreeChild<T>(child) is { } nested) return nested;
        }
        return null;
    }

    private void WireTree() {
        KeepTreeClearOfScrollBar();
        Tree.SelectedItemChanged += (_, e) => {
            // The second argument records whether the change happened while the tree had keyboard
            // focus or the left button was down.
            _vm.OnTreeSelectionChanged(e.NewValue as TreeNodeItem, Tree.IsKeyboardFocusWithin || Mouse.LeftButton == MouseButtonState.Pressed);
            UseMenuFor(e.NewValue as TreeNodeItem);
        };
        // The row under the pointer is selected and focused before the context menu opens, so the
        // menu acts on that row and matches its type.
        Tree.PreviewMouseRightButtonDown += (_, e) => {
            if (ItemAt(e.OriginalSource) is { } row) {
                row.IsSelected = true;
                row.Focus();
                UseMenuFor(row.DataContext as TreeNodeItem);
            }
        };
        Tree.MouseDoubleClick += (_, e) => {
            // Handled is set only when the view model activates the item; otherwise the default
            // double-click behaviour runs.
            if ((ItemAt(e.OriginalSource) as FrameworkElement)?.DataContext is TreeNodeItem item && _vm.ActivateItem(item)) e.Handled = true;
        };
        Tree.KeyDown += OnKeyDown;
        Tree.ContextMenu = _treeMenu;
        BuildStationMenu();

        // The start point and the pressed item feed the drag threshold check in PreviewMouseMove.
        Tree.PreviewMouseLeftButtonDown += (_, e) => {
            _dragStart = e.GetPosition(Tree);
            _dragItem = (ItemAt(e.OriginalSource) as FrameworkElement)?.DataContext as TreeNodeItem;
        };
        Tree.PreviewMouseMove += (_, e) => {
            // A drag starts only with the button held and the item not being renamed, and only
            // once movement exceeds the system drag distance on either axis. _dragItem is cleared
            // first, so one press starts at most one drag. DoDragDrop blocks until the drop, and
            // finally removes the ghost even on failure.
            if (e.LeftButton != MouseButtonState.Pressed || _dragItem is not { IsEditing: false }) return;
            var d = e.GetPosition(Tree) - _dragStart;
            if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            var item = _dragItem;
            _dragItem = null;
            if (!_vm.CanDragToFavorites(item)) return;
            BeginDragVisual(e.OriginalSource);
            try { DragDrop.DoDragDrop(Tree, new DataObject(typeof(TreeNodeItem), item), DragDropEffects.Copy); }
            finally { EndDragVisual(); }
        };
        // The tree never accepts a drop itself; it only moves the ghost and auto-scrolls.
        Tree.DragOver += (_, e) => { e.Effects = DragDropEffects.None; e.Handled = true; UpdateDragVisual(e); };

        SearchBox.KeyDown += (_, e) => { if (e.Key is Key.Down or Key.Enter) { FocusTree(); e.Handled = true; } };
    }

    /// <summary>
    /// Walks upward using the visual parent for Visual and Visual3D nodes and the logical parent
    /// otherwise, for example for a Run inside text. It returns null when no row encloses the
    /// source.
    /// </summary>
    private static TreeViewItem? ItemAt(object source) {
        var node = source as DependencyObject;
        while (node != null && node is not TreeViewItem)
            node = node is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        return node as TreeViewItem;
    }

    private void TreeItem_Selected(object sender, RoutedEventArgs e) {
        // Selected bubbles, so marking it handled keeps parent rows from also scrolling into view.
        if (e.OriginalSource is TreeViewItem item) { item.BringIntoView(); e.Handled = true; }
    }
    public void FocusTree() {
        if (SidebarMode != SidebarMode.Pinned && IsActive && _sidebarPopup?.IsOpen != true) RevealSidebar();
        // The tree's generator yields containers for root items only, so a nested or unrealized
        // selection falls back to focusing the tree.
        if (_vm.SelectedItem is { } selected && ItemAt(Tree.ItemContainerGenerator.ContainerFromItem(selected)) is { } row) row.Focus();
        else Tree.Focus();
    }
    private void BeginDragVisual(object source) {
        if (ItemAt(source) is { } row && AdornerLayer.GetAdornerLayer(Tree) is { } adorners) {
            // The ghost shows the header, not the whole row with its children. The offset keeps
            // the grab point: a press at (40,100) over a header at (20,90) gives (20,10).
            var header = row.Template?.FindName("PART_Header", row) as FrameworkElement ?? row;
            _dragGhost = new DragGhost(Tree, header, _dragStart - header.TranslatePoint(default, Tree));
            adorners.Add(_dragGhost);
            _dragGhost.MoveTo(_dragStart);
        }
    }
    private void UpdateDragVisual(DragEventArgs e) {
        var position = e.GetPosition(Tree);
        _dragGhost?.MoveTo(position);
        if (_dragGhost is { } ghost) ghost.Opacity = 0.6;
        if (FindScrollViewer(Tree) is { } scroll) {
            // Each DragOver within 28 units of an edge scrolls by 12. With height 400, Y=380
            // exceeds 372 and scrolls down.
            if (position.Y < 28) scroll.ScrollToVerticalOffset(scroll.VerticalOffset - 12);
            else if (position.Y > Tree.ActualHeight - 28) scroll.ScrollToVerticalOffset(scroll.VerticalOffset + 12);
        }
    }
    private void EndDragVisual() {
        if (_dragGhost != null) AdornerLayer.GetAdornerLayer(Tree)?.Remove(_dragGhost);
        _dragGhost = null;
        SetDropTarget(null);
    }
    private void SetDropTarget(TreeNodeItem? target) {
        // Setting the same target again does nothing. The old flag is cleared before the new one
        // is set, so at most one node is highlighted.
        if (ReferenceEquals(target, _dropTarget)) return;
        if (_dropTarget != null) _dropTarget.IsDropTarget = false;
        _dropTarget = target;
        if (target != null) target.IsDropTarget = true;
    }
    private static ScrollViewer? FindScrollViewer(DependencyObject root) {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is ScrollViewer sv) return sv;
            if (FindScrollViewer(child) is { } nested) return nested;
        }
        return null;
    }

    private void RenameBox_KeyDown(object sender, KeyEventArgs e) {
        if (sender is TextBox box && box.DataContext is TreeNodeItem item) {
            if (e.Key == Key.Return) { _vm.CommitRename(item); FocusTree(); }
            else if (e.Key == Key.Escape) { _vm.CancelRename(item); FocusTree(); }
            else if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) == ModifierKeys.Control || e.Key is >= Key.F1 and <= Key.F24) e.Handled = true;
            else return;
            e.Handled = true;
        }
    }
    private void RenameBox_PreviewKeyDown(object sender, KeyEventArgs e) {
        // Tab is caught in the preview phase, before focus navigation moves focus, and it commits
        // like Enter.
        if (e.Key == Key.Tab && sender is TextBox box && box.DataContext is TreeNodeItem item) {
            _vm.CommitRename(item); FocusTree(); e.Handled = true;
        }
    }
    private void RenameBox_LostFocus(object sender, KeyboardFocusChangedEventArgs e) {
        // The IsEditing check skips the commit once editing has already ended.
        if (sender is TextBox box && box.DataContext is TreeNodeItem item && item.IsEditing) _vm.CommitRename(item);
    }
}
}
