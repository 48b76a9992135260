using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Registers;

namespace RDPConnManager.Wpf.Views.Registers
{
    /// <summary>The register dialog for <see cref="CertificateFetchViewModel" />, opened by RegistryWindows.</summary>
    public partial class CertificateFetchWindow : Window
    {
        public CertificateFetchWindow(CertificateFetchViewModel model)
        {
            InitializeComponent();
            Model = ViewBinding.Bind(this, model);
        }

        public CertificateFetchViewModel Model { get; }
    }
}
