/*
 * Code-behind for the certificates window: it loads the XAML layout, binds the given view model,
 * and exposes it through Model.
 */
using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Registers;

namespace RDPConnManager.Wpf.Views.Registers
{
    public partial class CertificatesWindow : Window
    {
        public CertificatesWindow(CertificatesViewModel model)
        {
            InitializeComponent();
            Model = ViewBinding.Bind(this, model);
        }

        public CertificatesViewModel Model { get; }
    }
}
