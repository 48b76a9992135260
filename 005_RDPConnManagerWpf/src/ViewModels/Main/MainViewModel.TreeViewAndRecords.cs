/*
 * Supports the main window's tree of connection nodes and the small records its menus use.
 * Switching the admin view-all mode updates the shared access filter, recomputes access over
 * `_tree`, and then rebuilds the tree, so visibility changes take effect before anything is
 * redrawn. Tree actions read the shared `_tree`, `_items` and `_access` state: copying a node's
 * link, expanding or collapsing branches, resolving typed input to a node, and turning nodes into
 * quick-menu entries. The wizard commands are enabled only while wizard access is allowed for
 * `_db`.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using RDPConnManager.Core;
using RDPConnManager.Data;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Link;
using RDPConnManager.Stations;
using RDPConnManager.Stations.Media;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.RemoteTools;
using RDPConnManager.Wpf.ViewModels.Wizards;
using RDPConnManager.Wpf.ViewModels.Common;
using Microsoft.Win32;

namespace RDPConnManager.Wpf.ViewModels.Main;

public sealed partial class MainViewModel : WindowViewModel
{
    private static readonly System.Windows.Media.Brush KnowledgeBrush = NodeVisuals.Themed(NodeVisuals.BrushOf(14, 116, 144));

    public static readonly TimeSpan UpdateRecheck = TimeSpan.FromHours(1);
    public static readonly TimeSpan UpdateRetry = TimeSpan.FromMinutes(2);

    private static readonly TimeSpan FavoritesPushDelay = TimeSpan.FromSeconds(1.5);
    private static readonly TimeSpan FavoritesRetryDelay = TimeSpan.FromMinutes(1);

    private static readonly System.Windows.Media.Brush ContentBrush = NodeVisuals.Themed(NodeVisuals.BrushOf(15, 118, 110));
    private static readonly System.Windows.Media.Brush CredentialBrush = NodeVisuals.Themed(NodeVisuals.BrushOf(180, 83, 9));

    private void SetAdminShowAll(bool showAll)
    {
        // Access is recomputed before the rebuild because the rebuild should reflect the new
        // view-all setting; the current selection's id is passed along to the rebuild.
        _adminShowAll = showAll;
        _access.ShowAll = showAll;
        _access.Recompute(_tree);
        RebuildTree(SelectedNode?.Id);
        OnPropertyChanged(nameof(AdminShowAll));
        SetStatus(showAll ? L.T("main.tree.viewAll") : L.T("main.tree.viewOwn"));
    }

    /// <summary>Opens the history report for the given node.</summary>
    public void ShowNodeHistory(ConnectionNode node)
    {
        // Pending notes are flushed before the history report opens, and the report is keyed as
        // "node:" plus the node id.
        FlushNotes();
        Open("reports.history", node, "node:" + node.Id);
    }

    private void CopyLink(ConnectionNode? node)
    {
        if (node == null) return;
        // Client is tested first, so a node that is both a client and a folder gets the client
        // link; nodes that are neither get the connect link.
        var link = node.IsClient ? AppLink.ClientLink(node.Id)
            : node.IsFolder ? AppLink.NodeLink(node.Id)
            : AppLink.ConnectLink(node.Id);
        SecretClipboard.SetText(link);
        // The status text differs only by whether the link scheme is registered; both variants
        // show the copied link.
        SetStatus(AppLink.IsRegistered()
            ? L.F("main.tree.linkCopied", ("link", link))
            : L.F("main.tree.linkCopiedRegister", ("link", link)));
    }

    public ICommand ExpandAllCommand => _expandAllCommand ??= new RelayCommand(() => SetAllExpanded(true));
    public ICommand CollapseAllCommand => _collapseAllCommand ??= new RelayCommand(() => SetAllExpanded(false));

    /// <summary>Expands or collapses all branches.</summary>
    public void SetAllExpanded(bool expand)
    {
        foreach (var item in _items.Values)
        {
            // Only items that have children are touched, so leaves keep whatever expansion state
            // they had.
            if (item.Children.Count > 0)
                item.IsExpanded = expand;
        }
    }

    public bool CanUseWizards => WizardAccess.Allowed(_db);

    public ICommand NewHubCommand => _newHubCommand ??=
        new RelayCommand(() => Open("wizards.hub", SelectedNode), () => CanUseWizards);

    public ICommand NewClientWizardCommand => _newClientWizardCommand ??=
        new RelayCommand(() => Open("wizards.client", SelectedNode), () => CanUseWizards);

    public ICommand NewConnectionWizardCommand => _newConnectionWizardCommand ??=
        new RelayCommand(() => Open("wizards.connection", SelectedNode), () => CanUseWizards);

    /// <summary>
    /// The user and offboarding wizards also require `IsShared`, unlike the hub, client and
    /// connection wizards.
    /// </summary>
    public ICommand NewUserWizardCommand => _newUserWizardCommand ??=
        new RelayCommand(() => Open("wizards.user"), () => CanUseWizards && IsShared);

    public ICommand OffboardWizardCommand => _offboardWizardCommand ??=
        new RelayCommand(() => Open("wizards.offboard"), () => CanUseWizards && IsShared);

    /// <summary>
    /// True only with no search text and a tree holding zero nodes, so a filtered-empty tree does
    /// not show the start panel.
    /// </summary>
    public bool TreeStartVisible => CanUseWizards && TreeEmptyVisible
        && SearchText.Length == 0 && _tree.Nodes.Count == 0;

    /// <summary>
    /// Sort key for tunnel rows: Down 0, Connecting 1, Up 2, and any other state 3, which
    /// puts unknown states last.
    /// </summary>
    internal static int TunnelStateOrder(TunnelState s)
    {
        int order;
        switch (s)
        {
            case TunnelState.Down:
                order = 0;
                break;
            case TunnelState.Connecting:
                order = 1;
                break;
            case TunnelState.Up:
                order = 2;
                break;
            default:
                order = 3;
                break;
        }
        return order;
    }

    /// <summary>
    /// An entry counts as a favorite item only when it is marked as an item and also carries a
    /// node.
    /// </summary>
    internal static bool IsFavoriteItem(FavoriteRow row) => row is { IsItem: true, Node: not null };

    /// <summary>
    /// A node is connectable when it is not a folder, has a non-blank host, and the access filter
    /// grants it.
    /// </summary>
    private bool IsConnectable(ConnectionNode n) =>
        !n.IsFolder && !string.IsNullOrWhiteSpace(n.Host) && _access.HasAccess(n);

    public sealed record TunnelRow(string Name, string Detail, TunnelState State);

    /// <summary>
    /// Runs each restore action in list order when disposed, then clears the list so a second
    /// Dispose runs nothing.
    /// </summary>
    private sealed class SecretsScope : IDisposable
    {
        private readonly List<Action> _restore;

        public SecretsScope(List<Action> restore)
        {
            _restore = restore;
        }

        public void Dispose()
        {
            foreach (var action in _restore)
                action();
            _restore.Clear();
        }
    }

    /// <summary>
    /// Changes when a remote-tools inventory is saved. It is deliberately process-wide
    /// (not per view model).
    /// </summary>
    private static class InventoryGeneration
    {
        private static int _value;

        static InventoryGeneration()
        {
            // The subscription is made once per process in the static constructor; Interlocked
            // keeps increments from being lost if saves are raised on several threads.
            RemoteToolsData.InventorySaved += _ => Interlocked.Increment(ref _value);
        }

        public static int Value => Volatile.Read(ref _value);
    }

    public sealed record FavoriteMenuGroup(
        string Name,
        IReadOnlyList<QuickEntry> Entries);

    private static readonly TimeSpan InventoryCacheTime = TimeSpan.FromMinutes(2);

    public sealed record QuickEntry(string Header, string ToolTip, Action Open);

    /// <summary>Resolves a typed id, client name or tax id in one step.</summary>
    private ConnectionNode? ResolveNode(string v) =>
        _tree.Get(v) ?? _tree.Nodes.Values.FirstOrDefault(n => n.IsClient
            && (string.Equals(n.Name, v, StringComparison.CurrentCultureIgnoreCase)
                || (n.Client.TaxId?.Replace("-", "") == v.Replace("-", "") && v.Length > 0)));

    private QuickEntry ToQuickEntry(ConnectionNode node)
    {
        // The header appends the client name in parentheses only when the owning client is a
        // different node; the tooltip is the tree path with the host on a second line; opening
        // selects folders in the tree and connects anything else.
        var client = ClientOf(node);
        return new QuickEntry(
            node.Name + (client != null && !ReferenceEquals(client, node) ? "   (" + client.Name + ")" : ""),
            _tree.PathOf(node) + (node.Host != null ? "\n" + node.Host : ""),
            () => { if (node.IsFolder) SelectInTree(node.Id); else Connect(node); });
    }

    public sealed record TabMenuState(bool IsSession, bool RecordEnabled, bool Recording);

    public sealed record StationMenuState(
        bool Enrolled,
        bool Online,
        bool CanEdit,
        StationAccessMode Mode);
}
