using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Reports;

/// <summary>An entry of a report filter list; a null Id stands for "all".</summary>
public sealed record Choice(string? Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>What the report windows share: client filters, session visibility, retention and file names.</summary>
public static class ReportCommon
{
    /// <summary>Clients of the tree that the signed-in user may see, by name.</summary>
    public static IReadOnlyList<ConnectionNode> VisibleClients(IMainHost host) =>
        host.Tree.Nodes.Values.Where(n => n.IsClient && host.Access.CanSee(n))
            .OrderBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>"All clients" first, then one entry a client.</summary>
    public static IReadOnlyList<Choice> ClientChoices(IEnumerable<ConnectionNode> clients) =>
        [new Choice(null, L.T("remote.inventory.scopeAll")), .. clients.Select(c => new Choice(c.Id, c.Name))];

    /// <summary>
    /// An admin sees every session; others see their own sessions and those of clients they may see.
    /// </summary>
    public static bool CanSeeSession(IMainHost host, SessionInfo session)
    {
        if (host.IsAdmin) return true;
        if (host.Access.User is { } user && string.Equals(user.Login, session.UserLogin, StringComparison.OrdinalIgnoreCase))
            return true;
        return host.Tree.Get(session.ClientId) is { } client && host.Access.CanSee(client);
    }

    /// <summary>Asks for the recording retention in days and stores it; returns the saved message or null.</summary>
    public static string? EditRetention(IDialogService dialogs, string title, DatabaseSession db, bool workReport = false)
    {
        var current = int.TryParse(db.Store.GetSetting(SessionRecording.RetentionSettingKey), out var d) && d > 0
            ? d : SessionRecording.DefaultRetentionDays;
        var text = dialogs.Prompt(title, L.T(workReport ? "reports.work.retentionPrompt" : "reports.recordings.retentionPrompt"),
            required: true, initial: current.ToString());
        if (text is null) return null;
        if (!int.TryParse(text.Trim(), out var days) || days < 1)
        {
            dialogs.Warning(L.T("reports.retention.invalid"), title);
            return null;
        }
        db.Store.SetSetting(SessionRecording.RetentionSettingKey, days.ToString());
        return L.F("reports.retention.saved", ("days", days));
    }

    /// <summary>A name made safe for a file name: invalid characters become '_'.</summary>
    public static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return safe.Length == 0 ? "_" : safe;
    }
}
