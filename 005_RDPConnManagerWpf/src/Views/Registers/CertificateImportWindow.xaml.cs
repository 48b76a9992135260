using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Registers;

namespace RDPConnManager.Wpf.Views.Registers
{
    /// <summary>The register dialog for <see cref="CertificateImportViewModel" />, opened by RegistryWindows.</summary>
    public partial class CertificateImportWindow : Window
    {
        public CertificateImportWindow(CertificateImportViewModel model)
        {
            InitializeComponent();
            Model = ViewBinding.Bind(this, model);
        }

        public CertificateImportViewModel Model { get; }
    }
}
