/*
 * Compares a bound value with the converter parameter as ordinal strings, and on the way back
 * turns a checked state into the parameter converted to the target's type.
 */
using System.Globalization;
using System.Windows.Data;

namespace RDPConnManager.Wpf.Controls;

/// <summary>RadioButton binding: <c>IsChecked="{Binding Theme,
/// Converter={StaticResource EqualsToBool}, ConverterParameter=High}"</c> — two-way,
/// because setting IsChecked back to true is what moves the setting.</summary>
public sealed class EqualsToBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Unchecking returns DoNothing so the source is left as is, and only the newly checked
        // button writes; a nullable target is unwrapped so enum names still parse.
        if (value is not true || parameter is null) return Binding.DoNothing;

        Type enumType = Nullable.GetUnderlyingType(targetType) ?? targetType;
        return enumType.IsEnum
            ? Enum.Parse(enumType, parameter.ToString()!)
            : enumType == typeof(string) ? parameter.ToString()!
            : System.Convert.ChangeType(parameter, enumType, CultureInfo.InvariantCulture);
    }
}
