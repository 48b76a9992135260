using System.Globalization;

namespace SqlManager;

/// <summary>Znacznik bazy połączonej z repozytorium GitHub na liście baz bieżącego serwera.</summary>
public sealed class GitHubLinkedConverter : IValueConverter
{
    /// <summary>Serwer aktywnej sesji (ustawiany przy przełączeniu sesji).</summary>
    public static string? Server { get; set; }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string db && Server is { } server && GitHubSync.IsLinked(server, db) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
