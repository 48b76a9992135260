/*
 * Hosts a Windows Media Player ActiveX control in Windows Forms through AxHost, using the fixed
 * class id, and turns its COM events into .NET events on WmpEventSink. IsAvailable checks that the
 * class both resolves and is registered. When the control creates or drops its sink, CreateSink
 * and DetachSink connect or disconnect the event sink through a connection-point cookie.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RDPConnManager.Rdp
{
    /// <summary>
    /// With no class interface, only IWmpEvents is exposed to COM for the connection point.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class WmpEventSink : IWmpEvents
    {
        public event Action<int>? StateChanged;
        public event Action? Failed;

        void IWmpEvents.PlayStateChange(int newState) => StateChanged?.Invoke(newState);
        /// <summary>
        /// Position changes are ignored.
        /// </summary>
        void IWmpEvents.PositionChange(double oldPosition, double newPosition) { }
        void IWmpEvents.Error() => Failed?.Invoke();
    }

    [ToolboxItem(false)]
    public sealed class WmpHost : AxHost
    {
        public const string ClsidWmp = "6BF52A52-394A-11D3-B153-00C04F79FAA6";
        public const int StateStopped = 1;
        public const int StatePaused = 2;
        public const int StatePlaying = 3;
        public const int StateMediaEnded = 8;
        public const int StateReady = 10;

        public WmpEventSink Sink { get; } = new WmpEventSink();

        private ConnectionPointCookie? _cookie;

        public WmpHost() : base(ClsidWmp) { }

        /// <summary>
        /// Fails with a localized error when the control has not been created.
        /// </summary>
        public object Ocx => GetOcx() ?? throw new InvalidOperationException(L.T("core.rdpSession.wmpMissing"));

        public static bool IsAvailable()
        {
            try
            {
                // Both checks must pass, and any exception counts as unavailable.
                return Type.GetTypeFromCLSID(new Guid(ClsidWmp), false) != null &&
                       Registry.ClassesRoot.OpenSubKey(@"CLSID\{6BF52A52-394A-11D3-B153-00C04F79FAA6}") != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected override void CreateSink()
        {
            try
            {
                // If the control is not created yet, no sink is attached and neither event fires.
                var ocx = GetOcx();
                if (ocx != null)
                    _cookie = new ConnectionPointCookie(ocx, Sink, typeof(IWmpEvents));
            }
            catch (Exception) { _cookie = null; }
        }

        protected override void DetachSink()
        {
            try { _cookie?.Disconnect(); }
            catch (Exception) { }
            // The cookie is cleared even when Disconnect throws, so a later CreateSink starts
            // fresh.
            _cookie = null;
        }
    }
}
