using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Messages;

namespace RDPConnManager.Wpf.Views.Messages;

/// <summary>
/// Panel contactos tipo flotante. Es una ventana hermana del chat que se
/// coloca a su lado (mensajería.md §38.2).
///
/// Se cierra al clickar fuera de él y del chat (más el Esc / clic en la X de
/// la propia cabecera), via <see cref="Window.Deactivated"/> +
/// <see cref="System.Windows.Threading.Dispatcher.BeginInvoke(Delegate, object[])"/>
/// para descartar el desenfoque transitorio de arrancar una transición.
///
/// <para>También se puede <b>acoplar</b> (<see cref="Docked"/>): el chat lleva
/// entonces el panel embebido a su derecha y no se cierra al desenfocar — el
/// botón de anclar de la cabecera alterna el modo y avisa a la ventana del chat
/// por <see cref="DockToggled"/>.</para>
/// </summary>
public partial class ContactsPanelWindow
{
    /// <summary>
    /// Anchura del panel. También la deducen el chat popup y el rail para casar
    /// su lado recto y su márgen derecho con el bloque de contactos que tienen
    /// al lado (<c>ChatPopupWindow.IsOverContactsPanel</c>,
    /// <c>MessagesNotifier.CollapseWidth</c>).
    /// </summary>
    public const double PanelWidth = 336;

    private readonly ContactsViewModel _vm;
    private bool _open;
    private bool _docked;
    private DateTime _hiddenAt;

    public ContactsPanelWindow(ContactsViewModel vm)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, vm);
        Width = PanelWidth;

        PreviewKeyDown += OnPreviewKeyDown;
        // Deferred with BeginInvoke so that by the time it runs, IsActive reflects where focus
        // actually landed; a transient loss of focus while a transition starts has already been
        // undone and does not close the panel.
        Deactivated += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (_open && !_docked && !IsActive)
            {
                // Focus moving to a chat window counts as staying inside; only a click outside
                // both the panel and the chat hides it.
                if (Application.Current.Windows.OfType<ChatPopupWindow>().Any(w => w.IsActive))
                    return;
                HidePanel();
            }
        });
    }

    public bool IsOpen => _open;

    /// <summary>
    /// Modo acoplado: embebido en el chat (lo gestiona el chat disponiéndolo),
    /// que no lo cierra al desenfocarse. El botón sólo alterna el modo — avisa
    /// de ello a su dueño por <see cref="DockToggled"/>.
    /// </summary>
    public bool Docked
    {
        get => _docked;
        set
        {
            _docked = value;
            PinButton.Content = value ? "\uE77A" : "\uE718"; // desanclar / anclar
            PinButton.ToolTip = L.T(value ? "main.contacts.unpinTip" : "main.contacts.pinTip");
        }
    }

    /// <summary>Pide alternar el modo acoplado del panel.</summary>
    public event Action<bool>? DockToggled;

    /// <summary>
    /// Acaba de cerrarse: el puntero que sigue sobre el botón no debe volver a
    /// abrirlo — sería un teletransporte a deshora. Se reanuda al salir y
    /// volver a entrar.
    /// </summary>
    public bool JustHidden => DateTime.UtcNow - _hiddenAt < TimeSpan.FromMilliseconds(400);

    public void ShowPanel(Rect bounds, Window reference, bool activate = true)
    {
        // Captured before setting _open so that a repeat call while open only re-places and
        // re-activates, without restarting the slide-in or activating the view model twice.
        var wasOpen = _open;
        _open = true;
        Place(bounds, reference);
        ShowActivated = activate;
        Show();
        if (activate)
        {
            Activate();
            SearchBox.Focus();
        }

        if (wasOpen) return;
        _vm.Activate();
        // With motion disabled, any slide still running is cleared and the content is snapped to X
        // = 0; otherwise a half-finished close animation could leave it offset.
        if (!Motion.Enabled)
        {
            Slide.BeginAnimation(TranslateTransform.XProperty, null);
            Slide.X = 0;
            return;
        }
        // Slides in from a full panel width to the right (336 → 0), decelerating.
        var open = new DoubleAnimation(PanelWidth, 0, Motion.Slow)
            { EasingFunction = Motion.Decelerate };
        Slide.BeginAnimation(TranslateTransform.XProperty, open);
    }

    /// <summary>
    /// Coloca el panel al lado del chat: su borde derecho se alinea con el de
    /// <paramref name="bounds"/>, arranca en su borde superior y cubre su alto,
    /// con 240 como mínimo.
    /// </summary>
    public void Place(Rect bounds, Window reference)
        => ChatDock.PlaceOnScreen(this, new Rect(
            bounds.Right - PanelWidth, bounds.Top,
            PanelWidth, Math.Max(240, bounds.Height)), reference);

    public void HidePanel()
    {
        if (!_open) return;
        _open = false;
        // Stamped before the events so JustHidden is already true for any PanelHidden handler; it
        // stays true for 400 ms after this point.
        _hiddenAt = DateTime.UtcNow;
        _vm.Deactivate();
        PanelHidden?.Invoke();
        // An invisible window has nothing to animate, so it is hidden straight away.
        if (!Motion.Enabled || !IsVisible)
        {
            Hide();
            return;
        }
        // Only a target is given, so the slide-out starts from the current X; a close during an
        // opening slide continues from where it is.
        var animation = new DoubleAnimation(PanelWidth, Motion.Normal)
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
        animation.Completed += (_, _) =>
        {
            // ShowPanel can run during the slide-out and set _open back to true; hiding here would
            // then close a panel that has just been reopened.
            if (!_open) Hide(); // no esconder una reapertura en curso
        };
        Slide.BeginAnimation(TranslateTransform.XProperty, animation);
    }

    /// <summary>El panel se ha cerrado.</summary>
    public event Action? PanelHidden;

    /// <summary>El puntero entra (<c>true</c>) o sale (<c>false</c>) del panel.</summary>
    public event Action<bool>? HoverChanged;

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        HoverChanged?.Invoke(true);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        HoverChanged?.Invoke(false);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Acoplado, además se pide desacoplar el panel.
        if (_docked) DockToggled?.Invoke(false);
        HidePanel();
    }

    private void PinButton_Click(object sender, RoutedEventArgs e) => DockToggled?.Invoke(!_docked);

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Escape)
        {
            // Escape is layered: first it clears the search, then a docked panel hands focus back
            // to its owner chat, and only a floating panel closes.
            if (_vm.SearchText.Length > 0) _vm.SearchText = "";
            else if (_docked) Owner?.Activate();
            else HidePanel();
            e.Handled = true;
            return;
        }

        // Ctrl+Shift+K, and only that exact combination, leaves the panel the same way without
        // clearing the search first.
        if (e.Key == Key.K && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            if (_docked) Owner?.Activate();
            else HidePanel();
            e.Handled = true;
        }
    }
}
