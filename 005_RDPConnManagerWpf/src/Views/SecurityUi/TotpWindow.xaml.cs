/*
 * Binds a TotpViewModel for the login, plays an entrance animation on the status or setup panel
 * whenever the view model raises the matching event, and shows a wait cursor while a code is being
 * confirmed. ShowStatus and ShowSetup pass straight through to the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using RDPConnManager.Data.Api;
using RDPConnManager.Security;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.SecurityUi;

namespace RDPConnManager.Wpf.Views.SecurityUi;

/// <summary>Two-factor authentication window: shows the current status, or the setup key with its QR code and a field for the first code.</summary>
public partial class TotpWindow : Window
{
    private readonly TotpViewModel _vm;

    public TotpWindow(ApiConnectionStore api, string login)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new TotpViewModel(api, login));
        // The panels are animated here because only the window holds them, and the view model only
        // signals which view it switched to.
        _vm.StatusShown += () => Controls.Motion.PlayEntrance(StatusPanel, 6);
        _vm.SetupShown += () => Controls.Motion.PlayEntrance(SetupPanel, 8);
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TotpViewModel.IsConfirming)) Cursor = _vm.IsConfirming ? Cursors.Wait : null;
        };
    }

    internal void ShowStatus(bool enabled) => _vm.ShowStatus(enabled);
    internal void ShowSetup(TotpSetupInfo setup) => _vm.ShowSetup(setup);

    /// <summary>
    /// Static pass-through so callers can render a QR image without holding a view model.
    /// </summary>
    public static BitmapImage? QrBitmap(string text) => TotpViewModel.QrBitmap(text);
}
