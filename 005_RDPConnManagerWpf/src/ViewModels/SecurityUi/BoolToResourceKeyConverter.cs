using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RDPConnManager.Wpf.ViewModels.SecurityUi;

/// <summary>
/// Zwraca klucz zasobu zależnie od wartości logicznej:
/// ConverterParameter="KeyTrue|KeyFalse" (para rozdzielona pipe).
/// </summary>
public sealed class BoolToResourceKeyConverter : IValueConverter
{
    /// <summary>
    /// Used in one-way bindings that pick one of two resource keys from a bool.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A missing parameter becomes an empty string, which splits into one empty key, so the
        // result is null.
        var keys = (parameter as string ?? "").Split('|');
        // pusty lub brakujący klucz → null
        var key  = value is true ? keys[0] : (keys.Length > 1 ? keys[1] : "");
        // Null lets ResourceKeys clear the property instead of looking up an empty key.
        return key.Length == 0 ? null : key;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
