using System.Buffers.Binary;

namespace RDPConnManager.Data.Share;

#region ShareTile record

/// <summary>
/// One tile: a rectangle plus its encoded pixels (JPEG or PNG).
/// </summary>
/// <param name="X">Left coordinate in pixels.</param>
/// <param name="Y">Top coordinate in pixels.</param>
/// <param name="Width">Width in pixels.</param>
/// <param name="Height">Height in pixels.</param>
/// <param name="Codec">Pixel codec (<see cref="ShareTile.Jpeg"/> or <see cref="ShareTile.Png"/>).</param>
/// <param name="Data">Encoded tile bytes.</param>
public sealed record ShareTile(
    int X,
    int Y,
    int Width,
    int Height,
    byte Codec,
    byte[] Data)
{
#region Method section - Constants

    /// <summary>JPEG tile codec value (most tiles).</summary>
    public const byte Jpeg = 1;

    /// <summary>PNG tile codec value (lossless, e.g., text).</summary>
    public const byte Png = 2;

#endregion
}

#endregion

#region ShareFrame record

/// <summary>
/// A complete frame: number, capture time, dimensions, key-frame flag and a set of tiles.
/// </summary>
/// <param name="Number">Frame number.</param>
/// <param name="CapturedMs">Capture time in milliseconds.</param>
/// <param name="Width">Width of the shared area in pixels.</param>
/// <param name="Height">Height of the shared area in pixels.</param>
/// <param name="Key">True when this frame is a key frame.</param>
/// <param name="Tiles">Tiles carrying the frame's pixel content.</param>
public sealed record ShareFrame(
    uint Number,
    long CapturedMs,
    int Width,
    int Height,
    bool Key,
    IReadOnlyList<ShareTile> Tiles)
{
#region Method section - Protocol Serialization

    /// <summary>
    /// Serializes the frame into its binary FRAME payload: frame header then the
    /// concatenated tiles.
    /// </summary>
    public byte[] Serialize()
    {
        // Frame header is 19 bytes: number (4), capture ms (8), width (2), height (2), key flag
        // (1), tile count (2). Each tile adds 13 header bytes plus its data, so two tiles of 100
        // and 50 bytes give 19 + 113 + 63 = 195.
        var total = 19 + Tiles.Sum(t => 13 + t.Data.Length);
        var data = new byte[total];
        var span = data.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(span, Number);
        BinaryPrimitives.WriteInt64BigEndian(span[4..], CapturedMs);
        // Width, height, tile positions and sizes are cast to ushort, so values outside 0..65535
        // wrap silently and Parse then reads the wrapped value.
        BinaryPrimitives.WriteUInt16BigEndian(span[12..], (ushort)Width);
        BinaryPrimitives.WriteUInt16BigEndian(span[14..], (ushort)Height);
        span[16] = (byte)(Key ? 1 : 0);
        // The tile count is also a ushort; more than 65535 tiles would wrap and no longer match
        // the tile bytes that follow.
        BinaryPrimitives.WriteUInt16BigEndian(span[17..], (ushort)Tiles.Count);

        var offset = 19;
        foreach (var tile in Tiles)
        {
            BinaryPrimitives.WriteUInt16BigEndian(span[offset..], (ushort)tile.X);
            BinaryPrimitives.WriteUInt16BigEndian(span[(offset + 2)..], (ushort)tile.Y);
            BinaryPrimitives.WriteUInt16BigEndian(span[(offset + 4)..], (ushort)tile.Width);
            BinaryPrimitives.WriteUInt16BigEndian(span[(offset + 6)..], (ushort)tile.Height);
            span[offset + 8] = tile.Codec;
            // The length prefix is signed; Parse rejects a negative length.
            BinaryPrimitives.WriteInt32BigEndian(span[(offset + 9)..], tile.Data.Length);
            tile.Data.CopyTo(span[(offset + 13)..]);
            // The offset advances by exactly the bytes written, so it ends at total and the buffer
            // has no slack.
            offset += 13 + tile.Data.Length;
        }
        return data;
    }

    /// <summary>
    /// Parses a FRAME payload back into a <see cref="ShareFrame"/>, copying the pixel
    /// bytes out of the source span.
    /// </summary>
    /// <param name="span">Raw payload bytes.</param>
    /// <exception cref="InvalidDataException">The payload is malformed.</exception>
    public static ShareFrame Parse(ReadOnlySpan<byte> span)
    {
        if (span.Length < 19)
        {
            throw new InvalidDataException(L.T("core.share.badFrame"));
        }

        var number = BinaryPrimitives.ReadUInt32BigEndian(span);
        var capturedMs = BinaryPrimitives.ReadInt64BigEndian(span[4..]);
        int width = BinaryPrimitives.ReadUInt16BigEndian(span[12..]);
        int height = BinaryPrimitives.ReadUInt16BigEndian(span[14..]);
        var key = span[16] == 1;
        var count = BinaryPrimitives.ReadUInt16BigEndian(span[17..]);
        // A count larger than the remaining bytes divided by 13 cannot fit even with empty tiles,
        // so it is rejected before the list is sized from an untrusted count. Only 0 or 1 is
        // accepted as the key flag.
        if (width == 0 || height == 0 || span[16] > 1 || count > (span.Length - 19) / 13)
        {
            throw new InvalidDataException(L.T("core.share.badFrame"));
        }

        var tiles = new List<ShareTile>(count);
        var offset = 19;
        for (var i = 0; i < count; i++)
        {
            // Every tile needs a full 13-byte header before any of its fields are read.
            if (span.Length - offset < 13)
            {
                throw new InvalidDataException(L.T("core.share.badFrame"));
            }

            // The length is read and checked before the coordinates so the data slice below can
            // never run past the end of the span.
            var length = BinaryPrimitives.ReadInt32BigEndian(span[(offset + 9)..]);
            if (length < 0 || length > span.Length - offset - 13)
            {
                throw new InvalidDataException(L.T("core.share.badFrame"));
            }

            int x = BinaryPrimitives.ReadUInt16BigEndian(span[offset..]);
            int y = BinaryPrimitives.ReadUInt16BigEndian(span[(offset + 2)..]);
            int w = BinaryPrimitives.ReadUInt16BigEndian(span[(offset + 4)..]);
            int h = BinaryPrimitives.ReadUInt16BigEndian(span[(offset + 6)..]);
            // Tiles must be non-empty and lie entirely inside the frame; x and y are at most 65535
            // each, so these int sums cannot overflow.
            if (w == 0 || h == 0 || x + w > width || y + h > height)
            {
                throw new InvalidDataException(L.T("core.share.badFrame"));
            }

            // ToArray copies the pixel bytes, so the returned frame does not depend on the source
            // buffer after Parse returns. The codec byte is taken as is, without checking it
            // against Jpeg or Png.
            tiles.Add(new ShareTile(x, y, w, h, span[offset + 8], span.Slice(offset + 13, length).ToArray()));
            offset += 13 + length;
        }
        // Trailing bytes after the last tile make the payload invalid, so a frame must be consumed
        // exactly.
        if (offset != span.Length)
        {
            throw new InvalidDataException(L.T("core.share.badFrame"));
        }
        return new ShareFrame(number, capturedMs, width, height, key, tiles);
    }

#endregion
}

