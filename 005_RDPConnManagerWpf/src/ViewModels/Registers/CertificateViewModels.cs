/*
 * Backs two certificate registry dialogs and builds the user and node lists they receive. The
 * import dialog reads a chosen file, base64-encodes it and sends it with the node, owner, endpoint
 * and the id of the entry it replaces, then closes on success. The request dialog derives key
 * options from a policy, can prefill its fields from an entry being renewed, and sends a CSR
 * request; after that it only exposes the returned PEM for copying or saving. Both call
 * RelayCommand.Refresh after a state change so that button enablement is re-evaluated.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Input;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Registers;

namespace RDPConnManager.Wpf.ViewModels.Registers;

/// <summary>Item sėlygų sąrašui — id (null — „nėra") ir rodomas pavadinimas.</summary>
public sealed record UserChoice(string? Id, string Name);

/// <summary>
/// Static helpers whose output is passed as the nodes and users arguments of the dialog
/// constructors below.
/// </summary>
public static class RegistryChoices
{
    /// <summary>Sąrašas su „neužfiksuotas" pirmu įrašu (aišku sąraše, kad lauko galima neužpildyti).</summary>
    public static IReadOnlyList<UserChoice> Users(IEnumerable<AppUser> users, bool withNone = true)
    {
        // Only active users are kept. They are sorted case-insensitively in the current culture by
        // display name, or by login when the display name is blank. The label is "DisplayName
        // (login)" or the bare login. Example: a blank display name with login "admin" sorts and
        // shows as "admin".
        List<UserChoice> list = users.Where(u => u.IsActive)
            .OrderBy(u => string.IsNullOrWhiteSpace(u.DisplayName) ? u.Login : u.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(u => new UserChoice(u.Id, string.IsNullOrWhiteSpace(u.DisplayName) ? u.Login : $"{u.DisplayName} ({u.Login})"))
            .ToList();
        // The "none" entry has a null Id, so choosing it sends a null owner. It is inserted after
        // sorting so it always stays first.
        if (withNone) list.Insert(0, new UserChoice(null, L.T("certs.ui.none")));
        return list;
    }

    /// <summary>Mazgų pasirinkimas importui/užklausai — administratoriui pirmu įrašu pridedamas globalus registras.</summary>
    public static IReadOnlyList<RegistryNodeChoice> Nodes(IReadOnlyList<RegistryNodeChoice> nodes, bool isAdmin)
        => isAdmin ? (IReadOnlyList<RegistryNodeChoice>)new[] { new RegistryNodeChoice(null, L.T("certs.ui.globalRegistry")) }.Concat(nodes).ToArray() : nodes;
}

/// <summary>
/// Sertifikato importas: failas perskaitomas ir nusiunčiamas į registrą kartu su mazgu,
/// savininku ir endpoint'u.
/// </summary>
public sealed class CertificateImportViewModel : WindowViewModel
{
    private readonly IRegistryApi _api;
    private readonly IRegistryFiles _files;

    /// <summary>Dialogo filtras — vardai vertimuose, o likusi formato dalis bendra.</summary>
    public const string FileFilter = "*.pfx;*.p12;*.pem;*.crt;*.cer;*.der;*.key";

    /// <summary>
    /// Text fields start as "" and every setter turns null into "", so Length and Trim calls never
    /// see null.
    /// </summary>
    private string _path = "", _password = "", _name = "", _notes = "", _endpoint = "", _error = "";
    private RegistryNodeChoice? _node;
    private UserChoice? _owner;
    private bool _busy;

    public CertificateImportViewModel(IRegistryApi api, IRegistryFiles files,
        IReadOnlyList<RegistryNodeChoice> nodes, IReadOnlyList<UserChoice> users,
        string? nodeId, CertificateEntry? replaces = null)
    {
        _api = api;
        _files = files;

        Nodes = nodes;
        Users = users;
        Replaces = replaces;
        // The replaced entry's node takes priority over nodeId. With no match it falls back to the
        // first node, and it is null only when the list is empty. For an admin, a null nodeId
        // matches the global registry entry because that entry's Id is also null.
        _node = nodes.FirstOrDefault(n => n.Id == (replaces?.NodeId ?? nodeId)) ?? nodes.FirstOrDefault();
        // When nothing is replaced the lookup id is null, so this matches a null-Id "none" entry
        // if the list has one, otherwise the first user.
        _owner = users.FirstOrDefault(u => u.Id == replaces?.OwnerUserId) ?? users.FirstOrDefault();
        _endpoint = replaces?.Endpoint ?? "";

        Title = replaces == null ? L.T("certs.import.title") : L.F("certs.import.replaceTitle", ("name", replaces.Name));

        BrowseCommand = new RelayCommand(Browse);
        // Import is enabled only while no call is running and a path is set. The FilePath setter
        // refreshes commands so the button follows typing.
        ImportCommand = new RelayCommand(Import, () => !_busy && _path.Length > 0);
    }

    public string Title { get; }
    public CertificateEntry? Replaces { get; }
    public IReadOnlyList<RegistryNodeChoice> Nodes { get; }
    public IReadOnlyList<UserChoice> Users { get; }

    /// <summary>Failo kelias — iš dialogo arba įklijuotas; nuo jo įgyvendinamas faylo skaitymas.</summary>
    public string FilePath { get => _path; set { if (Set(ref _path, value ?? "")) RelayCommand.Refresh(); } }
    public string Password { get => _password; set => Set(ref _password, value ?? ""); }
    public string Name { get => _name; set => Set(ref _name, value ?? ""); }
    public string Notes { get => _notes; set => Set(ref _notes, value ?? ""); }
    public string Endpoint { get => _endpoint; set => Set(ref _endpoint, value ?? ""); }
    public RegistryNodeChoice? Node { get => _node; set => Set(ref _node, value); }
    public UserChoice? Owner { get => _owner; set => Set(ref _owner, value); }
    public string Error { get => _error; private set => Set(ref _error, value); }

    public bool HasReplaces => Replaces != null;
    public string ReplacesText => Replaces == null ? "" : L.F("certs.import.replacesNote", ("name", Replaces.Name));

    /// <summary>Sukurtas įrašas — kortelė atsidaro iš karto.</summary>
    public CertificateEntry? Result { get; private set; }

    public ICommand BrowseCommand { get; }
    public ICommand ImportCommand { get; }

    private void Browse()
    {
        // The filter has the form "label|patterns|label|*.*". The dialog returns null on cancel,
        // which leaves the current path untouched.
        string? path = _files.Open(L.T("certs.import.filter") + "|" + FileFilter + "|" + L.T("certs.import.allFiles") + "|*.*");
        if (path != null) FilePath = path;
    }

    public void Import()
    {
        // Guards direct calls from code, where the command's can-execute check does not run.
        if (_path.Length == 0) return;
        // Set for the duration of the call to disable the command; the finally block always clears
        // it.
        _busy = true;
        try
        {
            // The whole file is read into memory and sent as base64. FileName carries only the
            // name, with no directory.
            byte[] data = _files.Read(_path);
            // Blank optional text is sent as null and other text is trimmed. The password is only
            // nulled when it is empty, so whitespace in it is sent verbatim.
            Result = _api.ImportCertificate(new CertificateImportRequest
            {
                NodeId = _node?.Id,
                FileName = Path.GetFileName(_path),
                Data = Convert.ToBase64String(data),
                Password = _password.Length == 0 ? null : _password,
                Name = string.IsNullOrWhiteSpace(_name) ? null : _name.Trim(),
                Notes = string.IsNullOrWhiteSpace(_notes) ? null : _notes.Trim(),
                OwnerUserId = _owner?.Id,
                Endpoint = string.IsNullOrWhiteSpace(_endpoint) ? null : _endpoint.Trim(),
                ReplacesId = Replaces?.Id
            });
            // Reached only after Result is set by a successful call. Any caught error keeps the
            // dialog open.
            RequestClose(true);
        }
        catch (Exception e) when (RegistryText.IsExpected(e) || e is UnauthorizedAccessException)
        {
            // Only expected registry errors and access-denied errors are shown. Other exceptions
            // propagate after the finally block runs.
            Error = e.Message;
        }
        finally
        {
            _busy = false;
            RelayCommand.Refresh();
        }
    }
}

/// <summary>
/// Užklausos dialogas — iš įvestų laukų sukuriamas CSR, kurį galima nukopijuoti arba išsaugoti faile.
/// </summary>
public sealed class CertificateRequestViewModel : WindowViewModel
{
    private readonly IRegistryApi _api;
    private readonly IRegistryFiles _files;
    /// <summary>
    /// Clipboard delegate; its bool result becomes Copied.
    /// </summary>
    private readonly Func<string, bool> _copy;

    /// <summary>Raktų parametrų variantai — tik tie, kuriuos leidžia sąlyga.</summary>
    public sealed record KeyOption(string Key, string Name);

    private string _cn = "", _org = "", _unit = "", _locality = "", _state = "", _country = "", _email = "", _dns = "", _ips = "", _name = "", _error = "";
    private KeyOption _key;
    /// <summary>
    /// A new request defaults to serverAuth only. Prefill can override this.
    /// </summary>
    private bool _serverAuth = true, _clientAuth = false;
    private RegistryNodeChoice? _node;
    private UserChoice? _owner;
    private CertificateEntry? _result;
    private bool _copied;

    public CertificateRequestViewModel(IRegistryApi api, IRegistryFiles files, Func<string, bool> copy,
        IReadOnlyList<RegistryNodeChoice> nodes, IReadOnlyList<UserChoice> users,
        string? nodeId, CertificatePolicy policy, CertificateEntry? renews = null)
    {
        _api = api;
        _files = files;
        _copy = copy;

        Nodes = nodes;
        Users = users;
        Renews = renews;

        // Example: MinRsaBits 3072 and AllowedCurves {P-384} give RSA 3072, RSA 4096 and ECDSA
        // P-384. With MinRsaBits above 4096 and no allowed curves, the list stays empty and the
        // fallback below adds RSA 4096.
        var keys = new List<KeyOption>();
        foreach (int bits in new[] { 2048, 3072, 4096 }.Where(b => b >= policy.MinRsaBits))
            keys.Add(new KeyOption($"RSA:{bits}", "RSA " + bits.ToString(CultureInfo.InvariantCulture)));
        foreach (string curve in new[] { "P-256", "P-384" }.Where(policy.AllowedCurves.Contains))
            keys.Add(new KeyOption($"ECDSA:{curve}", "ECDSA " + curve));
        if (keys.Count == 0) keys.Add(new KeyOption("RSA:4096", "RSA 4096"));
        KeyOptions = keys;
        // RSA 3072 is preferred when the policy allows it, otherwise the first option.
        _key = keys.FirstOrDefault(k => k.Key == "RSA:3072") ?? keys[0];
        _node = nodes.FirstOrDefault(n => n.Id == (renews?.NodeId ?? nodeId)) ?? nodes.FirstOrDefault();
        _owner = users.FirstOrDefault(u => u.Id == renews?.OwnerUserId) ?? users.FirstOrDefault();
        // Runs after KeyOptions is assigned because it looks up options there. It writes fields
        // directly, since no view is bound yet.
        if (renews != null) Prefill(renews);

        Title = renews == null ? L.T("certs.csr.title") : L.F("certs.csr.renewTitle", ("name", renews.Name));

        // Create is allowed only once, before a result exists, and only with a non-blank common
        // name.
        CreateCommand = new RelayCommand(Create, () => Result == null && _cn.Trim().Length > 0);
        // Copied is false when there is no PEM or the copy delegate reports failure.
        CopyCommand = new RelayCommand(() => Copied = Result?.CsrPem is { } csr && _copy(csr), () => Result != null);
        SaveCommand = new RelayCommand(SaveCsr, () => Result != null);
    }

    public string Title { get; }
    public CertificateEntry? Renews { get; }
    public IReadOnlyList<RegistryNodeChoice> Nodes { get; }
    public IReadOnlyList<UserChoice> Users { get; }
    public IReadOnlyList<KeyOption> KeyOptions { get; }

    public string CommonName { get => _cn; set { if (Set(ref _cn, value ?? "")) RelayCommand.Refresh(); } }
    public string Organization { get => _org; set => Set(ref _org, value ?? ""); }
    public string OrganizationalUnit { get => _unit; set => Set(ref _unit, value ?? ""); }
    public string Locality { get => _locality; set => Set(ref _locality, value ?? ""); }
    public string StateOrProvince { get => _state; set => Set(ref _state, value ?? ""); }
    public string Country { get => _country; set => Set(ref _country, value ?? ""); }
    public string Email { get => _email; set => Set(ref _email, value ?? ""); }
    public string DnsNames { get => _dns; set => Set(ref _dns, value ?? ""); }
    public string IpAddresses { get => _ips; set => Set(ref _ips, value ?? ""); }
    public string Name { get => _name; set => Set(ref _name, value ?? ""); }
    public KeyOption Key { get => _key; set => Set(ref _key, value); }
    public bool ServerAuth { get => _serverAuth; set => Set(ref _serverAuth, value); }
    public bool ClientAuth { get => _clientAuth; set => Set(ref _clientAuth, value); }
    public RegistryNodeChoice? Node { get => _node; set => Set(ref _node, value); }
    public UserChoice? Owner { get => _owner; set => Set(ref _owner, value); }
    public string Error { get => _error; private set => Set(ref _error, value); }

    /// <summary>Sukurtas įrašas — kortelė turi pasikeisti iš karto.</summary>
    public CertificateEntry? Result
    {
        get => _result;
        private set
        {
            // IsCreated, IsEditing and CsrText are derived from Result, so they are raised only
            // when Result actually changes.
            if (Set(ref _result, value)) { OnPropertyChanged(nameof(IsCreated)); OnPropertyChanged(nameof(IsEditing)); OnPropertyChanged(nameof(CsrText)); }
        }
    }

    public bool IsCreated => Result != null;
    public bool IsEditing => Result == null;
    public string CsrText => Result?.CsrPem ?? "";
    public bool Copied { get => _copied; private set => Set(ref _copied, value); }

    public ICommand CreateCommand { get; }
    public ICommand CopyCommand { get; }
    public ICommand SaveCommand { get; }

    private void Prefill(CertificateEntry renews)
    {
        // Subject is split on commas and each part on its first '='. Parts with no key are
        // skipped, keys match case-insensitively, and unknown keys are ignored. Example: "CN=host,
        // o=Corp, C=LT" sets the common name to host, the organization to Corp and the country to
        // LT.
        foreach (string part in (renews.Subject ?? "").Split(','))
        {
            int i = part.IndexOf('=');
            if (i <= 0) continue;
            string value = part[(i + 1)..].Trim();
            switch (part[..i].Trim().ToUpperInvariant())
            {
                case "CN": _cn = value; break;
                case "O": _org = value; break;
                case "OU": _unit = value; break;
                case "L": _locality = value; break;
                case "ST" or "S": _state = value; break;
                case "C": _country = value; break;
                case "E": _email = value; break;
            }
        }
        // Only SAN entries with an exact "DNS:" or "IP:" prefix are used. The prefix is stripped
        // and values are joined one per line, which Lines splits back apart.
        _dns = string.Join(Environment.NewLine, renews.San.Where(s => s.StartsWith("DNS:", StringComparison.Ordinal)).Select(s => s[4..]));
        _ips = string.Join(Environment.NewLine, renews.San.Where(s => s.StartsWith("IP:", StringComparison.Ordinal)).Select(s => s[3..]));
        _clientAuth = renews.Eku.Contains("clientAuth");
        // serverAuth is also kept when the renewed entry lists no EKU at all.
        _serverAuth = renews.Eku.Count == 0 || renews.Eku.Contains("serverAuth");
        _name = renews.Name;
        // Naujas raktas — atnaujinimas turi būti kitoks, bet tie patys parametrai patogiausia pradžia.
        if (renews.KeyAlgorithm == "ECDSA")
        {
            // The old key parameters are chosen only if the current policy still offers them;
            // otherwise the constructor's default stays.
            if (KeyOptions.FirstOrDefault(k => k.Key == "ECDSA:" + renews.Curve) is { } e) _key = e;
        }
        else if (renews.KeyAlgorithm == "RSA")
        {
            if (KeyOptions.FirstOrDefault(k => k.Key == "RSA:" + renews.KeySize) is { } r) _key = r;
        }
    }

    /// <summary>
    /// Splits on line breaks, commas and semicolons, trims, drops empty entries and removes
    /// case-insensitive duplicates, keeping the first. Example: "a.example, A.example;\nb" gives
    /// ["a.example", "b"].
    /// </summary>
    private static List<string> Lines(string text)
        => text.Split(['\n', '\r', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
               .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public CertificateSigningRequest BuildRequest()
    {
        // Keys have the form "TYPE:param". RSA parses the bit count, ECDSA takes the curve, and
        // the unused field gets 0 or null.
        string[] parts = _key.Key.Split(':');
        var ekus = new List<string>();
        // Checking both boxes gives serverAuth then clientAuth; clearing both sends an empty list.
        if (_serverAuth) ekus.Add("serverAuth");
        if (_clientAuth) ekus.Add("clientAuth");
        return new CertificateSigningRequest
        {
            NodeId = _node?.Id,
            Name = Empty(_name),
            CommonName = _cn.Trim(),
            Organization = Empty(_org),
            OrganizationalUnit = Empty(_unit),
            Locality = Empty(_locality),
            StateOrProvince = Empty(_state),
            Country = Empty(_country),
            Email = Empty(_email),
            DnsNames = Lines(_dns),
            IpAddresses = Lines(_ips),
            KeyType = parts[0],
            KeySize = parts[0] == "RSA" ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 0,
            Curve = parts[0] == "ECDSA" ? parts[1] : null,
            Eku = ekus,
            RenewsId = Renews?.Id,
            OwnerUserId = _owner?.Id
        };
    }

    /// <summary>
    /// Maps blank input to null and trims everything else.
    /// </summary>
    internal static string? Empty(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    public void Create()
    {
        try
        {
            // A successful call clears any earlier error. Unexpected exceptions propagate and skip
            // the refresh below.
            Result = _api.CreateCertificateRequest(BuildRequest());
            Error = "";
        }
        catch (Exception e) when (RegistryText.IsExpected(e))
        {
            Error = e.Message;
        }
        // After success this disables Create and enables Copy and Save; after failure Create stays
        // available.
        RelayCommand.Refresh();
    }

    private void SaveCsr()
    {
        if (Result?.CsrPem is not { } pem) return;
        // Uses the result name, or "request" when it is empty. Invalid file name characters and
        // '*' become '_'; for example "web:01" becomes "web_01".
        string stem = new string((Result.Name.Length > 0 ? Result.Name : "request")
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '*' ? '_' : c).ToArray());
        // The save dialog returns null on cancel, and then nothing is written. The PEM text is
        // written as ASCII bytes.
        if (_files.Save(stem + ".csr", L.T("certs.csr.filter") + "|*.csr;*.pem") is { } path)
            _files.Write(path, Encoding.ASCII.GetBytes(pem));
    }
}
