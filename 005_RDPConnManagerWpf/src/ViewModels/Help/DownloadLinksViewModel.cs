/*
 * Builds a dialog model listing three download addresses derived from one server URI. Each LinkRow
 * receives this view model's Copy and Open methods as callbacks and wraps them in commands that
 * pass the row itself, so a button press routes back here with the right URL. Success and failure
 * messages go to the shared InfoBarState instead of throwing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Controls;

namespace RDPConnManager.Wpf.ViewModels.Help;

/// <summary>A short dialog with the server's download links (page, station, app), each with copy and open buttons.</summary>
public sealed class DownloadLinksViewModel : WindowViewModel
{
    public InfoBarState Info { get; } = new();

    public DownloadLinksViewModel(Uri server)
    {
        Server = L.F("help.downloads.server", ("server", server.GetLeftPart(UriPartial.Authority)));
        Links =
        [
            new LinkRow(L.T("help.downloads.page"), DownloadLinks.For(server, "/pobierz"), Copy, Open),
            new LinkRow(L.T("help.downloads.station"), DownloadLinks.For(server, "/pobierz/stacja"), Copy, Open),
            new LinkRow(L.T("help.downloads.app"), DownloadLinks.For(server, "/pobierz/program"), Copy, Open),
        ];
        CloseCommand = new RelayCommand(() => RequestClose());
    }

    public string Title => L.T("help.downloads.windowTitle");

    /// <summary>Server line ("Server: …") - just the scheme and domain.</summary>
    public string Server { get; }

    public IReadOnlyList<LinkRow> Links { get; }
    public ICommand CloseCommand { get; }

    private void Copy(LinkRow row)
    {
        try
        {
            // Another process can hold the clipboard open; the COMException then becomes a warning
            // in the info bar rather than a crash.
            Clipboard.SetText(row.Url);
            Info.Show(InfoBarSeverity.Success, null, L.F("help.downloads.copied", ("url", row.Url)));
        }
        catch (COMException ex)
        {
            Info.Show(InfoBarSeverity.Warning, null, ex.Message);
        }
    }

    private void Open(LinkRow row)
    {
        try
        {
            // UseShellExecute must be true so the URL goes to the default browser; otherwise
            // Process.Start treats it as a file to execute.
            Process.Start(new ProcessStartInfo(row.Url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Info.Show(InfoBarSeverity.Error, null, ex.Message);
        }
    }

    /// <summary>One row: a label ("Page", "Station", "App"), a full address and two buttons: copy (on the clipboard) and open (default browser).</summary>
    public sealed class LinkRow
    {
        public LinkRow(string label, string url, Action<LinkRow> copy, Action<LinkRow> open)
        {
            Label = label;
            Url = url;
            // The lambdas capture this, so the shared callbacks know which row was clicked.
            CopyCommand = new RelayCommand(() => copy(this));
            OpenCommand = new RelayCommand(() => open(this));
        }

        public string Label { get; }
        public string Url { get; }
        public ICommand CopyCommand { get; }
        public ICommand OpenCommand { get; }
    }
}
