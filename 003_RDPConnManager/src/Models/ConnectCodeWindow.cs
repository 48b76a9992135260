using RDPConnManager.Localization;

namespace RDPConnManager.Models;

/// <summary>
/// How long a launched connection keeps accepted after the connection code was
/// confirmed. Per user setting.
/// </summary>
public static class ConnectCodeWindow
{
    /// <summary>A code for each connection.</summary>
    public const int EachConnection = 0;
    /// <summary>Valid for the whole logged-on session — never expires.</summary>
    public const int UntilSessionEnd = -1;

    /// <summary>Default window in minutes.</summary>
    public const int Default = 15;

    /// <summary>Per-connection window used when the user picks "each connection".</summary>
    public const int EachConnectionSeconds = 120;

    /// <summary>
    /// A new array with freshly localized labels is built on every access; the order here is the
    /// order shown to the user.
    /// </summary>
    public static (int Minutes, string Label)[] Choices => new[]
    {
        (EachConnection, L.T("core.connectCode.eachConnection")),
        (Default, L.N("core.connectCode.minutes", 15)),
        (30, L.N("core.connectCode.minutes", 30)),
        (60, L.N("core.connectCode.minutes", 60)),
        (UntilSessionEnd, L.T("core.connectCode.untilSessionEnd")),
    };

    /// <summary>The value when it is a window the user may choose, otherwise the default.</summary>
    public static int Normalize(int minutes) =>
        Choices.Any(c => c.Minutes == minutes) ? minutes : Default;

    /// <summary>
    /// An unknown stored value is shown with the label of the 15-minute default, e.g. 45 prints as
    /// the 15-minute choice.
    /// </summary>
    public static string Name(int minutes) => Choices.FirstOrDefault(c => c.Minutes == Normalize(minutes)).Label;
}
