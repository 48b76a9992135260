using System.Collections.ObjectModel;
using System.Windows.Input;

namespace RDPConnManager.Wpf.ViewModels.Reports;

/// <summary>
/// The back end of the "pending notes" toast: one card per session that has just ended,
/// so the engineer can record what was done in it.
///
/// *One card per session*: asking again for a session that already has a card waiting
/// adds nothing.
///
/// *Several* sessions can be waiting at once: the ones that ended while the user was away.
/// Saving or skipping a card removes it, and the window closes once the last one is gone,
/// so a run of sessions can be worked through one after another.
/// </summary>
public sealed class WorkNoteToastViewModel : WindowViewModel
{
	public const int MaxNoteLength = 8000;

	/// <summary>The note field heights of a normal and an expanded card.</summary>
	public const double NoteHeightNormal = 130, NoteHeightExpanded = 340;

	private readonly Func<string, string, Task> _save;
	private readonly Func<string, string, Task<string>>? _draft;

	public WorkNoteToastViewModel(Func<string, string, Task> save, Func<string, string, Task<string>>? draft = null)
	{
		_save = save;
		_draft = draft;

		// Fire-and-forget: DraftAsync catches its own exceptions, so none is lost here.
		DraftCommand = new RelayCommand<Entry>(e => _ = DraftAsync(e),
			e => _draft is not null && e is not null && e.CanDraft && !e.IsDrafting && !e.IsSaving);

		SaveCommand = new RelayCommand<Entry>(e => _ = SaveAsync(e),
			e => e is not null && !e.IsSaving && e.Composed is not null);
		SkipCommand = new RelayCommand<Entry>(Skip, e => e is not null && e.CanSkip && !e.IsSaving);
		SaveAllCommand = new RelayCommand(
			() => _ = SaveAllAsync(),
			() => Entries.Any(e => e is not null && !e.IsSaving && e.Composed is not null));
		SkipAllCommand = new RelayCommand(SkipAll);
		Entries.CollectionChanged += (_, _) =>
		{
			OnPropertyChanged(nameof(Heading));
			OnPropertyChanged(nameof(IsMany));
			// CanExecute only re-evaluates on explicit refresh — without it Save all stayed disabled.
			RelayCommand.Refresh();
		};
	}

	/// <summary>Adds a card for the session unless one is already waiting, and starts a
	/// draft right away when the request asks for one and drafting is available.</summary>
	public void Add(WorkNoteRequest request)
	{
		// Duplicate requests for the same session are dropped silently, including any AI draft
		// they ask for.
		if (Entries.Any(e => e.SessionId == request.SessionId))
			return;

		var entry = new Entry(request);
		Entries.Add(entry);

		// The draft starts without being awaited; a failure is shown on the card through
		// DraftNotice instead of being thrown.
		if (request.AiDraft && _draft is not null)
			_ = DraftAsync(entry);
	}

	/// <summary>
	/// One per session still waiting for its note.
	/// </summary>
	public ObservableCollection<Entry> Entries { get; } = [];

	public double ListMaxHeight { get; set; } = 640;

	public bool IsMany => Entries.Count > 1;
	public string Heading => Entries.Count switch
	{
		0 => L.T("reports.toast.heading"),
		1 => L.F("reports.toast.headingOne", ("title", Entries[0].Title)),
		_ => L.F("reports.toast.headingMany", ("count", Entries.Count)),
	};

	public ICommand SaveCommand { get; }
	public ICommand DraftCommand { get; }
	public ICommand SkipCommand { get; }
	public ICommand SaveAllCommand { get; }
	public ICommand SkipAllCommand { get; }

	/// <summary>Asks the drafter for a note and hands the result to the card; a failure is
	/// shown on the card instead of the draft.</summary>
	public async Task DraftAsync(Entry entry)
	{
		if (_draft is null || entry is null || !entry.CanDraft || entry.IsDrafting)
			return;

		entry.IsDrafting = true;
		entry.DraftNotice = L.T("reports.toast.aiWorking");
		try
		{
			// The note so far is sent with the request, and the reply is trimmed and then cut to
			// MaxNoteLength, so a 9000-character draft lands as its first 8000 characters.
			var text = (await _draft(entry.SessionId, entry.Note)).Trim();
			entry.ApplyDraft(text.Length > MaxNoteLength ? text[..MaxNoteLength] : text);
		}
		catch (Exception ex)
		{
			entry.DraftNotice = L.F("reports.toast.aiFailed", ("message", ex.Message));
		}
		finally
		{
			entry.IsDrafting = false;
		}
	}

