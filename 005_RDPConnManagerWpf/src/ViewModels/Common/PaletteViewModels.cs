using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RDPConnManager.Wpf.ViewModels.Main;

namespace RDPConnManager.Wpf.ViewModels.Common;

/// <summary>Quelle für den Befehls/Suchen-Paletten-Dialog</summary>
public interface IPaletteSource
{
    /// <summary>Anzeigename des Tabs</summary>
    string Name { get; }

    /// <summary>Einträge ohne Suchbegriff (Befehle). Standard: keine</summary>
    IEnumerable<PaletteItem> LocalItems() => Array.Empty<PaletteItem>();

    /// <summary>Quelle unterstützt die Suche mit einem Suchbegriff. Standard: nein</summary>
    bool CanSearch => false;

    /// <summary>
    /// By default a search returns an empty list; only sources that set CanSearch are expected to
    /// search.
    /// </summary>
    Task<IReadOnlyList<PaletteItem>> SearchAsync(string query, CancellationToken cancel)
        => Task.FromResult<IReadOnlyList<PaletteItem>>(Array.Empty<PaletteItem>());
}

/// <summary>Einfache Quelle aus vorhandenen Methoden: neue Quellen entstehen ohne eigene Klasse</summary>
public sealed class DelegatePaletteSource : IPaletteSource
{
    private readonly Func<IEnumerable<PaletteItem>>? _local;
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<PaletteItem>>>? _search;

    public DelegatePaletteSource(string name, Func<IEnumerable<PaletteItem>>? local = null,
                                 Func<string, CancellationToken, Task<IReadOnlyList<PaletteItem>>>? search = null)
    {
        _local = local;
        _search = search;
        Name = name;
    }

    public string Name { get; }
    /// <summary>
    /// A missing delegate yields an empty list, so callers never have to check for null.
    /// </summary>
    public IEnumerable<PaletteItem> LocalItems() => _local?.Invoke() ?? [];
    /// <summary>
    /// CanSearch depends only on whether a search delegate was given.
    /// </summary>
    public bool CanSearch => _search != null;
    public Task<IReadOnlyList<PaletteItem>> SearchAsync(string query, CancellationToken cancel)
        => _search?.Invoke(query, cancel) ?? Task.FromResult<IReadOnlyList<PaletteItem>>(Array.Empty<PaletteItem>());
}
