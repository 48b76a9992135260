using RDPConnManager.Link.Stations;

namespace RDPConnManager.Wpf.ViewModels.Stations;

/// <summary>One entry in a station's directory listing, as the browser shows it (ADR-0067).</summary>
public sealed class StationFileItem
{
    public StationFileItem(StationFileEntry entry, string fullPath)
    {
        Entry = entry;
        FullPath = fullPath;
    }

    public StationFileEntry Entry { get; }

    /// <summary>The absolute path on the station, built from the listed directory — download's target.</summary>
    public string FullPath { get; }

    public string Name => Entry.Name;

    public bool IsDirectory => Entry.Directory;

    /// <summary>
    /// Segoe MDL2 glyphs: folder for directories, page for files.
    /// </summary>
    public string Glyph => Entry.Directory ? "\uE8B7" : "\uE8A5";

    /// <summary>
    /// Directories have no size shown, so the column stays blank for them.
    /// </summary>
    public string SizeText => Entry.Directory ? "" : StationSessionViewModel.FormatSize(Entry.Size);

    /// <summary>
    /// No modified time gives an empty cell; otherwise local general date and time.
    /// </summary>
    public string ModifiedText => Entry.Modified?.ToLocalTime().ToString("g") ?? "";
}
