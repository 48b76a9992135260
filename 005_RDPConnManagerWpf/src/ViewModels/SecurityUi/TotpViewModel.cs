/*
 * Drives a window that shows whether TOTP protection is on for the API account and lets the user
 * turn it on or off. OnLoaded fetches the current flag off the UI thread, and ShowStatus fills the
 * status panel from it. The single action button then has two paths. One starts setup: it fetches
 * a secret and an otpauth URI and switches to the QR and code-entry view. The other asks for a
 * code and disables TOTP. Confirming a setup code sends it, drops the QR and the secret, and
 * reloads the status from the API. The _starting and _confirming flags switch off the action and
 * confirm commands while calls run, and most status properties carry resource keys or glyphs
 * rather than finished values.
 */
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.SecurityUi;

public sealed class TotpViewModel : WindowViewModel
{
    private readonly ApiConnectionStore _api;
    /// <summary>
    /// Holds the last status that was shown. RunAction uses it to choose between disabling and
    /// beginning setup, and Back redisplays it without calling the API again.
    /// </summary>
    private bool _enabled;

    public TotpViewModel(ApiConnectionStore api, string login)
    {
        _api      = api;
        // With no login the generic subtitle is used; otherwise the login is formatted into the
        // account-specific text.
        Subtitle  = string.IsNullOrEmpty(login) ? L.T("security.totp.subtitle") : L.F("security.totp.subtitleAccount", ("login", login));
        // ActionCommand is unavailable while _starting is set, which covers both the status load
        // and BeginAsync. ConfirmCommand is unavailable while a confirmation runs. Every change to
        // these flags is followed by RelayCommand.Refresh.
        ActionCommand   = new RelayCommand(RunAction, () => !_starting);
        BackCommand     = new RelayCommand(Back);
        CopyKeyCommand  = new RelayCommand(CopyKey);
        ConfirmCommand  = new RelayCommand(Confirm, () => !_confirming);
    }

    public string Subtitle { get; }
    public InfoBarState Info { get; } = new();

    private bool _isSetup;
    public bool IsSetup { get => _isSetup; private set => Set(ref _isSetup, value); }

    private bool _statusBusy;
    public bool StatusBusy { get => _statusBusy; private set => Set(ref _statusBusy, value); }

    private string _statusGlyph = "";
    public string StatusGlyph { get => _statusGlyph; private set => Set(ref _statusGlyph, value); }

    private string? _statusGlyphBrush;
    public string? StatusGlyphBrush { get => _statusGlyphBrush; private set => Set(ref _statusGlyphBrush, value); }

    private string _statusCircleBrush = "Rcm.Neutral.Subtle";
    public string StatusCircleBrush { get => _statusCircleBrush; private set => Set(ref _statusCircleBrush, value); }

    private string _statusTitle = "";
    public string StatusTitle { get => _statusTitle; private set => Set(ref _statusTitle, value); }

    private string _statusText = "";
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    private bool _statusBadgeVisible;
    public bool StatusBadgeVisible { get => _statusBadgeVisible; private set => Set(ref _statusBadgeVisible, value); }

    private string _statusBadgeStyle = "Rcm.Badge";
    public string StatusBadgeStyle { get => _statusBadgeStyle; private set => Set(ref _statusBadgeStyle, value); }

    private string _statusBadgeText = "";
    public string StatusBadgeText { get => _statusBadgeText; private set => Set(ref _statusBadgeText, value); }

    private bool _actionVisible = false;
    public bool ActionVisible { get => _actionVisible; private set => Set(ref _actionVisible, value); }

    private string _actionText = "";
    public string ActionText { get => _actionText; private set => Set(ref _actionText, value); }

    private string _actionStyle = "Rcm.Button.Primary";
    public string ActionStyle { get => _actionStyle; private set => Set(ref _actionStyle, value); }

    private string _actionIcon = "";
    public string ActionIcon { get => _actionIcon; private set => Set(ref _actionIcon, value); }

    public ICommand ActionCommand { get; }

    private ImageSource? _qrImage;
    public ImageSource? QrImage { get => _qrImage; private set => Set(ref _qrImage, value); }

    private string _secretText = "";
    public string SecretText { get => _secretText; private set => Set(ref _secretText, value); }

    public ICommand BackCommand { get; }
    public ICommand CopyKeyCommand { get; }

    private string _codeText = "";
    public string CodeText { get => _codeText; set => Set(ref _codeText, value); }

