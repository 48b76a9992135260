using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Registers;

namespace RDPConnManager.Wpf.Views.Registers
{
    /// <summary>Access reviews (recertification), opened from the Tools menu and the client card.</summary>
    public partial class AccessReviewsWindow : Window
    {
        public AccessReviewsWindow(AccessReviewsViewModel model)
        {
            InitializeComponent();
            Model = ViewBinding.Bind(this, model);
        }

        public AccessReviewsViewModel Model { get; }
    }
}
