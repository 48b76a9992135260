/*
 * Wraps a Citrix resource as a display row, passing through its name and path and deriving an icon
 * and localized label from IsDesktop.
 */
using RDPConnManager.Wpf.Services.Citrix;

namespace RDPConnManager.Wpf.ViewModels.Citrix;

public sealed class CitrixResourceRow
{
    public CitrixResourceRow(CitrixResource resource) => Resource = resource;

    public CitrixResource Resource { get; }

    public string Name => Resource.Name;
    public string Glyph => Resource.IsDesktop ? "\uE7F4" : "\uE71D";
    /// <summary>
    /// Uses the same IsDesktop test as Glyph, so the icon and the label always agree.
    /// </summary>
    public string Kind => L.T(Resource.IsDesktop ? "ui.citrix.resources.desktop" : "ui.citrix.resources.app");
    public string Path => Resource.Path;
}
