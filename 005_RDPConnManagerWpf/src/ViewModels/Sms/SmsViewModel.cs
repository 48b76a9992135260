using System.Collections.ObjectModel;
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.ViewModels.Sms;

/// <summary>Two panes: inboxes and the messages of the selected one. Opening an inbox resets its
/// ‘<see cref="InboxItem.NewCount"/>’. New messages arrive as ‘<see cref="OnSmsReceivedAsync"/>’;
/// an inbox already open simply reloads.</summary>
public sealed class SmsViewModel : WindowViewModel
{
	public const int PageSize = 100;

	private readonly Services.Sms.ISmsApi _api;
	private readonly Func<string, bool> _copy;
	private readonly Action<bool>? _savePopups;
	private readonly HashSet<string> _newIds = new(StringComparer.Ordinal);

	private InboxItem? _selected;
	private bool _isEmpty;
	private bool _isUnsupported;
	private bool _isLoading;
	private bool _hasMore;
	private bool _popups;
	private string _copiedText = "";
	private int _loadToken;

	public InfoBarState Info { get; } = new();
	public ObservableCollection<InboxItem> Inboxes { get; } = [];
	public ObservableCollection<MessageRow> Messages { get; } = [];

	public SmsViewModel(Services.Sms.ISmsApi api, Func<string, bool> copy,
		bool popups = true, Action<bool>? savePopups = null, Action? openAdmin = null,
		string? selectInboxId = null)
	{
		_api = api;
		_copy = copy;
		_popups = popups;
		_savePopups = savePopups;
		InitialInboxId = selectInboxId;
		RefreshCommand = new AsyncRelayCommand(() => RefreshAsync(), () => !_isUnsupported);
		LoadMoreCommand = new AsyncRelayCommand(LoadMoreAsync, () => _hasMore && _selected is not null && !_isLoading);
		CopyCodeCommand = new RelayCommand<MessageRow>(row => CopyCode(row.Code!), row => row is { HasCode: true });
		CopyTextCommand = new RelayCommand<MessageRow>(row => Copy(row.Text, false), row => row is not null);
		AdminCommand = new RelayCommand(() => openAdmin?.Invoke());
		CanAdmin = openAdmin is not null;
	}

	/// <summary>Inbox to select on the first load only (a notification toast’s target).</summary>
	private string? InitialInboxId { get; set; }

	/// <summary>The inbox on display. Opening one clears its unread tally and loads its messages.</summary>
	public InboxItem? SelectedInbox
	{
		get => _selected;
		set
		{
			if (!Set(ref _selected, value))
				return;
			OnPropertyChanged(nameof(HasSelection));
			OnPropertyChanged(nameof(InboxTitle));
			OnPropertyChanged(nameof(InboxSubtitle));
			if (value is null)
				Messages.Clear();
			else
			{
				// Opening an inbox counts as reading it, so its tally is cleared before messages
				// load.
				value.NewCount = 0;
				_ = LoadMessagesAsync(value.Id);
			}
		}
	}

	public bool HasSelection => _selected is not null;
	public string InboxTitle => _selected?.Name ?? "";
	public string InboxSubtitle => _selected is null ? ""
		: string.Join(" · ", new[] { _selected.Phone, Services.Sms.SmsText.SourceName(_selected.Inbox.Source) }
			.Where(s => s.Length > 0));

	public bool IsEmpty { get => _isEmpty; private set => Set(ref _isEmpty, value); }
	/// <summary>The server knows no SMS API — phone SMS is not available here at all.</summary>
	public bool IsUnsupported { get => _isUnsupported; private set => Set(ref _isUnsupported, value); }
	public bool IsLoading { get => _isLoading; private set => Set(ref _isLoading, value); }
	public bool HasMore { get => _hasMore; private set => Set(ref _hasMore, value); }
	public bool NoMessages => _selected is not null && !_isLoading && Messages.Count == 0;

	/// <summary>Feedback after a copy; empty until something was copied.</summary>
	public string CopiedText { get => _copiedText; private set => Set(ref _copiedText, value); }

	/// <summary>Whether an admin action was supplied.</summary>
	public bool CanAdmin { get; }

	public bool Popups
	{
		get => _popups;
		set { if (Set(ref _popups, value)) _savePopups?.Invoke(value); }
	}

	public AsyncRelayCommand RefreshCommand { get; }
	public AsyncRelayCommand LoadMoreCommand { get; }
	public ICommand CopyCodeCommand { get; }
	public ICommand CopyTextCommand { get; }
	public ICommand AdminCommand { get; }

	/// <summary>A newly arrived message, shown in the open inbox.</summary>
	public event Action? NewMessageShown;

