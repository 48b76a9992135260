/*
 * Acquires Entra access tokens through MSAL using two lazily built public client apps: one with
 * the Windows broker (WAM), one with the system browser and a localhost redirect. Both share one
 * DPAPI cache file named after the client id. Silent acquisition tries the broker and then the
 * browser app, returning the first token. Interactive sign-in tries the broker unless it failed
 * before, then falls back to the browser. Synchronous public methods block on the async MSAL work
 * through Wait and WaitUi, which pump the WPF dispatcher when called on the UI thread.
 */
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using System.IO;
using System.Net;
using System.Windows.Threading;
using AppApplication = System.Windows.Application;

namespace RDPConnManager.Wpf.Services.Entra;

/// <summary>
/// Logowanie Entra przez MSAL .NET (WAM lub przeglądarka systemowa).
/// </summary>
public sealed class MsalEntraAuth : IEntraAuth
{
    private readonly LoginOptions _options;
    private readonly string[] _scopes;
    private IPublicClientApplication? _broker;   // MSAL .NET z włączonym WAM (Windows Web Account Manager)
    private IPublicClientApplication? _browser;  // przeglądarka (loopback)
    /// <summary>
    /// Set only by a failed interactive broker attempt; once true, Apps skips the broker and
    /// AcquireInteractive goes straight to the browser for the rest of this instance's life.
    /// </summary>
    private bool _brokerFailed;

    public MsalEntraAuth(LoginOptions options)
    {
        _options = options;
        _scopes = options.Scopes.ToArray();
    }

    private IPublicClientApplication Broker => _broker ??= Build(useBroker: true);

    private IPublicClientApplication Browser => _browser ??= Build(useBroker: false);

