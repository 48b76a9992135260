/*
 * Shows the one-time data for enrolling an agent and lets the operator save the agent program for
 * Windows or Linux. The constructor formats everything once: the code, expiry, shortened
 * fingerprint, server and the two install commands, each wrapped in a copyable CommandText. Both
 * save commands go through SaveAgent, which asks the API for download info, shows a save dialog
 * and runs the download on a worker thread. Results and failures are reported through Info. While
 * a download runs, IsDownloading turns both save buttons off.
 */
namespace RDPConnManager.Wpf.ViewModels.Tunnels;

using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using Wpf.Services;

/// <summary>
/// Rejestracja agenta — jednorazowa instrukcja dla operatora serwerów.
/// Komendy osobno dla systemów Windows i Linux.
///
/// Pobranie idzie przez serwer: panel ciągnie plik i zapisuje go tam, gdzie wskaże
/// operator.
/// </summary>
internal sealed class AgentInstallViewModel : WindowViewModel
{
    private readonly ApiConnectionStore _api;
    private bool _downloading;
    private string _status = "";

    public InfoBarState Info { get; } = new();

    public AgentInstallViewModel(AgentEnrollment enrollment, string clientName, ApiConnectionStore api)
    {
        _api = api;
        Title = L.F("tunnels.agent.title", ("client", clientName));
        Heading = L.F("tunnels.agent.heading", ("client", clientName));

        // If Expires parses as a date it is shown in local time; otherwise the raw server text is
        // shown unchanged.
        string expires = DateTime.TryParse(enrollment.Expires, out DateTime when)
            ? when.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : enrollment.Expires;

        // When the enrollment has no separate code, the Windows command is shown in the large code
        // slot instead.
        Code = new CommandText(enrollment.Code ?? enrollment.WindowsCommand, true);
        ValidityText = L.F("tunnels.agent.validity", ("expires", expires));
        PinText = L.F("tunnels.agent.pin", ("pin", ShortPin(enrollment.Fingerprint)));
        ServerText = L.F("tunnels.agent.server", ("server", enrollment.Server));
        WindowsCommand = new CommandText(enrollment.WindowsCommand);
        LinuxCommand = new CommandText(enrollment.LinuxCommand);

        // Both save commands share CanSave, so a download started from either one disables both.
        SaveWindowsCommand = new RelayCommand(() => SaveAgent("windows", "RDPConnManager.Agent.exe"), CanSave);
        SaveLinuxCommand = new RelayCommand(() => SaveAgent("linux", "rcm-agent"), CanSave);
        CloseCommand = new RelayCommand(() => RequestClose(true));
    }

    public string Title { get; }
    public string Heading { get; }

    public CommandText Code { get; }

    public string ValidityText { get; }
    public string PinText { get; }
    public string ServerText { get; }
    public CommandText WindowsCommand { get; }
    public CommandText LinuxCommand { get; }

    public bool IsDownloading
    {
        get => _downloading;
        // Commands are refreshed only when the flag actually changes, which makes CanSave
        // re-evaluate.
        private set { if (Set(ref _downloading, value)) RelayCommand.Refresh(); }
    }

    public string StatusText
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public ICommand SaveWindowsCommand { get; }
    public ICommand SaveLinuxCommand { get; }
    public ICommand CloseCommand { get; }

    private bool CanSave() => _api != null && !_downloading;

    private async void SaveAgent(string os, string fileName)
    {
        if (_api == null) return;

        AgentDownloadInfo agent;
        // Every exception type is caught, so none escapes this async void.
        try { agent = _api.GetAgentDownload(os); }
        catch (Exception ex)
        {
            // Żadnego wyjątku z async void: błąd wprost w oknie.
            Info.Show(Controls.InfoBarSeverity.Error, L.T("tunnels.agent.infoFailed"), ex.Message);
            return;
        }
        // A null result means the server offers no program for this system, so a warning is shown
        // instead of an error.
        if (agent == null)
        {
            Info.Show(Controls.InfoBarSeverity.Warning, L.T("tunnels.agent.noProgram"),
                L.T("tunnels.agent.noProgramDetail"));
            return;
        }

        Microsoft.Win32.SaveFileDialog dialog = new()
        {
            FileName = fileName,
            Title = L.T("tunnels.agent.saveTitle"),
            Filter = L.F("tunnels.agent.saveFilter", ("file", fileName)),
        };
        // A cancelled dialog returns before any status or busy state is touched.
        if (!TunnelFileDialogs.Show(dialog, Dialogs.Owner)) return;

        string path = dialog.FileName;
        // Status and busy flag are set before the await so the window shows progress during the
        // download.
        StatusText = L.T("tunnels.agent.downloading");
        IsDownloading = true;

        Exception error = null;
        try
        {
            // Task.Run keeps the blocking download off the UI thread, and the code after the await
            // continues on the UI thread. The download cannot be cancelled from here.
            await Task.Run(() => _api.DownloadAgent(agent, path, CancellationToken.None));
        }
        catch (Exception ex)
        {
            error = ex;
        }

        // The exception is held in error instead of being rethrown, so this reset runs after both
        // success and failure.
        StatusText = "";
        IsDownloading = false;

        if (error != null)
        {
            Info.Show(Controls.InfoBarSeverity.Error, L.T("tunnels.agent.saveFailed"), error.Message);
            return;
        }

        // Size is shown in MiB, so 5242880 bytes appears as 5.0.
        Info.Show(Controls.InfoBarSeverity.Success,
            L.F("tunnels.agent.saved", ("file", Path.GetFileName(path))),
            L.F("tunnels.agent.savedDetail", ("size", agent.Size / (1024.0 * 1024)), ("version", agent.Version)));
    }

    /// <summary>
    /// A fingerprint of 16 or more characters keeps its first eight and last four, so
    /// "ABCDEFGHIJKLMNOPQRST" becomes "ABCD EFGH … QRST". Shorter values are returned as they are.
    /// </summary>
    private static string ShortPin(string f) =>
        f.Length >= 16 ? $"{f[..4]} {f[4..8]} … {f[^4..]}" : f;

    /// <summary>Komenda z lokalnym stanem skopiowania.</summary>
    public sealed class CommandText : ObservableObject
    {
        /// <summary>
        /// Nothing in this class sets the flag back to false, so it stays true after the first
        /// successful copy.
        /// </summary>
        private bool _copied;

        public CommandText(string text, bool large = false)
        {
            Text = text;
            Large = large;
            CopyCommand = new RelayCommand(() =>
            {
                // Copied is set only when the clipboard call reports success.
                if (SecretClipboard.SetText(Text)) Copied = true;
            });
        }

        public string Text { get; }

        public bool Large { get; }

        public bool Copied
        {
            get => _copied;
            private set => Set(ref _copied, value);
        }

        public ICommand CopyCommand { get; }
    }
}
