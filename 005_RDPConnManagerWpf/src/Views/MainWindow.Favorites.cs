using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels;
using RDPConnManager.Wpf.ViewModels.Main;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace RDPConnManager.Wpf.Views;

// Drag-reorder, context menu and height of the favourites list.
public partial class MainWindow : Window,
    RDPConnManager.Wpf.Controls.INodePageActions,
    RDPConnManager.Wpf.Services.IMainHost,
    RDPConnManager.Wpf.ViewModels.Main.IMainView,
    RDPConnManager.Wpf.Views.Reports.IConnectSecretsHost
{
    private readonly ContextMenu _favoriteMenu = new();
    private Point _favoriteDragStart;
    private FavoriteRow? _favoriteDragRow;
    private bool _favoriteClickWasSelected;
    private FavoriteRow? _favoriteMenuRow;

    // The favourite row currently showing the drop indicator.
    private FavoriteRow? _favoriteDropRow;

    private void WireFavorites()
    {
        ApplyFavoritesHeight();
        // Ctrl+1…9 open the favourite with that number, as its tile shows.
        for (var number = 1; number <= 9; number++)
            InputBindings.Add(new KeyBinding(_vm.ConnectFavoriteNumberCommand, Key.D0 + number, ModifierKeys.Control) { CommandParameter = number });

        TreeArea.SizeChanged += (_, _) => ApplyFavoritesHeight();
        // The cap is lifted during the drag so the splitter can grow the list past the saved
        // height. DragCompleted puts the cap back through ApplyFavoritesHeight.
        FavoritesSplitter.DragStarted += (_, _) => FavoritesPanel.MaxHeight = double.PositiveInfinity;
        FavoritesSplitter.DragCompleted += (_, _) =>
        {
            // Persist the dragged size; the grid returns to its star split so
            // the window can still shrink below it.
            WpfSettings.Current.FavoritesPanelHeight =
                Math.Max(72, Math.Round(FavoritesRow.ActualHeight));
            WpfSettings.Current.Save();
            // Returning the row to Auto and the tree to star removes the fixed size the splitter
            // leaves behind. From then on only MaxHeight limits the list, so shrinking the window
            // can still squeeze it.
            FavoritesRow.Height = GridLength.Auto;
            TreeAreaRow.Height = new GridLength(1, GridUnitType.Star);
            ApplyFavoritesHeight();
        };

        FavoritesList.PreviewMouseLeftButtonDown += (_, e) =>
        {
            _favoriteDragStart = e.GetPosition(FavoritesList);
            _favoriteDragRow = FavoriteContainerAt(e.OriginalSource)?.DataContext as FavoriteRow;
            // A click only opens when the row was already selected: the first
            // click must select it.
            _favoriteClickWasSelected = e.ClickCount == 1 && _favoriteDragRow != null
                && ReferenceEquals(_favoriteDragRow, _vm.SelectedFavorite);
        };
        // Opening happens on click-up over the row actually released, and
        // only while that row stays selected, so dragging first neither
        // launches nor disarms the pending click.
        FavoritesList.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (_favoriteClickWasSelected)
            {
                var released = FavoriteContainerAt(e.OriginalSource)?.DataContext as FavoriteRow;
                // The release must land on the same item row that was pressed. Group rows are
                // never opened this way.
                if (released != null && released.IsItem && ReferenceEquals(released, _favoriteDragRow))
                    _vm.ClickFavorite(released);
            }
            _favoriteClickWasSelected = false;
            _favoriteDragRow = null;
        };
        FavoritesList.PreviewMouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed || _favoriteDragRow is not { } row) return;
            var delta = e.GetPosition(FavoritesList) - _favoriteDragStart;
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            // Clearing the drag row and the pending click before DoDragDrop means that the
            // mouse-up after a drag never opens a favourite, even when it lands back on the row it
            // started from.
            _favoriteDragRow = null;
            _favoriteClickWasSelected = false;
            try
            {
                // DoDragDrop blocks until the drop ends. The finally clears the indicator even
                // when the drag is cancelled or throws, so no row keeps a stale marker.
                DragDrop.DoDragDrop(FavoritesList, new DataObject(typeof(FavoriteRow), row), DragDropEffects.Move);
            }
            finally
            {
                SetFavoriteDrop(null, FavoriteDropPosition.None);
            }
        };

        FavoritesList.KeyDown += (_, e) =>
        {
            // Only item rows are removed by Delete. The key passes through unhandled for groups
            // and empty selections.
            if (e.Key == Key.Delete
                && FavoritesList.SelectedItem is FavoriteRow { IsItem: true } row)
            {
                _vm.FavoriteRemoveCommand.Execute(row);
                e.Handled = true;
            }
        };

        // The panel is the drop target surface and resolves the hovered row
        // itself.
        FavoritesPanel.DragOver += (_, e) =>
        {
            e.Effects = FavoriteDragOver(e);
            e.Handled = true;
        };
        FavoritesPanel.DragLeave += (_, _) => SetFavoriteDrop(null, FavoriteDropPosition.None);
        FavoritesPanel.Drop += (_, e) =>
        {
            var (target, lowerHalf) = FavoriteTargetAt(e);
            SetFavoriteDrop(null, FavoriteDropPosition.None);
            e.Handled = true;
            if (e.Data.GetData(typeof(FavoriteRow)) is FavoriteRow source)
            {
                // The drop is posted to the dispatcher so the list is changed only after the drag
                // loop and this event handler have returned, not while the source row is still
                // being dragged.
                Dispatcher.BeginInvoke(new Func<bool>(() =>
                    _vm.DropFavoriteRow(source, target, lowerHalf)));
            }
            else if (e.Data.GetData(typeof(TreeNodeItem)) is TreeNodeItem node)
            {
                Dispatcher.BeginInvoke(new Func<bool>(() =>
                    _vm.DropNodeOnFavorites(node.Id, target, lowerHalf)));
            }
        };

        // Remember which favourite is under the cursor when the menu opens so
        // every entry below can act on it.
        FavoritesList.PreviewMouseRightButtonDown += (_, e) =>
        {
            var container = FavoriteContainerAt(e.OriginalSource);
            // A click on empty space stores null, which leads to the menu holding only the
            // new-group entry.
            _favoriteMenuRow = container?.DataContext as FavoriteRow;
            if (container != null)
            {
                // Right-clicking a row selects and focuses it first, so the Delete key and the
                // selection match the row the menu acts on.
                container.IsSelected = true;
                container.Focus();
            }
        };
        FavoritesList.ContextMenu = _favoriteMenu;
        // The menu is rebuilt every time it opens, so group names and checked states always match
        // the current view model.
        _favoriteMenu.Opened += (_, _) => FillFavoriteMenu(_favoriteMenuRow);
    }

    // Caps the list height at the saved size, leaving room for the tree below.
    private void ApplyFavoritesHeight()
    {
        double height = Math.Max(72, WpfSettings.Current.FavoritesPanelHeight);
        // Before layout the ActualHeight is 0, so only the saved value and the floor apply.
        if (TreeArea.ActualHeight > 0)
            height = Math.Max(72, Math.Min(height, TreeArea.ActualHeight - 120));
        FavoritesPanel.MaxHeight = height;
    }

    // The list item under a point, or null. Walks up from the hit through
    // visual (or, for non-visuals, logical) parents until a ListBoxItem shows up.
    private static ListBoxItem? FavoriteContainerAt(object source)
    {
        DependencyObject? d = source as DependencyObject;
        for (; d != null
             && d is not ListBoxItem; d = d is Visual or Visual3D
                 ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
        {
        }
        return d as ListBoxItem;
    }

    // The favourite row under the pointer plus whether the pointer is on its
    // lower half (drops go after the row there, before on the upper half).
    private static (FavoriteRow? Row, bool Lower) FavoriteTargetAt(DragEventArgs e)
    {
        var container = FavoriteContainerAt(e.OriginalSource);
        if (container?.DataContext is not FavoriteRow row)
            return (null, false);
        var p = e.GetPosition(container);
        // Exactly half the row counts as the upper half, so the drop goes before the row.
        return (row, p.Y > container.ActualHeight / 2);
    }

    // Visual feedback for favourite drags and node drags: the drop indicator
    // on the row where the drag will land, and the ghost marker riding the
    // pointer over the tree. Returns the DragDropEffects to show the user.
    private DragDropEffects FavoriteDragOver(DragEventArgs e)
    {
        var dragged = e.Data.GetData(typeof(FavoriteRow)) as FavoriteRow;
        var node = e.Data.GetData(typeof(TreeNodeItem)) as TreeNodeItem;
        if (dragged is null && node is null)
        {
            SetFavoriteDrop(null, FavoriteDropPosition.None);
            return DragDropEffects.None;
        }
        if (node is not null && _dragGhost is not null)
        {
            // Precise drop location + highlighted tree row, driven off the
            // same OS drag that carries the favourite.
            _dragGhost.MoveTo(e.GetPosition(Tree));
            _dragGhost.Opacity = 0.85;
            // While the pointer is over the favourites, no tree node is highlighted as a drop
            // target. The ghost only follows the pointer in Tree coordinates.
            SetDropTarget(null);
        }
        var (row, lower) = FavoriteTargetAt(e);
        var position = _vm.FavoriteDropPositionFor(dragged, row, lower);
        SetFavoriteDrop(row, position);

        // Over a row, the view model's position decides whether the drop is allowed. Over empty
        // space, only a dragged group is refused; a node or an item may land there.
        var rejected = row is not null
            ? position == FavoriteDropPosition.None
            : dragged is not null && dragged.IsGroup;
        // Tree nodes are added as new favourites (Copy), while favourite rows are reordered
        // (Move).
        return rejected ? DragDropEffects.None
            : node is not null ? DragDropEffects.Copy : DragDropEffects.Move;
    }

    // Moves the drop indicator (the row's Drop property) to a new target.
    private void SetFavoriteDrop(FavoriteRow? row, FavoriteDropPosition position)
    {
        // Only the previous row is reset, and only when the target changes. This keeps at most one
        // row showing an indicator.
        if (_favoriteDropRow is not null && !ReferenceEquals(_favoriteDropRow, row))
            _favoriteDropRow.Drop = FavoriteDropPosition.None;
        _favoriteDropRow = row;
        if (row is not null)
            row.Drop = position;
    }

    // Doubles underscores so they don't turn into menu access keys.
    private static string MenuText(string text) => text.Replace("_", "__");

    private void FillFavoriteMenu(FavoriteRow? row)
    {
        var vm = _vm;
        _favoriteMenu.Items.Clear();
        if (row is { IsItem: true })
        {
            var connect = MakeMenuItem(L.T("main.menu.connect"), vm.FavoriteConnectCommand, row, "\uE768", "Enter");
            connect.FontWeight = FontWeights.SemiBold;
            // The connect entry is built every time but added only for non-folder nodes. A row
            // with no node gets no connect entry either.
            if (row.Node is { IsFolder: false }) _favoriteMenu.Items.Add(connect);
            _favoriteMenu.Items.Add(MakeMenuItem(L.T("main.menu.showInTree"), vm.FavoriteShowInTreeCommand, row, "\uE8A7", null));

            var moveGroup = new MenuItem { Header = L.T("main.favorites.moveToGroup"), Icon = GlyphIcon("\uE8B7") };
            // The current group is shown checked and disabled, so choosing it again cannot be a
            // no-op move.
            var noGroup = new MenuItem { Header = L.T("main.favorites.noGroup"), IsCheckable = false, IsChecked = row.GroupId == null, IsEnabled = row.GroupId != null };
            noGroup.Click += (_, _) => vm.MoveFavoriteToGroup(row, null);
            moveGroup.Items.Add(noGroup);
            foreach (var (id, name) in vm.FavoriteGroupChoices())
            {
                // Header and group name are plain text: underscores must not
                // turn into menu access keys.
                var option = new MenuItem { Header = MenuText(name), IsChecked = row.GroupId == id, IsEnabled = row.GroupId != id };
                option.Click += (_, _) => vm.MoveFavoriteToGroup(row, id);
                moveGroup.Items.Add(option);
            }
            moveGroup.Items.Add(new Separator());
            var newGroupFromRow = new MenuItem { Header = L.T("main.favorites.newGroupMenu"), Icon = GlyphIcon("\uE710") };
            newGroupFromRow.Click += (_, _) => vm.MoveFavoriteToNewGroup(row);
            moveGroup.Items.Add(newGroupFromRow);
            _favoriteMenu.Items.Add(moveGroup);

            _favoriteMenu.Items.Add(new Separator());
            _favoriteMenu.Items.Add(MakeMenuItem(L.T("main.favorites.moveUp"), vm.FavoriteMoveUpCommand, row, "\uE70E", null));
            _favoriteMenu.Items.Add(MakeMenuItem(L.T("main.favorites.moveDown"), vm.FavoriteMoveDownCommand, row, "\uE70D", null));
            _favoriteMenu.Items.Add(new Separator());
            _favoriteMenu.Items.Add(MakeMenuItem(L.T("main.favorites.remove"), vm.FavoriteRemoveCommand, row, "\uE711", "Del"));
        }
        else if (row is { IsGroup: true })
        {
            var connectAll = MakeMenuItem(L.T("main.favorites.connectAll"), vm.FavoriteGroupConnectAllCommand, row, "\uE768", null);
            connectAll.FontWeight = FontWeights.SemiBold;
            _favoriteMenu.Items.Add(connectAll);
            _favoriteMenu.Items.Add(MakeMenuItem(L.T(row.IsCollapsed ? "main.favorites.expandGroup" : "main.favorites.collapseGroup"), vm.FavoriteGroupToggleCommand, row, null, null));
            _favoriteMenu.Items.Add(new Separator());
            _favoriteMenu.Items.Add(MakeMenuItem(L.T("main.favorites.renameGroup"), vm.FavoriteGroupRenameCommand, row, "\uE70F", null));
            _favoriteMenu.Items.Add(MakeMenuItem(L.T("main.favorites.deleteGroup"), vm.FavoriteGroupDeleteCommand, row, "\uE74D", null));
            _favoriteMenu.Items.Add(new Separator());
            // This new-group entry passes no row, so it creates an empty group rather than moving
            // the clicked group.
            _favoriteMenu.Items.Add(MakeMenuItem(L.T("main.favorites.newGroupMenu"), vm.NewFavoriteGroupCommand, null, "\uE8F4", null));
        }
        else
        {
            // Empty area: only the new-group entry.
            _favoriteMenu.Items.Add(MakeMenuItem(L.T("main.favorites.newGroupMenu"), vm.NewFavoriteGroupCommand, null, "\uE8F4", null));
        }
    }
}
