/*
 * Lets the operator pick one SSL-VPN connection from a FortiClient configuration XML taken from a
 * file or from the clipboard. Each source passes its text to LoadXml, which parses it with
 * FortiClientImport.Parse, replaces Connections, preselects the first entry and reports the count
 * or the failure in the info bar. Accept stores the selection in Result and closes the dialog with
 * true; otherwise Result stays null. On load, clipboard text that contains the configuration root
 * element is loaded without any action from the operator.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using Microsoft.Win32;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Views.Tunnels;

namespace RDPConnManager.Wpf.ViewModels.Tunnels;

/// <summary>Dialogue d'import FortiClient : choix du profil SSL-VPN dans la liste extraite du fichier.</summary>
internal sealed class FortiClientImportViewModel : WindowViewModel
{
    private FortiClientImport.Connection? _selected;
    private IReadOnlyList<FortiClientImport.Connection> _connections = [];

    public InfoBarState Info { get; } = new();

    public IReadOnlyList<FortiClientImport.Connection> Connections
    {
        get => _connections;
        private set => Set(ref _connections, value);
    }

    public FortiClientImport.Connection? Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    /// <summary>Profil retenu à la validation — null si l'opérateur a annulé.</summary>
    public FortiClientImport.Connection? Result { get; private set; }

    public ICommand FileCommand { get; }
    public ICommand PasteCommand { get; }
    public ICommand AcceptCommand { get; }
    public ICommand ActivateCommand { get; }

    public FortiClientImportViewModel()
    {
        FileCommand = new RelayCommand(PickFile);
        PasteCommand = new RelayCommand(Paste);
        AcceptCommand = new RelayCommand(Accept, () => Selected is not null);
        // Ignores its parameter and accepts whatever Selected holds, which is null-checked in
        // Accept.
        ActivateCommand = new RelayCommand<FortiClientImport.Connection>(_ => Accept());
    }

    public override void OnLoaded()
    {
        // Clipboard access can throw ExternalException when the clipboard is busy; that failure is
        // ignored so the dialog still opens with an empty list.
        try
        {
            // Le presse-papiers peut déjà contenir la configuration copiée dans FortiClient.
            if (Clipboard.ContainsText() && Clipboard.GetText() is { } text
                && text.Contains("<forticlient_configuration", StringComparison.Ordinal))
            {
                LoadXml(text);
            }
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
        }
    }

    private void LoadXml(string xml)
    {
        List<FortiClientImport.Connection> found;
        try
        {
            // On an XmlException or InvalidOperationException the error is shown and the method
            // returns before Connections is replaced, so the previous list stays.
            found = FortiClientImport.Parse(xml);
        }
        catch (Exception ex) when (ex is XmlException or InvalidOperationException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("tunnels.forti.readFailed"), ex.Message);
            return;
        }

        // A successful parse replaces the list even when it finds no connection.
        Connections = found;

        if (found.Count > 0)
        {
            Selected = found[0];
            Info.Show(InfoBarSeverity.Success, L.N("tunnels.forti.loaded", found.Count), L.T("tunnels.forti.choose"));
        }
        else
        {
            Info.Show(InfoBarSeverity.Warning, L.T("tunnels.forti.none"), L.T("tunnels.forti.noneDetail"));
        }
    }

    private void PickFile()
    {
        var dialog = new OpenFileDialog { Filter = L.T("tunnels.forti.filter") };
        // A false result means the operator cancelled the file dialog.
        if (!TunnelFileDialogs.Show(dialog, Dialogs.Owner))
        {
            return;
        }

        try
        {
            // Read failures are reported here; parse failures are handled inside LoadXml.
            LoadXml(File.ReadAllText(dialog.FileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("tunnels.forti.fileFailed"), ex.Message);
        }
    }

    private void Paste()
    {
        string text;
        try
        {
            // With no text or a clipboard failure, an empty string is still passed to LoadXml
            // rather than returning silently.
            text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            text = "";
        }

        LoadXml(text);
    }

    private void Accept()
    {
        if (Selected is not { } chosen)
        {
            return;
        }

        Result = chosen;
        RequestClose(true);
    }
}
