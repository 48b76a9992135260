using System.Globalization;

namespace SqlManager;

/// <summary>Wartość z serwera jako tekst do eksportu: daty ISO, GUID, dane binarne szesnastkowo.</summary>
public static class SqlValueConverter
{
    public static string Format(object? value) => value switch
    {
        null or DBNull => "",
        string s => s,
        DateTime d => d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                                                   : d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture),
        TimeSpan t => t.ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture),
        Guid g => g.ToString("D").ToUpperInvariant(),
        byte[] b => "0x" + Convert.ToHexString(b),
        bool b => b ? "1" : "0",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };
}
