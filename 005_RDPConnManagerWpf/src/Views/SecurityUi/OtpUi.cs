using System.IO;
using System.Windows;
using WpfButton = System.Windows.Controls.Button;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Common;

namespace RDPConnManager.Wpf.Views.SecurityUi;

/// <summary>Shared helpers for fetching, reading and showing one-time codes.</summary>
public static partial class OtpUi
{
    /// <summary>Fetches a one-time code, handling the setup, a client password and connect code prompts.</summary>
    public static async Task<AuthenticatorCode?> GenerateAsync(Window owner, ApiConnectionStore api, Func<AuthenticatorCode> call, string? nodeId, string what, Action<string> error)
    {
        // At most three attempts: each client password or connect code prompt that succeeds
        // retries the call, and running out yields null.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // The call runs on a worker thread so a slow request does not block the dialog's
                // thread.
                return await Task.Run(call);
            }
            catch (ConnectCodeSetupRequiredException ex)
            {
                // Setup is needed before any code can exist, so no retry follows; the setup window
                // is only offered.
                error(ex.Message);
                if (Dialogs.Ask(owner, ex.Message + "\n\n" + L.T("security.otp.setupQuestion"),
                    L.T("security.otp.connectCodeTitle")))
                    new TotpWindow(api, "") { Owner = Dialogs.Owner(owner) }.ShowDialog();
                return null;
            }
            catch (ClientPasswordRequiredException) when (nodeId is not null)
            {
                // Only caught when a node id exists; without one the exception leaves this method.
                if (new ClientPasswordPromptWindow(api, nodeId, what) { Owner = Dialogs.Owner(owner) }.ShowDialog() != true)
                {
                    error(L.T("security.otp.cancelledClientPassword"));
                    return null;
                }
            }
            catch (ConnectCodeRequiredException) when (attempt == 0)
            {
                // The connect code prompt is offered only on the first attempt; a later demand for
                // it propagates to the caller.
                if (new ConnectCodePromptWindow(api, nodeId, what, ConnectCodeWindow.Default) { Owner = Dialogs.Owner(owner) }.ShowDialog() != true)
                {
                    error(L.T("security.otp.cancelledConnectCode"));
                    return null;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException or TaskCanceledException)
            {
                // Expected network, access and cancellation failures are reported and end the
                // lookup; any other exception propagates.
                error(ex.Message);
                return null;
            }
        }
        return null;
    }

    /// <summary>Where a QR code is read from.</summary>
    public enum QrSource { Auto, Screen, Clipboard, File }

    /// <summary>
    /// Gives the button a menu, opened below it on click, that reads a QR code from the
    /// screen, the clipboard or a picture file. The caller supplies only <paramref name="read"/>,
    /// which receives the <see cref="QrSource"/> value the chosen entry stands for.
    /// </summary>
    public static void QrMenu(WpfButton button, Action<QrSource> read)
    {
        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = button,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        };
        menu.Items.Add(MenuItem(L.T("security.otp.qr.menu.screen"), "\uE7F4", () => read(QrSource.Screen)));
        menu.Items.Add(MenuItem(L.T("security.otp.qr.menu.clipboard"), "\uE77F", () => read(QrSource.Clipboard)));
        menu.Items.Add(MenuItem(L.T("security.otp.qr.menu.file"), "\uE8E5", () => read(QrSource.File)));

        button.ContextMenu = menu;
        // A left click opens the same menu a right click would, placed below the button.
        button.Click += (_, _) =>
        {
            menu.IsOpen = true;
        };
    }

    private static System.Windows.Controls.MenuItem MenuItem(string header, string glyph, Action action)
    {
        var icon = new System.Windows.Controls.TextBlock
        {
            Text = glyph,
        };
        // The style is taken from a resource so the icon follows theme changes.
        icon.SetResourceReference(FrameworkElement.StyleProperty, "Rcm.Icon");
        icon.FontSize = 14;
        var item = new System.Windows.Controls.MenuItem { Header = header, Icon = icon };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Finds a one-time-code secret in a QR code from the chosen source, letting the user
    /// pick one when the code holds several. Shared so editors do not each carry their own
    /// reader and its error handling.
    /// </summary>
    public static QrSecretReader.Account? PickQr(Window owner, string title,
        QrSource source = QrSource.Auto, InfoBar? info = null)
        => PickQrCore(owner, title, source, info is null ? null : info.Show);

    /// <summary>The same lookup, reporting through a window's own info bar instead of a dialog.</summary>
    public static QrSecretReader.Account? PickQr(Window owner, string title, QrSource source, ViewModels.InfoBarState info)
        => PickQrCore(owner, title, source, info.Show);

    /// <summary>
    /// True when the text is a WireGuard client configuration — the wrong code
    /// type, and one that, scanned by accident, would hand over the private key.
    /// </summary>
    public static bool IsWireGuardConfig(string? text)
        => text is not null
           && text.TrimStart().StartsWith("[Interface]", StringComparison.OrdinalIgnoreCase)
           && text.Contains("[Peer]", StringComparison.OrdinalIgnoreCase);

    /// <summary>Finds a WireGuard client configuration in a QR code, wherever it was saved.</summary>
    public static string? PickWireGuardQr(Window owner, string title, QrSource source, InfoBar info)
    {
        string? text = ReadQrText(owner, title, source, info.Show);
        if (text is null) return null;
        // Line endings are normalised to CRLF whatever the QR text used.
        if (IsWireGuardConfig(text)) return text.ReplaceLineEndings("\r\n");

        // A text starting with "otpauth" is a one-time-code secret scanned into the wrong field,
        // so it gets its own hint.
        var hint = text.StartsWith("otpauth", StringComparison.OrdinalIgnoreCase)
            ? L.T("security.otp.wireGuard.isOtp")
            : L.T("security.otp.wireGuard.noConfig");
        info.Show(InfoBarSeverity.Warning, L.T("security.otp.wireGuard.notConfigTitle"), hint);
        return null;
    }

    private static QrSecretReader.Account? PickQrCore(Window owner, string title, QrSource source,
        Action<InfoBarSeverity, string, string>? show)
    {
        string? text = ReadQrText(owner, title, source, show);
        if (text is null) return null;
        // A WireGuard configuration is refused before parsing so its private key never reaches the
        // secret reader.
        if (IsWireGuardConfig(text))
        {
            var message = L.T("security.otp.wireGuard.isConfig");
            // With an info bar the warning goes there; otherwise it falls back to a dialog.
            if (show is not null)
                show(InfoBarSeverity.Warning, L.T("security.otp.wireGuard.isConfigTitle"), message);
            else
                Dialogs.Info(owner, message, title);
            return null;
        }

        try
        {
            var accounts = QrSecretReader.Accounts(text);
            // A single account is returned without asking.
            if (accounts.Count == 1) return accounts[0];

            // The list is numbered from 1, so the choice typed by the user is one higher than its
            // index.
            var list = string.Join("\n", accounts.Select((a, i) => $"{i + 1}. {a.Label}"));
            var pick = Dialogs.Prompt(owner, L.T("security.otp.export.title"),
                L.T("security.otp.export.prompt") + "\n" + list, initial: "1");
            // An input that is not a number, or lies outside 1..Count, gives null, as a cancelled
            // prompt does.
            return pick is not null && int.TryParse(pick, out var n) && n >= 1 && n <= accounts.Count
                ? accounts[n - 1]
                : null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            // Only InvalidOperationException and FormatException from reading the accounts are
            // shown; any other exception propagates.
            if (show is not null)
                show(InfoBarSeverity.Error, L.T("security.otp.qr.readFailed"), ex.Message);
            else
                Dialogs.Warning(owner, L.F("security.otp.qr.readFailedText", ("error", ex.Message)), title);
            return null;
        }
    }
    /// <summary>Copies a generated code.</summary>
    public static bool Copy(string code) => SecretClipboard.CopySecret(code);

    /// <summary>Groups a six- or eight-digit code for legibility.</summary>
    public static string Group(string code) => code.Length switch
    {
        6 => code[..3] + " " + code[3..],
        8 => code[..4] + " " + code[4..],
        _ => code,
    };
}
