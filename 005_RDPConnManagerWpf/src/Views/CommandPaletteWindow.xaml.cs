using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels;
using RDPConnManager.Wpf.ViewModels.Common;
using RDPConnManager.Wpf.ViewModels.Main;
using RDPConnManager.Wpf.Views.Help;

namespace RDPConnManager.Wpf.Views;

/// <summary>
/// Command palette. Keyboard handling lives here rather than the ViewModel because Down has to move the selection AND scroll it into view.
/// Accepting a row does not interpret what it does: the caller acts on <see cref="Selected"/> and <see cref="Mode"/>.
/// </summary>
public partial class CommandPaletteWindow : Window
{
    private readonly CommandPaletteViewModel _vm;

    /// <summary>
    /// Only meaningful after the palette accepted a row; before that the selection may be null.
    /// </summary>
    public PaletteItem Selected => _vm.Selected!;
    public PaletteRunMode Mode => _vm.Mode;

    public CommandPaletteWindow(
        System.Collections.Generic.IReadOnlyList<PaletteItem> items,
        Func<string, CancellationToken, Task<IReadOnlyList<PaletteItem>>>? contentSearch = null)
        : this(new CommandPaletteViewModel(items, contentSearch)) { }

    public CommandPaletteWindow(System.Collections.Generic.IReadOnlyList<IPaletteSource> sources)
        : this(new CommandPaletteViewModel(sources)) { }

    private CommandPaletteWindow(CommandPaletteViewModel model)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, model);
        PreviewKeyDown += OnPreviewKeyDown;
        ResultList.PreviewMouseLeftButtonUp += OnResultClick;
        Loaded += (_, _) =>
        {
            // Centred over the owner's content, near its top.
            if (Owner is { } owner && Tutorials.ScreenRect(owner.Content as FrameworkElement) is { } r)
            {
                Left = r.Left + (r.Width - ActualWidth) / 2;
                // The window sits at most 96 units below the owner's top, or higher when the owner
                // is short; for a 400-high owner and a 300-high palette, 50.
                Top = r.Top + Math.Min(96, Math.Max(0, r.Height - ActualHeight) / 2);
            }
            QueryBox.Focus();
            // Needs the window's content to be a FrameworkElement.
            Controls.Motion.PlayEntrance((FrameworkElement)Content, 8);
        };

        // Click away closes it, but only once it has finished loading.
        Deactivated += (_, _) =>
        {
            // Activation changes during the first show would otherwise cancel the palette before
            // it appears.
            if (IsLoaded) _vm.Cancel();
        };
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:
                Move(1);
                break;
            case Key.Up:
                Move(-1);
                break;
            case Key.PageDown:
                // A page moves eight rows, a fixed step rather than the visible row count.
                Move(8);
                break;
            case Key.PageUp:
                Move(-8);
                break;
            case Key.Enter:
                // Ctrl+Enter/Shift+Enter run the selection in another mode - see PaletteRunMode.
                _vm.Accept(Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
                    ? PaletteRunMode.Variant
                    : Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                        ? PaletteRunMode.Execute
                        : PaletteRunMode.Default);
                break;
            case Key.Escape:
                _vm.Cancel();
                break;
            default:
                // Other keys return unhandled so typing still reaches the query box.
                return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// A click on an already-selected row accepts it.
    /// </summary>
    private void OnResultClick(object sender, MouseButtonEventArgs e)
    {
        // Walk up from the clicked element to its row; only a selected row runs.
        DependencyObject? node = e.OriginalSource as DependencyObject;
        // The walk stops at the list itself, so clicks on the scrollbar or empty space never
        // accept.
        while (node is not null && !ReferenceEquals(node, ResultList))
        {
            if (node is ListBoxItem { IsSelected: true })
            {
                _vm.Accept(PaletteRunMode.Default);
                e.Handled = true;
                return;
            }
            // Non-visual elements such as text runs have no visual parent, so the logical tree is
            // used for them.
            node = node is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                : System.Windows.LogicalTreeHelper.GetParent(node);
        }
    }

    private void Move(int delta)
    {
        // Scrolling happens only when the view model reports the selection actually moved.
        if (_vm.Move(delta)) ResultList.ScrollIntoView(ResultList.SelectedItem);
    }
}
