/*
 * Backs the window for one incoming invitation. It exposes the caller's details, a heading and the
 * other participants, and offers accept, decline, quick-reply and custom-text decline commands.
 * While the call is still listed in the manager's Incoming collection, it swaps in any newer
 * CallInfo object and rebuilds the participant list; once the call disappears, the window closes
 * unless an answer is in progress. Every answer sets _busy, which disables all answer commands,
 * and Responded. A failed accept re-enables the commands and shows an error, while a decline
 * closes the window even when the request fails.
 */
using System.Net.Http;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Calls;
using System.Windows.Input;

namespace RDPConnManager.Wpf.ViewModels.Calls
{
    /// <summary>
    /// Okno przychodzącej rozmowy: odebranie, odrzucenie, gotowe
    /// odpowiedzi i własna odpowiedź przy odrzuceniu.
    /// </summary>
    public sealed class IncomingCallViewModel : WindowViewModel
    {
        private readonly ICallManager _manager;
        private readonly string _myId;
        /// <summary>
        /// Replaced when the manager supplies a newer object with the same id, so the derived
        /// properties read the latest participants.
        /// </summary>
        private CallInfo _call;
        private bool _isReplyOpen;
        private string _customText = "";
        private string? _error;
        /// <summary>
        /// Set at the start of every answer. It disables the answer commands and keeps
        /// OnManagerChanged from closing the window mid-request.
        /// </summary>
        private bool _busy;

        public IReadOnlyList<CallPeerItem> Others { get; private set; } = Array.Empty<CallPeerItem>();
        public IReadOnlyList<string> QuickReplies { get; } = [
            L.T("calls.incoming.quickCallBack"),
            L.T("calls.incoming.quickCantNow"),
        ];

        public IncomingCallViewModel(ICallManager manager, CallInfo call, string callerId, string myId)
        {
            _manager = manager;
            _call = call;
            _myId = myId;
            CallerId = callerId;

            AcceptCommand = new AsyncRelayCommand(AcceptAsync, () => !_busy);
            DeclineCommand = new AsyncRelayCommand(() => DeclineAsync(null), () => !_busy);
            ToggleReplyCommand = new RelayCommand(() => IsReplyOpen = !IsReplyOpen);
            // Quick replies arrive as the command parameter, and blank text cannot execute.
            DeclineWithCommand = new RelayCommand<string>(
                text => _ = DeclineAsync(text),
                text => !_busy && !string.IsNullOrWhiteSpace(text));
            // The text is trimmed both for the check and for sending, so input made only of spaces
            // keeps the button disabled.
            SendCustomCommand = new RelayCommand(() => _ = DeclineAsync(_customText.Trim()),
                () => !_busy && _customText.Trim().Length > 0);

            _manager.Changed += OnManagerChanged;
            BuildOthers();
        }

        public string CallId => _call.Id;

        public string CallerId { get; }
        /// <summary>
        /// Null when the caller id is not among the participants; CallerName and CallerLogin then
        /// fall back to empty strings.
        /// </summary>
        public CallParticipant? Caller => _call.Participants.FirstOrDefault(p => p.UserId == CallerId);
        public string CallerName => Caller?.Name ?? "";
        public string CallerLogin => Caller?.Login ?? "";

        /// <summary>
        /// Wzywa do rozmowy, która już trwa. Nagłówek wtedy nie mówi
        /// „dzwoni” – bo nie dzwoni.
        /// </summary>
        public bool IsInvite => CallerId != _call.StartedBy
            || _call.Participants.Any(p => p.State == CallParticipantState.Joined
                && p.UserId != CallerId && p.UserId != _myId);

