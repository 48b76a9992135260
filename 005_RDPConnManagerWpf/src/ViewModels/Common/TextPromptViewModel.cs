/*
 * Holds the state of a text input dialog (title, prompt, button captions and entered text) and
 * validates the text on OK before closing with a true result; when the cancel caption is null, the
 * dialog can close only after a successful OK.
 */
using System;

namespace RDPConnManager.Wpf.ViewModels.Common;

public sealed class TextPromptViewModel : WindowViewModel
{
	private readonly bool _required;

	public TextPromptViewModel(string title, string prompt, bool required, bool multiline,
		string initial, string okText, string cancelText)
	{
		_required = required;

		Title = title;
		Prompt = prompt;
		_text = initial ?? "";
		OkText = okText.Length > 0 ? okText : L.T("common.ok");
		// An empty caption falls back to the localized Cancel, while null hides cancelling
		// altogether through HasCancel.
		CancelText = cancelText == "" ? L.T("common.cancel") : cancelText ?? "";
		HasCancel = cancelText != null;
		Multiline = multiline;
		OkCommand = new RelayCommand(Ok);
	}

	public string Title { get; }
	public string Prompt { get; }

	private string _text;
	public string Text { get => _text; set => Set(ref _text, value); }

	public string OkText { get; }
	public string CancelText { get; }
	public bool HasCancel { get; }
	public bool Multiline { get; }

	private string _error = "";
	public string Error { get => _error; private set => Set(ref _error, value); }

	public string Value => Text.Trim();

	public System.Windows.Input.ICommand OkCommand { get; }

	/// <summary>View subscribes and puts focus in the input field.</summary>
	public event Action? FocusInputRequested;

	public override bool CanClose() => HasCancel || _accepted;

	private bool _accepted;

	private void Ok()
	{
		// Required input needs at least 3 characters after trimming; on failure the dialog stays
		// open, shows the error and asks the view to refocus the field.
		if (_required && Value.Length < 3)
		{
			Error = L.T("ui.prompt.fewChars");
			FocusInputRequested?.Invoke();
			return;
		}

		_accepted = true;
		RequestClose(true);
	}
}
