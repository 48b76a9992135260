/*
 * Hosts the settings view model and replays an entrance animation on the selected page. The
 * constructor binds the view model, subscribes to its property changes and plays the first page.
 * Each later PageIndex change scrolls back to the top and animates the page at that index.
 */
using RDPConnManager.Data;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Appearance;
using System.ComponentModel;
using System.Windows.Controls;

namespace RDPConnManager.Wpf.Views.Appearance;

/// <summary>
/// Okno ustawień: lewa nawigacja i wiele stron-sekcji w ScrollViewerze. Logika w
/// SettingsViewModel.
/// </summary>
public partial class SettingsWindow
{
    private readonly SettingsViewModel _vm;

    public SettingsWindow(AppConfig config, IMainHost? host = null, string? page = null)
    {
        InitializeComponent();
        _vm = this.Bind(new SettingsViewModel(config, host, page));
        _vm.PropertyChanged += Vm_PropertyChanged;
        PlayPage();
    }

    // Nawigacja jest wiązaniem — przy zmianie indeksu nowa strona odtwarza animację wejścia.
    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SettingsViewModel.PageIndex)) PlayPage();
    }

    private void PlayPage()
    {
        Scroller.ScrollToTop();
        var pages = new System.Windows.FrameworkElement[]
        {
            SessionsPage, ServersPage, ProgramsPage, AccountPage,
            AudioPage, SoundsPage, MailPage, MailPage, RemindersPage, AlertsPage,
            BackupsPage, SharePage, AdminPage, InventoryPage, CallsPage
        };
        // Clamping keeps an out-of-range index on a real page: with 15 entries, index 20 plays the
        // last page and -1 plays the first.
        Motion.PlayEntrance(pages[Math.Clamp(_vm.PageIndex, 0, pages.Length - 1)], 8);
    }
}
