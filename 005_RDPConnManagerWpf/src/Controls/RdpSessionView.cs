/*
 * Embeds a Windows Forms RDP session control in a WPF grid through an interop host, and starts its
 * connection only after the host has loaded, queuing the connect call at background dispatcher
 * priority.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using RDPConnManager.Rdp;

namespace RDPConnManager.Wpf.Controls;

public sealed class RdpSessionView : Grid
{
    private readonly WindowsFormsHost _host;
    public RdpSessionControl Session { get; }
    public RdpSessionView()
    {
        Session = new RdpSessionControl { Dock = System.Windows.Forms.DockStyle.Fill };
        _host = new WindowsFormsHost { Child = Session };
        Children.Add(_host);
    }
    public void ConnectWhenReady(RdpConnectInfo info)
    {
        if (_host.IsLoaded)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => Session.Connect(info));
            return;
        }
        // Declared before it is assigned so the lambda can unsubscribe itself; it runs only on the
        // first Loaded, so later reloads do not connect again.
        RoutedEventHandler handler = null!;
        handler = (_, _) =>
        {
            _host.Loaded -= handler;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => Session.Connect(info));
        };
        _host.Loaded += handler;
    }
}
