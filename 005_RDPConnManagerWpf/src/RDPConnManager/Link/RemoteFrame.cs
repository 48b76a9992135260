using System.Buffers.Binary;
using System.IO;

namespace RDPConnManager.Link;

/// <summary>One encoded picture region of a <see cref="RemoteFrame"/>: where it lands on the remote
/// screen, its size and the codec of <see cref="Data"/> (1 JPEG, 2 PNG, 16 H.264).</summary>
public sealed record RemoteTile(int X, int Y, int Width, int Height, byte Codec, byte[] Data)
{
    public const byte Jpeg = 1;
    public const byte Png = 2;
    public const byte H264 = 16;
}

/// <summary>
/// A screen update from a station: its number (acknowledged back to pace the sender), the capture
/// time, whether it is a key frame, the remote screen size and its tiles.
/// Wire form, big-endian: u32 number, i64 captured ms, u8 flags (1 = key), u16 width, u16 height,
/// u16 tile count, then per tile u16 x, u16 y, u16 width, u16 height, u8 codec, i32 length, data.
/// </summary>
public sealed record RemoteFrame(uint Number, long CapturedMs, bool Key, int Width, int Height,
    IReadOnlyList<RemoteTile> Tiles)
{
    private const int HeaderSize = 4 + 8 + 1 + 2 + 2 + 2;
    private const int TileHeaderSize = 2 + 2 + 2 + 2 + 1 + 4;

    public bool IsH264 => Tiles.Any(t => t.Codec == RemoteTile.H264);

    public byte[] Encode()
    {
        var buffer = new byte[HeaderSize + Tiles.Sum(t => TileHeaderSize + t.Data.Length)];
        var span = buffer.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(span, Number);
        BinaryPrimitives.WriteInt64BigEndian(span[4..], CapturedMs);
        span[12] = (byte)(Key ? 1 : 0);
        BinaryPrimitives.WriteUInt16BigEndian(span[13..], checked((ushort)Width));
        BinaryPrimitives.WriteUInt16BigEndian(span[15..], checked((ushort)Height));
        BinaryPrimitives.WriteUInt16BigEndian(span[17..], checked((ushort)Tiles.Count));
        var at = HeaderSize;
        foreach (var tile in Tiles)
        {
            BinaryPrimitives.WriteUInt16BigEndian(span[at..], checked((ushort)tile.X));
            BinaryPrimitives.WriteUInt16BigEndian(span[(at + 2)..], checked((ushort)tile.Y));
            BinaryPrimitives.WriteUInt16BigEndian(span[(at + 4)..], checked((ushort)tile.Width));
            BinaryPrimitives.WriteUInt16BigEndian(span[(at + 6)..], checked((ushort)tile.Height));
            span[at + 8] = tile.Codec;
            BinaryPrimitives.WriteInt32BigEndian(span[(at + 9)..], tile.Data.Length);
            tile.Data.CopyTo(span[(at + TileHeaderSize)..]);
            at += TileHeaderSize + tile.Data.Length;
        }
        return buffer;
    }

    /// <summary>Reads a frame; a truncated frame, a length past the end or trailing bytes are
    /// refused with <see cref="InvalidDataException"/>.</summary>
    public static RemoteFrame Decode(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
            throw new InvalidDataException(L.T("core.api.relayFrameDamaged"));
        var number = BinaryPrimitives.ReadUInt32BigEndian(data);
        var captured = BinaryPrimitives.ReadInt64BigEndian(data[4..]);
        var key = (data[12] & 1) != 0;
        int width = BinaryPrimitives.ReadUInt16BigEndian(data[13..]);
        int height = BinaryPrimitives.ReadUInt16BigEndian(data[15..]);
        int count = BinaryPrimitives.ReadUInt16BigEndian(data[17..]);
        var tiles = new List<RemoteTile>(count);
        var at = HeaderSize;
        for (var i = 0; i < count; i++)
        {
            if (data.Length - at < TileHeaderSize)
                throw new InvalidDataException(L.T("core.api.relayFrameDamaged"));
            var length = BinaryPrimitives.ReadInt32BigEndian(data[(at + 9)..]);
            if (length < 0 || length > data.Length - at - TileHeaderSize)
                throw new InvalidDataException(L.T("core.api.relayFrameDamaged"));
            tiles.Add(new RemoteTile(
                BinaryPrimitives.ReadUInt16BigEndian(data[at..]),
                BinaryPrimitives.ReadUInt16BigEndian(data[(at + 2)..]),
                BinaryPrimitives.ReadUInt16BigEndian(data[(at + 4)..]),
                BinaryPrimitives.ReadUInt16BigEndian(data[(at + 6)..]),
                data[at + 8],
                data.Slice(at + TileHeaderSize, length).ToArray()));
            at += TileHeaderSize + length;
        }
        if (at != data.Length)
            throw new InvalidDataException(L.T("core.api.relayFrameDamaged"));
        return new RemoteFrame(number, captured, key, width, height, tiles);
    }
}
