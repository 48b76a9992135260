using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using RDPConnManager.Link.Stations;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.ViewModels.Stations;

/// <summary>
/// The three ways to add a connection to a folder: a host, claiming a station by the short code
/// its owner reads out, or registering a new one (ADR-0069).
/// </summary>
public sealed class NewConnectionKindViewModel : WindowViewModel
{
    public enum Choice { Connection, StationCode, StationClaim }

    private Choice _choice;
    private ClientOption? _client;
    private bool _unattended;
    private string? _error;
    private string _stationName = "";
    private string _code = "";

    public sealed record ClientOption(ConnectionNode Node, string Label);

    /// <summary>The eligible WRITE-enabled clients — the ones this folder mutates.</summary>
    public IReadOnlyList<ClientOption> Clients { get; }

    /// <summary>False when no folder can hold a station, which hides that row entirely.</summary>
    public bool StationsAvailable => Clients.Count > 0;

    public Choice Result => _choice;

    /// <summary>
    /// Each radio setter only acts on true: the group's buttons being cleared must not change the
    /// choice.
    /// </summary>
    public bool IsConnection { get => _choice == Choice.Connection; set { if (value) SetChoice(Choice.Connection); } }
    public bool IsStationCode { get => _choice == Choice.StationCode; set { if (value) SetChoice(Choice.StationCode); } }
    public bool IsStationClaim { get => _choice == Choice.StationClaim; set { if (value) SetChoice(Choice.StationClaim); } }

    /// <summary>The client pick and the access-mode checkbox belong to both station rows.</summary>
    public bool ShowsStationFields => _choice is Choice.StationCode or Choice.StationClaim;

    /// <summary>Only registering a station needs a name; claiming keeps the owner's.</summary>
    public bool ShowsName => _choice == Choice.StationCode;

    public bool ShowsCode => _choice == Choice.StationClaim;

    public ClientOption? SelectedClient
    {
        get => _client;
        set { if (Set(ref _client, value)) Error = null; }
    }

    public bool Unattended
    {
        get => _unattended;
        set { if (Set(ref _unattended, value)) OnPropertyChanged(nameof(Consent)); }
    }

    /// <summary>The complement of <see cref="Unattended"/> — what the checkbox reads as (ADR-0073).</summary>
    public bool Consent
    {
        get => !_unattended;
        set => Unattended = !value;
    }

    public StationAccessMode Mode => _unattended ? StationAccessMode.Unattended : StationAccessMode.Consent;

    public string StationName
    {
        get => _stationName;
        set => Set(ref _stationName, value ?? "");
    }

    /// <summary>The raw text as typed, so the field can show spaces and lowercase as-is.</summary>
    public string Code
    {
        get => _code;
        set { if (Set(ref _code, value ?? "")) Error = null; }
    }

    /// <summary>
    /// Null when the typed text is not a valid short code; Validate relies on that.
    /// </summary>
    public string? NormalizedCode => StationShortCode.Normalize(_code);

    public string? Error
    {
        get => _error;
        private set { if (Set(ref _error, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => _error is not null;

    public ICommand OkCommand { get; }

    public NewConnectionKindViewModel(IEnumerable<ConnectionNode> clients,
        ConnectionNode? selected)
    {
        Clients = [.. clients.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(c => new ClientOption(c, c.Name))];
        // Same preselection as the assign dialog: the caller's selection, else the only client,
        // else none.
        _client = Clients.FirstOrDefault(c => c.Node.Id == selected?.Id)
            ?? (Clients.Count == 1 ? Clients[0] : null);
        OkCommand = new RelayCommand(Confirm);
    }

    private void SetChoice(Choice choice)
    {
        // Returning early avoids raising six change events for a re-click of the current row.
        if (_choice == choice) return;
        _choice = choice;
        // An error from one row's rules would be misleading under another row.
        Error = null;

        // The visibility flags all derive from the choice, so each binding must be told it
        // changed.
        foreach (var p in new[] { nameof(IsConnection), nameof(IsStationCode), nameof(IsStationClaim),
            nameof(ShowsStationFields), nameof(ShowsName), nameof(ShowsCode) })
            OnPropertyChanged(p);
    }

    public bool Validate()
    {
        // Adding a plain connection needs no client, name or code, so it always passes.
        if (_choice == Choice.Connection) return true;

        // Checks run in order and stop at the first failure, so a missing client hides a bad name
        // or code.
        if (_client is null)
        {
            Error = L.T("stations.newKind.clientRequired");
        }
        else if (_choice == Choice.StationCode && _stationName.Trim().Length == 0)
        {
            Error = L.T("stations.newKind.nameRequired");
        }
        else if (_choice == Choice.StationClaim && NormalizedCode is null)
        {
            Error = L.T("stations.code.shortInvalid");
        }
        else
        {
            // Clearing here removes an earlier message once the input becomes valid.
            Error = null;
        }

        return _error is null;
    }

    private void Confirm()
    {
        if (Validate()) RequestClose(true);
    }
}