        /// <summary>
        /// A meeting always shows the meeting title followed by the inviting text, whatever
        /// IsInvite says. A meeting with no title gives an empty title part.
        /// </summary>
        public string Heading
        {
            get
            {
                if (!_call.IsMeeting)
                {
                    return IsInvite
                        ? L.F("calls.incoming.inviting", ("name", CallerName))
                        : L.F("calls.incoming.calling", ("name", CallerName));
                }
                // Spotkanie: najpierw fakt, z jakiej okazji dzwonimy
                // (tytuł spotkania), dopiero potem kto wzywa.
                return L.F("calendar.meeting.incoming", ("title", _call.Title ?? ""))
                    + " · " + L.F("calls.incoming.inviting", ("name", CallerName));
            }
        }

        public bool HasOthers => Others.Count > 0;
        public string OthersText => string.Join(", ", Others.Select(o => o.Name));

        public bool IsReplyOpen { get => _isReplyOpen; set => Set(ref _isReplyOpen, value); }

        public string CustomText
        {
            get => _customText;
            // Null is stored as an empty string. The refresh re-evaluates SendCustomCommand, whose
            // availability depends on this text.
            set { if (Set(ref _customText, value ?? "")) { RelayCommand.Refresh(); } }
        }

        /// <summary>
        /// HasError is derived from _error, so it is notified together with Error.
        /// </summary>
        public string? Error { get => _error; private set { if (Set(ref _error, value)) { OnPropertyChanged(nameof(HasError)); } } }
        public bool HasError => _error is not null;

        public bool Responded { get; private set; }

        public ICommand AcceptCommand { get; }
        public ICommand DeclineCommand { get; }
        public ICommand ToggleReplyCommand { get; }
        public ICommand DeclineWithCommand { get; }
        public ICommand SendCustomCommand { get; }

        private void OnManagerChanged()
        {
            // Zaproszenie zniknęło z przychodzących – nie ma już czego
            // odbierać, okno się zamyka.
            var still = _manager.Incoming.FirstOrDefault(c => c.Id == _call.Id);
            // Only a different object triggers a rebuild; the same instance is kept as it is.
            if (still is not null)
            {
                if (!ReferenceEquals(still, _call))
                {
                    _call = still;
                    BuildOthers();
                }
                return;
            }
            // While an answer is in flight, AcceptAsync or DeclineAsync decides whether the window
            // closes.
            if (!_busy)
            {
                RequestClose();
            }
        }

        private void BuildOthers()
        {
            // Lists everyone except the local user, the caller and those who have left. Each item
            // is filled from its participant with PeerState.Connected.
            Others = _call.Participants
                .Where(p => p.UserId != _myId && p.UserId != CallerId && p.State != CallParticipantState.Left)
                .Select(p =>
            {
                var item = new CallPeerItem(p.UserId, p.Login, p.Name, isMe: false);
                item.Update(p, PeerState.Connected, 0, false);
                return item;
            }).ToList();
            OnPropertyChanged(nameof(Others));
            OnPropertyChanged(nameof(HasOthers));
            OnPropertyChanged(nameof(OthersText));
            // IsInvite and Heading read _call, which may just have been replaced.
            OnPropertyChanged(nameof(IsInvite));
            OnPropertyChanged(nameof(Heading));
        }

        public async Task AcceptAsync()
        {
            _busy = true;
            // Responded stays true even if accepting fails.
            Responded = true;
            try
            {
                await _manager.AcceptAsync(_call.Id);
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                            or System.IO.IOException or HttpRequestException)
            {
                // On failure the window stays open, shows the error and enables the commands
                // again.
                _busy = false;
                Error = L.F("calls.incoming.failed", ("error", ex.Message));
                return;
            }
            RequestClose();
        }

        public async Task DeclineAsync(string? message)
        {
            _busy = true;
            Responded = true;
            try
            {
                // Blank or whitespace-only messages are sent as null.
                await _manager.DeclineAsync(_call.Id, string.IsNullOrWhiteSpace(message) ? null : message);
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                            or System.IO.IOException or HttpRequestException)
            {
                // Błąd odrzucenia nie zatrzymuje zamknięcia okna.
            }
            RequestClose();
        }

        public override void OnClosed()
        {
            // Without this unsubscribe, manager changes would keep calling into a closed window.
            _manager.Changed -= OnManagerChanged;
        }
    }
}
