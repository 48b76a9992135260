using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Main;

public sealed partial class MainViewModel
{
    #region Anzeige unter dem Rechnerbaum (v6.2)

    /// <summary>Ob die Details unter dem Rechnerbaum stehen statt auf einer eigenen Seite.</summary>
    public bool DetailsUnderTree => WpfSettings.Current.DetailsUnderTree;

    public bool ShowsNodePage
    {
        get => _showsNodePage;
        private set => Set(ref _showsNodePage, value);
    }

    /// <summary>
    /// Dashboard shows only on the home view while no element page covers it.
    /// </summary>
    public bool IsDashboardVisible => IsHomeVisible && !_showsNodePage;

    public string HomeButtonText => L.T(_showsNodePage ? "main.home.item" : "main.home.start");

    public event Action? DetailsLayoutChanged;

    /// <summary>
    /// Schaltet zwischen der Ablage unter dem Rechnerbaum und der eigenen Detailseite um. Die Daten
    /// der offenen Knoten und die laufenden Sitzungen bleiben erhalten.
    /// </summary>
    private void ToggleDetailsUnderTree()
    {
        // Notes are saved before the layout switch, because redisplaying the item below would
        // otherwise drop unsaved edits.
        FlushNotes();
        WpfSettings.Current.DetailsUnderTree = !DetailsUnderTree;
        WpfSettings.Current.Save();
        ApplyDetailsLayout();
        SetStatus(DetailsUnderTree ? L.T("main.status.detailsUnderTree") : L.T("main.status.detailsOnPage"));
    }

    /// <summary>Überträgt die Anzeige-Einstellung einmal auf die ganze Oberfläche.</summary>
    public void ApplyDetailsLayout()
    {
        OnPropertyChanged(nameof(DetailsUnderTree));
        DetailsLayoutChanged?.Invoke();
        if (DetailsUnderTree)
        {
            // Under the tree there is no element page, so home must return to the dashboard.
            _homeShowsNode = false;
        }
        // During startup there may be no view yet; then only the home state is updated.
        if (_view is not null)
        {
            ShowItem(_selectedItem);
        }
        UpdateHome();
    }

    /// <summary>Zeigt ein Element auf der eigenen Detailseite, sofern die Details nicht unter dem Baum stehen.</summary>
    private void ShowNodePage(ConnectionNode? node, object? properties)
    {
        // Showing the page is skipped, but a missing node also clears the remembered page so home
        // does not point to a stale node.
        if (DetailsUnderTree || node is null || properties is null)
        {
            if (node is null)
            {
                _homeShowsNode = false;
                _nodePageNode = null;
            }
            UpdateHome();
            return;
        }
        _nodePageNode = node;
        // _view is used without a null check; this point is reached only with a node and
        // properties while details are on their own page.
        _view!.ShowNodePage(NodePageInfoOf(node), properties);
        UpdateHome();
    }

    /// <summary>Hält die Knopfbeschriftung und die Seitenwahl zur aktuellen Lage passend.</summary>
    private void UpdateHome()
    {
        var showNode = _homeShowsNode && !DetailsUnderTree && SelectedNode is not null && _nodePageNode is not null;
        var showStation = _homeShowsNode && !DetailsUnderTree && SelectedStation is not null && StationPage is not null;
        // Holds true when the dashboard was hidden before this update, which is used below to
        // detect it coming back into view.
        var wasDashboard = !IsDashboardVisible;
        ShowsStationPage = showStation;
        // A station page also counts as a node page, so the dashboard and button text follow
        // either one.
        ShowsNodePage = showNode || showStation;
        OnPropertyChanged(nameof(ShowsElementPage));
        OnPropertyChanged(nameof(HomeButtonText));
        OnPropertyChanged(nameof(IsDashboardVisible));

        // Wird die Übersicht wieder sichtbar, nachdem schon einmal geladen wurde, wird sie neu aufgebaut.
        if (IsDashboardVisible && wasDashboard && _loadedOnce)
        {
            RefreshStartPage();
        }
    }

    /// <summary>Zeigt wieder die Startseite statt eines Sitzungsreiters.</summary>
    private void ShowHome()
    {
        if (Tabs.Count > 0)
        {
            // Deselecting a tab is what brings the home area into view; with no tabs nothing needs
            // to change.
            SelectedTab = null;
        }
        UpdateHome();
    }

    /// <summary>Holt die Übersicht auch bei aufgeschlagener Seite wieder nach vorn, ohne den Stationsbaum anzurühren.</summary>
    public void ShowDashboard()
    {
        _homeShowsNode = false;
        UpdateHome();
    }

    /// <summary>Hält Reiter und Anzeige des offenen Elements auf der Detailseite zum neuen Namen passend.</summary>
    private void RefreshNodeHeader()
    {
        // Only the open page of the selected node is updated; under-tree mode has no separate
        // header.
        if (!DetailsUnderTree && _nodePageNode is { } node && node == SelectedNode)
        {
            _view!.UpdateNodePageHeader(NodePageInfoOf(node));
        }
    }

    #endregion
}
