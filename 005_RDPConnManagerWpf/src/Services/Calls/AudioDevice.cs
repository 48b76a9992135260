namespace RDPConnManager.Wpf.Services.Calls;

/// <summary>Enumerated audio or camera device.</summary>
/// <param name="Id">Device id.</param>
/// <param name="Label">Friendly name.</param>
/// <param name="Kind">One of "audioinput", "audiooutput", "videoinput".</param>
public sealed record AudioDevice(string Id, string Label, string Kind)
{
    /// <summary>Microphone kind.</summary>
    public const string Input = "audioinput";

    /// <summary>Output kind.</summary>
    public const string Output = "audiooutput";

    /// <summary>Camera kind.</summary>
    public const string Camera = "videoinput";
}
