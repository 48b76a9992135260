/*
 * Code-behind for a quick-connect popup that builds its view model from (node, path) pairs,
 * favourites and recent entries, then reads Selected, External and ShowInTree back from it. The
 * window turns keys into view-model calls: arrow and page keys move the selection, Enter accepts
 * and Escape cancels. On load it positions itself over the owner and focuses the query box. Losing
 * activation after load also cancels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Common;
using RDPConnManager.Wpf.Views.Help;
using ViewBinding = RDPConnManager.Wpf.Services.ViewBinding;

namespace RDPConnManager.Wpf.Views;

public partial class QuickConnectWindow
{
    private readonly QuickConnectViewModel _vm;

    public Models.ConnectionNode? Selected => _vm.Selected;
    public bool External => _vm.External;
    public bool ShowInTree => _vm.ShowInTree;

    public QuickConnectWindow(
        IEnumerable<(ConnectionNode node, string path)> items,
        IEnumerable<string> favorites, List<string> recent)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind<QuickConnectViewModel>(this, new QuickConnectViewModel(items, favorites, recent));

        PreviewKeyDown += OnPreviewKeyDown;
        Loaded += (_, _) =>
        {
            // Centre over the content pane, not the whole monitor — window-relative popup.
            if (Owner is { } owner && Tutorials.ScreenRect(owner.Content as FrameworkElement) is { } r)
            {
                Left = r.Left + (r.Width - ActualWidth) / 2;
                // The popup sits at most 96px below the pane's top; e.g. pane height 700 and
                // window height 300 give min(96, 200) = 96.
                Top = r.Top + Math.Min(96, Math.Max(0, r.Height - ActualHeight) / 2);
            }
            QueryBox.Focus();
            Controls.Motion.PlayEntrance((FrameworkElement)Content, 8);
        };
        // The IsLoaded guard keeps a deactivation during startup from cancelling the popup.
        Deactivated += (_, _) => { if (IsLoaded) _vm.Cancel(); };
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up:     Move(-1); break;
            case Key.Down:   Move(+1); break;
            case Key.PageUp: Move(-8); break;
            case Key.PageDown: Move(+8); break;
            case Key.Enter:
                _vm.Accept(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift),
                           Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
                break;
            case Key.Escape: _vm.Cancel(); break;
            // Other keys return unhandled so typing still reaches the query box.
            default: return;
        }
        e.Handled = true;
    }

    private void Move(int delta)
    {
        // The list only scrolls when the view model reports that the selection moved.
        if (_vm.Move(delta)) ResultList.ScrollIntoView(ResultList.SelectedItem);
    }
}
