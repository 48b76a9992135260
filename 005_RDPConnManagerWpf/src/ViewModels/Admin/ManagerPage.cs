using System.Windows.Media;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// One tile of the manager console's navigation: its key, texts, icon and tile colour, and the
/// factory of the section model that builds the page shown in the content slot.
/// </summary>
public sealed record ManagerPage(string Key, string Title, string Subtitle, string Glyph, Brush Tile,
    Func<ManagerPageViewModel> Factory)
{
    /// <summary>The navigation group heading; pages without one share a single group.</summary>
    public string Group { get; init; } = "";

    /// <summary>The section model made by the last <see cref="Create"/>.</summary>
    public ManagerPageViewModel? Model { get; private set; }

    /// <summary>Runs the factory and returns the page it builds: an admin window, a window or an element.</summary>
    public object Create() => (Model = Factory()).CreateView();
}
