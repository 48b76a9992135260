/*
 * Drives the admin manager's page navigation: a searchable, grouped list of pages plus a compact
 * mode, with the page to display reported through PageRequested. FillNav rebuilds the list view
 * whenever the search text or compact mode changes; a user selection or Navigate ends in ShowPage.
 * The _navigating flag marks selections made by code so they don't trigger ShowPage.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using RDPConnManager.Wpf.Views;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Admin;

public sealed class ManagerViewModel : WindowViewModel
{
    private readonly List<ManagerPage> _pages;
    private readonly string? _startPage;
    private bool _compact;
    /// <summary>
    /// True while code sets SelectedNavItem, so the setter skips ShowPage.
    /// </summary>
    private bool _navigating;
    private ICollectionView? _navItems;
    private object? _selectedNavItem;
    private bool _isNavEmpty;
    private ManagerPage? _shown;
    private string _searchText = "";

    public ManagerViewModel(List<ManagerPage> pages, string serverLabel, string? startPage)
    {
        _pages = pages;
        _startPage = startPage;
        ServerLabel = serverLabel;
        // Enabled only when there is search text to clear.
        ClearSearchCommand = new RelayCommand(() => SearchText = "", () => SearchText.Length > 0);
        FirstMatchCommand = new RelayCommand(() => SelectedNavItem = NavItems?.Cast<object>().FirstOrDefault(),
            () => NavItems?.Cast<object>().Any() == true);
        FillNav();
    }

    public string ServerLabel { get; }

    public string SearchText
    {
        get => _searchText;
        set { if (Set(ref _searchText, value)) FillNav(); }
    }

    public bool IsCompact
    {
        get => _compact;
        set { if (Set(ref _compact, value)) FillNav(); }
    }

    public ICollectionView? NavItems
    {
        get => _navItems;
        private set => Set(ref _navItems, value);
    }

    public object? SelectedNavItem
    {
        get => _selectedNavItem;
        set
        {
            if (!Set(ref _selectedNavItem, value))
                return;
            // A user selection of a page other than the shown one displays it; group headers and
            // re-selecting the shown page do nothing.
            if (!_navigating && value is ManagerPage page && page != _shown)
                ShowPage(page);
        }
    }

    public bool IsNavEmpty
    {
        get => _isNavEmpty;
        private set => Set(ref _isNavEmpty, value);
    }

    public ManagerPage? ShownPage
    {
        get => _shown;
        private set => Set(ref _shown, value);
    }

    public System.Windows.Input.ICommand ClearSearchCommand { get; }
    public System.Windows.Input.ICommand FirstMatchCommand { get; }

    public event Action<ManagerPage>? PageRequested;

    /// <summary>
    /// Opens the start page if given, else the first page; with no start page _pages must not be
    /// empty.
    /// </summary>
    public override void OnLoaded() => Navigate(_startPage ?? _pages[0].Key);

    private void FillNav()
    {
        var query = SearchText.Trim();
        // Compact mode ignores the query and lists every page, ungrouped.
        var pages = _compact || query.Length == 0
            ? _pages
            : _pages.Where(p => p.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                             || p.Subtitle.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();
        var view = new ListCollectionView(pages);
        if (!_compact)
            view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
        _navigating = true;
        NavItems = view;
        // Keeps the shown page selected if it survived the filter, otherwise clears the selection
        // without navigating.
        SelectedNavItem = _shown is not null && pages.Contains(_shown) ? _shown : null;
        _navigating = false;
        IsNavEmpty = pages.Count == 0;
    }

    public void Navigate(string key)
    {
        var page = _pages.FirstOrDefault(p => p.Key == key);
        if (page is null)
            return;
        // The "!= false" test is also true when NavItems is null; a page hidden by the filter
        // clears the search so it becomes selectable.
        if (NavItems?.Cast<ManagerPage>().All(p => p != page) != false)
        {
            SearchText = "";
            FillNav();
        }
        _navigating = true;
        SelectedNavItem = page;
        _navigating = false;
        ShowPage(page);
    }

    private void ShowPage(ManagerPage page)
    {
        ShownPage = page;
        // The view is told which page to display; this class keeps only ShownPage.
        PageRequested?.Invoke(page);
    }
}
