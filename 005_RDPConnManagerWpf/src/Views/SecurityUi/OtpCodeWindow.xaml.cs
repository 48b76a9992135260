using System.Windows;
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.SecurityUi;

namespace RDPConnManager.Wpf.Views.SecurityUi;

/// <summary>Shows a tunnel code: fetched, read, or freshly generated.</summary>
public partial class OtpCodeWindow : Window
{
    /// <summary>
    /// View model the window is bound to; Code and the preview both read from it.
    /// </summary>
    private readonly OtpCodeViewModel _vm;

    public OtpCodeWindow(ApiConnectionStore api, TunnelDefinition tunnel, string? nodeId, string? error)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new OtpCodeViewModel(api, tunnel, nodeId, error));
        _vm.PropertyChanged += (_, e) =>
        {
            // The wait cursor follows IsBusy, so it clears whenever the view model reports it is
            // no longer busy.
            if (e.PropertyName == nameof(OtpCodeViewModel.IsBusy)) Cursor = _vm.IsBusy ? Cursors.Wait : null;
            // FocusCode turns true when the code box should take the focus (on load, after a rejected code).
            if (e.PropertyName == nameof(OtpCodeViewModel.FocusCode) && _vm.FocusCode) CodeBox.Focus();
        };
    }

    public string Code => _vm.Code;

    /// <summary>Shows a generated code with <paramref name="secondsLeft"/> remaining, for the preview.</summary>
    internal void ShowGeneratedForPreview(string code, int secondsLeft, int period)
        => _vm.ShowGenerated(code, secondsLeft, period);

    /// <summary>
    /// Whether retrying with a fresh code could succeed. Only ever for a new-style code
    /// — a fixed one cannot be regenerated.
    /// </summary>
    public static bool NeedsNewCode(TunnelDefinition tunnel, string? message, bool codeSent)
        => tunnel.OtpMode == OtpMode.Totp
           && (TunnelOtpMessages.IsRequired(message)
               || TunnelOtpMessages.IsRejected(message)
               || (codeSent && message is not null));

    /// <summary>Asks for a one-time code; null when cancelled or left empty.</summary>
    public static string? Ask(Window? owner, ApiConnectionStore api, TunnelDefinition tunnel,
                              string? nodeId, string? error = null)
    {
        var window = new OtpCodeWindow(api, tunnel, nodeId, error) { Owner = Dialogs.Owner(owner) };
        // Without an owner the dialog would open wherever the system places it, so it is centred
        // on the screen instead.
        if (window.Owner is null) window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Cancel and an empty code both come back as null, so callers never receive an empty
        // string.
        return window.ShowDialog() != true ? null : (string.IsNullOrEmpty(window.Code) ? null : window.Code);
    }
}
