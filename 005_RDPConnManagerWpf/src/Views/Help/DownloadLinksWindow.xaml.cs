using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Help;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>The server's download addresses (page, station, program), to copy or open.</summary>
public partial class DownloadLinksWindow
{
    public DownloadLinksWindow(Uri server)
    {
        InitializeComponent();
        ViewBinding.Bind(this, new DownloadLinksViewModel(server));
    }
}
