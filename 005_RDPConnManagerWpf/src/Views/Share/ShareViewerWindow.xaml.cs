using System.Windows;
using System.Windows.Input;
using System.Runtime.InteropServices;

using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Share;
using RDPConnManager.Wpf.ViewModels.Share;

using InputKey = System.Windows.Input.Key;

namespace RDPConnManager.Wpf.Views.Share;

/// <summary>Ventana del invitado: la pantalla compartida. Con control, el raton y el teclado se
/// reenvian a la sesion; sin el, el teclado no se envia.</summary>
public partial class ShareViewerWindow : Window
{
    private readonly ShareViewerViewModel _vm;

    public ShareViewerWindow(ShareViewerSession session)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new ShareViewerViewModel(session));

        ScreenImage.MouseMove += (_, e) => _vm.MouseMoved(X(e), Y(e));
        ScreenImage.MouseLeave += (_, _) => _vm.MouseLeft();
        ScreenImage.MouseDown += (_, e) =>
        {
            // Focus moves to the image so key events reach this window after a click.
            ScreenImage.Focus();
            if (_vm.MouseButton(true, Button(e.ChangedButton), X(e), Y(e)))
            {
                // Capture keeps the drag going to the remote side even when the cursor leaves the
                // image.
                ScreenImage.CaptureMouse();
                e.Handled = true;
            }
        };
        ScreenImage.MouseUp += (_, e) =>
        {
            if (_vm.MouseButton(false, Button(e.ChangedButton), X(e), Y(e))) e.Handled = true;
            // Capture is released only once both left and right buttons are up, so a drag with
            // both buttons held isn't cut off.
            if (Mouse.LeftButton == MouseButtonState.Released && Mouse.RightButton == MouseButtonState.Released)
                ScreenImage.ReleaseMouseCapture();
        };
        ScreenImage.MouseWheel += (_, e) => e.Handled = _vm.MouseWheel(e.Delta, X(e), Y(e));

        PreviewKeyDown += (_, e) => e.Handled = Key(e, up: false);
        PreviewKeyUp += (_, e) => e.Handled = Key(e, up: true);
        // Al perder el foco, suelta las teclas que siguen pulsadas en el remoto.
        Deactivated += (_, _) => ReleaseKeys();
        // Focus moving to a child inside this window does not count as losing focus.
        LostKeyboardFocus += (_, e) => { if (!IsKeyboardFocusWithin) ReleaseKeys(); };
    }

    // Teclas pulsadas, para soltarlas al perder el foco.
    private readonly HashSet<(int Vk, int Sc, bool Ext)> _pressed = [];

    private void ReleaseKeys()
    {
        // Iterates over a copy, so the set being emptied after the loop does not affect the
        // iteration.
        foreach (var (vk, sc, ext) in _pressed.ToList()) _vm.Key(vk, sc, ext, true);
        _pressed.Clear();
    }

    /// <summary>
    /// Positions are truncated to whole DIPs relative to the image.
    /// </summary>
    private int X(System.Windows.Input.MouseEventArgs e) => (int)e.GetPosition(ScreenImage).X;
    private int Y(System.Windows.Input.MouseEventArgs e) => (int)e.GetPosition(ScreenImage).Y;

    /// <summary>
    /// Buttons are mapped to 1 left, 2 right and 3 middle; X buttons fall back to left.
    /// </summary>
    private static byte Button(MouseButton button) => button switch
    {
        MouseButton.Right => 2,
        MouseButton.Middle => 3,
        _ => 1,
    };

    private bool Key(System.Windows.Input.KeyEventArgs e, bool up)
    {
        // Without control, keys are not handled and so keep their normal local effect.
        if (!_vm.HasControl) return false;
        // Teclas de sistema (Alt, F10) llegan como Key.System con el real en SystemKey, y el IME como
        // ImeProcessedKey.
        var key = e.Key == InputKey.System ? e.SystemKey : e.Key == InputKey.ImeProcessed ? e.ImeProcessedKey : e.Key;
        var vk = KeyInterop.VirtualKeyFromKey(key);
        // Keys with no virtual-key code are not sent and keep their local effect.
        if (vk == 0) return false;
        var sc = (int)MapVirtualKey((uint)vk, MapvkVkToVsc);
        // Teclas extendidas (flechas, bloque de edicion, Impr Pant, Windows/Menu, Bloq Num, / del
        // teclado numerico, Ctrl y Alt derechos).
        var extended = key is InputKey.Left or InputKey.Right or InputKey.Up or InputKey.Down
            or InputKey.Insert or InputKey.Delete or InputKey.Home or InputKey.End
            or InputKey.Prior or InputKey.Next or InputKey.Snapshot
            or InputKey.RightCtrl or InputKey.RightAlt
            or InputKey.LWin or InputKey.RWin or InputKey.Apps
            or InputKey.NumLock or InputKey.Divide;
        // The set is tracked before sending, so a key is still released later even if the send
        // fails.
        if (up) _pressed.Remove((vk, sc, extended)); else _pressed.Add((vk, sc, extended));
        return _vm.Key(vk, sc, extended, up);
    }

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint code, uint mapType);
    private const uint MapvkVkToVsc = 0;
}
