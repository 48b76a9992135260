/*
 * Reads the text of a QR code for OTP setup from the clipboard, the screen or an image file, and
 * decodes pictures with QrSecretReader. ReadQrText picks the source. It turns read errors and
 * empty results into a warning through Report and returns the trimmed text or null. Report sends
 * that warning to the caller's info bar when one is given, else to a dialog.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.Views.SecurityUi;

public static partial class OtpUi
{
    /// <summary>
    /// The text of a QR code read from <paramref name="source"/>; Auto tries the clipboard
    /// (a picture, or a pasted otpauth address), then the screen. Null when nothing was found
    /// or the file pick was cancelled; the reason goes to <paramref name="show"/>, else a dialog.
    /// </summary>
    private static string? ReadQrText(Window owner, string title, QrSource source,
        Action<InfoBarSeverity, string, string>? show)
    {
        string? text;
        try
        {
            // Only the File source sets this; a cancelled pick returns null with no warning,
            // unlike an empty result.
            var cancelled = false;
            // The default arm covers Auto: the screen is scanned only when the clipboard gives
            // null.
            text = source switch
            {
                QrSource.Clipboard => FromClipboard(),
                QrSource.Screen => QrSecretReader.DecodeScreen(),
                QrSource.File => FromFile(owner, out cancelled),
                _ => FromClipboard() ?? QrSecretReader.DecodeScreen(),
            };
            if (cancelled) return null;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ExternalException
                                      or UnauthorizedAccessException or ArgumentException)
        {
            Report(owner, title, show, L.F("security.otp.qr.readFailedText", ("error", ex.Message)));
            return null;
        }
        // Whitespace-only text counts as not found, the same as null.
        if (string.IsNullOrWhiteSpace(text))
        {
            Report(owner, title, show, L.T("security.otp.qr.notFound"));
            return null;
        }
        return text.Trim();
    }

    private static void Report(Window owner, string title, Action<InfoBarSeverity, string, string>? show, string message)
    {
        if (show is not null) show(InfoBarSeverity.Warning, L.T("security.otp.qr.readFailed"), message);
        else Dialogs.Warning(owner, message, title);
    }

    private static string? FromClipboard()
    {
        // A clipboard image wins: its decoded result is returned even when null, so clipboard text
        // is then never checked.
        if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image) return QrSecretReader.Decode(image);
        // A copied address needs no picture.
        var text = Clipboard.ContainsText() ? Clipboard.GetText().Trim() : "";
        return text.StartsWith("otpauth", StringComparison.OrdinalIgnoreCase) || IsWireGuardConfig(text) ? text : null;
    }

    private static string? FromFile(Window owner, out bool cancelled)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = L.T("security.otp.qr.fileFilter") };
        // ShowDialog returning false or null both count as cancelled.
        cancelled = dialog.ShowDialog(Dialogs.Owner(owner)) != true;
        if (cancelled) return null;
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not kept open afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(dialog.FileName);
        image.EndInit();
        return QrSecretReader.Decode(image);
    }
}