	/// <summary>Writes the composed note and removes the card; a failure leaves the card
	/// open with the error on it.</summary>
	public async Task SaveAsync(Entry entry)
	{
		if (entry is null || entry.IsSaving)
			return;

		var note = entry.Composed;
		if (note is null)
			return;

		entry.IsSaving = true;
		// A previous error is cleared before retrying so a stale message is not shown while the
		// save runs.
		entry.Error = "";
		try
		{
			await _save(entry.SessionId, note);
			// The card is removed only after the save completed; on failure it stays with Error
			// set so the engineer can try again.
			Remove(entry);
		}
		catch (Exception ex)
		{
			entry.Error = L.F("reports.toast.notSaved", ("message", ex.Message));
		}
		finally
		{
			// Reset in finally so a failed save leaves the card usable; after a success the card
			// is already out of Entries.
			entry.IsSaving = false;
		}
	}

	/// <summary>Save-all only writes the cards that have something to write.</summary>
	private async Task SaveAllAsync()
	{
		// Snapshot with ToList because each successful save removes its card from Entries;
		// iterating the live collection would throw on modification. Cards with no composed text
		// are left open, so the window stays up when any remain.
		foreach (var entry in Entries.Where(e => e.Composed is not null).ToList())
			await SaveAsync(entry);
	}

	private void Skip(Entry entry)
	{
		if (entry is not null && entry.CanSkip)
			Remove(entry);
	}

	private void SkipAll()
	{
		// Clears every card that may be skipped; required ones stay, and the window closes once
		// no card remains.
		foreach (var entry in Entries.Where(e => e.CanSkip).ToList())
			Remove(entry);
	}

	private void Remove(Entry entry)
	{
		Entries.Remove(entry);
		// Closing only on the last removal lets several ended sessions be worked through in one
		// window.
		if (Entries.Count == 0)
			RequestClose(null);
	}

	/// <summary>
	/// Decides whether the prompt is worth showing -- the whole of the option's reason to exist.
	///
	/// It asks only when an answer will be read later (<paramref name="required"/>), or when
	/// the toast is enabled and the session was longer than the minimum, and never when the
	/// note is already there to find.
	/// </summary>
	public static bool ShouldAsk(bool enabled, int minMinutes, TimeSpan duration,
		string? existingNote, bool required)
	{
		// An existing non-blank note wins over everything, including required, so a required
		// session that already has a note is never asked again.
		if (!string.IsNullOrWhiteSpace(existingNote))
			return false;

		if (required)
			return true;

		// A negative minimum is clamped to zero, so with minMinutes = -5 any session longer than
		// zero asks. The comparison is strict: a 10-minute session with minMinutes = 10 is not
		// asked.
		return enabled && duration > TimeSpan.FromMinutes(Math.Max(0, minMinutes));
	}

	/// <summary>Joins the optional ticket and the note the same way every reviewer expects
	/// to read one. Null when there is nothing to write.</summary>
	public static string? ComposeNote(string? note, string? ticket)
	{
		var text = (note ?? "").Trim();
		// Line breaks in the ticket become spaces so the tag stays on one line inside the
		// brackets.
		var tag = (ticket ?? "").Trim().Replace("\r", " ").Replace("\n", " ");

		// A bare number in the tag gets a "#" in front; any other tag stays as typed.
		if (tag.Length > 0 && tag.All(char.IsAsciiDigit)) tag = "#" + tag;
		// Ticket "123" with note "fixed DNS" gives "[#123] fixed DNS"; ticket only gives "[#123]";
		// note only gives the trimmed note unchanged.
		var full = tag.Length == 0 ? text
			: text.Length == 0 ? $"[{tag}]"
			: $"[{tag}] {text}";

		if (full.Length == 0)
			return null;

		// Never write more than the maximum note length.
		return full.Length > MaxNoteLength ? full[..MaxNoteLength] : full;
	}

	/// <summary>
	/// One card: the session, the note being written for it and its optional ticket.
	/// </summary>
	public sealed class Entry : ObservableObject
	{
		private string _note = "", _ticket = "", _error = "";
		private bool _saving;
		private bool _expanded;

		public Entry(WorkNoteRequest request)
		{
			Request = request;
			ToggleExpandCommand = new RelayCommand(() => IsExpanded = !IsExpanded);
		}

		public WorkNoteRequest Request { get; }
		public string SessionId => Request.SessionId;
		public string Title => Request.NodeName;

