/*
 * Two TypeConverters for property-grid style editing: one shows enum values by their Description
 * text and parses that text back, the other shows booleans as localized yes/no strings. Each
 * handles only the string direction and hands every other case to its base converter.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace RDPConnManager.UI
{
    /// <summary>
    /// TypeConverter that shows an enum value by its [Description] text
    /// and parses values back by description or field name.
    /// </summary>
    public sealed class EnumDescriptionConverter : EnumConverter {
        public EnumDescriptionConverter(Type type) : base(type) { }
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture,
                                          object value, Type destinationType) {
            if (destinationType == typeof(string) && value != null) {
                // ToString gives the field name only for a defined single value; for undefined
                // numbers or combined flags GetField finds nothing and the base converter formats
                // the value.
                var f = EnumType.GetField(value.ToString() ?? "");
                var desc = f?.GetCustomAttribute<DescriptionAttribute>();
                if (desc != null) return desc.Description;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture,
                                             object value) {
            if (value is string s) {
                foreach (var f in EnumType.GetFields(BindingFlags.Public | BindingFlags.Static)) {
                    var desc = f.GetCustomAttribute<DescriptionAttribute>();
                    // Because && binds tighter than ||, a bare field name also matches even when
                    // that field has a description, and the first matching field in declaration
                    // order wins.
                    if (desc != null && desc.Description == s || f.Name == s)
                        return f.GetValue(null);
                }
            }
            // Strings that match nothing fall through to EnumConverter's own name or number
            // parsing.
            return base.ConvertFrom(context, culture, value);
        }
    }

    /// <summary>Yes/No boolean converter whose strings are localized via L.T.</summary>
    public sealed class YesNoConverter : BooleanConverter {
        public override object ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture,
                                          object value, Type destinationType) {
            if (destinationType == typeof(string) && value is bool b)
                return L.T(b ? "common.yes" : "common.no");
            return base.ConvertTo(context, culture, value, destinationType);
        }
        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture,
                                             object value) {
            // Any other string, including "No", "False" or unknown text, yields false, so strings
            // never reach the base converter.
            if (value is string s)
                return s.Equals(L.T("common.yes"), StringComparison.OrdinalIgnoreCase) ||
                       s.Equals("True", StringComparison.OrdinalIgnoreCase);
            return base.ConvertFrom(context, culture, value);
        }
        /// <summary>
        /// Offers exactly true then false as dropdown choices, shown through ConvertTo as the
        /// localized words.
        /// </summary>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? context) =>
            new StandardValuesCollection(new bool[] { true, false });
    }
}
