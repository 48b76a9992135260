/*
 * Two wizards for adding remote access. One picks a client, then either creates a new station or
 * claims an existing one by short code. The other pairs a gateway from a pairing code and an
 * optional name. Each wizard declares its steps with InitSteps, checks a step in ValidateStep,
 * lists the chosen values in BuildSummary, and makes the blocking server call in CreateAsync
 * through Task.Run. A successful claim or pairing fills SuccessTitle, SuccessText and
 * SuccessActions and returns true. Field setters clear their own error, so a stale message goes
 * away as soon as the user edits the field.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using RDPConnManager.Data.Api;
using RDPConnManager.Link.Stations;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Wizards;

/// <summary>Open or claim a device.</summary>
public sealed class StationWizardViewModel : WizardViewModel
{
    private readonly IMainHost _host;

    /// <summary>A freshly opened station or device.</summary>
    public const string KindGenerate = "generate";
    /// <summary>A station or device that was opened elsewhere.</summary>
    public const string KindClaim = "claim";

    public StationWizardViewModel(IMainHost host, ConnectionNode? selected = null)
    {
        _host = host;
        // Offers only client nodes the user can both access and edit, sorted by name ignoring
        // case. Each item's subtitle is the Ancestors chain reversed and joined with "›", and the
        // node itself is kept as the item's tag for CreateAsync.
        Clients = new ObservableCollection<PickItem>(
            host.Tree.Nodes.Values.Where(n => n.IsClient && host.Access.HasAccess(n) && host.Access.CanEdit(n))
                .OrderBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(n => new PickItem(n.Id, n.Name, string.Join("  ›  ", host.Tree.Ancestors(n).Reverse().Select(a => a.Name)),
                    "\uE731", n)));
        // A selected client is used as is. Any other selected node is mapped to its client through
        // ClientOf, and no selection gives null.
        var client = selected is null ? null : selected.IsClient ? selected : host.Tree.ClientOf(selected);
        // If the preselected client is not in the list, the only client is picked when exactly one
        // exists. Otherwise Client stays null and the client step reports it as required.
        _client = Clients.FirstOrDefault(c => c.Id == client?.Id) ?? (Clients.Count == 1 ? Clients[0] : null);

        Kinds = new[]
        {
            new ChoiceCard(KindGenerate, L.T("stations.newKind.generate"), L.T("stations.newKind.generateText"), "\uE8D7"),
            new ChoiceCard(KindClaim, L.T("stations.newKind.claim"), L.T("stations.newKind.claimText"), "\uE8C8"),
        };
        // The wizard starts on the generate kind, and _kind is never null after this.
        _kind = Kinds[0];

        InitSteps(
            new WizardStep("client", L.T("wizards.station.stepClient"), L.T("wizards.station.stepClientText"), "\uE731") { TemplateKey = "station.client" },
            new WizardStep("kind",   L.T("wizards.station.stepKind"),   L.T("wizards.station.stepKindText"),   "\uE7F8") { TemplateKey = "station.kind" },
            new WizardStep("details",L.T("wizards.station.stepDetails"),L.T("wizards.station.stepDetailsText"),"\uE70F") { TemplateKey = "station.details" });
    }

    public override string WizardTitle => L.T("wizards.station.title");
    public override string WizardGlyph  => "\uE7F8";
    public override string CreateText   => L.T("wizards.station.create");
    /// <summary>
    /// Only typed text counts as input, so a name or code with non-whitespace content; picking a
    /// client or kind alone does not.
    /// </summary>
    public override bool   HasInput     => _stationName.Trim().Length > 0 || _code.Trim().Length > 0;

    /// <summary>The station that was claimed. Null before that happens.</summary>
    public StationInfo? Claimed { get; private set; }

    public ObservableCollection<PickItem> Clients { get; }
    private PickItem? _client;
    public PickItem? Client
    {
        get => _client;
        set { if (Set(ref _client, value)) Errors.Clear(nameof(Client)); }
    }

    private string _clientQuery = "";
    public string ClientQuery
    {
        get => _clientQuery;
        // Null becomes "", and an unchanged query skips refiltering. Otherwise every item applies
        // the filter to itself.
        set { if (!Set(ref _clientQuery, value ?? "")) return; foreach (var c in Clients) c.ApplyFilter(_clientQuery); }
    }

    public IReadOnlyList<ChoiceCard> Kinds { get; }
    private ChoiceCard _kind;
    public ChoiceCard Kind
    {
        get => _kind;
        // Null is ignored so _kind stays non-null for IsGenerate and IsClaim. Both flags are
        // raised because one kind switch flips both.
        set { if (value is null || !Set(ref _kind, value)) return; OnPropertyChanged(nameof(IsGenerate)); OnPropertyChanged(nameof(IsClaim)); }
    }
    public bool IsGenerate => _kind.Id == KindGenerate;
    public bool IsClaim    => _kind.Id == KindClaim;

    private string _stationName = "";
    public string StationName
    {
        get => _stationName;
        set { if (Set(ref _stationName, value ?? "")) Errors.Clear(nameof(StationName)); }
    }

    private string _code = "";
    public string Code
    {
        get => _code;
        set { if (Set(ref _code, value ?? "")) Errors.Clear(nameof(Code)); }
    }

    private bool _unattended;
    public bool Unattended
    {
        get => _unattended;
        // Consent is derived from _unattended, so its change notification has to be raised here or
        // the inverted checkbox would go stale.
        set { if (Set(ref _unattended, value)) OnPropertyChanged(nameof(Consent)); }
    }

    //The consent checkbox reads more naturally than the unattended one. They are
    //the same value inverted, so switching one has to switch the other.
    public bool Consent
    {
        get => !_unattended;
        set => Unattended = !value;
    }

    /// <summary>
    /// The same mode goes to both CreateStation and ClaimStation.
    /// </summary>
    public StationAccessMode Mode => _unattended ? StationAccessMode.Unattended : StationAccessMode.Consent;

    /// <summary>
    /// Only the client and details steps are checked. Details checks the name when generating and
    /// the code when claiming, so text left in the other field is ignored.
    /// </summary>
    protected override bool ValidateStep(WizardStep step) => step.Id switch
    {
        "client"  => Errors.Set(nameof(Client), _client is null ? L.T("stations.newKind.clientRequired") : null),
        "details" => IsGenerate
            ? Errors.Set(nameof(StationName), _stationName.Trim().Length == 0 ? L.T("stations.newKind.nameRequired") : null)
            : Errors.Set(nameof(Code), StationShortCode.Normalize(_code) == null ? L.T("stations.code.shortInvalid") : null),
        _ => true,
    };

    /// <summary>
    /// Three sections, one per step. The details section shows either the name or the code,
    /// depending on the kind, plus the access mode.
    /// </summary>
    protected override IEnumerable<SummarySection> BuildSummary()
    {
        yield return new SummarySection(Step("client"), new[] { new SummaryRow(L.T("wizards.tunnel.client"), _client?.Title ?? "") });
        yield return new SummarySection(Step("kind"),   new[] { new SummaryRow(L.T("wizards.station.kind"), _kind.Title) });
        yield return new SummarySection(Step("details"), new[]
        {
            IsGenerate ? new SummaryRow(L.T("wizards.station.name"), _stationName.Trim())
                       : new SummaryRow(L.T("wizards.station.code"), _code.Trim().ToUpperInvariant(), Mono: true),
            new SummaryRow(L.T("stations.manager.columnMode"), _unattended ? L.T("stations.manager.modeUnattended") : L.T("stations.manager.modeConsent")),
        });
    }

    protected override async Task<bool> CreateAsync()
    {
        // Nothing is done and false is returned when there is no API or the chosen item does not
        // carry a ConnectionNode.
        if (_host.Api is not { } api || _client?.Tag is not ConnectionNode client) return false;
        var mode = Mode;

        if (IsGenerate)
        {
            var name = _stationName.Trim();
            // The server call runs on a worker thread so the wizard stays responsive. The awaited
            // continuation then sets wizard state.
            var enrollment = await Task.Run(() => api.CreateStation(client.Id, name, mode));
            // The stations manager is opened only after the wizard closes, with the enrollment
            // handed over as Data.
            CloseThen(() => Features.Open("stations.manager", new FeatureContext(_host, client, Data: enrollment)));
            //No success step on purpose. The code and the ready command belong on the page the
            //enrollment opens, where its real lifetime is visible and where it can be carried out.
            return false;
        }

        // The details step has already rejected codes that Normalize maps to null, so the
        // null-forgiving operator relies on that check.
        var code = StationShortCode.Normalize(_code)!;
        var station = await Task.Run(() => api.ClaimStation(client.Id, code, null, mode));
        Claimed = station;
        // A station without a hostname is shown with "?" in the title.
        SuccessTitle = L.F("stations.claim.done", ("name", station.Name), ("host", station.Hostname ?? "?"), ("client", client.Name));
        SuccessText = L.T("wizards.station.doneText");
        // This local is what the session action's lambda captures.
        var targetStation = station;
        // The primary follow-up opens a desktop session on the claimed station; the second opens
        // the client's station list.
        SuccessActions.Add(CloseAction("session", L.T("wizards.station.nextSession"), L.T("wizards.station.nextSessionText"), "\uE768",
            () => Features.OpenStationSession(_host, targetStation, "desktop"), primary: true));
        SuccessActions.Add(CloseAction("stations", L.T("wizards.station.nextStations"), L.T("wizards.station.nextStationsText"), "\uE7F8",
            () => Features.OpenStations(_host, client)));
        return true;
    }
}

/// <summary>Enrol a gateway with a one-time pairing code.</summary>
public sealed class GatewayWizardViewModel : WizardViewModel
{
    private readonly IMainHost _host;

    public GatewayWizardViewModel(IMainHost host)
    {
        _host = host;
        InitSteps(
            new WizardStep("prepare", L.T("wizards.gateway.stepPrepare"), L.T("wizards.gateway.stepPrepareText"), "\uE7EF") { TemplateKey = "gateway.prepare" },
            new WizardStep("code",    L.T("wizards.gateway.stepCode"),    L.T("wizards.gateway.stepCodeText"),    "\uE71B") { TemplateKey = "gateway.code" });
    }

    public override string WizardTitle => L.T("wizards.gateway.title");
    public override string WizardGlyph  => "\uE71B";
    public override string CreateText   => L.T("wizards.gateway.create");
    /// <summary>
    /// Only the code counts as input, since the gateway name is optional.
    /// </summary>
    public override bool   HasInput     => _code.Trim().Length > 0;

    /// <summary>The commands that make a gateway pair with this server, for a docker install.</summary>
    public string DockerCommand  => "docker compose exec gateway rcm-gateway pairing-code --host <server>";

    /// <summary>The same for an install without docker.</summary>
    public string ServiceCommand => "sudo rcm-gateway pairing-code --host <server>";

    private string _code = "";
    public string Code
    {
        get => _code;
        set { if (Set(ref _code, value ?? "")) Errors.Clear(nameof(Code)); }
    }

    private string _gatewayName = "";
    public string GatewayName
    {
        get => _gatewayName;
        // No error is cleared because the name is never validated.
        set => Set(ref _gatewayName, value ?? "");
    }

    /// <summary>The gateway that was paired. Null before that happens.</summary>
    public GatewayDefinition? Paired { get; private set; }

    protected override bool ValidateStep(WizardStep step)
    {
        // The prepare step only shows the pairing commands, so it always passes.
        if (step.Id != "code") return true;
        var c = _code.Trim();
        return Errors.Set(nameof(Code),
            c.Length == 0              ? L.T("wizards.field.required") :
            !c.StartsWith("rcmgw://", StringComparison.OrdinalIgnoreCase) ? L.T("wizards.gateway.codeInvalid") :
            null);
    }

    protected override IEnumerable<SummarySection> BuildSummary()
    {
        var code = _code.Trim();
        // Only the code step is summarized. A code longer than 40 characters is cut to its first
        // 40 plus "…", so a 60-character code shows 40 characters and the ellipsis.
        yield return new SummarySection(Step("code"), new[]
        {
            new SummaryRow(L.T("wizards.gateway.code"), code.Length > 40 ? code[..40] + "…" : code, Mono: true),
            new SummaryRow(L.T("wizards.gateway.name"), string.IsNullOrWhiteSpace(_gatewayName) ? L.T("wizards.gateway.nameAuto") : _gatewayName.Trim()),
        });
    }

    protected override async Task<bool> CreateAsync()
    {
        if (_host.Api is not { } api) return false;
        var code = _code.Trim();
        // A blank name is sent as null, which is the case the summary shows as the automatic name.
        var name = string.IsNullOrWhiteSpace(_gatewayName) ? null : _gatewayName.Trim();
        var gateway = await Task.Run(() => api.PairGateway(code, name));
        Paired = gateway;
        SuccessTitle = L.F("wizards.gateway.done", ("name", gateway.Name));
        SuccessText = L.T("wizards.gateway.doneText");
        // The primary follow-up opens the gateway admin page; the second starts the tunnel wizard.
        SuccessActions.Add(CloseAction("gateways", L.T("wizards.gateway.nextGateways"), L.T("wizards.gateway.nextGatewaysText"), "\uE968",
            () => Features.Open("admin.gateways", new FeatureContext(_host)), primary: true));
        SuccessActions.Add(CloseAction("tunnel", L.T("wizards.client.nextTunnel"), L.T("wizards.client.nextTunnelText"), "\uE710",
            () => Features.Open("wizards.tunnel", new FeatureContext(_host))));
        return true;
    }
}
