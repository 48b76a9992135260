/*
 * Builds the access-grant window around AccessGrantViewModel. The constructor sizes the window and
 * shapes the grid by role before binding the view model, and the other members pass preview data,
 * server refreshes and page activation straight to it. A static Current points at the open
 * instance between its Loaded and Closed events.
 */
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Admin;
using System.Windows;
using System.Windows.Controls;

namespace RDPConnManager.Wpf.Views.Admin;

/// <summary>Okno nadań dostępu → logika w AccessGrantViewModel; ta klasa ustawia rozmiar okna, styl listy,
/// kolumnę statusu oraz widoczność wiersza wniosku i kolumny „kto” zależnie od roli.</summary>
public partial class AccessGrantWindow : AdminWindow
{
    private readonly AccessGrantViewModel _vm;

    public static AccessGrantWindow? Current { get; private set; }

    internal void Preview(List<AccessGrant> grants, List<RequestableClient> requestable) => _vm.Preview(grants, requestable);

    public AccessGrantWindow(ApiConnectionStore api, bool isAdmin)
    {
        InitializeComponent();
        Width = isAdmin ? 1100 : 920;
        Height = isAdmin ? 640 : 720;
        AdminUi.ApplyRowStyle(GrantList);
        StatusColumn.CellTemplate = AdminUi.BadgeCell(nameof(AccessGrantViewModel.GrantRow.Status), nameof(AccessGrantViewModel.GrantRow.StatusTone));
        if (isAdmin)
        {
            RequestRow.Height = new GridLength(0);
        }
        else
        {
            RequestRow.Height = new GridLength(62);
            GrantGrid.Columns.Remove(WhoColumn);
        }
        _vm = this.Bind(Root, new AccessGrantViewModel(api, isAdmin));
        Loaded += (_, _) => Current = this;
        // Clears Current only if it still refers to this window, so closing an older instance
        // leaves a newer one's reference in place.
        Closed += (_, _) => { if (ReferenceEquals(Current, this)) Current = null; };
    }

    public void RefreshFromServer() => _vm.RefreshFromServer();
    public override void PageActivated() => _vm.PageActivated();
}
