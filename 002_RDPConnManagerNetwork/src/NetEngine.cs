/*
 * Moves IPv4 packets between a local packet interface and a set of attachments. A background
 * thread reads packets sent by the technician address and queues each on the outbound channel of
 * the attachment whose route prefix best matches the destination. Deliver writes inbound packets
 * back to the interface, but only those addressed to the technician and coming from one of that
 * attachment's routes. The attachment list is replaced as a whole under a lock and read without
 * one.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using RDPConnManager.Link.ClientNet;

namespace RDPConnManager.Network;

public sealed class EngineAttachment
{
    public EngineAttachment(string id, IEnumerable<System.Net.IPNetwork> routes, int queue = 1024)
    {
        Id = id;
        Routes = routes.Select(ClientNetMap.Range.Of).ToArray();
        // The bounded channel has no full mode set, so TryWrite in ReadLoop fails when it is full
        // and the packet is counted in Dropped. The single reader is the link's send loop.
        Outbound = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(queue) { SingleReader = true });
        LastActivity = DateTime.UtcNow;
    }

    public string Id { get; }
    public ClientNetMap.Range[] Routes { get; }
    public Channel<byte[]> Outbound { get; }

    /// <summary>
    /// These are fields, not properties, so that Interlocked can update them by reference.
    /// </summary>
    public long Dropped, BytesUp, BytesDown;
    public DateTime LastActivity;
}

public sealed class NetEngine : IDisposable
{
    private readonly IPacketInterface _interface;
    private readonly Thread _reader;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Add and Remove build a new array under the lock. Route and Count read one volatile snapshot,
    /// which is never changed in place.
    /// </summary>
    private volatile EngineAttachment[] _attachments = Array.Empty<EngineAttachment>();
    private readonly object _sync = new();
    private uint _technician;

    public long Unrouted;

    public NetEngine(IPacketInterface packetInterface, uint technician)
    {
        _interface = packetInterface;
        _technician = technician;
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "RDPConnManager Network – karta" };
        _reader.Start();
    }

    public uint Technician
    {
        get => Volatile.Read(ref _technician);
        set => Volatile.Write(ref _technician, value);
    }

    /// <summary>
    /// An existing attachment with the same Id is replaced, and the new one goes to the end.
    /// </summary>
    public void Add(EngineAttachment attachment)
    {
        lock (_sync)
            _attachments = _attachments.Where(a => a.Id != attachment.Id).Append(attachment).ToArray();
    }

    public void Remove(string id)
    {
        lock (_sync)
            _attachments = _attachments.Where(a => a.Id != id).ToArray();
    }

    public int Count => _attachments.Length;

    public EngineAttachment? Route(uint destination)
    {
        EngineAttachment? best = null;
        int bestPrefix = -1;
        foreach (var attachment in _attachments)
            foreach (var range in attachment.Routes)
                if (range.Contains(destination) && range.Prefix > bestPrefix)
                {
                    best = attachment;
                    bestPrefix = range.Prefix;
                }

        return best;
    }

    /// <summary>
    /// Drops packets that fail to parse, are not addressed to the technician, or come from a source
    /// outside this attachment's routes.
    /// </summary>
    public bool Deliver(EngineAttachment attachment, ReadOnlySpan<byte> packet)
    {
        if (!IpPacket.TryParse(packet, out uint source, out uint destination, out _)
            || destination != Technician
            || !ClientNetMap.Contains(attachment.Routes, source))
        {
            Interlocked.Increment(ref attachment.Dropped);
            return false;
        }

        Interlocked.Add(ref attachment.BytesDown, packet.Length);
        attachment.LastActivity = DateTime.UtcNow;
        _interface.Write(packet);
        return true;
    }

    private void ReadLoop()
    {
        var buffer = new byte[65536];
        while (!_stop.IsCancellationRequested)
        {
            int length;
            try
            {
                // A length of 0 means nothing was read within the 250 timeout, so the loop checks
                // the stop flag again. A negative length or one of the listed exceptions ends the
                // thread.
                length = _interface.Read(buffer, 250);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
            {
                break;
            }

            if (length < 0)
                break;
            if (length == 0)
                continue;

            var packet = buffer.AsSpan(0, length);
            if (!IpPacket.TryParse(packet, out uint source, out uint destination, out _)
                || source != Technician)
            {
                Interlocked.Increment(ref Unrouted);
                continue;
            }

            var owner = Route(destination);
            if (owner is null)
            {
                Interlocked.Increment(ref Unrouted);
                continue;
            }

            // The buffer is reused on the next read, so the channel gets a copy.
            if (!owner.Outbound.Writer.TryWrite(packet.ToArray()))
                Interlocked.Increment(ref owner.Dropped);
            else
            {
                Interlocked.Add(ref owner.BytesUp, length);
                owner.LastActivity = DateTime.UtcNow;
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Joining the reader thread from itself would wait on itself, so that join is skipped.
        if (!ReferenceEquals(Thread.CurrentThread, _reader))
            _reader.Join(TimeSpan.FromSeconds(3));
    }
}
