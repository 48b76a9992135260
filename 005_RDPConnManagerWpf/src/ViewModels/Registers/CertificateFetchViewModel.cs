/*
 * Backs a dialog that asks the registry API for a host's certificate chain, shows it as rows with
 * a summary, and imports it on request. FetchAsync checks the port text, runs the API call on a
 * worker thread and keeps the response in _result. Add reads that stored result, so a fetch must
 * succeed before an import can happen. The busy flag and the Host text gate both commands through
 * RelayCommand.Refresh. A successful import sets Result and closes the dialog with true.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Registers;

namespace RDPConnManager.Wpf.ViewModels.Registers;

/// <summary>
/// Fetches an endpoint's certificate chain and,
/// with operator confirmation, imports it.
/// </summary>
public sealed class CertificateFetchViewModel : WindowViewModel
{
    private readonly IRegistryApi _api;
    private readonly bool _isAdmin;
    private RegistryNodeChoice _node;
    private string _host = "";
    private string _port = "443";
    private bool _direct;
    private bool _busy;
    private string _error = "";
    private string _summary = "";
    private IReadOnlyList<ChainRow> _chain = System.Array.Empty<ChainRow>();

    public IReadOnlyList<RegistryNodeChoice> Nodes { get; }
    public IReadOnlyList<string> PortHints { get; } = new[] { "443", "3389", "636", "5986", "8443" };

    public CertificateFetchViewModel(
        IRegistryApi api,
        IReadOnlyList<RegistryNodeChoice> nodes,
        bool isAdmin,
        string? nodeId,
        string? host,
        int? port)
    {
        _api = api;
        _isAdmin = isAdmin;
        Nodes = nodes;
        // Picks the node whose Id matches nodeId, else the first node; with an empty list _node is
        // null, which the later ?. reads allow.
        _node = nodes.FirstOrDefault(n => n.Id == nodeId) ?? nodes.FirstOrDefault();
        _host = host ?? "";
        // A missing port falls back to 443, kept as invariant-culture text for the bound Port
        // field.
        _port = (port ?? 443).ToString(CultureInfo.InvariantCulture);
        // Direct defaults on only for an owner with nothing to route through.
        _direct = isAdmin && _node?.Id is null;

        // Fetch is enabled only when idle and Host holds non-blank text; the Host and IsBusy
        // setters call RelayCommand.Refresh when they change, so this is re-evaluated.
        FetchCommand = new RelayCommand(() => FetchAsync(), () => !_busy && _host.Trim().Length > 0);
        // Import needs a fetched result with no ExistingId; _result changes without notification,
        // so it is the Refresh raised when IsBusy returns to false that re-evaluates this.
        AddCommand = new RelayCommand(Add, () => !_busy && _result is not null && _result.ExistingId is null);
    }

    public bool CanDirect => _isAdmin;

    public string Host
    {
        get => _host;
        set { if (Set(ref _host, value ?? "")) RelayCommand.Refresh(); }
    }

    public string Port
    {
        get => _port;
        set => Set(ref _port, value ?? "");
    }

    public RegistryNodeChoice Node
    {
        get => _node;
        set => Set(ref _node, value);
    }

    public bool Direct
    {
        get => _direct;
        set => Set(ref _direct, value);
    }

    public string Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    public bool IsBusy
    {
        get => _busy;
        private set { if (Set(ref _busy, value)) RelayCommand.Refresh(); }
    }

    public IReadOnlyList<ChainRow> Chain
    {
        get => _chain;
        private set => Set(ref _chain, value);
    }

    private CertificateFetchResult? _result;

    public CertificateFetchResult? FetchResult => _result;

    /// <summary>Set when the fetched certificate is imported (dialog result true).</summary>
    public CertificateEntry? Result { get; private set; }

    public ICommand FetchCommand { get; }
    public ICommand AddCommand { get; }

    public async Task FetchAsync()
    {
        // The port text must parse as an invariant-culture integer from 1 to 65535; for example
        // "0", "70000" or "44a" set the localized error and send no request, leaving the previous
        // chain shown.
        if (!int.TryParse(_port.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port)
            || port is < 1 or > 65535)
        {
            Error = L.T("certs.errors.port");
            return;
        }

        IsBusy = true;
        Error = "";
        try
        {
            // Node, trimmed host and Direct are captured before leaving the UI thread, so the
            // worker lambda uses fixed values even if the bound fields change mid-request.
            var nodeId = _node?.Id;
            var host = _host.Trim();
            var direct = _direct;
            _result = await Task.Run(() => _api.FetchHostCertificate(nodeId, host, port, direct));

            // Each chain element becomes display strings; a null subject, issuer or thumbprint
            // becomes empty, and violations are joined with "; ".
            Chain = _result.Chain.Select(c => new ChainRow(
                c.Name,
                c.Subject ?? "",
                c.Issuer ?? "",
                RegistryText.LocalDate(c.NotAfter),
                RegistryText.StatusName(c.Status),
                c.ThumbprintSha256 ?? "",
                string.Join("; ", c.Violations))).ToList();

            var untrusted = _result.ValidationErrors;
            // The summary is route and protocol, plus the validation errors when there are any,
            // plus a note when ExistingId is set.
            Summary = L.F("certs.fetch.summary", ("route", _result.Route ?? ""), ("protocol", _result.Protocol ?? ""))
                + (untrusted is { Length: > 0 } ? " " + L.F("certs.fetch.untrusted", ("errors", untrusted)) : "")
                + (_result.ExistingId is not null ? " " + L.T("certs.fetch.existing") : "");
        }
        catch (System.Exception ex) when (RegistryText.IsExpected(ex))
        {
            // Only exceptions accepted by RegistryText.IsExpected land here; clearing _result and
            // the chain keeps Add from importing data from an earlier fetch.
            _result = null;
            Chain = System.Array.Empty<ChainRow>();
            Summary = "";
            Error = ex.Message;
        }
        finally
        {
            // Runs on success or failure, releasing the busy gate and refreshing both commands.
            IsBusy = false;
        }
    }

    public void Add()
    {
        // Without a fetched PEM chain there is nothing to import, so Add returns silently.
        if (_result?.ChainPem is not { } pem)
        {
            return;
        }
        try
        {
            // The PEM text is sent as Base64 of its ASCII bytes; host srv01 and port 443 give file
            // name srv01.pem and endpoint srv01:443. NodeId comes from the current selection, not
            // necessarily the one used for the fetch.
            Result = _api.ImportCertificate(new CertificateImportRequest
            {
                NodeId = _node?.Id,
                FileName = $"{_result.Host}.pem",
                Data = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(pem)),
                Endpoint = $"{_result.Host}:{_result.Port.ToString(CultureInfo.InvariantCulture)}",
            });
            RequestClose(true);
        }
        catch (System.Exception ex) when (RegistryText.IsExpected(ex))
        {
            // On an expected failure the dialog stays open with the message and Result stays null.
            Error = ex.Message;
        }
    }

    /// <summary>
    /// One display row per chain certificate, every field already formatted as text.
    /// </summary>
    public sealed record ChainRow(
        string Name,
        string Subject,
        string Issuer,
        string ValidUntil,
        string Status,
        string Thumbprint,
        string Violations);
}
