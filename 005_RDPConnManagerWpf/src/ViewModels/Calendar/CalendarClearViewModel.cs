/*
 * Drives a confirmation window that empties one calendar. The count passed in only feeds the
 * texts. ClearCommand is enabled only while Confirmed is set and no clear is running, and the
 * Confirmed and Busy setters call RelayCommand.Refresh so that rule is checked again. ClearAsync
 * runs the API's ClearCalendar off the UI thread, stores how many events were deleted and closes
 * the window with true.
 */
using System.Threading.Tasks;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services.Calendar;

namespace RDPConnManager.Wpf.ViewModels.Calendar;

/// Czyszczenie kalendarza — osobne okno z ostrzeżeniem i liczbą wydarzeń.
public sealed class CalendarClearViewModel : WindowViewModel
{
    private readonly CalendarService _service;
    private bool _confirmed, _busy;

    public InfoBarState Info { get; } = new();

    public CalendarClearViewModel(CalendarService service, CalendarInfo calendar, int count)
    {
        _service = service;
        Calendar = calendar;
        Count = count;
        ClearCommand = new RelayCommand(
            () => _ = ClearAsync(),
            () => _confirmed && !_busy);
        CancelCommand = new RelayCommand(() => RequestClose(false));
    }

    public CalendarInfo Calendar { get; }
    public int Count { get; }
    /// <summary>
    /// Stays 0 unless a clear succeeded, so it is meaningful only after the window closed with
    /// true.
    /// </summary>
    public int Deleted { get; private set; }

    public string WindowTitle => L.T("calendar.clear.title");
    public string Heading => L.F("calendar.clear.heading", ("name", Calendar.DisplayName));
    public string Text => L.N("calendar.clear.text", Count);
    public string ConfirmText => L.N("calendar.clear.confirm", Count);

    public bool Confirmed
    {
        get => _confirmed;
        set { if (Set(ref _confirmed, value)) RelayCommand.Refresh(); }
    }

    public bool Busy
    {
        get => _busy;
        private set { if (Set(ref _busy, value)) RelayCommand.Refresh(); }
    }

    public System.Windows.Input.ICommand ClearCommand { get; }
    public System.Windows.Input.ICommand CancelCommand { get; }

    public async Task<bool> ClearAsync()
    {
        // Returns without setting Busy or showing anything when the box is unchecked or the
        // service has no API.
        if (!_confirmed || _service.Api is not { } api) return false;
        Busy = true;
        try
        {
            var id = Calendar.Id;
            var result = await Task.Run(() => api.ClearCalendar(id));
            Deleted = result.Events;
            RequestClose(true);
            return true;
        }
        catch (Exception e) when (e is System.InvalidOperationException
            or System.UnauthorizedAccessException
            or System.Net.Http.HttpRequestException
            or System.IO.IOException or System.NotSupportedException)
        {
            Info.Show(Controls.InfoBarSeverity.Error, L.T("calendar.clear.failed"), e.Message);
            return false;
        }
        finally { Busy = false; }
    }
}
