using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RDPConnManager.Wpf.Controls;

/// <summary>An attached command run with the row double-clicked in a list that has no row template
/// to bind on (a GridView <see cref="ListView"/>): the row marks the press handled, so a mouse
/// binding on the list fires only over empty space.</summary>
public static class RowDoubleClick
{
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.RegisterAttached("Command", typeof(ICommand), typeof(RowDoubleClick),
            new PropertyMetadata(null, OnCommandChanged));

    public static ICommand? GetCommand(DependencyObject element) => (ICommand?)element.GetValue(CommandProperty);
    public static void SetCommand(DependencyObject element, ICommand? value) => element.SetValue(CommandProperty, value);

    private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ItemsControl list) return;
        // The list's double-click comes even when the row has handled the press.
        list.MouseDoubleClick -= OnDoubleClick;
        list.MouseDoubleClick += OnDoubleClick;
    }

    private static void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var list = (ItemsControl)sender;
        if (ItemsControl.ContainerFromElement(list, (DependencyObject)e.OriginalSource) is ContentControl { Content: var row }
            && GetCommand(list) is { } command && command.CanExecute(row))
            command.Execute(row);
    }
}
