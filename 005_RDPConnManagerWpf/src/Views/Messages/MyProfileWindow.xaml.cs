using System.Windows;
using System.Windows.Input;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Messages;

namespace RDPConnManager.Wpf.Views.Messages;

/// <summary>
/// ⚙ Ajustes (mano.md utilidad 27a; preferencias de notificación —
/// mensajería.md §63): editar la publicación con email/teléfono/puesto/bio
/// (y, al Administrador, las preferencias de avisos por email) y las
/// preferencias de avisos en pantalla. Al cerrar, la ventana principal lee
/// <see cref="Saved"/>.
/// </summary>
public partial class MyProfileWindow
{
    private readonly MyProfileViewModel _vm;

    /// <summary>
    /// Prefs como se guardaron al cerrar — leer tras <c>ShowDialog</c>. Con error de
    /// carga sigue el vm vacío y la ventana principal no toca nada.
    /// </summary>
    public NotificationPrefs Saved => _vm.Saved;

    public MyProfileWindow(ApiConnectionStore api, bool isAdmin, AppUser? user = null, EntraSessionState? entra = null)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new MyProfileViewModel(api, isAdmin, user, entra));
        // The wait cursor is application-wide and is cleared only when IsLoading goes back to
        // false; closing mid-load leaves it set.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MyProfileViewModel.IsLoading))
                Mouse.OverrideCursor = _vm.IsLoading ? Cursors.Wait : null;
        };
    }
}
