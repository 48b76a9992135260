using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RDPConnManager.Network
{
    /// <summary>Adapter/interfejs wirtualny (Wintun): RDPConnManager.</summary>
    internal sealed class WintunInterface : IPacketInterface
    {
        /// <summary>Stały GUID adaptera.</summary>
        private static readonly Guid AdapterGuid = new("5c2c8a8e-3b1f-4d5e-9a0b-52434d4e4554");

        public const string AdapterName = "RDPConnManager";
        /// <summary>
        /// 0x400000 = 4 * 1024 * 1024 bytes per ring.
        /// </summary>
        private const uint RingCapacity = 0x400000; // 4 MiB
        private const int ErrorNoMoreItems = 259;
        private const int ErrorHandleEof = 38;

        private nint _adapter;
        private nint _session;
        private readonly nint _readEvent;
        private readonly object _sync = new();
        private int _readers;

        /// <summary>LUID adaptera.</summary>
        public ulong Luid { get; }

        private WintunInterface(nint adapter, nint session, ulong luid)
        {
            _adapter = adapter;
            _session = session;
            // The event handle belongs to the session and is not closed separately; it becomes
            // invalid once the session ends in Dispose.
            _readEvent = Wintun.WintunGetReadWaitEvent(session);
            Luid = luid;
        }

        /// <summary>Otwiera istniejący adapter, a gdy go nie ma – zakłada nowy i uruchamia sesję.</summary>
        public static WintunInterface Open()
        {
            var guid = AdapterGuid;
            var adapter = Wintun.WintunOpenAdapter(AdapterName);
            // Opening first reuses an adapter left by an earlier run; the fixed GUID is used only
            // when creating.
            if (adapter == nint.Zero) adapter = Wintun.WintunCreateAdapter(AdapterName, AdapterName, ref guid);
            if (adapter == nint.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            var session = Wintun.WintunStartSession(adapter, RingCapacity);
            if (session == nint.Zero)
            {
                // Read before CloseAdapter, which may overwrite the last error.
                var error = Marshal.GetLastWin32Error();
                Wintun.WintunCloseAdapter(adapter);
                throw new Win32Exception(error);
            }
            // The LUID is fetched once here and stays fixed for this instance.
            Wintun.WintunGetAdapterLUID(adapter, out var luid);
            return new WintunInterface(adapter, session, luid);
        }

        public int Read(byte[] buffer, int timeoutMs)
        {
            nint session;
            // The handle copy and the reader count are taken under the lock, so a blocking wait does
            // not hold up Write; Dispose ends the session only once no reader is left inside.
            lock (_sync) { session = _session; if (session != nint.Zero) _readers++; }
            if (session == nint.Zero) return -1;
            try
            {
                var packet = Wintun.WintunReceivePacket(session, out var size);
                if (packet == nint.Zero)
                {
                    var error = Marshal.GetLastWin32Error();
                    // No packet queued: waits on the read event at least 1 ms, then returns 0 so the
                    // caller loops again.
                    if (error == ErrorNoMoreItems) { Wintun.WaitForSingleObject(_readEvent, (uint)Math.Max(1, timeoutMs)); return 0; }
                    if (error == ErrorHandleEof) return -1;
                    // Any other error is reported as a timeout, not as the end of the interface.
                    return 0;
                }
                try
                {
                    // Longer packets are truncated to the buffer without notice; a 2000-byte packet in
                    // a 1500-byte buffer returns 1500.
                    var length = (int)Math.Min(size, (uint)buffer.Length);
                    Marshal.Copy(packet, buffer, 0, length);
                    return length;
                }
                finally { Wintun.WintunReleaseReceivePacket(session, packet); }
            }
            finally { lock (_sync) { _readers--; Monitor.PulseAll(_sync); } }
        }

        public unsafe void Write(ReadOnlySpan<byte> packet)
        {
            lock (_sync)
            {
                // An empty packet is dropped, because a zero-size allocation would fail anyway.
                if (_session == nint.Zero || packet.Length == 0) return;
                var buffer = Wintun.WintunAllocateSendPacket(_session, (uint)packet.Length);
                if (buffer == nint.Zero) return; // pełny bufor/zakończona sesja: pakiet po prostu przepada
                packet.CopyTo(new Span<byte>((void*)buffer, packet.Length));
                Wintun.WintunSendPacket(_session, buffer);
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                // The handles are zeroed first, so new reads and writes stop and repeated Dispose calls
                // are harmless; the session ends once no reader is left in Read, then the adapter closes.
                var session = _session; var adapter = _adapter;
                _session = _adapter = nint.Zero;
                while (_readers > 0) Monitor.Wait(_sync);
                if (session != nint.Zero) Wintun.WintunEndSession(session);
                if (adapter != nint.Zero) Wintun.WintunCloseAdapter(adapter);
            }
        }
    }
}
