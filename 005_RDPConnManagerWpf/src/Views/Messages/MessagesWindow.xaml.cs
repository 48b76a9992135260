using System.Windows;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Messages;

namespace RDPConnManager.Wpf.Views.Messages;

/// <summary>
/// Bandeja de mensajes con un técnico concreto (menú 🗣
/// Operaciones). Toda la lógica vive en <see cref="MessagesViewModel"/>; aquí
/// sólo se enlazan las vistas y se abren los diálogos (CLAUDE.md).
/// `DataContext` = su <see cref="MessagesViewModel"/>.
/// </summary>
public partial class MessagesWindow
{
    private readonly MessagesViewModel _vm;

    public MessagesWindow(IMessagingApi api, string myId, Action changed, Action? openTeam = null)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new MessagesViewModel(api, myId, changed, openTeam));
        // The dialog result is passed back as returned: null or false when cancelled.
        _vm.ShowGroupChatEditor = editor =>
        {
            var dlg = new GroupChatWindow(editor) { Owner = this };
            return dlg.ShowDialog();
        };

        // Marcar lo ya visto cuando la ventana vuelve a mostrarse o se restaura de
        // la barra de tareas (mensajería.md §52).
        IsVisibleChanged += (_, _) => UpdateShown();
        // Minimizing leaves IsVisible unchanged, so only StateChanged reports a restore from the
        // taskbar.
        StateChanged += (_, _) => UpdateShown();
    }

    /// <summary>Visible y desplegada — el visto (marcado y badge) sólo aplica a una ventana
    /// que se está viendo; minimizada, el alta entrante es lo que manda.</summary>
    private void UpdateShown() => _vm.IsShown = IsVisible && WindowState != WindowState.Minimized;

    /// <summary>Abre directamente el chat con un usuario concreto (p. ej. al hacer clic en una notificación).</summary>
    public void OpenWith(string userId)
    {
        // Before Loaded, ThreadView cannot take focus yet, so both the open and the focus are
        // deferred. Each call made before loading adds its own handler, and all of them run in
        // order.
        if (IsLoaded)
        {
            _vm.Open(userId);
            ThreadView.FocusCompose();
        }
        else
        {
            Loaded += (_, _) =>
            {
                _vm.Open(userId);
                ThreadView.FocusCompose();
            };
        }
    }

    /// <summary>Abre directamente un chat de grupo por su id (p. ej. al hacer clic en una notificación).</summary>
    public void OpenChat(string chatId)
    {
        if (IsLoaded)
        {
            _vm.OpenChat(chatId);
            ThreadView.FocusCompose();
        }
        else
        {
            Loaded += (_, _) =>
            {
                _vm.OpenChat(chatId);
                ThreadView.FocusCompose();
            };
        }
    }

    /// <summary>Alguien está escribiendo en un grupo — lo enseña en la conversación abierta si es ese.</summary>
    public void ShowGroupTyping(string chatId, string name)
        => _vm.ShowGroupTyping(chatId, name);

    /// <summary>Llega una reacción a un chat de grupo — repinta los globos sin recargar.</summary>
    public void OnChatReaction(string chatId) => _vm.OnChatReaction(chatId);

    /// <summary>El creador editó el grupo o cambió sus miembros — se rehace si es la
    /// conversación abierta.</summary>
    public void OnChatChanged(string chatId, bool member) => _vm.OnChatChanged(chatId, member);

    /// <summary>La ventana la está viendo alguien — visible y activa. La señal de presencia del marcado y
    /// el badge (mensajería.md §53): "visible" a secas miente si la ventana se quedó detrás de otra.</summary>
    public bool IsViewing => IsVisible && IsActive && WindowState != WindowState.Minimized;

    /// <summary>
    /// With no open thread this compares null against userId, so it is true only when userId is
    /// null.
    /// </summary>
    public bool IsOpenWith(string userId) => _vm.Thread?.WithId == userId;

    /// <summary>La conversación abierta es de ese grupo.</summary>
    public bool IsChatOpen(string chatId) => _vm.Thread is { } t && t.IsGroup && t.WithId == chatId;

    public void ShowTyping(string fromUserId)
        => _vm.ShowTyping(fromUserId);

    /// <summary>
    /// Llega una reacción a un mensaje propio — repinta la fila si la conversación
    /// con quien reacciona es la abierta, y si no el puntito de la bandeja nota que
    /// hay algo ahí (intercambio-pos-audit P2-D4).
    /// </summary>
    public void OnReaction(string messageId, string fromUserId)
        => _vm.OnReaction(messageId, fromUserId);

    /// <summary>
    /// Aviso del servidor de llamadas con esos usuarios: si la conversación abierta
    /// es con uno de ellos, recarga sus llamadas sin recargar el chat.
    /// </summary>
    public void ReloadCalls(IReadOnlyCollection<string> userIds)
    {
        // Only the open conversation is reloaded; the task is not awaited, so its errors are not
        // observed here.
        if (_vm.Thread is { } thread && userIds.Contains(thread.WithId))
            thread.ReloadCallsAsync();
    }

    /// <summary>El servidor se ha reconocido otra vez (<c>SetServer</c>): recargar lo que corresponde.</summary>
    public void RefreshFromServer() => _vm.RefreshFromServer();
}
