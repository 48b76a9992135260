using System;
using System.Collections.Generic;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;

namespace RDPConnManager.Wpf.ViewModels.Dashboard;

/// <summary>
/// The recently used or the favourite resources, as the start page data hands them over.
/// </summary>
public sealed class EntriesTileViewModel : DashTileViewModel
{
    public EntriesTileViewModel(DashboardViewModel board, DashboardTile model, bool favoritesOnly) : base(board, model)
    {
        Favorites = favoritesOnly;
    }

    /// <summary>Whether this is the favourites variant rather than the recent one.</summary>
    public bool Favorites { get; }

    /// <summary>The rows to show; empty, never null, before the start data arrives.</summary>
    public IReadOnlyList<StartEntry> Entries =>
        (Favorites ? Board.Start?.Favorites : Board.Start?.Recent) ?? (IReadOnlyList<StartEntry>)Array.Empty<StartEntry>();
}
