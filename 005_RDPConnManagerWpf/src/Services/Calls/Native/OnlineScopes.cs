namespace RDPConnManager.Wpf.Services.Calls.Native;

/// <summary>Whose coming online makes a sound: only selected people, or everyone.</summary>
public static class OnlineScopes
{
    public const string Selected = "selected";
    public const string All = "all";

    /// <summary>An unknown or empty stored value reads as <see cref="Selected"/>.</summary>
    public static string Normalize(string? value) => value == All ? All : Selected;
}
