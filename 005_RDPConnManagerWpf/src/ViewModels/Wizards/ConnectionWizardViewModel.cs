using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RDPConnManager.Models;
using RDPConnManager.Rdp;
using RDPConnManager.UI;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Citrix;
using RDPConnManager.Wpf.ViewModels;

namespace RDPConnManager.Wpf.ViewModels.Wizards;

/// <summary>
/// Verbindung anlegen: Protokoll → Host → Ablageort → Zugangsdaten. Die alte "Neue Verbindung"-Seite in 4 Schritten.
/// </summary>
/// <remarks>
/// Die Protokollkarten sind die aus der Liste: RDP, SSH, Web, VNC, SQL Server, Citrix, AnyDesk, TeamViewer und – nur für
/// Mitwirkende – eine Karte für die Rechner-Wizards, die ihren Rechner selbst anlegen.
///
/// Die Zugangsdaten kennen vier Wege: erben, eine gespeicherte Sammlung wählen oder neu anlegen,
/// eigene Zugangsdaten oder beim Verbinden nachfragen. Eine neue Sammlung gehört dem Kunden, den
/// `ClientOf` vom gewählten Ablageort aus auflöst.
/// </remarks>
public sealed class ConnectionWizardViewModel : WizardViewModel
{
    public enum CredentialMode { Inherit, Shared, Own, Ask }

    /// <summary>Prüfung der Erreichbarkeit: gelb während des Tests, darunter ob der Port etwas angenommen hat.</summary>
    public enum ProbeState { None, Checking, Open, Closed }

    /// <summary>
    /// Die Protokollkarten als <c>TypeCard</c>-Struktur; <c>Protocol == null</c> heißt „keine Liste“ und führt
    /// zu einem Rechner-Wizard. Liest sich an der Bindungsstelle (<c>card.Title</c>) unverändert.
    /// </summary>
    public sealed record TypeCard(ConnectionProtocol? Protocol, string Title, string Description, string Glyph, Brush Brush);

    /// <summary>
    /// Vier Karten: vererben, eine gemeinsame verwenden, eigene, beim Verbinden nachfragen.
    /// Liest sich an der Bindungsstelle (<c>card.Title</c>) unverändert.
    /// </summary>
    public sealed record CredentialCard(CredentialMode Mode, string Title, string Description, string Glyph);

    private readonly IMainHost _host;
    private TypeCard? _type;

    /// <summary>
    /// Prüft die Erreichbarkeit von Name und Port über TCP; im Test austauschbar. <c>null</c> heißt: kein
    /// gültiges Ziel, also nicht geprüft. Die Prüfung zeigt nur, ob etwas zuhört.
    /// </summary>
    public static Func<string, int, CancellationToken, Task<bool?>> Probe { get; set; } = ProbeTcpAsync;

