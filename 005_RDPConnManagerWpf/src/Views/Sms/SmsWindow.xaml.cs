using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Sms;

namespace RDPConnManager.Wpf.Views.Sms;

/// <summary>Ventana de mensajes SMS. Enlaza el modelo recibido y, al mostrarse un mensaje nuevo,
/// lleva la lista de mensajes al principio.</summary>
public partial class SmsWindow : Window
{
    public SmsWindow(SmsViewModel model)
    {
        InitializeComponent();
        Model = ViewBinding.Bind(this, model);
        // Newest messages appear at the top of the list, so the scroll goes back there when one is
        // shown.
        Model.NewMessageShown += () => MessagesScroll.ScrollToTop();
    }

    public SmsViewModel Model { get; }
}
