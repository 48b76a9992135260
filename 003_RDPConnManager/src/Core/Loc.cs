using RDPConnManager.Localization;

namespace RDPConnManager.Core;

/// <summary>Short access to the active localizer for code outside the localization namespace.</summary>
public static class Loc
{
    public static Localizer L => Localization.L.Current;
}
