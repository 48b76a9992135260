using System.Windows.Media.Imaging;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Help;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>The "change avatar" dialog; true when the new picture (or its removal) was saved.</summary>
public partial class AvatarWindow
{
    public AvatarWindow(ApiConnectionStore? api, string login, string name, BitmapSource? current)
    {
        InitializeComponent();
        ViewBinding.Bind(this, new AvatarViewModel(api, login, name, current));
    }
}
