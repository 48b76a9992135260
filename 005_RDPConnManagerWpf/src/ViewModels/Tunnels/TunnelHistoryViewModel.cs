/*
 * Loads one tunnel's connection history through an injected function and turns it into summary
 * tiles and a time-bucketed chart for the window. OnLoaded enables loading and runs the first
 * load. After that, changing RangeIndex or invoking RefreshCommand reloads. LoadAsync maps the
 * range to a day count and a bucket step, fetches the points off the UI thread, and then sets
 * Tiles, Chart and IsEmpty. For the listed exception types it shows the error in the info bar
 * instead.
 */
using System.IO;
using System.Net.Http;
using System.Windows.Input;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Views.Tunnels;

namespace RDPConnManager.Wpf.ViewModels.Tunnels;

/// <summary>
/// História spojení jedného tunela za zvolené obdobie: súhrnné dlaždice a graf po <see cref="TunnelBucket"/>.
/// </summary>
internal sealed class TunnelHistoryViewModel : WindowViewModel
{
    /// <summary>
    /// Takes the number of days and returns that period's points; it is invoked on a thread-pool
    /// thread.
    /// </summary>
    private readonly Func<int, List<TunnelHistoryPoint>> _source;

    public TunnelHistoryViewModel(Func<int, List<TunnelHistoryPoint>> source, TunnelDefinition tunnel)
    {
        _source = source;
        Title = L.F("tunnels.history.title", ("name", tunnel.Name));
        Heading = L.F("tunnels.history.heading", ("name", tunnel.Name));
        // The command reloads directly and does not wait for OnLoaded.
        RefreshCommand = new RelayCommand(async () => await LoadAsync(), null);
    }

    public InfoBarState Info { get; } = new();

    public string Title { get; }
    public string Heading { get; }

    /// <summary>
    /// Stays false until OnLoaded, so setting RangeIndex earlier only stores the value and does not
    /// start a load.
    /// </summary>
    private bool _ready;
    public int RangeIndex
    {
        get;
        // Set reports whether the value changed, so assigning the current index again does not
        // reload. The load runs fire-and-forget.
        set { if (Set(ref field, value) && _ready) _ = LoadAsync(); }
    } = 1;

    private bool _loading;
    public bool IsLoading
    {
        get => _loading;
        private set => Set(ref _loading, value);
    }

    private bool _empty;
    public bool IsEmpty
    {
        get => _empty;
        private set => Set(ref _empty, value);
    }

    private IReadOnlyList<SummaryTile> _tiles = [];
    public IReadOnlyList<SummaryTile> Tiles
    {
        get => _tiles;
        private set => Set(ref _tiles, value);
    }

    public ChartData? Chart
    {
        get;
        private set => Set(ref field, value);
    }

    public ICommand RefreshCommand { get; }

    public override async void OnLoaded()
    {
        _ready = true;
        await LoadAsync();
    }