    private string? _codeError;
    public string? CodeError { get => _codeError; private set => Set(ref _codeError, value); }

    private bool _confirming;
    /// <summary>
    /// Refresh runs only when Set reports a real change, so ConfirmCommand's predicate is
    /// re-evaluated each time the flag flips.
    /// </summary>
    public bool IsConfirming { get => _confirming; private set { if (Set(ref _confirming, value)) RelayCommand.Refresh(); } }

    private bool _focusCode;
    /// <summary>Przełączane False→True po wejściu w setup, żeby XAML przywrócił fokus w polu kodu.</summary>
    public bool FocusCode { get => _focusCode; private set => Set(ref _focusCode, value); }

    public ICommand ConfirmCommand { get; }

    public event Action? StatusShown;
    public event Action? SetupShown;

    /// <summary>
    /// Starts the first status load. Errors of the four handled kinds are turned into UI state
    /// inside ShowStatusAsync.
    /// </summary>
    public override async void OnLoaded() => await ShowStatusAsync();
    /// <summary>
    /// Closing drops the QR image and the secret text so the view model no longer holds them.
    /// </summary>
    public override void OnClosed() { QrImage = null; SecretText = ""; }

    private async Task ShowStatusAsync()
    {
        // _starting is raised before the request so the action button cannot start setup or
        // disable while the status is still loading.
        _starting = true;
        RelayCommand.Refresh();
        try
        {
            // The blocking API call runs on a pool thread; await resumes on the UI thread, where
            // the bound properties are set.
            var enabled = await Task.Run(_api.GetTotpEnabled);
            Info.Close();
            ShowStatus(enabled);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException or IOException)
        {
            // On failure the panel switches to an error state with the exception message and hides
            // the badge and the action button. The info bar offers a retry that runs this same
            // method again.
            StatusBusy        = false;
            StatusGlyph       = "\uE711";
            StatusGlyphBrush  = "Rcm.Danger";
            StatusCircleBrush = "Rcm.Danger.Subtle";
            StatusTitle       = L.T("security.totp.loadFailed");
            StatusBadgeVisible = false;
            StatusText        = ex.Message;
            ActionVisible     = false;
            Info.Show(InfoBarSeverity.Error, L.T("security.totp.readFailed"), ex.Message, L.T("security.totp.retry"), Command: new RelayCommand(() => _ = ShowStatusAsync()));
        }
        finally { _starting = false; RelayCommand.Refresh(); }
    }

    /// <summary>
    /// Sets every status property from one flag. True gives success brushes, the protected badge
    /// and a secondary disable button. False gives warning brushes, the password-only badge and a
    /// primary enable button. It also sets IsSetup to false, which leaves the setup view.
    /// </summary>
    public void ShowStatus(bool enabled)
    {
        _enabled = enabled;
        IsSetup       = false;
        StatusBusy    = false;
        StatusGlyph       = enabled ? "\uE73E" : "\uE7BA";
        StatusGlyphBrush  = enabled ? "Rcm.Success" : "Rcm.Warning";
        StatusCircleBrush = enabled ? "Rcm.Success.Subtle" : "Rcm.Warning.Subtle";
        StatusTitle   = enabled ? L.T("security.totp.status.enabled") : L.T("security.totp.status.disabled");
        StatusBadgeStyle   = enabled ? "Rcm.Badge.Success" : "Rcm.Badge.Warning";
        StatusBadgeText    = enabled ? L.T("security.totp.status.protected") : L.T("security.totp.status.passwordOnly");
        StatusBadgeVisible = true;
        StatusText    = enabled ? L.T("security.totp.status.enabledText") : L.T("security.totp.status.disabledText");
        ActionText    = enabled ? L.T("security.totp.action.disable") : L.T("security.totp.action.enable");
        ActionStyle   = enabled ? "Rcm.Button.Secondary" : "Rcm.Button.Primary";
        ActionIcon    = enabled ? "\uE711" : "\uE72E";
        ActionVisible = true;
        // StatusShown fires only after all properties are assigned, so handlers see the final
        // state.
        StatusShown?.Invoke();
    }

    private bool _starting;

    /// <summary>
    /// The branch uses the cached _enabled flag, not a fresh read from the API.
    /// </summary>
    private async void RunAction()
    {
        if (_enabled)
            await DisableAsync();
        else
            await BeginAsync();
    }

