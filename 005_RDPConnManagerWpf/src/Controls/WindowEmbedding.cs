using System.Runtime.CompilerServices;
using System.Windows;

namespace RDPConnManager.Wpf.Controls;

/// <summary>
/// Shows a plain window's content inside another window (the manager console): the content
/// moves out of the window, which stays the owner of its bindings and handlers.
/// </summary>
public static class WindowEmbedding
{
    private static readonly ConditionalWeakTable<Window, FrameworkElement> Embedded = new();

    /// <summary>Moves the window's content out and returns it; a second call returns the same element.</summary>
    public static FrameworkElement Embed(Window window)
    {
        if (Embedded.TryGetValue(window, out var root)) return root;
        root = window.Content as FrameworkElement
            ?? throw new InvalidOperationException(L.T("admin.window.noContent"));
        window.Content = null;
        if (window.Resources.Count > 0 || window.Resources.MergedDictionaries.Count > 0)
            root.Resources.MergedDictionaries.Add(window.Resources);
        root.DataContext ??= window.DataContext;
        Embedded.Add(window, root);
        return root;
    }

    public static bool IsEmbedded(Window window) => Embedded.TryGetValue(window, out _);

    /// <summary>The window dialogs should sit over: the host of the embedded content, or the window itself.</summary>
    public static Window OwnerFor(Window window) =>
        Embedded.TryGetValue(window, out var root) ? Window.GetWindow(root) ?? Application.Current.MainWindow : window;
}
