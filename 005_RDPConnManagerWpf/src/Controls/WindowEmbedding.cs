using System.Runtime.CompilerServices;
using System.Windows;

namespace RDPConnManager.Wpf.Controls;

/// <summary>
/// Shows a plain window's content inside another window (the manager console): the content moves
/// out of the window, which stays unshown and keeps its name scope and view model.
/// </summary>
public static class WindowEmbedding
{
    static readonly ConditionalWeakTable<Window, FrameworkElement> Embedded = new();

    /// <summary>Moves the content out of the window; a second call returns the same element.</summary>
    public static FrameworkElement Embed(Window window)
    {
        if (Embedded.TryGetValue(window, out var root)) return root;
        root = window.Content as FrameworkElement
            ?? throw new InvalidOperationException(L.T("admin.window.noContent"));
        window.Content = null;
        // The window's DataContext and resources travel with the content.
        root.DataContext ??= window.DataContext;
        if (window.Resources.Count > 0 || window.Resources.MergedDictionaries.Count > 0)
            root.Resources.MergedDictionaries.Add(window.Resources);
        Embedded.Add(window, root);
        return root;
    }

    public static bool IsEmbedded(Window window) => Embedded.TryGetValue(window, out _);

    /// <summary>The window that dialogs should sit over: the host window when embedded, else the window itself.</summary>
    public static Window OwnerFor(Window window) =>
        Embedded.TryGetValue(window, out var root) && Window.GetWindow(root) is { } host ? host : window;
}
