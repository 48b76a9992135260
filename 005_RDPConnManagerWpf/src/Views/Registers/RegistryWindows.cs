using System;
using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels;
using RDPConnManager.Wpf.ViewModels.Registers;

namespace RDPConnManager.Wpf.Views.Registers
{
    /// <summary>
    /// Opens the register dialogs modally.
    /// </summary>
    public static class RegistryWindows
    {
        /// <summary>
        /// Open a register dialog over <paramref name="owner" /> and return whether the
        /// admin confirmed.
        /// </summary>
        public static bool ShowDialog(WindowViewModel model, Window? owner)
        {
            // Each view model type maps to exactly one dialog; any other type throws before a
            // window is built.
            Window window = model switch
            {
                CertificateImportViewModel import => new CertificateImportWindow(import),
                CertificateRequestViewModel request => new CertificateRequestWindow(request),
                CertificateFetchViewModel fetch => new CertificateFetchWindow(fetch),
                CertificatePolicyViewModel policy => new CertificatePolicyWindow(policy),
                _ => throw new ArgumentException(model.GetType().Name, nameof(model)),
            };

            // Set the owner before ShowDialog, since WPF cannot change it once the window is
            // modal.
            window.Owner = Dialogs.Owner(owner);
            // ShowDialog returns null or false on cancel or close, so only an explicit true counts
            // as confirmed.
            return window.ShowDialog() == true;
        }
    }
}
