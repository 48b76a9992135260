using System.IO;

namespace RDPConnManager.Wpf.Services.Sounds;

/// <summary>The events that can play a sound.</summary>
public enum SoundEvent
{
    IncomingCall,
    OutgoingCall,
    CallConnected,
    CallEnded,
    Message,
    CalendarReminder,
    PersonOnline,
}

/// <summary>One event's sound: on or off, the sound (a built-in name or a file) and its volume, 0 to 1.</summary>
public sealed class SoundEventSettings
{
    public bool Enabled { get; set; } = true;

    public string? Sound { get; set; }

    public double Volume { get; set; } = 1.0;
}

/// <summary>Who coming online plays the PersonOnline sound.</summary>
public static class OnlineScopes
{
    public const string Selected = "selected";
    public const string All = "all";

    public static string Normalize(string? scope) => scope == All ? All : Selected;
}

/// <summary>The sound settings saved with the program's settings: master volume, mute, and one entry per event.</summary>
public sealed class SoundSettings
{
    public double MasterVolume { get; set; } = 1.0;

    public bool MuteAll { get; set; }

    public bool QuietWhenDoNotDisturb { get; set; } = true;

    public string OnlineScope { get; set; } = OnlineScopes.Selected;

    public Dictionary<SoundEvent, SoundEventSettings> Events { get; set; } = new();

    /// <summary>The master volume in effect: 0 while everything is muted.</summary>
    public double Master => MuteAll ? 0 : Clamp(MasterVolume, 1.0);

    /// <summary>The event's entry, created with defaults on first use.</summary>
    public SoundEventSettings For(SoundEvent e)
    {
        if (!Events.TryGetValue(e, out var settings))
        {
            Events[e] = settings = new SoundEventSettings();
        }

        return settings;
    }

    /// <summary>A sound chosen from a file rather than one of the built-in names.</summary>
    public static bool IsCustom(string? sound) => sound is { Length: > 0 } && Path.IsPathRooted(sound);

    /// <summary>A stored volume kept between 0 and 1; a value that is not a number gives the default.</summary>
    public static double Clamp(double volume, double fallback) => double.IsFinite(volume) ? Math.Clamp(volume, 0, 1) : fallback;
}