	public override void OnLoaded() => _ = RefreshAsync();

	/// <summary>Whether the pane shows this inbox — lets a toast decide where to bring the window.</summary>
	public bool IsShowing(string? inboxId) => inboxId is not null && _selected?.Id == inboxId;

	public async Task RefreshAsync(string? selectId = null)
	{
		List<SmsInbox> inboxes;
		try { inboxes = await Task.Run(_api.GetSmsInboxes); }
		catch (Exception e) when (ApiErrors.IsUnknownMethod(e))
		{
			// An unknown method means the server has no SMS API at all, so the list is emptied and
			// not flagged empty, so the pane shows unsupported rather than empty.
			IsUnsupported = true;
			Inboxes.Clear();
			IsEmpty = false;
			RelayCommand.Refresh();
			return;
		}
		catch (Exception e) when (Services.Sms.SmsText.IsExpected(e))
		{
			Info.Show(Controls.InfoBarSeverity.Error, L.T("smsui.window.loadFailed"), e.Message);
			return;
		}

		// Selection falls back from the explicit id to the current inbox, then to the toast
		// target, which is used once and cleared.
		var keep = selectId ?? _selected?.Id ?? InitialInboxId;
		InitialInboxId = null;
		var sorted = inboxes.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
		// Remove first, then insert or move the rest into sorted order.
		for (var i = Inboxes.Count - 1; i >= 0; i--)
			if (sorted.All(o => o.Id != Inboxes[i].Id))
				Inboxes.RemoveAt(i);
		for (var n = 0; n < sorted.Count; n++)
		{
			var inbox = sorted[n];
			var existing = Inboxes.FirstOrDefault(x => x.Id == inbox.Id);
			if (existing is null)
				Inboxes.Insert(Math.Min(n, Inboxes.Count), new InboxItem(inbox));
			else
			{
				// Update in place: replacing the item would drop its list selection.
				existing.Update(inbox);
				var from = Inboxes.IndexOf(existing);
				if (from != n && n < Inboxes.Count)
					Inboxes.Move(from, n);
			}
		}
		IsEmpty = Inboxes.Count == 0;

		var keeping = Inboxes.FirstOrDefault(x => x.Id == keep) ?? Inboxes.FirstOrDefault();
		// Setting a different inbox loads through the setter; the same inbox would not change the
		// property, so it is reloaded explicitly.
		if (keeping != _selected)
			SelectedInbox = keeping;           // loads messages, clears its unread tally
		else if (keeping is not null)
			await LoadMessagesAsync(keeping.Id);
		RelayCommand.Refresh();
	}

	/// <summary>Newest-first up to <see cref="PageSize"/>; ‘Load more’ keeps paging until a short page.</summary>
	private async Task LoadMessagesAsync(string inboxId)
	{
		// Each load takes a fresh token, so only the latest call may fill the list, show an error
		// or clear the loading flag.
		var token = ++_loadToken;
		IsLoading = true;
		OnPropertyChanged(nameof(NoMessages));
		try
		{
			var messages = await Task.Run(() => _api.GetSmsMessages(inboxId, null, PageSize));
			// A newer load or a change of inbox while this one was in flight makes its result
			// stale; dropping it keeps the newest request's messages on screen.
			if (token != _loadToken || _selected?.Id != inboxId)
				return;
			Messages.Clear();
			foreach (var m in messages)
				Messages.Add(new MessageRow(m, _newIds.Remove(m.Id)));
			// A full page means there may be more; a short page ends paging. With a page size of
			// 100, 100 rows enables Load more and 99 does not.
			HasMore = messages.Count >= PageSize;
			Info.Close();
		}
		catch (Exception e) when (Services.Sms.SmsText.IsExpected(e))
		{
			if (token == _loadToken)
				Info.Show(Controls.InfoBarSeverity.Error, L.T("smsui.window.loadFailed"), e.Message);
		}
		finally
		{
			if (token == _loadToken)
				IsLoading = false;
			OnPropertyChanged(nameof(NoMessages));
			RelayCommand.Refresh();
		}
	}

	private async Task LoadMoreAsync()
	{
		var inbox = _selected;
		if (inbox is null || Messages.Count == 0)
			return;
		// Messages are newest first, so the last row is the oldest and its received time is the
		// paging cursor.
		var before = Messages[Messages.Count - 1].Message.ReceivedAt;    // oldest so far
		try
		{
			var older = await Task.Run(() => _api.GetSmsMessages(inbox.Id, before, PageSize));
			// Reference comparison: the result is dropped if the user switched inbox while the
			// page loaded.
			if (_selected != inbox)
				return;
			// A page may overlap rows already shown when several share a timestamp, so known ids
			// are skipped.
			foreach (var m in older.Where(m => Messages.All(x => x.Id != m.Id)))
				Messages.Add(new MessageRow(m, false));
			HasMore = older.Count >= PageSize;
		}
		catch (Exception e) when (Services.Sms.SmsText.IsExpected(e))
		{
			Info.Show(Controls.InfoBarSeverity.Error, L.T("smsui.window.loadFailed"), e.Message);
		}
		RelayCommand.Refresh();
	}

