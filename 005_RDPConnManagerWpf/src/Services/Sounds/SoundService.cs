using RDPConnManager.Wpf.Services.Calls;
using RDPConnManager.Wpf.Services.Calls.Native;

namespace RDPConnManager.Wpf.Services.Sounds;

/// <summary>
/// Plays the program's sounds through the call engine's page, on the ringer device, so a ring
/// and a message sound come out where the person chose.
/// </summary>
public sealed class SoundService
{
    private const string RingId = "ring";
    private const string TestId = "test";

    private readonly Func<SoundSettings> _settings;
    private readonly Func<AudioSettings> _audio;
    private readonly Action _save;
    private readonly Func<CallEngine?> _engine;

    public SoundService(Func<SoundSettings> settings, Func<AudioSettings> audio, Action save, Func<CallEngine?> engine)
    {
        _settings = settings;
        _audio = audio;
        _save = save;
        _engine = engine;
    }

    /// <summary>The program's sounds, on the program's own settings.</summary>
    public static SoundService Current { get; } = new(() => WpfSettings.Current.Sounds,
        () => WpfSettings.Current.Audio, () => WpfSettings.Current.Save(), () => CallServices.Engine as CallEngine);

    /// <summary>The looping call sound now playing, if any.</summary>
    public SoundEvent? Ringing { get; private set; }

    /// <summary>Muting silences whatever is playing too.</summary>
    public bool MuteAll
    {
        get => _settings().MuteAll;
        set
        {
            _settings().MuteAll = value;
            _save();
            if (value) { _ = StopRingAsync(); _ = StopTestAsync(); }
        }
    }

    /// <summary>
    /// Plays the event's sound unless it is off, everything is muted, or the person is not to be
    /// disturbed. A person coming online sounds only for selected people unless the scope is
    /// everyone. Call sounds loop until <see cref="StopRingAsync"/>; other sounds play once,
    /// one at a time per person.
    /// </summary>
    public void Notify(SoundEvent e, bool doNotDisturb = false, string? personId = null, bool selected = false)
    {
        var settings = _settings();
        var sound = settings.For(e);
        if (settings.MuteAll || !sound.Enabled) return;
        if (doNotDisturb && settings.QuietWhenDoNotDisturb
            && !(e == SoundEvent.IncomingCall && _audio().RingWhenDoNotDisturb)) return;
        if (e == SoundEvent.PersonOnline && !selected
            && OnlineScopes.Normalize(settings.OnlineScope) == OnlineScopes.Selected) return;
        var loop = e is SoundEvent.IncomingCall or SoundEvent.OutgoingCall;
        if (loop) Ringing = e;
        _ = PlayAsync(loop ? RingId : personId ?? e.ToString(), e, sound.Sound, VolumeOf(e) * settings.Master, loop);
    }

    /// <summary>Plays a sound once as the settings window previews it.</summary>
    public Task TestAsync(SoundEvent e, string sound, double volume) =>
        PlayAsync(TestId, e, sound, SoundSettings.Clamp(volume, 0.8) * _settings().Master, false);

    public Task StopTestAsync() => StopAsync(TestId);

    public Task StopRingAsync()
    {
        Ringing = null;
        return StopAsync(RingId);
    }

    private double VolumeOf(SoundEvent e) => e == SoundEvent.IncomingCall
        ? SoundSettings.Clamp(_audio().RingVolume, 0.8)
        : SoundSettings.Clamp(_settings().For(e).Volume, 0.8);

    private async Task PlayAsync(string id, SoundEvent e, string sound, double volume, bool loop)
    {
        if (_engine() is not { } engine) return;
        try
        {
            var data = SoundLibrary.Load(sound, e);
            await engine.PlaySoundAsync(id, sound + ":" + data.Length, data, _audio().RingerId ?? "", volume, loop);
        }
        // Without a working engine (no WebView2 runtime, a crashed page) the program stays silent.
        catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException or UnauthorizedAccessException) { }
    }

    private async Task StopAsync(string id)
    {
        if (_engine() is not { } engine) return;
        try { await engine.StopSoundAsync(id); }
        catch (InvalidOperationException) { }
    }
}
