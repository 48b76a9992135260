using RDPConnManager.Wpf.Services.Sounds;

namespace RDPConnManager.Tests;

public class WpfSoundsTests
{
    [Fact]
    public void ImportChecksTheFileKeepsItAndPrunesItOnceUnused()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Folder is static, so it points into a temp directory that finally deletes.
        SoundLibrary.Folder = Path.Combine(dir, "lib");
        try
        {
            var text = Path.Combine(dir, "notes.txt");
            var good = Path.Combine(dir, "my-tone.wav");
            File.WriteAllText(text, "x");
            File.WriteAllBytes(good, [1, 2, 3]);
            // A missing file and the text file are refused. The three-byte .wav passes, so Check
            // does not ask for real audio data.
            Assert.False(SoundLibrary.Check(Path.Combine(dir, "none.wav")).Ok);
            Assert.False(SoundLibrary.Check(text).Ok);
            Assert.True(SoundLibrary.Check(good).Ok);

            // Import copies the file into the library and returns a custom value that keeps the
            // file name.
            var value = SoundLibrary.Import(good, SoundEvent.Message);
            Assert.True(SoundSettings.IsCustom(value));
            Assert.Equal("my-tone.wav", SoundLibrary.CustomFileName(value));
            Assert.Equal([1, 2, 3], SoundLibrary.Load(value, SoundEvent.Message));

            var settings = new SoundSettings();
            settings.For(SoundEvent.Message).Sound = value;
            // Prune keeps a file while settings still refer to it and deletes it once none do.
            SoundLibrary.Prune(settings);
            Assert.Single(Directory.GetFiles(SoundLibrary.Folder));
            settings.For(SoundEvent.Message).Sound = "chime";
            SoundLibrary.Prune(settings);
            Assert.Empty(Directory.GetFiles(SoundLibrary.Folder));
        }
        finally { Directory.Delete(dir, true); }
    }
}
