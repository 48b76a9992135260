using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.ViewModels.Stations;

/// <summary>
/// Assign an adhoc station to a client (ADR-0070): pick the connection, name the station, and
/// state whether access is pre-authorized (unattended) or per session (consent). Shown from a
/// station's properties — the station already exists, announced by name and host.
/// </summary>
public sealed class AssignStationViewModel : WindowViewModel
{
    private NewConnectionKindViewModel.ClientOption? _client;
    private string _name;
    private bool _unattended;
    private string? _error;

    public AssignStationViewModel(StationInfo station,
        IEnumerable<ConnectionNode> clients, ConnectionNode? selected)
    {
        // Sorted case-insensitively in the current culture so the picker reads alphabetically
        // whatever the folder names' casing.
        Clients = [.. clients.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(c => new NewConnectionKindViewModel.ClientOption(c, c.Name))];
        // Preselects the folder the caller had selected; failing that, a lone client is picked so
        // the dialog needs no click, and with several none is guessed.
        _client = Clients.FirstOrDefault(c => c.Node.Id == selected?.Id)
            ?? (Clients.Count == 1 ? Clients[0] : null);
        _name = station.Name;
        Intro = L.F("stations.adhoc.assignIntro", ("name", station.Name), ("host", station.Hostname ?? "?"));
        OkCommand = new RelayCommand(Confirm);
    }

    /// <summary>What is being assigned, announced with the station.</summary>
    public string Intro { get; }

    /// <summary>Adhoc clients share one user-root namespace in the API. WRITE-enabled only.</summary>
    public IReadOnlyList<NewConnectionKindViewModel.ClientOption> Clients { get; }

    public NewConnectionKindViewModel.ClientOption? SelectedClient
    {
        get => _client;
        // A new pick clears any "client required" message left from a failed confirm.
        set { if (Set(ref _client, value)) Error = null; }
    }

    public string StationName
    {
        get => _name;
        // Null becomes empty so Validate can trim without a null check.
        set => Set(ref _name, value ?? "");
    }

    public bool Unattended
    {
        get => _unattended;
        // Consent is derived from the same field, so its binding is told to refresh too.
        set { if (Set(ref _unattended, value)) OnPropertyChanged(nameof(Consent)); }
    }

    /// <summary>The complement — the default intent when sharing (ADR-0073): they ask first.</summary>
    public bool Consent
    {
        get => !_unattended;
        set => Unattended = !value;
    }

    public StationAccessMode Mode => _unattended ? StationAccessMode.Unattended : StationAccessMode.Consent;

    public string? Error
    {
        get => _error;
        private set { if (Set(ref _error, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => _error is not null;

    public ICommand OkCommand { get; }

    public bool Validate()
    {
        // Client is checked before name, so only the first missing item is reported; a name of
        // only spaces counts as empty.
        Error = _client is null ? L.T("stations.newKind.clientRequired")
            : _name.Trim().Length == 0 ? L.T("stations.newKind.nameRequired")
            : null;
        return _error is null;
    }

    private void Confirm()
    {
        // The dialog stays open while Error is set, showing why.
        if (Validate()) RequestClose(true);
    }
}
