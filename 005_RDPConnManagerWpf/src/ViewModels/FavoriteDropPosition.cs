namespace RDPConnManager.Wpf.ViewModels;

/// <summary>Where a dragged favourite lands relative to the row under the mouse.</summary>
public enum FavoriteDropPosition
{
    None,
    Before,
    After,
    /// <summary>Into a favourites group.</summary>
    Into,
}
