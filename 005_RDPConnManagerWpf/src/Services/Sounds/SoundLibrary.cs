using System.IO;

namespace RDPConnManager.Wpf.Services.Sounds;

/// <summary>A built-in sound; a ringtone is made to loop.</summary>
public sealed record BuiltinSound(string Id, bool Ringtone, params (double Hz, int Ms)[] Notes)
{
    public string Name => L.T("ui.settings.sounds.builtin." + Id);
}

/// <summary>Result of checking a file before it is imported.</summary>
public sealed record SoundCheck(bool Ok, string? Error);

/// <summary>
/// The sounds that can be chosen: tones built into the program and files the person imported,
/// kept in a folder of their own.
/// </summary>
public static class SoundLibrary
{
    private const int Rate = 22050;
    /// <summary>The formats the settings' file filter offers.</summary>
    private static readonly string[] Formats = [".wav", ".mp3"];

    public static readonly IReadOnlyList<BuiltinSound> Builtin =
    [
        new("ring", true, (440, 400), (480, 400), (440, 400), (0, 1800)),
        new("dial", true, (425, 1000), (0, 2000)),
        new("chime", false, (880, 150), (1320, 250)),
        new("pop", false, (660, 90)),
        new("bell", false, (1047, 600)),
        new("rise", false, (523, 120), (784, 200)),
        new("fall", false, (784, 120), (523, 200)),
    ];

    /// <summary>Where imported sounds are kept.</summary>
    public static string Folder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RDPConnManager", "Sounds");

    public static string DefaultFor(SoundEvent e) => e switch
    {
        SoundEvent.IncomingCall => "ring",
        SoundEvent.OutgoingCall => "dial",
        SoundEvent.CallConnected => "rise",
        SoundEvent.CallEnded => "fall",
        SoundEvent.Message => "chime",
        SoundEvent.CalendarReminder => "bell",
        _ => "pop",
    };

    /// <summary>Whether a file can be imported, and if not, why.</summary>
    public static SoundCheck Check(string path)
    {
        if (!File.Exists(path))
            return new(false, L.F("ui.settings.sounds.error.read", ("error", new FileNotFoundException(null, path).Message)));
        return Formats.Contains(Path.GetExtension(path).ToLowerInvariant()) ? new(true, null)
            : new(false, L.F("help.feedback.notAllowed", ("name", Path.GetFileName(path)), ("allowed", string.Join(", ", Formats))));
    }

    /// <summary>Copies the file into the library for the event and returns the value that names it.</summary>
    public static string Import(string path, SoundEvent e)
    {
        Directory.CreateDirectory(Folder);
        var name = e + "-" + Path.GetFileName(path);
        File.Copy(path, Path.Combine(Folder, name), overwrite: true);
        return SoundSettings.CustomPrefix + name;
    }

    /// <summary>The imported file's own name, as the person knows it.</summary>
    public static string CustomFileName(string value)
    {
        var name = SoundSettings.IsCustom(value) ? value[SoundSettings.CustomPrefix.Length..] : value;
        var dash = name.IndexOf('-');
        return dash >= 0 ? name[(dash + 1)..] : name;
    }

    /// <summary>Deletes imported files that no event uses any more.</summary>
    public static void Prune(SoundSettings settings)
    {
        if (!Directory.Exists(Folder)) return;
        var used = settings.Events.Values.Where(s => SoundSettings.IsCustom(s.Sound))
            .Select(s => s.Sound[SoundSettings.CustomPrefix.Length..]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.GetFiles(Folder))
            if (!used.Contains(Path.GetFileName(file)))
                try { File.Delete(file); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The sound's bytes: an imported file, or a built-in tone rendered as WAV; an
    /// unknown value falls back to the event's default.</summary>
    public static byte[] Load(string? value, SoundEvent e)
    {
        if (SoundSettings.IsCustom(value))
        {
            var file = Path.Combine(Folder, value![SoundSettings.CustomPrefix.Length..]);
            if (File.Exists(file)) return File.ReadAllBytes(file);
        }
        var sound = Builtin.FirstOrDefault(b => b.Id == value) ?? Builtin.First(b => b.Id == DefaultFor(e));
        return Wave(sound.Notes);
    }

    /// <summary>16-bit mono PCM; each note fades out so notes don't click.</summary>
    private static byte[] Wave((double Hz, int Ms)[] notes)
    {
        var samples = notes.Sum(n => n.Ms * Rate / 1000);
        using var stream = new MemoryStream(44 + samples * 2);
        using var w = new BinaryWriter(stream);
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVEfmt "u8);
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2);
        w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(samples * 2);
        foreach (var (hz, ms) in notes)
        {
            var count = ms * Rate / 1000;
            for (var i = 0; i < count; i++)
            {
                var fade = 1.0 - (double)i / count;
                w.Write((short)(Math.Sin(2 * Math.PI * hz * i / Rate) * fade * 0.5 * short.MaxValue));
            }
        }
        w.Flush();
        return stream.ToArray();
    }
}
