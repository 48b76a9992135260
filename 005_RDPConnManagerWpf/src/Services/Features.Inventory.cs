using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.RemoteTools;

namespace RDPConnManager.Wpf.Services;

public static partial class Features
{
    /// <summary>How one inventory collection ended.</summary>
    public enum InventoryRunResult
    {
        Saved,
        Failed,
        /// <summary>Not run: another collection of the node was already under way, or the
        /// operator refused the connection secrets.</summary>
        Skipped,
    }

    /// <summary>
    /// Collects a node's inventory over WinRM (system, programs, backups) and saves it, one run per
    /// node at a time. A failure is recorded with the node. <paramref name="silent"/> keeps the
    /// status bar and the operator's questions out of it; <paramref name="userInitiated"/> lets a
    /// silent run still ask about an untrusted certificate or TrustedHosts.
    /// </summary>
    public static async Task<InventoryRunResult> CollectInventoryAsync(IMainHost host, ConnectionNode? node,
        bool silent = true, bool userInitiated = false)
    {
        if (node is null || node.IsFolder || !InventoryRunning.Add(node.Id))
            return InventoryRunResult.Skipped;
        try
        {
            var session = RemoteToolsSession.Create(host, node, out var error);
            if (session is null)
            {
                // No error text means the operator refused the secrets prompt: nothing to record.
                if (error is null) return InventoryRunResult.Skipped;
                await Task.Run(() => RemoteToolsData.ReportFailure(host, node, error));
                if (!silent) host.SetStatus(L.F("remote.features.inventoryFailed", ("name", node.Name), ("error", error)));
                return InventoryRunResult.Failed;
            }

            await using (session)
            {
                if (!silent || userInitiated)
                {
                    session.ConfirmInsecureCertificate = message =>
                        Dialogs.Ask(host.Owner, L.F("remote.features.certQuestion", ("name", node.Name), ("message", message)),
                            L.T("remote.tools.certTitle"), destructive: true, DialogKind.Warning);
                    session.ConfirmTrustedHosts = message =>
                        Dialogs.Ask(host.Owner, L.F("remote.features.trustedHostsQuestion", ("message", message),
                            ("entry", TrustedHostsSetup.Entry)), "WinRM – TrustedHosts");
                }
                if (!silent) host.SetStatus(L.F("remote.features.inventoryRunning", ("name", node.Name)));
                try
                {
                    var json = await session.RunAsync(RemoteScripts.Inventory(includePrograms: true),
                        CancellationToken.None, TimeSpan.FromMinutes(4));
                    var data = InventoryData.Parse(json);
                    await BackupScripts.AddBackupsAsync(session, data, CancellationToken.None);
                    await Task.Run(() => RemoteToolsData.SaveInventory(host, node, data));
                    if (!silent) host.SetStatus(L.F("remote.features.inventorySaved", ("name", node.Name)));
                    return InventoryRunResult.Saved;
                }
                catch (Exception ex)
                {
                    var text = session.Explain(RemoteToolsData.Friendly(ex));
                    await Task.Run(() => RemoteToolsData.ReportFailure(host, node, text));
                    if (!silent) host.SetStatus(L.F("remote.features.inventoryFailed", ("name", node.Name), ("error", text)));
                    return InventoryRunResult.Failed;
                }
            }
        }
        finally
        {
            InventoryRunning.Remove(node.Id);
        }
    }
}
