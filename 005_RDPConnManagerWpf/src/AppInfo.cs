using System.Reflection;

namespace RDPConnManager.Wpf;

/// <summary>The program's identity for the About dialog and the status line, read from this assembly's attributes.</summary>
public static class AppInfo
{
    private static readonly Assembly Assembly = typeof(AppInfo).Assembly;

    public static string Name => Assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? Assembly.GetName().Name ?? "";

    /// <summary>Three parts of the assembly version, e.g. 1.0.3.</summary>
    public static string Version
    {
        get
        {
            var v = Assembly.GetName().Version ?? new Version(1, 0);
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>The "BuildDate" metadata the build wrote, or empty.</summary>
    public static string BuildDate =>
        Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "BuildDate")?.Value ?? "";

    public static string Author => Assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "";

    public static string Copyright => Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
}
