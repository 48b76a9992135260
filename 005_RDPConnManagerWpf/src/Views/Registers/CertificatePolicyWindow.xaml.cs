/*
 * Code-behind for the certificate policy dialog: it loads the XAML layout, binds the given view
 * model, and exposes it through Model.
 */
using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Registers;

namespace RDPConnManager.Wpf.Views.Registers
{
    public partial class CertificatePolicyWindow : Window
    {
        public CertificatePolicyWindow(CertificatePolicyViewModel model)
        {
            InitializeComponent();
            Model = ViewBinding.Bind(this, model);
        }

        public CertificatePolicyViewModel Model { get; }
    }
}
