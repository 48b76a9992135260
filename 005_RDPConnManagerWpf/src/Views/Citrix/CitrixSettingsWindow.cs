using System.Windows;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Citrix;
using Vm = RDPConnManager.Wpf.ViewModels.Citrix.CitrixSettingsViewModel;

namespace RDPConnManager.Wpf.Views.Citrix;

/// <summary>
/// Per-connection Citrix Workspace settings for a Citrix node. Editing depends on the host's
/// access rules; saving goes through the host.
/// </summary>
public partial class CitrixSettingsWindow
{
    public CitrixSettingsWindow(IMainHost host, ConnectionNode node)
    {
        InitializeComponent();
        // Edit rights are worked out once at open; changes while the dialog is up are not seen.
        this.Bind(new Vm(node, host.Db.Crypto, host.SaveNode, host.Access.CanEdit(node)));
    }

    /// <summary>Command-seam opener.</summary>
    public static void Open(FeatureContext ctx)
    {
        // Folders and nodes of any other protocol are ignored, so this is safe to wire to a
        // generic command.
        if (ctx.Node is null || ctx.Node.IsFolder || ctx.Node.Settings.Protocol != ConnectionProtocol.Citrix)
            return;
        new CitrixSettingsWindow(ctx.Host, ctx.Node) { Owner = ctx.Owner }.ShowDialog();
    }
}
