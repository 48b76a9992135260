/*
 * Wraps one import match as a selectable row and derives its display strings from the match's
 * candidate, falling back to the existing node. Rows whose match already exists can never be
 * selected: the constructor and the setter both force selection off for them. Each selection
 * change reported by Set refreshes the relay commands.
 */
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Import;
using ConnectionProtocol = RDPConnManager.Models.ConnectionProtocol;

namespace RDPConnManager.Wpf.ViewModels.Import;

/// <summary>Eine Zeile im Server-Import: ein Treffer, auswählbar.</summary>
public sealed class ImportRowViewModel : ObservableObject
{
    private bool _isSelected;

    public ImportRowViewModel(ImportMatch match, bool selected)
    {
        // A row with status Exists starts unselected even when selected is passed as true.
        _isSelected = selected && match.Status != ImportStatus.Exists;
        Match = match;
    }

    public ImportMatch Match { get; }
    public ImportStatus Status => Match.Status;
    public string StatusText => ImportTexts.Status(Status);
    public string StatusHint => ImportTexts.StatusHint(Status);

    /// <summary>Schon im Bestand (gleiche Verbindung): nicht auswählbar, weder an noch abwählbar.</summary>
    public bool IsSelectable => Status != ImportStatus.Exists;

    /// <summary>
    /// Prefers the candidate's name, then the existing node's name, and otherwise uses an empty
    /// string.
    /// </summary>
    public string Name => Match.Candidate?.Name ?? Match.Node?.Name ?? "";
    public string Address => Match.Address ?? "";
    public string Os => Match.Candidate?.Os ?? "";
    public string Services => Match.Candidate?.ServicesText ?? "";

    /// <summary>
    /// Protocols without a short label fall back to the enum member's name.
    /// </summary>
    public string Protocol => Match.Protocol switch
    {
        ConnectionProtocol.Rdp => "RDP",
        ConnectionProtocol.Ssh => "SSH",
        ConnectionProtocol.Vnc => "VNC",
        ConnectionProtocol.Web => "WWW",
        _ => Match.Protocol.ToString()
    };

    /// <summary>Zeile zur Prüfung: was dahintersteckt.</summary>
    public string Details => Match.Candidate?.Details ?? "";

    /// <summary>Eintrag im Bestand, mit dem dieser Treffer verrechnet wird.</summary>
    public string Existing => Status switch
    {
        ImportStatus.AddressChanged when Match.Node is not null =>
            ImportTexts.AddressChange(ServerImport.HostOf(Match.Node)!, Address),
        ImportStatus.Exists or ImportStatus.Missing when Match.Node is not null =>
            ImportTexts.ExistingAs(Match.Node.Name),
        _ => ""
    };

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Setting true on a row with status Exists stores false, so it cannot become selected.
            // Commands are refreshed only when Set reports a change.
            if (Set(ref _isSelected, value && IsSelectable))
                RelayCommand.Refresh();
        }
    }
}
