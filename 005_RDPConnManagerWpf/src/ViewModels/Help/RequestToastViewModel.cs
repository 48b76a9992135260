using System.Windows;
using System.Windows.Input;

namespace RDPConnManager.Wpf.ViewModels.Help;

/// <summary>The labels of a toast's three answers, and what each sends when no note was left.</summary>
/// <param name="Accept">Labels of the three buttons.</param>
/// <param name="AcceptMessage">What is sent when the note is left empty.</param>
public sealed record RequestToastButtons(string Accept, string Later, string Refuse, string AcceptMessage, string LaterMessage, string RefuseMessage)
{
    /// <summary>The translated labels and messages for an access request.</summary>
    public static RequestToastButtons Access => new(L.T("help.request.accept"), L.T("help.request.later"),
        L.T("help.request.refuse"), L.T("help.request.acceptMessage"), L.T("help.request.laterMessage"), L.T("help.request.refuseMessage"));
}

/// <summary>A small window for help <b>requests</b>:<br/>
/// the question, a field for a note, and three answers.</summary>
public sealed class RequestToastViewModel : WindowViewModel
{
    private readonly Action<bool, string?> _respond;

    /// <summary>A note that is left is sent <i>along</i> with the answer; an empty one is replaced by the standard message of the chosen answer.<br/>
    /// Without buttons, those of an access request are used.</summary>
    public RequestToastViewModel(string title, string text, Action<bool, string?> respond, RequestToastButtons? buttons = null)
    {
        Heading = title;
        Body = text;
        _respond = respond;
        Buttons = buttons ?? RequestToastButtons.Access;
        AcceptCommand = new RelayCommand(delegate { Answer(accepted: true, Buttons.AcceptMessage); });
        // Later and refuse both report false; only the message tells them apart.
        LaterCommand = new RelayCommand(delegate { Answer(accepted: false, Buttons.LaterMessage); });
        RefuseCommand = new RelayCommand(delegate { Answer(accepted: false, Buttons.RefuseMessage); });
        // Closing sends no answer at all; the callback is not called.
        CloseCommand = new RelayCommand(delegate { RequestClose(); });
    }

    public RequestToastButtons Buttons { get; }

    public string? Heading { get; }
    public string? Body { get; }

    private string? _reply = "";
    /// <summary>The note to the requester: optional.</summary>
    public string? Reply { get => _reply; set => Set(ref _reply, value ?? ""); }

    public ICommand AcceptCommand { get; }
    public ICommand LaterCommand { get; }
    public ICommand RefuseCommand { get; }
    public ICommand CloseCommand { get; }

    private void Answer(bool accepted, string defaultMessage)
    {
        // An empty or blank note is replaced with the answer's standard text; a given note is sent
        // trimmed.
        var note = string.IsNullOrWhiteSpace(_reply) ? defaultMessage : _reply.Trim();
        // The toast closes before the answer is delivered, so a slow or failing callback does not
        // keep it open.
        RequestClose();
        _respond(accepted, note);
    }
}
