/*
 * Binds a ringing-call view model to this window and keeps it as ViewModel, then places the window
 * over its owner or in the screen centre.
 */
using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Calls;

namespace RDPConnManager.Wpf.Views.Calls;

/// <summary>A ringing call: answer, decline, or decline with a short message.</summary>
public partial class IncomingCallWindow : Window
{
    public IncomingCallWindow(IncomingCallViewModel vm, Window? owner)
    {
        InitializeComponent();
        ViewModel = this.Bind(vm);
        // An owner that is null or not yet loaded is not used; the window centres on the screen
        // instead.
        if (owner is { IsLoaded: true }) Owner = owner;
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    public IncomingCallViewModel ViewModel { get; }
}
