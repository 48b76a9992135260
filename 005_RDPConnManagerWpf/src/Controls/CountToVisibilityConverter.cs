/*
 * Turns a count or collection into Visible when it holds at least one item and Collapsed
 * otherwise; the string parameter "invert" swaps the two results, and conversion only runs one
 * way.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RDPConnManager.Wpf.Controls;

/// <summary>Maps a collection/count to Visibility; pass "invert" to invert.</summary>
public sealed class CountToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A long is clamped to int.MaxValue before the cast so huge counts stay positive; a string
        // falls to the IEnumerable case, and null or any other type counts as empty.
        bool any = value switch
        {
            int n => n > 0,
            long l => (int)Math.Min(l, int.MaxValue) > 0,
            System.Collections.ICollection c => c.Count > 0,
            System.Collections.IEnumerable e => e.Cast<object>().Any(),
            _ => false,
        };

        if (parameter is string s && s == "invert") any = !any;
        return any ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
