namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>Константы иконок плиток дашборда.</summary>
public static class DashGlyphs
{
    /// <summary>
    /// Each value is a single UTF-16 character, so it shows as an icon only in a font that maps
    /// that code point.
    /// </summary>
    public const string Add      = "\uE710";
    public const string Search   = "\uE721";
    public const string Star     = "\uE735";
    public const string History  = "\uE81C";
    public const string Refresh  = "\uE72C";
    public const string Delete   = "\uE74D";
    public const string Edit     = "\uE70F";
    public const string Settings = "\uE713";
    public const string Play     = "\uE768";
    public const string Mail     = "\uE715";
    public const string Calendar = "\uE787";
    public const string Clock    = "\uE823";
    public const string Help     = "\uE897";
    public const string People   = "\uE716";
    public const string Person   = "\uE77B";
    public const string Note     = "\uE70B";
    public const string Chart    = "\uE9D2";
    public const string Building = "\uE731";
    public const string Shield   = "\uE705";
    public const string Briefcase = "\uE821";
    public const string Network  = "\uEBD2";
    /// <summary>
    /// Any new icon follows the same pattern: a public const string holding one escaped character.
    /// </summary>
    public const string Weather  = "\uE706";
}