    private async Task BeginAsync()
    {
        _starting = true;
        RelayCommand.Refresh();
        try
        {
            var setup = await Task.Run(_api.BeginTotp);

            Info.Close();
            ShowSetup(setup);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException or IOException)
        {
            // On failure the view stays on the status panel, and only the info bar reports the
            // error.
            Info.Show(InfoBarSeverity.Error, L.T("security.totp.beginFailed"), ex.Message);
        }
        finally { _starting = false; RelayCommand.Refresh(); }
    }

    public void ShowSetup(TotpSetupInfo setup)
    {
        IsSetup    = true;
        QrImage    = QrBitmap(setup.Uri);
        // Splits the secret into groups of four characters for reading, and a final shorter group
        // is kept as it is. For example, a 10-character secret ABCDEFGHIJ becomes "ABCD EFGH IJ".
        SecretText = string.Join(" ", setup.Secret.Chunk(4).Select(c => new string(c))); // grupy po 4 — czytelniejsze
        CodeText   = "";
        CodeError  = null;
        SetupShown?.Invoke();
        // Called after SetupShown so the code box is focused once the setup view is active.
        RequestCodeFocus();
    }

    private void RequestCodeFocus()
    {
        FocusCode = false;       // False→True wymusza zdarzenie także gdy wartość już True
        FocusCode = true;
    }

    /// <summary>Kod QR dla otpauth:// — generowany lokalnie, działa offline.</summary>
    public static BitmapImage QrBitmap(string text)
    {
        // Encodes the text with medium error correction, renders it as PNG at 8 pixels per module
        // with the quiet zone, and loads the result into a BitmapImage.
        using var gen  = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M, forceUtf8: false, utf8BOM: false, QRCodeGenerator.EciMode.Default, -1);
        var png   = new PngByteQRCode(data).GetGraphic(8, drawQuietZones: true);
        var bmp   = new BitmapImage();
        bmp.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so the image no longer depends on the
        // MemoryStream afterwards.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(png);
        bmp.EndInit();
        // Freezing makes the bitmap read-only and usable from any thread.
        bmp.Freeze();
        return bmp;
    }

    private void CopyKey()
    {
        // The display spaces are stripped so the copied key is the raw secret. CopySecret's
        // boolean result picks the success message or the clipboard-busy warning.
        if (SecretClipboard.CopySecret(SecretText.Replace(" ", "")))
            Info.Show(InfoBarSeverity.Success, L.T("security.totp.key.copied"), L.T("security.totp.key.copiedText"));
        else
            Info.Show(InfoBarSeverity.Warning, L.T("security.totp.key.notCopied"), L.T("security.totp.key.clipboardBusy"));
    }

    private void Back()
    {
        // Returns from setup to status without an API call. It uses the cached flag and discards
        // the QR image and the secret.
        Info.Close();
        QrImage    = null;
        SecretText = "";
        ShowStatus(_enabled);
    }

    private async void Confirm()
    {
        // The code is captured before the background call, so edits to CodeText during the request
        // do not change what is sent.
        var code = CodeText;
        // Switches ConfirmCommand off through the setter's Refresh, so the same code cannot be
        // submitted twice while the request runs.
        IsConfirming = true;
        try
        {
            await Task.Run(() => _api.ConfirmTotp(code));  // poza wątkiem UI
            QrImage    = null;                             // sekret zużyty — zwalniamy pamięć
            SecretText = "";
            // The status is reloaded from the API rather than assumed, and the success message is
            // shown after that reload.
            await ShowStatusAsync();
            Info.Show(InfoBarSeverity.Success, L.T("security.totp.enabled.title"), L.T("security.totp.enabled.text"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException or IOException)
        {
            CodeError = ex.Message;    // zostajemy w setupie
            // Refocusing the code box lets the user retype at once after the error is shown.
            RequestCodeFocus();
        }
        finally { IsConfirming = false; }
    }

    private async Task DisableAsync()
    {
        // Disabling requires a code typed into a secret prompt. A null result stops here, before
        // any API call.
        var code = Dialogs.Prompt(L.T("security.totp.disable.title"), L.T("security.totp.disable.prompt"), secret: true);
        if (code is null) return;

        try
        {
            // On success the status is reloaded and then the informational message appears. A
            // failure leaves the current view as it is and reports only in the info bar.
            await Task.Run(() => _api.DisableTotp(code));
            await ShowStatusAsync();
            Info.Show(InfoBarSeverity.Informational, L.T("security.totp.disabled.title"), L.T("security.totp.disabled.text"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException or IOException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("security.totp.disable.failed"), ex.Message);
        }
    }
}
