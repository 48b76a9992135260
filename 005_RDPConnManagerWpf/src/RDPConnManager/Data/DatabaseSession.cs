using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Security;
using RDPConnManager.UI;

namespace RDPConnManager.Data;

/// <summary>
/// Otwarta baza i odblokowane szyfrowanie. Logowanie działa też na serwerze:
/// konto jest tam, a zapamiętane hasło — jak wszędzie — pilnowane jest lokalnie.
/// </summary>
public sealed class DatabaseSession
{
    public DatabaseSession(IConnectionStore store, CryptoService crypto, AppUser? user)
    {
        // The store passed in is changed in place: its Actor is set before the session keeps it,
        // so any writes the store tags with an actor name the signed-in login from the start.
        Store = WithActor(store, user);
        Crypto = crypto;
        User = user;
    }

    public IConnectionStore Store { get; }

    private static IConnectionStore WithActor(IConnectionStore store, AppUser? user)
    {
        // Without an account (a local database), entries are tagged with the Windows user name.
        store.Actor = user?.Login ?? Environment.UserName;
        return store;
    }

    /// <summary>Odblokowane szyfrowanie danych użytkownika. Wymiana po zmianie hasła, gdy w tym samym kroku trzeba bazę przepisać.</summary>
    public CryptoService Crypto { get; set; }

    public AppUser? User { get; private set; }

    /// <summary>Login użytkownika do adnotacji w bazie.</summary>
    public string? UserLogin => User?.Login;

    /// <summary>
    /// Bieżące uprawnienia użytkownika z konta w bazie. Np. administrator cofnięty ze strony serwera dostaje
    /// natychmiast zwykłego użytkownika, bez ponownego logowania. Bez konta (baza lokalna) zwraca pełny dostęp.
    /// </summary>
    public AccessPolicy LoadAccess()
    {
        if (User is null)
        {
            return AccessPolicy.Unrestricted;
        }

        var user = Store.FindUser(User.Login);
        // Konto zniknęło (inny administrator) albo zostało zablokowane — nie dostaje programu dalej, nawet
        // z pamiętaną sesją; program wraca do ekranu logowania. Bez rozróżnienia powodu — nie ma po co
        // podpowiadać, czy login w ogóle istnieje.
        if (user is null || !user.IsActive || user.Id != User.Id)
        {
            // A null result is how this method reports that the account was deleted, blocked or
            // replaced. The Id comparison catches a login that was deleted and then created again
            // under the same name, which a name lookup alone would accept.
            return null!;
        }

        // The cached account is replaced by the fresh copy from the database, so later checks see
        // the current role and state.
        User = user;
        return AccessPolicy.ForUser(user, Store.GetAccessNodes(user.Id));
    }

    /// <summary>Wpis do dziennika zdarzeń w imieniu bieżącego użytkownika.</summary>
    public void Audit(string action, string? nodeId = null, string? details = null) =>
        Store.AddAudit(UserLogin ?? Environment.UserName, action, nodeId, details);

    /// <summary>
    /// Opens a store and signs in to it: the store picker when it is asked for (a forced switch, Shift
    /// held, or the start dialog not skipped), else the configured store; then the step for its kind —
    /// server login, account login, or the master password of a local file. Null when the user gave up
    /// or an update is being installed.
    /// </summary>
    public static DatabaseSession? Open(ISessionPrompts ui, AppConfig config, bool forceDialog = false,
        bool skipRememberedLogin = false, IConnectionStore? reuseStore = null)
    {
        while (true)
        {
            var session = OpenOnce(ui, config, forceDialog, skipRememberedLogin, reuseStore);
            if (session is not null || !ui.ChangeStoreRequested)
            {
                return session;
            }

            forceDialog = true;
            reuseStore = null;
        }
    }

    private static DatabaseSession? OpenOnce(ISessionPrompts ui, AppConfig config, bool forceDialog,
        bool skipRememberedLogin, IConnectionStore? reuseStore)
    {
        var store = reuseStore;
        if (store is null && (forceDialog || ui.ShiftPressed || !config.SkipStartupDialog))
        {
            // The picker opens the store and checks its schema before it returns it.
            store = ui.ChooseStore(config);
            if (store is null || ui.ExitRequested)
            {
                return null;
            }
        }
        else if (store is null)
        {
            store = config.CreateStore();
            try
            {
                store.EnsureSchema();
            }
            catch (VersionMismatchException mismatch) when (store is ApiConnectionStore tooOld)
            {
                if (ui.UpdateBecauseTooOld(tooOld, mismatch))
                {
                    return null;
                }

                throw;
            }
        }

        return store switch
        {
            ApiConnectionStore api => LoginApi(ui, config, api, skipRememberedLogin),
            _ when store.IsShared || store.HasUsers() => LoginShared(ui, config, store, skipRememberedLogin),
            _ => UnlockLocal(ui, config, store),
        };
    }

