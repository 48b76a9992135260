using System.Windows;
using System.Windows.Media;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>
/// Kolory kafli pulpitu: akcenty oraz barwy stanu zależne od motywu.
/// </summary>
public static class DashColors
{
    /// <summary>Kolory akcentów.</summary>
    public static readonly Color Blue = Color.FromRgb(0x25, 0x63, 0xEB);
    public static readonly Color Green = Color.FromRgb(0x16, 0xA3, 0x4A);
    public static readonly Color Red = Color.FromRgb(0xDC, 0x26, 0x26);
    public static readonly Color Amber = Color.FromRgb(0xF5, 0x9E, 0x0B);
    public static readonly Color Violet = Color.FromRgb(0x7C, 0x3A, 0xED);
    public static readonly Color Teal = Color.FromRgb(0x0D, 0x94, 0x88);
    public static readonly Color Slate = Color.FromRgb(0x47, 0x55, 0x69);
    public static readonly Color Orange = Color.FromRgb(0xEA, 0x58, 0x0C);
    public static readonly Color Sky = Color.FromRgb(0x0E, 0xA5, 0xE9);
    public static readonly Color Pink = Color.FromRgb(0xDB, 0x27, 0x77);

    /// <summary>
    /// Barwy stanu w wariancie jasnym i ciemnym, zależnie od bieżącego motywu.
    /// </summary>
    public static Color Ok => ThemeService.IsDark ? Color.FromRgb(0x3C, 0xCF, 0x7F) : Color.FromRgb(0x16, 0xA3, 0x4A);
    public static Color Warn => ThemeService.IsDark ? Color.FromRgb(0xF0, 0xB4, 0x29) : Color.FromRgb(0xD9, 0x77, 0x06);
    public static Color Err => ThemeService.IsDark ? Color.FromRgb(0xFF, 0x6B, 0x5C) : Color.FromRgb(0xDC, 0x26, 0x26);

    /// <summary>
    /// Neutralna szarość stanu nieaktywnego; jak <see cref="Ok"/>/<see cref="Warn"/>/
    /// <see cref="Err"/> zależy od bieżącego motywu.
    /// </summary>
    public static Color Off => ThemeService.IsDark ? Color.FromRgb(0x6B, 0x69, 0x63) : Color.FromRgb(0x94, 0x92, 0x8C);

    /// <summary>Kolor stanu tunelu.</summary>
    public static Color State(TunnelState state) => state switch
    {
        TunnelState.Up => Ok,
        TunnelState.Connecting => Warn,
        TunnelState.Failed => Err,
        _ => Off,
    };

    /// <summary>
    /// Stały kolor z palety dla klucza — ta sama osoba wygląda tak samo
    /// w każdej sesji. HashCode ze .NET nie jest trwały, stąd własny hash.
    /// </summary>
    public static Color Person(string key)
    {
        // The order matters, because the stored hash only maps to the same colour while this array
        // stays unchanged.
        var palette = new[] { Blue, Violet, Teal, Orange, Pink, Green, Sky, Slate };
        var hash = 0;
        // The arithmetic is unchecked by default, so overflow wraps instead of throwing. The key
        // is lower-cased first, so "Anna" and "anna" share a colour. Example: "a" gives 97, and 97
        // % 8 = 1, which is Violet.
        foreach (var c in key.ToLowerInvariant()) hash = hash * 31 + c;
        // Masking the sign bit keeps the index non-negative after a wrap. Reordering or resizing
        // the palette changes everyone's colour.
        return palette[(hash & 0x7FFFFFFF) % palette.Length];
    }

    /// <summary>Rozjaśnienie (dodatni) albo przyciemnienie (ujemny) koloru.</summary>
    public static Color Lighten(Color c, double amount = 0.25) => amount >= 0
        ? Color.FromRgb((byte)(c.R + (255 - c.R) * amount), (byte)(c.G + (255 - c.G) * amount), (byte)(c.B + (255 - c.B) * amount))
        : Color.FromRgb((byte)(c.R * (1 + amount)), (byte)(c.G * (1 + amount)), (byte)(c.B * (1 + amount)));

    /// <summary>
    /// Frozen brushes can be shared across threads and are not tracked for changes. Callers cannot
    /// modify the result.
    /// </summary>
    public static SolidColorBrush Brush(Color color, byte alpha = 255)
    {
        var b = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
        b.Freeze();
        return b;
    }
}
