using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Localization;
using RDPConnManager.Wpf.Views.Dashboard;

namespace RDPConnManager.Wpf.ViewModels.Dashboard;

/// <summary>
/// One tile on the dashboard. Everything a tile shows and everything it does is here, so the
/// window itself never has to know what a weather report or a running tunnel looks like.
/// A tile kind the client doesn&apos;t know still loads — as the stats tile — so a server that runs
/// ahead of this build doesn&apos;t take the dashboard with it.
/// </summary>
public abstract class DashTileViewModel : ObservableObject
{
    private bool _loading;
    /// <summary>
    /// MinValue makes the first unforced refresh always pass the age check, because any real time
    /// minus MinValue is larger than any interval.
    /// </summary>
    private DateTime _loadedAt = DateTime.MinValue;

    protected DashTileViewModel(DashboardViewModel board, DashboardTile model)
    {
        Board = board;
        Model = model;
    }

    //------------------------------------------------------------ creation

    /// <summary>The tile view-model for a tile&apos;s model, by its kind.</summary>
    public static DashTileViewModel Create(DashboardViewModel board, DashboardTile model)
    {
        // Any type not listed, including null or a kind from a newer server, falls through to the
        // stats tile instead of throwing.
        return model.Type switch
        {
            "weather"   => new WeatherTileViewModel(board, model),
            "clock"     => new ClockTileViewModel(board, model),
            "tunnels"   => new TunnelsTileViewModel(board, model),
            "messages"  => new MessagesTileViewModel(board, model),
            "people"    => new PeopleTileViewModel(board, model),
            "worktime"  => new WorktimeTileViewModel(board, model),
            "recent"    => new EntriesTileViewModel(board, model, favoritesOnly: false),
            "favorites" => new EntriesTileViewModel(board, model, favoritesOnly: true),
            "terms"     => new TermsTileViewModel(board, model),
            "quick"     => new QuickTileViewModel(board, model),
            "note"      => new NoteTileViewModel(board, model),
            "admin"     => new AdminTileViewModel(board, model),
            "budgets"   => new BudgetsTileViewModel(board, model),
            "report"    => new ReportTileViewModel(board, model),
            "events"    => new EventsTileViewModel(board, model),
            _           => new StatsTileViewModel(board, model),
        };
    }

    /// <summary>What and where this is.</summary>
    public DashboardTile Model { get; }
    /// <summary>The board this tile sits on.</summary>
    public DashboardViewModel Board { get; }

    //------------------------------------------------------------ contract

    protected IDashboardHost Host => Board.Host;

    /// <summary>What this tile is.</summary>
    public DashTileKind Kind => DashCatalog.Of(Model.Type);

    /// <summary>What to call it. Most tiles just repeat what they are; weather names its place.</summary>
    public virtual string Title => Kind.Name;

    /// <summary>A little count or unit for the header, or <c>null</c> not to show one.</summary>
    public virtual string? Badge => null;

    /// <summary>The colour of that badge — so a count of something that needs attention goes red.</summary>
    public virtual Color? BadgeColor => null;

    /// <summary>Whether the header has a settings button.</summary>
    public virtual bool HasSettings => false;

    /// <summary>One click on the header as a whole. <c>null</c> for most; the tunnels one opens
    /// the VPN panel.</summary>
    public virtual Action? HeaderClick => null;

    /// <summary>How often this tile wants to be asked for a value again, or <c>null</c> never.</summary>
    public virtual TimeSpan? RefreshEvery => null;

    /// <summary>Whether there&apos;s anything to show behind the header yet.</summary>
    public virtual bool HasData => true;
    /// <summary>What stopped the last load — <c>null</c> when nothing did. Cleared when a load
    /// succeeds.</summary>
    public string? Error { get; protected set; }

    /// <summary>Whether the board is in edit mode.</summary>
    public bool Editing => Board.Editing;

    /// <summary>Event raised when this tile wants the board to redraw it.</summary>
    public event EventHandler? Changed;
    /// <summary>Raised when a tile asks to be redrawn in place — used when its view can&apos;t do it itself.</summary>
    public event EventHandler? ChromeChanged;

    /// <summary>Redraws this one tile with whatever it holds now.</summary>
    public void RefreshLocal() => Changed?.Invoke(this, EventArgs.Empty);
    /// <summary>Asks the board to redraw this one tile&apos;s chrome — for a tile that knows its own size changed.</summary>
    public void SizeChanged() => ChromeChanged?.Invoke(this, EventArgs.Empty);

    //------------------------------------------------------------ this tile's own settings

    /// <summary>One of this tile&apos;s own settings; <c>null</c> when unset.</summary>
    public string? Setting(string key) =>
        Model.Settings is not null && Model.Settings.TryGetValue(key, out var v) ? v : null;

    /// <summary>Sets one of this tile&apos;s own settings and records it; an empty value clears it.</summary>
    public void SetSetting(string key, string? value)
    {
        // Setting treats a null Settings as "nothing set", so a tile with no settings can keep
        // Settings null and the dictionary is only created on first write.
        Model.Settings ??= new Dictionary<string, string>();
        if (string.IsNullOrEmpty(value)) Model.Settings.Remove(key);
        else Model.Settings[key] = value;
        // An emptied dictionary goes back to null, so a tile whose last setting was cleared looks
        // the same as one that never had any.
        if (Model.Settings.Count == 0) Model.Settings = null;
    }

    /// <summary>Edits this tile&apos;s own settings. <c>true</c> when something changed; a tile
    /// without settings never changes anything.</summary>
    public virtual bool EditSettings() => false;

    /// <summary>Re-asks for this tile&apos;s value when its minimum age has passed. Called on
    /// demand, so nothing runs on a timer of its own.</summary>
    public async void RefreshRemote(bool forceForeground = false)
    {
        // A tile with no RefreshEvery never loads. A load already in flight is never doubled, even
        // when forced; without force, a tile loaded under its interval ago is skipped.
        if (RefreshEvery is not { } every || _loading || (!forceForeground && DateTime.UtcNow - _loadedAt < every)) return;
        _loading = true;
        // The time is stamped before the load, not after it, so a failed load still waits a full
        // interval before an unforced retry.
        _loadedAt = DateTime.UtcNow;
        // async void means callers cannot await this or catch from it; LoadAsync catches failures
        // of the work itself, so these do not escape here.
        try { await LoadRemoteAsync(); }
        finally { _loading = false; }
    }

    /// <summary>Asks the server for this tile&apos;s value. No tile has to: the default covers a
    /// tile that&apos;s nothing but what the client already knows.</summary>
    protected virtual Task LoadRemoteAsync() => Task.CompletedTask;

    /// <summary>Runs <paramref name="work"/> off this thread and hands its value back, saying plainly
    /// on the tile when the server didn&apos;t answer.</summary>
    protected async Task LoadAsync<T>(Func<T> work, Action<T> apply)
    {
        T value;
        // The work runs on the thread pool; the await then continues on the calling context, so
        // apply and RefreshLocal run where the await began, not on the worker.
        try { value = await Task.Run(work); }
        catch (Exception ex)
        {
            // A failed request says nothing about the data — say plainly that no server answered.
            Error = ex is HttpRequestException
                ? L.T("reports.dashboard.noServer")
                : ex.Message;
            // On failure apply is never called, so whatever the tile held before stays on screen
            // beside the error.
            RefreshLocal();
            return;
        }
        // The error is cleared before apply so the redraw that follows no longer shows an outdated
        // failure.
        Error = null;
        apply(value);
        RefreshLocal();
    }
}
