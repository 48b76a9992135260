using System.Windows;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Tunnels;

namespace RDPConnManager.Wpf.Views.Tunnels;

/// <summary>
/// Shows how to set up an agent for a client — a small window rather than
/// an inline section so the commands can be copied and read without crowding the editor.
/// </summary>
public partial class AgentInstallWindow : Window
{
    public AgentInstallWindow(AgentEnrollment enrollment, string clientName, ApiConnectionStore? api = null)
    {
        InitializeComponent();
        // The returned view-model is not kept; the window needs it only through its binding.
        ViewBinding.Bind(this, new AgentInstallViewModel(enrollment, clientName, api));
    }
}