    private IPublicClientApplication Build(bool useBroker)
    {
        var builder = PublicClientApplicationBuilder.Create(_options.ClientId)
            .WithAuthority(_options.Authority, true)
            // Identyfikuje aplikację w wymianie tokenów.
            .WithClientName("RDPConnManager")
            .WithClientVersion(Versions.CurrentText);

        // The broker app gets a localized window title and the main-window lookup as a delegate;
        // the browser app needs only the loopback redirect.
        builder = useBroker
            ? builder.WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows)
            {
                Title = L.T("entraui.login.windowTitle"),
            }).WithParentActivityOrWindow(MainHandle)
            : builder.WithRedirectUri("http://localhost");

        var app = builder.Build();

        // Pamięć tokenów trzymamy sami — w pliku w katalogu konfiguracji.
        MsalCacheFile.Bind(app.UserTokenCache, Path.Combine(AppConfig.ConfigDirectory, "msal-" + Safe(_options.ClientId) + ".bin"));
        return app;
    }

    private static string Safe(string text)
        => new(text.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());

    private static nint MainHandle() => WindowsWebAuthn.ActiveWindowHandle();

    public EntraToken? AcquireSilent(string? accountId, string? loginHint, TimeSpan minValidity)
        => Wait(() => SilentAsync(accountId, loginHint, minValidity));

    private async Task<EntraToken?> SilentAsync(string? accountId, string? loginHint, TimeSpan minValidity)
    {
        foreach (var app in Apps())
        {
            try
            {
                AcquireTokenSilentParameterBuilder? request = null;
                // Account choice: the cached account with this id, else the login hint, else the
                // Windows account for the broker only. A given but unknown accountId with no hint
                // skips that app.
                if (accountId is not null && await app.GetAccountAsync(accountId).ConfigureAwait(false) is { } account)
                {
                    request = app.AcquireTokenSilent(_scopes, account);
                }
                else if (!string.IsNullOrWhiteSpace(loginHint))
                {
                    request = app.AcquireTokenSilent(_scopes, loginHint.Trim());
                }
                else if (ReferenceEquals(app, _broker) && accountId is null)
                {
                    // Konto Windows — tylko gdy nie wiemy, które zalogowane konto ma być użyte.
                    request = app.AcquireTokenSilent(_scopes, PublicClientApplication.OperatingSystemAccount);
                }

                if (request is null)
                {
                    continue;
                }

                var result = await request.ExecuteAsync().ConfigureAwait(false);
                // Krótko-żyjący token nie pokrywa sesji — proaktywnie go odnowi.
                if (result.ExpiresOn - DateTimeOffset.UtcNow < minValidity)
                {
                    result = await request.WithForceRefresh(true).ExecuteAsync().ConfigureAwait(false);
                }

                // The first app that yields a token wins; a failure moves on to the next app.
                return ToToken(result);
            }
            catch (MsalUiRequiredException)
            {
                // Potrzebne jawne logowanie — daj szansę drugiej ścieżce (przeglądarce).
            }
            catch (MsalException) when (ReferenceEquals(app, _broker))
            {
                // Broker niedostępny — tylko ta próba jest bezowocna, reszta może się udać.
            }
            catch (MsalException)
            {
                // Jedna ścieżka zawiodła — druga nie musi mieć tego problemu.
            }
        }

        // Null when no app produced a token, including when none had a usable account or hint.
        return null;
    }

    public EntraToken? AcquireInteractive(string? loginHint)
    {
        var dispatcher = AppApplication.Current?.Dispatcher;
        // Off the UI thread, the call is re-entered on the dispatcher so the sign-in window gets a
        // UI parent.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            return dispatcher.Invoke(() => AcquireInteractive(loginHint));
        }

        MsalException? brokerError = null;
        if (!_brokerFailed)
        {
            try
            {
                // WaitUi pumps messages while the WAM window is open.
                return WaitUi(InteractiveAsync(Broker, loginHint, browser: false));
            }
            catch (MsalClientException canceled) when (canceled.ErrorCode == "authentication_canceled")
            {
                // A user cancel returns null without opening the browser.
                return null;
            }
            catch (MsalException ex)
            {
                // Okno WAM nie zadziałało (np. broker niedostępny bez SSO) — próbuj przeglądarki.
                brokerError = ex;
                // Any other broker error is remembered for the log and disables the broker for
                // later calls.
                _brokerFailed = true;
            }
        }

        try
        {
            return WaitUi(InteractiveAsync(Browser, loginHint, browser: true));
        }
        catch (MsalClientException ex) when (ex.ErrorCode == "authentication_canceled")
        {
            return null;
        }
        catch (MsalException ex)
        {
            // The log records the broker error when there was one; the thrown exception describes
            // the browser error.
            ErrorLog.Write("Entra (MSAL)", brokerError ?? ex);
            throw new EntraSignInException(Describe(ex), ex);
        }
    }

    private async Task<EntraToken?> InteractiveAsync(IPublicClientApplication app, string? loginHint, bool browser)
    {
        var builder = app.AcquireTokenInteractive(_scopes).WithParentActivityOrWindow(MainHandle());

        // Without a hint the account picker is forced; with one, the trimmed hint is passed.
        builder = string.IsNullOrWhiteSpace(loginHint)
            ? builder.WithPrompt(Prompt.SelectAccount)
            : builder.WithLoginHint(loginHint.Trim());

        if (browser)
        {
            // Uses the system browser rather than an embedded view, with localized success and
            // error pages whose text Page HTML-encodes.
            builder = builder.WithUseEmbeddedWebView(false).WithSystemWebViewOptions(new SystemWebViewOptions
            {
                HtmlMessageSuccess = Page(L.T("entraui.login.browserSuccess")),
                HtmlMessageError = Page(L.T("entraui.login.browserError")),
            });
        }

        var result = await builder.ExecuteAsync();

        return ToToken(result);
    }

    /// <summary>Strona wyświetlana wewnątrz przeglądarki po przechwyceniu przekierowania z kodem.</summary>
    private static string Page(string text)
        => "<!doctype html><html><head><meta charset=\"utf-8\"><title>RDPConnManager</title></head>"
           + "<body style=\"font-family:Segoe UI,sans-serif;background:#141519;color:#e8e8ea;"
           + "display:flex;align-items:center;justify-content:center;height:100vh;margin:0\">"
           + "<p style=\"font-size:18px\">" + WebUtility.HtmlEncode(text) + "</p></body></html>";

    public void Forget(string? accountId)
    {
        // A null account means nothing to remove.
        if (accountId is null)
        {
            return;
        }

        // Removes the account from every app still in use and ignores MSAL errors. The lambda
        // returns null only to fit Wait's result type.
        Wait(async () =>
        {
            foreach (var app in Apps())
            {
                try
                {
                    if (await app.GetAccountAsync(accountId).ConfigureAwait(false) is { } account)
                    {
                        await app.RemoveAsync(account).ConfigureAwait(false);
                    }
                }
                catch (MsalException)
                {
                }
            }

            return (EntraToken?)null;
        });
    }

    private IEnumerable<IPublicClientApplication> Apps()
    {
        if (!_brokerFailed)
        {
            // Broker first, browser always last.
            yield return Broker;
        }

        yield return Browser;
    }

    private static EntraToken ToToken(AuthenticationResult result)
        => new(result.AccessToken, result.ExpiresOn, result.Account?.HomeAccountId?.Identifier, result.Account?.Username);

    /// <summary>Czytelny komunikat błędu Entra — pierwszy wiersz zrzutu MSAL z nr. <c>AADSTS</c>.</summary>
    internal static string Describe(MsalException ex)
        => ex is MsalServiceException service && !string.IsNullOrWhiteSpace(service.Message)
            ? service.Message.Split('\n')[0].Trim()
            : ex.Message;

    /// <summary>
    /// Czeka na wynik zadania — synchronicznie, bez blokowania wątku UI. <c>Task.Run</c> +
    /// <c>GetAwaiter().GetResult()</c> od razu na wątku UI kończyłoby deadlockiem z okienkiem WAM.
    /// Na wątku UI pompujemy wiadomości.
    /// </summary>
    internal static T Wait<T>(Func<Task<T>> work)
    {
        var dispatcher = AppApplication.Current?.Dispatcher;
        // Off the UI thread, or with no WPF application, the work simply blocks a worker.
        if (dispatcher is null || !dispatcher.CheckAccess())
        {
            return Task.Run(work).GetAwaiter().GetResult();
        }

        // On the UI thread the work runs on the pool while this thread keeps pumping messages.
        return WaitUi(Task.Run(work));
    }

    /// <summary>Czeka na zadanie pompując wiadomości Okien na bieżącym (UI) dyspozytorze.</summary>
    internal static T WaitUi<T>(Task<T> task)
    {
        if (!task.IsCompleted)
        {
            var dispatcher = AppApplication.Current?.Dispatcher;
            if (dispatcher is not null && dispatcher.CheckAccess())
            {
                DispatcherFrame frame = new();
                // Ending the frame from the pool lets PushFrame return once the task finishes,
                // whatever its outcome.
                task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
                Dispatcher.PushFrame(frame);
            }
        }

        // GetResult rethrows the task's own exception rather than an AggregateException, so
        // callers can catch MsalException directly.
        return task.GetAwaiter().GetResult();
    }
}
