namespace RDPConnManager.Wpf.Services.Calls;

/// <summary>The phone's audio and video options — microphone, speaker, the ringer, and the camera,
/// plus gain, volumes, echo cancellation, camera resolution and the background effect.</summary>
public sealed class AudioSettings
{
    public string? MicrophoneId { get; set; }
    public string? MicrophoneLabel { get; set; }
    public string? SpeakerId { get; set; }
    public string? SpeakerLabel { get; set; }
    public string? RingerId { get; set; }
    public string? RingerLabel { get; set; }
    public bool RingWhenDoNotDisturb { get; set; }

    /// <summary>
    /// Gain and volumes are scale factors, where 1.0 is the unchanged level and the ring plays at
    /// 0.8 of that.
    /// </summary>
    public double MicrophoneGain { get; set; } = 1.0;
    public double SpeakerVolume { get; set; } = 1.0;
    public double RingVolume { get; set; } = 0.8;
    public bool EchoCancellation { get; set; } = true;
    public bool NoiseSuppression { get; set; } = true;
    public bool AutoGainControl { get; set; } = true;

    public string? CameraId { get; set; }
    public string? CameraLabel { get; set; }
    /// <summary>
    /// Stored as a string; read it through VideoResolutions.Normalize so a stale or hand-edited
    /// value becomes auto.
    /// </summary>
    public string VideoResolution { get; set; } = VideoResolutions.Auto;
    public bool StartWithCameraOff { get; set; } = true;
    /// <summary>
    /// Read through VideoEffects.Normalize; an unknown name disables the effect rather than
    /// failing.
    /// </summary>
    public string VideoEffect { get; set; } = VideoEffects.None;
    public string? CustomBackgroundPath { get; set; }  // a local image, applied as the "custom" background
    public bool LowLightBoost { get; set; }
    public bool MirrorPreview { get; set; } = true;
}

/// <summary>Background effects: none, two blurs, the background scenes, and a custom image.</summary>
public static class VideoEffects
{
    public const string None = "none";
    public const string BlurLight = "blur-light";
    public const string BlurStrong = "blur-strong";
    /// <summary>
    /// Shares the "bg:" prefix with the scenes, so no scene id may be "custom" or the list would
    /// hold a duplicate.
    /// </summary>
    public const string Custom = "bg:custom";   // a user-chosen local image

    // The background scenes; an effect carries the name "bg:" + id.
    public static readonly IReadOnlyList<string> Backgrounds =
        ["graphite", "dawn", "bokeh", "office", "green"];

    /// <summary>
    /// For example, Background("dawn") gives "bg:dawn". Only ids listed in Backgrounds pass
    /// Normalize.
    /// </summary>
    public static string Background(string id) => "bg:" + id;

    /// <summary>
    /// Order is None, the two blurs, the five scenes, then Custom, which gives 9 entries that a
    /// picker can list in turn.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        new List<string> { None, BlurLight, BlurStrong }
            .Concat(Backgrounds.Select(Background))
            .Append(Custom)
            .ToList();

    /// <summary>Normalize a stored value to a member of <see cref="All"/> — unknown / empty
    /// values fall back to <see cref="None"/>.</summary>
    public static string Normalize(string? value) => All.Contains(value ?? "") ? value! : None;

    /// <summary>Whether an effect needs segmentation (everything but none).</summary>
    public static bool NeedsSegmentation(string? value) => Normalize(value) != None;
}

/// <summary>Camera capture resolutions — auto, or 1080/720/480.</summary>
public static class VideoResolutions
{
    public const string Auto = "auto";
    public const string Full = "1080";
    public const string Hd = "720";
    public const string Sd = "480";

    /// <summary>
    /// The values are strings, so a caller needing pixels must parse them and treat auto
    /// separately.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Auto, Full, Hd, Sd];

    /// <summary>Normalize a stored value to a member of <see cref="All"/> — unknown / empty values
    /// fall back to <see cref="Auto"/>.</summary>
    public static string Normalize(string? value) => All.Contains(value ?? "") ? value! : Auto;
}
