using System.Buffers.Binary;
using RDPConnManager.Data.Api;

namespace RDPConnManager.Link.ClientNet;

/// <summary>
/// The plaintext of one relay frame: IP packets back to back, each preceded by its length as a
/// big-endian 16-bit number.
/// </summary>
public static class PacketBatch
{
    public delegate void PacketAction(ReadOnlySpan<byte> packet);

    /// <summary>Hands each packet of the batch to <paramref name="action"/>; false when a length runs past the end.</summary>
    public static bool Decode(ReadOnlySpan<byte> batch, PacketAction action)
    {
        while (batch.Length > 0)
        {
            if (batch.Length < 2) return false;
            int length = BinaryPrimitives.ReadUInt16BigEndian(batch);
            if (length > batch.Length - 2) return false;
            action(batch.Slice(2, length));
            batch = batch[(2 + length)..];
        }
        return true;
    }
}

/// <summary>Builds one batch in a reused buffer of at most one relay frame's plaintext.</summary>
public sealed class PacketBatchWriter(int capacity = NetChannel.MaxBatch)
{
    private readonly byte[] _buffer = new byte[capacity];
    private int _length;

    /// <summary>Packets in the batch since the last <see cref="Reset"/>.</summary>
    public int Count { get; private set; }

    public ReadOnlyMemory<byte> Written => _buffer.AsMemory(0, _length);

    public void Reset()
    {
        _length = 0;
        Count = 0;
    }

    /// <summary>Appends the packet; false, leaving the batch as it was, when it does not fit.</summary>
    public bool TryAdd(ReadOnlySpan<byte> packet)
    {
        if (packet.Length > ushort.MaxValue || _length + 2 + packet.Length > _buffer.Length) return false;
        BinaryPrimitives.WriteUInt16BigEndian(_buffer.AsSpan(_length), (ushort)packet.Length);
        packet.CopyTo(_buffer.AsSpan(_length + 2));
        _length += 2 + packet.Length;
        Count++;
        return true;
    }
}
