using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.RemoteTools;
using RDPConnManager.Wpf.Views.Reports;

namespace RDPConnManager.Wpf.Services.RemoteTools;

/// <summary>
/// Sesja zdalnego dostępu do maszyny: dane logowania i kanał WinRM.
/// </summary>
public sealed class RemoteToolsSession : IAsyncDisposable
{
    private readonly IMainHost _host;
    private RemoteChannel? _channel;
    private bool _skipCertificateChecks;

    private RemoteToolsSession(IMainHost host, ConnectionNode node, string user, string password)
    {
        _host = host;
        Node = node;
        User = user;
        Password = password;
    }

    /// <summary>Maszyna, do której prowadzi sesja.</summary>
    public ConnectionNode Node { get; }

    /// <summary>Konto, na którym pracuje sesja zdalna.</summary>
    public string User { get; }

    /// <summary>Odszyfrowane hasło konta.</summary>
    private string Password { get; }

    /// <summary>Czy połączenie idzie przez HTTPS.</summary>
    public bool Https => Node.Settings.WinRmHttps;

    /// <summary>Port WinRM na komputerze zdalnym.</summary>
    public int WinRmPort => Https ? 5986 : 5985;

    /// <summary>Opis drogi połączenia; <c>null</c>, gdy kanał jeszcze nie istnieje.</summary>
    public string? Route => _channel?.Description;

    /// <summary>
    /// Pyta operatora, czy zaakceptować niezaufany certyfikat; <c>false</c> oznacza odmowę.
    /// </summary>
    public Func<string, bool>? ConfirmInsecureCertificate { get; set; }

    /// <summary>
    /// Pyta operatora, czy dopisać 127.0.0.1 do <c>TrustedHosts</c>; <c>false</c> oznacza odmowę.
    /// </summary>
    public Func<string, bool>? ConfirmTrustedHosts { get; set; }

    // MARK: =========================================================================
    // Tworzenie

    /// <summary>Odszyfrowuje dane logowania rozwiązane dla maszyny. Przy niepowodzeniu zwraca <c>null</c> i opis w <paramref name="error"/>.</summary>
    public static RemoteToolsSession? Create(IMainHost host, ConnectionNode node, out string? error)
    {
        error = null;
        // The secrets scope lives until the end of Create. A host that provides the scope but
        // returns null stops here with error left null, which the caller takes as a refusal rather
        // than a fault.
        using var use = (host as IConnectSecretsHost)?.ConnectSecrets(node);
        if (host is IConnectSecretsHost && use is null) return null;

        var res = host.Tree.ResolveCredentials(node);
        if (string.IsNullOrWhiteSpace(res.Username))
        {
            error = L.F("remote.session.noLogin", ("name", node.Name));
            return null;
        }
        var encrypted = res.PasswordEnc;
        // When the node's resolved credentials have no password, the shared credential's secret is
        // used instead, if there is one.
        if (string.IsNullOrEmpty(encrypted))
        {
            var shared = host.Tree.CredentialFor(node);
            if (shared is not null) encrypted = host.CredentialSecretEnc(shared);
        }
        string? password;
        // A decryption failure is turned into a message for the user and not thrown to the caller.
        try { password = host.Db.Crypto.DecryptOrNull(encrypted); }
        catch (System.Security.Cryptography.CryptographicException) { error = L.T("remote.session.cannotDecrypt"); return null; }
        return new RemoteToolsSession(host, node, AccountOf(res.Username, res.Domain), password!);
    }

    /// <summary>
    /// Konto w postaci <c>DOMENA\użytkownik</c>, gdy podano domenę; nazwy z domeną lub w formacie UPN bez zmian.
    /// </summary>
    public static string AccountOf(string user, string? domain) =>
        !string.IsNullOrWhiteSpace(domain) && !user.Contains('\\') && !user.Contains('@')
            ? domain.Trim() + "\\" + user.Trim()
            : user.Trim();

    /// <summary>Opisuje błąd czytelnym komunikatem.</summary>
    public string Explain(Exception ex)
    {
        // The route text is added only once a channel exists; it names the channel and the target
        // port.
        var route = _channel is null ? "" : " " + L.F("remote.session.route", ("channel", _channel.Description), ("port", _channel.TargetPort));
        return ex switch
        {
            WinRmException w when w.Problem == WinRmProblem.NotReachable =>
                L.F("remote.session.notReachable", ("port", WinRmPort), ("route", route), ("details", w.Message)),
            WinRmException w when w.Problem == WinRmProblem.AccessDenied =>
                L.F("remote.session.accessDenied", ("user", User), ("details", w.Message)),
            WinRmException w when w.Problem == WinRmProblem.TrustedHosts =>
                L.F("remote.session.trustedHosts", ("details", w.Message)),
            WinRmException w when w.Problem == WinRmProblem.Certificate =>
                L.F("remote.session.certificate", ("details", w.Message)),
            WinRmException w when w.Problem == WinRmProblem.Timeout =>
                L.F("remote.session.timeout", ("route", route), ("details", w.Message)),
            WinRmException w => "WinRM: " + w.Message + route,
            RemoteScriptException s => L.F("remote.session.powerShell", ("details", s.Message)),
            TimeoutException t => t.Message,
            _ => ex.Message,
        };
    }

    /// <summary>Limit for a script when the caller names none.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Runs a PowerShell script on the machine over WinRM and returns its JSON output. The channel
    /// opens on the first call; an untrusted certificate or a missing TrustedHosts entry is put to
    /// the operator once, and the call is repeated when they agree.
    /// </summary>
    public async Task<string> RunAsync(string script, CancellationToken cancel, TimeSpan? timeout = null)
    {
        _channel ??= await RemoteChannel.OpenAsync(_host, Node, WinRmPort, cancel);
        for (var attempt = 0; ; attempt++)
        {
            var endpoint = new WinRmEndpoint($"{(Https ? "https" : "http")}://{_channel.Host}:{_channel.Port}/wsman",
                User, Password, _skipCertificateChecks);
            try
            {
                return await RemotePowerShell.InvokeJsonAsync(endpoint, script, timeout ?? DefaultTimeout, cancel);
            }
            catch (WinRmException ex) when (attempt < 2 && ex.Problem == WinRmProblem.Certificate && !_skipCertificateChecks
                                            && ConfirmInsecureCertificate?.Invoke(ex.Message) == true)
            {
                _skipCertificateChecks = true;
            }
            catch (WinRmException ex) when (attempt < 2 && ex.Problem == WinRmProblem.TrustedHosts
                                            && ConfirmTrustedHosts?.Invoke(ex.Message) == true)
            {
                await TrustedHostsSetup.AddLoopbackAsync();
            }
        }
    }

    // MARK: =========================================================================
    // Usuwanie

    public ValueTask DisposeAsync()
    {
        // Disposal is synchronous and can be called again, since _channel is cleared.
        _channel?.Dispose();
        _channel = null;
        return ValueTask.CompletedTask;
    }
}
