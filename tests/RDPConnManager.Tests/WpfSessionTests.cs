using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Security;
using RDPConnManager.UI;

namespace RDPConnManager.Tests;

/// <summary>DatabaseSession.Open as the program runs it, with scripted prompts in place of the login windows.</summary>
public class WpfSessionTests : TempStoreTest
{
    /// <summary>
    /// Fixed passwords, so a later Open in the same test can unlock what an earlier Open created.
    /// </summary>
    private const string Master = "Master-Pass-1234";
    private const string AdminPassword = "Admin-Pass-1234";

    /// <summary>
    /// Each call builds a fresh config that names the same file under Dir, so a test can reopen
    /// what it created. ChooseStore in ScriptedPrompts throws, so Open must never need to ask for a
    /// store.
    /// </summary>
    private AppConfig LocalConfig() => new() { DatabaseType = DatabaseType.Sqlite, SqlitePath = Path.Combine(Dir, "connections.db"), SkipStartupDialog = true };

    /// <summary>The master-password window: each typed password is checked as the window checks it; null when all failed (cancelled).</summary>
    private static Func<MasterPasswordRequest, PasswordPromptResult?> Typed(params string[] passwords) => request =>
        passwords.FirstOrDefault(p => request.Validate?.Invoke(p) ?? true) is { } accepted ? new PasswordPromptResult(accepted, false) : null;

    [Fact]
    public void LocalFileCreatesTheMasterPasswordAndUnlocksWithIt()
    {
        var config = LocalConfig();
        var first = new ScriptedPrompts();
        // The file is new, so the only prompt is a Create. Its answer is returned without any
        // check.
        first.Master.Enqueue(request => new PasswordPromptResult(Master, false));
        var created = DatabaseSession.Open(first, config);
        var secret = created!.Crypto.Encrypt("secret");

        var second = new ScriptedPrompts();
        // "wrong" fails the window's check and is skipped, so the prompt closes with the second
        // password.
        second.Master.Enqueue(Typed("wrong", Master));
        var reopened = DatabaseSession.Open(second, config);

        // A file opened by master password has no account user.
        Assert.Null(created.User);
        Assert.Equal(["master:Create"], first.Asked);
        Assert.Equal(["master:Unlock"], second.Asked);
        // Decrypting with the reopened session shows that the typed password brought back the same
        // key.
        Assert.Equal("secret", reopened!.Crypto.Decrypt(secret));
    }

    [Fact]
    public void LocalFileRefusesAWrongOrCancelledMasterPassword()
    {
        var config = LocalConfig();
        var setup = new ScriptedPrompts();
        setup.Master.Enqueue(_ => new PasswordPromptResult(Master, false));
        DatabaseSession.Open(setup, config);

        var wrong = new ScriptedPrompts();
        // A window that closes with a password its check never accepted.
        wrong.Master.Enqueue(_ => new PasswordPromptResult("wrong", false));
        var cancelled = new ScriptedPrompts();
        // Both passwords fail the check, so Typed returns null, as a cancelled window does.
        cancelled.Master.Enqueue(Typed("wrong", "also wrong"));
        var newFile = new ScriptedPrompts();
        // Null on the first prompt of a new file leaves it without a master password, and Open
        // returns null.
        newFile.Master.Enqueue(_ => null);

        Assert.Null(DatabaseSession.Open(wrong, config));
        Assert.Null(DatabaseSession.Open(cancelled, config));
        Assert.Null(DatabaseSession.Open(newFile, LocalConfig(), reuseStore: NewStore("other.db")));
    }

    [Fact]
    public void RememberedMasterPasswordThatNoLongerOpensIsForgottenAndAsked()
    {
        var config = LocalConfig();
        var setup = new ScriptedPrompts();
        setup.Master.Enqueue(_ => new PasswordPromptResult(Master, false));
        var created = DatabaseSession.Open(setup, config)!;
        var key = DatabaseSession.MasterKey(created.Store);
        // An entry under the store's key that cannot open it.
        config.RememberedMasterPasswords[key] = "not a protected password";

        var prompts = new ScriptedPrompts();
        prompts.Master.Enqueue(Typed(Master));

        Assert.NotNull(DatabaseSession.Open(prompts, config));
        // Open falls back to the Unlock prompt and removes the unusable entry.
        Assert.Equal(["master:Unlock"], prompts.Asked);
        Assert.False(config.RememberedMasterPasswords.ContainsKey(key));
    }

