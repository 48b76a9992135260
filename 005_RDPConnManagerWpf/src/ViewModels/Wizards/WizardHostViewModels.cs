/*
 * Decides which creation wizards the current session may use, lists the folders a new item may be
 * placed in, and drives the create hub and the tunnel wizard. The WizardAccess checks build on one
 * another: Allowed looks at the account role or the store's sharing, and the user and server
 * checks add conditions on top of it. CreateHubViewModel turns these checks into cards, and
 * choosing a card stores its id in Chosen and closes the window. TunnelWizardViewModel collects a
 * client from the client-only placements and a method, then closes and opens the matching feature
 * for that client.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Wizards;

/// <summary>Wizard-Zugang — wer einen anlegen darf.</summary>
public static class WizardAccess
{
    /// <summary>Allgemeines Anlegen (Verbindung, Kunde): mit Konto nur als Admin, ohne Konto
    /// nur im eigenen, nicht geteilten Store.</summary>
    public static bool Allowed(DatabaseSession db) =>
        db.User is { } account ? account.Role == UserRole.Admin : !db.Store.IsShared;

    /// <summary>
    /// Host overload that applies the session rule to the host's database session.
    /// </summary>
    public static bool Allowed(IMainHost host) => Allowed(host.Db);

    /// <summary>Nutzer-Anlage: nur mit allgemeinem Zugang und nur im geteilten Store.</summary>
    public static bool CanCreateUsers(IMainHost host) =>
        Allowed(host)
        && host.Db.Store.IsShared; // ein eigener Store hat keine Nutzer

    /// <summary>Tunnel, Stationen, Server-Linien: brauchen die eigene API.</summary>
    public static bool CanUseServerWizards(IMainHost host) =>
        Allowed(host) && host.Api is not null;

    /// <summary>Legitime Ablagen: Wurzel (je nach Berechtigung) und jeder nicht gesperrte Ordner.
    /// <paramref name="clientsOnly"/> schränkt auf Kunden-Teilbäume ein (Tunnel).</summary>
    public static List<PickItem> Placements(
        IMainHost host, bool clientsOnly = false, bool includeRoot = true)
    {
        var tree = host.Tree;
        var items = new List<PickItem>();
        // The root entry is offered only when requested, not limited to clients, and
        // CanCreateIn(null) allows it; it carries an empty id.
        if (includeRoot && !clientsOnly && host.Access.CanCreateIn(null))
            items.Add(new PickItem("", L.T("wizards.place.root"), L.T("wizards.place.rootDetail"), "\uE80F"));
        // Keeps folders that are not locked and that CanCreateIn allows for their id, and with
        // clientsOnly only client nodes; they are sorted by their full path, ignoring case in the
        // current culture.
        var folders = tree.Nodes.Values
            .Where(n => n is { IsFolder: true, Locked: false }
                        && host.Access.CanCreateIn(n.Id)
                        && (!clientsOnly || n.IsClient))
            .OrderBy(tree.PathOf, StringComparer.CurrentCultureIgnoreCase);
        foreach (var f in folders)
        {
            // Reversed ancestor names become the breadcrumb detail; a top-level folder has none,
            // so its detail falls back to the client or folder label.
            var crumbs = tree.Ancestors(f).Reverse().Select(a => a.Name).ToList();
            // The node itself goes into the item's tag; the tunnel wizard later reads it back as
            // the chosen ConnectionNode.
            items.Add(new PickItem(f.Id, f.Name,
                crumbs.Count == 0 ? (f.IsClient ? L.T("wizards.place.client") : L.T("wizards.place.folder")) : string.Join("  ›  ", crumbs),
                f.IsClient ? "\uE731" : "\uE8B7", f));
        }
        return items;
    }
}

/// <summary>Das Hub: der eine Weg, alles neu anzulegen. Reihenfolge nach Menschenlogik
/// (Kunde → Verbindung → …), nicht nach API-Tiefe.</summary>
public sealed class CreateHubViewModel : WindowViewModel
{
    public CreateHubViewModel(IMainHost host)
    {
        // The choose callback records the card id and closes with true; if the window closes any
        // other way, Chosen stays null.
        Cards = CardsFor(host, id => { Chosen = id; RequestClose(true); });
    }

    public IReadOnlyList<HubCard> Cards { get; }

    /// <summary>Die Wahl nach dem Schließen (<c>true</c> = Kachel gewählt), sonst <c>null</c>.</summary>
    public string? Chosen { get; private set; }

    /// <summary>
    /// Returns an empty list when general access is denied. The client card needs at least one
    /// placement, and the connection card is always added once access is granted. The user and
    /// offboard cards need a shared store, and the tunnel, station and gateway cards need the API.
    /// Cards appear in the order they are added here.
    /// </summary>
    public static List<HubCard> CardsFor(IMainHost host, Action<string> choose)
    {
        var cards = new List<HubCard>();
        if (!WizardAccess.Allowed(host))
            return cards;
        // Each command captures its own id, so every card reports its own feature id to choose.
        void Card(string id, string title, string text, string glyph) =>
            cards.Add(new HubCard(id, title, text, glyph, new RelayCommand(() => choose(id))));
        if (WizardAccess.Placements(host).Count > 0)
            Card("wizards.client", L.T("wizards.hub.clientTitle"), L.T("wizards.hub.clientText"), "\uE731");
        Card("wizards.connection", L.T("wizards.hub.connectionTitle"), L.T("wizards.hub.connectionText"), "\uE7F4");
        if (WizardAccess.CanCreateUsers(host))
        {
            Card("wizards.user", L.T("wizards.hub.userTitle"), L.T("wizards.hub.userText"), "\uE77B");
            Card("wizards.offboard", L.T("wizards.hub.offboardTitle"), L.T("wizards.hub.offboardText"), "\uE8F8");
        }
        if (WizardAccess.CanUseServerWizards(host))
        {
            Card("wizards.tunnel", L.T("wizards.hub.tunnelTitle"), L.T("wizards.hub.tunnelText"), "\uE968");
            Card("wizards.station", L.T("wizards.hub.stationTitle"), L.T("wizards.hub.stationText"), "\uE7F8");
            Card("wizards.gateway", L.T("wizards.hub.gatewayTitle"), L.T("wizards.hub.gatewayText"), "\uE71B");
        }
        return cards;
    }

    /// <summary>Eine große Wahlkachel.</summary>
    public sealed record HubCard(string FeatureId, string Title, string Description, string Glyph, ICommand Command)
    {
        /// <summary>Die Kachel als Ganzes, für die Bedienungshilfen.</summary>
        public string AutomationName => Title + ". " + Description;
    }
}

/// <summary>Wahlkachel.</summary>
public sealed record ChoiceCard(string Id, string Title, string Description, string? Glyph);

/// <summary>Tunnel anlegen: ein Kunde, dann die Art (Tunnel, Agent oder Kundennetz);
/// danach öffnet sich die passende Ansicht für diesen Kunden.</summary>
public sealed class TunnelWizardViewModel : WizardViewModel
{
    public const string MethodTunnel = "tunnel";
    public const string MethodAgent = "agent";
    public const string MethodClientNet = "clientnet";
    private readonly IMainHost _host;
    private PickItem? _client;
    private ChoiceCard? _method;
    private string _clientQuery = "";

    /// <summary>
    /// Remembers the host for the tunnel lookup and the features it opens on create.
    /// </summary>
    public TunnelWizardViewModel(IMainHost host, ConnectionNode? selected = null)
    {
        _host = host;
        Clients = new ObservableCollection<PickItem>(WizardAccess.Placements(host, clientsOnly: true));
        // A selected client is used directly, any other node is mapped to its client via ClientOf;
        // it is preselected only if that client is among the offered placements, otherwise Client
        // starts null.
        var client = selected is null ? null : selected.IsClient ? selected : host.Tree.ClientOf(selected);
        _client = Clients.FirstOrDefault(c => c.Id == client?.Id);
        var methods = new List<ChoiceCard>
        {
            new(MethodTunnel, L.T("wizards.tunnel.methodTunnel"), L.T("wizards.tunnel.methodTunnelText"), "\uE968"),
            new(MethodAgent, L.T("wizards.tunnel.methodAgent"), L.T("wizards.tunnel.methodAgentText"), "\uE7F8"),
        };
        // The client-network method is listed only when ClientNetActions reports it available for
        // this host.
        if (RDPConnManager.Wpf.Views.Tunnels.ClientNetActions.Available(host))
            methods.Add(new(MethodClientNet, L.T("wizards.tunnel.methodClientNet"), L.T("wizards.tunnel.methodClientNetText"), "\uE839"));
        Methods = methods;
        // The first method card, the tunnel, is preselected.
        _method = Methods[0];
        InitSteps(
            new WizardStep("client", L.T("wizards.tunnel.stepClient"), L.T("wizards.tunnel.stepClientText"), "\uE731") { TemplateKey = "tunnel.client" },
            new WizardStep("method", L.T("wizards.tunnel.stepMethod"), L.T("wizards.tunnel.stepMethodText"), "\uE968") { TemplateKey = "tunnel.method" });
    }

    public override string WizardTitle => L.T("wizards.tunnel.title");
    public override string WizardGlyph => "\uE968";
    public override string CreateText => L.T("wizards.tunnel.create");
    public override bool HasInput => false;

    public ObservableCollection<PickItem> Clients { get; }

    public PickItem? Client
    {
        get => _client;
        set
        {
            // A new selection removes any earlier "client required" error.
            if (Set(ref _client, value)) Errors.Clear(nameof(Client));
        }
    }

    public string ClientQuery
    {
        get => _clientQuery;
        set
        {
            // Null is stored as an empty query, and an unchanged value skips refiltering;
            // otherwise every item applies the filter to itself.
            if (!Set(ref _clientQuery, value ?? "")) return;
            foreach (var item in Clients) item.ApplyFilter(_clientQuery);
        }
    }

    public IReadOnlyList<ChoiceCard> Methods { get; }

    public ChoiceCard? Method
    {
        get => _method;
        set => Set(ref _method, value);
    }

    /// <summary>Der bestehende Tunnel des Kunden, falls einer da ist.</summary>
    public string? ExistingTunnel =>
        _client?.Tag is ConnectionNode node
            ? _host.Tunnels.FirstOrDefault(t => t.Tunnel.NodeId == node.Id)?.Tunnel.Name
            : null;

    /// <summary>
    /// Each known step sets or clears its field error and returns the result of Errors.Set; step
    /// ids without a case pass.
    /// </summary>
    protected override bool ValidateStep(WizardStep step) => step.Id switch
    {
        "client" => Errors.Set(nameof(Client), _client is null ? L.T("wizards.tunnel.clientRequired") : null),
        "method" => Errors.Set(nameof(Method), _method is null ? L.T("wizards.tunnel.methodRequired") : null),
        _ => true,
    };

    protected override IEnumerable<SummarySection> BuildSummary()
    {
        yield return new SummarySection(Step("client")!, new[]
        {
            new SummaryRow(L.T("wizards.tunnel.client"), _client?.Title ?? "")
        });
        var rows = new List<SummaryRow> { new(L.T("wizards.tunnel.method"), _method?.Title ?? "") };
        // The existing tunnel row appears only when the client already has a tunnel and the method
        // is not the client network.
        if (ExistingTunnel is { } existing && _method?.Id != MethodClientNet)
            rows.Add(new SummaryRow(L.T("wizards.tunnel.existing"), existing));
        yield return new SummarySection(Step("method")!, rows);
    }

    /// <summary>
    /// Without a client node in the tag or without a method nothing is scheduled; otherwise the
    /// window closes and then opens the feature for the client, and false is returned on both
    /// paths.
    /// </summary>
    protected override Task<bool> CreateAsync()
    {
        if (_client?.Tag is not ConnectionNode client || _method is null)
            return Task.FromResult(false);
        // The method id is read into a local that the deferred action switches on.
        var method = _method.Id;
        CloseThen(() =>
        {
            switch (method)
            {
                case MethodTunnel:
                    Services.Features.Open("vpn.tunnel", new FeatureContext(_host, client));
                    break;
                case MethodAgent:
                    Services.Features.Open("vpn.agent", new FeatureContext(_host, client));
                    break;
                // Every id other than tunnel or agent opens the client-network feature.
                default:
                    Services.Features.Open("vpn.clientnet", new FeatureContext(_host, client));
                    break;
            }
        });
        return Task.FromResult(false);
    }
}