    /// <summary>Plik lokalny: zapamiętanie kojarzymy z plikiem, a nie z jego nazwą — żeby się wzajemnie nie nadpisywały.</summary>
    private static DatabaseSession? UnlockLocal(ISessionPrompts ui, AppConfig config, IConnectionStore store)
    {
        var envelope = store.GetMasterEnvelope();
        CryptoService? unlocked = null;

        if (envelope is null)
        {
            // When creating a new database, remembering is on by default and the dialog does not
            // offer the choice.
            var created = ui.MasterPassword(new MasterPasswordRequest(MasterPasswordMode.Create, store.Description, IsShared: false, RememberDefault: true));
            if (created is null)
            {
                return null;
            }

            var crypto = CryptoService.CreateNew(created.Password, out var newEnvelope);
            store.SetMasterEnvelope(newEnvelope);
            // A local database without accounts is remembered under the profile key alone, not
            // under a per-user key.
            RememberPassword(config, MasterKey(store), created.Remember ? created.Password : null);
            return new DatabaseSession(store, crypto, null);
        }

        // Hasło odblokowujące szyfrowanie — sprawdzamy je żywe, a nie tylko przez zapisane wprost hasło —
        // żeby zmiana hasła głównego vaultu nie zostawiła nieprzydatnych wpisów w pamięci.
        if (config.RememberedMasterPasswords.TryGetValue(MasterKey(store), out var saved))
        {
            var password = LocalProtector.TryUnprotectRemembered(saved);
            // The remembered password is tested against the current envelope rather than trusted.
            // After the master password changes elsewhere, the stale entry fails here instead of
            // producing a session that cannot decrypt.
            unlocked = password is null ? null : CryptoService.TryUnlock(password, envelope);
            if (unlocked is not null)
            {
                return new DatabaseSession(store, unlocked, null);
            }

            // A remembered password that no longer unlocks is removed, so it is not retried on
            // every start.
            RememberPassword(config, MasterKey(store), null);
        }

        var result = ui.MasterPassword(new MasterPasswordRequest(MasterPasswordMode.Unlock, store.Description, IsShared: false, RememberDefault: false,
            Validate: pwd => (unlocked = CryptoService.TryUnlock(pwd, envelope)) is not null));
        // Both checks are needed: the dialog can close with a result even though Verify never
        // succeeded, and then there is no unlocked key.
        if (result is null || unlocked is null)
        {
            return null;
        }

        if (result.Remember)
        {
            RememberPassword(config, MasterKey(store), result.Password);
        }

        return new DatabaseSession(store, unlocked, null);
    }

    /// <summary>Plik współdzielony albo SQL: najpierw lista kont, a do niej jedno hasło.</summary>
    private static DatabaseSession? LoginShared(ISessionPrompts ui, AppConfig config, IConnectionStore store, bool skipRemembered)
    {
        if (!store.HasUsers())
        {
            return CreateFirstAdmin(ui, config, store);
        }

        config.LastLogins.TryGetValue(store.ProfileKey, out var lastLogin);
        // A profile the user explicitly signed out of is never logged in automatically, even when
        // passwords are still remembered.
        skipRemembered |= config.IsSignedOut(store.ProfileKey);
        // This only pre-ticks the "remember" option in the dialog; it does not prove the saved
        // password still works.
        var rememberedLogin = lastLogin is not null && config.RememberedMasterPasswords.ContainsKey(UserKey(store, lastLogin));

        // Konto przypięte do Windows loguje się bez pytania, hasłem zapamiętanym przy pierwszym logowaniu.
        // Gdy konta nie ma albo hasło zostało zmienione gdzie indziej, program pyta normalnie.
        if (!skipRemembered
            && FindWindowsUser(store) is { IsActive: true, MustChangePassword: false } windowsUser
            && config.RememberedMasterPasswords.TryGetValue(WindowsKey(store, windowsUser.Login), out var windowsSaved)
            && LocalProtector.TryUnprotectRemembered(windowsSaved) is { } windowsPassword
            && CryptoService.TryUnlock(windowsPassword, windowsUser.Envelope) is { } windowsCrypto)
        {
            store.AddAudit(windowsUser.Login, "login.windows", null, CurrentWindowsAccount);
            config.LastLogins[store.ProfileKey] = windowsUser.Login;
            return CompleteLogin(config, store, windowsUser, windowsCrypto);
        }

        if (!skipRemembered && lastLogin is not null
            && config.RememberedMasterPasswords.TryGetValue(UserKey(store, lastLogin), out var saved))
        {
            var password = LocalProtector.TryUnprotectRemembered(saved);
            var rememberedUser = store.FindUser(lastLogin);
            if (password is not null && rememberedUser is { IsActive: true, MustChangePassword: false } && CryptoService.TryUnlock(password, rememberedUser.Envelope) is { } rememberedCrypto)
            {
                return CompleteLogin(config, store, rememberedUser, rememberedCrypto);
            }

            // Zapis zostaje, gdy konto jest tylko zablokowane albo czeka na zmianę hasła.
            if (password is null || rememberedUser is null or { IsActive: true, MustChangePassword: false })
            {
                // The entry is dropped when it cannot be decrypted, when the account is gone, or
                // when the account is usable and the password was simply wrong. For a blocked
                // account, or one waiting for a password change, the entry is kept for later.
                RememberPassword(config, UserKey(store, lastLogin), null);
            }
        }

        AppUser? user = null;
        CryptoService? crypto = null;

        var result = ui.Login(new LoginPromptRequest(
            store.Description,
            lastLogin,
            (login, pwd) =>
            {
                var candidate = store.FindUser(login);
                if (candidate is null)
                {
                    // An unknown login gets the same message as a wrong password, so the dialog
                    // does not reveal which logins exist.
                    return L.T("core.api.badLogin");
                }

                // The password is checked before the blocked state, so only someone who knows the
                // password learns that the account is blocked.
                var unlocked = CryptoService.TryUnlock(pwd, candidate.Envelope);
                if (unlocked is null)
                {
                    // A failed attempt is logged only when the login exists and the password is
                    // wrong.
                    store.AddAudit(candidate.Login, "login.failed", null, Environment.MachineName);
                    return L.T("core.api.badLogin");
                }

                if (!candidate.IsActive)
                {
                    return L.T("core.session.accountBlocked");
                }

                // The values are written only on full success. The dialog may call this callback
                // several times, and the last successful call wins.
                user = candidate;
                crypto = unlocked;
                return null;
            },
            store,
            null)
        {
            RememberedPassword = RememberedFor(config, store, lastLogin),
            RememberDefault = rememberedLogin,
            ForgetRemembered = name => ForgetLogin(config, store, name),
        });

        if (result is null || user is null || crypto is null)
        {
            return null;
        }

        var password2 = result.Password;

        if (user.MustChangePassword)
        {
            var changed = ui.MasterPassword(new MasterPasswordRequest(MasterPasswordMode.Change, store.Description, IsShared: true, RememberDefault: result.Remember, Title: L.T("core.session.setOwnPasswordTitle"), Info: L.F("core.session.temporaryPassword", ("login", user.Login)), Login: user.Login));
            if (changed is null)
            {
                return null;
            }

            // The same data key is wrapped again under the new password, so existing encrypted
            // connections stay readable. The changed account is written to the database by
            // SaveUser in CompleteLogin.
            user.Envelope = crypto.Wrap(changed.Password);
            user.MustChangePassword = false;
            password2 = changed.Password;
            store.AddAudit(user.Login, "password.change");
        }

        config.LastLogins[store.ProfileKey] = user.Login;
        // The per-login entry follows the user's choice; an empty choice removes any earlier
        // entry.
        RememberPassword(config, UserKey(store, user.Login), result.Remember ? password2 : null);
        // Konto przypięte do bieżącego konta Windows dostaje osobny wpis pod kluczem Windows.
        if (string.Equals(user.WindowsAccount, CurrentWindowsAccount, StringComparison.OrdinalIgnoreCase))
        {
            // The Windows entry is written whatever the "remember" choice was, because automatic
            // login for the linked Windows account depends on it.
            RememberPassword(config, WindowsKey(store, user.Login), password2);
        }

        return CompleteLogin(config, store, user, crypto);
    }

