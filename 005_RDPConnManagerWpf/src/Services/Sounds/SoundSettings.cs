namespace RDPConnManager.Wpf.Services.Sounds;

/// <summary>One event's sound: on or off, which sound and how loud (0..1).</summary>
public sealed class SoundEventSettings
{
    public bool Enabled { get; set; } = true;
    public string Sound { get; set; } = "";
    public double Volume { get; set; } = 0.8;
}

/// <summary>The program's sound settings, stored in WpfSettings.</summary>
public sealed class SoundSettings
{
    /// <summary>Prefix of a sound the person imported into the library.</summary>
    public const string CustomPrefix = "custom:";

    public bool MuteAll { get; set; }
    public double MasterVolume { get; set; } = 1.0;
    public bool QuietWhenDoNotDisturb { get; set; } = true;
    /// <summary>One of Calls.Native.OnlineScopes; read it through OnlineScopes.Normalize.</summary>
    public string? OnlineScope { get; set; } = "selected";
    public Dictionary<SoundEvent, SoundEventSettings> Events { get; set; } = [];

    /// <summary>The master volume as a scalar, whatever the file holds.</summary>
    public double Master => Clamp(MasterVolume, 1.0);

    /// <summary>The event's settings, created with its default sound on first use.</summary>
    public SoundEventSettings For(SoundEvent e)
    {
        if (!Events.TryGetValue(e, out var settings))
            Events[e] = settings = new SoundEventSettings { Sound = SoundLibrary.DefaultFor(e) };
        if (string.IsNullOrEmpty(settings.Sound)) settings.Sound = SoundLibrary.DefaultFor(e);
        return settings;
    }

    public static bool IsCustom(string? value) =>
        value != null && value.StartsWith(CustomPrefix, StringComparison.Ordinal);

    /// <summary>A volume in 0..1; a value that is not a number gives the fallback.</summary>
    public static double Clamp(double value, double fallback) =>
        double.IsFinite(value) ? Math.Clamp(value, 0, 1) : fallback;
}