		/// <summary>
		/// The client, the session duration and, when the note is required, a reminder,
		/// joined into one line.
		/// </summary>
		public string Detail => string.Join(" · ",
			new[]
			{
				Request.ClientName,
				L.F("reports.toast.sessionDuration", ("duration", RDPConnManager.Models.SessionInfo.FormatDuration(Request.Duration))),
				Request.Required ? L.T("reports.toast.noteRequired") : null,
			}.Where(s => !string.IsNullOrWhiteSpace(s)));
		public bool Required => Request.Required;

		/// <summary>A required note cannot be skipped.</summary>
		public bool CanSkip => !Required;

		/// <summary>
		/// The note that will be written. Stays empty and editable, so there is always
		/// something to type into. Drafting (when available) fills it — the engineer's
		/// earlier writing is never overwritten.
		/// </summary>
		public string Note
		{
			get => _note;
			set
			{
				// Null is stored as empty, and nothing is raised when the value is unchanged.
				if (!Set(ref _note, value ?? ""))
					return;

				OnPropertyChanged(nameof(NoteCounter));
				// Composed depends on the note, so Save and Save all must re-check whether they
				// can run.
				RelayCommand.Refresh();
			}
		}

		public bool IsExpanded
		{
			get => _expanded;
			set
			{
				if (!Set(ref _expanded, value))
					return;

				OnPropertyChanged(nameof(NoteHeight));
				OnPropertyChanged(nameof(ExpandText));
				OnPropertyChanged(nameof(ExpandIcon));
			}
		}

		public ICommand ToggleExpandCommand { get; }

		/// <summary>
		/// Heights follow the NoteHeightNormal/NoteHeightExpanded constants of the outer class.
		/// </summary>
		public double NoteHeight => _expanded ? WorkNoteToastViewModel.NoteHeightExpanded : WorkNoteToastViewModel.NoteHeightNormal;

		public string ExpandText => _expanded ? L.T("reports.toast.shrink") : L.T("reports.toast.enlarge");
		public string ExpandIcon => _expanded ? "\uE73F" : "\uE740";

		/// <summary>
		/// The counter shows the raw note length, before trimming and before the ticket tag is
		/// added.
		/// </summary>
		public string NoteCounter => _note.Length == 0
			? L.T("reports.toast.enterHint")
			: L.F("reports.toast.counter", ("length", _note.Length),
				("max", WorkNoteToastViewModel.MaxNoteLength));

		/// <summary>Optional: put in front of the note text as [TAG].</summary>
		public string Ticket
		{
			get => _ticket;
			set { if (Set(ref _ticket, value ?? "")) RelayCommand.Refresh(); }
		}

		/// <summary>A failure to save leaves the card open for another go.</summary>
		public string Error
		{
			get => _error;
			set => Set(ref _error, value ?? "");
		}

		public bool IsSaving
		{
			get => _saving;
			// A running save disables Save, Skip and Draft for this card through the refreshed
			// CanExecute.
			set { if (Set(ref _saving, value)) RelayCommand.Refresh(); }
		}

		// ---- AI draft state ----

		/// <summary>True while the draft request is in flight; drives the disabled state and
		/// blocks a second request.</summary>
		public bool IsDrafting
		{
			get => _drafting;
			set { if (Set(ref _drafting, value)) RelayCommand.Refresh(); }
		}

		private bool _drafting;

		/// <summary>
		/// What the engineer is shown while the draft is pending/failed — empty otherwise.
		/// The text box keeps its place as an empty editable field.
		/// </summary>
		public string DraftNotice
		{
			get => _draftNotice;
			set => Set(ref _draftNotice, value ?? "");
		}

		private string _draftNotice = "";

		public bool CanDraft => Request.AiDraft;

		/// <summary>
		/// Fills <see cref="Note"/> with the drafted text only when the engineer hasn't
		/// started writing — empty field or the text the last draft put there (covers a
		/// re-draft). Everything else is kept as-is.
		/// </summary>
		public void ApplyDraft(string text)
		{
			if (text.Length == 0)
			{
				DraftNotice = L.T("reports.toast.aiEmpty");
				return;
			}

			// A re-draft may replace the note only while it still equals the last applied draft
			// text; any edit by the engineer makes the strings differ and the typed text wins.
			// Whitespace-only counts as empty.
			if (_note.Trim().Length == 0 || _note == _draftText)
			{
				_draftText = text;
				Note = text;
				DraftNotice = L.T("reports.toast.aiReady");
			}
			else
			{
				DraftNotice = L.T("reports.toast.aiKeptYours");
			}
		}

		private string? _draftText;

		/// <summary>The note that will be saved -- the ticket tag joined on. Null when
		/// there is nothing to write (no note and no ticket).</summary>
		public string? Composed => ComposeNote(_note, _ticket);
	}
}
