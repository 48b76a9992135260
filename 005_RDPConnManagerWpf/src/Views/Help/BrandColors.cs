using System.Windows.Media;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>The few fixed colours of the help art (dog, confetti, spotlight frame, tutorial pointer).</summary>
public static class BrandColors
{
    public static readonly Color Red = Color.FromRgb(0xE3, 0x2B, 0x2B);
    public static readonly Color Lime = Color.FromRgb(0x9B, 0xD1, 0x2E);
    public static readonly Color Gray = Color.FromRgb(0xB8, 0xBC, 0xC4);
    public static readonly Color Graphite = Color.FromRgb(0x2E, 0x32, 0x3A);
}
