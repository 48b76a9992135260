/*
 * Builds the title and text lines of a placeholder dialog from the catalog entry for the given
 * feature id, and closes the dialog on command.
 */
using System.Windows.Input;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Common;

/// <summary>Platzhalter-Dialog für ein noch nicht portiertes Feature</summary>
public sealed class PlaceholderViewModel : WindowViewModel
{
    public PlaceholderViewModel(string id)
    {
        var info = FeatureCatalog.Find(id);
        // When the lookup returns null, the title falls back to the raw id and the source and
        // package texts show "?".
        FeatureTitle  = info?.Title ?? id;
        Title         = L.F("ui.placeholder.title", ("feature", FeatureTitle));
        SourceText    = L.F("ui.placeholder.source", ("source", info?.WinFormsSource ?? "?"));
        PackageText   = L.F("ui.placeholder.package", ("package", info?.Package ?? "?"), ("id", id));
        CloseCommand  = new RelayCommand(() => RequestClose());
    }

    public string Title { get; }
    public string FeatureTitle { get; }
    public string SourceText { get; }
    public string PackageText { get; }

    public ICommand CloseCommand { get; }
}
