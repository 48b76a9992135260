/*
 * Imports a chosen camera background image into the configuration folder and reads stored images
 * back for display. Import checks the source size and decodes it. It then scales the image down to
 * fit 1920×1080 while keeping its aspect ratio, fills transparency with a dark colour, and writes
 * a JPEG through a temporary file. Load and Key return null for blank paths and for the
 * file-system errors they catch. The thumbnail helpers decode either an embedded resource or a
 * file read through Load, at a reduced width.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RDPConnManager.Data;
using RDPConnManager.Wpf.Views.Help;

namespace RDPConnManager.Wpf.Services.Calls;

/// <summary>
/// Kamerahintergrundbilder werden in den Konfigurationsordner importiert. Gespeichert wird immer ein
/// re-kodiertes, auf die Höchstgröße verkleinertes JPEG.
/// </summary>
public static class VideoBackgroundImage
{
    public const int MaxWidth = 1920;
    public const int MaxHeight = 1080;
    /// <summary>Obergrenze der Quelldatei; begrenzt Verarbeitungsdauer und Speicherbedarf.</summary>
    public const long MaxSourceBytes = 40L * 1024 * 1024;

    /// <summary>Standardpfad des Hintergrundbilds im Konfigurationsordner.</summary>
    public static string DefaultPath => Path.Combine(AppConfig.ConfigDirectory, "video-background.jpg");

    /// <summary>Dekodiert das Originalbild, verkleinert es auf die Höchstgröße und speichert ein undurchsichtiges JPEG.</summary>
    public static bool Import(string source, string target)
    {
        FileInfo info = new(source);
        // Missing files, empty files and files over 40 MiB (41,943,040 bytes) are rejected before
        // any bytes are read.
        if (!info.Exists || info.Length <= 0 || info.Length > MaxSourceBytes) return false;
        BitmapSource? decoded = FeedbackFiles.Decode(File.ReadAllBytes(source));
        if (decoded is null) return false;

        // Takes the smaller of the two axis ratios, capped at 1 so images are never enlarged. For
        // example, a 3840×1600 source gives min(0.5, 0.675) = 0.5, so the result is 1920×800.
        double factor = Math.Min(1.0, Math.Min((double)MaxWidth / decoded.PixelWidth, (double)MaxHeight / decoded.PixelHeight));
        BitmapSource scaled = factor < 1.0
            ? new TransformedBitmap(decoded, new ScaleTransform(factor, factor))
            : decoded;
        JpegBitmapEncoder encoder = new() { QualityLevel = 88 };
        encoder.Frames.Add(BitmapFrame.Create(Flatten(scaled)));
        // The null-forgiving operator assumes target contains a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The JPEG goes to a .tmp sibling first and is then moved over the target, so an existing
        // target stays intact until the new file is complete.
        string temporary = target + ".tmp";
        using (FileStream stream = File.Create(temporary)) encoder.Save(stream);
        File.Move(temporary, target, overwrite: true);
        return true;
    }

    /// <summary>JPEG trägt keine Transparenz. Bewusst auf dunklem Grund undurchsichtig machen, damit ein transparentes
    /// Quellbild nicht auf Weiß zurückfällt.</summary>
    private static BitmapSource Flatten(BitmapSource source)
    {
        DrawingVisual visual = new();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.DrawRectangle(new SolidColorBrush(Color.FromRgb(32, 33, 39)), null,
                new Rect(0, 0, source.PixelWidth, source.PixelHeight));
            context.DrawImage(source, new Rect(0, 0, source.PixelWidth, source.PixelHeight));
        }
        // At 96 DPI one drawing unit equals one pixel, so the rects above cover the bitmap
        // exactly. Converting to Bgr24 then drops the alpha channel.
        RenderTargetBitmap rendered = new(source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        rendered.Render(visual);
        return new FormatConvertedBitmap(rendered, PixelFormats.Bgr24, null, 0);
    }

    public static byte[]? Load(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            FileInfo info = new(path);
            // Uses the same 40 MiB bound as Import, and the pattern also rejects empty files.
            return info.Exists && info.Length is > 0 and <= MaxSourceBytes ? File.ReadAllBytes(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return null; }
    }

    /// <summary>Schlüssel aus Pfad, Größe und Änderungszeit; er ändert sich nur, wenn sich die Datei ändert.</summary>
    public static string? Key(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            FileInfo info = new(path);
            // Joins the full path, the length and the UTC write ticks with "|", so rewriting the
            // file changes the key through its write time even when the length stays the same.
            return info.Exists ? $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}" : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return null; }
    }

    /// <summary>Kleine Auswahlvorschau für eines der mitgelieferten Bilder.</summary>
    public static BitmapSource? BuiltinThumbnail(string id, int width = 160)
    {
        using Stream? stream = typeof(VideoBackgroundImage).Assembly.GetManifestResourceStream("calls/fx/bg-" + id + ".jpg");
        // Returns null when no embedded resource with that name exists.
        return stream is not null ? Thumbnail(stream, width) : null;
    }

    public static BitmapSource? FileThumbnail(string path, int width = 160)
    {
        // Inherits Load's size limit and error handling, so an oversized or unreadable file gives
        // no thumbnail.
        byte[]? jpeg = Load(path);
        if (jpeg is null) return null;
        using MemoryStream stream = new(jpeg);
        return Thumbnail(stream, width);
    }

    private static BitmapSource? Thumbnail(Stream stream, int width)
    {
        try
        {
            BitmapImage image = new();
            image.BeginInit();
            // OnLoad reads all pixels during EndInit, so the image does not depend on the stream
            // after the callers' using blocks dispose it.
            image.CacheOption = BitmapCacheOption.OnLoad;
            // Only the width is set, so the decoder scales the height proportionally.
            image.DecodePixelWidth = width;
            image.StreamSource = stream;
            image.EndInit();
            // Freezing makes the finished image read-only and usable from other threads.
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException
                                        or InvalidOperationException or System.Runtime.InteropServices.COMException)
        { return null; }
    }
}
