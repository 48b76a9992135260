using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Calls;

namespace RDPConnManager.Wpf.ViewModels.Calls;

/// <summary>
/// Ein Teilnehmer in der Anruf-Leiste: Name, Login, Sprechen-/Stumm-/Klingeln-Zustand.
/// </summary>
public sealed class CallPeerItem : ObservableObject
{
    /// <summary>Pegelwert (0..1), ab dem ein Teilnehmer als sprechend gilt.</summary>
    public const double SpeakingLevel = 0.08;

    private string _name;
    private string _login;
    private bool _speaking, _ringing, _muted, _lost, _joining;

    public CallPeerItem(string userId, string login, string name, bool isMe)
    {
        UserId = userId;
        IsMe = isMe;
        _login = login;
        _name = name;
    }

    public string UserId { get; }
    public bool IsMe { get; }
    public string Login { get => _login; private set => Set(ref _login, value); }
    public string Name { get => _name; private set => Set(ref _name, value); }
    public bool Speaking { get => _speaking; private set => Set(ref _speaking, value); }
    public bool Ringing { get => _ringing; private set => Set(ref _ringing, value); }
    public bool Muted { get => _muted; private set => Set(ref _muted, value); }
    public bool Lost { get => _lost; private set => Set(ref _lost, value); }

    /// <summary>Noch ohne bestätigte Peer-Verbindung.</summary>
    public bool Joining { get => _joining; private set => Set(ref _joining, value); }

    /// <summary>Kurzzustand unter dem Namen; leer, solange der Teilnehmer normal spricht bzw. schweigt.</summary>
    public string StateText => _ringing ? L.T("calls.bar.ringing")
        : _lost ? L.T("calls.bar.lost")
        : _joining ? L.T("calls.bar.joining")
        : _muted ? L.T("calls.bar.muted")
        : _speaking ? L.T("calls.bar.speaking")
        : "";

    /// <summary>Tooltip: Name mit Zustand.</summary>
    public string ToolTip => StateText.Length == 0 ? Name : Name + " – " + StateText;

    /// <summary>
    /// Übernimmt Roster- und Peer-Zustand; <see cref="StateText"/> und <see cref="ToolTip"/> melden sich nur
    /// bei einer echten Zustandsänderung. <paramref name="participant"/> null = der Teilnehmer steht nicht
    /// oder nicht mehr im Roster.
    /// </summary>
    public void Update(CallParticipant? participant, PeerState? peer, double level, bool mutedSelf)
    {
        // Login und Name anderer Teilnehmer kommen aus dem Roster.
        if (participant is not null && !IsMe)
        {
            // Null or not, the own entry keeps the login and name it was created with.
            Login = participant.Login;
            Name = participant.Name;
        }
        var ringing = participant?.State == CallParticipantState.Ringing;
        // `|` instead of `||` so _muted is still set when _ringing changed. The own mute state
        // comes from mutedSelf, not from the roster.
        var changed = Set(ref _ringing, ringing) | Set(ref _muted, IsMe ? mutedSelf : participant?.Muted ?? false);
        // `is Backoff or TimedOut` is one pattern applied to peer, so a peer in either state
        // counts as lost. The own entry and a ringing participant are never lost.
        var lost = !IsMe && !ringing && peer is PeerState.Backoff or PeerState.TimedOut;
        // A null peer also matches here, so a participant without any peer state shows as joining
        // until the peer reaches Verified or Connected.
        var joining = !IsMe && !ringing && peer is not (PeerState.Verified or PeerState.Connected);

        // The non-short-circuiting `|` makes every Set run, so all fields are updated even once a
        // change has been found. Speaking reads _muted after the update above, so a muted
        // participant never shows as speaking.
        if (changed | Set(ref _lost, lost) | Set(ref _joining, joining) | Set(ref _speaking, !ringing && !_muted && level >= SpeakingLevel))
        {
            OnPropertyChanged(nameof(StateText));
            OnPropertyChanged(nameof(ToolTip));
        }
    }
}
