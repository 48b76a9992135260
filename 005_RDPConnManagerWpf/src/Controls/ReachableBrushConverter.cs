/*
 * Maps exactly true to a green brush and anything else, including false and null, to a red one;
 * both brushes are built once and shared by every binding.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace RDPConnManager.Wpf.Controls;

/// <summary>Maps a bool to a reachable/unreachable status-dot brush; both are frozen.</summary>
public sealed class ReachableBrushConverter : IValueConverter
{
    /// <summary>
    /// Freezing makes each brush read-only, so the single shared instance can be reused across
    /// elements and threads.
    /// </summary>
    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private static readonly SolidColorBrush Up = Frozen(34, 170, 80);
    private static readonly SolidColorBrush Down = Frozen(210, 60, 60);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Up : Down;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
