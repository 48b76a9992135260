using System.Runtime.CompilerServices;

namespace SqlManager;

/// <summary>Zdarzenia modułu SQL w dzienniku programu, z oznaczeniem kontrolki, która je zgłosiła.</summary>
public static class SqlensLog
{
    public static void Event(string source, string text) => AppLog.Write(source, text);

    /// <summary>Krótki identyfikator obiektu (kilka kontrolek osadzonych naraz).</summary>
    public static string Who(object instance) => RuntimeHelpers.GetHashCode(instance).ToString("x8");
}