    /// <summary>
    /// Returns true when the connect completes within two seconds, false on the timeout or a socket
    /// error, and null when the name or port is rejected as an argument. Cancellation by the
    /// caller's own token is not caught and propagates, so a probe overtaken by new typing ends as
    /// OperationCanceledException rather than as "closed".
    /// </summary>
    public static async Task<bool?> ProbeTcpAsync(string host, int port, CancellationToken cancel)
    {
        // Linked to the caller's token so that both the two-second limit and new typing end the
        // connect; the exception filter below tells the two apart by asking the outer token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            using var client = new TcpClient();
            // Brackets are stripped so that an IPv6 literal typed as "[2001:db8::1]" reaches the
            // socket as a bare address.
            await client.ConnectAsync(host.Trim('[', ']'), port, timeout.Token);
            return true;
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            return false; // die Zeit ist um: [Port] lauscht nicht
        }
        catch (SocketException)
        {
            return false; // abgelehnt oder unerreichbar
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return null; // kein gültiges Ziel, bis der Name stimmt
        }
    }

    public ConnectionWizardViewModel(IMainHost host, ConnectionNode? selected = null, ConnectionProtocol? protocol = null)
    {
        _host = host;
        Types = BuildTypes(host);
        // An unknown protocol leaves _type null, and the wizard then starts on the type page as if
        // none had been passed.
        _type = protocol is { } p ? Types.FirstOrDefault(t => t.Protocol == p) : null;

        Placements = new ObservableCollection<PickItem>(WizardAccess.Placements(host, includeRoot: true));
        // Vorgewählt ist der Knoten, auf dem man schon ist: ist es ein Ordner, dieser selbst, andernfalls sein Parent.
        var container = selected is null ? null : selected.IsFolder ? selected : host.Tree.Get(host.Tree.EffectiveParentId(selected));
        // Falls back to the first placement (the root, since includeRoot is true) when the
        // container is not in the list, for example one whose id is filtered out.
        _placement = Placements
            .FirstOrDefault(c => container is not null && c.Id == container.Id) ?? Placements.FirstOrDefault();

        CredentialCards =
        [
            new(CredentialMode.Inherit, L.T("wizards.connection.credInherit"), L.T("wizards.connection.credInheritText"), "\uE8D7"),
            new(CredentialMode.Shared, L.T("wizards.connection.credShared"), L.T("wizards.connection.credSharedText"), "\uE716"),
            new(CredentialMode.Own, L.T("wizards.connection.credOwn"), L.T("wizards.connection.credOwnText"), "\uE77B"),
            new(CredentialMode.Ask, L.T("wizards.connection.credAsk"), L.T("wizards.connection.credAskText"), "\uE897")
        ];

        InitSteps(
        [
            new("type", L.T("wizards.connection.stepType"), L.T("wizards.connection.stepTypeText"), "\uE7F4")
            { TemplateKey = "connection.type" },
            new("host", L.T("wizards.connection.stepHost"), L.T("wizards.connection.stepHostText"), "\uE968")
            { TemplateKey = "connection.host" },
            new("place", L.T("wizards.connection.stepPlace"), L.T("wizards.connection.stepPlaceText"), "\uE8B7")
            { TemplateKey = "connection.place" },
            new("credentials", L.T("wizards.connection.stepCredentials"), L.T("wizards.connection.stepCredentialsText"), "\uE8D7", () => UsesCredentials)
            { TemplateKey = "connection.credentials" }
        ]);
        // Must run after InitSteps, because GoNextAsync needs the steps to exist and validates the
        // type page first.
        if (_type is not null)
        {
            GoNextAfterType(); // Protokoll schon übergeben: direkt zur Host-Seite
        }
    }

    public override string WizardTitle => L.T("wizards.connection.title");
    public override string WizardGlyph => "\uE7F4";
    public override string CreateText => L.T("wizards.connection.create");

    /// <summary>
    /// Counts only typed text, so a wizard with just a chosen protocol or placement reads as having
    /// no input.
    /// </summary>
    public override bool HasInput => _hostName.Trim().Length > 0 || _name.Trim().Length > 0;

    /// <summary>Der Knoten nach dem Anlegen.</summary>
    public ConnectionNode? Created { get; private set; }

    /// <summary>
    /// Stops a pending or running probe so it does not write Reachability after the window is gone.
    /// </summary>
    public override void OnClosed() => _probeCancel?.Cancel();

    // ---------------------------------------------------------------------
    // Seite 1: Protokoll
    // ---------------------------------------------------------------------

    public IReadOnlyList<TypeCard> Types { get; }

    /// <summary>Reihenfolge wie in der Liste; <c>Protocol == null</c> ist die eigene Karte für die Rechner-Wizards.</summary>
    private static List<TypeCard> BuildTypes(IMainHost host)
    {
        TypeCard Card(ConnectionProtocol protocol, string title, string text)
        {
            var (glyph, color) = NodeVisuals.ForProtocol(protocol);
            // The cast assumes ForProtocol returns a SolidColorBrush; any other Brush would throw
            // here.
            return new TypeCard(protocol, title, text, glyph, NodeVisuals.Themed((SolidColorBrush)color));
        }

        var cards = new List<TypeCard>
        {
            Card(ConnectionProtocol.Rdp, L.T("wizards.connection.typeRdp"), L.T("wizards.connection.typeRdpText")),
            Card(ConnectionProtocol.Ssh, "SSH", L.T("wizards.connection.typeSshText")),
            Card(ConnectionProtocol.Web, L.T("wizards.connection.typeWeb"), L.T("wizards.connection.typeWebText")),
            Card(ConnectionProtocol.Vnc, "VNC", L.T("wizards.connection.typeVncText")),
            Card(ConnectionProtocol.Sql, "SQL Server", L.T("wizards.connection.typeSqlText")),
            Card(ConnectionProtocol.Citrix, "Citrix (StoreFront)", L.T("wizards.connection.typeCitrixText")),
            Card(ConnectionProtocol.AnyDesk, "AnyDesk", L.T("wizards.connection.typeAnyDeskText")),
            Card(ConnectionProtocol.TeamViewer, "TeamViewer", L.T("wizards.connection.typeTeamViewerText"))
        };
        // Für Mitwirkende am Backend: die Rechnertypen, die eigene, angelegte Objekte erzeugen.
        if (WizardAccess.CanUseServerWizards(host))
        {
            // The null protocol marks this card; LeaveStepAsync recognises it and opens the
            // station wizard instead of continuing.
            cards.Add(new TypeCard(null, L.T("wizards.connection.typeStation"), L.T("wizards.connection.typeStationText"),
                "\uE7F8", NodeVisuals.Themed(NodeVisuals.BrushOf(21, 128, 61))));
        }

        return cards;
    }

    private void GoNextAfterType() => _ = GoNextAsync();

    /// <summary>
    /// Die Wahl einer Karte geht gleich <i>weiter</i>. Wer hier noch etwas umstellen will,
    /// kommt über die Schritt-Tabs zurück.
    /// </summary>
    public ICommand ChooseTypeCommand => _chooseType ??= new RelayCommand<TypeCard>(card =>
    {
        Type = card;
        // Fire-and-forget: validation errors from the next step surface through Errors, not
        // through this command.
        _ = GoNextAsync();
    });
    private ICommand? _chooseType;

    private string _hostName = "";
    private string _port = "";

    public TypeCard? Type
    {
        get => _type;
        set
        {
            // Reselecting the same card changes nothing and, in particular, keeps the port the
            // user typed.
            if (!Set(ref _type, value))
            {
                return;
            }

            Errors.Clear(nameof(Type));
            OnPropertyChanged(nameof(Protocol));
            OnPropertyChanged(nameof(IsRdp));
            OnPropertyChanged(nameof(IsSsh));
            OnPropertyChanged(nameof(IsSql));
            OnPropertyChanged(nameof(IsCitrix));
            OnPropertyChanged(nameof(HasPort));
            OnPropertyChanged(nameof(HostLabel));
            OnPropertyChanged(nameof(HostHint));
            OnPropertyChanged(nameof(UsesCredentials));
            // Clearing the port lets Target fall back to the new protocol's default, e.g. 3389 for
            // RDP becomes the SSH default after switching.
            Port = ""; // der Vorschlag gehört zum Protokoll
            // Needed so the credentials step appears or disappears when switching to or from
            // AnyDesk and TeamViewer.
            RefreshSteps();
        }
    }

    // ---------------------------------------------------------------------
    // Seite 2: Host
    // ---------------------------------------------------------------------

    /// <summary>Aktuelles Protokoll, nie <c>null</c>. Solange noch nichts gewählt ist, reicht der leere Wert.</summary>
    public ConnectionProtocol Protocol => _type?.Protocol ?? default;

    /// <summary>RDP hat zwei Startarten; auf den anderen Protokollen gibt es nur diese eine.</summary>
    public bool IsRdp => _type is { Protocol: ConnectionProtocol.Rdp };

    public bool IsSsh => _type is { Protocol: ConnectionProtocol.Ssh };
    public bool IsSql => _type is { Protocol: ConnectionProtocol.Sql };
    public bool IsCitrix => _type is { Protocol: ConnectionProtocol.Citrix };

    /// <summary>AnyDesk, TeamViewer und Citrix kommen ohne Port aus.</summary>
    public bool HasPort => _type?.Protocol is not (ConnectionProtocol.AnyDesk or ConnectionProtocol.TeamViewer or ConnectionProtocol.Citrix);

    /// <summary>Zugangsdaten wie an allen anderen Verbindungen. AnyDesk und TeamViewer sind passwortlos (Direktverbindung per ID).</summary>
    public bool UsesCredentials => _type?.Protocol is not (ConnectionProtocol.AnyDesk or ConnectionProtocol.TeamViewer);

    /// <summary>Der Name des Geräts hängt am Protokoll – die Web-Verbindung will eine vollständige Adresse.</summary>
    public string HostLabel => IsCitrix ? L.T("wizards.connection.portalUrl") : HasPort
        ? _type?.Protocol == ConnectionProtocol.Web ? L.T("wizards.connection.url") : L.T("wizards.connection.host")
        : L.T("wizards.connection.remoteId");

    public string HostHint => _type?.Protocol switch
    {
        ConnectionProtocol.Web => "https://192.0.2.10:8443",
        ConnectionProtocol.Citrix => "https://citrix.example.com",
        ConnectionProtocol.AnyDesk or ConnectionProtocol.TeamViewer => "123 456 789",
        _ => "srv-app01.example.local / 192.0.2.10"
    };

    protected override string? RestartStepId => "host";

    /// <summary>
    /// Name und Erreichbarkeit des Geräts in einem Schritt.
    /// </summary>
    public string HostName
    {
        get => _hostName;
        set
        {
            if (!Set(ref _hostName, value ?? ""))
            {
                return;
            }

            Errors.Clear(nameof(HostName));
            // Writes the field directly, bypassing the Name setter, so _nameEdited is not
            // recomputed and stays false.
            if (!_nameEdited) // so lange der Name nicht von Hand geändert wurde, folgt er dem Host
            {
                _name = SuggestName(_hostName);
                OnPropertyChanged(nameof(Name));
            }
            // Every keystroke restarts the probe; the 600 ms delay in ProbeLaterAsync debounces
            // it.
            ScheduleProbe();
        }
    }

    public string Port
    {
        get => _port;
        set { if (Set(ref _port, value ?? "")) { Errors.Clear(nameof(Port)); ScheduleProbe(); } }
    }

    /// <summary>Platzhalter des Port-Feldes; dort steht immer der wirksame Vorschlag.</summary>
    public string DefaultPort => ProtocolLauncher.DefaultPort(Protocol).ToString(CultureInfo.InvariantCulture);

    private string _name = "";
    /// <summary>Wird der Name von Hand geändert, folgt er nicht mehr dem Host; geleert folgt er ihm wieder.</summary>
    private bool _nameEdited;

    public string Name
    {
        get => _name;
        set
        {
            if (!Set(ref _name, value ?? ""))
            {
                return;
            }

            // Counts as edited only when the text differs from the current suggestion; clearing
            // the name or typing exactly the suggestion lets it follow the host again.
            _nameEdited = _name.Trim().Length > 0 && _name != SuggestName(_hostName);
            Errors.Clear(nameof(Name));
        }
    }

    private string _notes = "";
    public string Notes { get => _notes; set => Set(ref _notes, value ?? ""); }

    // ---- Erweitert ----
    private bool _advancedOpen;
    public bool AdvancedOpen { get => _advancedOpen; set => Set(ref _advancedOpen, value); }

    private bool _external;
    /// <summary>Als separate mstsc-Instanz starten statt im internen Client.</summary>
    public bool External { get => _external; set => Set(ref _external, value); }

    private bool _adminSession;
    public bool AdminSession { get => _adminSession; set => Set(ref _adminSession, value); }

    private bool _redirectDrives;
    public bool RedirectDrives { get => _redirectDrives; set => Set(ref _redirectDrives, value); }

    private bool _redirectClipboard = true;
    public bool RedirectClipboard { get => _redirectClipboard; set => Set(ref _redirectClipboard, value); }

    private string _sshJumpHost = "";
    public string SshJumpHost { get => _sshJumpHost; set => Set(ref _sshJumpHost, value ?? ""); }

    private string _sqlDatabase = "";
    public string SqlDatabase { get => _sqlDatabase; set => Set(ref _sqlDatabase, value ?? ""); }

    private bool _sqlWindowsAuth;
    public bool SqlWindowsAuth { get => _sqlWindowsAuth; set => Set(ref _sqlWindowsAuth, value); }

    // ---- Citrix (StoreFront) ----

    private string _citrixResource = "";
    /// <summary>Der im StoreFront angezeigte Titel der Anwendung. Leer startet das erste aufgezählte Mitglied.</summary>
    public string CitrixResource { get => _citrixResource; set => Set(ref _citrixResource, value ?? ""); }

    private CitrixMfaMode _citrixMfa;

    /// <summary>Zweiter Faktor, den die Citrix-App beantwortet; „Aus“, solange der Anmeldedienst keinen verlangt.</summary>
    public CitrixMfaMode CitrixMfa { get => _citrixMfa; set => Set(ref _citrixMfa, value); }

    /// <summary>Die Optionen der Liste, in Anzeigereihenfolge.</summary>
    public IReadOnlyList<KeyValuePair<CitrixMfaMode, string>> CitrixMfaOptions { get; } = Enum
        .GetValues<CitrixMfaMode>()
        .Select(m => new KeyValuePair<CitrixMfaMode, string>(m, new EnumDescriptionConverter(typeof(CitrixMfaMode))
            .ConvertToString(m) ?? m.ToString()))
        .ToList();

    // ---- Erreichbarkeit ----
    // Beim Tippen wird geprüft, ob der Host auf dem Port überhaupt etwas annimmt.

    private ProbeState _probeState;
    private CancellationTokenSource? _probeCancel;

    public ProbeState Reachability
    {
        get => _probeState;
        private set { if (Set(ref _probeState, value)) OnPropertyChanged(nameof(ProbeVisible)); }
    }

    private string _probeText = "";
    public string ProbeText { get => _probeText; private set => Set(ref _probeText, value); }

    public bool ProbeVisible => _probeState != ProbeState.None;

    /// <summary>
    /// Der Name, den die Oberfläche vorschlägt, solange der Name noch nicht von Hand geändert wurde:
    /// aus dem Host macht sie den Namen, Schema und Port fallen weg, die IP bleibt ganz.
    /// </summary>
    public static string SuggestName(string host)
    {
        var text = host.Trim();
        if (text.Length == 0)
        {
            return "";
        }

        // aus einer Adresse wird der Host, aus „host:3389" das Gerät
        if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Host.Length > 0)
        {
            text = uri.Host;
        }
        var colon = text.LastIndexOf(':');
        // Only a single colon is treated as a port separator, so a bare IPv6 address with several
        // colons is kept whole. For example, "srv01:3389" becomes "srv01".
        if (colon > 0 && text.IndexOf(':') == colon)
        {
            text = text[..colon];
        }

        // Brackets are removed only for the parse; the returned text keeps them, so "[::1]" stays
        // "[::1]".
        if (IPAddress.TryParse(text.Trim('[', ']'), out _))
        {
            return text; // eine IP-Adresse soll als Adresse lesbar bleiben
        }
        // An empty text never reaches this point, so All cannot pass vacuously. A text such as
        // "123 456 789" is returned unchanged.
        if (text.All(c => char.IsDigit(c) || c == ' '))
        {
            return text; // ebenso eine TeamViewer- oder AnyDesk-ID
        }

        // Returns the first DNS label in upper case, e.g. "srv-app01.example.local" gives
        // "SRV-APP01"; a leading dot such as ".local" gives the text back unchanged.
        var first = text.Split('.')[0];
        return first.Length == 0 ? text : first.ToUpperInvariant();
    }

    /// <summary>Host und Zielport: der Port aus „host:port", sonst der Kasten, sonst der Port der Web-Adresse oder der Vorschlag.</summary>
    public (string Host, int Port) Target()
    {
        var host = _hostName.Trim();
        var port = 0;
        if (Protocol != ConnectionProtocol.Web && HasPort)
        {
            var c = host.LastIndexOf(':');
            // A port written in the host box wins over the port box. Port 0 written as "host:0"
            // counts as absent and falls through.
            if (c > 0 && host.IndexOf(':') == c && int.TryParse(host[(c + 1)..], out var parsed))
            {
                port = parsed;
                host = host[..c];
            }
        }
        // An out-of-range value is still taken here; the range 1–65535 is enforced only by the
        // host step's validation.
        if (port == 0 && int.TryParse(_port.Trim(), out var given))
        {
            port = given;
        }
        if (port == 0)
        {
            // An absolute URI without an explicit port yields the scheme default, e.g. 443 for
            // https. A Web host without a scheme is not absolute here, so it gets the protocol
            // default.
            port = Protocol == ConnectionProtocol.Web && Uri.TryCreate(host, UriKind.Absolute, out var uri)
                ? uri.Port : ProtocolLauncher.DefaultPort(Protocol);
        }
        return (host, port);
    }

    private void ScheduleProbe()
    {
        // Cancels the previous probe before the early return too, so a stale result never lands
        // after the host was cleared.
        _probeCancel?.Cancel();
        if (!HasPort || _hostName.Trim().Length == 0)
        {
            Reachability = ProbeState.None; // ohne Host und Port gibt es nichts zu prüfen
            return;
        }

        // The old source is cancelled but not disposed; only the token is handed on, and the field
        // always points at the newest one.
        var cancel = new CancellationTokenSource();
        _probeCancel = cancel;
        _ = ProbeLaterAsync(cancel.Token);
    }

    private async Task ProbeLaterAsync(CancellationToken cancel)
    {
        try
        {
            await Task.Delay(600, cancel); // nicht auf jedem Buchstaben

            var (host, port) = Target();
            if (Protocol == ConnectionProtocol.Web && Uri.TryCreate(host, UriKind.Absolute, out var uri))
            {
                // A scheme-less web host is not absolute and passes as it stands.
                host = uri.Host; // per TCP geht es nicht gegen https://
            }
            if (host.Length == 0)
            {
                return;
            }

            Reachability = ProbeState.Checking;
            ProbeText = L.F("wizards.connection.probeChecking", ("host", host), ("port", port));

            var open = await Probe(host, port, cancel);
            // Checked again after the await, because Probe returns normally on timeout even when a
            // newer probe has already replaced this one.
            if (cancel.IsCancellationRequested)
            {
                return; // schon weitergetippt: kein altes Ergebnis vor das neue stellen
            }
            // A null result (invalid target) also shows as Closed; only the text distinguishes
            // "unknown".
            Reachability = open == true ? ProbeState.Open : ProbeState.Closed;
            ProbeText = open is null ? L.F("wizards.connection.probeUnknown", ("host", host))
                : open.Value ? L.F("wizards.connection.probeOpen", ("host", host), ("port", port))
                : L.F("wizards.connection.probeClosed", ("host", host), ("port", port));
        }
        catch (OperationCanceledException)
        {
            // schon weitergetippt
        }
    }

    // ---------------------------------------------------------------------
    // Seite 3: Platz
    // ---------------------------------------------------------------------

    public ObservableCollection<PickItem> Placements { get; }

    private PickItem? _placement;
    public PickItem? Placement
    {
        get => _placement;
        set
        {
            if (!Set(ref _placement, value))
            {
                return;
            }

            Errors.Clear(nameof(Placement));
            OnPropertyChanged(nameof(InheritedText));
            OnPropertyChanged(nameof(SharedCredentials));
            OnPropertyChanged(nameof(NewSharedText));
            OnPropertyChanged(nameof(NewSharedHint));
        }
    }

    private string _placementQuery = "";
    public string PlacementQuery
    {
        get => _placementQuery;
        set
        {
            if (!Set(ref _placementQuery, value ?? ""))
            {
                return;
            }

            foreach (var item in Placements)
            {
                item.ApplyFilter(_placementQuery);
            }
        }
    }

    /// <summary>
    /// An empty id is the root placement and maps to a null ParentId, i.e. top level of the tree.
    /// </summary>
    private string? ParentId => string.IsNullOrEmpty(_placement?.Id) ? null : _placement.Id;

    // ---------------------------------------------------------------------
    // Seite 4: Zugangsdaten
    // ---------------------------------------------------------------------

    public IReadOnlyList<CredentialCard> CredentialCards { get; }

    private CredentialMode _credentialMode;
    public CredentialMode Credentials
    {
        get => _credentialMode;
        set
        {
            if (!Set(ref _credentialMode, value))
            {
                return;
            }

            // Clears all errors, not only the credential ones, because switching mode makes the
            // previous mode's field errors meaningless.
            Errors.ClearAll();
            if (value == CredentialMode.Shared && SharedCredentials.Count == 0)
            {
                // Sets the field without OnPropertyChanged; the OnCredentialFieldsChanged call two
                // lines below raises NewShared.
                _newShared = true; // sonst bliebe die Karte auswählbar, zeigte aber nichts zum Anlegen
            }
            OnPropertyChanged(nameof(SelectedCredentialCard));
            OnCredentialFieldsChanged();
        }
    }

    private void OnCredentialFieldsChanged()
    {
        OnPropertyChanged(nameof(IsShared));
        OnPropertyChanged(nameof(IsOwn));
        OnPropertyChanged(nameof(IsInherit));
        OnPropertyChanged(nameof(NewShared));
        OnPropertyChanged(nameof(ShowSharedPicker));
        OnPropertyChanged(nameof(ShowNewShared));
        OnPropertyChanged(nameof(ShowLoginFields));
    }

    public CredentialCard SelectedCredentialCard
    {
        // First is safe because CredentialCards holds one card per enum value.
        get => CredentialCards.First(c => c.Mode == _credentialMode);
        set { if (value is not null) Credentials = value.Mode; }
    }

    public bool IsShared => _credentialMode == CredentialMode.Shared;
    public bool IsOwn => _credentialMode == CredentialMode.Own;
    public bool IsInherit => _credentialMode == CredentialMode.Inherit;

    /// <summary>Eine neue, gemeinsame Sammlung anlegen statt eine vorhandene wählen.</summary>
    private bool _newShared;
    public bool NewShared
    {
        get => _newShared;
        set
        {
            if (_newShared == value)
            {
                return;
            }

            _newShared = value;
            Errors.ClearAll();
            OnCredentialFieldsChanged();
        }
    }

    public bool ShowSharedPicker => IsShared && !_newShared;
    public bool ShowNewShared => IsShared && _newShared;

    /// <summary>Benutzer/Kennwort werden nur hier gebraucht: eigene Zugangsdaten oder eine neue Sammlung.</summary>
    public bool ShowLoginFields => IsOwn || ShowNewShared;

    /// <summary>
    /// Der Kunde, zu dem Verbindung <i>und</i> neue Sammlung gehören: aus demselben Entwurf am gewählten
    /// Ablageort aufgelöst, damit beide am selben Kunden hängen.
    /// </summary>
    private ConnectionNode? PlacementClient => _host.Tree.ClientOf(Draft());

    public string NewSharedText => PlacementClient is { } client
        ? L.F("wizards.connection.newShared", ("client", client.Name))
        : L.T("wizards.connection.newSharedGlobal");

    public string NewSharedHint => PlacementClient is { } client
        ? L.F("wizards.connection.newSharedHint", ("client", client.Name))
        : L.T("wizards.connection.newSharedHintGlobal");

    /// <summary>Name der neuen Sammlung; leer gilt der Vorschlag Benutzer – Kunde.</summary>
    private string _sharedName = "";
    public string SharedName
    {
        get => _sharedName;
        set => Set(ref _sharedName, value ?? "");
    }

    /// <summary>Der Name, mit dem die Sammlung angelegt wird: der eingegebene, sonst Benutzer – Kunde.</summary>
    public string EffectiveSharedName
    {
        get
        {
            if (_sharedName.Trim().Length > 0)
            {
                return _sharedName.Trim();
            }
            var user = string.IsNullOrWhiteSpace(_domain) ? _username.Trim() : _domain.Trim() + "\\" + _username.Trim();
            // When there is no client and no user, this yields an empty name.
            return PlacementClient is { } client ? user + " – " + client.Name : user;
        }
    }

    /// <summary>Ein Entwurf der Verbindung am gewählten Ablageort – darauf beziehen sich alle Zugangsdaten-Fragen.</summary>
    private ConnectionNode Draft() => new()
    {
        Kind = NodeKind.Connection,
        ParentId = ParentId,
        InheritCredentials = true,
        Settings = new RdpSettings { Protocol = Protocol }
    };

    /// <summary>Sammlungen, die am Zielplatz zur Auswahl stehen.</summary>
    public IReadOnlyList<SharedCredential> SharedCredentials => _host.Tree.CredentialsFor(Draft());

    private SharedCredential? _credential;
    public SharedCredential? Credential
    {
        get => _credential;
        set { if (Set(ref _credential, value)) Errors.Clear(nameof(Credential)); }
    }

    /// <summary>Was die Verbindung am Zielplatz an Zugangsdaten erben würde.</summary>
    public string InheritedText
    {
        get
        {
            var resolved = _host.Tree.ResolveCredentials(Draft());
            if (string.IsNullOrWhiteSpace(resolved.Username))
            {
                return L.T("wizards.connection.inheritNone");
            }
            var who = string.IsNullOrWhiteSpace(resolved.Domain) ? resolved.Username : resolved.Domain + "\\" + resolved.Username;
            return L.F("wizards.connection.inheritFrom", ("user", who), ("source", resolved.Source ?? _placement?.Title ?? ""));
        }
    }

    private string _username = "";
    public string Username
    {
        get => _username;
        set { if (Set(ref _username, value ?? "")) { Errors.Clear(nameof(Username)); OnPropertyChanged(nameof(EffectiveSharedName)); } }
    }

    private string _domain = "";
    public string Domain
    {
        get => _domain;
        set { if (Set(ref _domain, value ?? "")) OnPropertyChanged(nameof(EffectiveSharedName)); }
    }

    private string _password = "";
    public string Password { get => _password; set => Set(ref _password, value ?? ""); }

    // ---------------------------------------------------------------------
    // Validierung und Zusammenbau
    // ---------------------------------------------------------------------

    protected override bool ValidateStep(WizardStep step) => step.Id switch
    {
        "type" when IsCitrix && _host.Api is { } api && !Versions.ServerSupportsCitrix(api.LastInfo?.Version)
            => Errors.Set(nameof(Type), L.F("wizards.connection.citrixServerTooOld", ("min", Versions.CitrixMinServerVersion.ToString(3)))),
        "type" => Errors.Set(nameof(Type), _type is null ? L.T("wizards.connection.typeRequired") : null),
        "host" => (Required(nameof(HostName), _hostName)
                   && (Protocol != ConnectionProtocol.Web || Uri.TryCreate(WebUrl(_hostName), UriKind.Absolute, out _)
                        ? true : Errors.Set(nameof(HostName), L.T("wizards.connection.urlInvalid")))
                   && (!IsCitrix || CitrixPortal.ParsePortal(_hostName) is not null
                        ? true : Errors.Set(nameof(HostName), L.T("wizards.connection.portalInvalid")))
                   && (Protocol != ConnectionProtocol.Web && HasPort
                        && _hostName.Trim().Any(char.IsWhiteSpace)
                        ? Errors.Set(nameof(HostName), L.T("wizards.connection.hostInvalid")) : true))
                  & IntOk(nameof(Port), _port, 1, 65535, 0, out _)
                  & Required(nameof(Name), _name),
        "place" => Errors.Set(nameof(Placement), _placement is null ? L.T("wizards.place.required") : null),
        "credentials" => _credentialMode switch
        {
            CredentialMode.Shared when _newShared => Required(nameof(Username), _username),
            CredentialMode.Shared => Errors.Set(nameof(Credential), _credential is null ? L.T("wizards.connection.credentialRequired") : null),
            CredentialMode.Own => Required(nameof(Username), _username),
            _ => true // Erben und Nachfragen brauchen nichts ausgefüllt zu sein
        },
        _ => true
    };

    protected override Task<bool> LeaveStepAsync(WizardStep step)
    {
        // Die Rechner-Karte führt in den eigenen Wizard; dieser hier schließt sich dafür.
        if (step.Id == "type" && _type is { Protocol: null })
        {
            var client = _placement?.Tag as ConnectionNode;
            CloseThen(() => Features.Open("wizards.station", new FeatureContext(_host, client)));
            return Task.FromResult(false);
        }
        return Task.FromResult(true);
    }

    protected override void OnStepShown(WizardStep step)
    {
        if (step.Id == "credentials")
        {
            OnPropertyChanged(nameof(InheritedText));
            OnPropertyChanged(nameof(SharedCredentials));
            OnPropertyChanged(nameof(NewSharedText));
            OnPropertyChanged(nameof(NewSharedHint));
            // A shared set picked under an earlier placement may not be offered under the new
            // client, so it is dropped rather than saved with a foreign reference.
            if (_credential is not null && !SharedCredentials.Contains(_credential))
            {
                Credential = null; // die Auswahl von der letzten Ablage stand nicht im Angebot dieser
            }
        }
    }

    /// <summary>Ein Browser braucht ein Schema: ohne eines gilt https://.</summary>
    private static string WebUrl(string text) => text.Contains("://", StringComparison.Ordinal)
        ? text.Trim()
        : "https://" + text.Trim();

    /// <summary>
    /// Die StoreFront-Adresse in der Form, die die Prüfung akzeptiert hat; sonst der Text, wie er steht.
    /// </summary>
    private static string CitrixUrl(string text) => CitrixPortal.ParsePortal(text)?.AbsoluteUri ?? text.Trim();

    protected override IEnumerable<SummarySection> BuildSummary()
    {
        var (host, port) = Target();
        yield return new SummarySection(Step("type")!, new SummaryRow[]
        {
            new(L.T("wizards.connection.type"), _type?.Title ?? "")
        });
        var rows = new List<SummaryRow>
        {
            new(L.T("wizards.connection.name"), _name.Trim()),
            new(HostLabel, Protocol == ConnectionProtocol.Web ? WebUrl(host)
                : IsCitrix ? CitrixUrl(host)
                : HasPort ? $"{host}:{port}" : host, Mono: true)
        };
        if (IsCitrix)
        {
            rows.Add(new(L.T("wizards.connection.citrixResource"),
                string.IsNullOrWhiteSpace(_citrixResource) ? L.T("wizards.connection.citrixAnyResource") : _citrixResource.Trim()));
        }
        if (!string.IsNullOrWhiteSpace(_notes))
        {
            rows.Add(new(L.T("wizards.connection.notes"), _notes.Trim()));
        }
        yield return new SummarySection(Step("host")!, rows);
        yield return new SummarySection(Step("place")!, new SummaryRow[]
        {
            new(L.T("wizards.place.label"), _placement is null ? "" : _placement.Detail.Length > 0 && _placement.Id.Length > 0
                && _placement.Tag is ConnectionNode { } node && _host.Tree.Ancestors(node).Any()
                    ? _placement.Detail + "  ›  " + _placement.Title : _placement.Title)
        });
        if (UsesCredentials)
        {
            var detail = _credentialMode switch
            {
                CredentialMode.Inherit => InheritedText,
                CredentialMode.Shared when _newShared
                    => L.F("wizards.connection.newSharedValue",
                            ("name", EffectiveSharedName),
                            ("user", string.IsNullOrWhiteSpace(_domain) ? _username.Trim() : _domain.Trim() + "\\" + _username.Trim()))
                       + " · " + L.T(_password.Length > 0 ? "wizards.connection.passwordSaved" : "wizards.connection.passwordAsk"),
                CredentialMode.Shared => L.F("wizards.connection.sharedValue", ("name", _credential?.Name ?? ""), ("user", _credential?.DisplayUser ?? "")),
                CredentialMode.Own => (string.IsNullOrWhiteSpace(_domain) ? _username.Trim() : _domain.Trim() + "\\" + _username.Trim())
                                      + (_password.Length > 0 ? " · " + L.T("wizards.connection.passwordSaved") : " · " + L.T("wizards.connection.passwordAsk")),
                _ => L.T("wizards.connection.credAskText")
            };
            yield return new SummarySection(Step("credentials")!, new SummaryRow[]
            {
                new(SelectedCredentialCard.Title, detail)
            });
        }
    }

    /// <summary>Der zusammengebaute Verbindungs-Knoten; nach <see cref="CreateAsync"/> steht er in <see cref="Created"/>.</summary>
    public ConnectionNode BuildNode()
    {
        var (host, port) = Target();
        var protocol = Protocol;
        var settings = new RdpSettings { Protocol = protocol };
        if (protocol == ConnectionProtocol.Rdp)
        {
            // The RDP-only options are written only for RDP, so toggles left over from a protocol
            // switch do not leak into other protocols.
            settings.OpenMode = _external ? OpenMode.External : OpenMode.Embedded;
            settings.AdminSession = _adminSession;
            settings.RedirectDrives = _redirectDrives;
            settings.RedirectClipboard = _redirectClipboard;
        }

        if (protocol == ConnectionProtocol.Ssh && !string.IsNullOrWhiteSpace(_sshJumpHost))
        {
            settings.SshJumpHost = _sshJumpHost.Trim();
        }

        if (protocol == ConnectionProtocol.Sql)
        {
            // Empty optional fields are stored as null rather than as an empty string.
            settings.SqlDatabase = string.IsNullOrWhiteSpace(_sqlDatabase) ? null : _sqlDatabase.Trim();
            settings.SqlWindowsAuth = _sqlWindowsAuth;
        }

        if (protocol == ConnectionProtocol.Citrix)
        {
            settings.Citrix = new CitrixSettings
            {
                ResourceName = string.IsNullOrWhiteSpace(_citrixResource) ? null : _citrixResource.Trim(),
                Mfa = _citrixMfa
            };
        }

        var node = new ConnectionNode
        {
            Kind = NodeKind.Connection,
            ParentId = ParentId,
            Name = _name.Trim(),
            Host = protocol == ConnectionProtocol.Web ? WebUrl(host)
                : protocol == ConnectionProtocol.Citrix ? CitrixUrl(host) : host,
            Port = port,
            Notes = string.IsNullOrWhiteSpace(_notes) ? null : _notes.Trim(),
            InheritCredentials = true,
            Settings = settings
        };

        if (!UsesCredentials) // AnyDesk und TeamViewer: ohne Zugangsdaten
        {
            return node;
        }

        switch (_credentialMode)
        {
            // Relies on CreateSharedCredential having set Credential for a new set. An unselected
            // shared set falls through and keeps inheriting.
            case CredentialMode.Shared when _credential is not null:
                settings.CredentialId = _credential.Id;
                node.InheritCredentials = false;
                break;
            case CredentialMode.Own:
                node.InheritCredentials = false;
                node.Username = _username.Trim();
                node.Domain = string.IsNullOrWhiteSpace(_domain) ? null : _domain.Trim();
                // An empty password stores null, which leaves the password to be asked for at
                // connect time.
                node.PasswordEnc = _password.Length > 0 ? _host.Db.Crypto.Encrypt(_password) : null;
                break;
            case CredentialMode.Ask:
                node.InheritCredentials = false; // Ausfüllen beim Verbindungsaufbau
                break;
        }
        return node;
    }

    protected override Task<bool> CreateAsync()
    {
        // Checked before anything is written, so a refused placement leaves neither the shared set
        // nor the node behind.
        if (!_host.Access.CanCreateIn(ParentId))
        {
            Info.Show(InfoBarSeverity.Error, L.T("wizards.shell.failed"), L.T("main.tree.addOnlyAssigned"));
            return Task.FromResult(false);
        }

        // Die neue Sammlung zuerst, damit die Verbindung auf sie verweisen kann.
        if (UsesCredentials && _credentialMode == CredentialMode.Shared && _newShared && !CreateSharedCredential())
        {
            return Task.FromResult(false);
        }

        var node = BuildNode();
        if (!_host.SaveNode(node))
        {
            return Task.FromResult(false);
        }
        Created = node;
        // Cleared after a successful save so the secret does not stay in memory while the success
        // page is open; the encrypted copy is already on the node.
        _password = ""; // der Assistent bleibt nach dem nächsten Klick offen – das Kennwort bleibt es nicht

        SuccessTitle = L.F("wizards.connection.done", ("name", node.Name));
        SuccessText = L.T("wizards.connection.doneText");
        SuccessActions.Add(CloseAction("connect", L.T("wizards.connection.nextConnect"), L.T("wizards.connection.nextConnectText"), "\uE768", () =>
        {
            _host.SelectInTree(node.Id);
            _host.Connect(node);
        }, primary: true));
        SuccessActions.Add(StayAction("another", L.T("wizards.connection.nextAnother"), L.T("wizards.connection.nextAnotherText"), "\uE710", Restart));
        SuccessActions.Add(CloseAction("tree", L.T("wizards.connection.nextTree"), L.T("wizards.connection.nextTreeText"), "\uE8A0", () => _host.SelectInTree(node.Id)));
        if (_host.Tree.ClientOf(node) is { } client)
        {
            SuccessActions.Add(CloseAction("card", L.T("wizards.client.nextCard"), L.F("wizards.connection.nextCardText", ("client", client.Name)), "\uE779", () =>
            {
                _host.SelectInTree(client.Id);
                _host.OpenClientCard(client);
            }));
        }
        return Task.FromResult(true);
    }

    // ---------------------------------------------------------------------
    // Neue Sammlung
    // ---------------------------------------------------------------------

    /// <summary>Legt die Sammlung aus den Eingaben beim Kunden des Zielplatzes an und wählt sie aus.</summary>
    private bool CreateSharedCredential()
    {
        var credential = new SharedCredential
        {
            ClientId = PlacementClient?.Id,
            Name = EffectiveSharedName,
            Username = _username.Trim(),
            Domain = string.IsNullOrWhiteSpace(_domain) ? null : _domain.Trim(),
            PasswordEnc = _password.Length > 0 ? _host.Db.Crypto.Encrypt(_password) : null
        };
        try
        {
            // Only the listed failure types are caught; anything else propagates out of
            // CreateAsync.
            _host.Db.Store.SaveCredential(credential);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or NotSupportedException or System.IO.IOException or HttpRequestException)
        {
            Info.Show(InfoBarSeverity.Error, L.F("wizards.connection.newSharedFailed", ("name", credential.Name)), ex.Message);
            return false;
        }

        // Registered in the tree before the node is built so that CredentialsFor and the selection
        // below already see it.
        _host.Tree.SetCredential(credential);
        // Flipped to "pick existing" so that a retry after a failed node save reuses this set
        // instead of creating a second one.
        _newShared = false;
        _sharedName = "";
        OnPropertyChanged(nameof(SharedCredentials));
        Credential = credential;
        OnCredentialFieldsChanged();
        return true;
    }

    protected override void ResetForAnother()
    {
        Created = null;
        _nameEdited = false;
        // Setting HostName clears _name again only because _nameEdited was reset first; Name is
        // then cleared explicitly as well.
        HostName = "";
        Name = "";
        // Setting Port and HostName schedules probes, but with an empty host ScheduleProbe only
        // cancels; Reachability is then forced to None to hide the last result.
        Port = "";
        Notes = "";
        Password = "";
        Reachability = ProbeState.None;
    }
}