    /// <summary>
    /// The server checks the password itself; the data key is unlocked separately by the caller.
    /// </summary>
    private static AppUser? LoginWithTotp(ISessionPrompts ui, ApiConnectionStore api, string login, string password) =>
        LoginWithSecondFactor(ui, login, (totp, key) => api.Login(login, password, totp, key));

    /// <summary>
    /// Logowanie z drugim składnikiem: najpierw bez niego, a gdy serwer go zażąda — klucz sprzętowy (do trzech
    /// prób), potem kod z aplikacji (do trzech prób), o ile serwer na niego pozwala.
    /// </summary>
    private static AppUser? LoginWithSecondFactor(ISessionPrompts ui, string login, Func<string?, SecurityKeyAssertion?, AppUser?> tryLogin)
    {
        try
        {
            // The first attempt sends no second factor. A server that needs one answers with
            // ApiTotpRequiredException, which carries the allowed methods.
            return tryLogin(null, null);
        }
        catch (ApiTotpRequiredException needs)
        {
            // Ekran powitalny nie może zasłaniać pytania o klucz sprzętowy albo kod.
            ui.HideSplash();
            string? reason = null;
            if (needs.Key is { } keyRequest)
            {
                // A security key is offered first, with at most three attempts. If the prompt is
                // closed, the whole login is cancelled.
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    var key = ui.SecurityKey(keyRequest, login, reason);
                    if (key is null)
                    {
                        return null;
                    }

                    // Having no assertion means the key could not be used. When codes are allowed,
                    // the loop leaves and the key's error is carried into the code prompt as the
                    // reason.
                    if (key.Assertion is null)
                    {
                        if (!needs.TotpAllowed)
                        {
                            throw new ApiAuthException(key.Error ?? L.T("core.session.securityKeyOnly"));
                        }

                        reason = key.Error;
                        break;
                    }

                    try
                    {
                        return tryLogin(null, key.Assertion);
                    }
                    catch (ApiTotpRequiredException asked) when (asked.Key is not null)
                    {
                        // The server issued a new key challenge, and the next attempt uses it.
                        keyRequest = asked.Key;
                    }
                    catch (ApiAuthException fault)
                    {
                        // Po nieudanym sprawdzeniu klucza pobieramy od serwera nowe wyzwanie.
                        reason = fault.Message;
                        try
                        {
                            // A rejected assertion makes the old challenge useless, so a login
                            // without a factor is sent only to obtain a fresh one. If the server
                            // accepts that login, its result is returned directly.
                            return tryLogin(null, null);
                        }
                        catch (ApiTotpRequiredException asked) when (asked.Key is not null)
                        {
                            keyRequest = asked.Key;
                        }
                    }

                    // After the third failed key attempt, a server that accepts only keys ends the
                    // login. Otherwise control falls through to the code prompt.
                    if (attempt == 2 && !needs.TotpAllowed)
                    {
                        throw new ApiAuthException(reason ?? L.T("core.session.securityKeyOnly"));
                    }
                }
            }

            // Codes get three attempts, and each rejection is shown as the reason in the next
            // prompt. Reaching this loop after the key loop means codes are allowed, or the server
            // never asked for a key.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var code = ui.Code(new CodePromptRequest(L.T("core.session.twoStepTitle"), L.F("core.session.twoStepPrompt", ("login", login)), reason));
                if (code is null)
                {
                    return null;
                }

                try
                {
                    return tryLogin(code, null);
                }
                catch (ApiTotpRequiredException)
                {
                    reason = L.T("core.api.codeRequired");
                }
                catch (ApiAuthException fault)
                {
                    reason = fault.Message;
                }
            }

