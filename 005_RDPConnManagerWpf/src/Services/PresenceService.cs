using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Threading;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// One's own presence on a server back-end: the status submenu of the account menu, the dot's
/// brush, and the automatic "away" after a while without input, which input lifts again. A status
/// chosen by hand is never changed automatically.
/// </summary>
public static class PresenceService
{
    /// <summary>Without input for this long, an automatic status turns to away.</summary>
    public static readonly TimeSpan AwayAfter = TimeSpan.FromMinutes(10);

    private static readonly DispatcherTimer Timer = new() { Interval = TimeSpan.FromSeconds(30) };
    private static ApiConnectionStore? _api;

    static PresenceService() => Timer.Tick += (_, _) => _ = CheckIdleAsync();

    public static MyPresence Current { get; private set; } = new(PresenceStatus.Available, null, false);

    public static event Action? Changed;

    /// <summary>The account menu's status submenu: one checkable item a status.</summary>
    public static MenuItem StatusMenu { get; } = BuildMenu();

    /// <summary>The theme brush that shows a status.</summary>
    public static string BrushKey(PresenceStatus status) => status switch
    {
        PresenceStatus.Available => "Rcm.Success",
        PresenceStatus.Away => "Rcm.Warning",
        _ => "Rcm.Danger",
    };

    public static void Attach(IMainHost host)
    {
        _api = host.Api;
        if (_api is null) return;
        Timer.Start();
        host.Owner.Closed += (_, _) => { Timer.Stop(); _api = null; };
        _ = LoadAsync();
    }

    /// <summary>Since the last keyboard or mouse input anywhere in the session.</summary>
    public static TimeSpan IdleTime()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        return GetLastInputInfo(ref info)
            ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time))
            : TimeSpan.Zero;
    }

    /// <summary>Sets a status by hand (or by the idle check with <paramref name="auto"/>).</summary>
    public static async Task SetAsync(PresenceStatus status, string? text, bool auto = false)
    {
        if (_api is not { } api) return;
        try { await Task.Run(() => api.SetMyPresence(status, text, auto)); }
        catch (Exception ex) when (Sms.SmsText.IsExpected(ex)) { return; }
        Update(new MyPresence(status, text, !auto));
    }

    private static async Task LoadAsync()
    {
        if (_api is not { } api) return;
        try { Update(await Task.Run(api.GetMyPresence)); }
        catch (Exception ex) when (Sms.SmsText.IsExpected(ex)) { }
    }

    private static async Task CheckIdleAsync()
    {
        if (Current.Manual) return;
        var idle = IdleTime() >= AwayAfter;
        if (idle && Current.Status == PresenceStatus.Available)
            await SetAsync(PresenceStatus.Away, Current.Text, auto: true);
        else if (!idle && Current.Status == PresenceStatus.Away)
            await SetAsync(PresenceStatus.Available, Current.Text, auto: true);
    }

    private static void Update(MyPresence presence)
    {
        Current = presence;
        foreach (var item in StatusMenu.Items.OfType<MenuItem>())
            item.IsChecked = Equals(item.Tag, presence.Status);
        Changed?.Invoke();
    }

    private static MenuItem BuildMenu()
    {
        var menu = new MenuItem();
        menu.Header = MyPresence.NameOf(Current.Status);
        foreach (var status in Enum.GetValues<PresenceStatus>())
        {
            var item = new MenuItem { Header = MyPresence.NameOf(status), Tag = status, IsCheckable = true };
            item.Click += (_, _) => _ = SetAsync(status, Current.Text);
            menu.Items.Add(item);
        }
        Changed += () => menu.Header = MyPresence.NameOf(Current.Status);
        return menu;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);
}