	/// <summary>A message arrived for <paramref name="e"/>.Key. An open inbox reloads; any other bumps
	/// its count, or the list is re-read for a new inbox.</summary>
	public async Task OnSmsReceivedAsync(ServerEvent e)
	{
		// Events of other types, or with no inbox key, are ignored.
		if (e.Type != "sms.received" || e.Key is not { } inboxId)
			return;
		// Remembered here and consumed by the next load so the arriving row is marked new.
		if (e.RequestId is { } id)
			_newIds.Add(id);
		var inbox = Inboxes.FirstOrDefault(i => i.Id == inboxId);
		if (inbox is null)
		{
			// An unknown inbox means the list is stale; after re-reading, the tally is bumped only
			// if the inbox did not become the open one.
			await RefreshAsync();
			inbox = Inboxes.FirstOrDefault(i => i.Id == inboxId);
			if (inbox is not null && inbox != _selected)
				inbox.NewCount++;
			return;
		}
		if (inbox == _selected)
		{
			await LoadMessagesAsync(inboxId);
			NewMessageShown?.Invoke();
		}
		else
			inbox.NewCount++;
	}

	private void CopyCode(string code)
	{
		// Guards the command, which passes the code with a null-forgiving operator.
		if (string.IsNullOrEmpty(code))
			return;
		Copy(code, true);
	}

	private void Copy(string text, bool code)
	{
		// The copy delegate reports success; failure shows its own message rather than the copied
		// text.
		if (_copy(text))
			CopiedText = code ? L.F("smsui.window.codeCopied", ("code", text)) : L.T("smsui.window.textCopied");
		else
			CopiedText = L.T("smsui.copyFailed");
	}

	/// <summary>One row per inbox. ‘<see cref="NewCount"/>’ is the unread tally the list shows.</summary>
	public sealed class InboxItem : ObservableObject
	{
		private int _newCount;

		public InboxItem(SmsInbox inbox) => Inbox = inbox;

		public SmsInbox Inbox { get; private set; }

		public string Id => Inbox.Id;
		public string Name => Inbox.Name;
		public string Phone => Inbox.PhoneNumber ?? "";
		public bool HasPhone => Phone.Length > 0;
		public string Glyph => Services.Sms.SmsText.SourceGlyph(Inbox.Source);
		public string Detail => Inbox.LastReceivedAt is { } t
			? L.F("smsui.window.inboxLast", ("time", Services.Sms.SmsText.LocalTime(t)))
			: L.T("smsui.window.inboxEmpty");

		public int NewCount
		{
			get => _newCount;
			set { if (Set(ref _newCount, value)) OnPropertyChanged(nameof(HasNew)); }
		}

		public bool HasNew => _newCount > 0;

		internal void Update(SmsInbox inbox)
		{
			Inbox = inbox;
			// An empty property name tells bindings every property changed, since all derive from
			// the replaced inbox.
			OnPropertyChanged(string.Empty);                 // Name, Phone, Detail all changed
		}
	}

	/// <summary>One message row. Plain record-ish type — the list never mutates a message alone.</summary>
	public sealed class MessageRow
	{
		public MessageRow(SmsMessage message, bool isNew) { Message = message; IsNew = isNew; }

		public SmsMessage Message { get; }
		public string Id => Message.Id;
		public string From => Message.From;
		public string Text => Message.Text;
		/// <summary>The received time, local.</summary>
		public string Time => Services.Sms.SmsText.LocalTime(Message.ReceivedAt);
		public string TimeTip => Message.SentAt is { } sentAt && Services.Sms.SmsText.ParseUtc(sentAt) is { } sent
			? L.F("smsui.window.timeTipSent",
				("received", Services.Sms.SmsText.ParseUtc(Message.ReceivedAt)?.ToLocalTime().ToString("G") ?? ""),
				("sent", sent.ToLocalTime().ToString("G")))
			: Services.Sms.SmsText.ParseUtc(Message.ReceivedAt)?.ToLocalTime().ToString("G") ?? "";
		public string? Code => Message.Code;
		public bool HasCode => !string.IsNullOrEmpty(Message.Code);

		/// <summary>Arrived this session.</summary>
		public bool IsNew { get; }
	}
}
