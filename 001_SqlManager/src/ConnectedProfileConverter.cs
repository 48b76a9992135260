using System.Globalization;

namespace SqlManager;

/// <summary>Znacznik połączonego profilu na liście profili: widoczny, gdy profil ma otwartą sesję.</summary>
public sealed class ConnectedProfileConverter : IValueConverter
{
    /// <summary>Nazwy profili z otwartą sesją; po zmianie lista profili jest odświeżana.</summary>
    public static HashSet<string> Names { get; } = new(StringComparer.OrdinalIgnoreCase);

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is ConnectionProfile p && Names.Contains(p.Name) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
