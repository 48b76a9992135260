using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RDPConnManager.UI;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>Avatar pictures: a person's steady colour and initials, the square crop and its PNG.</summary>
public static class AvatarImages
{
    /// <summary>The longest side of a stored avatar, in pixels.</summary>
    public const int Size = 256;

    /// <summary>A colour taken from the lower-cased login, the same on every computer.</summary>
    public static Color PersonColor(string login)
    {
        int hash = 0;
        foreach (var ch in login.ToLowerInvariant()) unchecked { hash = hash * 31 + ch; }
        var c = NodeIconCatalog.Colors[(int)((uint)hash % (uint)NodeIconCatalog.Colors.Length)].Color;
        return Color.FromArgb(c.A, c.R, c.G, c.B);
    }

    /// <summary>Two letters: the first of two words ("Jan Kowalski" gives "JK"), else the first two letters.</summary>
    public static string Initials(string name)
    {
        var parts = name.Split([' ', '.', '_', '-', '@'], StringSplitOptions.RemoveEmptyEntries);
        var initials = parts.Length >= 2 ? $"{parts[0][0]}{parts[1][0]}" : name.Length >= 2 ? name[..2] : name;
        return initials.ToUpperInvariant();
    }

    /// <summary>The centred square of the picture, scaled down to <see cref="Size"/>, frozen.</summary>
    public static BitmapSource Crop(BitmapSource source)
    {
        var side = Math.Min(source.PixelWidth, source.PixelHeight);
        BitmapSource square = new CroppedBitmap(source,
            new Int32Rect((source.PixelWidth - side) / 2, (source.PixelHeight - side) / 2, side, side));
        if (side > Size)
            square = new TransformedBitmap(square, new ScaleTransform((double)Size / side, (double)Size / side));
        square.Freeze();
        return square;
    }

    public static byte[] ToPng(BitmapSource image) => FeedbackFiles.Encode(image, "avatar").Data;
}
