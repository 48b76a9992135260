using System;
using System.Windows;
using System.Windows.Media;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Rdp;
using RDPConnManager.Wpf.Views;
using System.Collections.Generic;

namespace RDPConnManager.Wpf.ViewModels.Main;

/// <summary>
/// Контракт View для <see cref="MainViewModel"/>: всё, что модель делает с UI-объектами,
/// идёт только через этот интерфейс — дерево, вкладки, страницы, карточки, окна.
/// </summary>
public interface IMainView
{
    /// <summary>Возможности, предоставляемые окну.</summary>
    IMainHost Host { get; }

    // ---- поток ----
    void OnUiThread(Action action);
    /// <summary>
    /// Resolves a brush by resource key so the view model never touches WPF resource dictionaries
    /// directly.
    /// </summary>
    Brush Brush(string resourceKey);

    // ---- панели окна ----
    void FocusTree();
    void ShowDetails(NodeDetails details);
    /// <summary>
    /// Returns the nodes whose notes were written back; only nodes passing canEdit take edits from
    /// the details panel.
    /// </summary>
    IReadOnlyList<RDPConnManager.Models.ConnectionNode> ApplyNotes(Func<RDPConnManager.Models.ConnectionNode, bool> canEdit);
    /// <summary>
    /// While true, the details panel holds unsaved edits.
    /// </summary>
    bool IsEditingDetails { get; }
    void FocusNotes();

    // ---- вкладки сессий ----
    void ShowNodePage(NodePageInfo info, object properties);
    /// <summary>
    /// Properties come through a factory, so the view builds the editor object only when it needs
    /// it.
    /// </summary>
    void ShowNodeEditor(string title, Func<object> properties);
    void UpdateNodePageHeader(NodePageInfo info);
    void ShowStartPage(StartPageData data);
    (FrameworkElement Content, RdpSessionControl Session, Action<RdpConnectInfo> Launch) CreateRdpSession();
    (FrameworkElement View, IClientCard Card) CreateClientCard(RDPConnManager.Models.ConnectionNode client);
    /// <summary>
    /// Releases what a tab holds, such as an RDP session, before the tab is dropped.
    /// </summary>
    void DisposeTabContent(SessionTab tab);
    void FocusSession(RdpSessionControl session);
    void ActivateWindow();
}