    /// <summary>A file with an account, saved by the store as the users page saves it: its start goes to the login window.</summary>
    private CryptoService SeedAccount(bool isActive = true, bool mustChangePassword = false)
    {
        // The returned CryptoService holds the key wrapped in the account's envelope, so data it
        // encrypts must decrypt after a login.
        var crypto = CryptoService.CreateNew(AdminPassword, out var envelope);
        // Saved straight into connections.db, the file that LocalConfig points to.
        NewStore("connections.db").SaveUser(new AppUser
        {
            Login = "admin", DisplayName = "Admin", Role = UserRole.Admin, Envelope = envelope, IsActive = isActive, MustChangePassword = mustChangePassword,
        });
        return crypto;
    }

    [Fact]
    public void SharedFileLogsInWithTheSavedAccount()
    {
        var config = LocalConfig();
        SeedAccount();
        var prompts = new ScriptedPrompts();
        string? wrong = null, right = null;
        prompts.Logins.Enqueue(request =>
        {
            // Authenticate returns null on success and a localized message otherwise.
            wrong = request.Authenticate("admin", "wrong");
            right = request.Authenticate("admin", AdminPassword);
            return new PasswordPromptResult(AdminPassword, false);
        });
        var session = DatabaseSession.Open(prompts, config);

        Assert.Equal(["login"], prompts.Asked);
        Assert.Equal(L.T("core.api.badLogin"), wrong);
        Assert.Null(right);
        Assert.Equal("admin", session!.User!.Login);
        // A successful login records the account per store profile, ready for the next login
        // window.
        Assert.Equal("admin", config.LastLogins[session.Store.ProfileKey]);
    }

    [Fact]
    public void AccountLoginRefusesUnknownAndBlockedAccountsAndACancelledWindow()
    {
        var config = LocalConfig();
        SeedAccount(isActive: false);
        var prompts = new ScriptedPrompts();
        string? unknown = null, blocked = null;
        prompts.Logins.Enqueue(request =>
        {
            // An unknown login gets the generic bad-login text. A known but inactive account is
            // told it is blocked.
            unknown = request.Authenticate("nobody", AdminPassword);
            blocked = request.Authenticate("admin", AdminPassword);
            // Null means the window was cancelled, so Open returns null.
            return null;
        });

        Assert.Null(DatabaseSession.Open(prompts, config));
        Assert.Equal(L.T("core.api.badLogin"), unknown);
        Assert.Equal(L.T("core.session.accountBlocked"), blocked);
    }

    [Fact]
    public void TemporaryPasswordIsReplacedAtLoginAndKeepsTheData()
    {
        const string NewPassword = "Own-Pass-567890";
        var config = LocalConfig();
        var secret = SeedAccount(mustChangePassword: true).Encrypt("secret");

        var prompts = new ScriptedPrompts();
        // The window closes only if the temporary password is accepted.
        prompts.Logins.Enqueue(request => request.Authenticate("admin", AdminPassword) is null ? new PasswordPromptResult(AdminPassword, false) : null);
        MasterPasswordRequest? asked = null;
        // After a login with MustChangePassword, Open asks for a new password in Change mode. This
        // answer becomes the account's password.
        prompts.Master.Enqueue(request => { asked = request; return new PasswordPromptResult(NewPassword, false); });
        var changed = DatabaseSession.Open(prompts, config);

        var later = new ScriptedPrompts();
        string? oldPassword = null;
        later.Logins.Enqueue(request =>
        {
            // The temporary password no longer signs in.
            oldPassword = request.Authenticate("admin", AdminPassword);
            return request.Authenticate("admin", NewPassword) is null ? new PasswordPromptResult(NewPassword, false) : null;
        });
        var relogged = DatabaseSession.Open(later, config);

        Assert.Equal(MasterPasswordMode.Change, asked!.Mode);
        Assert.Equal("admin", asked.Login);
        Assert.False(changed!.User!.MustChangePassword);
        Assert.Equal(L.T("core.api.badLogin"), oldPassword);
        // Data encrypted before the change still decrypts, so the change kept the data key.
        Assert.Equal("secret", relogged!.Crypto.Decrypt(secret));
    }

