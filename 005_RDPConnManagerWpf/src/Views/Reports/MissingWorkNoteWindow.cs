using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Reports;

namespace RDPConnManager.Wpf.Views.Reports;

/// <summary>
/// The sessions of the last days still without a work note, filled in afterwards: the work-note
/// prompt with one card a session, saving to the server.
/// </summary>
public sealed class MissingWorkNoteWindow : WorkNoteToastWindow
{
    public MissingWorkNoteWindow(ApiConnectionStore api, IEnumerable<MissingWorkNote> missing)
        : base(Model(api, missing))
    {
        Topmost = false;
        ShowInTaskbar = true;
    }

    static WorkNoteToastViewModel Model(ApiConnectionStore api, IEnumerable<MissingWorkNote> missing)
    {
        var model = new WorkNoteToastViewModel((sessionId, note) => Task.Run(() => api.SetSessionNote(sessionId, note)));
        foreach (var note in missing)
            model.Add(new WorkNoteRequest(note.SessionId, note.Node, note.Client, TimeSpan.FromMinutes(note.Minutes), false, false));
        return model;
    }
}
