/*
 * Turns a captured bitmap into a frame of JPEG tiles, sending only 64-pixel tiles whose pixels
 * differ from the previous call. Encode copies the pixels into a reusable buffer and compares tile
 * by tile against the previous buffer. Neighbouring changed tiles in a row are merged into one
 * wider tile, and then the two buffers swap roles. The encoder keeps state between calls, so calls
 * must not overlap.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using RDPConnManager.Data.Share;

namespace RDPConnManager.Wpf.Services.Share;

/// <summary>Cuts a captured frame into 64px tiles, skipping tiles that do
/// not differ from the previous frame, and encodes them as JPEG. Quality is configurable.</summary>
public sealed class ShareTileEncoder
{
    private const int Tile = 64;
    private static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders()
        .First(c => c.FormatID == ImageFormat.Jpeg.Guid);
    private byte[]? _previous;
    private byte[]? _current;
    private int _width, _height;

    public long Quality { get; set; } = 80;

    public ShareFrame? Encode(Bitmap bitmap, uint number, long capturedMs, bool key)
    {
        var width = bitmap.Width;
        var height = bitmap.Height;
        // Checked arithmetic throws on oversized frames instead of wrapping into a wrong buffer
        // length.
        var stride = checked(width * 4);
        var length = checked(stride * height);
        _current ??= new byte[length];
        if (_current.Length != length) _current = new byte[length];
        var current = _current;
        // Rows are copied one by one because the locked bitmap's stride may contain padding, while
        // the buffer stores rows tightly at 4 bytes per pixel.
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            for (var y = 0; y < height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, current, y * stride, stride);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        // Without a previous buffer of the same size there is nothing to compare, so every tile is
        // sent.
        if (_previous is null || width != _width || height != _height) key = true;
        var previous = _previous;

        var tiles = new List<ShareTile>();
        // Rounds up: a width of 130 gives 3 columns, the last only 2 pixels wide.
        var columns = (width + Tile - 1) / Tile;
        var rows = (height + Tile - 1) / Tile;
        for (var row = 0; row < rows; row++)
        {
            var top = row * Tile;
            var tileHeight = Math.Min(Tile, height - top);
            var column = 0;
            while (column < columns)
            {
                if (!key && !Changed(previous!, current, stride, column, top, tileHeight, width))
                {
                    column++;
                    continue;
                }

                // Merge changed neighbours into one wider tile until the row is unchanged again.
                var left = column;
                column++;
                while (column < columns && (key || Changed(previous!, current, stride, column, top, tileHeight, width)))
                    column++;

                var x = left * Tile;
                // Example: columns 1 and 2 changed and column 3 unchanged gives left 1, column 3,
                // x 64 and width min(192, width) - 64 = 128.
                var tileWidth = Math.Min(column * Tile, width) - x;
                tiles.Add(new ShareTile(x, top, tileWidth, tileHeight, 1,
                    EncodeJpeg(current, stride, x, top, tileWidth, tileHeight)));
            }
        }

        (_previous, _current, _width, _height) = (_current, _previous, width, height);
        // A keyframe is returned even without tiles, while a non-key frame without changes yields
        // null.
        return tiles.Count == 0 && !key ? null : new ShareFrame(number, capturedMs, width, height, key, tiles);
    }

    private static bool Changed(byte[] previous, byte[] current, int stride, int column, int top, int tileHeight, int width)
    {
        var offset = column * Tile * 4;
        // The last column may be narrower than 64 pixels, so fewer bytes per row are compared
        // there.
        var rowBytes = Math.Min(Tile, width - column * Tile) * 4;
        for (var y = top; y < top + tileHeight; y++)
        {
            var index = y * stride + offset;
            if (!previous.AsSpan(index, rowBytes).SequenceEqual(current.AsSpan(index, rowBytes))) return true;
        }
        return false;
    }

    private byte[] EncodeJpeg(byte[] pixels, int stride, int left, int top, int width, int height)
    {
        // The region is copied into its own bitmap and saved as JPEG at the current Quality
        // setting.
        using var tile = new Bitmap(width, height, PixelFormat.Format32bppRgb);
        var data = tile.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        try
        {
            for (var y = 0; y < height; y++)
                Marshal.Copy(pixels, (top + y) * stride + left * 4, data.Scan0 + y * data.Stride, width * 4);
        }
        finally
        {
            tile.UnlockBits(data);
        }

        using var stream = new MemoryStream();
        using var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(Encoder.Quality, Quality);
        tile.Save(stream, JpegCodec, parameters);
        return stream.ToArray();
    }
}
