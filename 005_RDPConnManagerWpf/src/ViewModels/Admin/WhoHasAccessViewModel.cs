using System.Windows.Input;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// Bir düğüme kimlerin erişebildiğini gösteren satırlar ve kullanıcı/grup
/// penceresine geçmek için diyaloğu kapatan komutlar.
/// </summary>
public sealed class WhoHasAccessViewModel : WindowViewModel
{
    /// <summary>
    /// This stays null unless a command closed the dialog, so a close by any other means opens no
    /// page afterwards.
    /// </summary>
    private string? _next;

    /// <param name="nodeName">Sorgu yapılan düğüm/uygulama adı.</param>
    /// <param name="rows">
    /// Hesap satırları: kullanıcı ve erişim kaynakları (grup/doğrudan/yönetici).
    /// </param>
    public WhoHasAccessViewModel(string nodeName, IReadOnlyList<(AppUser User, IReadOnlyList<(AccessVia Via, string Name)> Via)> rows)
    {
        Title = L.F("admin.whoHasAccess.title", ("node", nodeName));
        HeaderText = L.F("admin.whoHasAccess.header", ("node", nodeName));

        // The rows are built once into a list, so Rows does not change if the caller later changes
        // its input.
        Rows = rows.Select(r =>
        {
            // A null or empty display name falls back to the login, so the person column is never
            // left blank while a login exists.
            var userName = r.User.DisplayName is { Length: > 0 } d ? d : r.User.Login;
            var login = r.User.Login;
            // Any role other than Admin or Editor, including values added later, is shown with the
            // plain user label.
            var roleKey = r.User.Role switch
            {
                UserRole.Admin => "admin.whoHasAccess.roles.admin",
                UserRole.Editor => "admin.whoHasAccess.roles.editor",
                _ => "admin.whoHasAccess.roles.user"
            };

            // Sources skips entries with an empty name, while Via joins every name. The two can
            // therefore differ in count.
            var sources = Sources(r.Via);
            return new Row(
                User: userName,
                Login: login,
                Role: L.T(roleKey),
                RoleTone: AdminUi.RoleTone(r.User.Role),
                Via: string.Join(", ", r.Via.Select(v => v.Name)),
                Sources: sources);
        }).ToList();

        // Erişimi olan tüm hesapların sayısı.
        var fullAccess = rows.Count;
        CountText = L.N("admin.whoHasAccess.count", fullAccess);

        UsersCommand = new RelayCommand(() => CloseWith("users"));
        GroupsCommand = new RelayCommand(() => CloseWith("groups"));
    }

    public string Title { get; }
    public string HeaderText { get; }
    public IReadOnlyList<Row> Rows { get; }
    public string CountText { get; }

    /// <summary>Diyalog kapandıktan sonra açılacak sayfa ("users" ya da "groups").</summary>
    public string? Next
    {
        get => _next;
        private set => Set(ref _next, value);
    }

    /// <summary>Diyaloğu kapatıp kullanıcılar sayfasına geçer.</summary>
    public ICommand UsersCommand { get; }

    /// <summary>Diyaloğu kapatıp gruplar sayfasına geçer.</summary>
    public ICommand GroupsCommand { get; }

    private void CloseWith(string next)
    {
        // Next is set before RequestClose so that whoever handles the close already sees the
        // chosen page. Reversing the order would hand over a null target.
        Next = next;
        RequestClose();
    }

    /// <summary>
    /// Erişim kaynakları (grup/yönetici/doğrudan). Tümü aynı rozet
    /// konvansiyonunu (ikon + ton) izler.
    /// </summary>
    private static List<Source> Sources(IReadOnlyList<(AccessVia Via, string Name)> via) =>
        via.Where(v => v.Name.Length > 0)
           .Select(v => v.Via switch
            {
                AccessVia.Group => new Source(v.Name, "\uE902", Tone.Success),
                AccessVia.Admin => new Source(v.Name, "\uE7EF", Tone.Accent),
                _ => new Source(v.Name, "\uE73E", Tone.Info)
            })
           .ToList();

    public sealed record Source(string Text, string Glyph, Tone Tone);

    public sealed record Row(string User, string Login, string Role, Tone RoleTone, string Via, List<Source> Sources);
}
