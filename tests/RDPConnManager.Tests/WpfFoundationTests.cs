using RDPConnManager.Link;

namespace RDPConnManager.Tests;

public class WpfFoundationTests
{
    [Fact]
    public void AppLinksRoundTripAndForeignLinksAreRefused()
    {
        // The argument keeps its space and slash through the round trip.
        Assert.Equal(("connect", "node 1/a"), AppLink.Parse(AppLink.ConnectLink("node 1/a")));
        Assert.Equal("client", AppLink.Parse(AppLink.ClientLink("c1"))?.Verb);
        // Arguments that are not app links are skipped, and the link found is returned as given.
        Assert.Equal(AppLink.NodeLink("x"), AppLink.FromArgs(["--flag", AppLink.NodeLink("x")]));
        // A link with another scheme, or with no argument after the verb, parses to null.
        Assert.Null(AppLink.Parse("https://connect/1"));
        Assert.Null(AppLink.Parse(AppLink.Scheme + "://connect/"));
        Assert.Null(AppLink.FromArgs(["plain"]));
    }
}

public class WpfStartChainTests
{
    [Fact]
    public void ErrorLogEntriesAreReadBackAfterTheMarker()
    {
        // The marker is set two seconds early so the entry written next falls after it.
        var before = DateTime.Now.AddSeconds(-2);
        RDPConnManager.ErrorLog.Write("Test place", new InvalidOperationException("first line\nsecond line"), source: "test");

        // Earlier runs may have left entries, so only the newest one is checked.
        var entry = RDPConnManager.ErrorLog.ReadSince(before).Last();

        // The source is appended to the place in brackets.
        Assert.Equal("Test place [test]", entry.Where);
        Assert.Equal(Versions.CurrentText, entry.Version);
        Assert.Contains("second line", entry.Text);
        // A marker in the future returns none of the entries.
        Assert.DoesNotContain(RDPConnManager.ErrorLog.ReadSince(DateTime.Now.AddMinutes(1)), e => e.Where == entry.Where);
    }

    [Fact]
    public void StartupGuardCountsStartsThatNeverCompleted()
    {
        // Clears any state left by earlier runs so the first count is zero.
        RDPConnManager.Wpf.Services.StartupGuard.Exit();
        var first = RDPConnManager.Wpf.Services.StartupGuard.Begin();
        // A second Begin without Complete counts one unfinished start.
        var afterCrash = RDPConnManager.Wpf.Services.StartupGuard.Begin();
        RDPConnManager.Wpf.Services.StartupGuard.Complete();
        // Complete resets the count, so the next start sees zero.
        var afterSuccess = RDPConnManager.Wpf.Services.StartupGuard.Begin();
        RDPConnManager.Wpf.Services.StartupGuard.Exit();

        Assert.Equal([0, 1, 0], new[] { first, afterCrash, afterSuccess });
        // With no unfinished starts, no rollback is offered.
        Assert.False(RDPConnManager.Wpf.Services.StartupGuard.OfferRollback(afterSuccess));
    }

    [Fact]
    public void AccountFormsNeedALoginAndAPolicyPasswordThatMatches()
    {
        const string password = "Kx7!pQ2#mW9$vR4z";

        // Validate returns null for a valid form and an error otherwise: an empty login, a login
        // with a space, a mismatched confirmation and an empty required password each fail.
        Assert.NotNull(RDPConnManager.UI.UserValidation.Validate("", password, password, requirePassword: true));
        Assert.NotNull(RDPConnManager.UI.UserValidation.Validate("jan kowalski", password, password, requirePassword: true));
        Assert.NotNull(RDPConnManager.UI.UserValidation.Validate("jan", password, password + "x", requirePassword: true));
        Assert.NotNull(RDPConnManager.UI.UserValidation.Validate("jan", "", "", requirePassword: true));
        // Without requirePassword, an empty password passes.
        Assert.Null(RDPConnManager.UI.UserValidation.Validate("jan", "", "", requirePassword: false));
        Assert.Null(RDPConnManager.UI.UserValidation.Validate("jan", password, password, requirePassword: true));
    }
}

public class WpfLoginViewModelTests
{
    private const string Strong = "Master-Pass-1234";

    [Fact]
    public void MasterPasswordUnlockClosesOnlyWithAPasswordThatOpens()
    {
        var vm = new RDPConnManager.Wpf.ViewModels.Login.MasterPasswordViewModel(
            new RDPConnManager.Data.MasterPasswordRequest(RDPConnManager.UI.MasterPasswordMode.Unlock, "db", IsShared: false,
                RememberDefault: false, Validate: p => p == Strong));
        var closed = new List<bool?>();
        var retries = 0;
        vm.CloseRequested += closed.Add;
        vm.RetryPasswordRequested += () => retries++;

        // A wrong password asks for a retry and keeps the dialog open, and unlock mode shows no
        // confirmation field.
        vm.Password = "wrong";
        vm.OkCommand.Execute(null);
        Assert.Empty(closed);
        Assert.Equal(1, retries);
        Assert.False(vm.ShowConfirm);

        vm.Password = Strong;
        vm.OkCommand.Execute(null);
        Assert.Equal([true], closed);
    }

    [Fact]
    public void NewMasterPasswordAndFirstAdminNeedPolicyAndConfirmation()
    {
        var create = new RDPConnManager.Wpf.ViewModels.Login.MasterPasswordViewModel(
            new RDPConnManager.Data.MasterPasswordRequest(RDPConnManager.UI.MasterPasswordMode.Create, "db", IsShared: false, RememberDefault: true));
        // The confirmation differs by one character, so the admin dialog must show an error and
        // stay open.
        var admin = new RDPConnManager.Wpf.ViewModels.Login.AdminSetupViewModel("db") { LoginText = "admin", Password = Strong, Confirm = Strong + "!" };
        var closed = new List<bool?>();
        create.CloseRequested += closed.Add;
        admin.CloseRequested += closed.Add;

        create.Password = "short";
        create.Confirm = "short";
        create.OkCommand.Execute(null);
        // A weak password and a mismatched confirmation must give different errors.
        var weak = create.Error;
        create.Password = Strong;
        create.OkCommand.Execute(null);
        var mismatch = create.Error;
        create.Confirm = Strong;
        create.OkCommand.Execute(null);
        admin.OkCommand.Execute(null);

        // Remember starts from RememberDefault.
        Assert.True(create.Remember);
        Assert.NotEmpty(weak);
        Assert.NotEqual(weak, mismatch);
        Assert.NotEmpty(admin.Error);
        Assert.Equal([true], closed);
    }
}
