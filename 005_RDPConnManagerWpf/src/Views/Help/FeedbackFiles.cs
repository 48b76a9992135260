using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>Pictures for feedback, chat and avatars: screen capture, decoding, 96 DPI and PNG encoding.</summary>
public static class FeedbackFiles
{
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff"];

    /// <summary>The same pixels at 96 DPI, frozen; a picture already at 96 DPI is returned as it is.</summary>
    public static BitmapSource To96Dpi(BitmapSource source)
    {
        if (Math.Abs(source.DpiX - 96) < 0.01 && Math.Abs(source.DpiY - 96) < 0.01)
        {
            if (source.CanFreeze && !source.IsFrozen) source.Freeze();
            return source;
        }
        var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var stride = bgra.PixelWidth * 4;
        var pixels = new byte[stride * bgra.PixelHeight];
        bgra.CopyPixels(pixels, stride, 0);
        var result = BitmapSource.Create(bgra.PixelWidth, bgra.PixelHeight, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze();
        return result;
    }

    /// <summary>Decodes a picture file's bytes (first frame, at 96 DPI); <see langword="null"/> when the data holds no frame.</summary>
    public static BitmapSource? Decode(byte[] data)
    {
        using var stream = new MemoryStream(data);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        return decoder.Frames.Count == 0 ? null : To96Dpi(decoder.Frames[0]);
    }

    /// <summary>A picture for a file whose name says it is one and whose data decodes; otherwise <see langword="null"/>.</summary>
    public static BitmapSource? TryLoad(string fileName, byte[] data)
    {
        if (!ImageExtensions.Contains(Path.GetExtension(fileName).ToLowerInvariant())) return null;
        try { return Decode(data); }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException
            or InvalidOperationException or COMException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>The picture as PNG, named <paramref name="baseName"/>.png.</summary>
    public static (string FileName, byte[] Data) Encode(BitmapSource image, string baseName)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return (baseName + ".png", stream.ToArray());
    }

    /// <summary>Captures the given screen area (device pixels).</summary>
    public static BitmapSource Capture(System.Drawing.Rectangle bounds)
    {
        using var bitmap = new System.Drawing.Bitmap(bounds.Width, bounds.Height);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return Decode(stream.ToArray()) ?? throw new InvalidOperationException("Empty screen capture.");
    }

    /// <summary>The monitor that holds the window (device pixels).</summary>
    public static System.Drawing.Rectangle ScreenBounds(Window window) =>
        System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle).Bounds;

    /// <summary>The window's own rectangle (device pixels).</summary>
    public static System.Drawing.Rectangle WindowBounds(Window window)
    {
        if (!GetWindowRect(new WindowInteropHelper(window).Handle, out var r))
            throw new InvalidOperationException("The window has no screen rectangle.");
        return System.Drawing.Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);
}