            // The message from the last failure is kept when there is one.
            throw new ApiAuthException(reason ?? L.T("core.session.badTwoStepCode"));
        }
    }

    /// <summary>
    /// Połączenie z serwerem: najpierw uzgodnienie wersji (z wyjątkiem, gdy nie da się połączyć), ewentualne
    /// zakładanie pierwszego administratora, potem sprawdzenie hasła zapamiętanego lokalnie i zwykłe pytanie
    /// o login i hasło.
    /// </summary>
    private static DatabaseSession? LoginApi(ISessionPrompts ui, AppConfig config, ApiConnectionStore api, bool skipRemembered)
    {
        var info = api.GetInfo();
        // The version is checked before setup or any credentials are sent to the server.
        ApiConnectionStore.CheckCompatibility(info);

        // A server still waiting for its first administrator is set up first. Giving up during
        // setup ends the login.
        if (info.SetupRequired && !SetupApiAdmin(ui, config, api))
        {
            return null;
        }

        config.LastLogins.TryGetValue(api.ProfileKey, out var lastLogin);
        skipRemembered |= config.IsSignedOut(api.ProfileKey);
        var rememberedLogin = lastLogin is not null && config.RememberedMasterPasswords.ContainsKey(UserKey(api, lastLogin));

        string? error = null;
        // This is null when the server does not support Entra or offers no usable options. Every
        // Entra step below checks it.
        var entra = PrepareEntra(ui, api, info);

        // Zapamiętane konto Microsoft próbujemy najpierw po cichu.
        string? rememberedEntraAccount = entra is not null && config.EntraAccounts.TryGetValue(api.ProfileKey, out var remembered) ? remembered : null;
        if (entra is not null && !skipRemembered && rememberedEntraAccount is not null)
        {
            try
            {
                // The remembered account id picks the cached Microsoft account, so no window is
                // shown when a token can be renewed silently.
                var silent = entra.Auth.AcquireSilent(accountId: rememberedEntraAccount, loginHint: lastLogin, entra.MinValidity);
                if (silent is not null)
                {
                    var entraResult = TryLoginEntra(ui, config, api, entra, silent, out var failure);
                    if (entraResult is not null)
                    {
                        config.LastLogins[api.ProfileKey] = entraResult.Value.user.Login;
                        RememberEntraAccount(config, api, silent.AccountId ?? rememberedEntraAccount);
                        // An Entra login has no password, so security key setup receives an empty
                        // one.
                        return EnsureTotp(ui, api, entraResult.Value.user)
                            && EnsureSecurityKey(ui, api, entraResult.Value.user, "")
                            ? CompleteApiLogin(config, api, entraResult.Value.user, entraResult.Value.crypto, entra) : null;
                    }

                    // Once this error is set, the remembered-password attempt below is skipped,
                    // and the error is shown on the login screen.
                    if (failure.Error is not null)
                    {
                        error = L.F("entraui.login.rememberedFailed", ("error", failure.Error));
                    }
                }
            }
            catch (EntraSignInException fault)
            {
                error = L.F("entraui.login.rememberedFailed", ("error", fault.Message));
            }
        }

        // Zapamiętane hasło próbujemy tylko wtedy, gdy nic wcześniej nie zawiodło, a serwer nie wymaga
        // wyłącznie logowania Entra.
        if (!skipRemembered && lastLogin is not null && error is null && (entra?.Options.Mode != EntraLoginMode.EntraOnly))
        {
            // Najpierw hasło zapamiętane dla konta Windows, potem dla loginu.
            foreach (var candidateKey in new[] { WindowsKey(api, lastLogin), UserKey(api, lastLogin) })
            {
                if (!config.RememberedMasterPasswords.TryGetValue(candidateKey, out var saved))
                {
                    continue;
                }

                var password = LocalProtector.TryUnprotectRemembered(saved);
                if (password is null)
                {
                    continue;
                }

                try
                {
                    var user = LoginWithTotp(ui, api, lastLogin, password);
                    // A null user means the second-factor prompt was cancelled, not that the
                    // password failed.
                    if (user is null)
                    {
                        // Anulowane pytanie o drugi składnik kończy próby.
                        break;
                    }
                    if (user.MustChangePassword)
                    {
                        // A temporary password leads to the full login screen, where the change is
                        // requested.
                        continue;
                    }

                    // If the server accepted the password but it does not open the data key, the
                    // next entry is tried.
                    if (CryptoService.TryUnlock(password, user.Envelope) is { } crypto)
                    {
                        if (entra is not null)
                        {
                            // The server identity is pinned on the first successful login to this
                            // profile.
                            EntraIdentityPins.PinIfFirst(config, api.ProfileKey, entra.Options.IdentityKey);
                        }

                        return EnsureTotp(ui, api, user) && EnsureSecurityKey(ui, api, user, password) ? CompleteApiLogin(config, api, user, crypto, entra) : null;
                    }
                }
                catch (ApiAuthException fault)
                {
                    // Only an entry the server rejects as a wrong password is removed. Other
                    // errors, for example a network failure, keep it.
                    if (fault.PasswordRejected)
                    {
                        RememberPassword(config, candidateKey, null);
                        continue;
                    }

                    // Inny błąd trafia na ekran logowania jako powód.
                    error = fault.Message;
                    break;
                }
            }
        }

        AppUser? user2 = null;
        CryptoService? crypto2 = null;
        var entraUsed = false;
        string? entraAccount = null;
        var entraInteractiveOnly = false;

        var request = new LoginPromptRequest(
            api.Description,
            lastLogin,
            (login, pwd) =>
            {
                try
                {
                    var candidate = LoginWithTotp(ui, api, login, pwd);
                    if (candidate is null)
                    {
                        return L.T("core.session.signInCancelledCode");
                    }

                    // The password accepted by the server must also unlock the account's envelope.
                    // Otherwise the data would be unreadable.
                    crypto2 = CryptoService.TryUnlock(pwd, candidate.Envelope);
                    if (crypto2 is null)
                    {
                        return L.T("core.session.dataKeyFailed");
                    }

                    user2 = candidate;
                    // This is reset because an earlier Entra attempt in the same dialog may have
                    // set it.
                    entraUsed = false;
                    return null;
                }
                catch (ApiAuthException fault)
                {
                    return fault.Message;
                }
            },
            api,
            (L.T("core.session.activateLink"), (loginName, pwd) =>
            {
                // Kod aktywacyjny podaje się w osobnym oknie.
                var code = ui.Code(new CodePromptRequest(L.T("core.session.activationTitle"), L.T("core.session.activationPrompt"), null, 0, L.T("core.session.activate"), [L.T("core.session.headlineFirst"), L.T("core.session.headlineSignIn")], L.T("core.session.activationCode")));
                if (code is null)
                {
                    return L.T("core.session.activationCancelled");
                }

                try
                {
                    api.Activate(code, loginName, pwd);
                    return null;
                }
                catch (Exception fault) when (fault is ApiAuthException or InvalidOperationException)
                {
                    return fault.Message;
                }
            }))
        {
            RememberedPassword = RememberedFor(config, api, lastLogin),
            RememberDefault = rememberedLogin || rememberedEntraAccount is not null,
            ForgetRemembered = name =>
            {
                ForgetLogin(config, api, name);
                ForgetEntraAccount(config, api.ProfileKey, entra?.Auth);
            },
            Error = error,
            EntraOptions = entra?.Options,
            AuthenticateEntra = entra is null ? null : (hint, remember) =>
            {
                EntraToken? token;
                try
                {
                    token = EntraTokenForWindow(entra, hint, entraInteractiveOnly);
                }
                catch (EntraSignInException fault)
                {
                    return new EntraLoginOutcome(L.F("entraui.login.failed", ("error", fault.Message)), false, false);
                }

                if (token is null)
                {
                    return EntraLoginOutcome.Cancel;
                }

                var outcome = TryLoginEntra(ui, config, api, entra, token, out var failure);
                if (outcome is { } attempt)
                {
                    user2 = attempt.user;
                    crypto2 = attempt.crypto;
                    entraUsed = true;
                    // The account id is kept only when the user asked to remember the sign-in.
                    entraAccount = remember ? token.AccountId : null;
                    return null;
                }

                // After a failed Entra attempt, the next one skips the silent token, so the user
                // can pick a different Microsoft account.
                entraInteractiveOnly = true;
                return failure;
            },

            IdentityChange = entra is not null && EntraIdentityPins.Check(config, api.ProfileKey, entra.Options.IdentityKey) == IdentityPinState.Mismatch
                ? new IdentityChangeInfo(api.ServerHost, EntraIdentityPins.Fingerprint(EntraIdentityPins.Pinned(config, api.ProfileKey)), EntraIdentityPins.Fingerprint(entra.Options.IdentityKey), () =>
                {
                    EntraIdentityPins.Replace(config, api.ProfileKey, entra.Options.IdentityKey);
                })
                : null,
        };

        var result = ui.Login(request);
        // The dialog result alone is not enough: the credential callbacks must have set both the
        // user and the key.
        if (result is null || user2 is null || crypto2 is null)
        {
            return null;
        }

        config.LastLogins[api.ProfileKey] = user2.Login;
        if (entraUsed)
        {
            RememberEntraAccount(config, api, entraAccount);
            // Przy logowaniu Entra nie ma hasła do zmiany ani zapamiętania.
            return EnsureTotp(ui, api, user2)
                && EnsureSecurityKey(ui, api, user2, "")
                ? CompleteApiLogin(config, api, user2, crypto2, entra) : null;
        }

        var password2 = result.Password;

        if (user2.MustChangePassword)
        {
            var changed = ui.MasterPassword(new MasterPasswordRequest(MasterPasswordMode.Change, api.Description, IsShared: true, RememberDefault: result.Remember, Title: L.T("core.session.setOwnPasswordTitle"), Info: L.F("core.session.temporaryPassword", ("login", user2.Login)), Login: user2.Login));
            if (changed is null)
            {
                return null;
            }

            user2.Envelope = crypto2.Wrap(changed.Password);
            user2.MustChangePassword = false;
            // Serwer dostaje nowe i stare hasło.
            api.SetUserCredentials(user2, changed.Password, result.Password);
            password2 = changed.Password;
        }

        if (entra is not null)
        {
            // The identity is pinned only if none is stored yet; an existing pin stays.
            EntraIdentityPins.PinIfFirst(config, api.ProfileKey, entra.Options.IdentityKey);
        }

        RememberPassword(config, UserKey(api, user2.Login), result.Remember ? password2 : null);
        if (string.Equals(user2.WindowsAccount, CurrentWindowsAccount, StringComparison.OrdinalIgnoreCase))
        {
            // As with local accounts, the Windows entry is written whatever the "remember" choice
            // was.
            RememberPassword(config, WindowsKey(api, user2.Login), password2);
        }

        return EnsureTotp(ui, api, user2) && EnsureSecurityKey(ui, api, user2, password2)
            ? CompleteApiLogin(config, api, user2, crypto2, entra) : null;
    }

    private static bool EnsureSecurityKey(ISessionPrompts ui, ApiConnectionStore api, AppUser user, string password)
    {
        // Registration is asked for only when the server demands it for this session.
        if (!api.KeySetupRequired)
        {
            return true;
        }

        // Ekran powitalny nie może zasłaniać okna rejestracji klucza.
        ui.HideSplash();
        if (ui.SetupSecurityKey(api, user.Login, password))
        {
            return true;
        }

        try
        {
            // Refusing to register leaves a session the server will not accept, so it is closed
            // here. Failures while logging out are ignored.
            api.Logout();
        }
        catch (Exception fault) when (fault is InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
        {
            // Sesja i tak jest do wyrzucenia.
        }

        ui.Warning(L.T("core.session.securityKeyTitle"), L.T("core.session.securityKeyRequired"));
        return false;
    }

    /// <summary>
    /// Drugi składnik (TOTP) wymagany przez serwer: bez jego założenia sesja zostaje zamknięta.
    /// </summary>
    private static bool EnsureTotp(ISessionPrompts ui, ApiConnectionStore api, AppUser user)
    {
        // Setup is asked for only when the server requires it.
        if (!api.TotpSetupRequired)
        {
            return true;
        }

        ui.HideSplash();
        if (ui.SetupTotp(api, user.Login))
        {
            return true;
        }

        // Bez założonej weryfikacji sesja nie może trwać.
        try
        {
            api.Logout();
        }
        catch (Exception fault) when (fault is InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
        {
            // Sesja i tak jest do wyrzucenia.
        }

        ui.Warning(L.T("core.session.twoStepTitle"), L.T("core.session.twoStepRequired"));
        return false;
    }

    /// <summary>Pierwsze logowanie do serwera: utworzenie konta administratora.</summary>
    private static bool SetupApiAdmin(ISessionPrompts ui, AppConfig config, ApiConnectionStore api)
    {
        // Token konfiguracji serwera.
        var token = ui.Text(L.T("core.session.setupTitle"), L.T("core.session.setupPrompt"));
        if (token is null)
        {
            return false;
        }

        var result = ui.AdminSetup(api.Description);
        if (result is null)
        {
            return false;
        }

        // Koperta klucza danych chroniona hasłem administratora.
        CryptoService.CreateNew(result.Password, out var envelope);
        var user = new AppUser
        {
            Login = result.Login,
            DisplayName = result.DisplayName,
            Role = UserRole.Admin,
            Envelope = envelope,
        };

        try
        {
            // The server receives both the account and its password. Any rejection is shown, and
            // setup counts as failed.
            api.Setup(token, user, result.Password);
        }
        catch (Exception fault) when (fault is ApiAuthException or InvalidOperationException)
        {
            ui.Warning(L.T("core.session.apiServerTitle"), fault.Message);
            return false;
        }

        config.LastLogins[api.ProfileKey] = user.Login;
        RememberPassword(config, UserKey(api, user.Login), result.Remember ? result.Password : null);
        ui.Info(L.T("core.session.apiServerTitle"), L.F("core.session.adminCreated", ("login", user.Login)));
        return true;
    }

    /// <summary>Kończy logowanie do serwera: zdejmuje znacznik wylogowania i tworzy sesję.</summary>
    private static DatabaseSession CompleteApiLogin(AppConfig config, ApiConnectionStore api, AppUser user, CryptoService crypto, EntraSessionState? entra = null)
    {
        // The signed-out flag is cleared here, so remembered credentials work automatically again
        // on the next start.
        config.SetSignedOut(api.ProfileKey, false);
        config.Save();
        return new DatabaseSession(api, crypto, user) { Entra = entra };
    }

    /// <summary>Pierwsze otwarcie świeżo utworzonej bazy: ustala się hasło głównego użytkownika.</summary>
    private static DatabaseSession? CreateFirstAdmin(ISessionPrompts ui, AppConfig config, IConnectionStore store)
    {
        // Starsza baza mogła mieć hasło główne bez kont: najpierw trzeba je podać, by przejąć dotychczasowy klucz danych.
        CryptoService? crypto = null;
        var legacy = store.GetMasterEnvelope();
        // An older database with a master password but no accounts must be unlocked first, so its
        // existing data key is carried over to the administrator.
        if (legacy is not null
            && (ui.MasterPassword(new MasterPasswordRequest(MasterPasswordMode.Unlock, store.Description, IsShared: true, RememberDefault: false, Validate: pwd => (crypto = CryptoService.TryUnlock(pwd, legacy)) is not null, Info: L.T("core.session.migrateMaster"))) is null
                || crypto is null))
        {
            return null;
        }

        var result = ui.AdminSetup(store.Description);
        if (result is null)
        {
            return null;
        }

        KeyEnvelope envelope;
        if (crypto is null)
        {
            // A database that never had a master password gets a new data key.
            crypto = CryptoService.CreateNew(result.Password, out envelope);
        }
        else
        {
            // Dotychczasowy klucz danych zostaje, zmienia się tylko hasło, które go chroni.
            envelope = crypto.Wrap(result.Password);
        }

        var user = new AppUser { Login = result.Login, DisplayName = result.DisplayName, Role = UserRole.Admin, Envelope = envelope };
        store.SaveUser(user);
        store.AddAudit(user.Login, "user.create", null, "Pierwsze konto administratora");

        config.LastLogins[store.ProfileKey] = user.Login;
        RememberPassword(config, UserKey(store, user.Login), result.Remember ? result.Password : null);
        return CompleteLogin(config, store, user, crypto);
    }

    /// <summary>Zapisuje czas logowania, wpis w dzienniku i tworzy sesję.</summary>
    private static DatabaseSession CompleteLogin(AppConfig config, IConnectionStore store, AppUser user, CryptoService crypto)
    {
        // The round-trip "o" format stores UTC in ISO 8601 form, for example
        // 2024-01-02T03:04:05.0000000Z.
        user.LastLoginAt = DateTime.UtcNow.ToString("o");
        store.Actor = user.Login;
        try
        {
            store.SaveUser(user);
        }
        catch (InvalidOperationException) when (!store.IsOnline)
        {
        }

        store.AddAudit(user.Login, "login", null, Environment.MachineName);
        // The signed-out flag is cleared before the configuration is saved, so the next start may
        // log in automatically.
        config.SetSignedOut(store.ProfileKey, false);
        config.Save();
        return new DatabaseSession(store, crypto, user);
    }

    /// <summary>Klucz zapamiętanego hasła bazy bez kont.</summary>
    public static string MasterKey(IConnectionStore store) => store.ProfileKey;

    /// <summary>Klucz zapamiętanego hasła konta w danym profilu.</summary>
    public static string UserKey(IConnectionStore store, string login) => $"{store.ProfileKey}|user:{login.Trim().ToLowerInvariant()}";

    /// <summary>Klucz hasła zapamiętanego dla konta przypiętego do konta Windows.</summary>
    public static string WindowsKey(IConnectionStore store, string login) => $"{store.ProfileKey}|windows:{login.Trim().ToLowerInvariant()}";

    /// <summary>Konto domenowe tego połączenia ("DOMENA\\login") — do rozpoznania użytkownika bez podawania loginu.</summary>
    public static string CurrentWindowsAccount => $"{Environment.UserDomainName}\\{Environment.UserName}";

    /// <summary>
    /// Konto przypięte do zalogowanego konta Windows. Błąd wczytania bazy zostawiamy zwykłemu logowaniu.
    /// </summary>
    private static AppUser? FindWindowsUser(IConnectionStore store)
    {
        try
        {
            // The first account linked to the current Windows account is used. Windows names are
            // compared without regard to case.
            return store.GetUsers().FirstOrDefault(u => string.Equals(u.WindowsAccount, CurrentWindowsAccount, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Zapamiętane hasło konta do podpowiedzi w oknie logowania.</summary>
    private static string? RememberedFor(AppConfig config, IConnectionStore store, string? login)
    {
        string? saved = null;
        // A signed-out profile gets no pre-filled password, even though the entry still exists.
        if (login is not null && !config.IsSignedOut(store.ProfileKey) && config.RememberedMasterPasswords.TryGetValue(UserKey(store, login), out saved))
        {
            return LocalProtector.TryUnprotectRemembered(saved);
        }

        return null;
    }

    /// <summary>Usuwa hasła zapamiętane dla tego konta w profilu — głównym i osobnym na Windows.</summary>
    public static void ForgetLogin(AppConfig config, IConnectionStore store, string login)
    {
        // Save is not called here, because RememberPassword below saves once for both removals.
        config.RememberedMasterPasswords.Remove(WindowsKey(store, login));
        RememberPassword(config, UserKey(store, login), null);
    }

    /// <summary>Czy dla tej sesji coś zapamiętano: hasło albo konto Entra.</summary>
    public bool HasRememberedPassword(AppConfig config) =>
        config.RememberedMasterPasswords.ContainsKey(RememberKey)
        || ((Entra?.UsedForLogin ?? false) && config.EntraAccounts.ContainsKey(Store.ProfileKey))
        || (User is not null && config.RememberedMasterPasswords.ContainsKey(WindowsKey(Store, User.Login)));

    /// <summary>Wylogowanie: oznacza profil jako wylogowany, a na życzenie usuwa zapamiętane hasła i konto Entra.</summary>
    public void SignOut(AppConfig config, bool forgetPassword)
    {
        if (forgetPassword)
        {
            if (User is not null)
            {
                // Remembered passwords are removed only on request. The signed-out flag alone
                // blocks automatic login.
                config.RememberedMasterPasswords.Remove(WindowsKey(Store, User.Login));
            }

            config.RememberedMasterPasswords.Remove(RememberKey);
            ForgetEntraAccount(config, Store.ProfileKey, Entra?.Auth);
        }

        config.SetSignedOut(Store.ProfileKey, true);
        config.Save();
    }


    /// <summary>Po zmianie hasła aktualizuje zapamiętane hasła tego konta.</summary>
    public void PasswordChanged(AppConfig config, string password, bool remember)
    {
        // The Windows entry is updated only if it already exists, and whatever the "remember"
        // choice was; an old password there would no longer unlock.
        if (User is not null && config.RememberedMasterPasswords.ContainsKey(WindowsKey(Store, User.Login)))
        {
            config.RememberedMasterPasswords[WindowsKey(Store, User.Login)] = LocalProtector.ProtectRemembered(password);
        }

        RememberPassword(config, RememberKey, remember ? password : null);
    }

    public void ForgetWindowsLogin(AppConfig config)
    {
        if (User is not null)
        {
            RememberPassword(config, WindowsKey(Store, User.Login), null);
        }
    }

    /// <summary>Klucz bieżącego zapamiętania, by wymazanie chronionego hasła dotyczyło dokładnie sesji, która je przechowuje.</summary>
    public string RememberKey => User is null ? MasterKey(Store) : UserKey(Store, User.Login);

    /// <summary>Zapisuje lokalnie zaszyfrowane hasło pod kluczem albo je usuwa, po czym zapisuje konfigurację.</summary>
    public static void RememberPassword(AppConfig config, string key, string? password)
    {
        if (password is null)
        {
            config.RememberedMasterPasswords.Remove(key);
        }
        else
        {
            config.RememberedMasterPasswords[key] = LocalProtector.ProtectRemembered(password);
        }

        // The configuration is saved after each change.
        config.Save();
    }

    /// <summary>Stan logowania Entra ID przy tej sesji.</summary>
    public EntraSessionState? Entra { get; private set; }

    /// <summary>
    /// Przygotowuje logowanie Entra, gdy serwer je obsługuje i udostępnia użyteczne opcje.
    /// </summary>
    private static EntraSessionState? PrepareEntra(ISessionPrompts ui, ApiConnectionStore api, ServerInfo info)
    {
        if (!Versions.ServerSupportsEntra(info.Version))
        {
            return null;
        }

        LoginOptions? options;
        try
        {
            options = api.GetLoginOptions();
        }
        catch (Exception fault) when (fault is InvalidOperationException or System.Text.Json.JsonException or ApiAuthException)
        {
            // Starszy serwer nie zna opcji albo awaria — logowanie zwykłe dalej działa.
            options = null;
        }

        if (!EntraAccountText.Usable(options))
        {
            return null;
        }

        var auth = ui.CreateEntraAuth(options!);
        if (auth is null)
        {
            return null;
        }

        return new EntraSessionState(options!, auth);
    }

    /// <summary>
    /// Logowanie tokenem Entra: sprawdza przypięty identyfikator serwera, drugi składnik i klucz danych.
    /// </summary>
    private static (AppUser user, CryptoService crypto)? TryLoginEntra(ISessionPrompts ui, AppConfig config, ApiConnectionStore api, EntraSessionState entra, EntraToken token, out EntraLoginOutcome failure)
    {
        failure = EntraLoginOutcome.Cancel;

        // Other pin states let the login continue.
        switch (EntraIdentityPins.Check(config, api.ProfileKey, entra.Options.IdentityKey))
        {
            case IdentityPinState.Mismatch:
                // A changed server identity stops the Entra login before any token is sent.
                failure = new EntraLoginOutcome(L.F("entraui.login.identityChanged", ("server", api.ServerHost)), false, true);
                return null;
            case IdentityPinState.Missing:
                failure = new EntraLoginOutcome(L.T("entraui.login.noIdentityKey"), false, false);
                return null;
        }

        // The store receives the pinned identity before the token is used.
        api.PinnedIdentityKey = EntraIdentityPins.Pinned(config, api.ProfileKey);

        AppUser? user;
        try
        {
            // An empty string stands in for a missing user name in the prompts.
            user = LoginWithSecondFactor(ui, token.Username ?? "", (totp, key) => api.LoginEntra(token.AccessToken, totp, key));
        }
        catch (ApiAuthException fault)
        {
            failure = new EntraLoginOutcome(fault.Message, false, false);
            return null;
        }

        if (user is null)
        {
            failure = new EntraLoginOutcome(L.T("core.session.signInCancelledCode"), false, false);
            return null;
        }

        var data = api.EntraDataKey;
        // A missing or empty data key cannot decrypt anything.
        if (data is not { Length: > 0 })
        {
            // Bez klucza danych nie da się odszyfrować połączeń — sesję zamykamy od razu.
            try
            {
                api.Logout();
            }
            catch (Exception fault) when (fault is InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
            {
            }

            failure = new EntraLoginOutcome(L.T("entraui.login.noDataKey"), false, false);
            return null;
        }

        // The identity reported by the server takes priority over the one in the login options.
        var identityKey = api.IdentityKey ?? entra.Options.IdentityKey;
        EntraIdentityPins.PinIfFirst(config, api.ProfileKey, identityKey);

        // Values already stored are kept when the token does not provide them.
        entra.AccountId = token.AccountId ?? entra.AccountId;
        entra.Username = token.Username ?? user.EntraUpn ?? user.Login;
        entra.UsedForLogin = true;
        // Later server calls in this session take tokens from the Entra state.
        api.EntraTokenProvider = entra.Token;
        return (user, CryptoService.FromKey(data));
    }

    /// <summary>
    /// Token do okna logowania: najpierw po cichu (o ile wolno), potem interaktywnie.
    /// </summary>
    private static EntraToken? EntraTokenForWindow(EntraSessionState entra, string? loginHint, bool interactiveOnly)
    {
        // With interactiveOnly set, the silent attempt is skipped.
        var token = interactiveOnly ? null : entra.Auth.AcquireSilent(accountId: null, loginHint: loginHint, entra.MinValidity);
        return token ?? entra.Auth.AcquireInteractive(loginHint);
    }

    /// <summary>Zapamiętuje konto Entra profilu osobno od <c>LastLogins</c>.</summary>
    private static void RememberEntraAccount(AppConfig config, ApiConnectionStore api, string? accountId)
    {
        if (accountId is null)
        {
            config.EntraAccounts.Remove(api.ProfileKey);
        }
        else
        {
            config.EntraAccounts[api.ProfileKey] = accountId;
        }

        config.Save();
    }

    private static void ForgetEntraAccount(AppConfig config, string profileKey, IEntraAuth? auth)
    {
        // The cached account is forgotten, and the configuration saved, only when this profile had
        // one stored. Errors from Entra are ignored.
        if (config.EntraAccounts.Remove(profileKey, out var accountId))
        {
            try
            {
                auth?.Forget(accountId);
            }
            catch (EntraSignInException)
            {
            }
            config.Save();
        }
    }
}
