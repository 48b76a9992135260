using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Messages;

namespace RDPConnManager.Wpf.Views.Messages;

/// <summary>
/// Cara colapsada del panel de contactos (mensajería.md §37.9): un control
/// embebido en la lateral del chat que enseña la cabecera
/// (<see cref="ContactsViewModel.CollapsedTitle"/>) y la lista de contactos.
///
/// Su hover realimenta al peek del chat (métodos.md §99) por
/// <see cref="HoverChanged"/>.
/// Clic en la cabecera del raíl o en la lista: pide abrir la conversación
/// (lo resuelve el chat).
/// </summary>
public partial class ContactsRail
{
    /// <summary>
    /// The DataContext is set directly, not through ViewBinding.Bind, so the view model is not kept
    /// here.
    /// </summary>
    public ContactsRail(ContactsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // The events are raised on every enter and leave, even with no subscribers attached.
        MouseEnter += (_, _) => HoverChanged?.Invoke(true);
        MouseLeave += (_, _) => HoverChanged?.Invoke(false);
    }

    /// <summary>El puntero entra (<c>true</c>) o sale (<c>false</c>) del raíl.</summary>
    public event Action<bool>? HoverChanged;

    /// <summary>Pide abrir la conversación en curso con un clic sobre el raíl.</summary>
    public event Action? HeadClicked;

    /// <summary>
    /// Both the header and the whole list body are wired to this one handler, so either click
    /// raises the same request.
    /// </summary>
    private void HeadButton_Click(object sender, RoutedEventArgs e) => HeadClicked?.Invoke();
}
