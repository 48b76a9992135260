using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Clipboard writes that report failure instead of throwing (another program may hold the
/// clipboard). Secrets are kept out of the clipboard history and cloud sync, and are cleared again
/// after <see cref="SecretLifetime"/> unless something else was copied meanwhile.
/// </summary>
public static class SecretClipboard
{
    public static readonly TimeSpan SecretLifetime = TimeSpan.FromSeconds(30);
    private static DispatcherTimer? _clear;
    private static string? _secret;

    public static bool SetText(string text) => Put(text, secret: false);

    public static bool CopySecret(string text) => Put(text, secret: true);

    private static bool Put(string text, bool secret)
    {
        if (string.IsNullOrEmpty(text)) return false;
        var data = new DataObject(DataFormats.UnicodeText, text);
        if (secret)
        {
            // Windows reads these formats to leave the entry out of history and cloud clipboard.
            data.SetData("ExcludeClipboardContentFromMonitorProcessing", new System.IO.MemoryStream(new byte[4]));
            data.SetData("CanIncludeInClipboardHistory", new System.IO.MemoryStream(new byte[4]));
            data.SetData("CanUploadToCloudClipboard", new System.IO.MemoryStream(new byte[4]));
        }
        try
        {
            Clipboard.SetDataObject(data, true);
        }
        catch (Exception ex) when (ex is COMException or ExternalException)
        {
            return false;
        }
        _secret = secret ? text : null;
        _clear?.Stop();
        if (secret)
        {
            _clear ??= new DispatcherTimer { Interval = SecretLifetime };
            _clear.Tick -= Clear;
            _clear.Tick += Clear;
            _clear.Start();
        }
        return true;
    }

    private static void Clear(object? sender, EventArgs e)
    {
        _clear?.Stop();
        try
        {
            if (_secret is not null && Clipboard.ContainsText() && Clipboard.GetText() == _secret)
                Clipboard.Clear();
        }
        catch (Exception ex) when (ex is COMException or ExternalException) { }
        _secret = null;
    }
}
