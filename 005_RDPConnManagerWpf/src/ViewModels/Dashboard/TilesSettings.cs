/*
 * Two tiles whose configuration lives in tile settings read through Setting and written through
 * SetSetting. The quick-actions tile stores comma-separated action ids under "actions", and the
 * note tile stores free text under "text". EditSettings shows a dialog and returns true only when
 * a new value was stored.
 */
using RDPConnManager.Models;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Calendar;
using RDPConnManager.Wpf.Views.Dashboard;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RDPConnManager.Wpf.ViewModels.Dashboard;

/// <summary>
/// Mosaico de operaciones rápidas.
/// </summary>
public sealed class QuickTileViewModel : DashTileViewModel
{
    public QuickTileViewModel(DashboardViewModel board, DashboardTile model) : base(board, model) { }

    public override bool HasSettings => true;

    /// <summary>Las operaciones elegidas, en su orden; sin elección guardada, las cuatro primeras.</summary>
    public List<DashAction> Chosen()
    {
        // Unknown ids are dropped and the stored order is kept. The first four actions are used
        // only when nothing matched and no setting exists. A stored empty string still counts as a
        // choice: the defaults are tried, and if none of them exists the result stays empty.
        var all = Host.Actions(Board.Start);
        var wanted = Setting("actions");
        var ids = wanted is { Length: > 0 }
            ? wanted.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : DashCatalog.DefaultActions;
        var chosen = ids.Select(id => all.FirstOrDefault(a => a.Id == id)).OfType<DashAction>().ToList();
        return chosen.Count > 0 || Setting("actions") != null ? chosen : all.Take(4).ToList();
    }

    public override bool EditSettings()
    {
        var all = Host.Actions(Board.Start);
        // The window gets every action plus the current ids as its preselection.
        var window = new Views.Dashboard.QuickActionsWindow(all, Chosen().Select(a => a.Id).ToList());
        if (Board.Dialogs.ShowDialog(window) != true) return false;
        // Joined with commas, the format Chosen() splits back.
        SetSetting("actions", string.Join(",", window.Chosen));
        return true;
    }
}

/// <summary>
/// Mosaico con un texto breve y libre.
/// </summary>
public sealed class NoteTileViewModel : DashTileViewModel
{
    public NoteTileViewModel(DashboardViewModel board, DashboardTile model) : base(board, model) { }

    public override bool HasSettings => true;
    public string? Text => Setting("text");

    public override bool EditSettings()
    {
        var result = Board.Dialogs.Prompt(L.T("reports.dashboard.noteTitle"), L.T("reports.dashboard.notePrompt"), false, true, Setting("text"), L.T("common.save"), "");
        if (result == null) return false;
        // A cancelled prompt (null) leaves the setting unchanged; longer text is cut to its first
        // 2000 characters.
        SetSetting("text", result.Length > 2000 ? result[..2000] : result);
        return true;
    }

    public void Edit() => Board.EditTileSettings(this);
}
