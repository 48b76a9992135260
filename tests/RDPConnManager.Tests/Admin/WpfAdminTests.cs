using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Admin;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Tests.Admin;

/// <summary>The WPF-free logic of the admin console: who has access.</summary>
public class WpfAdminTests
{
    [Fact]
    public void WhoHasAccessListsEachRouteAndClosesTowardsThePageAsked()
    {
        var anna = new AppUser { Login = "anna", DisplayName = "Anna", Role = UserRole.Admin };
        var olek = new AppUser { Login = "olek", Role = UserRole.User };
        var vm = new WhoHasAccessViewModel("srv-app01",
        [
            (anna, [(AccessVia.Group, "Helpdesk"), (AccessVia.Admin, "")]),
            (olek, [(AccessVia.Direct, "Klient A / srv-app01")]),
        ]);
        // A sentinel value, so the final check shows that CloseRequested actually fired.
        string? closed = "none";
        // Next is read at close time, and it names the page to open.
        vm.CloseRequested += _ => closed = vm.Next;

        vm.GroupsCommand.Execute(null);

        // The display name is used when present, and the login when not.
        Assert.Equal(["Anna", "olek"], vm.Rows.Select(r => r.User));
        // The admin row names its group and shows no badge for the empty admin route.
        Assert.Equal("Helpdesk, ", vm.Rows[0].Via);
        // A group route gets a Success badge, and the admin route gets no badge.
        Assert.Equal([("Helpdesk", Tone.Success)], vm.Rows[0].Sources.Select(s => (s.Text, s.Tone)));
        Assert.Equal(Tone.Info, vm.Rows[1].Sources.Single().Tone);
        Assert.Equal(L.T("admin.whoHasAccess.roles.user"), vm.Rows[1].Role);
        Assert.Equal(L.N("admin.whoHasAccess.count", 2), vm.CountText);
        // The groups command closes the dialog towards the groups page.
        Assert.Equal("groups", closed);
    }
}
