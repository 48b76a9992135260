/*
 * Lets the operator choose one Stormshield SSL VPN site from a list supplied by the caller and
 * builds an OpenVPN configuration for it, with an optional compatibility mode. The first site is
 * preselected, and both the info text and whether Accept is enabled depend on whether the list is
 * empty. Accept passes the site and the Compatibility flag to StormshieldImport.Build, stores the
 * result in Config along with the site address, and closes with true. Build failures keep the
 * dialog open and appear in the info bar.
 */
using System.IO;
using System.Windows.Input;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Views.Tunnels;

namespace RDPConnManager.Wpf.ViewModels.Tunnels;

/// <summary>Dialogue d'import Stormshield : choix d'un site VPN SSL, mode de compatibilité optionnel.</summary>
internal sealed class StormshieldImportViewModel : WindowViewModel
{
    private readonly bool _folderExists;
    private RDPConnManager.Wpf.Views.Tunnels.StormshieldImport.Site? _selected;
    private bool _compatibility;

    public InfoBarState Info { get; } = new();
    public string InfoText { get; }
    public IReadOnlyList<RDPConnManager.Wpf.Views.Tunnels.StormshieldImport.Site> Sites { get; }

    public RDPConnManager.Wpf.Views.Tunnels.StormshieldImport.Site? Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    public bool Compatibility
    {
        get => _compatibility;
        set => Set(ref _compatibility, value);
    }

    /// <summary>Configuration OpenVPN produite à la validation — null si annulé.</summary>
    public string? Config { get; private set; }

    /// <summary>Adresse du site, pour renseigner la passerelle.</summary>
    public string? Address { get; private set; }

    public ICommand OpenFolderCommand { get; }
    public ICommand AcceptCommand { get; }
    public ICommand ActivateCommand { get; }

    public StormshieldImportViewModel(List<RDPConnManager.Wpf.Views.Tunnels.StormshieldImport.Site> sites)
    {
        Sites = sites;
        // The field is set directly during construction; it is null when the list is empty.
        _selected = sites.FirstOrDefault();
        InfoText = sites.Count == 0 ? L.T("tunnels.stormshield.none") : L.T("tunnels.stormshield.info");
        // Checked only once, so OpenFolderCommand stays disabled if the folder is created while
        // the dialog is open.
        _folderExists = Directory.Exists(RDPConnManager.Wpf.Views.Tunnels.StormshieldImport.SitesFolder);

        OpenFolderCommand = new RelayCommand(() => System.Diagnostics.Process.Start("explorer.exe", RDPConnManager.Wpf.Views.Tunnels.StormshieldImport.SitesFolder), () => _folderExists);
        // Enabled whenever sites exist, even with no selection; Accept then returns without
        // closing.
        AcceptCommand = new RelayCommand(Accept, () => Sites.Count > 0);
        ActivateCommand = new RelayCommand<RDPConnManager.Wpf.Views.Tunnels.StormshieldImport.Site>(_ => Accept());
    }

    private void Accept()
    {
        if (Selected is not { } site)
        {
            return;
        }

        try
        {
            // Build runs before anything is assigned, so on failure Config and Address stay null
            // and the dialog stays open.
            Config = RDPConnManager.Wpf.Views.Tunnels.StormshieldImport.Build(site, Compatibility);
            Address = site.Address;
            RequestClose(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Info.Show(InfoBarSeverity.Error, L.F("tunnels.stormshield.buildFailed", ("address", site.Address)), ex.Message);
        }
    }
}
