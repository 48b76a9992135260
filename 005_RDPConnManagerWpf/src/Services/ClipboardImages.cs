using System.Windows;
using System.Windows.Media.Imaging;
using RDPConnManager.Wpf.ViewModels.Messages;

namespace RDPConnManager.Wpf.Services;

/// <summary>Image access for the clipboard paste helper: a direct image,
/// or an image file in a file copy (Explorer's "Copy" of a picture).</summary>
public static class ClipboardImages
{
    /// <summary>
    /// Clipboard format name of the PNG flavour, which keeps the alpha channel that the rasterized
    /// image loses.
    /// </summary>
    const string PngFormat = "PNG";

    /// <summary>An image is available either directly or as an image file.</summary>
    public static bool HasImage()
    {
        if (Clipboard.ContainsData(PngFormat) || Clipboard.ContainsImage())
            return true;
        if (!Clipboard.ContainsFileDropList())
            return false;
        var files = Clipboard.GetFileDropList();
        // Only file names are checked here, so GetImage can still return null for such a file
        // copy.
        return files.Cast<string>().Any(ChatImages.LooksLikeImage);
    }

    /// <summary>The best image on the clipboard: the PNG flavor first if
    /// present (keeps transparency), then a direct image. Null if
    /// neither.</summary>
    public static BitmapSource? GetImage()
    {
        if (Clipboard.ContainsData(PngFormat) && Clipboard.GetData(PngFormat) is MemoryStream png)
        {
            try
            {
                // The stream may have been read before, so it is rewound before decoding.
                png.Position = 0;
                // OnLoad decodes fully now, so the frame does not depend on the stream; Freeze
                // lets other threads use it.
                var decoded = BitmapFrame.Create(png, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                decoded.Freeze();
                return decoded;
            }
            catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException)
            {
                // A corrupted or oddly-typed PNG flavor just falls through
                // to the rasterized image.
            }
        }
        if (Clipboard.ContainsImage())
            return Clipboard.GetImage();
        return null;
    }
}
