using RDPConnManager.Wpf.Services.Sounds;

namespace RDPConnManager.Tests;

public class WpfSoundsTests
{
    [Fact]
    public void EventSettingsStartWithTheEventsOwnSoundAndVolumesClamp()
    {
        var settings = new SoundSettings();
        Assert.Equal("ring", settings.For(SoundEvent.IncomingCall).Sound);
        settings.For(SoundEvent.Message).Sound = "pop";
        Assert.Equal("pop", settings.For(SoundEvent.Message).Sound);
        Assert.Equal(1.0, SoundSettings.Clamp(1.5, 0.8));
        Assert.Equal(0.8, SoundSettings.Clamp(double.NaN, 0.8));
        settings.MasterVolume = -2;
        Assert.Equal(0, settings.Master);
    }

    [Fact]
    public void BuiltinSoundRendersAsWaveOfItsLength()
    {
        var wav = SoundLibrary.Load("chime", SoundEvent.Message);
        Assert.Equal("RIFF"u8.ToArray(), wav[..4]);
        // 150 + 250 ms at 22050 Hz, two bytes a sample, after the 44-byte header.
        Assert.Equal(44 + (3307 + 5512) * 2, wav.Length);
        // An unknown value falls back to the event's default sound.
        Assert.Equal(SoundLibrary.Load("bell", SoundEvent.CalendarReminder),
            SoundLibrary.Load("gone", SoundEvent.CalendarReminder));
    }

    [Fact]
    public void ImportChecksTheFileKeepsItAndPrunesItOnceUnused()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        SoundLibrary.Folder = Path.Combine(dir, "lib");
        try
        {
            var text = Path.Combine(dir, "notes.txt");
            var good = Path.Combine(dir, "my-tone.wav");
            File.WriteAllText(text, "x");
            File.WriteAllBytes(good, [1, 2, 3]);
            Assert.False(SoundLibrary.Check(Path.Combine(dir, "none.wav")).Ok);
            Assert.False(SoundLibrary.Check(text).Ok);
            Assert.True(SoundLibrary.Check(good).Ok);

            var value = SoundLibrary.Import(good, SoundEvent.Message);
            Assert.True(SoundSettings.IsCustom(value));
            Assert.Equal("my-tone.wav", SoundLibrary.CustomFileName(value));
            Assert.Equal([1, 2, 3], SoundLibrary.Load(value, SoundEvent.Message));

            var settings = new SoundSettings();
            settings.For(SoundEvent.Message).Sound = value;
            SoundLibrary.Prune(settings);
            Assert.Single(Directory.GetFiles(SoundLibrary.Folder));
            settings.For(SoundEvent.Message).Sound = "chime";
            SoundLibrary.Prune(settings);
            Assert.Empty(Directory.GetFiles(SoundLibrary.Folder));
        }
        finally { Directory.Delete(dir, true); }
    }
}