    [Fact]
    public void ServerWaitingForSetupGetsItsFirstAdminBeforeTheLogin()
    {
        var server = new FakeApiServer { Info = new ServerInfo("fake", "6.3.0", 1, true, 8, "6.0.0") };
        var api = new ApiConnectionStore("https://rcm.example.test/", server);
        var config = LocalConfig();
        // The setup code is typed into the text prompt before the admin form.
        var prompts = new ScriptedPrompts { TextAnswer = server.SetupCode };
        prompts.Admins.Enqueue(new AdminSetupResult("boss", "Boss", AdminPassword, false));
        LoginPromptRequest? shown = null;
        prompts.Logins.Enqueue(request => { shown = request; return null; });

        Assert.Null(DatabaseSession.Open(prompts, config, reuseStore: api));
        // Order checked: code, first admin, a notice, then the login window.
        Assert.Equal(["text", "admin", "info", "login"], prompts.Asked);
        Assert.Equal("boss", server.AdminLogin);
        // The login window opens with the new admin's login filled in.
        Assert.Equal("boss", shown!.LastLogin);
        // The server now signs the new admin in with the password sealed under the setup code.
        api.Login("boss", AdminPassword);
        Assert.True(api.IsLoggedIn);

        // A wrong setup code is refused by the server and ends the start without a login window.
        var refused = new ScriptedPrompts { TextAnswer = "WRONG-CODE" };
        refused.Admins.Enqueue(new AdminSetupResult("boss", "Boss", AdminPassword, false));
        // A separate server, so the refused attempt sees no admin created above.
        var fresh = new FakeApiServer { Info = server.Info };
        Assert.Null(DatabaseSession.Open(refused, config, reuseStore: new ApiConnectionStore("https://rcm.example.test/", fresh)));
        // The refusal shows a warning, and Open ends there.
        Assert.Equal(["text", "admin", "warning"], refused.Asked);
        Assert.Null(fresh.AdminLogin);
    }

    [Fact]
    public void SecurityKeyChallengeIsAnsweredByThePromptAndAClosedPromptEndsTheSignIn()
    {
        var server = new FakeApiServer { KeyRequest = new SecurityKeyRequest("ch1", "example.test", "https://rcm.example.test", ["a2V5"], "required", 60000) };
        // The account's envelope is made from the same password the login types.
        CryptoService.CreateNew(FakeApiServer.Password, out var envelope);
        server.Envelope = envelope;
        var prompts = new ScriptedPrompts();
        // One queued answer per Authenticate call, in this order.
        prompts.Keys.Enqueue(null);
        prompts.Keys.Enqueue(new SecurityKeyPromptResult(null, "no key here"));
        prompts.Keys.Enqueue(new SecurityKeyPromptResult(new SecurityKeyAssertion("a2V5", "{}", "ad", "signed:ch1")));
        var answers = new List<string?>();
        prompts.Logins.Enqueue(request =>
        {
            // Each Authenticate meets the key challenge and uses up one queued answer.
            for (var i = 0; i < 3; i++) answers.Add(request.Authenticate(FakeApiServer.Account, FakeApiServer.Password));
            return null;
        });

        Assert.Null(DatabaseSession.Open(prompts, LocalConfig(), reuseStore: new ApiConnectionStore("https://rcm.example.test/", server)));
        // Closed prompt, a key-only account without a key, then the key's assertion that the server accepts.
        Assert.Equal(L.T("core.session.signInCancelledCode"), answers[0]);
        Assert.Equal("no key here", answers[1]);
        Assert.Null(answers[2]);
        Assert.Equal(["login", "key:ch1", "key:ch1", "key:ch1"], prompts.Asked);
        // Only the accepted assertion counts as a login on the server.
        Assert.Equal(1, server.Logins);
    }

