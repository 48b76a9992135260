using System.Collections.Generic;
using System.Linq;
using RDPConnManager.Wpf.Localization;
using RDPConnManager.Wpf.Views.Dashboard;

namespace RDPConnManager.Wpf.ViewModels.Dashboard;

/// <summary>Settings dialog for the clock tile: an optional second time zone and its caption.</summary>
public sealed class ClockSettingsViewModel : WindowViewModel
{
    private int _zoneIndex;
    private string _label;

    /// <param name="zone">The current zone id, or <c>null</c> for none.</param>
    /// <param name="label">The caption the user gave it.</param>
    public ClockSettingsViewModel(string? zone, string? label)
    {
        // Entry 0 is the "no second zone" choice, so every catalogue zone sits one place later
        // than in DashCatalog.Zones; Zone and ZoneIndex rely on that shift.
        ZoneOptions = [L.T("reports.dashboard.noSecondZone"),
            .. DashCatalog.Zones.Select(z => $"{z.Name}  ({z.Id})")];
        // FindIndex gives -1 for a null or unknown id, and the +1 turns that into 0, the "no
        // second zone" entry; a zone at catalogue index 2 becomes combo index 3.
        _zoneIndex = System.Array.FindIndex(DashCatalog.Zones, z => z.Id == zone) + 1;
        // A null label is kept as empty text so ZoneCaption's whitespace check and Trim always
        // have a string to work on.
        _label = label ?? "";
    }

    /// <summary>Every entry of the combo — the first one, &quot;no second zone&quot;,
    /// then the catalogue&apos;s zones by name.</summary>
    public IReadOnlyList<string> ZoneOptions { get; }
    /// <summary>Index into <see cref="ZoneOptions"/>. <c>0</c> = no second zone.</summary>
    public int ZoneIndex { get => _zoneIndex; set => Set(ref _zoneIndex, value); }
    /// <summary>What to call the chosen zone on the face.</summary>
    public string Label { get => _label; set => Set(ref _label, value); }

    /// <summary>The chosen zone&apos;s id, or <c>null</c> when there isn&apos;t one.</summary>
    public string? Zone => _zoneIndex > 0 ? DashCatalog.Zones[_zoneIndex - 1].Id : null;
    /// <summary>The caption to show next to it — <c>null</c> to fall back on the zone&apos;s name.</summary>
    public string? ZoneCaption => Zone is not null && !string.IsNullOrWhiteSpace(_label) ? _label.Trim() : null;
}
