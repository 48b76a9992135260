using System.Windows.Input;
using RDPConnManager.UI;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Main;

/// <summary>
/// Příkaz nabízený v paletě; <see cref="Scope"/> určuje, kdy je dostupný.
/// </summary>
public sealed record PaletteCommand(
    string Group,
    string Title,
    string Glyph,
    string Keywords,
    PaletteScope Scope,
    string? Gesture,
    Func<MainViewModel, ICommand> Command,
    object? Parameter = null)
{
    /// <summary>Zjistí, zda je příkaz dostupný podle připojení k API, sdíleného režimu a role správce.</summary>
    public bool IsAvailable(bool api, bool shared, bool admin)
        => (!Scope.HasFlag(PaletteScope.Api) || api)
           && (!Scope.HasFlag(PaletteScope.Admin) || (shared && admin))
           && (!Scope.HasFlag(PaletteScope.NotAdmin) || !admin)
           && (!Scope.HasFlag(PaletteScope.Shared) || shared);

    /// <summary>Vytvoří položku palety, která při spuštění zavolá <paramref name="execute"/>.</summary>
    public PaletteItem ToItem(Action execute)
        => new(PaletteKind.Command, Title, Group, Glyph, NodeVisuals.Themed(NodeVisuals.BrushOf(0x47, 0x55, 0x69)),
            _ => execute(), null, Gesture, Keywords);
}