#endregion

#region SharePayload static class

/// <summary>
/// Builders and parsers for the small non-frame control payloads exchanged over the
/// share channel (ACK, cursor, pointer, mouse, key, control-request).
/// </summary>
public static class SharePayload
{
#region Method section - Protocol Serialization

    /// <summary>Builds the ACK payload: frame number plus capture timestamp (12 bytes).</summary>
    public static byte[] Ack(uint frame, long capturedMs)
    {
        var data = new byte[12];
        BinaryPrimitives.WriteUInt32BigEndian(data, frame);
        BinaryPrimitives.WriteInt64BigEndian(data.AsSpan(4), capturedMs);
        return data;
    }

    /// <summary>Reads an ACK payload into the frame number and capture timestamp.</summary>
    public static (uint Frame, long CapturedMs) ReadAck(ReadOnlySpan<byte> data)
    {
        // Bytes beyond the first 12 are ignored rather than rejected.
        return data.Length >= 12
            ? (BinaryPrimitives.ReadUInt32BigEndian(data), BinaryPrimitives.ReadInt64BigEndian(data[4..]))
            : throw new InvalidDataException(L.T("core.share.badAck"));
    }

    /// <summary>Builds the cursor payload: position plus a visibility flag (5 bytes).</summary>
    public static byte[] Cursor(int x, int y, bool visible)
    {
        var data = new byte[5];
        // Coordinates are stored as signed 16-bit values, so the range is -32768..32767 and larger
        // values wrap.
        BinaryPrimitives.WriteInt16BigEndian(data, (short)x);
        BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(2), (short)y);
        data[4] = (byte)(visible ? 1 : 0);
        return data;
    }

    /// <summary>Reads a cursor payload into its position and visibility flag.</summary>
    public static (int X, int Y, bool Visible) ReadCursor(ReadOnlySpan<byte> data)
    {
        // Only a byte equal to 1 reads as visible; any other value reads as hidden.
        return data.Length >= 5
            ? ((int X, int Y, bool Visible))(BinaryPrimitives.ReadInt16BigEndian(data),
                BinaryPrimitives.ReadInt16BigEndian(data[2..]),
                data[4] == 1)
            : throw new InvalidDataException(L.T("core.share.badCursor"));
    }

    /// <summary>
    /// Builds a pointer position payload — same 5-byte shape as <see cref="Cursor"/>.
    /// </summary>
    public static byte[] Pointer(int x, int y, bool visible) => Cursor(x, y, visible);

    /// <summary>Builds the mouse payload: kind, position, button and wheel delta (8 bytes).</summary>
    public static byte[] Mouse(byte kind, int x, int y, byte button, int delta)
    {
        var data = new byte[8];
        data[0] = kind;
        BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(1), (short)x);
        BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(3), (short)y);
        data[5] = button;
        // The wheel delta is clamped rather than wrapped, so a delta of 40000 is sent as 32767.
        // The position is still truncated to 16 bits.
        BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(6), (short)Math.Clamp(delta, short.MinValue, short.MaxValue));
        return data;
    }

    /// <summary>Reads a mouse payload into its kind, position, button and wheel delta.</summary>
    public static (byte Kind, int X, int Y, byte Button, int Delta) ReadMouse(ReadOnlySpan<byte> data)
    {
        return data.Length >= 8
            ? ((byte Kind, int X, int Y, byte Button, int Delta))(data[0],
                BinaryPrimitives.ReadInt16BigEndian(data[1..]),
                BinaryPrimitives.ReadInt16BigEndian(data[3..]),
                data[5],
                BinaryPrimitives.ReadInt16BigEndian(data[6..]))
            : throw new InvalidDataException(L.T("core.share.badMouse"));
    }

    /// <summary>Builds the key payload: virtual key, scan code, extended and key-up flags (5 bytes).</summary>
    public static byte[] Key(int virtualKey, int scanCode, bool extended, bool up)
    {
        var data = new byte[5];
        // Virtual key and scan code are written as unsigned 16 bits and come back in the 0..65535
        // range.
        BinaryPrimitives.WriteUInt16BigEndian(data, (ushort)virtualKey);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(2), (ushort)scanCode);
        // Bit 0 marks an extended key and bit 1 marks key-up; for example, an extended key release
        // is written as 3.
        data[4] = (byte)((extended ? 1 : 0) | (up ? 2 : 0));
        return data;
    }

    /// <summary>Reads a key payload into its virtual key, scan code, extended flag and up flag.</summary>
    public static (int VirtualKey, int ScanCode, bool Extended, bool Up) ReadKey(ReadOnlySpan<byte> data)
    {
        return data.Length >= 5
            ? ((int VirtualKey, int ScanCode, bool Extended, bool Up))(BinaryPrimitives.ReadUInt16BigEndian(data),
                BinaryPrimitives.ReadUInt16BigEndian(data[2..]),
                (data[4] & 1) != 0,
                (data[4] & 2) != 0)
            : throw new InvalidDataException(L.T("core.share.badKey"));
    }

    /// <summary>Builds the control-request payload: a single request flag byte.</summary>
    public static byte[] ControlRequest(bool request) => new[] { (byte)(request ? 1 : 0) };
#endregion
}

#endregion
