/*
 * Adds a nested record to the partial main view model that holds one fixed snapshot of boolean
 * flags and header strings for the tree menu, grouped in one value.
 */
using RDPConnManager.Models;
using RDPConnManager.Wpf.Localization;

namespace RDPConnManager.Wpf.ViewModels.Main;

public sealed partial class MainViewModel
{
    /// <summary>
    /// As a positional record, its properties are init-only and equality compares every field by
    /// value. Adding, removing or reordering a parameter changes the constructor and breaks every
    /// positional construction.
    /// </summary>
    public sealed record TreeMenuState(
        bool Connect,
        bool ConnectEnabled,
        bool OpenInBrowser,
        bool ConnectAll,
        bool ConnectAllEnabled,
        bool Card,
        bool CardBold,
        bool WhoIsConnected,
        bool Shadow,
        bool ShadowEnabled,
        bool RequestAccess,
        bool Tunnel,
        string TunnelHeader,
        bool TunnelConnectEnabled,
        string TunnelConnectHeader,
        bool TunnelDisconnect,
        bool TunnelDisconnectEnabled,
        bool TunnelEdit,
        bool TunnelConfigured,
        bool Agent,
        bool HistoryEnabled,
        bool Favorite,
        string FavoriteHeader,
        bool IsFavorite,
        bool CopyLink,
        bool Groups,
        bool NotesEnabled,
        bool IconColorEnabled,
        bool MakeClient,
        bool MakeClientEnabled,
        bool AddClientEnabled,
        bool AddInsideEnabled,
        bool DuplicateEnabled,
        bool ApplySettings,
        bool ApplySettingsEnabled,
        bool ApplyClientEnabled,
        bool RenameEnabled,
        bool DeleteEnabled);
}