    [Fact]
    public void LoginWindowsActivationLinkRunsTheActivationWithTheTypedAccount()
    {
        var server = new FakeApiServer();
        var api = new ApiConnectionStore("https://rcm.example.test/", server);
        var prompts = new ScriptedPrompts { CodeAnswer = "WRONG-CODE-0000" };
        string? caption = null, missing = null, refused = null, activated = "";
        prompts.Logins.Enqueue(request =>
        {
            // Drives the login view model over the request that Open built.
            var vm = new RDPConnManager.Wpf.ViewModels.Login.LoginViewModel(request) { LoginText = "ewa" };
            caption = vm.ExtraActionCaption;
            // Without a password, the action stops at the missing-field error.
            vm.ExtraActionCommand.Execute(null);
            missing = vm.Error;
            vm.Password = "Ewa-pass-1234";
            // With a password, the wrong code reaches the server, and its refusal becomes the
            // error text.
            vm.ExtraActionCommand.Execute(null);
            refused = vm.Error;
            // A right code activates the account (the window then signs in with it).
            prompts.CodeAnswer = server.SetupCode;
            // Item2 is the action itself. Null means it succeeded.
            activated = request.ExtraAction!.Value.Item2("ewa", "Ewa-pass-1234");
            return null;
        });

        Assert.Null(DatabaseSession.Open(prompts, LocalConfig(), reuseStore: api));
        Assert.Equal(L.T("core.session.activateLink"), caption);
        Assert.Equal(L.T("ui.login.missing"), missing);
        Assert.Equal("Invalid activation code", refused);
        Assert.Null(activated);
        // The account's key is derived from its password with the server's salt, and the password now signs in.
        var kek = CryptoService.DeriveKek("Ewa-pass-1234", new KeyEnvelope(ApiCrypto.B64(server.KeySalt), 1000, ""));
        Assert.Equal(ApiCrypto.B64(kek), server.ActivatedKek);
        api.Login("ewa", "Ewa-pass-1234");
        Assert.True(api.IsLoggedIn);
    }

    /// <summary>
    /// Each prompt takes the next queued answer and logs its kind in Asked. Dequeue on an empty
    /// queue throws, so an unexpected window fails the test.
    /// </summary>
    private sealed class ScriptedPrompts : ISessionPrompts
    {
        public Queue<Func<MasterPasswordRequest, PasswordPromptResult?>> Master { get; } = new();
        public Queue<Func<LoginPromptRequest, PasswordPromptResult?>> Logins { get; } = new();
        public Queue<AdminSetupResult?> Admins { get; } = new();
        public Queue<SecurityKeyPromptResult?> Keys { get; } = new();
        public List<string> Asked { get; } = [];

        public bool ShiftPressed => false;
        public void SetStatus(string status) { }
        public void HideSplash() { }
        public void Warning(string title, string message) => Asked.Add("warning");
        public void Info(string title, string message) => Asked.Add("info");
        public bool UpdateBecauseTooOld(ApiConnectionStore api, VersionMismatchException mismatch) => false;
        /// <summary>
        /// Throws, so a test fails if Open ever asks which store to use.
        /// </summary>
        public IConnectionStore? ChooseStore(AppConfig config) => throw new InvalidOperationException("no picker in these tests");
        public string? CodeAnswer { get; set; }
        /// <summary>
        /// Code prompts are not logged in Asked, so the asserted sequences leave them out.
        /// </summary>
        public string? Code(CodePromptRequest request) => CodeAnswer;
        public string? TextAnswer { get; set; }

        public string? Text(string title, string prompt)
        {
            Asked.Add("text");
            return TextAnswer;
        }

        public PasswordPromptResult? MasterPassword(MasterPasswordRequest request)
        {
            // The mode is logged so that Create, Unlock and Change can be told apart.
            Asked.Add("master:" + request.Mode);
            return Master.Dequeue()(request);
        }

        public PasswordPromptResult? Login(LoginPromptRequest request)
        {
            Asked.Add("login");
            return Logins.Dequeue()(request);
        }

        public SecurityKeyPromptResult? SecurityKey(SecurityKeyRequest request, string login, string? error)
        {
            Asked.Add("key:" + request.Challenge);
            return Keys.Dequeue();
        }

        public AdminSetupResult? AdminSetup(string databaseDescription)
        {
            Asked.Add("admin");
            return Admins.Dequeue();
        }
    }
}
