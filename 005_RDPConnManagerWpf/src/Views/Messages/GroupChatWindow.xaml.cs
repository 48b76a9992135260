using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Messages;

namespace RDPConnManager.Wpf.Views.Messages;

/// <summary>
/// Editor de un grupo de chat local — crear (con miembros iniciales) o editar
/// sus datos y miembros. Toda la lógica vive en
/// <see cref="GroupChatEditorViewModel"/>; aquí sólo se enlazan las vistas
/// (CLAUDE.md). `DataContext` = su <see cref="GroupChatEditorViewModel"/>.
/// </summary>
public partial class GroupChatWindow
{
    public GroupChatWindow(GroupChatEditorViewModel vm)
    {
        InitializeComponent();
        ViewBinding.Bind(this, vm);
        // Focus is deferred to Loaded because NameBox cannot take keyboard focus before the window
        // is shown.
        Loaded += (_, _) =>
        {
            // Al crear, el nombre es lo primero.
            if (vm.IsNew) NameBox.Focus();
        };
    }
}
