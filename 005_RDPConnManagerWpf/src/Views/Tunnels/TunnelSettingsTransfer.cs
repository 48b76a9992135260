using System.IO;
using System.Windows;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Tunnels;

namespace RDPConnManager.Wpf.Views.Tunnels;

/// <summary>Tunnel definitions to and from a file (<see cref="TunnelExportFile"/>, no secrets), for
/// moving a tunnel catalogue between installations.</summary>
internal static class TunnelSettingsTransfer
{
    private const string Filter = "JSON (*.json)|*.json";

    /// <summary>Writes the tunnels of <paramref name="rows"/> (or only those in <paramref name="onlyIds"/>) to a file the user picks.</summary>
    public static void Export(Window owner, ApiConnectionStore api, NodeTree tree, IReadOnlyList<TunnelStatus> rows,
        IReadOnlyCollection<string>? onlyIds = null)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = Filter, FileName = "tunnels.json" };
        if (!TunnelFileDialogs.Show(dialog, owner)) return;
        try
        {
            var gateways = api.GetGateways().ToDictionary(g => g.Gateway.Id, g => g.Gateway.Name);
            var file = new TunnelExportFile
            {
                AppVersion = Versions.CurrentText,
                Tunnels = rows.Select(r => r.Tunnel)
                    .Where(t => onlyIds is null || onlyIds.Contains(t.Id))
                    .Select(t => TunnelExportEntry.From(t,
                        tree.Get(t.NodeId) is { } node ? tree.PathOf(node) : t.NodeName ?? "",
                        t.GatewayId is { } id && gateways.TryGetValue(id, out var name) ? name : ""))
                    .ToList(),
            };
            File.WriteAllText(dialog.FileName, file.ToJson());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or System.Net.Http.HttpRequestException)
        {
            Dialogs.Error(owner, ex.Message, L.T("tunnels.panel.dialogTitle"));
        }
    }

    /// <summary>Reads a file the user picks and shows the import plan; true when something was imported.</summary>
    public static bool Import(Window owner, ApiConnectionStore api, NodeTree tree, IReadOnlyList<TunnelStatus> rows)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = Filter };
        if (!TunnelFileDialogs.Show(dialog, owner)) return false;
        TunnelExportFile file;
        List<GatewayDefinition> gateways;
        try
        {
            file = TunnelExportFile.Parse(File.ReadAllText(dialog.FileName));
            gateways = api.GetGateways().Select(g => g.Gateway).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or System.Text.Json.JsonException or System.Net.Http.HttpRequestException)
        {
            Dialogs.Error(owner, ex.Message, L.T("tunnels.panel.dialogTitle"));
            return false;
        }
        var model = new TunnelImportViewModel(api, tree, rows, file, gateways, Path.GetFileName(dialog.FileName));
        new TunnelImportWindow(model) { Owner = Dialogs.Owner(owner) }.ShowDialog();
        return model.Changed;
    }
}
