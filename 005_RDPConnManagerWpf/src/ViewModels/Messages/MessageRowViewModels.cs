/*
 * Prepares picked pictures for sending in chat and backs a small popup chat window.
 * ChatImages.Prepare normalizes DPI and caps the longest side at 3840 pixels. It keeps the
 * original PNG or JPEG bytes when nothing changed and they are small enough; otherwise it encodes
 * PNG, falling back to ever smaller JPEG. It then builds a 360-pixel preview and a JPEG thumbnail
 * into a ChatImageDraft, which ToUpload turns into a MessageImageUpload. ChatPopupViewModel wraps
 * a ChatThreadViewModel that reloads on load, every ten seconds and on new messages while
 * expanded, and flags unread messages while minimized.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;

using RDPConnManager.Wpf.Views.Help;
namespace RDPConnManager.Wpf.ViewModels.Messages;

/// <summary>A picked picture, fitted and prepared for sending.</summary>
public sealed class ChatImageDraft
{
    /// <summary>
    /// The bytes to send, either the picked file unchanged or a fresh encoding; ContentType names
    /// which format they hold.
    /// </summary>
    public required byte[] Data { get; init; }
    /// <summary>
    /// JPEG of Preview, re-encoded at falling quality to approach ThumbLimit.
    /// </summary>
    public required byte[] Thumb { get; init; }
    /// <summary>
    /// Pixel size of Source, that is, after any fitting, not of the picked file.
    /// </summary>
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required string ContentType { get; init; }
    public string? FileName { get; init; }

    /// <summary>
    /// Source is the fitted image at 96 dpi; Preview is Source fitted to at most 360 pixels.
    /// </summary>
    public required BitmapSource Source { get; init; }
    public required BitmapSource Preview { get; init; }

    public long Size => Data.Length;

    public string Info =>
        L.F("main.chat.imageInfo", ("width", Width), ("height", Height), ("size", Attachment.FormatSize(Size)));

    /// <summary>
    /// ContentType and both bitmaps stay behind; only bytes, size and name go into the upload.
    /// </summary>
    public MessageImageUpload ToUpload() => new(Data, Thumb, Width, Height, FileName);
}

/// <summary>Turns a picture into a deliverable, conversation sized image.</summary>
public static class ChatImages
{
    /// <summary>
    /// 1.5 MiB (1572864 = 1.5 × 1024 × 1024); originals above this are never reused, and PNG
    /// encodings above it switch to JPEG.
    /// </summary>
    public const long PngLimit = 1572864L;

    /// <summary>
    /// Hard cap of 5 MiB; 262144 bytes (256 KiB) is only a target for thumbnails, which may still
    /// exceed it.
    /// </summary>
    private const long MaxImageSize = 5242880L;
    private const long ThumbLimit = 262144L;

    public static ChatImageDraft Prepare(BitmapSource source, string? fileName = null, byte[]? original = null)
    {
        // Normalize DPI first so the sizing math works in real pixels.
        var normalized = FeedbackFiles.To96Dpi(source);
        // Fit returns the same instance when no resize is needed, which the ReferenceEquals test
        // below depends on.
        var image = Fit(normalized, 3840);

        byte[] data;
        string contentType;

        // A picture that needed no change is sent as it was picked.
        var detected = original != null && ReferenceEquals(image, normalized) && original.Length <= PngLimit
            ? MessageImage.Detect(original)
            : null;
        // Any other detected type, such as GIF, is re-encoded rather than sent as picked.
        if (detected is "image/png" or "image/jpeg")
        {
            data = original!;
            contentType = detected;
        }
        else
        {
            data = EncodePng(image);
            contentType = "image/png";
            if (data.Length > PngLimit)
            {
                // Too large as PNG: fall back to JPEG and shrink until it fits.
                data = EncodeJpeg(image, quality: 85);
                contentType = "image/jpeg";
                var side = Math.Max(image.PixelWidth, image.PixelHeight);
                // Each pass refits from the normalized image, not the last result, so resampling
                // never compounds. Trace from 3840: 2880, 2160, 1620, 1215, 911, 683, 512; 683
                // still exceeds 640, so the last size can fall below 640.
                while (data.Length > MaxImageSize && side > 640)
                {
                    side = (int)(side * 0.75);
                    image = Fit(normalized, side);
                    data = EncodeJpeg(image, quality: 80);
                }
            }
        }

        // Reached only when shrinking stopped at the side floor while still over 5 MiB.
        if (data.Length > MaxImageSize)
        {
            throw new InvalidOperationException(
                L.F("main.chat.imageTooLarge", ("size", Attachment.FormatSize(MaxImageSize))));
        }

        var preview = Fit(image, 360);
        var thumb = EncodeJpeg(preview, quality: 80);
        // Tries quality 70, 50 and 30, so at most four encodings; the last is kept even if still
        // over the limit.
        for (var quality = 70; thumb.Length > ThumbLimit && quality >= 30; quality -= 20)
        {
            thumb = EncodeJpeg(preview, quality);
        }

        return new ChatImageDraft
        {
            Data = data,
            Thumb = thumb,
            Width = image.PixelWidth,
            Height = image.PixelHeight,
            ContentType = contentType,
            FileName = fileName,
            Source = image,
            Preview = preview,
        };
    }

    /// <summary>Prepares picked file bytes; null when they hold no picture.</summary>
    public static ChatImageDraft? FromFile(byte[] data, string fileName)
    {
        var image = Decode(data);
        // Passing the raw bytes lets Prepare send them unchanged when no resize was needed.
        return image == null ? null : Prepare(image, fileName, data);
    }

    /// <summary>Whether a path names a decodable picture.</summary>
    public static bool LooksLikeImage(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".png" or ".jpg" or ".gif" or ".bmp"
            or ".tif" or ".jpeg" or ".webp" or ".tiff";

    /// <summary>
    /// Listed decoder failures become null; any other exception still propagates.
    /// </summary>
    public static BitmapSource? Decode(byte[] data)
    {
        try
        {
            return FeedbackFiles.Decode(data);
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException
            or ArgumentException or InvalidOperationException or COMException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Never upscales. Example: 4000×3000 with maxSide 3840 gives scale 0.96 and 3840×2880; each
    /// side is at least 1 pixel.
    /// </summary>
    public static BitmapSource Fit(BitmapSource image, int maxSide)
    {
        var longest = Math.Max(image.PixelWidth, image.PixelHeight);
        if (longest <= maxSide)
        {
            return image;
        }

        var scale = (double)maxSide / longest;
        var width = Math.Max(1, (int)Math.Round(image.PixelWidth * scale));
        var height = Math.Max(1, (int)Math.Round(image.PixelHeight * scale));

        // Scale 96 dpi buffers to 96 dpi output, so the rounded target holds.
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var context = visual.RenderOpen())
        {
            context.DrawImage(image, new Rect(0, 0, width, height));
        }

        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        // Frozen so the bitmap is immutable and usable off the UI thread.
        target.Freeze();
        return target;
    }

    public static byte[] EncodePng(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>JPEG over white; there is no alpha to carry.</summary>
    public static byte[] EncodeJpeg(BitmapSource image, int quality)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // Painting white first means transparent pixels come out white once Bgr24 drops alpha.
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, image.PixelWidth, image.PixelHeight));
            context.DrawImage(image, new Rect(0, 0, image.PixelWidth, image.PixelHeight));
        }

        var target = new RenderTargetBitmap(image.PixelWidth, image.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);

        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(target, PixelFormats.Bgr24, null, 0)));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Unknown sizes get a max by 0.6·max box. Otherwise it scales down only, with a floor of
    /// 48×32; 1000×500 with max 300 gives scale 0.3 and 300×150.
    /// </summary>
    public static Size DisplaySize(int width, int height, double max)
    {
        if (width <= 0 || height <= 0)
        {
            return new Size(max, max * 0.6);
        }

        var scale = Math.Min(1.0, max / Math.Max(width, height));
        return new Size(Math.Max(48, Math.Round(width * scale)), Math.Max(32, Math.Round(height * scale)));
    }
}

/// <summary>
/// A messenger opened onto one person: the thread plus the collapse a chat
/// window rolls up to while it waits.
/// </summary>
public sealed class ChatPopupViewModel : WindowViewModel
{
    private bool _isMinimized;
    private bool _hasUnread;
    /// <summary>
    /// Polls the thread every ten seconds once OnLoaded starts it.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };

    public ChatPopupViewModel(
        IMessagingApi api,
        string myId,
        string withId,
        DirectoryEntry? person,
        Action changed,
        Action<string> openFull)
    {
        // Dialogs is passed as a lambda, so the thread reads it when needed rather than at
        // construction.
        Thread = new ChatThreadViewModel(
            api,
            myId,
            withId,
            person,
            changed,
            () => Dialogs,
            null);

        // Hands the conversation to the full view, then closes this popup.
        OpenFullCommand = new RelayCommand(() =>
        {
            openFull(withId);
            RequestClose();
        });
        ToggleMinimizeCommand = new RelayCommand(() => IsMinimized = !IsMinimized);
        ExpandCommand = new RelayCommand(() => IsMinimized = false);
        CloseCommand = new RelayCommand(() => RequestClose());
        _timer.Tick += (_, _) =>
        {
            // Polling is skipped while minimized; new messages only set HasUnread then.
            if (!_isMinimized)
            {
                Thread.LoadAsync();
            }
        };
    }

    public ChatThreadViewModel Thread { get; }
    public string UserId => Thread.WithId;

    public bool IsMinimized
    {
        get => _isMinimized;
        set
        {
            // Set returns false for an unchanged value, which avoids a redundant reload.
            if (!Set(ref _isMinimized, value))
            {
                return;
            }

            OnPropertyChanged(nameof(MinimizeToolTip));
            // Expanding clears the unread flag and reloads to catch up on messages held back while
            // collapsed.
            if (!value)
            {
                HasUnread = false;
                Thread.LoadAsync();
            }
        }
    }

    public string MinimizeToolTip => _isMinimized ? L.T("main.chat.expand") : L.T("main.chat.collapse");

    public bool HasUnread
    {
        get => _hasUnread;
        private set => Set(ref _hasUnread, value);
    }

    public System.Windows.Input.ICommand OpenFullCommand { get; }
    public System.Windows.Input.ICommand ToggleMinimizeCommand { get; }
    public System.Windows.Input.ICommand CloseCommand { get; }
    public System.Windows.Input.ICommand ExpandCommand { get; }

    public override void OnLoaded()
    {
        Thread.LoadAsync();
        // The timer starts after the first load request, so polling begins ten seconds later.
        _timer.Start();
    }

    public override void OnClosed()
    {
        // The timer stops before the thread closes, so no tick reloads a closed thread.
        _timer.Stop();
        Thread.Close();
    }

    /// <summary>
    /// Called for an incoming message: it reloads at once when expanded or only marks unread when
    /// collapsed.
    /// </summary>
    public void OnMessage()
    {
        if (_isMinimized)
        {
            HasUnread = true;
        }
        else
        {
            Thread.LoadAsync();
        }
    }

    public void UpdatePerson(DirectoryEntry? person) => Thread.UpdatePerson(person);
}

/// <summary>
/// Display rows and chips for the thread view; CallRow carries Missed to mark unanswered calls.
/// </summary>
public sealed record TimeRow(string Text);

public sealed record CallRow(string CallId, string Text, string Time, bool Missed, string ToolTip);

public sealed record SystemRow(string Text, string ToolTip);

public sealed record ReactionChip(string Emoji, int Count);

public sealed record ReactionOption(BubbleRow Row, string Emoji, bool Selected)
{
    /// <summary>
    /// Picks the remove text when this emoji is already the user's selected reaction, otherwise the
    /// add text.
    /// </summary>
    public string ToolTip => L.F(
        Selected ? "main.chat.removeReaction" : "main.chat.react",
        ("reaction", EmojiCatalog.Describe(Emoji)));
}
