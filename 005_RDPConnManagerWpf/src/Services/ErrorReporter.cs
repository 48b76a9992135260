using System.Windows.Threading;
using RDPConnManager.Data;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Sends the local log's errors to the server: on start and every minute,
/// the entries since this machine's since-marker (7 days when none is
/// set), the marker then advancing to the newest uploaded error.
/// Uploaded errors stay in the log, only the marker moves.
/// </summary>
public static class ErrorReporter
{
    const int Batch = 20;
    /// <summary>
    /// The marker sits next to the log file, with ".log" replaced by ".sent".
    /// </summary>
    static readonly string MarkerPath = ErrorLog.FilePath[..^".log".Length] + ".sent";
    static DispatcherTimer? _timer;
    static bool _sending;

    /// <summary>Starts reporting for the session — a new connection
    /// replaces the previous one's timer.</summary>
    public static void Attach(IMainHost host)
    {
        // The previous timer stops even when the new host has no API, so no reporting runs without
        // a connection.
        _timer?.Stop();
        var api = host.Api;
        if (api is null)
            return;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        timer.Tick += (_, _) => _ = SendAsync(api);
        host.Owner.Closed += (_, _) => timer.Stop();
        timer.Start();
        _timer = timer;
        _ = SendAsync(api);
    }

    static async Task SendAsync(RDPConnManager.Data.Api.ApiConnectionStore api)
    {
        // Runs on the dispatcher thread, so this plain flag is enough to stop a tick from
        // overlapping an upload that is still running.
        if (_sending)
            return;
        _sending = true;
        try
        {
            await Task.Run(() =>
            {
                // With no readable marker, this looks back 7 days.
                var since = ReadMarker() ?? DateTime.Now.AddDays(-7);
                // A few batches per tick: a flood behind a bug shouldn't
                // wait for the next timer tick to get off the machine.
                foreach (var batch in ErrorLog.ReadSince(since).Chunk(Batch).Take(5))
                {
                    api.ReportClientErrors(batch.Select(e => new RDPConnManager.Models.ClientErrorReport(
                            e.At.ToString("yyyy-MM-dd HH:mm:ss"), e.Version, e.Where, e.Text, Environment.MachineName))
                        .ToList());
                    // The marker advances after each batch the server accepts, so a failure later
                    // on does not re-send earlier batches.
                    WriteMarker(batch[^1].At);
                }
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException
            or IOException or TaskCanceledException)
        {
            // Server unreachable, unauthorized or the log unreadable — the
            // marker stays and the next tick retries.
        }
        finally
        {
            _sending = false;
        }
    }

    static DateTime? ReadMarker()
    {
        try
        {
            return File.Exists(MarkerPath)
                && DateTime.TryParse(File.ReadAllText(MarkerPath).Trim(),
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var at)
                ? at : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    static void WriteMarker(DateTime at)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
            // Seconds precision in invariant culture, the same format that ReadMarker parses.
            File.WriteAllText(MarkerPath, at.ToString("yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The next upload just re-sends from the older marker.
        }
    }
}
