namespace SqlManager;

/// <summary>Wyszukiwanie przodka w drzewie wizualnym (np. wiersza siatki pod kliknięciem).</summary>
public static class VisualTreeSearch
{
    public static T? FindParent<T>(DependencyObject? element) where T : DependencyObject
    {
        // The element itself is tested first, so it is returned when it is already a T. Visual and
        // Visual3D nodes step to their visual parent, and any other node steps to its logical
        // parent.
        for (var d = element; d != null; d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is T found) return found;
        return null;
    }

    /// <summary>
    /// This is the same walk as FindParent.
    /// </summary>
    public static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject => FindParent<T>(element);
}
