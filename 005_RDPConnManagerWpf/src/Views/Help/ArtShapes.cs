using System.Windows.Media;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>Small frozen shapes about one unit across around the origin; callers scale them.</summary>
public static class ArtShapes
{
    public static readonly Geometry Star = Frozen(
        "M 0,-1 L 0.235,-0.324 0.951,-0.309 0.38,0.124 0.588,0.809 0,0.4 -0.588,0.809 -0.38,0.124 -0.951,-0.309 -0.235,-0.324 Z");

    public static readonly Geometry Heart = Frozen(
        "M 0,0.9 C -0.6,0.45 -1,0.1 -1,-0.35 C -1,-0.8 -0.45,-1 0,-0.55 C 0.45,-1 1,-0.8 1,-0.35 C 1,0.1 0.6,0.45 0,0.9 Z");

    public static readonly Geometry Note = Frozen(
        "M -0.2,-1 L 0.8,-0.75 0.8,-0.45 0,-0.65 0,0.55 A 0.4,0.32 0 1 1 -0.2,0.3 Z");

    private static Geometry Frozen(string path)
    {
        var geometry = Geometry.Parse(path);
        geometry.Freeze();
        return geometry;
    }
}
