/*
 * Binds a CreateHubViewModel built from the host and exposes its Chosen value to the caller. After
 * load it moves keyboard focus to the first card in CardList.
 */
using System.Windows;
using System.Windows.Input;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Wizards;
using ViewBinding = RDPConnManager.Wpf.Services.ViewBinding;

namespace RDPConnManager.Wpf.Views.Wizards;

public partial class CreateHubWindow
{
    private readonly CreateHubViewModel _vm;

    public CreateHubWindow(IMainHost host)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind<CreateHubViewModel>(this, new CreateHubViewModel(host));
        // Deferred at Input priority so the card list has its items before focus is moved into it.
        Loaded += (_, _) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
            () => CardList.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)));
    }

    public string? Chosen => _vm.Chosen;
}