    public async Task LoadAsync()
    {
        // Index 0 gives 1 day in 15-minute buckets and 1 gives 7 days hourly. Any other value
        // gives 31 daily buckets.
        var (days, step) = RangeIndex switch
        {
            0 => (1, TimeSpan.FromMinutes(15)),
            1 => (7, TimeSpan.FromHours(1)),
            _ => (31, TimeSpan.FromDays(1)),
        };
        IsLoading = true;
        try
        {
            var points = await Task.Run(() => _source(days));
            var now = DateTime.Now;
            // Daily buckets start at local midnight days-1 days back, so 31 days yields 31 buckets
            // ending with today. Shorter steps start exactly days back, floored to the step: at
            // 10:37, one day back floored to 15 minutes is 10:30 yesterday.
            var from = step >= TimeSpan.FromDays(1)
                ? now.Date.AddDays(-days + 1)
                : Floor(now.AddDays(-days), step);

            FillTiles(points, days);
            Chart = new ChartData(
                points.Count == 0 ? [] : Aggregate(points, from, now, step),
                step);
            IsEmpty = points.Count == 0;
            Info.Close();
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or UnauthorizedAccessException or IOException or HttpRequestException or TaskCanceledException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("tunnels.history.loadFailed"), ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Rounds down to a whole multiple of step counted from tick zero and keeps the Kind; 10:37
    /// with a one-hour step gives 10:00.
    /// </summary>
    private static DateTime Floor(DateTime at, TimeSpan step) => new(at.Ticks - at.Ticks % step.Ticks, at.Kind);

    /// <summary>
    /// Rozdelí obdobie na úseky dĺžky <paramref name="step"/> a každému spočíta súčty bodov, ktoré doň padnú.
    /// </summary>
    private static List<TunnelBucket> Aggregate(List<TunnelHistoryPoint> points, DateTime from, DateTime to, TimeSpan step)
    {
        // Timestamps are round-trip strings, converted to local time so they compare with the
        // local bucket bounds.
        var rows = points.Select(p => (At: DateTime.Parse(p.At, null,
            System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime(), P: p)).ToList();
        var buckets = new List<TunnelBucket>();
        for (var start = from; start < to; start += step)
        {
            var end = start + step;
            // Each bucket is half-open, [start, end), so a point on a boundary lands in exactly
            // one bucket.
            var inside = rows.Where(x => x.At >= start && x.At < end).Select(x => x.P).ToList();
            var connections = inside.Sum(p => p.Connections);
            var withConnect = inside.Where(p => p.ConnectMs.HasValue).ToList();
            // The mean is weighted by max(1, Connections). For example, 100 ms with 3 connections
            // and 200 ms with 0 give (300+200)/4 = 125 ms. The result is null when no point in the
            // bucket has a value.
            var connect = withConnect.Count == 0
                ? (double?)null
                : withConnect.Sum(p => (double)p.ConnectMs!.Value * Math.Max(1, p.Connections))
                  / withConnect.Sum(p => Math.Max(1, p.Connections));
            // The bucket length is clipped at the end of the range, so the last, partial bucket
            // measures only up to now. It is at least one second to avoid dividing by zero.
            var tickSeconds = Math.Max(1L, (Math.Min(end.Ticks, to.Ticks) - start.Ticks) / TimeSpan.TicksPerSecond);
            buckets.Add(new TunnelBucket(
                start,
                inside.Sum(p => p.Received),
                inside.Sum(p => p.Sent),
                connections,
                inside.Sum(p => p.Failed),
                connect,
                Math.Min(1, inside.Sum(p => p.UpSeconds) / (double)tickSeconds),
                inside.Sum(p => p.Starts)));
        }
        return buckets;
    }

    private void FillTiles(List<TunnelHistoryPoint> points, int days)
    {
        // Up share here is measured against the full nominal period of days × 86400 seconds.
        var seconds = days * 86400.0;
        var connections = points.Sum(p => p.Connections);
        var failed = points.Sum(p => p.Failed);
        var withConnect = points.Where(p => p.ConnectMs.HasValue).ToList();
        double? connect = withConnect.Count == 0
            ? null
            : withConnect.Sum(p => (double)p.ConnectMs!.Value * Math.Max(1, p.Connections))
              / withConnect.Sum(p => Math.Max(1, p.Connections));
        // A one-day range is labelled as the last 24 hours, and longer ranges use the plural-aware
        // day count.
        var scope = days == 1 ? L.T("tunnels.history.last24h") : L.N("tunnels.history.lastDays", days);
        Tiles =
        [
            new SummaryTile(L.T("tunnels.history.received"), "\uE74B", TunnelStats.FormatBytes(points.Sum(p => p.Received)), scope),
            new SummaryTile(L.T("tunnels.history.sent"), "\uE74A", TunnelStats.FormatBytes(points.Sum(p => p.Sent)), scope),
            new SummaryTile(L.T("tunnels.history.connections"), "\uE968", $"{connections}",
                failed > 0 ? L.F("tunnels.history.failedCount", ("count", failed)) : L.T("tunnels.history.noFailed")),
            new SummaryTile(L.T("tunnels.history.avgConnect"), "\uE916", connect is double c ? $"{c:0} ms" : "–",
                L.T("tunnels.history.avgConnectNote")),
            new SummaryTile(L.T("tunnels.history.upShare"), "\uE73E", $"{points.Sum(p => p.UpSeconds) / seconds:0.#%}",
                L.T("tunnels.history.ofPeriod")),
            new SummaryTile(L.T("tunnels.history.starts"), "\uE895", points.Sum(p => p.Starts).ToString(),
                L.T("tunnels.history.inPeriod")),
        ];
    }

    public sealed record SummaryTile(string Caption, string Glyph, string Value, string Note = "");

    public sealed record ChartData(List<TunnelBucket> Buckets, TimeSpan Step);
}
