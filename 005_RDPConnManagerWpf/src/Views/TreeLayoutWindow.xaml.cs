/*
 * Code-behind for a tree editor of LayoutItem nodes, where tree selection feeds the view model and
 * its scroll requests bring the matching row into view. Mouse down records a start point and row.
 * Movement past the system drag threshold starts a drag. DragOver asks DropAt for a zone, which
 * the view model validates, then shows it through Mark and scrolls near the edges. Drop hands
 * source, target and zone to the view model. _dragItem, _dragStart and _marked carry the drag
 * state between handlers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Main;
using ViewBinding = RDPConnManager.Wpf.Services.ViewBinding;

namespace RDPConnManager.Wpf.Views;

public partial class TreeLayoutWindow
{
    private readonly TreeLayoutViewModel _vm;

    public TreeLayoutWindow(TreeLayoutViewModel vm)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind<TreeLayoutViewModel>(this, vm);
        Tree.SelectedItemChanged += (_, e) => _vm.Selected = e.NewValue as LayoutItem;
        // Queued at Loaded priority so pending layout runs first and ContainerOf can find the row.
        _vm.ScrollIntoViewRequested += item => Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() => (ContainerOf(item) as FrameworkElement)?.BringIntoView()));
        Loaded += (_, _) => Tree.Focus();

        // Delete removes whatever is selected.
        // Mid-rename the key belongs to the text box — leave it alone.
        Tree.KeyDown += (_, e) =>
        {
            // Nothing happens when no item is selected.
            if (e.Key != Key.Delete || _vm.Selected is not { IsEditing: false }) return;
            _vm.DeleteCommand.Execute(null);
            e.Handled = true;
        };

        // Drag/drop reorder.
        Tree.PreviewMouseLeftButtonDown += (_, e) =>
        {
            _dragStart = e.GetPosition(Tree);
            _dragItem = ItemAt(e.OriginalSource)?.DataContext as LayoutItem;
        };
        Tree.PreviewMouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed || _dragItem is not { IsEditing: false, CanMove: true }) return;
            var drag = e.GetPosition(Tree) - _dragStart;
            if (Math.Abs(drag.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(drag.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // _dragItem is cleared before DoDragDrop so later mouse moves cannot start a second
            // drag.
            var item = _dragItem;
            _dragItem = null;
            // The finally block removes any drop marker whether the drag ends in a drop or is
            // cancelled.
            try
            {
                DragDrop.DoDragDrop(Tree, new DataObject(typeof(LayoutItem), item), DragDropEffects.Move);
            }
            finally { Mark(null, LayoutDrop.None); }
        };
        Tree.DragOver += (_, e) =>
        {
            var (target, drop) = DropAt(e);
            // A None effect shows the no-drop cursor over illegal zones.
            e.Effects = drop is LayoutDrop.None ? DragDropEffects.None : DragDropEffects.Move;
            e.Handled = true;
            Mark(target, drop);
            AutoScroll(e);
        };
        Tree.DragLeave += (_, _) => Mark(null, LayoutDrop.None);
        Tree.Drop += (_, e) =>
        {
            var (target, drop) = DropAt(e);
            Mark(null, LayoutDrop.None);
            // The move only reaches the view model when the zone is legal and the payload is a
            // LayoutItem.
            if (drop is not LayoutDrop.None && e.Data.GetData(typeof(LayoutItem)) is LayoutItem source)
                _vm.Drop(source, target, drop);
            e.Handled = true;
        };
    }

    private LayoutItem? _dragItem;
    private Point _dragStart;

    // Which node the cursor is over and whether dropping there is legal. Into folders the band is
    // the middle; host rows choose before/after by half.
    private (LayoutItem? target, LayoutDrop drop) DropAt(DragEventArgs e)
    {
        if (e.Data.GetData(typeof(LayoutItem)) is not LayoutItem source) return (null, LayoutDrop.None);
        var container = ItemAt(e.OriginalSource);
        if (container?.DataContext is not LayoutItem item)     // empty space below → append to root
            return (null, _vm.DropAllowed(source, null, LayoutDrop.Into));
        // Zones follow the visible header row, not the whole item with its children.
        var host = container.Template.FindName("PART_Header", container) as FrameworkElement ?? container;
        // f is the cursor's fraction of the header height, and Math.Max(1, ...) avoids dividing by
        // zero. For a 20px header, y = 18 gives f = 0.9, which is After on a collapsed folder and
        // Into on an expanded one. y = 8 gives f = 0.4, which is Before on a host row.
        var f = e.GetPosition(host).Y / Math.Max(1, host.ActualHeight);
        var drop = item.IsFolder
            ? (f < .25 ? LayoutDrop.Before : f > .75 && !item.IsExpanded ? LayoutDrop.After : LayoutDrop.Into)
            : (f < .5 ? LayoutDrop.Before : LayoutDrop.After);
        return (item, _vm.DropAllowed(source, item, drop));
    }

    private LayoutItem? _marked;
    private void Mark(LayoutItem? target, LayoutDrop drop)
    {
        // Only the node that currently carries the marker is reset.
        if (_marked is not null && (!ReferenceEquals(_marked, target) || drop is LayoutDrop.None))
            _marked.Drop = LayoutDrop.None;
        // A None drop clears the marker, so _marked never points at an item whose Drop is None.
        _marked = drop is LayoutDrop.None ? null : target;
        if (_marked is not null) _marked.Drop = drop;
    }

    // Dragging toward the top/bottom edge pans the tree.
    private void AutoScroll(DragEventArgs e)
    {
        if (FindScroll(Tree) is not ScrollViewer scroll) return;
        var y = e.GetPosition(Tree).Y;
        // Each DragOver event within 24px of either edge scrolls one line.
        if (y < 24) scroll.LineUp();
        else if (y > Tree.ActualHeight - 24) scroll.LineDown();
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer found below root.
    /// </summary>
    private static ScrollViewer? FindScroll(DependencyObject root)
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is ScrollViewer viewer) return viewer;
            if (FindScroll(child) is { } nested) return nested;
        }
        return null;
    }

    /// <summary>
    /// Visual nodes climb the visual tree and others climb the logical tree, since content elements
    /// such as text runs have no visual parent.
    /// </summary>
    private static TreeViewItem? ItemAt(object source)
    {
        var element = source as DependencyObject;
        while (element is not null && element is not TreeViewItem)
            element = element is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        return element as TreeViewItem;
    }

    // Containers are generated lazily, so realise the path one level at a time from the root.
    private TreeViewItem? ContainerOf(LayoutItem item)
    {
        var path = new Stack<LayoutItem>();
        // The stack ends with the root-most ancestor on top, so popping walks from the tree root
        // down to item.
        for (LayoutItem? it = item; it is not null; it = it.Parent) path.Push(it);
        var parent = (ItemsControl)Tree;
        TreeViewItem? container = null;
        while (path.Count > 0)
        {
            // UpdateLayout forces container generation for this level before the lookup.
            parent.UpdateLayout();
            container = parent.ItemContainerGenerator.ContainerFromItem(path.Pop()) as TreeViewItem;
            // If any level has no container yet, the lookup gives up and returns null.
            if (container is null) return null;
            parent = container;
        }
        return container;
    }

    // The tree's edit-box style wires these per row.
    private void RenameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox { DataContext: LayoutItem item }) return;
        if (e.Key == Key.Enter) { _vm.CommitRename(item); Tree.Focus(); e.Handled = true; }
        else if (e.Key == Key.Escape) { _vm.CancelRename(item); Tree.Focus(); e.Handled = true; }
    }

    private void RenameBox_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // It commits only while the item is still in edit mode, so a focus loss after Enter or
        // Escape does nothing extra.
        if (sender is TextBox { DataContext: LayoutItem { IsEditing: true } item })
            _vm.CommitRename(item);
    }
}
