namespace RDPConnManager.Wpf.Controls;

using System.Windows.Media;

/// <summary>
/// Everything the start screen needs to show, gathered from the rest of the
/// application so that the column can be filled and drawn without knowing where
/// any of it came from or what the app does in response to clicking it.
/// </summary>
/// <param name="Greeting">The line at the top.</param>
/// <param name="Actions">The verbs a new tab offers: their label and what they run.</param>
public sealed record StartPageData(
    string Greeting,
    string Subtitle,
    List<StartEntry> Recent,
    List<StartEntry> Favorites,
    List<StartStat> Stats,
    List<(string Label, Action Run)> Actions);

/// <summary>
/// One clickable line in the recent or favourites list; Open runs when it is chosen.
/// </summary>
public sealed record StartEntry(
    string Name,
    string Detail,
    string Glyph,
    Brush IconBrush,
    Action Open);

/// <summary>
/// One statistic tile; Click runs when the tile is chosen, and Accent colours it.
/// </summary>
public sealed record StartStat(
    string Title,
    string Value,
    string Detail,
    Brush? Accent = null,
    Action? Click = null);
