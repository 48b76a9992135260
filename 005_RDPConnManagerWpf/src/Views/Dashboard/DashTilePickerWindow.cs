/*
 * Shows a modal list of tile kinds to add to the dashboard. Each row shows a coloured chip, the
 * kind's name, an "already on board" badge when the row is marked present, and a one-line
 * description. The ListBox's selected index is bound two-way to the view model. Activating an item
 * runs its AcceptCommand, and Chosen exposes the kind the view model settled on.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Dashboard;

namespace RDPConnManager.Wpf.Views.Dashboard;

public sealed class DashTilePickerWindow : DashDialog
{
    private readonly TilePickerViewModel _vm;
    /// <summary>
    /// Reads through to the view model, so it reflects whatever TilePickerViewModel has set as
    /// chosen.
    /// </summary>
    public DashTileKind Chosen => _vm.Chosen;

    public DashTilePickerWindow(List<DashTileKind> kinds, HashSet<string> present)
        : base(L.T("reports.dashboard.addTileTitle"), 540, 600, L.T("common.add"))
    {
        // The view model returned by ViewBinding.Bind is kept so that Rows, AcceptCommand and
        // Chosen can be reached later.
        _vm = ViewBinding.Bind(this, new TilePickerViewModel(kinds, present));

        var list = new ListBox();
        // Items are added in the same order as _vm.Rows, so list index i always corresponds to
        // Rows[i]. The SelectedIndex binding depends on that match.
        foreach (var row in _vm.Rows)
        {
            var kind = row.Kind;
            var chip = Chip(kind.Glyph, kind.Color);
            var meta = new StackPanel { Orientation = Orientation.Horizontal };
            meta.Children.Add(new TextBlock { Text = kind.Name, FontWeight = FontWeights.SemiBold });
            // The badge only annotates the row; the row stays in the list and can still be
            // selected.
            if (row.Present)
            {
                var badge = new Border
                {
                    Margin = new Thickness(8, 0, 0, 0),
                    Child = new TextBlock { Text = L.T("reports.dashboard.alreadyOnBoard") }
                };
                badge.SetResourceReference(StyleProperty, "Rcm.Badge");
                meta.Children.Add(badge);
            }

            // Ellipsis trimming keeps long descriptions on one line, so every row fits the fixed
            // 50-unit height.
            var description = new TextBlock { Text = kind.Description, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
            description.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

            DockPanel grid = new DockPanel
            {
                Height = 50,
                Children =
                {
                    chip,
                    new StackPanel
                    {
                        Margin = new Thickness(12, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { meta, description }
                    }
                }
            };
            // The chip docks left. The text StackPanel is the last child, so it fills the
            // remaining width.
            DockPanel.SetDock(chip, Dock.Left);

            list.Items.Add(new ListBoxItem { Content = grid });
        }
        // The binding is set after all items exist, so a preset SelectedIndex from the view model
        // finds its item.
        Bind(list, System.Windows.Controls.Primitives.Selector.SelectedIndexProperty, nameof(TilePickerViewModel.SelectedIndex), BindingMode.TwoWay);
        Behaviors.SetItemActivateCommand(list, _vm.AcceptCommand);

        var caption = Caption(L.T("reports.dashboard.pickerHint"));
        // The hint docks at the top, and the list, as the last child, fills the rest of the body.
        DockPanel.SetDock(caption, Dock.Top);
        Body = new DockPanel
        {
            Children =
            {
                caption,
                list
            }
        };
    }
}
