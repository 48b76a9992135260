using System;
using System.Collections.Generic;
using System.Windows;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Rdp;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Stan i możliwości <b>okna głównego</b> (<c>Views.MainWindow</c>) dostępne dla podokien —
/// dzięki temu nie muszą znać konkretnej klasy okna.
/// </summary>
public interface IMainHost
{
    Window Owner { get; }
    DatabaseSession Db { get; }
    AppConfig Config { get; }
    NodeTree Tree { get; }
    AccessPolicy Access { get; }
    ApiConnectionStore Api { get; }
    bool IsAdmin { get; }

    /// <summary>Zaznaczony węzeł drzewa albo <c>null</c>.</summary>
    ConnectionNode? SelectedNode { get; }

    IReadOnlyList<TunnelStatus> Tunnels { get; }
    IReadOnlyList<SessionInfo> ActiveSessions { get; }
    IReadOnlySet<string> MySessionIds { get; }

    /// <summary>
    /// Every member without a body must be implemented by each host. Only RequestShare and
    /// CredentialSecretEnc have default bodies, so hosts may leave those two out.
    /// </summary>
    bool SaveNode(ConnectionNode node);
    /// <summary>
    /// Callers that omit external get false.
    /// </summary>
    void Connect(ConnectionNode node, bool external = false);
    void AddConnectionTo(ConnectionNode client);
    void SelectInTree(string nodeId);
    void OpenClientCard(ConnectionNode client);
    void ShowNodeHistory(ConnectionNode node);
    /// <summary>
    /// A null clientId is the default, so the monitor can be opened without naming a client.
    /// </summary>
    void ShowMonitor(string? clientId = null);
    string ItemSecretEnc(ClientItem item);
    void ReloadFromStore(bool forceCards = false);
    void LoadTunnels();
    void SetStatus(string text);
    void RefreshExpiringStatus();
    void OpenTab(SessionTab tab);
    void RemoveTab(SessionTab tab);
    void RefreshTabs();
    string StartMonitoredSession(ConnectionNode node, RdpConnectInfo info, string mode);
    void EndMonitoredSession(string sessionId);

    // Elementy dokładane do paska stanu, prawego menu i panelu kontaktów.
    void AddStatusItem(UIElement item);
    void AddRightMenuItem(System.Windows.Controls.MenuItem item);
    void SetContactsRail(UIElement rail);

    /// <summary>Zdarzenia przesłane z serwera.</summary>
    event Action<IReadOnlyList<ServerEvent>> ServerEvents;

    /// <summary>Prośba o udział w cudzej sesji; domyślnie nic nie robi.</summary>
    void RequestShare(SessionInfo session) { }

    /// <summary>Szyfrogram hasła udostępnionego poświadczenia — domyślnie
    /// <see cref="SharedCredential.PasswordEnc"/>.</summary>
    string CredentialSecretEnc(SharedCredential credential) => credential.PasswordEnc;
}
